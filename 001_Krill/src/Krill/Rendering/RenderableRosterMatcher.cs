using System;
using System.Collections.Generic;

namespace Clipping
{
    /// <summary>A cached proxy id's stable roster sort index and expected splat count.</summary>
    internal readonly struct RosterEntry
    {
        internal readonly int Index;     // roster sort index
        internal readonly int SplatCount;   // the proxy's expected splat count

        internal RosterEntry(int index, int version)
        {
            this.Index = index;
            SplatCount = version;
        }
    }

    internal static class RenderableRosterMatcher
    {
        /// <summary>Fail-closed roster translation of each renderable's proxy id to its stable
        /// roster index, in renderable order; false when any is unresolved or its splat count
        /// differs. Never fabricates or positionally reuses an index.</summary>
        internal static bool TryResolveIndices(IReadOnlyDictionary<Guid, RosterEntry> roster,
            IReadOnlyList<(Guid proxyId, int renderedSplats)> renderables, Span<int> indices)
        {
            if (indices.Length < renderables.Count)
                throw new ArgumentException(App.Resources.StringTable.GetText375(), App.Resources.StringTable.GetText376());
            for (int i = 0; i < renderables.Count; i++)
            {
                (Guid proxyId, int renderedSplats) = renderables[i];
                if (proxyId == Guid.Empty || !roster.TryGetValue(proxyId, out RosterEntry entry) || entry.SplatCount != renderedSplats)
                    return false;
                indices[i] = entry.Index;
            }
            return true;
        }
    }
}
