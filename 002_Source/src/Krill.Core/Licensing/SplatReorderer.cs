/*
 * Copies a per-scene SplatData array into a merged array starting at a given index, gathering
 * through an index order when one is given. IsIdentityOrder lets callers treat 0,1,2,... as no
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Krill.Data;

namespace Licensing;

/// <summary>
/// Helpers for copying a per-scene SplatData[] array into a merged array,
/// optionally in a given order.
/// </summary>
internal static class SplatReorderer
{
    internal const int ParallelThreshold = 256 * 1024;

    /// <summary>
    /// Null, empty or identity orders fall back to an Array.Copy of the whole source. Otherwise
    /// order.Length elements are gathered, so order [1,0] on source [a,b] writes b, then a.
    /// </summary>
    internal static void ReorderCopy(SplatData[] source, int[]? order, SplatData[] merged, int start)
    {
        if (order == null || order.Length == 0 || IsIdentityOrder(order))
        {
            Array.Copy(source, 0, merged, start, source.Length);
            return;
        }

        if (order.Length < ParallelThreshold)
        {
            for (int i = 0; i < order.Length; i++)
                merged[start + i] = source[order[i]];
            return;
        }

        var partitioner = Partitioner.Create(0, order.Length);
        Parallel.ForEach(partitioner, range =>
        {
            for (int i = range.Item1; i < range.Item2; i++)
                merged[start + i] = source[order[i]];
        });
    }

    /// <summary>
    /// Uses the order only when its length equals the source length, with no identity check;
    /// otherwise it copies the source unchanged.
    /// </summary>
    internal static void ReorderCopySerial(
        SplatData[] source,
        int[]? order,
        SplatData[] merged,
        int start)
    {
        if (order != null && order.Length == source.Length)
        {
            for (int i = 0; i < order.Length; i++)
                merged[start + i] = source[order[i]];
            return;
        }

        Array.Copy(source, 0, merged, start, source.Length);
    }

    internal static bool IsIdentityOrder(int[] order)
    {
        for (int i = 0; i < order.Length; i++)
            if (order[i] != i) return false;
        return true;
    }
}
