namespace Krill.Rendering;

/// <summary>
/// Consts are inlined at compile time, so rebuild dependent assemblies after changing this.
/// </summary>
public static class KrillTraversalLimits
{
    /// <summary>
    /// Maximum traversal depth consumed by the visibility passes.
    /// </summary>
    public const int MaxDepth = 64;
}
