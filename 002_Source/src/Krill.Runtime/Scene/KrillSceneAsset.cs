using Krill.Data;
using Krill.Domain;

namespace Krill.Runtime.Scene;

public sealed class KrillSceneAsset
{
    private SplatData[]? splatData;
    private SplatQuantRange? quantRange;
    private KrillAabb? cachedLocalBounds;

    public KrillSceneAsset(Guid id, string filePath)
    {
        Id = id;
        // A null path becomes empty. DisplayName is derived only here, so assigning FilePath later
        // leaves DisplayName unchanged.
        FilePath = filePath ?? string.Empty;
        DisplayName = Path.GetFileNameWithoutExtension(FilePath);
    }

    public Guid Id { get; }
    public string FilePath { get; set; }
    public string DisplayName { get; set; }

    /// <summary>
    /// Leaf splat array, or null while unloaded. Setting it resets the cached quantization
    /// range, bounds, packet ranges and source indices, and bumps <see cref="DataVersion"/>.
    /// </summary>
    public SplatData[]? SplatData
    {
        get => splatData;
        set
        {
            // ShRest, LeafCount, LeavesInStoredOrder and LocalBoundsOverride are not touched by
            // this setter and keep their previous values.
            splatData = value;
            quantRange = null;
            cachedLocalBounds = null;
            PacketQuantRanges = null;
            SourceIndices = null;
            DataVersion++;
        }
    }

    /// <summary>
    /// Monotonic counter bumped by the <see cref="SplatData"/> setter.
    /// </summary>
    public int DataVersion { get; private set; }

    /// <summary>
    /// Authored leaf count. 0 = not determined — every loaded leaf is used.
    /// </summary>
    public int LeafCount { get; set; }

    /// <summary>
    /// <see cref="LeafCount"/> when determined and within the loaded array, otherwise the
    /// whole array length.
    /// </summary>
    public int EffectiveLeafCount
    {
        get
        {
            int loaded = splatData?.Length ?? 0;
            // With 120 loaded, LeafCount 100 gives 100, while LeafCount 0 or 150 gives 120. With
            // nothing loaded the result is 0.
            return LeafCount > 0 && LeafCount <= loaded ? LeafCount : loaded;
        }
    }

    /// <summary>
    /// True while <see cref="SplatData"/> is in stored leaf order; required for
    /// <see cref="PacketQuantRanges"/> to be used.
    /// </summary>
    public bool LeavesInStoredOrder { get; set; }

    /// <summary>
    /// Per-packet opacity-quantization ranges. Null = absent.
    /// </summary>
    public KrillPacketRangeSet? PacketQuantRanges { get; set; }

    /// <summary>
    /// Per-leaf source indices, positional over <see cref="SplatData"/>.
    /// </summary>
    public uint[]? SourceIndices { get; set; }

    /// <summary>
    /// Per-leaf ShRest coefficients, positional over <see cref="SplatData"/>.
    /// </summary>
    public byte[]? ShRest { get; set; }

    /// <summary>
    /// Local-space bounds override: when set and valid, it is returned as this asset's
    /// local bounds.
    /// </summary>
    public KrillAabb? LocalBoundsOverride { get; set; }

    public bool SyntheticSinglePacket { get; set; }

    public KrillPacketRangeSet? GetEligiblePacketRanges()
    {
        KrillPacketRangeSet? ranges = PacketQuantRanges;
        SplatData[]? array = splatData;
        // Ranges are handed out only for non-empty data in stored leaf order whose ranges tile the
        // array length exactly; otherwise the result is null.
        if (ranges == null || array == null || array.Length == 0 || !LeavesInStoredOrder)
            return null;
        if (!ranges.TilesExactly(array.Length))
            return null;
        return ranges;
    }

    public SplatQuantRange GetQuantRange()
    {
        if (quantRange != null)
            return quantRange;

        SplatData[]? array = splatData;
        // Returns null for unloaded or empty data despite the non-nullable return type. Nothing is
        // cached in that case, so each call checks again.
        if (array == null || array.Length == 0)
            return null!;
        quantRange = SplatQuantRange.Compute(array, 0, array.Length);
        return quantRange;
    }

    public KrillAabb GetLocalBounds()
    {
        // An invalid override is ignored and falls through to the cached or computed bounds.
        if (LocalBoundsOverride.HasValue && LocalBoundsOverride.Value.IsValid)
            return LocalBoundsOverride.Value;

        if (cachedLocalBounds.HasValue)
            return cachedLocalBounds.Value;

        SplatData[]? array = splatData;
        // Only the first EffectiveLeafCount entries are scanned. The cache is cleared only by the
        // SplatData setter, so changing LeafCount afterwards keeps the old bounds.
        int count = EffectiveLeafCount;
        if (array == null || count <= 0)
            return KrillAabb.Empty;

        // Seeded from element 0, which exists because count is at least 1, so the loop starts at
        // 1.
        float minX = array[0].PositionX;
        float minY = array[0].PositionY;
        float minZ = array[0].PositionZ;
        float maxX = minX;
        float maxY = minY;
        float maxZ = minZ;

        for (int i = 1; i < count; i++)
        {
            ref SplatData splat = ref array[i];
            if (splat.PositionX < minX) minX = splat.PositionX;
            if (splat.PositionY < minY) minY = splat.PositionY;
            if (splat.PositionZ < minZ) minZ = splat.PositionZ;
            if (splat.PositionX > maxX) maxX = splat.PositionX;
            if (splat.PositionY > maxY) maxY = splat.PositionY;
            if (splat.PositionZ > maxZ) maxZ = splat.PositionZ;
        }

        cachedLocalBounds = new KrillAabb(new KrillVector3(minX, minY, minZ), new KrillVector3(maxX, maxY, maxZ));
        return cachedLocalBounds.Value;
    }
}
