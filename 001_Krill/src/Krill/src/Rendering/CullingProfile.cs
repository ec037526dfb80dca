namespace Krill.Rendering
{
    public enum CullingProfileKind
    {
        QualityMax,
        Balanced,
        Performance
    }

    /// <summary>Hard limits for recursive DAG traversal.</summary>
    public static class KrillTraversalLimits
    {
        /// <summary>
        /// Capping depth at 64 keeps recursive traversal from growing the stack without bound.
        /// </summary>
        public const int MaxDepth = 64;
    }
}
