/*
 * Exports Gaussian splat objects from a Rhino document into one PLY file. RunCommand first builds
 * export pairs, each a splat plus an optional block placement entry. It builds them from the
 * current selection and the scene cache, or by walking a definition tree. It then takes options
 * from a modal dialog or from values queued by PrepareScriptInvocation, asks for a save path and
 * hands off to ExportPairs. ExportPairs bakes each pair into world space, drops hidden and
 * volume-culled splats, keeps an index-aligned SH byte stream, converts units and writes the PLY
 * plus an optional sidecar. The static pending fields are shared state: PrepareScriptInvocation
 * writes them and the next RunCommand clears them. The helpers at the bottom rebuild each splat's
 * rotation and log-scale from its transformed shape with a 3x3 Jacobi eigen solve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Parsing;
using Krill.Rendering;

namespace Krill.Commands
{
    [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
    public class ExportPlyCommand : Command
    {
        /// <summary>
        /// Unit of export: one splat object plus the scene-cache entry that places it. Entry is
        /// null for splats exported at their own model Transform and for def-only pairs. InDefOnly
        /// makes ComposeWorldTransform use only InDefTransform and stops GatherVolumesForPair from
        /// moving local volumes by a placement.
        /// </summary>
        private sealed class ExportPair { public IRefSubmitEntry? Entry; public required SplatObject Splat; public bool InDefOnly; }
        /// <summary>
        /// Modal options dialog. ShowModal yields true only through the Export button, and that
        /// button's handler is the only place the controls are read back into the Selected
        /// properties, so callers should read them only after a true result.
        /// </summary>
        private sealed class ExportOptionsDialog : Eto.Forms.Dialog<bool>
{
            public ExportPlyScope SelectedScope { get; private set; }
            public ExportPlyVolumeMode SelectedVolumeMode { get; private set; }
            public Rhino.UnitSystem SelectedUnit { get; private set; }
            /// <summary>
            /// Unlike the other three, this one gets no value from the constructor, so it stays
            /// false until Export is pressed.
            /// </summary>
            public bool SelectedExcludeDeleted { get; private set; }

            public ExportOptionsDialog(
                ExportPlyScope initialScope,
                ExportPlyVolumeMode initialVolumeMode,
                UnitSystem initialUnit,
                bool hasVolumes,
                bool allowDefOnly,
                bool hasDeleted = false)
            {
                Title = "Krill — Export PLY Options";
                Padding = new Eto.Drawing.Padding(16);
                Resizable = false;
                MinimumSize = new Eto.Drawing.Size(420, 340);
                // Seeded from the caller so the properties hold sensible values even before the
                // controls are read. The Export handler overwrites them.
                SelectedScope = initialScope;
                SelectedVolumeMode = initialVolumeMode;
                SelectedUnit = initialUnit;

                // ── Scope radios ──────────────────────────────────
                var scopeSelection = new Eto.Forms.RadioButton { Text = "Selected instances (world-space placement)" };
                // Passing scopeSelection as the controller puts both radios in one exclusive
                // group. The def-only option is preselected only when it is both requested and
                // allowed, so a disabled radio is never left checked.
                var scopeDefOnly = new Eto.Forms.RadioButton(scopeSelection) { Text = "Definition only (def-local origin)", Enabled = allowDefOnly };
                if (initialScope == ExportPlyScope.DefOnly && allowDefOnly)
                    scopeDefOnly.Checked = true;
                else
                    scopeSelection.Checked = true;

                var scopeGroup = new Eto.Forms.GroupBox
                {
                    Text = "Export scope",
                    Padding = new Eto.Drawing.Padding(8),
                    Content = new Eto.Forms.StackLayout
                    {
                        Orientation = Eto.Forms.Orientation.Vertical,
                        Spacing = 4,
                        Items = { scopeSelection, scopeDefOnly }
                    }
                };

                // ── Volume radios ─────────────────────────────────
                var volNone = new Eto.Forms.RadioButton { Text = "None — keep all splats" };
                // All four volume radios share volNone as controller and form one exclusive group.
                var volLocal = new Eto.Forms.RadioButton(volNone) { Text = "Block-local volumes only" };
                var volGlobal = new Eto.Forms.RadioButton(volNone) { Text = "Global volumes only" };
                var volBoth = new Eto.Forms.RadioButton(volNone) { Text = "Both block-local and global" };

                // None and any unlisted mode fall to the default branch and check volNone.
                switch (initialVolumeMode)
                {
                    case ExportPlyVolumeMode.Local:  volLocal.Checked = true;  break;
                    case ExportPlyVolumeMode.Global: volGlobal.Checked = true; break;
                    case ExportPlyVolumeMode.Both:   volBoth.Checked = true;   break;
                    default:                         volNone.Checked = true;   break;
                }

                // With no volumes present, every culling choice is disabled and None is forced,
                // overriding whatever the switch above checked.
                if (!hasVolumes)
                {
                    volLocal.Enabled = false; volGlobal.Enabled = false; volBoth.Enabled = false;
                    volNone.Checked = true;
                }

                // "Export deleted splats" toggle — unchecked by default (excludes
                // deleted splats); disabled when none of the selection is deleted.
                var exportDeleted = new Eto.Forms.CheckBox
                {
                    Text = "Export deleted splats",
                    Checked = false,
                    Enabled = hasDeleted
                };

                // The deleted-splats checkbox is laid out in this group but is read on its own,
                // independently of the radios.
                var volGroup = new Eto.Forms.GroupBox
                {
                    Text = "Volume application",
                    Padding = new Eto.Drawing.Padding(8),
                    Content = new Eto.Forms.StackLayout
                    {
                        Orientation = Eto.Forms.Orientation.Vertical,
                        Spacing = 4,
                        Items = { volNone, volLocal, volGlobal, volBoth, exportDeleted }
                    }
                };

                // ── Unit dropdown ─────────────────────────────────
                var unitDropdown = new Eto.Forms.DropDown();
                // The keys are also the strings the Export handler maps back to UnitSystem, so a
                // key renamed here must be renamed there too.
                unitDropdown.Items.Add(new Eto.Forms.ListItem { Text = "Meters",      Key = "Meters" });
                unitDropdown.Items.Add(new Eto.Forms.ListItem { Text = "Millimeters", Key = "Millimeters" });
                unitDropdown.Items.Add(new Eto.Forms.ListItem { Text = "Centimeters", Key = "Centimeters" });
                unitDropdown.Items.Add(new Eto.Forms.ListItem { Text = "Feet",        Key = "Feet" });
                unitDropdown.Items.Add(new Eto.Forms.ListItem { Text = "Inches",      Key = "Inches" });
                // Any unit not in the list, for example Kilometers, shows as Meters here and maps
                // back to Meters, so the dialog can only yield the five listed units.
                unitDropdown.SelectedKey = initialUnit switch
                {
                    UnitSystem.Millimeters => "Millimeters",
                    UnitSystem.Centimeters => "Centimeters",
                    UnitSystem.Feet        => "Feet",
                    UnitSystem.Inches      => "Inches",
                    _                      => "Meters"
                };

                var unitGroup = new Eto.Forms.GroupBox
                {
                    Text = "Export unit",
                    Padding = new Eto.Drawing.Padding(8),
                    Content = new Eto.Forms.StackLayout
                    {
                        Orientation = Eto.Forms.Orientation.Vertical,
                        Spacing = 4,
                        Items = { unitDropdown }
                    }
                };

                // ── Buttons ───────────────────────────────────────
                var okButton = new Eto.Forms.Button { Text = "Export…" };
                var cancelButton = new Eto.Forms.Button { Text = "Cancel" };

                okButton.Click += (s, e) =>
                {
                    // Radios are read in the order Both, Global, Local, with None as the fallback.
                    // When volumes are absent the other radios are disabled, so the result is
                    // None.
                    SelectedScope = scopeDefOnly.Checked ? ExportPlyScope.DefOnly : ExportPlyScope.Selection;
                    if (volBoth.Checked)   SelectedVolumeMode = ExportPlyVolumeMode.Both;
                    else if (volGlobal.Checked) SelectedVolumeMode = ExportPlyVolumeMode.Global;
                    else if (volLocal.Checked)  SelectedVolumeMode = ExportPlyVolumeMode.Local;
                    else SelectedVolumeMode = ExportPlyVolumeMode.None;
                    SelectedUnit = unitDropdown.SelectedKey switch
                    {
                        "Millimeters" => UnitSystem.Millimeters,
                        "Centimeters" => UnitSystem.Centimeters,
                        "Feet"        => UnitSystem.Feet,
                        "Inches"      => UnitSystem.Inches,
                        _             => UnitSystem.Meters
                    };
                    SelectedExcludeDeleted = exportDeleted.Checked != true; // checked = export deleted; default off → exclude deleted
                    Close(true);
                };
                // Closing with false makes RunCommand return Cancel without writing anything.
                cancelButton.Click += (s, e) => Close(false);
                // Enter activates Export and Escape activates Cancel.
                DefaultButton = okButton;
                AbortButton = cancelButton;

                // Cancel is added first, so Export ends up rightmost in the right-aligned row.
                var buttons = new Eto.Forms.StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Right,
                    Items = { cancelButton, okButton }
                };

                // Four fixed-height rows, 10 px apart vertically, in the order scope, volumes,
                // unit, buttons.
                var layout = new Eto.Forms.TableLayout();
                layout.Spacing = new Eto.Drawing.Size(0, 10);
                layout.Padding = new Eto.Drawing.Padding(0);
                layout.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(scopeGroup)) { ScaleHeight = false });
                layout.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(volGroup)) { ScaleHeight = false });
                layout.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(unitGroup)) { ScaleHeight = false });
                layout.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(buttons)) { ScaleHeight = false });
                Content = layout;
            }
        }

        /// <summary>
        /// Name under which the command is run from the command line and from scripts.
        /// </summary>
        public override string EnglishName => "KrillExportPly";

        /// <summary>
        /// Splats tested before each progress update: 32 × 1024 = 32,768. A culled pair of 100,000
        /// splats runs in chunks of 32,768, 32,768, 32,768 and 1,696, giving four meter updates.
        /// </summary>
        private const int VolumeEvalChunkSize = 32 * 1024;

        /// <summary>
        /// One-shot override so a script can pick the scope and volume mode
        /// without popping the dialog. The next RunCommand consumes (and
        /// clears) these values.
        /// </summary>
        private static ExportPlyScope?        s_pendingScope;
        /// <summary>
        /// Static, so these are shared by every document; null means nothing is queued. RunCommand
        /// copies and clears all four before doing any other work.
        /// </summary>
        private static Guid?                  s_pendingDefOnlyDefId;
        private static ExportPlyVolumeMode?   s_pendingVolumeMode;
        private static bool?                  s_pendingExcludeDeleted;

        /// <summary>
        /// Queue a scripted scope/volume-mode for the next RunCommand. When the
        /// scope is DefOnly, <paramref name="defOnlyDefId"/> picks the source
        /// definition; the dialog is skipped.
        /// </summary>
        public static void PrepareScriptInvocation(
            ExportPlyScope scope,
            Guid defOnlyDefId = default,
            ExportPlyVolumeMode volumeMode = ExportPlyVolumeMode.None,
            bool excludeDeleted = true)
        {
            // Each call overwrites whatever was queued before; calls do not accumulate.
            s_pendingScope = scope;
            // A def id given with a non-DefOnly scope is dropped, so a later Selection run never
            // carries a stale def id.
            s_pendingDefOnlyDefId = scope == ExportPlyScope.DefOnly ? defOnlyDefId : (Guid?)null;
            s_pendingVolumeMode = volumeMode;
            // Setting the scope is what marks the next run as scripted. RunCommand then skips the
            // dialog, and the export unit stays Meters because no unit can be queued.
            s_pendingExcludeDeleted = excludeDeleted;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (App.Mathematics.EulaGate.EnsureAccepted()) return Result.Cancel;
            // Consume any pre-queued scripted values up front so they cannot leak
            // into a later interactive invocation regardless of which branch wins.
            var pendingScope = s_pendingScope;
            var pendingDefDefId = s_pendingDefOnlyDefId;
            var pendingVolumeMode = s_pendingVolumeMode;
            var pendingExcludeDeleted = s_pendingExcludeDeleted;
            s_pendingScope = null;
            s_pendingDefOnlyDefId = null;
            s_pendingVolumeMode = null;
            s_pendingExcludeDeleted = null;

            // ── Gather targets ───────────────────────────────────
            List<ExportPair>? pairs;
            // A scripted Selection scope still gathers from the live selection, including the
            // export-all prompt when nothing is selected. Only DefOnly uses the queued def id.
            bool scripted = pendingScope.HasValue;
            if (scripted && pendingScope!.Value == ExportPlyScope.DefOnly)
            {
                // Guid.Empty counts as missing, so queuing DefOnly with the default id ends in
                // Failure instead of a walk over nothing.
                if (!pendingDefDefId.HasValue || pendingDefDefId.Value == Guid.Empty)
                {
                    RhinoApp.WriteLine("Krill: DefOnly export requires a valid DefId. Aborting.");
                    return Result.Failure;
                }
                // Safe to dereference because the check above returned when no id was present.
                pairs = GatherDefOnlyPairs(doc, pendingDefDefId!.Value);
            }
            else
            {
                pairs = GatherSelectionPairs(doc);
            }
            // Null means the user declined the export-all prompt or the definition was not found,
            // and both end as Cancel. An empty list means nothing was loaded or nothing matched.
            if (pairs == null) return Result.Cancel;
            if (pairs.Count == 0)
            {
                RhinoApp.WriteLine("Krill: No splat objects to export.");
                return Result.Nothing;
            }

            // ── Dialog (skipped on script invocation) ─────────────
            ExportPlyScope scope = pendingScope ?? ExportPlyScope.Selection;
            // Interactive runs and scripted runs without a queued value start from these defaults:
            // Selection scope, no volume culling and exclusion of deleted splats. The unit is
            // Meters.
            ExportPlyVolumeMode volumeMode = pendingVolumeMode ?? ExportPlyVolumeMode.None;
            bool excludeDeleted = pendingExcludeDeleted ?? true;
            UnitSystem targetUnit = UnitSystem.Meters;
            // hasVolumes only shapes the dialog, while hasDeletedPairs also feeds the log line
            // below. Both are computed once over the gathered pairs.
            bool hasVolumes = HasAnyVolumesForPairs(doc, pairs);
            bool hasDeletedPairs = HasAnyDeletedForPairs(pairs);
            if (!scripted)
            {
                // allowDefOnly is false, so an interactive run can only export the selection, and
                // def-only export is reachable only through scripting. The pairs were gathered
                // before the dialog, so its scope choice does not regather them.
                var dialog = new ExportOptionsDialog(scope, volumeMode, targetUnit, hasVolumes, false, hasDeletedPairs);
                bool confirmed = false;
                // A dialog that throws is reported and turned into Failure instead of escaping the
                // command.
                try { confirmed = dialog.ShowModal((Eto.Forms.Control)RhinoEtoApp.MainWindow); }
                catch (Exception dlgEx)
                {
                    RhinoApp.WriteLine($"Krill: Export options dialog failed — {dlgEx.Message}");
                    return Result.Failure;
                }
                if (!confirmed) return Result.Cancel;
                scope = dialog.SelectedScope;
                volumeMode = dialog.SelectedVolumeMode;
                targetUnit = dialog.SelectedUnit;
                excludeDeleted = dialog.SelectedExcludeDeleted;
            }

            // Counts before any culling, so the logged total can exceed what is finally written.
            // The logged ExcludeDeleted is true only when exclusion is on and some pair actually
            // has deleted splats.
            int leafSum = pairs.Sum(p => p.Splat.EffectiveLeafCount);
            RhinoApp.WriteLine($"Krill: Exporting {pairs.Count} placement(s), {leafSum:N0} splats total. " +
                               $"Scope={scope}, Volumes={volumeMode}, ExcludeDeleted={excludeDeleted && hasDeletedPairs}, Unit={targetUnit}.");

            // ── Prompt for save path ─────────────────────────────
            var saveDialog = new SaveFileDialog
            {
                Filter = "PLY files (*.ply)|*.ply",
                Title = "Export Gaussian Splats to PLY"
            };
            // Cancelling the file dialog aborts with nothing written.
            if (!saveDialog.ShowSaveDialog()) return Result.Cancel;

            string targetPath = saveDialog.FileName;
            // The suffix test ignores case: "scan" becomes "scan.ply", while "scan.PLY" is kept as
            // is.
            if (!targetPath.EndsWith(".ply", StringComparison.OrdinalIgnoreCase))
                targetPath += ".ply";

            var manager = SplatObjectManager.ForDoc(doc);
            // Overwriting a file that a loaded splat was read from needs an explicit Yes. No,
            // Escape or any other input cancels.
            if (IsSourceFileLoaded(targetPath, manager))
            {
                var goSave = new Rhino.Input.Custom.GetOption();
                goSave.SetCommandPrompt($"WARNING: '{Path.GetFileName(targetPath)}' is a loaded source file. Overwrite?");
                int yesIdx = goSave.AddOption("Yes");
                goSave.AddOption("No");
                if (goSave.Get() != Rhino.Input.GetResult.Option || goSave.OptionIndex() != yesIdx)
                    return Result.Cancel;
            }

            // Every failure from here on is reported by ExportPairs through its Result.
            return ExportPairs(doc, pairs, scope, volumeMode, targetUnit, targetPath, excludeDeleted);
        }

        /// <summary>
        /// Distinct (SplatObject, IRefSubmitEntry) pairs derived from the
        /// current user selection — bare splats, IRef picks, or both. Falls
        /// back to a user prompt offering to export every loaded splat when
        /// nothing is selected.
        /// </summary>
        private static List<ExportPair>? GatherSelectionPairs(RhinoDoc doc)
        {
            // If there is no scene cache, the entry list is empty, and only the bare-splat pass
            // below can produce pairs.
            var manager = SplatObjectManager.ForDoc(doc);
            var entries = KrillPlugin.GetSceneCache(doc)?.GetOrRebuild()
                          ?? (IReadOnlyList<IRefSubmitEntry>)Array.Empty<IRefSubmitEntry>();

            // Lights and grips are excluded. Null entries are skipped and the ids are collected
            // into a set, so duplicates collapse.
            IEnumerable<RhinoObject?>? selected = doc.Objects.GetSelectedObjects(false, false);
            var selectedIds = new HashSet<Guid>();
            if (selected != null)
                foreach (var obj in selected)
                    if (obj != null) selectedIds.Add(obj.Id);

            // With nothing selected, the user is offered every loaded, undeleted splat that has
            // data. If none exist, an empty list comes back, so RunCommand reports Nothing.
            // Declining returns null, so RunCommand cancels.
            if (selectedIds.Count == 0)
            {
                var all = manager.GetAllObjects()
                    .Where(s => !s.IsDeleted && s.SplatData != null)
                    .ToList();
                if (all.Count == 0) return new List<ExportPair>();

                var goConfirm = new Rhino.Input.Custom.GetOption();
                goConfirm.SetCommandPrompt($"No splat objects selected. Export all {all.Count} object(s)?");
                int yesIdx = goConfirm.AddOption("Yes");
                goConfirm.AddOption("No");
                if (goConfirm.Get() != Rhino.Input.GetResult.Option || goConfirm.OptionIndex() != yesIdx)
                    return null;

                return BuildPairsForAllLoaded(doc, all, entries);
            }

            var pairs = new List<ExportPair>();
            // The key is (splat id, leaf IRef id), and bare splats use Guid.Empty as the IRef
            // part. A splat can therefore yield one pair per distinct placement but never the same
            // placement twice.
            var seenSplatRef = new HashSet<(Guid Splat, Guid Iref)>();

            foreach (var entry in entries)
            {
                // An entry matches if its leaf instance, its proxy or any instance on its nesting
                // path is selected. Example: selecting an outer block that holds two instances of
                // an inner block matches both inner entries. That gives two pairs for the same
                // splat with different leaf ids.
                bool hit = selectedIds.Contains(entry.LeafIRefId) || selectedIds.Contains(entry.ProxyObjectId);
                if (!hit && entry.NestingPathIRefIds != null)
                    for (int i = 0; i < entry.NestingPathIRefIds.Count; i++)
                        if (selectedIds.Contains(entry.NestingPathIRefIds[i])) { hit = true; break; }
                if (!hit) continue;

                // The splat is found through the entry's proxy id. Deleted splats and splats
                // without data are skipped.
                var splat = manager.GetObjectByProxyId(entry.ProxyObjectId);
                if (splat == null || splat.IsDeleted || splat.SplatData == null) continue;
                if (seenSplatRef.Add((splat.Id, entry.LeafIRefId)))
                    pairs.Add(new ExportPair { Entry = entry, Splat = splat });
            }

            // This second pass catches splats selected directly that are not inside a definition.
            // They export with their own Transform and no entry.
            foreach (var selId in selectedIds)
            {
                var splat = manager.GetObjectByProxyId(selId);
                if (splat == null || splat.IsDeleted || splat.SplatData == null) continue;
                if (splat.DefId != Guid.Empty) continue; // covered by IRef pass above
                if (seenSplatRef.Add((splat.Id, Guid.Empty)))
                    pairs.Add(new ExportPair { Entry = null, Splat = splat });
            }

            return pairs;
        }

        /// <summary>
        /// Builds recursive leaf-export pairs for a definition's subtree.
        /// Pairs carry no placement entry; <see cref="ExportPair.InDefOnly"/>
        /// keeps them in definition-local coordinates.
        /// </summary>
        private static List<ExportPair>? GatherDefOnlyPairs(RhinoDoc doc, Guid defId)
        {
            // An unknown or deleted root definition is logged and gives null, which RunCommand
            // treats as Cancel.
            InstanceDefinition? definition = doc.InstanceDefinitions.FindId(defId);
            if (definition == null || definition.IsDeleted)
            {
                RhinoApp.WriteLine($"Krill: DefOnly export — def {defId} not found.");
                return null;
            }

            var manager = SplatObjectManager.ForDoc(doc);
            var pairs = new List<ExportPair>();
            var seenSplat = new HashSet<Guid>();

            foreach (var splat in EnumerateSplatObjectsUnderDef(doc, manager, defId))
            {
                if (splat == null || splat.IsDeleted || splat.SplatData == null) continue;
                // Each splat id is exported at most once, whichever nested definition reached it.
                if (!seenSplat.Add(splat.Id)) continue;

                // Def-local placement: model placement transforms are not applied.
                pairs.Add(new ExportPair
                {
                    Entry = null,
                    Splat = splat,
                    InDefOnly = true
                });
            }

            return pairs;
        }

        /// <summary>
        /// Groups scene-cache entries by SplatId, then emits one pair per distinct leaf placement
        /// for each splat that has entries. Each splat without entries gets a single entry-less
        /// pair that uses its own Transform. Output order follows the splats list, then entry
        /// order.
        /// </summary>
        private static List<ExportPair> BuildPairsForAllLoaded(
            RhinoDoc doc,
            List<SplatObject> splats,
            IReadOnlyList<IRefSubmitEntry> entries)
        {
            var pairs = new List<ExportPair>();
            var seen = new HashSet<(Guid Splat, Guid Iref)>();
            var entriesBySplat = new Dictionary<Guid, List<IRefSubmitEntry>>();
            foreach (var e in entries)
            {
                if (!entriesBySplat.TryGetValue(e.SplatId, out var list))
                {
                    list = new List<IRefSubmitEntry>();
                    entriesBySplat[e.SplatId] = list;
                }
                list.Add(e);
            }

            foreach (var splat in splats)
            {
                if (entriesBySplat.TryGetValue(splat.Id, out var entriesForSplat) && entriesForSplat.Count > 0)
                {
                    foreach (var entry in entriesForSplat)
                    {
                        if (seen.Add((splat.Id, entry.LeafIRefId)))
                            pairs.Add(new ExportPair { Entry = entry, Splat = splat });
                    }
                }
                else
                {
                    if (seen.Add((splat.Id, Guid.Empty)))
                        pairs.Add(new ExportPair { Entry = null, Splat = splat });
                }
            }
            return pairs;
        }

        /// <summary>
        /// Breadth-first walk over a definition and every definition nested in it. It yields the
        /// splats whose proxies are direct members of a visited definition. It is lazy, so lookups
        /// happen only as the caller iterates.
        /// </summary>
        private static IEnumerable<SplatObject> EnumerateSplatObjectsUnderDef(
            RhinoDoc doc,
            SplatObjectManager manager,
            Guid rootDefId)
        {
            // A null document or an empty root id yields nothing.
            if (doc == null || rootDefId == Guid.Empty) yield break;

            var visited = new HashSet<Guid>();
            var queue = new Queue<Guid>();
            queue.Enqueue(rootDefId);
            int guard = 0;

            // visited stops cycles and repeated definitions. guard caps the loop at 4,096
            // dequeues, already-visited ones included, so a larger tree is cut short without any
            // message.
            while (queue.Count > 0 && ++guard <= 4096)
            {
                var currentDefId = queue.Dequeue();
                if (!visited.Add(currentDefId)) continue;

                InstanceDefinition? definition = doc.InstanceDefinitions.FindId(currentDefId);
                if (definition == null || definition.IsDeleted) continue;

                RhinoObject[]? defObjects = null;
                // A definition whose objects cannot be read is skipped instead of failing the
                // whole export.
                try { defObjects = definition.GetObjects(); } catch { defObjects = null; }
                if (defObjects == null || defObjects.Length == 0) continue;

                foreach (RhinoObject? defObj in defObjects)
                {
                    if (defObj == null || defObj.IsDeleted) continue;

                    // A nested instance is not exported itself. Its definition is queued for a
                    // later round of the walk.
                    if (defObj is InstanceObject nested)
                    {
                        InstanceDefinition? child = nested.InstanceDefinition;
                        if (child != null) queue.Enqueue(child.Id);
                        continue;
                    }

                    var splat = manager.GetObjectByProxyId(defObj.Id);
                    if (splat == null || splat.IsDeleted || splat.SplatData == null) continue;
                    yield return splat;
                }
            }
        }

        /// <summary>
        /// Bakes the splats for each pair into a unified world-space array and
        /// writes them as a single PLY. When <paramref name="volumeMode"/>
        /// requests one or both passes, the cut/crop volume meshes for each
        /// pair are gathered and splats are kept or dropped by
        /// <see cref="ExportVolumeHelper.ShouldKeepSplat"/>. Deleted splats are
        /// dropped when <paramref name="excludeDeleted"/> is set.
        ///
        /// Scope semantics:
        ///  - **Global**: global cut/crop volumes of the document.
        ///  - **Local**: cut/crop volumes assigned to each leaf (per-SplatObject
        ///    Cutters / CropVolumes, or the def-level effective volumes
        ///    resolved through <see cref="VolumeScopeResolver"/>).
        /// </summary>
        private static Result ExportPairs(
            RhinoDoc doc,
            List<ExportPair> pairs,
            ExportPlyScope scope,
            ExportPlyVolumeMode volumeMode,
            UnitSystem targetUnit,
            string targetPath,
            bool excludeDeleted = true)
        {
            // This sum sets both the progress range and the merged capacity, and it is taken
            // before culling.
            int totalLeaves = pairs.Sum(p => p.Splat.EffectiveLeafCount);
            StatusBar.ShowProgressMeter(0, totalLeaves,
                volumeMode == ExportPlyVolumeMode.None ? "Krill: Exporting PLY..." : "Krill: Exporting PLY with volume cull...",
                true, true);

            try
            {
                var merged = new List<SplatData>(totalLeaves);
                int progressed = 0;
                int totalCulled = 0;
                bool volumeMaskEnabled = volumeMode != ExportPlyVolumeMode.None;

                // Optional unified SH_REST stream (45 bytes per splat), kept
                // positionally aligned with the merged splats; pairs without SH
                // contribute quantized-zero bytes.
                bool anySh = pairs.Any(PairHasValidSh);
                // Checked in long before anything is allocated: 50,000,000 splats × 45 =
                // 2,250,000,000 bytes, which exceeds int.MaxValue (2,147,483,647). SH is then
                // dropped for the whole export, and mergedSh and writeSh both stay null.
                if (anySh && (long)totalLeaves * 45 > int.MaxValue)
                {
                    RhinoApp.WriteLine("Krill: SH stream for this export exceeds the single-array limit — f_rest written as zeros.");
                    anySh = false;
                }
                List<byte>? mergedSh = anySh ? new List<byte>(totalLeaves * 45) : null;
                byte[]? zeroSh = null;
                // Filler is made only when at least one pair has SH and another lacks it. Each
                // splat of a pair without SH gets one 45-byte block of KrillShStream.ZeroByte, so
                // the stream stays index-aligned with merged.
                if (anySh && pairs.Any(p => !PairHasValidSh(p)))
                {
                    zeroSh = new byte[45];
                    Array.Fill(zeroSh, KrillShStream.ZeroByte);
                    RhinoApp.WriteLine("Krill: some exported objects carry no view-dependent (SH) data — their f_rest is written as quantized zero.");
                }

                // Read once and used for every containment test in this export.
                double containmentTolerance = VolumeInsideTolerance.ForDoc(doc);
                int pairIndex = 0;
                foreach (ExportPair pair in pairs)
                {
                    pairIndex++;

                    // Bake positions, rotations and scales into a single
                    // world-space array.
                    SplatData[] baked = BakePairToWorld(pair);
                    // A pair contributes its own SH only when the byte count matches its SplatData
                    // exactly, as PairHasValidSh checks.
                    byte[]? pairRest = anySh && PairHasValidSh(pair) ? pair.Splat.ShRest : null;
                    // The bitmap is indexed like baked, so entry i hides baked splat i. When
                    // exclusion is off or no bitmap is returned, nothing is hidden.
                    bool[]? hidden = excludeDeleted ? KrillSplatIndexService.TryGetHiddenBitmap(pair.Splat) : null;

                    var cutMeshes = new List<ExportVolumeHelper.VolumeInfo>();
                    var cropMeshes = new List<ExportVolumeHelper.VolumeInfo>();
                    bool anyVolumes = false;

                    // Volumes are gathered per pair, because local volumes depend on the splat and
                    // on its placement.
                    if (volumeMaskEnabled)
                    {
                        var (cutList, cropList, globalCut, globalCrop, localCut, localCrop) =
                            GatherVolumesForPair(doc, pair, volumeMode);
                        cutMeshes = cutList;
                        cropMeshes = cropList;
                        RhinoApp.WriteLine($"Krill:   pair {pairIndex}/{pairs.Count} '{pair.Splat.DisplayName}': " +
                                           $"applied {cutMeshes.Count} cut + {cropMeshes.Count} crop mesh(es) " +
                                           $"(scope counts — global cut={globalCut} crop={globalCrop}, local cut={localCut} crop={localCrop}).");

                        // A pair that has culling enabled but no matching volumes takes the fast
                        // path below unless it also has a hidden bitmap.
                        anyVolumes = cutMeshes.Count > 0 || cropMeshes.Count > 0;
                    }

                    // Keep only splats inside the enabled volume set AND not hidden
                    // (deleted out). Progress is updated per chunk.
                    if (anyVolumes || hidden != null)
                    {
                        int culled = 0;
                        int i = 0;
                        while (i < baked.Length)
                        {
                            int chunk = Math.Min(VolumeEvalChunkSize, baked.Length - i);
                            for (int j = 0; j < chunk; j++)
                            {
                                int globalIdx = i + j;
                                // The tested points are baked world positions in model units,
                                // before unit conversion, which is the frame the volume meshes are
                                // in.
                                ref readonly SplatData d = ref baked[globalIdx];
                                var pt = new Point3d(d.PositionX, d.PositionY, d.PositionZ);
                                // Hidden splats are dropped before the volume test and are counted
                                // in culled along with volume misses.
                                if (hidden?[globalIdx] == true) { culled++; continue; }
                                if (anyVolumes
                                    && !ExportVolumeHelper.ShouldKeepSplat(pt, cutMeshes, cropMeshes, containmentTolerance))
                                { culled++; continue; }
                                merged.Add(d);
                                // SH bytes are appended only for kept splats, read at offset
                                // globalIdx × 45. For example, splat 3 reads bytes 135 to 179.
                                if (mergedSh != null)
                                    mergedSh.AddRange(pairRest != null
                                        ? pairRest.AsSpan(globalIdx * 45, 45)
                                        : zeroSh!);
                            }
                            // Progress advances by the whole chunk, culled splats included, so
                            // each pair moves the meter by its full baked length.
                            i += chunk;
                            progressed += chunk;
                            StatusBar.UpdateProgressMeter(progressed, true);
                        }
                        totalCulled += culled;
                        RhinoApp.WriteLine($"Krill:     -> kept {baked.Length - culled:N0}/{baked.Length:N0} splats from this pair " +
                                           $"({culled:N0} culled).");
                    }
                    else
                    {
                        // Fast path where the whole pair is kept. SH is copied as one slice of
                        // baked.Length × 45 bytes, or as one zero block per splat.
                        merged.AddRange(baked);
                        if (mergedSh != null)
                        {
                            if (pairRest != null)
                                mergedSh.AddRange(pairRest.AsSpan(0, baked.Length * 45));
                            else
                                for (int i = 0; i < baked.Length; i++)
                                    mergedSh.AddRange(zeroSh!);
                        }
                        progressed += baked.Length;
                        StatusBar.UpdateProgressMeter(progressed, true);
                    }
                }

                if (totalCulled > 0)
                    RhinoApp.WriteLine($"Krill: Volume cull removed {totalCulled:N0} splats, {merged.Count:N0} remaining.");

                // If every splat was culled, no file is written and the meter is hidden before
                // returning Nothing.
                if (merged.Count == 0)
                {
                    StatusBar.HideProgressMeter();
                    RhinoApp.WriteLine("Krill: All splats were culled — nothing to export.");
                    return Result.Nothing;
                }

                // A new array that is converted in place below. The sidecar builds its own array
                // from merged later.
                SplatData[] writeArr = merged.ToArray();
                byte[]? writeSh = mergedSh?.ToArray();

                // The baked splats are in Rhino model units; convert in place to
                // the export unit and coordinate frame.
                SplatCoordinateConversion.RhinoTo3DGS(writeArr, (Krill.Host.KrillUnitSystem)doc.ModelUnitSystem, (Krill.Host.KrillUnitSystem)targetUnit);
                PlyWriter.Write(writeArr, writeSh, targetPath);

                // With volume culling enabled, a sidecar is built next to the
                // exported PLY from the unconverted model-unit splats.
                if (volumeMaskEnabled)
                {
                    SplatData[] sidecarArr = merged.ToArray(); // unconverted baked model-unit positions
                    try
                    {
                        // A sidecar failure is only logged, and the command still returns Success.
                        SogSidecarStore.BuildSidecarForExport(
                            targetPath,
                            sidecarArr,
                            targetUnit,
                            doc.ModelUnitSystem,
                            writeSh);
                    }
                    catch (Exception sidecarEx)
                    {
                        // Sidecar is non-critical: the user still has the exported PLY.
                        RhinoApp.WriteLine($"Krill: Warning — SOG sidecar build failed ({sidecarEx.Message}). Re-import will rebuild it automatically.");
                    }
                }

                StatusBar.HideProgressMeter();
                RhinoApp.WriteLine($"Krill: Exported {writeArr.Length:N0} splats to '{targetPath}' ({targetUnit}).");
                return Result.Success;
            }
            catch (Exception ex)
            {
                // Any exception while baking, culling, converting or writing hides the meter, is
                // logged, and yields Failure.
                StatusBar.HideProgressMeter();
                RhinoApp.WriteLine($"Krill: Export failed — {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// True when the pair's SH_REST block covers exactly
        /// <c>splats.Length * 45</c> bytes — the contract the merged block has to
        /// honour so the unified bitstream stays positionally aligned with the
        /// merged SplatData array.
        /// </summary>
        private static bool PairHasValidSh(ExportPair pair)
        {
            // The length is compared in long, so data.Length × 45 cannot overflow. A null
            // SplatData or ShRest gives false.
            var data = pair.Splat.SplatData;
            var sh = pair.Splat.ShRest;
            return data != null && sh != null && sh.Length == data.Length * 45L;
        }

        /// <summary>
        /// Produces a single correctly-baked world-space <see cref="SplatData"/>
        /// array for a pair.
        /// </summary>
        private static SplatData[] BakePairToWorld(ExportPair pair)
        {
            // EffectiveLeafCount entries are copied from SplatData, so that count must not exceed
            // the array length.
            SplatData[] source = pair.Splat.SplatData!;
            int count = pair.Splat.EffectiveLeafCount;
            var world = new SplatData[count];

            // Placement transform: world-from-pair-local. DefOnly exports use
            // InDefTransform only; instanced pairs compose WorldXform with
            // InDefTransform; roots use Transform directly.
            Transform placement = ComposeWorldTransform(pair);
            // An identity placement is a plain copy with no per-splat math.
            if (placement.IsIdentity)
            {
                Array.Copy(source, world, count);
                return world;
            }

            double m00 = placement.M00, m01 = placement.M01, m02 = placement.M02;
            double m10 = placement.M10, m11 = placement.M11, m12 = placement.M12;
            double m20 = placement.M20, m21 = placement.M21, m22 = placement.M22;
            double tx = placement.M03, ty = placement.M13, tz = placement.M23;

            // Each entry is compared within 1e-10. Any scale, mirror or shear in the 3x3 part
            // takes the full path, and so does a uniform scale of 2.
            bool rotationIdentity = IsClose(m00, 1.0) && IsClose(m01, 0.0) && IsClose(m02, 0.0)
                                 && IsClose(m10, 0.0) && IsClose(m11, 1.0) && IsClose(m12, 0.0)
                                 && IsClose(m20, 0.0) && IsClose(m21, 0.0) && IsClose(m22, 1.0);

            if (rotationIdentity)
            {
                // Translation-only: rotations and scales are unchanged.
                for (int i = 0; i < count; i++)
                {
                    // Translation is added in double and the result narrowed back to float.
                    var sd = source[i];
                    sd.PositionX = (float)(sd.PositionX + tx);
                    sd.PositionY = (float)(sd.PositionY + ty);
                    sd.PositionZ = (float)(sd.PositionZ + tz);
                    world[i] = sd;
                }
                return world;
            }

            // Full world transform: positions are mapped through the placement,
            // and rotation and scale are baked jointly from the transformed
            // covariance so non-uniform placement scale is preserved.
            for (int i = 0; i < count; i++)
            {
                var sd = source[i];
                double px = sd.PositionX, py = sd.PositionY, pz = sd.PositionZ;
                // Positions get the full affine map: the 3x3 part times the point, plus the
                // translation column M03, M13, M23.
                double nx = m00 * px + m01 * py + m02 * pz + tx;
                double ny = m10 * px + m11 * py + m12 * pz + ty;
                double nz = m20 * px + m21 * py + m22 * pz + tz;

                // Only the 3x3 part is passed, because translation does not affect a splat's
                // orientation or size.
                BakeRotationScale(
                    sd.RotationX, sd.RotationY, sd.RotationZ, sd.RotationW,
                    sd.ScaleX, sd.ScaleY, sd.ScaleZ,
                    m00, m01, m02, m10, m11, m12, m20, m21, m22,
                    out float rx, out float ry, out float rz, out float rw,
                    out float sx, out float sy, out float sz);

                sd.PositionX = (float)nx;
                sd.PositionY = (float)ny;
                sd.PositionZ = (float)nz;
                sd.RotationX = rx; sd.RotationY = ry; sd.RotationZ = rz; sd.RotationW = rw;
                sd.ScaleX = sx; sd.ScaleY = sy; sd.ScaleZ = sz;
                world[i] = sd;
            }
            return world;
        }

        /// <summary>Resolves the world-space placement transform for an export
        /// pair. DefOnly leaves are definition-local, so the model placement
        /// composition is skipped.</summary>
        private static Transform ComposeWorldTransform(ExportPair pair)
        {
            // The order of the checks matters: def-only wins even if an entry were present.
            if (pair.InDefOnly)
                return pair.Splat.InDefTransform;
            if (pair.Entry.HasValue)
                return pair.Entry.Value.WorldXform * pair.Splat.InDefTransform;
            // A bare splat without an entry uses its own model Transform.
            return pair.Splat.Transform;
        }

        private static (List<ExportVolumeHelper.VolumeInfo> cutMeshes,
                        List<ExportVolumeHelper.VolumeInfo> cropMeshes,
                        int globalCut, int globalCrop, int localCut, int localCrop)
            GatherVolumesForPair(RhinoDoc doc, ExportPair pair, ExportPlyVolumeMode mode)
        {
            bool wantsLocal = mode == ExportPlyVolumeMode.Local || mode == ExportPlyVolumeMode.Both;
            bool wantsGlobal = mode == ExportPlyVolumeMode.Global || mode == ExportPlyVolumeMode.Both;

            // None returns empty lists and zero counts without looking at the document.
            if (mode == ExportPlyVolumeMode.None)
                return (new List<ExportVolumeHelper.VolumeInfo>(), new List<ExportVolumeHelper.VolumeInfo>(), 0, 0, 0, 0);

            // ---- Global scope ----
            var globalCutIds = new HashSet<Guid>();
            var globalCropIds = new HashSet<Guid>();
            // Global ids are collected for every pair, even in Local mode, because local ids must
            // exclude them.
            CollectGlobalVolumeIds(doc, globalCutIds, globalCropIds);

            // ---- Local scope ----
            var localCutIds = new HashSet<Guid>();
            var localCropIds = new HashSet<Guid>();

            SplatObject splat = pair.Splat;
            if (splat.DefId != Guid.Empty)
            {
                // Splats inside a definition take their local volumes from the definition-level
                // resolver. Bare splats use their own Cutters and CropVolumes.
                var effective = VolumeScopeResolver.ResolveEffectiveVolumesForSplatDef(doc, splat.DefId);
                // An id that is already global is never also local. A volume is therefore applied
                // once in Both mode and counted in only one scope.
                if (effective.CutIds != null)
                    foreach (Guid id in effective.CutIds)
                        if (id != Guid.Empty && !globalCutIds.Contains(id)) localCutIds.Add(id);
                if (effective.CropIds != null)
                    foreach (Guid id in effective.CropIds)
                        if (id != Guid.Empty && !globalCropIds.Contains(id)) localCropIds.Add(id);
            }
            else
            {
                if (splat.Cutters != null)
                    foreach (Guid id in splat.Cutters)
                        if (id != Guid.Empty && !globalCutIds.Contains(id)) localCutIds.Add(id);
                if (splat.CropVolumes != null)
                    foreach (Guid id in splat.CropVolumes)
                        if (id != Guid.Empty && !globalCropIds.Contains(id)) localCropIds.Add(id);
            }

            var cutMeshes = new List<ExportVolumeHelper.VolumeInfo>();
            var cropMeshes = new List<ExportVolumeHelper.VolumeInfo>();

            if (wantsGlobal)
            {
                cutMeshes.AddRange(ExportVolumeHelper.BuildVolumeMeshes(doc, globalCutIds));
                cropMeshes.AddRange(ExportVolumeHelper.BuildVolumeMeshes(doc, globalCropIds));
            }

            if (wantsLocal)
            {
                var localCutMeshes = ExportVolumeHelper.BuildVolumeMeshes(doc, localCutIds);
                var localCropMeshes = ExportVolumeHelper.BuildVolumeMeshes(doc, localCropIds);

                // DefOnly pairs stay def-local, so their local volumes are not
                // moved by the instance transform.
                if (!pair.InDefOnly && pair.Entry.HasValue)
                {
                    // Only the entry's WorldXform moves local volumes. InDefTransform is not
                    // applied to them.
                    Transform worldXform = pair.Entry.Value.WorldXform;
                    ApplyTransformInPlace(localCutMeshes, worldXform);
                    ApplyTransformInPlace(localCropMeshes, worldXform);
                }

                cutMeshes.AddRange(localCutMeshes);
                cropMeshes.AddRange(localCropMeshes);
            }

            // The counts are ids found per scope, whatever the mode, while the mesh lists hold
            // only the wanted scopes. In Local mode the log can therefore show nonzero global
            // counts with no global mesh applied.
            return (cutMeshes, cropMeshes,
                    globalCutIds.Count, globalCropIds.Count,
                    localCutIds.Count,  localCropIds.Count);
        }

        /// <summary>
        /// Moves each volume mesh by the transform and recomputes Bbox from the moved mesh, asking
        /// for an accurate box.
        /// </summary>
        private static void ApplyTransformInPlace(List<ExportVolumeHelper.VolumeInfo> volumes, Transform xform)
        {
            if (xform.IsIdentity) return;
            for (int i = 0; i < volumes.Count; i++)
            {
                var v = volumes[i];
                v.Mesh.Transform(xform);
                v.Bbox = v.Mesh.GetBoundingBox(true);
            }
        }

        /// <summary>
        /// Merges two sources. The first is document objects with a non-empty Krill_VolumeKind user
        /// string whose scope kind reads Global. The second is ids from the cutter and crop
        /// assignment helpers. The sets drop duplicates, and Guid.Empty is skipped.
        /// </summary>
        private static void CollectGlobalVolumeIds(
            RhinoDoc doc,
            HashSet<Guid> globalCutIds,
            HashSet<Guid> globalCropIds)
        {
            foreach (RhinoObject? obj in doc.Objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                string kind = obj.Attributes.GetUserString("Krill_VolumeKind") ?? string.Empty;
                if (string.IsNullOrEmpty(kind)) continue;
                if (!string.Equals(KrillUserStringKeys.ReadVolumeScopeKind(obj), "Global", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Kind matches Cut or Crop regardless of case. Any other kind is ignored.
                if (string.Equals(kind, "Cut", StringComparison.OrdinalIgnoreCase))
                    globalCutIds.Add(obj.Id);
                else if (string.Equals(kind, "Crop", StringComparison.OrdinalIgnoreCase))
                    globalCropIds.Add(obj.Id);
            }

            foreach (Guid id in CutterAssignmentHelper.GetGlobalCutIds(doc))
                if (id != Guid.Empty) globalCutIds.Add(id);
            foreach (Guid id in CropVolumeAssignmentHelper.GetGlobalCropIds(doc))
                if (id != Guid.Empty) globalCropIds.Add(id);
        }

        /// <summary>
        /// Each splat is checked once, however many placements it has.
        /// </summary>
        private static bool HasAnyVolumesForPairs(RhinoDoc doc, List<ExportPair> pairs)
        {
            var splats = pairs.Select(p => p.Splat).Distinct().ToList();
            return ExportVolumeHelper.HasAnyVolumes(doc, splats);
        }

        /// <summary>
        /// A null splat, a null mask or an empty mask all count as nothing deleted.
        /// </summary>
        private static bool HasAnyDeletedForPairs(List<ExportPair> pairs)
            => pairs.Any(p => p.Splat?.DeletionMask is { IsEmpty: false });
        /// <summary>
        /// The tolerance is absolute, so it only suits values near the matrix entries 0 and 1
        /// tested above.
        /// </summary>
        private static bool IsClose(double a, double b) => Math.Abs(a - b) < 1e-10;

        /// <summary>
        /// Bakes a 3x3 placement L into a splat's rotation and log-scales.
        /// The transformed covariance Sigma' = A * A^T with
        /// A = L * R(q) * diag(scale) is decomposed as V diag(w) V^T, giving the
        /// new rotation (A * V * diag(1/sqrt(w)), written as a quaternion) and
        /// the new per-axis scales sqrt(w_i).
        /// </summary>
        internal static void BakeRotationScale(
            float rx, float ry, float rz, float rw,
            float sxLog, float syLog, float szLog,
            double l00, double l01, double l02,
            double l10, double l11, double l12,
            double l20, double l21, double l22,
            out float nrx, out float nry, out float nrz, out float nrw,
            out float nsx, out float nsy, out float nsz)
        {
            // Normalize the file quaternion.
            double qn = Math.Sqrt((double)rx * rx + (double)ry * ry + (double)rz * rz + (double)rw * rw);
            // A near-zero quaternion is not rescaled. Its tiny components give a rotation matrix
            // close to identity.
            if (qn < 1e-12) qn = 1.0;
            double qwx = rx / qn, qwy = ry / qn, qwz = rz / qn, qww = rw / qn;

            // Renderer-frame quaternion: g = (q.x, q.z, -q.y, q.w).
            double gx = qwx, gy = qwz, gz = -qwy, gw = qww;

            // R(g):
            double r00 = 1.0 - 2.0 * (gy * gy + gz * gz);
            double r01 = 2.0 * (gx * gy - gw * gz);
            double r02 = 2.0 * (gx * gz + gw * gy);
            double r10 = 2.0 * (gx * gy + gw * gz);
            double r11 = 1.0 - 2.0 * (gx * gx + gz * gz);
            double r12 = 2.0 * (gy * gz - gw * gx);
            double r20 = 2.0 * (gx * gz - gw * gy);
            double r21 = 2.0 * (gy * gz + gw * gx);
            double r22 = 1.0 - 2.0 * (gx * gx + gy * gy);

            // Scales from log space.
            double sxv = Math.Exp(sxLog);
            double syv = Math.Exp(syLog);
            double szv = Math.Exp(szLog);

            // L conjugated by diag(1, 1, -1) into the renderer frame.
            double lr00 = l00, lr01 = l01, lr02 = -l02;
            double lr10 = l10, lr11 = l11, lr12 = -l12;
            double lr20 = -l20, lr21 = -l21, lr22 = l22;

            // Columns of A = L * R * diag(scale).
            double al00 = (lr00 * r00 + lr01 * r10 + lr02 * r20) * sxv;
            double al10 = (lr10 * r00 + lr11 * r10 + lr12 * r20) * sxv;
            double al20 = (lr20 * r00 + lr21 * r10 + lr22 * r20) * sxv;
            // Column 1 is scaled by the stored z scale and column 2 by the stored y scale,
            // matching the frame swap in which y and z trade places. The end of the method
            // reverses this by taking nsy from se2 and nsz from se1.
            double al01 = (lr00 * r01 + lr01 * r11 + lr02 * r21) * szv;
            double al11 = (lr10 * r01 + lr11 * r11 + lr12 * r21) * szv;
            double al21 = (lr20 * r01 + lr21 * r11 + lr22 * r21) * szv;
            double al02 = (lr00 * r02 + lr01 * r12 + lr02 * r22) * syv;
            double al12 = (lr10 * r02 + lr11 * r12 + lr12 * r22) * syv;
            double al22 = (lr20 * r02 + lr21 * r12 + lr22 * r22) * syv;

            // These are dot products of A's columns, the Gram matrix A^T A. Its eigen split V
            // diag(w) V^T gives A's singular values sqrt(w) and vectors V, so A V diag(1/sqrt(w))
            // below is the orthonormal factor U with A A^T = U diag(w) U^T.
            double s00 = al00 * al00 + al10 * al10 + al20 * al20;
            double s01 = al00 * al01 + al10 * al11 + al20 * al21;
            double s02 = al00 * al02 + al10 * al12 + al20 * al22;
            double s11 = al01 * al01 + al11 * al11 + al21 * al21;
            double s12 = al01 * al02 + al11 * al12 + al21 * al22;
            double s22 = al02 * al02 + al12 * al12 + al22 * al22;

            // Eigenvalues are not sorted. Each stays tied to the diagonal slot it ends in, and the
            // output scales follow that order.
            JacobiEigen3(
                s00, s01, s02, s11, s12, s22,
                out double e0, out double e1, out double e2,
                out double v00, out double v01, out double v02,
                out double v10, out double v11, out double v12,
                out double v20, out double v21, out double v22);

            // Tiny negative eigenvalues from rounding are clamped to 0. A sigma at or below 1e-12
            // gets inverse 0, which zeroes its column of M until the degenerate-column repair
            // below rebuilds it.
            double se0 = Math.Sqrt(Math.Max(0.0, e0));
            double se1 = Math.Sqrt(Math.Max(0.0, e1));
            double se2 = Math.Sqrt(Math.Max(0.0, e2));
            double ie0 = se0 > 1e-12 ? 1.0 / se0 : 0.0;
            double ie1 = se1 > 1e-12 ? 1.0 / se1 : 0.0;
            double ie2 = se2 > 1e-12 ? 1.0 / se2 : 0.0;

            // M = A * V * diag(1/sqrt(w)).
            double m0a = (al00 * v00 + al01 * v10 + al02 * v20) * ie0;
            double m1a = (al10 * v00 + al11 * v10 + al12 * v20) * ie0;
            double m2a = (al20 * v00 + al21 * v10 + al22 * v20) * ie0;
            double m0b = (al00 * v01 + al01 * v11 + al02 * v21) * ie1;
            double m1b = (al10 * v01 + al11 * v11 + al12 * v21) * ie1;
            double m2b = (al20 * v01 + al21 * v11 + al22 * v21) * ie1;
            double m0c = (al00 * v02 + al01 * v12 + al02 * v22) * ie2;
            double m1c = (al10 * v02 + al11 * v12 + al12 * v22) * ie2;
            double m2c = (al20 * v02 + al21 * v12 + al22 * v22) * ie2;

            // If a scale axis was degenerate (sigma ≈ 0), its column is
            // arbitrary. Complete the orthonormal basis from the
            // non-degenerate ones.
            FixDegenerateSingularColumns(se0, se1, se2,
                ref m0a, ref m1a, ref m2a, ref m0b, ref m1b, ref m2b, ref m0c, ref m1c, ref m2c);

            // Determinant of M. A mirrored placement, such as a negative scale on one axis, or a
            // left-handed completed basis makes it negative, and a quaternion can only encode a
            // proper rotation.
            double deter = m0a * (m1b * m2c - m2b * m1c)
                         - m0b * (m1a * m2c - m2a * m1c)
                         + m0c * (m1a * m2b - m2a * m1b);

            if (deter < 0.0)
            {
                // The column with the smallest sigma is negated, and ties prefer index 2, then 1.
                // Negating any column of U leaves U diag(w) U^T unchanged, so the covariance is
                // kept and only the handedness changes.
                int smallest = (se2 <= se1 && se2 <= se0) ? 2 : (se1 <= se0 ? 1 : 0);
                if (smallest == 0) { m0a = -m0a; m1a = -m1a; m2a = -m2a; }
                else if (smallest == 1) { m0b = -m0b; m1b = -m1b; m2b = -m2b; }
                else { m0c = -m0c; m1c = -m1c; m2c = -m2c; }
            }

            // M is passed row by row: m0a, m0b, m0c is row 0 across columns a, b, c. Example: L =
            // 2I with an identity quaternion and log scales 0 gives A = 2I and Gram 4I, already
            // diagonal. Jacobi stops at once with w = (4, 4, 4) and V = I. The sigmas are 2, M =
            // I, the quaternion stays identity and every log scale becomes ln 2 ≈ 0.693.
            Matrix3ToQuat(m0a, m0b, m0c, m1a, m1b, m1c, m2a, m2b, m2c, out double x, out double y, out double z, out double w);

            // Undo the renderer-frame mapping: g = (q.x, q.z, -q.y, q.w) → q.y = -g.z, q.z = g.y.
            nrx = (float)x; nry = (float)-z; nrz = (float)y; nrw = (float)w;
            // The clamp at 1e-20 turns a degenerate axis into about -46.05 instead of negative
            // infinity.
            nsx = (float)Math.Log(Math.Max(se0, 1e-20));
            nsy = (float)Math.Log(Math.Max(se2, 1e-20));
            nsz = (float)Math.Log(Math.Max(se1, 1e-20));
        }

        /// <summary>
        /// Cyclic Jacobi for a symmetric 3x3 matrix given by its upper triangle. Each sweep zeroes
        /// the (0,1), (0,2) and (1,2) entries in turn and accumulates the rotations into V. It
        /// stops when the summed absolute off-diagonal falls below an absolute 1e-14, or after 32
        /// sweeps.
        /// </summary>
        private static void JacobiEigen3(
            double s00, double s01, double s02,
            double s11, double s12, double s22,
            out double e0, out double e1, out double e2,
            out double v00, out double v01, out double v02,
            out double v10, out double v11, out double v12,
            out double v20, out double v21, out double v22)
        {
            double a00 = s00, a01 = s01, a02 = s02;
            double a11 = s11, a12 = s12, a22 = s22;
            // V starts as identity, so its columns end as the eigenvectors matching e0, e1, e2.
            v00 = 1; v01 = 0; v02 = 0;
            v10 = 0; v11 = 1; v12 = 0;
            v20 = 0; v21 = 0; v22 = 1;

            const int maxIterations = 32;
            for (int iter = 0; iter < maxIterations; iter++)
            {
                double off = Math.Abs(a01) + Math.Abs(a02) + Math.Abs(a12);
                if (off < 1e-14) break;

                // Each rotation can put a small value back into a slot zeroed earlier in the same
                // sweep. Later sweeps shrink it further.
                JacobiRotate01(ref a00, ref a01, ref a02, ref a11, ref a12, ref a22, ref v00, ref v01, ref v10, ref v11, ref v20, ref v21);
                JacobiRotate02(ref a00, ref a01, ref a02, ref a11, ref a12, ref a22, ref v00, ref v02, ref v10, ref v12, ref v20, ref v22);
                JacobiRotate12(ref a00, ref a01, ref a02, ref a11, ref a12, ref a22, ref v01, ref v02, ref v11, ref v12, ref v21, ref v22);
            }

            // The diagonal left after the sweeps holds the eigenvalues.
            e0 = a00; e1 = a11; e2 = a22;
        }

        private static void JacobiRotate01(
            ref double a00, ref double a01, ref double a02,
            ref double a11, ref double a12, ref double a22,
            ref double v00, ref double v01, ref double v10,
            ref double v11, ref double v20, ref double v21)
        {
            // A pair that is already zero is skipped, which also avoids dividing by a01 in tau.
            if (Math.Abs(a01) < 1e-20) return;
            double tau = (a11 - a00) / (2.0 * a01);
            // t is the smaller-magnitude root of t^2 + 2 tau t - 1 = 0, picked by the sign of tau.
            // This keeps |t| ≤ 1, so the angle is at most 45 degrees, and avoids cancellation.
            double t = tau >= 0 ? 1.0 / (tau + Math.Sqrt(1.0 + tau * tau)) : 1.0 / (tau - Math.Sqrt(1.0 + tau * tau));
            double c = 1.0 / Math.Sqrt(1.0 + t * t);
            double s = t * c;

            // The 2x2 block is rotated and a01 set to exactly 0 rather than computed. The same
            // rotation mixes the off-block entries a02 and a12.
            double na00 = c * c * a00 - 2 * s * c * a01 + s * s * a11;
            double na11 = s * s * a00 + 2 * s * c * a01 + c * c * a11;
            double na02 = c * a02 - s * a12;
            double na12 = s * a02 + c * a12;
            a00 = na00; a11 = na11; a01 = 0; a02 = na02; a12 = na12;

            // Only V columns 0 and 1 change. The new values go to temporaries first, so each old
            // value is read before it is overwritten.
            double nv01 = c * v00 - s * v01;
            double nv02 = s * v00 + c * v01;
            double nv11 = c * v10 - s * v11;
            double nv12 = s * v10 + c * v11;
            double nv21 = c * v20 - s * v21;
            double nv22 = s * v20 + c * v21;
            v00 = nv01; v01 = nv02; v10 = nv11; v11 = nv12; v20 = nv21; v21 = nv22;
        }

        /// <summary>
        /// Same rotation scheme for the (0,2) pair. It zeroes a02, mixes a01 and a12, and updates V
        /// columns 0 and 2.
        /// </summary>
        private static void JacobiRotate02(
            ref double a00, ref double a01, ref double a02,
            ref double a11, ref double a12, ref double a22,
            ref double v00, ref double v02, ref double v10,
            ref double v12, ref double v20, ref double v22)
        {
            if (Math.Abs(a02) < 1e-20) return;
            double tau = (a22 - a00) / (2.0 * a02);
            double t = tau >= 0 ? 1.0 / (tau + Math.Sqrt(1.0 + tau * tau)) : 1.0 / (tau - Math.Sqrt(1.0 + tau * tau));
            double c = 1.0 / Math.Sqrt(1.0 + t * t);
            double s = t * c;

            double na00 = c * c * a00 - 2 * s * c * a02 + s * s * a22;
            double na22 = s * s * a00 + 2 * s * c * a02 + c * c * a22;
            double na01 = c * a01 - s * a12;
            double na12 = s * a01 + c * a12;
            a00 = na00; a22 = na22; a02 = 0; a01 = na01; a12 = na12;

            double nv01 = c * v00 - s * v02;
            double nv02 = s * v00 + c * v02;
            double nv11 = c * v10 - s * v12;
            double nv12 = s * v10 + c * v12;
            double nv21 = c * v20 - s * v22;
            double nv22 = s * v20 + c * v22;
            v00 = nv01; v02 = nv02; v10 = nv11; v12 = nv12; v20 = nv21; v22 = nv22;
        }

        /// <summary>
        /// Same rotation scheme for the (1,2) pair. It zeroes a12, mixes a01 and a02, and updates V
        /// columns 1 and 2.
        /// </summary>
        private static void JacobiRotate12(
            ref double a00, ref double a01, ref double a02,
            ref double a11, ref double a12, ref double a22,
            ref double v01, ref double v02, ref double v11,
            ref double v12, ref double v21, ref double v22)
        {
            if (Math.Abs(a12) < 1e-20) return;
            double tau = (a22 - a11) / (2.0 * a12);
            double t = tau >= 0 ? 1.0 / (tau + Math.Sqrt(1.0 + tau * tau)) : 1.0 / (tau - Math.Sqrt(1.0 + tau * tau));
            double c = 1.0 / Math.Sqrt(1.0 + t * t);
            double s = t * c;

            double na11 = c * c * a11 - 2 * s * c * a12 + s * s * a22;
            double na22 = s * s * a11 + 2 * s * c * a12 + c * c * a22;
            double na01 = c * a01 - s * a02;
            double na02 = s * a01 + c * a02;
            a11 = na11; a22 = na22; a12 = 0; a01 = na01; a02 = na02;

            double nv01 = c * v01 - s * v02;
            double nv02 = s * v01 + c * v02;
            double nv11 = c * v11 - s * v12;
            double nv12 = s * v11 + c * v12;
            double nv21 = c * v21 - s * v22;
            double nv22 = s * v21 + c * v22;
            v01 = nv01; v02 = nv02; v11 = nv11; v12 = nv12; v21 = nv21; v22 = nv22;
        }

        /// <summary>
        /// Rebuilds columns whose sigma is below 1e-12, since those came out zero. Cross products
        /// and a perpendicular basis keep the columns orthonormal, and the determinant check that
        /// follows settles handedness.
        /// </summary>
        private static void FixDegenerateSingularColumns(
            double sig0, double sig1, double sig2,
            ref double u0_0, ref double u1_0, ref double u2_0,
            ref double u0_1, ref double u1_1, ref double u2_1,
            ref double u0_2, ref double u1_2, ref double u2_2)
        {
            // Same 1e-12 threshold as the inverse-sigma test, so exactly the zeroed columns are
            // treated as degenerate.
            bool d0 = sig0 < 1e-12, d1 = sig1 < 1e-12, d2 = sig2 < 1e-12;
            if (!d0 && !d1 && !d2) return;

            // With all three degenerate, the identity basis is used.
            if (d0 && d1 && d2)
            {
                u0_0 = 1; u1_0 = 0; u2_0 = 0;
                u0_1 = 0; u1_1 = 1; u2_1 = 0;
                u0_2 = 0; u1_2 = 0; u2_2 = 1;
                return;
            }

            // Copies of the incoming columns, so the cross products read values from before any
            // column is replaced.
            double a0 = u0_0, a1 = u1_0, a2 = u2_0;
            double b0 = u0_1, b1 = u1_1, b2 = u2_1;
            double c0 = u0_2, c1 = u1_2, c2 = u2_2;

            if (d0 && !d1 && !d2) // b,c good → a = b × c
            {
                u0_0 = b1 * c2 - b2 * c1;
                u1_0 = b2 * c0 - b0 * c2;
                u2_0 = b0 * c1 - b1 * c0;
                Normalize3(ref u0_0, ref u1_0, ref u2_0);
            }
            else if (!d0 && d1 && !d2) // c,a good → b = c × a
            {
                u0_1 = c1 * a2 - c2 * a1;
                u1_1 = c2 * a0 - c0 * a2;
                u2_1 = c0 * a1 - c1 * a0;
                Normalize3(ref u0_1, ref u1_1, ref u2_1);
            }
            else if (!d0 && !d1 && d2) // a,b good → c = a × b
            {
                u0_2 = a1 * b2 - a2 * b1;
                u1_2 = a2 * b0 - a0 * b2;
                u2_2 = a0 * b1 - a1 * b0;
                Normalize3(ref u0_2, ref u1_2, ref u2_2);
            }
            else if (!d0 && d1 && d2) // a good → rebuild b,c perpendicular to a
            {
                // With only one good column, that column is normalized and two perpendicular
                // columns are built around it.
                Normalize3(ref u0_0, ref u1_0, ref u2_0);
                BuildOrthogonalBasis(u0_0, u1_0, u2_0,
                    out u0_1, out u1_1, out u2_1, out u0_2, out u1_2, out u2_2);
            }
            else if (d0 && !d1 && d2) // b good → rebuild a,c
            {
                Normalize3(ref u0_1, ref u1_1, ref u2_1);
                BuildOrthogonalBasis(u0_1, u1_1, u2_1,
                    out u0_0, out u1_0, out u2_0, out u0_2, out u1_2, out u2_2);
            }
            else if (d0 && d1 && !d2) // c good → rebuild a,b
            {
                Normalize3(ref u0_2, ref u1_2, ref u2_2);
                BuildOrthogonalBasis(u0_2, u1_2, u2_2,
                    out u0_0, out u1_0, out u2_0, out u0_1, out u1_1, out u2_1);
            }
        }

        private static void Normalize3(ref double x, ref double y, ref double z)
        {
            double n = Math.Sqrt(x * x + y * y + z * z);
            // A near-zero vector becomes the X axis instead of producing NaN.
            if (n < 1e-20) { x = 1; y = 0; z = 0; return; }
            x /= n; y /= n; z /= n;
        }

        private static void BuildOrthogonalBasis(double cx, double cy, double cz,
            out double ax, out double ay, out double az,
            out double bx, out double by, out double bz)
        {
            // The helper axis is X unless c lies within about 26 degrees of X (|cx| ≥ 0.9), in
            // which case Y is used. The projection below therefore never collapses; c must already
            // be unit length.
            if (Math.Abs(cx) < 0.9) { ax = 1; ay = 0; az = 0; }
            else { ax = 0; ay = 1; az = 0; }
            double dot = ax * cx + ay * cy + az * cz;
            // Gram-Schmidt: removing the component along c leaves a vector perpendicular to c.
            ax -= dot * cx; ay -= dot * cy; az -= dot * cz;
            Normalize3(ref ax, ref ay, ref az);
            // b = c × a
            bx = cy * az - cz * ay;
            by = cz * ax - cx * az;
            bz = cx * ay - cy * ax;
            Normalize3(ref bx, ref by, ref bz);
        }

        // Row-major 3x3 → normalized quaternion (x,y,z,w).
        private static void Matrix3ToQuat(
            double m00, double m01, double m02,
            double m10, double m11, double m12,
            double m20, double m21, double m22,
            out double qx, out double qy, out double qz, out double qw)
        {
            // Branches on the trace, or otherwise on the largest diagonal entry, so the square
            // root argument and s stay large and nothing is divided by a small number.
            double trace = m00 + m11 + m22;
            if (trace > 0)
            {
                // For the identity matrix the trace is 3, so s = 4, qw = 1 and x, y, z are 0.
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                qw = 0.25 * s;
                qx = (m21 - m12) / s;
                qy = (m02 - m20) / s;
                qz = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                qw = (m21 - m12) / s;
                qx = 0.25 * s;
                qy = (m01 + m10) / s;
                qz = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                qw = (m02 - m20) / s;
                qx = (m01 + m10) / s;
                qy = 0.25 * s;
                qz = (m12 + m21) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                qw = (m10 - m01) / s;
                qx = (m02 + m20) / s;
                qy = (m12 + m21) / s;
                qz = 0.25 * s;
            }

            // Renormalized to absorb rounding. A zero result becomes the identity quaternion.
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            if (n < 1e-20) { qx = qy = qz = 0; qw = 1; }
            else { qx /= n; qy /= n; qz /= n; qw /= n; }
        }
        /// <summary>
        /// Returns true if the requested save path matches the file path of any
        /// loaded splat object. Uses canonicalized paths so casing /
        /// relative-vs-absolute don't fool the check.
        /// </summary>
        private static bool IsSourceFileLoaded(string targetPath, SplatObjectManager manager)
        {
            string norm;
            // An invalid target path counts as not loaded, so no overwrite warning is shown for
            // it.
            try { norm = Path.GetFullPath(targetPath); } catch { return false; }

            // Every object the manager returns is checked, deleted or not. Objects with an empty
            // or unparsable path are skipped.
            foreach (var obj in manager.GetAllObjects())
            {
                if (string.IsNullOrEmpty(obj.FilePath)) continue;
                string candidate;
                try { candidate = Path.GetFullPath(obj.FilePath); } catch { continue; }
                // Compared after both sides are made absolute, ignoring case, so a relative save
                // path matches an object loaded from the same full path.
                if (string.Equals(candidate, norm, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
