using System;
using Rhino;

namespace Krill.Domain
{
    /// <summary>
    /// Optional guard on the block-edit tracking of <see cref="KrillBlockEditState"/>: when enabled, an edit session
    /// that Krill saw open stays open until an explicit exit command, instead of being settled by the idle heuristics.
    /// Enabled by setting the environment variable KRILL_EDIT_SESSION_GUARD to 1.
    /// </summary>
    internal static class EditSessionGuard
    {
        private static readonly bool _enabled =
            string.Equals(Environment.GetEnvironmentVariable("KRILL_EDIT_SESSION_GUARD"), "1", StringComparison.Ordinal);

        public static bool IsEnabled() => _enabled;

        /// <summary>True while the active document has a block edit open.</summary>
        public static bool IsSessionOpen()
        {
            var doc = RhinoDoc.ActiveDoc;
            return doc != null && (KrillPlugin.GetEditState(doc)?.InEdit ?? false);
        }
    }
}
