using System;
using System.Collections.Generic;
using Krill.Data;

namespace Clipping;

/// <summary>
/// Structural equality of a frozen identity set against the current descriptors.
/// </summary>
internal static class RenderStateValidator
{
    /// <summary>Frozen structural equality — counts equal AND every (identity, count) pair
    /// equal. Order is significant and there is no reorder fallback; a count mismatch fails
    /// before pair reads.</summary>
    public static bool MatchesDescriptors(IReadOnlyList<Guid>? frozenIds, IReadOnlyList<ObjectDescriptor>? descriptors,
        IReadOnlyList<Guid>? currentIds, IReadOnlyList<int>? counts)
    {
        if (frozenIds == null || descriptors == null || currentIds == null || counts == null) return false;
        // All four lists must have equal counts. This is checked before any indexing, so the loop
        // below cannot run out of range.
        if (frozenIds.Count != descriptors.Count || frozenIds.Count != currentIds.Count || currentIds.Count != counts.Count) return false;
        for (int i = 0; i < frozenIds.Count; i++)
        {
            if (frozenIds[i] != currentIds[i]) return false;
            // Identities are compared frozen against current. Descriptors contribute only their
            // Count; their own ids are not compared here.
            if (descriptors[i].Count != counts[i]) return false;
        }
        return true;
    }
}
