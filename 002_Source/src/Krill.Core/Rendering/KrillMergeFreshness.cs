using System;
using System.Collections.Generic;

namespace Krill.Rendering;

/// <summary>
/// Compares two merge-source snapshots to decide whether a previously-computed
/// merged array is still valid.
/// </summary>
public static class KrillMergeFreshness
{
    /// <summary>
    /// Returns false if either list is null, including both. Comparison is position by position, so
    /// reordering the sources counts as a change. DataRef is compared by reference, so a new array
    /// with equal contents still fails.
    /// </summary>
    public static bool Matches(
        IReadOnlyList<KrillMergeSourceStamp>? snapshot,
        IReadOnlyList<KrillMergeSourceStamp>? current)
    {
        if (snapshot == null || current == null || snapshot.Count != current.Count)
            return false;
        for (int i = 0; i < snapshot.Count; i++)
        {
            var a = snapshot[i];
            var b = current[i];
            if (a.Key != b.Key || !ReferenceEquals(a.DataRef, b.DataRef)
                || a.Length != b.Length || a.LeafOrderVersion != b.LeafOrderVersion)
                return false;
        }
        return true;
    }
}
