/*
 * Holds thirteen 64-bit counters that are each required at initialization and fixed afterwards;
 * Total folds them left to right with SaturatingAdd. For example, Part01 = ulong.MaxValue - 5 plus
 * Part02 = 10 wraps to 4, which is below the left operand, so the result is clamped to
 * ulong.MaxValue and every later addition keeps it there.
 */
namespace Clipping;

/// <summary>Set of frame counters with a saturating total.</summary>
internal sealed class SumKey
{
    public required ulong Part01 { get; init; }
    public required ulong Part02 { get; init; }
    public required ulong Part03 { get; init; }
    public required ulong Part04 { get; init; }
    public required ulong Part05 { get; init; }
    public required ulong Part06 { get; init; }
    public required ulong Part07 { get; init; }
    public required ulong Part08 { get; init; }
    public required ulong Part09 { get; init; }
    public required ulong Part10 { get; init; }
    public required ulong Part11 { get; init; }
    public required ulong Part12 { get; init; }
    public required ulong Part13 { get; init; }
    /// <summary>Returns the sum of all counters, clamped to <see cref="ulong.MaxValue"/>.</summary>
    public ulong Total() => Part01.SaturatingAdd(Part02).SaturatingAdd(Part03).SaturatingAdd(Part04)
        .SaturatingAdd(Part05).SaturatingAdd(Part06).SaturatingAdd(Part07).SaturatingAdd(Part08)
        .SaturatingAdd(Part09).SaturatingAdd(Part10).SaturatingAdd(Part11).SaturatingAdd(Part12)
        .SaturatingAdd(Part13);
}
