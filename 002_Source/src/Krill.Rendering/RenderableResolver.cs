/*
 * Maps renderables to roster start indices by asset id, and checks that four parallel source lists
 * agree position by position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Krill.Data;

namespace Licensing;

internal readonly struct RosterEntry
{
    internal readonly int Index;
    internal readonly int SplatCount;

    internal RosterEntry(int index, int splatCount)
    {
        Index = index;
        SplatCount = splatCount;
    }
}

internal static class RenderableResolver
{
    /// <summary>
    /// Stops at the first renderable whose id is empty, missing from the roster, or whose vertex
    /// count differs from the roster's splat count. Slots for earlier renderables are already
    /// written, so a false result leaves the buffer partly filled. Example: with roster A=(index 0,
    /// 500 splats), (A,500) writes 0 and returns true, while (A,499) returns false.
    /// </summary>
    internal static bool TryResolveIndices(
        IReadOnlyDictionary<Guid, RosterEntry> roster,
        IReadOnlyList<(Guid AssetId, int VertexCount)> renderables,
        Span<int> objectRangeStarts)
    {
        // A longer buffer is accepted; slots past the renderable count are left untouched.
        if (objectRangeStarts.Length < renderables.Count)
        {
            throw new ArgumentException("Output buffer is smaller than the renderable count.", nameof(objectRangeStarts));
        }

        for (int i = 0; i < renderables.Count; i++)
        {
            (Guid assetId, int vertexCount) = renderables[i];
            if (assetId == Guid.Empty ||
                !roster.TryGetValue(assetId, out RosterEntry entry) ||
                entry.SplatCount != vertexCount)
            {
                return false;
            }

            objectRangeStarts[i] = entry.Index;
        }

        return true;
    }
}

internal static class ListConsistencyChecker
{
    /// <summary>
    /// Returns true only when all four lists are non-null and the same length, ids match at each
    /// position, and each descriptor's Count equals the prepacked count at that position; four
    /// empty lists pass.
    /// </summary>
    public static bool AreSourcesConsistent(
        IReadOnlyList<Guid>? rosterIds,
        IReadOnlyList<ObjectDescriptor>? hostDescriptors,
        IReadOnlyList<Guid>? prepackedIds,
        IReadOnlyList<int>? prepackedCounts)
    {
        if (rosterIds == null ||
            hostDescriptors == null ||
            prepackedIds == null ||
            prepackedCounts == null)
        {
            return false;
        }

        if (rosterIds.Count != hostDescriptors.Count ||
            rosterIds.Count != prepackedIds.Count ||
            prepackedIds.Count != prepackedCounts.Count)
        {
            return false;
        }

        for (int i = 0; i < rosterIds.Count; i++)
        {
            if (rosterIds[i] != prepackedIds[i])
            {
                return false;
            }

            if (hostDescriptors[i].Count != prepackedCounts[i])
            {
                return false;
            }
        }

        return true;
    }
}
