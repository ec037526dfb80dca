using System;
using App.Resources;
using Krill;
using Krill.Domain;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using Krill.Data;
using Krill.Diagnostics;

namespace App.Mathematics
{
    /// <summary>
    /// Krill's mouse-action observer, built on Rhino's MouseCallback.
    ///
    /// Handles a double-click when:
    ///   * The active document is non-null.
    ///   * The user is doing a plain left double-click (no ctrl/shift).
    ///   * No Rhino command is currently running.
    ///   * The double-clicked object is a Krill block instance.
    ///
    /// If the companion plug-in is loaded, the click is left to Rhino; otherwise the click is
    /// cancelled, the instance is selected and a script is run on it.
    /// </summary>
    internal sealed class BlockDoubleClickHandler : MouseCallback
    {
        private static BlockDoubleClickHandler instance;

        private BlockDoubleClickHandler() { }

        public static void Enable()
        {
            if (instance == null) instance = new BlockDoubleClickHandler();
            instance.Enabled = true;
        }

        public static void Disable()
        {
            if (instance == null) return;
            instance.Enabled = false;
            instance = null;
        }

        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            if (e == null || e.View == null) return;
            if (e.MouseButton != MouseButton.Left) return;
            if (e.CtrlKeyDown || e.ShiftKeyDown) return;

            if (RhinoApp.InCommand > 0) return;

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            InstanceObject clicked = PickKrillInstance(doc, e);
            KrillBlockEditState state = KrillPlugin.GetEditState(doc);
            if (state?.InEdit == true)
            {
                if (clicked == null
                    || clicked.Id != state.EditingIRefId)
                {
                    KrillPlugin.ScheduleModeRestore(
                        doc,
                        clicked != null
                            ? StringTable.nQ() + clicked.Id.ToString(StringTable.GetString152())
                            : StringTable.nq());
                }
            }

            if (clicked == null) return;
            if (!IsKrillBlockInstance(clicked)) return;

            // When the companion plug-in is loaded, the double-click is left to Rhino.
            if (PlugInLocator.FindPlugIn(out _, out _) == PlugInLocator.PlugInState.Loaded)
            {
                if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.nR() + StringTable.nr() + clicked.Id.ToString(StringTable.GetString152()) + StringTable.nS() + StringTable.ns());
                return;
            }

            e.Cancel = true;

            try
            {
                doc.Objects.UnselectAll();
                clicked.Select(true, true, true, false, false, false);
                if (KrillLogger.IsDebugEnabled) KrillLogger.Debug(StringTable.nT() + clicked.Id.ToString(StringTable.GetString152()) + StringTable.nt());
                RhinoApp.RunScript(StringTable.nU(), false);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.nu() + ex.Message + StringTable.nV());
                e.Cancel = false;
            }
        }

        private static bool IsKrillBlockInstance(InstanceObject obj)
        {
            try
            {
                InstanceDefinition def = obj?.InstanceDefinition;
                if (def == null || def.IsDeleted) return false;
                return KrillUserStringKeys.ReadKrillBlockType(def) != null;
            }
            catch
            {
                return false;
            }
        }

        private static InstanceObject PickKrillInstance(RhinoDoc doc, MouseCallbackEventArgs e)
        {
            try
            {
                // Builds a point-pick context from the view's pick transform and frustum line
                // at the clicked point, without sub-object selection.
                var pickCtx = new PickContext
                {
                    View = e.View,
                    PickStyle = PickStyle.PointPick,
                    PickMode = PickMode.Shaded,
                    SubObjectSelectionEnabled = false
                };
                pickCtx.SetPickTransform(e.View.MainViewport.GetPickTransform(e.ViewportPoint));
                if (e.View.MainViewport.GetFrustumLine(e.ViewportPoint.X, e.ViewportPoint.Y, out Line line))
                {
                    pickCtx.PickLine = line;
                }
                pickCtx.UpdateClippingPlanes();

                ObjRef[] results = doc.Objects.PickObjects(pickCtx);
                if (results == null || results.Length == 0) return null;

                foreach (ObjRef pick in results)
                {
                    var live = pick?.Object();
                    if (live == null || live.IsDeleted) continue;
                    if (live is InstanceObject io) return io;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
