/*
 * Makes a second Krill splat block that reuses a picked splat block's loaded data under a new
 * name. RunCommand picks an instance, confirms its definition is typed splat and has loaded data
 * in the SplatObjectManager, asks for a name, then builds a new SplatObject from the source's
 * fields. It copies the definition's geometry into a new definition, retagging the proxy point
 * cloud with the new splat id, finds that proxy again to link it, registers the object, places an
 * instance at the source's transform and invalidates the scene cache. UniqueDefName keeps the new
 * definition name from clashing with existing ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Krill.Data;
using Krill.Diagnostics;

namespace Krill.Commands;

/// <summary>
/// Creates a look-variant of a splat block in one step: duplicates the picked splat block's
/// instance definition with shared splat data, registers it, and places a new instance at the
/// same transform. The new instance can then be moved to a look layer and given a preset from
/// the Appearance tab, with per-view visibility driven from the layer manager.
/// </summary>
[Guid("a91c47d6-8e35-4f0b-b7a4-52c96d1e8f30")]
public sealed class KrillBlockVariantCommand : Rhino.Commands.Command
{
    public override string EnglishName => "KrillBlockVariant";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc? doc, RunMode mode)
    {
        // Preselected instances are accepted and only block instances can be picked; any result
        // other than an object cancels.
        var go = new GetObject();
        go.SetCommandPrompt("Select a Krill block to create a look-variant of");
        go.GeometryFilter = ObjectType.InstanceReference;
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, true);
        if (go.Get() != GetResult.Object) return Rhino.Commands.Result.Cancel;

        var iref = go.Object(0).Object() as InstanceObject;
        if (iref?.InstanceDefinition is null)
        { RhinoApp.WriteLine("Krill: the selection is not a block instance."); return Rhino.Commands.Result.Failure; }
        var def = iref.InstanceDefinition;
        // The block type is compared case-insensitively, so a value of "Splat" passes too.
        if (!string.Equals(KrillUserStringKeys.ReadKrillBlockType(def), "splat", StringComparison.OrdinalIgnoreCase))
        { RhinoApp.WriteLine("Krill: the selected block is not a Krill splat block."); return Rhino.Commands.Result.Failure; }

        var manager = SplatObjectManager.ForDoc(doc);
        SplatObject sourceSplat = null;
        // Takes the first non-deleted manager entry bound to this definition; its loaded SplatData
        // is what the variant reuses, so a missing or empty array stops the command.
        foreach (var so in manager.GetAllObjects())
            if (so != null && !so.IsDeleted && so.DefId == def.Id) { sourceSplat = so; break; }
        if (sourceSplat == null || sourceSplat.SplatData == null || sourceSplat.SplatData.Length == 0)
        { RhinoApp.WriteLine("Krill: the block's splat data is not loaded — load it first."); return Rhino.Commands.Result.Failure; }

        // Default name example: source 'Tree' gives 'Tree variant', or 'Tree variant 2' when that
        // name is already taken.
        var newName = UniqueDefName(doc, def.Name + " variant");
        var gs = new GetString();
        gs.SetCommandPrompt("Variant name <" + newName + ">");
        gs.AcceptNothing(true);
        var baseName = newName;
        // Enter with no text returns Nothing and keeps the default, blank text also keeps it, a
        // typed name is trimmed and made unique as well, and any other result such as Escape
        // cancels.
        var gr = gs.Get();
        if (gr == GetResult.String && !string.IsNullOrWhiteSpace(gs.StringResult()))
            baseName = UniqueDefName(doc, gs.StringResult().Trim());
        else if (gr != GetResult.Nothing && gr != GetResult.String) return Rhino.Commands.Result.Cancel;

        try
        {
            // Shared-data SplatObject, not yet registered with the manager.
            var newSplat = new SplatObject(sourceSplat.FilePath, sourceSplat.SplatData)
            {
                DisplayName = baseName,
                ShRest = sourceSplat.ShRest,
                LeafCount = sourceSplat.LeafCount,
                LeavesInStoredOrder = sourceSplat.LeavesInStoredOrder,
                LeafOrderVersion = sourceSplat.LeafOrderVersion,
                BoundingBox = sourceSplat.BoundingBox,
                OriginalBoundingBox = sourceSplat.OriginalBoundingBox,
                InDefTransform = sourceSplat.InDefTransform,
                IsEnabled = true,
            };
            newSplat.PacketQuantRanges = sourceSplat.PacketQuantRanges;
            newSplat.SourceIndices = sourceSplat.SourceIndices;

            var instXform = iref.InstanceXform;

            // Duplicate the definition's objects: point-cloud proxies get the new SplatId and display name; every other object is duplicated as-is.
            var defObjects = def.GetObjects();
            if (defObjects == null || defObjects.Length == 0)
            { RhinoApp.WriteLine("Krill: the source definition is empty."); return Rhino.Commands.Result.Failure; }
            var geoms = new List<GeometryBase>(defObjects.Length);
            var attrs = new List<ObjectAttributes>(defObjects.Length);
            // Objects with null geometry are dropped from both lists together, so geoms and attrs
            // stay index-aligned for InstanceDefinitions.Add.
            foreach (var ro in defObjects)
            {
                if (ro?.Geometry == null) continue;
                var g = ro.Geometry.Duplicate();
                var a = ro.Attributes.Duplicate();
                // The copied object id is cleared so the duplicate does not carry the source
                // object's id; an exception here is ignored.
                try { a.ObjectId = Guid.Empty; } catch { }
                // Only a point cloud that already has a Krill_SplatId is retagged; that tag is
                // what the search after Add uses to find the proxy.
                if (ro.Geometry is PointCloud && !string.IsNullOrEmpty(a.GetUserString("Krill_SplatId")))
                {
                    a.SetUserString("Krill_SplatId", newSplat.Id.ToString("D"));
                    a.SetUserString("Krill_DisplayName", baseName);
                }
                geoms.Add(g);
                attrs.Add(a);
            }

            // The definition's base point is the world origin; a negative index means Add failed.
            int newIdx = doc.InstanceDefinitions.Add(baseName, "Krill splat block look-variant of '" + def.Name + "'", Point3d.Origin, geoms, attrs);
            if (newIdx < 0) { RhinoApp.WriteLine("Krill: could not create the variant definition."); return Rhino.Commands.Result.Failure; }
            var newDef = doc.InstanceDefinitions[newIdx];
            if (newDef == null) { RhinoApp.WriteLine("Krill: variant definition lookup failed."); return Rhino.Commands.Result.Failure; }
            var registry = KrillPlugin.GetDefRegistry(doc);
            // Tags the new definition as a splat block through the registry, the same type this
            // command checked on the source.
            KrillDefWriter.Set(newDef, "Krill_BlockType", "splat", registry);

            var splatIdStr = newSplat.Id.ToString("D");
            Guid proxyId = Guid.Empty;
            // The proxy is found by matching the new SplatId string case-insensitively among the
            // added definition's objects, because their ids exist only after Add.
            foreach (var ro in newDef.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (ro?.Geometry is PointCloud && string.Equals(ro.Attributes.GetUserString("Krill_SplatId"), splatIdStr, StringComparison.OrdinalIgnoreCase))
                { proxyId = ro.Id; break; }
            }
            if (proxyId == Guid.Empty) { RhinoApp.WriteLine("Krill: variant proxy not found inside the new definition."); return Rhino.Commands.Result.Failure; }

            // DefId and ProxyObjectId are filled in before AddObject so the object is registered
            // already linked to its definition and proxy.
            newSplat.DefId = newDef.Id;
            newSplat.ProxyObjectId = proxyId;
            if (!manager.AddObject(newSplat)) { RhinoApp.WriteLine("Krill: could not register the variant splat object."); return Rhino.Commands.Result.Failure; }

            // Place the instance at the source instance's transform and carry over its InDefTransform user string.
            var iRefId = doc.Objects.AddInstanceObject(newIdx, instXform);
            if (iRefId != Guid.Empty)
            {
                newSplat.IRefObjectId = iRefId;
                // Krill_InDefTransform is copied only when the source instance has a non-empty
                // value; the change is made on a duplicate of the attributes and written back with
                // ModifyAttributes.
                var srcAttrs = iref.Attributes.GetUserString("Krill_InDefTransform");
                if (!string.IsNullOrEmpty(srcAttrs))
                {
                    var newIRefRo = doc.Objects.FindId(iRefId);
                    if (newIRefRo != null)
                    {
                        var newIRefAttrs = newIRefRo.Attributes.Duplicate();
                        newIRefAttrs.SetUserString("Krill_InDefTransform", srcAttrs);
                        doc.Objects.ModifyAttributes(newIRefRo, newIRefAttrs, quiet: true);
                    }
                }
            }
            // Pushes the object to the manager again now that IRefObjectId may be set.
            manager.UpdateObject(newSplat);

            KrillPlugin.GetSceneCache(doc)?.InvalidateAll(); // new def = new scene
            doc.Views.Redraw();

            KrillLogger.Info(
                $"Block variant '{baseName}' created from '{def.Name}' " +
                $"(shared source data, new SplatId {newSplat.Id:D}).");
            RhinoApp.WriteLine(
                $"Krill: variant '{baseName}' created on top of '{def.Name}'. " +
                $"Move its instance to a layer and stamp a preset from the Appearance tab; per-view visibility is driven from the layer manager.");
            return Rhino.Commands.Result.Success;
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"KrillBlockVariant failed: {ex.GetType().Name}: {ex.Message}");
            RhinoApp.WriteLine($"Krill: variant creation failed — {ex.Message}");
            return Rhino.Commands.Result.Failure;
        }
    }

    /// <summary>
    /// Returns baseName when free, otherwise appends a counter starting at 2: with 'A' and 'A 2'
    /// taken, it returns 'A 3'.
    /// </summary>
    private static string UniqueDefName(RhinoDoc doc, string baseName)
    {
        var name = baseName;
        int n = 2;
        while (doc.InstanceDefinitions.Find(name) != null) { name = $"{baseName} {n}"; n++; }
        return name;
    }
}
