using System.Runtime.InteropServices;
using Krill.Domain;

namespace Clipping;

/// <summary>A 4x4 matrix as the engine takes it: 16 floats, column-major (64 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal unsafe struct MatrixConverter
{
    public fixed float ColumnMajor[16];

    public static MatrixConverter FromMatrix(in KrillMatrix4x4 m)
    {
        MatrixConverter result = default;
        float* d = result.ColumnMajor;
        d[0] = m.M00; d[1] = m.M10; d[2] = m.M20; d[3] = m.M30;
        d[4] = m.M01; d[5] = m.M11; d[6] = m.M21; d[7] = m.M31;
        d[8] = m.M02; d[9] = m.M12; d[10] = m.M22; d[11] = m.M32;
        d[12] = m.M03; d[13] = m.M13; d[14] = m.M23; d[15] = m.M33;
        return result;
    }
}

/// <summary>An axis-aligned box as six floats (24 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct BoundingBoxF
{
    public float MinX;
    public float MinY;
    public float MinZ;
    public float MaxX;
    public float MaxY;
    public float MaxZ;

    public BoundingBoxF(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        MinX = minX;
        MinY = minY;
        MinZ = minZ;
        MaxX = maxX;
        MaxY = maxY;
        MaxZ = maxZ;
    }

    public static BoundingBoxF FromAabb(in KrillAabb box) =>
        new(box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z);
}

/// <summary>A plane n·p + d = 0 as four floats (16 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct PlaneF
{
    public float NormalX;
    public float NormalY;
    public float NormalZ;
    public float D;

    public PlaneF(float normalX, float normalY, float normalZ, float d)
    {
        NormalX = normalX;
        NormalY = normalY;
        NormalZ = normalZ;
        D = d;
    }
}
