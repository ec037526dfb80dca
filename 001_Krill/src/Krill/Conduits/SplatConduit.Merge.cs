using System;
using System.Collections.Generic;
using Clipping;
using Krill.Data;
using Krill.Domain;
using Krill.Rendering;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Conduits;

public partial class SplatConduit
{
    /// <summary>
    /// The splats of every enabled object, back to back in upload order (each object in its leaf order, the same
    /// layout as <see cref="GetPackedShRest"/> and <see cref="GetMergedHiddenBitmap"/>), and the object descriptors
    /// and roster that locate each object in it. While the roster (object ids and splat counts) is unchanged (a
    /// dirty mark clears it) the merged layout stays: only the transforms are refreshed and no new array is returned, so nothing is uploaded
    /// again. Null when no enabled object has splats.
    /// </summary>
    private SplatData[]? GetMergedSplatData(RhinoDoc? doc)
    {
        List<SplatObject> objects = GetEnabledObjects(doc, true);
        var renderables = new List<(Guid, int)>(objects.Count);
        foreach (SplatObject obj in objects)
            renderables.Add((obj.Id != Guid.Empty ? obj.Id : obj.ProxyObjectId, obj.SplatData.Length));

        bool sameRoster = objects.Count > 0 && _roster.Count == objects.Count &&
                          RenderableRosterMatcher.TryResolveIndices(_roster, renderables, new int[objects.Count]);
        SplatData[]? merged = null;
        if (!sameRoster)
        {
            long total = 0;
            foreach (SplatObject obj in objects)
                total += obj.SplatData.Length;
            merged = total > 0 && total <= int.MaxValue ? new SplatData[total] : null;
            _roster.Clear();
            _cached_merged_data = merged;
            _merged_data_needs_upload = merged != null;
        }

        _descriptor_merge.Clear();
        _desc_source_ids.Clear();
        if (objects.Count == 0 || (!sameRoster && merged == null))
        {
            _roster.Clear();
            return null;
        }

        int offset = 0;
        for (int i = 0; i < objects.Count; i++)
        {
            SplatObject obj = objects[i];
            (Guid sourceId, int count) = renderables[i];
            int start = sameRoster ? _roster[sourceId].Index : offset;
            if (merged != null)
            {
                int[]? order = GetLeafOrder(obj);
                if (order != null && order.Length == count)
                {
                    for (int k = 0; k < count; k++)
                        merged[start + k] = obj.SplatData[order[k]];
                }
                else
                {
                    Array.Copy(obj.SplatData, 0, merged, start, count);
                }
            }

            Transform transform = obj.ModelTransform;
            if (doc != null && obj.ProxyObjectId != Guid.Empty)
            {
                RhinoObject? proxy = doc.Objects.FindId(obj.ProxyObjectId);
                if (proxy != null && proxy.GetDynamicTransform(out Transform dynamicTransform))
                    transform = dynamicTransform * transform;
            }

            _descriptor_merge.Add(new ObjectDescriptor(start, count, ToColumnMajor(transform)));
            _desc_source_ids.Add(sourceId);
            _roster[sourceId] = new RosterEntry(start, count);
            offset += count;
        }

        PublishAppearanceSlots(objects);
        return sameRoster ? _cached_merged_data : merged;
    }

    /// <summary>Object i of the upload order takes appearance slot i + 1 (slot 0 is the header; at most 95 slots).</summary>
    private static void PublishAppearanceSlots(List<SplatObject> objects)
    {
        var slots = new List<KrillAppearanceRuntime.SlotEntry>(Math.Min(objects.Count, 95));
        for (int i = 0; i < objects.Count && i < 95; i++)
            slots.Add(new KrillAppearanceRuntime.SlotEntry { SplatId = objects[i].Id, ProxyObjectId = objects[i].ProxyObjectId, SlotIndex = i + 1 });
        KrillAppearanceRuntime.PublishSlots(slots.ToArray());
    }

    /// <summary>
    /// False when the splat's block definition has references and none of them shows it (see
    /// <see cref="IsInstanceShown"/>): <see cref="GetMergedHiddenBitmap"/> then flags all its splats hidden, as the
    /// bounding box leaves them out.
    /// </summary>
    private static bool IsShownByAnInstance(RhinoDoc? doc, SplatObject splat)
    {
        doc ??= RhinoDoc.ActiveDoc;
        InstanceDefinition? def = doc != null && splat.DefId != Guid.Empty ? doc.InstanceDefinitions.FindId(splat.DefId) : null;
        InstanceObject[]? references;
        try { references = def?.GetReferences(0); } catch { references = null; }
        if (references == null)
            return true;
        KrillBlockEditState? editState = KrillPlugin.GetEditState(doc!);
        Guid editingIRefId = editState != null && editState.InEdit ? editState.EditingIRefId : Guid.Empty;
        foreach (InstanceObject instance in references)
        {
            if (instance != null && !instance.IsDeleted && IsInstanceShown(doc!, instance, editingIRefId))
                return true;
        }
        return false;
    }

    /// <summary>An instance shows its splats when it is open for edit, or visible, on a visible layer and not hidden by its explicit override.</summary>
    private static bool IsInstanceShown(RhinoDoc doc, InstanceObject instance, Guid editingIRefId)
    {
        if (editingIRefId != Guid.Empty && instance.Id == editingIRefId)
            return true;
        Layer? layer = doc.Layers.FindIndex(instance.Attributes.LayerIndex);
        return instance.Visible && (layer == null || layer.IsVisible) && KrillUserStringKeys.ReadIRefVisibleExplicit(instance) != false;
    }
}
