namespace Krill.Data;

/// <summary>
/// Stepped phase of the display optimization: <c>None</c> is the resting
/// state, <c>Optimizing</c> the optimization pass, <c>Activating</c> the
/// activation of the optimized form, and <c>AwaitingFirstPresent</c> the
/// wait for the next presented frame.
/// </summary>
public enum KrillDisplayOptimizationPhase
{
    /// <summary>
    /// Zero is the resting state, so a default field starts at None.
    /// </summary>
    None = 0,
    Optimizing = 1,
    Activating = 2,
    AwaitingFirstPresent = 3,
}
