/*
 * Bakes the size filter's live delete preview into the splat object. It first requires an edit
 * session, a selected object, DeletePreview mode, an index with stable identity and an active
 * gesture filter. It then gathers the stable source indices of leaves the size range rejects and
 * that are not already hidden. It hides those indices through the mask editor and downgrades the
 * filter to a selection filter that keeps its range.
 */
using Rhino;
using Rhino.Commands;

namespace Krill.Commands
{
    /// <summary>
    /// Splat size filter — accept path. Only live-applies while the command is delete
    /// preview; otherwise the filter is just a UI filter and there is nothing to bake.
    /// </summary>
    public sealed class KrillSplatSizeFilterAcceptCommand : Command
    {
        public override string EnglishName => "KrillSplatSizeFilterAccept";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!KrillSplatEditCommand.IsSessionActive())
            {
                RhinoApp.WriteLine("KrillSplatSizeFilterAccept: run KrillSplatEdit first.");
                return Result.Cancel;
            }

            var obj = KrillSplatEditCommand.ActiveSelectedObject;
            if (obj == null ||
                Interaction.KrillSplatSizeFilter.Mode !=
                    Interaction.KrillSplatSizeFilterMode.DeletePreview)
            {
                RhinoApp.WriteLine("KrillSplatSizeFilterAccept: switch the size filter to live delete first.");
                return Result.Cancel;
            }

            var defIndex = Data.Selection.KrillSplatIndexService.TryGetDefIndex(obj);
            // HideSplats takes stable source indices, so without a stable identity the linear rows
            // cannot be mapped to them.
            if (defIndex == null || !defIndex.HasStableIdentity)
            {
                RhinoApp.WriteLine("KrillSplatSizeFilterAccept: no stable splat identity — re-import or re-bake.");
                return Result.Cancel;
            }

            bool[]? alreadyHidden = Data.Selection.KrillSplatIndexService.TryGetHiddenBitmap(obj);
            var filter = Interaction.KrillSplatSizeFilter.GetGestureFilter(obj);
            // GetGestureFilter is inactive when the filter was applied to a different object, even
            // in DeletePreview mode.
            if (!filter.Active)
            {
                RhinoApp.WriteLine("KrillSplatSizeFilterAccept: the size filter is not active.");
                return Result.Cancel;
            }

            // Every leaf the gesture allows is out of scope; everything else is deleted.
            var stableIndices = new System.Collections.Generic.List<uint>();
            // Example: with range [0.1, 0.5], a leaf whose largest log scale is ln 0.8 has sigma
            // 0.8. Allows rejects it, so its stable index is collected for deletion.
            for (int linearIndex = 0, n = defIndex.LeafCount; linearIndex < n; linearIndex++)
            {
                if (alreadyHidden != null && alreadyHidden[linearIndex]) continue;     // already gone
                if (filter.Allows(linearIndex)) continue;                              // visible, keep
                // A leaf with no source index is skipped and survives.
                if (defIndex.TryGetSourceIndex(linearIndex, out uint stable))
                    stableIndices.Add(stable);
            }
            if (stableIndices.Count == 0)
            {
                RhinoApp.WriteLine("Krill: no splats in the size range.");
                return Result.Nothing;
            }

            int hidden = Data.Selection.KrillSplatMaskEditor.HideSplats(doc, obj, stableIndices);
            // Mode becomes SelectionFilter, so a repeated Accept is refused at the mode check.
            Interaction.KrillSplatSizeFilter.DowngradePreviewToSelectionFilter(doc);
            RhinoApp.WriteLine($"Krill: {hidden:N0} splat(s) deleted by size filter (Ctrl+Z undoes).");
            return hidden > 0 ? Result.Success : Result.Nothing;
        }
    }
}
