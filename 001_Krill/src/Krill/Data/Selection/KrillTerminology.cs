using System.Collections.Generic;

namespace Krill.Data.Selection
{
    /// <summary>
    /// User-facing words for splat editing, looked up by key (undo labels of mask edits).
    /// An unknown key is returned as it is.
    /// </summary>
    public sealed class KrillTerminology
    {
        private readonly Dictionary<string, string> _terms;

        private KrillTerminology(Dictionary<string, string> terms)
        {
            _terms = terms;
        }

        public static KrillTerminology Current { get; } = new KrillTerminology(new Dictionary<string, string>
        {
            ["krill.cmd.gs_hide"] = "Hide Splats",
            ["krill.cmd.gs_unhide"] = "Unhide Splats",
            ["krill.cmd.gs_unhide_all"] = "Unhide All Splats",
            ["krill.cmd.gs_undo_label"] = "Krill Splat Edit",
            ["krill.cmd.gs_bake_undo_label"] = "Krill Splat Edit (Baked)",
        });

        public string Get(string key)
        {
            return key != null && _terms.TryGetValue(key, out var term) ? term : key;
        }
    }
}
