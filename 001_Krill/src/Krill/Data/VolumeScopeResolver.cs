using App.Resources;

namespace Krill.Data;

/// <summary>
/// Resolves Cut/Crop volume ids for an effective <see cref="Krill.Rendering.IRefSubmitEntry"/>.
/// </summary>
public static class VolumeScopeResolver
{
    /// <summary>
    /// The methods here never return null lists. A list may be empty.
    /// </summary>
    public readonly struct EffectiveVolumes
    {
        public IReadOnlyList<Guid> CutIds { get; init; }
        public IReadOnlyList<Guid> CropIds { get; init; }
    }

    public static EffectiveVolumes ResolveEffectiveVolumes(Rhino.RhinoDoc doc, Krill.Rendering.IRefSubmitEntry entry)
    {
        var cut   = new List<Guid>();
        var crop = new List<Guid>();
        if (doc is null)
            return new EffectiveVolumes { CutIds = cut, CropIds = crop };

        // This set is shared by both passes, so an id lands at most once across cut and crop.
        var seen = new HashSet<Guid>();

        foreach (var obj in doc.Objects)
        {
            if (obj is null || obj.IsDeleted) continue;
            var volumeKind = obj.Attributes.GetUserString(StringTable.GetText501());
            if (string.IsNullOrEmpty(volumeKind)) continue;
            var scopeKind = KrillUserStringKeys.ReadVolumeScopeKind(obj);
            // Only volumes with the doc-wide scope kind take part in this pass.
            if (!string.Equals(scopeKind, StringTable.GetVolumeScopeKindText(), StringComparison.OrdinalIgnoreCase))
                continue;
            if (!seen.Add(obj.Id)) continue;
            AppendScopedVolume(volumeKind, obj.Id, cut, crop);
        }

        // Block-local ids skip the scope-kind check. Any id with a volume kind is used.
        if (entry.BlockLocalVolumeIds != null)
        {
            foreach (var id in entry.BlockLocalVolumeIds)
            {
                if (id == Guid.Empty) continue;
                if (!seen.Add(id)) continue;
                var o = doc.Objects.FindId(id);
                if (o is null) continue;
                var volumeKind = o.Attributes.GetUserString(StringTable.GetText501());
                if (string.IsNullOrEmpty(volumeKind)) continue;
                AppendScopedVolume(volumeKind, id, cut, crop);
            }
        }

        return new EffectiveVolumes { CutIds = cut, CropIds = crop };
    }

    private static void AppendScopedVolume(
        string volumeKind,
        Guid id,
        List<Guid> cut,
        List<Guid> crop)
    {
        // Kind text is matched without regard to case. A kind that matches neither text is
        // dropped.
        if (string.Equals(volumeKind, StringTable.GetCutVolumeText(),
            StringComparison.OrdinalIgnoreCase))
        {
            cut.Add(id);
            return;
        }

        if (string.Equals(volumeKind, StringTable.GetText517(),
            StringComparison.OrdinalIgnoreCase))
            crop.Add(id);
    }

    /// <summary>
    /// Pure "is this entry rendered?" predicate over already-resolved hit counts.
    /// A cut hit always excludes; with no crop volumes the entry is rendered; with crop
    /// volumes and no cut hit it must be inside at least one crop volume.
    /// </summary>
    public static bool EvaluateRendered(int cutHitCount, int cropVolumeCount, int cropHitCount)
    {
        // For example, no cut hit, two crop volumes and no crop hit returns false.
        if (cutHitCount > 0) return false;
        if (cropVolumeCount == 0) return true;
        return cropHitCount > 0;
    }

    /// <summary>
    /// Resolves the effective Cut/Crop volume set for a splat definition. Doc-level volumes always
    /// apply; in addition, volume-tagged objects inside <paramref name="splatDefId"/> and inside every
    /// instance definition that contains it, directly or through a chain of containers, are picked up.
    /// The container walk is bounded by a visited-set to prevent infinite loops on self-containing
    /// structures, and capped at 1024 dequeued definitions.
    /// </summary>
    public static EffectiveVolumes ResolveEffectiveVolumesForSplatDef(Rhino.RhinoDoc doc, Guid splatDefId)
    {
        var cut = new List<Guid>();
        var crop = new List<Guid>();
        if (doc is null || splatDefId == Guid.Empty)
            return new EffectiveVolumes { CutIds = cut, CropIds = crop };

        var seen = new HashSet<Guid>();

        // Doc-level volumes always apply.
        foreach (var obj in doc.Objects)
        {
            if (obj is null || obj.IsDeleted) continue;
            var volumeKind = obj.Attributes.GetUserString(StringTable.GetText501());
            if (string.IsNullOrEmpty(volumeKind)) continue;
            var scopeKind = KrillUserStringKeys.ReadVolumeScopeKind(obj);
            if (!string.Equals(scopeKind, StringTable.GetVolumeScopeKindText(), StringComparison.OrdinalIgnoreCase))
                continue;
            if (!seen.Add(obj.Id)) continue;
            AppendScopedVolume(volumeKind, obj.Id, cut, crop);
        }

        // Walk containing definitions: any object inside a containing instance definition is
        // also in scope for blocks that reference splatDefId.
        var visitedDefs = new HashSet<Guid>();
        var defQueue = new Queue<Guid>();
        defQueue.Enqueue(splatDefId);
        var iterations = 0;
        // Every dequeue counts toward the 1024 cap, including duplicates that are skipped right
        // after.
        while (defQueue.Count > 0 && iterations++ < 1024)
        {
            var defId = defQueue.Dequeue();
            // The same definition can be queued twice when two containers share it, and this skips
            // the repeat.
            if (!visitedDefs.Add(defId)) continue;
            var def = doc.InstanceDefinitions.FindId(defId);
            if (def is null || def.IsDeleted) continue;

            // Add volumes that live directly inside this definition.
            Rhino.DocObjects.RhinoObject[]? inner = null;
            // If reading the members throws, the definition counts as empty and the walk still
            // goes on to its containers.
            try { inner = def.GetObjects(); } catch { inner = null; }
            if (inner is not null)
            {
                foreach (var obj in inner)
                {
                    if (obj is null || obj.IsDeleted) continue;
                    var volumeKind = obj.Attributes.GetUserString(StringTable.GetText501());
                    if (string.IsNullOrEmpty(volumeKind)) continue;
                    // Objects inside definitions are not filtered by scope kind. The shared set
                    // skips any id already taken in the doc pass.
                    if (!seen.Add(obj.Id)) continue;
                    AppendScopedVolume(volumeKind, obj.Id, cut, crop);
                }
            }

            // Continue walking up through containing definitions.
            Rhino.DocObjects.InstanceDefinition[]? containers = null;
            try { containers = def.GetContainers(); } catch { containers = null; }
            if (containers is not null)
            {
                foreach (var c in containers)
                {
                    if (c is null || c.IsDeleted) continue;
                    // This only keeps the queue short. The real guard against cycles is the Add at
                    // dequeue.
                    if (visitedDefs.Contains(c.Id)) continue;
                    defQueue.Enqueue(c.Id);
                }
            }
        }

        return new EffectiveVolumes { CutIds = cut, CropIds = crop };
    }
}
