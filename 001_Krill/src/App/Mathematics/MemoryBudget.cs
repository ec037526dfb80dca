/*
 * Splits a byte total into small, medium and large shares of about 20, 40 and 40 percent, returns
 * the share for a chunk kind, and formats all four amounts in GiB. The struct is immutable, and
 * its constructor is private, so Split is the way to build one that holds values.
 */
using App.Resources;
using System;

namespace App.Mathematics;

internal readonly struct MemoryBudget
{
    private readonly UInt64 total;
    private readonly UInt64 small;
    private readonly UInt64 medium;
    private readonly UInt64 large;

    internal const Double SmallRatio = 0.2;
    internal const Double MediumRatio = 0.4;
    internal const Double LargeRatio = 0.4;

    internal UInt64 Total => total;

    internal UInt64 Small => small;

    internal UInt64 Medium => medium;

    internal UInt64 Large => large;

    private MemoryBudget(UInt64 total, UInt64 small, UInt64 medium, UInt64 large)
    {
        this.total = total;
        this.small = small;
        this.medium = medium;
        this.large = large;
    }

    internal static MemoryBudget Split(UInt64 total)
    {
        var small = (UInt64) (total * 0.2);
        var medium = (UInt64) (total * 0.4);
        // Large takes the remainder, so the three shares always add up to total even after
        // truncation: a total of 7 gives small 1 (1.4 truncated), medium 2 (2.8 truncated) and
        // large 4.
        var large = total - small - medium;
        return new MemoryBudget(total, small, medium, large);
    }

    /// <summary>
    /// Maps ChunkKind.First, Second and Third to the small, medium and large shares; any other
    /// value gets 0 bytes.
    /// </summary>
    internal UInt64 Share(ChunkKind kind)
    {
        return kind switch
        {
            ChunkKind.First => this.Small,
            ChunkKind.Second => this.Medium,
            ChunkKind.Third => this.Large,
            _ => 0,
        };
    }

    public override String ToString()
        => $"{StringTable.ME()}{ToGigabytes(this.Total).ToString(StringTable.GetString302())}{StringTable.Me()}{ToGigabytes(this.Small).ToString(StringTable.GetString302())}{StringTable.GetString142()}{StringTable.MF()}{ToGigabytes(this.Medium).ToString(StringTable.GetString302())}{StringTable.Mf()}{ToGigabytes(this.Large).ToString(StringTable.GetString302())}{StringTable.MG()}";

    /// <summary>
    /// Divides by 2^30, so 1073741824 bytes gives 1.0.
    /// </summary>
    internal static Double ToGigabytes(UInt64 bytes)
    {
        return bytes / 1073741824.0;
    }
}
