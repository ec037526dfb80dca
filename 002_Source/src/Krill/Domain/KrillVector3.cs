using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>Three floats; host-neutral vector, read raw inside SOG and runtime records.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct KrillVector3
{
    public float X;
    public float Y;
    public float Z;

    public KrillVector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static KrillVector3 UnitZ => new(0f, 0f, 1f);

    public readonly float Length => MathF.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Unit vector in the same direction; a zero vector stays zero.</summary>
    public readonly KrillVector3 Normalize()
    {
        float length = Length;
        return length > 0f ? new KrillVector3(X / length, Y / length, Z / length) : this;
    }

    public static float Dot(in KrillVector3 a, in KrillVector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static KrillVector3 Min(KrillVector3 a, KrillVector3 b) =>
        new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));

    public static KrillVector3 Max(KrillVector3 a, KrillVector3 b) =>
        new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
}
