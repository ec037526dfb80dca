using System;
using System.Collections.Generic;
using Krill.Domain;
using Krill.Rendering;
using Rhino;
using Rhino.DocObjects;

namespace Krill.Rendering;

/// <summary>
/// Per-viewport visibility gate — pure decision over structural reads of the document:
///   • the InstanceReference must be present and visible (or its definition open for edit);
///   • every layer on the nesting path must be visible in the viewport;
///   • an explicit ref-visible override wins; an unset (null) override inherits the proxy visibility;
///   • the proxy's per-viewport mask and the IRef's hide-in-detail override can hide it per viewport.
/// </summary>
public static class KrillRenderGate
{
    /// <summary>The edit-transition window: when the IRef of the definition last open for edit
    /// is hidden but the last edit transition was within this many seconds, still render — the
    /// IRef visibility toggle at edit-in / edit-out lands before the viewport has reconciled,
    /// and a missed frame would otherwise blink the instance out.</summary>
    private const double EditTransitionWindowSeconds = 2.0;

    /// <summary>Decide whether one resolved instance should render in the given viewport.
    /// Returns false (and a <paramref name="failedClause"/> tag for diagnostics) when any
    /// condition fails.</summary>
    public static bool IsVisible(
        IRefSubmitEntry entry,
        Guid viewportId,
        RhinoDoc doc,
        KrillBlockEditState? editState,
        System.Collections.Generic.IReadOnlyDictionary<System.Guid, int>? viewportIndexMap,
        out string? failedClause)
    {
        // Stays null whenever the method returns true.
        failedClause = null;
        if (doc is null) { failedClause = App.Resources.StringTable.GetText377(); return false; }

        // 1. InstanceReference present.
        var iref = doc.Objects.FindId(entry.LeafIRefId) as InstanceObject;
        if (iref is null) { failedClause = App.Resources.StringTable.GetText378(); return false; }

        // 2. IRef visible — unless this instance's definition is currently open for edit, or
        // was the last one edited and the edit transition is still within the window.
        if (!iref.Attributes.Visible)
        {
            // During an edit, the bypass applies only when an editing definition id is set and
            // equals this entry's definition.
            bool bypass = editState is { InEdit: true } eState
                          && eState.EditingDefId != Guid.Empty
                          && entry.KrillDefId == eState.EditingDefId;
            // The window applies only after the edit has ended. A transition 1.5 s ago still
            // renders; one 2.0 s or more ago does not.
            if (!bypass && editState is { InEdit: false }
                && editState.LastEditedDefId != Guid.Empty
                && entry.KrillDefId == editState.LastEditedDefId
                && (DateTime.UtcNow - editState.LastTransitionUtc).TotalSeconds < EditTransitionWindowSeconds)
            {
                bypass = true;
            }
            if (!bypass) { failedClause = App.Resources.StringTable.GetText379(); return false; }
        }

        // 3a. Every layer on the nesting path must be visible in this viewport.
        if (entry.NestingPathLayerIndices is { } pathIndices)
        {
            var layerTable = doc.Layers;
            foreach (int layerIdx in pathIndices)
            {
                // Out-of-range layer indices are skipped, so a stale index never hides the
                // instance.
                if (layerIdx < 0 || layerIdx >= layerTable.Count) continue;
                var nestingLayer = layerTable[layerIdx];
                if (nestingLayer is not null && !LayerIsVisibleInViewport(nestingLayer, viewportId))
                { failedClause = App.Resources.StringTable.GetText380(); return false; }
            }
        }

        // 3b. IRef explicit visibility override; an unset (null) override inherits the proxy visibility.
        System.Nullable<bool> ov = Krill.Data.KrillUserStringKeys.ReadIRefVisibleExplicit(iref);

        // 4. Proxy present and visible.
        var proxy = doc.Objects.FindId(entry.ProxyObjectId);
        if (proxy is null) { failedClause = App.Resources.StringTable.GetText381(); return false; }
        // An explicit override decides on its own: false hides even a visible proxy, and true
        // shows even a hidden one. The proxy must still exist.
        if (ov.HasValue) { if (!ov.Value) { failedClause = App.Resources.StringTable.GetText382(); return false; } }
        else if (!Krill.Data.KrillUserStringKeys.ReadProxyVisible(proxy)) { failedClause = App.Resources.StringTable.GetText383(); return false; }

        // 5. Per-viewport mask: a clear bit hides the proxy in this viewport only. A viewport
        // not in the index map never hides on this dimension.
        if (viewportIndexMap is not null
            && viewportIndexMap.TryGetValue(viewportId, out int viewportIndex)
            && viewportIndex >= 0 && viewportIndex < 64)
        {
            // The index is limited to 0..63 because the mask is 64 bits and C# masks a ulong shift
            // count to 6 bits, so 1UL << 64 would wrap to bit 0. For example, index 5 tests bit
            // 0x20.
            ulong mask = Krill.Data.KrillUserStringKeys.ReadViewportMask(proxy);
            ulong bit = 1UL << viewportIndex;
            if ((mask & bit) == 0UL)
            { failedClause = App.Resources.StringTable.GetText384(); return false; }
        }

        // 6. Hide-in-detail override for this viewport.
        try
        {
            // Any exception while reading the override is swallowed and the instance stays
            // visible.
            if (iref.Attributes.HasHideInDetailOverrideSet(viewportId))
            { failedClause = App.Resources.StringTable.GetText385(); return false; }
        }
        catch { /* an unreadable override set never hides */ }

        return true;
    }

    /// <summary>One layer's visibility in a viewport: a hidden layer never shows; otherwise the
    /// layer's per-viewport setting, if any, decides.</summary>
    public static bool LayerIsVisibleInViewport(Rhino.DocObjects.Layer? layer, Guid viewportId)
    {
        if (layer is null || !layer.IsVisible) return false;
        // With no viewport id, only the document-level layer visibility counts.
        if (viewportId == Guid.Empty) return true;
        // The per-viewport setting is consulted only when the layer has one for this viewport.
        try { if (layer.HasPerViewportSettings(viewportId)) return layer.PerViewportIsVisible(viewportId); }
        catch { /* a layer without per-viewport settings keeps its document visibility */ }
        return true;
    }
}
