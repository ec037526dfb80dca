namespace Krill;

/// <summary>
/// Namespace-level compile-time gates.
/// </summary>
public static class GlobalSettings
{
    /// <summary>
    /// Gates plugin-side dev tooling.
    /// </summary>
    public const bool DEBUG_MODE = true;
}
