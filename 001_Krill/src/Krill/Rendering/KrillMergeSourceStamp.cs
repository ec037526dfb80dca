using System;
using System.Collections.Generic;

namespace Krill.Rendering;

/// <summary>
/// One component of a merged-family source snapshot: the source key, its data reference,
/// its length and its leaf-order version. A cached merge is reused only when every component
/// still matches — a length-only match is never reuse-eligible.
/// </summary>
public readonly struct KrillMergeSourceStamp
{
    private readonly Guid _key;                // source GUID
    /// <summary>
    /// Compared by reference in Matches, so a new data object with equal contents still counts as
    /// changed.
    /// </summary>
    private readonly object? _dataRef;         // pinned data generation
    private readonly int _length;              // length
    private readonly int _leafOrderVersion;    // leaf-order version

    public KrillMergeSourceStamp(Guid key, object? dataRef, int length, int leafOrderVersion)
    {
        _key = key; _dataRef = dataRef; _length = length; _leafOrderVersion = leafOrderVersion;
    }

    public Guid Key => _key;
    public object? DataRef => _dataRef;
    public int Length => _length;
    public int LeafOrderVersion => _leafOrderVersion;
}

/// <summary>
/// Full-component equality of two merge-source snapshots: every (key, DataRef, length,
/// leafVersion) tuple must match in order; a sequence-length mismatch is a miss.
/// </summary>
public static class KrillMergeFreshness
{
    /// <summary>True iff the two snapshots are component-for-component identical (every tuple
    /// equal in order). Count mismatch or any mismatch ⇒ false. NEVER matches by count alone.</summary>
    public static bool Matches(
        IReadOnlyList<KrillMergeSourceStamp>? snapshot,
        IReadOnlyList<KrillMergeSourceStamp>? current)
    {
        // A missing snapshot on either side is a miss, never treated as fresh.
        if (snapshot == null || current == null) return false;
        if (snapshot.Count != current.Count) return false;
        for (int i = 0; i < snapshot.Count; i++)
        {
            KrillMergeSourceStamp before = snapshot[i], after = current[i];
            if (before.Key != after.Key) return false;
            // Reference comparison only; two null data references count as equal.
            if (!ReferenceEquals(before.DataRef, after.DataRef)) return false;
            if (before.Length != after.Length) return false;
            if (before.LeafOrderVersion != after.LeafOrderVersion) return false;
        }
        return true;
    }
}
