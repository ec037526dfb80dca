/*
 * Decides whether a splat or document object should be drawn by checking the splat's own state,
 * then its proxy object's flags and layer.
 */
using System;
using Krill.Data;
using Rhino;
using Rhino.DocObjects;

namespace App.Mathematics
{
    internal static class ObjectVisibility
    {
        public static bool IsSplatVisible(RhinoDoc doc, SplatObject splat)
        {
            if (splat == null || splat.IsDeleted || !splat.IsEnabled) return false;
            if (doc == null || splat.ProxyObjectId == Guid.Empty) return true;

            RhinoObject proxy = doc.Objects.FindId(splat.ProxyObjectId);
            // A splat whose proxy is gone but which has a definition id and data still counts as
            // visible.
            if (proxy == null && splat.DefId != Guid.Empty && splat.SplatData != null && splat.SplatData.Length != 0)
                return true;
            return IsObjectVisible(doc, proxy);
        }

        public static bool IsObjectVisible(RhinoDoc doc, RhinoObject obj)
        {
            if (obj == null || obj.IsDeleted) return false;
            if (!obj.Visible || obj.IsHidden) return false;
            if (doc == null) return true;

            int layerIndex = obj.Attributes.LayerIndex;
            // An out-of-range layer index or a null layer is treated as visible.
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count) return true;

            Layer layer = doc.Layers[layerIndex];
            return layer == null || layer.IsVisible;
        }
    }
}
