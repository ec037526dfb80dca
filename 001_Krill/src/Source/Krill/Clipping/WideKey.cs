/*
 * Immutable value type holding thirty required 64-bit counters and one 32-bit counter, Part31.
 * Checksum adds Part01 through Part30 left to right with saturating addition, and Part31 plays no
 * part in it. As a struct, the whole set of fields is copied on each assignment or by-value pass.
 * default(WideKey) bypasses the required initializers, leaving every part zero, so its Checksum is
 * 0.
 */
namespace Clipping;

/// <summary>Set of counters with a saturating checksum over the 64-bit parts.</summary>
internal readonly struct WideKey
{
    /// <summary>
    /// The saturating sum starts here; if Part01 alone is ulong.MaxValue, Checksum returns
    /// ulong.MaxValue whatever the other parts hold.
    /// </summary>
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
    public required ulong Part14 { get; init; }
    public required ulong Part15 { get; init; }
    public required ulong Part16 { get; init; }
    public required ulong Part17 { get; init; }
    public required ulong Part18 { get; init; }
    public required ulong Part19 { get; init; }
    public required ulong Part20 { get; init; }
    public required ulong Part21 { get; init; }
    public required ulong Part22 { get; init; }
    public required ulong Part23 { get; init; }
    public required ulong Part24 { get; init; }
    public required ulong Part25 { get; init; }
    public required ulong Part26 { get; init; }
    public required ulong Part27 { get; init; }
    public required ulong Part28 { get; init; }
    public required ulong Part29 { get; init; }
    public required ulong Part30 { get; init; }
    /// <summary>
    /// Part31 is uint and is the only member left out of Checksum, so changing it never changes the
    /// result.
    /// </summary>
    public required uint Part31 { get; init; }
    /// <summary>Returns the sum of the 64-bit parts, clamped to <see cref="ulong.MaxValue"/>.</summary>
    public ulong Checksum() => Part01.SaturatingAdd(Part02).SaturatingAdd(Part03).SaturatingAdd(Part04)
        .SaturatingAdd(Part05).SaturatingAdd(Part06).SaturatingAdd(Part07).SaturatingAdd(Part08)
        .SaturatingAdd(Part09).SaturatingAdd(Part10).SaturatingAdd(Part11).SaturatingAdd(Part12)
        .SaturatingAdd(Part13).SaturatingAdd(Part14).SaturatingAdd(Part15).SaturatingAdd(Part16)
        .SaturatingAdd(Part17).SaturatingAdd(Part18).SaturatingAdd(Part19).SaturatingAdd(Part20)
        .SaturatingAdd(Part21).SaturatingAdd(Part22).SaturatingAdd(Part23).SaturatingAdd(Part24)
        .SaturatingAdd(Part25).SaturatingAdd(Part26).SaturatingAdd(Part27).SaturatingAdd(Part28)
        .SaturatingAdd(Part29).SaturatingAdd(Part30);
}
