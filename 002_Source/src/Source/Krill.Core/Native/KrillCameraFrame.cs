using Krill.Domain;

namespace Krill.Native;

/// <summary>
/// Host-agnostic camera tick: eye/target/up vectors, projection extents,
/// viewport size and view/projection matrices.
/// </summary>
public struct KrillCameraFrame
{
    public KrillPoint3d Eye;
    public KrillPoint3d Target;
    public KrillPoint3d Up;

    public bool IsParallelProjection;
    public double Left, Right, Bottom, Top, Near, Far;

    public uint ViewportWidth;
    public uint ViewportHeight;

    /// <summary>
    /// Arrays are references: a default frame holds null here, and copying the struct shares them.
    /// </summary>
    public float[] ViewMatrix;
    public float[] ProjectionMatrix;
}
