/*
 * Holds fifteen counters that must all be set at construction and are fixed afterwards: four
 * 32-bit and eleven 64-bit. Total adds only the eleven 64-bit ones, and each step saturates so the
 * result stops at ulong.MaxValue instead of wrapping.
 */
using Krill.Rendering;

namespace Clipping;

/// <summary>Set of counters; the total covers the 64-bit counters only.</summary>
internal sealed class ExtendedKey
{
    /// <summary>
    /// Part01 through Part04 are uint and Total leaves them out, so changing them never changes the
    /// sum.
    /// </summary>
    public required uint Part01 { get; init; }
    public required uint Part02 { get; init; }
    public required uint Part03 { get; init; }
    public required uint Part04 { get; init; }
    /// <summary>
    /// Total chains from here through Part15; once a partial sum reaches ulong.MaxValue it stays
    /// there, because adding any further value is clamped back to MaxValue.
    /// </summary>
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
    /// <summary>Returns the sum of the 64-bit counters, clamped to <see cref="ulong.MaxValue"/>.</summary>
    public ulong Total() => Part05.SaturatingAdd(Part06).SaturatingAdd(Part07).SaturatingAdd(Part08)
        .SaturatingAdd(Part09).SaturatingAdd(Part10).SaturatingAdd(Part11).SaturatingAdd(Part12)
        .SaturatingAdd(Part13).SaturatingAdd(Part14).SaturatingAdd(Part15);
}
