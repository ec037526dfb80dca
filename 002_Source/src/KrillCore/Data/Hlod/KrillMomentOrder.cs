namespace Krill.Data.Hlod;

/// <summary>
/// Moment order: <c>Mean</c> holds the mean band, <c>SecondMoment</c>
/// the second moment.
/// </summary>
public enum KrillMomentOrder
{
    /// <summary>
    /// Values start at one, so a default zero matches no member.
    /// </summary>
    Mean = 1,
    SecondMoment = 2,
}
