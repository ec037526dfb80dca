using Krill.Data;

namespace Krill.Runtime.Scene;

/// <summary>
/// Point-marker asset helpers: palette and splat DC color encoding.
/// </summary>
public static class KrillMarkerAsset
{
    private const float ShC0 = 0.282095f;

    /// <summary>Converts a target linear RGB channel to a stored splat-DC value.</summary>
    public static float ColorDc(float linearChannel)
    {
        // Channels at or above 0.999 map to 2, and at or below 0.001 map to -2. Between those, DC
        // = (c - 0.5) / ShC0, so 0.75 gives about 0.886 and 0.5 gives 0.
        if (linearChannel >= 0.999f) return 2f;
        if (linearChannel <= 0.001f) return -2f;
        return (linearChannel - 0.5f) / ShC0;
    }

    private static byte[] ComponentBytes(int points)
    {
        // One byte per coefficient per point, each set to ZeroByte; zero points gives an empty
        // array.
        var data = new byte[points * KrillShStream.CoeffsPerSplat];
        data.AsSpan().Fill(KrillShStream.ZeroByte);
        return data;
    }

    /// <summary>
    /// One linear-RGB color per palette category.
    /// </summary>
    public static readonly float[][] Palette =
    {
        new[] { 1f, 0f, 1f },       // 0 magenta
        new[] { 1f, 0f, 0f },       // 1 red
        new[] { 0f, 1f, 0f },       // 2 green
        new[] { 1f, 1f, 0f },       // 3 yellow
        new[] { 0f, 1f, 1f },       // 4 cyan
        new[] { 1f, 0.45f, 0f },    // 5 orange
        new[] { 1f, 1f, 1f },       // 6 white
        new[] { 0.55f, 0.3f, 1f }   // 7 violet
    };
}

/// <summary>One decoded point marker.</summary>
public readonly struct KrillMarkerPoint
{
    public KrillMarkerPoint(float x, float y, float z, int colorIndex)
    {
        X = x;
        Y = y;
        Z = z;
        ColorIndex = colorIndex;
    }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public int ColorIndex { get; }
}
