namespace Krill.Domain;

/// <summary>
/// What the LOD selection needs of a camera: its position and the pixels one unit of error covers at
/// distance one (projected error = error * ProjectionScalePixels / distance; orthographic views drop the distance).
/// </summary>
public readonly struct KrillCameraProjection
{
    public readonly KrillVector3 Position;
    public readonly float ProjectionScalePixels;
    public readonly bool IsOrthographic;
    public readonly bool IsValid;

    public KrillCameraProjection(KrillVector3 position, float projectionScalePixels, bool isOrthographic, bool isValid)
    {
        Position = position;
        ProjectionScalePixels = projectionScalePixels;
        IsOrthographic = isOrthographic;
        IsValid = isValid;
    }

    /// <summary>No camera: LOD selection falls back to the leaf level.</summary>
    public static KrillCameraProjection None => default;
}
