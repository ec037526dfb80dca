using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>Oriented box: centre, three unit orthogonal axes and the half sizes along them.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct KrillObb
{
    public KrillVector3 Center;
    public KrillVector3 AxisX;
    public KrillVector3 AxisY;
    public KrillVector3 AxisZ;
    public KrillVector3 Extents;

    /// <summary>The box as an oriented box on the world axes; an invalid box gives zero extents at the origin.</summary>
    public static KrillObb FromAabb(KrillAabb box)
    {
        var obb = new KrillObb
        {
            AxisX = new KrillVector3(1f, 0f, 0f),
            AxisY = new KrillVector3(0f, 1f, 0f),
            AxisZ = KrillVector3.UnitZ,
        };
        if (box.IsValid)
        {
            obb.Center = box.Center;
            obb.Extents = new KrillVector3(
                (box.Max.X - box.Min.X) * 0.5f, (box.Max.Y - box.Min.Y) * 0.5f, (box.Max.Z - box.Min.Z) * 0.5f);
        }

        return obb;
    }

    /// <summary>Moves the centre and carries each half axis through the matrix; scale goes into the extents.</summary>
    public readonly KrillObb Transform(in KrillMatrix4x4 matrix) => new()
    {
        Center = matrix.TransformPoint(in Center),
        AxisX = TransformAxis(in matrix, in AxisX, Extents.X, out float x),
        AxisY = TransformAxis(in matrix, in AxisY, Extents.Y, out float y),
        AxisZ = TransformAxis(in matrix, in AxisZ, Extents.Z, out float z),
        Extents = new KrillVector3(x, y, z),
    };

    private static KrillVector3 TransformAxis(in KrillMatrix4x4 matrix, in KrillVector3 axis, float extent, out float newExtent)
    {
        KrillVector3 moved = matrix.TransformVector(in axis);
        float scale = moved.Length;
        newExtent = extent * scale;
        return scale > 0f ? moved.Normalize() : axis;
    }
}
