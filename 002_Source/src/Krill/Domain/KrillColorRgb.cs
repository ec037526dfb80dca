using System.Runtime.InteropServices;

namespace Krill.Domain;

/// <summary>Linear colour, three floats in 0..1.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct KrillColorRgb
{
    public float R;
    public float G;
    public float B;

    public static KrillColorRgb White => new() { R = 1f, G = 1f, B = 1f };
}
