using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>Axis-aligned box, exactly two vectors (24 bytes): it is read raw from SOG headers. Bounds are inclusive.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct KrillAabb
{
    public KrillVector3 Min;
    public KrillVector3 Max;

    public KrillAabb(KrillVector3 min, KrillVector3 max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>The inverted box (min = +max float, max = -max float); not valid.</summary>
    public static KrillAabb Empty => new(
        new KrillVector3(float.MaxValue, float.MaxValue, float.MaxValue),
        new KrillVector3(-float.MaxValue, -float.MaxValue, -float.MaxValue));

    public readonly bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public readonly KrillVector3 Center => new((Min.X + Max.X) * 0.5f, (Min.Y + Max.Y) * 0.5f, (Min.Z + Max.Z) * 0.5f);

    /// <summary>Box around the eight transformed corners; an invalid box stays as it is.</summary>
    public readonly KrillAabb Transform(in KrillMatrix4x4 matrix)
    {
        if (!IsValid)
        {
            return this;
        }

        var min = new KrillVector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new KrillVector3(-float.MaxValue, -float.MaxValue, -float.MaxValue);
        for (int corner = 0; corner < 8; corner++)
        {
            var p = matrix.TransformPoint(new KrillVector3(
                (corner & 1) == 0 ? Min.X : Max.X,
                (corner & 2) == 0 ? Min.Y : Max.Y,
                (corner & 4) == 0 ? Min.Z : Max.Z));
            min = KrillVector3.Min(min, p);
            max = KrillVector3.Max(max, p);
        }

        return new KrillAabb(min, max);
    }

    /// <summary>True when the boxes overlap or touch; false when either is invalid.</summary>
    public readonly bool Intersects(in KrillAabb other) =>
        IsValid && other.IsValid &&
        Min.X <= other.Max.X && Max.X >= other.Min.X &&
        Min.Y <= other.Max.Y && Max.Y >= other.Min.Y &&
        Min.Z <= other.Max.Z && Max.Z >= other.Min.Z;

    /// <summary>True when the other box lies wholly inside this one (faces may touch).</summary>
    public readonly bool Contains(in KrillAabb other) =>
        IsValid && other.IsValid &&
        other.Min.X >= Min.X && other.Max.X <= Max.X &&
        other.Min.Y >= Min.Y && other.Max.Y <= Max.Y &&
        other.Min.Z >= Min.Z && other.Max.Z <= Max.Z;
}
