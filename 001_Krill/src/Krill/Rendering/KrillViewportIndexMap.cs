/*
 * Assigns consecutive indices from 0 to viewport ids in the order RhinoDoc.Views enumerates them,
 * giving a page view's own viewport first and then its detail viewports. Build walks the views and
 * hands each id to Assign, which skips empty and already-seen ids and returns false at
 * MaxIndexedViewports to make Build stop. The cap warning is logged at most once per Build call.
 */
using App.Resources;
using Krill.Diagnostics;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace Krill.Rendering;

/// <summary>
/// Maps viewport GUIDs to shader array indices in RhinoDoc.Views order; a page view contributes its own
/// viewport followed by its detail viewports. At most MaxIndexedViewports entries are assigned.
/// </summary>
public static class KrillViewportIndexMap
{
    public const int MaxIndexedViewports = 64;

    public static Dictionary<Guid, int> Build(RhinoDoc doc)
    {
        var map = new Dictionary<Guid, int>();
        // A null document yields an empty map instead of an exception.
        if (doc == null) return map;

        int index = 0;
        bool capWarningLogged = false;
        foreach (RhinoView view in doc.Views)
        {
            if (view == null) continue;

            if (view is RhinoPageView pageView)
            {
                if (pageView.MainViewport != null && !Assign(map, pageView.MainViewport.Id, ref index, ref capWarningLogged))
                    break;

                DetailViewObject[] details = null;
                try
                {
                    // A failure here is logged and only this page's details are skipped; its main
                    // viewport keeps its index.
                    details = pageView.GetDetailViews();
                }
                catch (Exception ex)
                {
                    KrillLogger.Warn(StringTable.GetText415() + pageView.PageName + StringTable.GetString89() + ex.Message);
                }

                if (details != null)
                {
                    foreach (DetailViewObject detail in details)
                    {
                        if (detail?.Viewport == null) continue;
                        if (!Assign(map, detail.Viewport.Id, ref index, ref capWarningLogged)) return map;
                    }
                }
                // Skips the plain-view branch so the page's main viewport is not passed to Assign
                // again.
                continue;
            }

            if (view.MainViewport != null && !Assign(map, view.MainViewport.Id, ref index, ref capWarningLogged))
                break;
        }

        return map;
    }

    private static bool Assign(Dictionary<Guid, int> map, Guid id, ref int index, ref bool capWarningLogged)
    {
        // Empty and repeated ids return true without consuming an index, so iteration continues
        // and the first index given to an id is kept.
        if (id == Guid.Empty) return true;
        if (map.ContainsKey(id)) return true;
        if (index >= MaxIndexedViewports)
        {
            if (!capWarningLogged)
            {
                capWarningLogged = true;
                KrillLogger.Warn($"{StringTable.GetText416()}{MaxIndexedViewports}{StringTable.GetText417()}" + StringTable.GetText418());
            }

            return false;
        }

        // Post-increment: the first id gets 0 and the 64th gets 63; a 65th distinct id is refused.
        map[id] = index++;
        return true;
    }
}
