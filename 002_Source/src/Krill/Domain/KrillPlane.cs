using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>Plane n·p + D = 0. Callers read the sign: a crop plane keeps n·p + D ≥ 0, a convex piece
/// (outward normals) holds the points with every distance ≤ 0, a frustum plane faces inwards.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct KrillPlane
{
    public KrillVector3 Normal;
    public float D;

    public KrillPlane(KrillVector3 normal, float d)
    {
        Normal = normal;
        D = d;
    }

    public readonly float SignedDistance(in KrillVector3 point) => KrillVector3.Dot(in Normal, in point) + D;

    /// <summary>The plane carried by the matrix (sides kept), normal made unit; unchanged when the matrix is singular.</summary>
    public readonly KrillPlane Transform(in KrillMatrix4x4 matrix)
    {
        if (!matrix.TryInvert(out KrillMatrix4x4 i))
        {
            return this;
        }

        // [n' d'] = [n d] * M^-1, so that n'·(M p) + d' = n·p + d.
        float nx = Normal.X * i.M00 + Normal.Y * i.M10 + Normal.Z * i.M20 + D * i.M30;
        float ny = Normal.X * i.M01 + Normal.Y * i.M11 + Normal.Z * i.M21 + D * i.M31;
        float nz = Normal.X * i.M02 + Normal.Y * i.M12 + Normal.Z * i.M22 + D * i.M32;
        float d = Normal.X * i.M03 + Normal.Y * i.M13 + Normal.Z * i.M23 + D * i.M33;
        float length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
        return length > 0f ? new KrillPlane(new KrillVector3(nx / length, ny / length, nz / length), d / length) : this;
    }
}
