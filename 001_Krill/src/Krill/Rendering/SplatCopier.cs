/*
 * Writes source splats into a destination array at an offset, either as one block copy or gathered
 * through an order map so that destination[offset + i] = source[order[i]]; splat values stay
 * unchanged, only their positions move.
 */
using System;
using Krill.Data;

namespace Clipping;

/// <summary>
/// Copies splats into a combined buffer through a point-order map; large maps are copied
/// in parallel. The order changes placement, not bytes.
/// </summary>
internal static class SplatCopier
{
    internal const int ParallelThreshold = 262144;

    internal static void CopyOrdered(SplatData[] source, int[] order, SplatData[] destination, int destinationOffset)
    {
        // A null or identity order takes the block copy. The identity test itself walks the whole
        // map once.
        if (order is null || IsIdentityOrder(order))
        {
            Array.Copy(source, 0, destination, destinationOffset, source.Length);
            return;
        }

        if (order.Length < ParallelThreshold)
        {
            for (int i = 0; i < order.Length; i++) destination[destinationOffset + i] = source[order[i]];
            return;
        }

        // Each partition range writes its own destination indices, so parallel workers never write
        // the same element.
        System.Threading.Tasks.Parallel.ForEach(
            System.Collections.Concurrent.Partitioner.Create(0, order.Length),
            range => { for (int i = range.Item1; i < range.Item2; i++) destination[destinationOffset + i] = source[order[i]]; });
    }

    internal static void CopyOrderedSerial(SplatData[] source, int[]? order, SplatData[] destination, int destinationOffset)
    {
        // The order is used only when its length equals the source's. Any other length falls back
        // to a plain copy; for example, a 10-entry order on 12 splats copies all 12 as they are.
        if (order is not null && order.Length == source.Length)
        {
            for (int i = 0; i < order.Length; i++) destination[destinationOffset + i] = source[order[i]];
            return;
        }
        Array.Copy(source, 0, destination, destinationOffset, source.Length);
    }

    internal static bool IsIdentityOrder(int[] order)
    {
        for (int i = 0; i < order.Length; i++) if (order[i] != i) return false;
        return true;
    }
}
