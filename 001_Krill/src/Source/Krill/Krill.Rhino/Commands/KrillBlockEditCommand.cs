/*
 * Opens Rhino's native block editor for the Krill block chosen in the Krill panel. RunCommand
 * checks, in order, for a document, a selected tree node, no block edit already running, a
 * non-empty definition id, a registry entry and a live definition. FindPrimaryIRef then picks a
 * placed instance to select, and a list of script command names is tried until one runs.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Krill.Data;
using Krill.Diagnostics;
using Krill.UI;

namespace Krill.Commands;

public sealed class KrillBlockEditCommand : Rhino.Commands.Command
{
    public override string EnglishName => "KrillBlockEdit";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc? doc, RunMode mode)
    {
        if (doc is null) { RhinoApp.WriteLine("KrillBlockEdit: no active document."); return Rhino.Commands.Result.Failure; }

        // A missing panel selection returns Cancel; the lookups below that find inconsistent data
        // return Failure instead.
        var node = KrillPanel.TryGetSelectedBlockNode();
        if (node is null) { RhinoApp.WriteLine("KrillBlockEdit: select a Krill Block in the panel first."); return Rhino.Commands.Result.Cancel; }

        var editState = KrillPlugin.GetEditState(doc);
        // A null edit state counts as not editing, so the command goes on.
        if (editState != null && editState.InEdit)
        { RhinoApp.WriteLine("KrillBlockEdit: already inside a block edit. Commit or cancel the current session first."); return Rhino.Commands.Result.Cancel; }

        var defId = node.DomainId;
        if (defId == Guid.Empty) { RhinoApp.WriteLine("KrillBlockEdit: selected tree row has no InstanceDefinition id."); return Rhino.Commands.Result.Failure; }

        var registry = KrillPlugin.GetDefRegistry(doc);
        var identity = registry?.TryGet(defId);
        if (identity is null) { RhinoApp.WriteLine($"KrillBlockEdit: InstanceDefinition {defId} is not a Krill Block. Re-import may be needed."); return Rhino.Commands.Result.Failure; }

        var def = doc.InstanceDefinitions.FindId(defId);
        if (def is null || def.IsDeleted) { RhinoApp.WriteLine($"KrillBlockEdit: block '{identity.Value.Name}' was deleted."); return Rhino.Commands.Result.Failure; }

        // Block edit starts from a selected placed instance rather than from the definition, so a
        // definition with no live instance cancels here.
        var primaryRef = FindPrimaryIRef(def);
        if (primaryRef is null)
        {
            RhinoApp.WriteLine($"KrillBlockEdit: block '{identity.Value.Name}' has no instances yet. Place one in the document first (drag from Block Manager or _Insert), then edit it.");
            return Rhino.Commands.Result.Cancel;
        }

        // Clearing the selection first leaves the chosen instance as the only selected object when
        // the script command runs.
        doc.Objects.UnselectAll();
        primaryRef.Select(true, true, true, false, false, false);

        KrillLogger.Info(
            $"KrillBlockEdit: launching native block-edit on '{identity.Value.Name}' " +
            $"(def {defId}, primary IRef {primaryRef.Id}).");

        // Try the script forms with and without the leading underscore, then the legacy 'EditBlock' forms.
        var candidates = new[] { "_BlockEdit", "_-BlockEdit", "_EditBlock", "_-EditBlock", "BlockEdit", "EditBlock" };
        // Candidates run in array order; the first RunScript that reports true ends the command
        // with Success, and a false return moves on to the next name.
        foreach (var script in candidates)
        {
            if (RhinoApp.RunScript(script, echo: false))
            {
                KrillLogger.Info($"KrillBlockEdit: '{script}' succeeded.");
                return Rhino.Commands.Result.Success;
            }
        }

        // Reached only when every candidate returned false; the instance is still selected, so a
        // double-click can enter block edit by hand.
        RhinoApp.WriteLine($"Krill: _BlockEdit script invocation failed on this Rhino build. The block '{identity.Value.Name}' is selected — double-click it in any viewport to enter block edit manually.");
        return Rhino.Commands.Result.Cancel;
    }

    internal static InstanceObject? FindPrimaryIRef(InstanceDefinition def)
    {
        try
        {
            // GetReferences(1) is queried first and GetReferences(0) only when that gives null or
            // an empty array; a non-empty first array whose entries are all null or deleted yields
            // null without trying the fallback, and any exception is logged and also yields null.
            var top = def.GetReferences(1);
            if (top != null && top.Length > 0) return Array.Find(top, o => o != null && !o.IsDeleted);
            var all = def.GetReferences(0);
            if (all != null && all.Length > 0) return Array.Find(all, o => o != null && !o.IsDeleted);
        }
        catch (Exception ex) { KrillLogger.Warn($"KrillBlockEdit: def.GetReferences threw: {ex.Message}"); }
        return null;
    }
}
