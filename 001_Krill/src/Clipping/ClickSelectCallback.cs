using System;
using System.Drawing;
using App.Mathematics;
using Krill.Commands;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Clipping
{
    /// <summary>
    /// Watches plain left clicks in Rhino views. A click that moves no more than a few
    /// pixels, happens outside a command, without Ctrl or Shift and off the gumball,
    /// and that does not land on another selectable object, is handed to
    /// <see cref="IdleDispatcher"/>. Krill proxies, Krill containers and snap clouds
    /// do not count as other objects.
    /// </summary>
    internal sealed class ClickSelectCallback : MouseCallback
    {
        private static ClickSelectCallback instance = null!;

        /// <summary>Pixel-distance threshold for treating a mouse-down/up pair as a "click".</summary>
        private const int ClickThreshold = 3;

        private Guid downViewportId;
        private int downX;
        private int downY;
        private bool isTracking;

        private ClickSelectCallback() { }

        public static void Enable()
        {
            if (instance == null!)
            {
                instance = new ClickSelectCallback();
            }
            instance.Enabled = true;
        }

        public static void Disable()
        {
            if (instance == null!)
            {
                return;
            }
            instance.Enabled = false;
            instance = null!;
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            base.OnMouseDown(e);

            if (!IdleDispatcher.CanPick() || e == null || e.View == null || e.MouseButton != MouseButton.Left)
            {
                isTracking = false;
                return;
            }

            downViewportId = e.View.MainViewport.Id;
            downX = e.ViewportPoint.X;
            downY = e.ViewportPoint.Y;
            isTracking = true;
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            base.OnMouseUp(e);
            HandleMouseUp(e);
        }

        protected override void OnEndMouseUp(MouseCallbackEventArgs e)
        {
            base.OnEndMouseUp(e);
            HandleMouseUp(e);
        }

        private void HandleMouseUp(MouseCallbackEventArgs args)
        {
            if (!isTracking)
            {
                return;
            }
            isTracking = false;

            if (!ShouldHandleClick(args))
            {
                return;
            }

            Guid viewportId = args.View.MainViewport.Id;
            if (viewportId == Guid.Empty || viewportId != downViewportId)
            {
                return;
            }

            int dx = args.ViewportPoint.X - downX;
            int dy = args.ViewportPoint.Y - downY;
            if (dx * dx + dy * dy > ClickThreshold * ClickThreshold)
            {
                return;
            }

            if (IdleDispatcher.QueueClickPick(viewportId, args.ViewportPoint.X, args.ViewportPoint.Y))
            {
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        /// <summary>True when the click is a plain left-button click that no other object should receive.</summary>
        private static bool ShouldHandleClick(MouseCallbackEventArgs args)
        {
            if (!IdleDispatcher.CanPick() || args == null || args.View == null || args.MouseButton != MouseButton.Left)
            {
                return false;
            }

            if (SplatSelectionManager.IsActive())
            {
                return false;
            }

            if (IsBlocked(args))
            {
                return false;
            }

            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return false;
            }

            return !HasOtherPickableObject(doc, args);
        }

        /// <summary>Block the click when the user is mid-command, holding modifiers, or hovering the gumball.</summary>
        private static bool IsBlocked(MouseCallbackEventArgs args)
        {
            return RhinoApp.InCommand > 0
                || args.CtrlKeyDown
                || args.ShiftKeyDown
                || args.IsOverGumball() != default;
        }

        /// <summary>
        /// Point-picks under the cursor and returns true when a selectable object other than a
        /// Krill proxy, Krill container or snap cloud is hit. Returns true on any error.
        /// </summary>
        private static bool HasOtherPickableObject(RhinoDoc doc, MouseCallbackEventArgs args)
        {
            try
            {
                PickContext context = new PickContext
                {
                    View = args.View,
                    PickStyle = PickStyle.PointPick,
                    PickMode = PickMode.Shaded,
                    SubObjectSelectionEnabled = false
                };

                context.SetPickTransform(args.View.MainViewport.GetPickTransform(args.ViewportPoint));

                RhinoViewport viewport = args.View.MainViewport;
                if (viewport.GetFrustumLine((double)args.ViewportPoint.X, (double)args.ViewportPoint.Y, out Line pickLine))
                {
                    context.PickLine = pickLine;
                }

                context.UpdateClippingPlanes();

                ObjRef[]? picked = doc.Objects.PickObjects(context);
                if (picked == null || picked.Length == 0)
                {
                    return false;
                }

                foreach (ObjRef objRef in picked)
                {
                    RhinoObject? obj = objRef?.Object();
                    if (obj is null || obj.IsDeleted)
                    {
                        continue;
                    }

                    if (!ProxyFileStatusHelper.IsKrillProxy(obj) && !ProxyFileStatusHelper.IsKrillContainer(obj))
                    {
                        if (!SnapPointManager.IsSnapCloudId(obj.Id) && obj.IsSelectable(false, false, false, false))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}
