/*
 * Assembles a plain-text support report and hands it to the user through the clipboard and the
 * default mail client. RunCommand calls BuildDiagnosticsReport, which writes header lines from
 * version, OS and GPU queries, then block-model and import-health sections, then the recent log.
 * Each helper catches its own exceptions and writes a placeholder such as 'unavailable', so one
 * failing probe does not abort the report. Before the text leaves the process, file paths are
 * redacted and every loaded splat name and registered block name is replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Eto.Forms;
using App.Mathematics;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Conduits;
using Krill.Rendering;

namespace Krill.Commands;

/// <summary>
/// Collects plugin diagnostics and opens an email client with the report.
/// Type KrillCopyDiagnostics in Rhino or use the Copy Diagnostics button in the panel header.
/// The report is put on the clipboard and the user's default email client is opened
/// addressed to the support address — paste the report into the body and send.
/// </summary>
[CommandStyle(Style.ScriptRunner)]
public class KrillCopyDiagnosticsCommand : Rhino.Commands.Command
{
    public override string EnglishName => "KrillCopyDiagnostics";

    protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (EulaGate.EnsureAccepted()) { return Rhino.Commands.Result.Cancel; }
        try
        {
            // Paths are redacted first, then each name from GetSplatDisplayNames is replaced with
            // <splat_name>; a log line mentioning a block named 'Garden' ends up with
            // '<splat_name>' in that spot.
            var report = PathRedactor.RedactPaths(BuildDiagnosticsReport());
            report = PathRedactor.ReplaceSegments(report, GetSplatDisplayNames(), "<splat_name>");

            // Clipboard copy happens before the mail client opens, so the user can paste manually if needed.
            new Clipboard { Text = report };
            // The subject is percent-escaped for the mailto URI, so its spaces become %20.
            var subject = Uri.EscapeDataString("Krill " + KrillPlugin.UserFacingVersion + " Diagnostics");
            Application.Instance.Open($"mailto:diagnostics@vendor.example?subject={subject}");

            RhinoApp.WriteLine("Diagnostics copied to clipboard. Paste into the email to send your report.");
            return Rhino.Commands.Result.Success;
        }
        catch (Exception ex)
        {
            KrillLogger.Error($"KrillCopyDiagnostics failed: {ex.Message}");
            RhinoApp.WriteLine($"Error collecting diagnostics: {ex.Message}");
            return Rhino.Commands.Result.Failure;
        }
    }

    /// <summary>
    /// Builds the diagnostics report: system info, then the recent log as the last
    /// thing in the report so failure context is immediately visible.
    /// </summary>
    private static string BuildDiagnosticsReport()
    {
        var sb = new StringBuilder();

        sb.AppendLine("Krill Diagnostics Report");
        sb.AppendLine("========================");
        sb.AppendLine($"Plugin version: {KrillPlugin.UserFacingVersion}");
        sb.AppendLine($"Build: {GetBuildId()}");
        sb.AppendLine($"Rhino version: {RhinoApp.Version}");
        sb.AppendLine($"OS: {Environment.OSVersion} ({RuntimeInformation.OSArchitecture})");
        AppendGpuLines(sb);

        // A fixed string; no backend is queried for this line.
        sb.AppendLine("Backend mode: NativePrimary");
        sb.AppendLine($"Active culling profile: {GetCullingProfileName()}");

        // Deleted objects are excluded; the splat total is the sum of EffectiveLeafCount, printed
        // with thousands separators by the N0 format.
        var (count, splats) = GetSplatCounts();
        sb.AppendLine($"Loaded splat objects: {count} ({splats:N0} splats)");
        sb.AppendLine($"Engine status: {GetEngineStatus()}");

        sb.AppendLine();
        sb.AppendLine("Block model:");
        sb.AppendLine("------------");
        AppendBlockModelMetadata(sb);

        sb.AppendLine();
        sb.AppendLine("Source data health:");
        sb.AppendLine("-------------------");
        AppendImportHealth(sb);

        var entries = KrillLogger.GetRecentEntries(800); // GetRecentEntries returns newest-first.
        sb.AppendLine();
        sb.AppendLine($"Recent log ({entries.Count} entries):");
        sb.AppendLine("----------------------------------------");
        // Walking the newest-first list backwards prints oldest first, leaving the newest entry as
        // the report's last line; at most 800 entries are requested.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            sb.AppendLine($"{e.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{FormatLevel(e.Level)}] {e.Message}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Per-file degenerate-data summary (<see cref="Krill.Diagnostics.KrillImportHealth"/>):
    /// the scale repair, a skipped sidecar or a dropped HLOD pyramid.
    /// </summary>
    private static void AppendImportHealth(StringBuilder sb)
    {
        try
        {
            var snapshot = KrillImportHealth.Snapshot();
            // An empty snapshot still writes one line so the section is never blank.
            if (snapshot.Count == 0)
            {
                sb.AppendLine("No degenerate source data seen this session.");
                return;
            }
            foreach (var e in snapshot)
            {
                sb.AppendLine($"{e.FileName}:");
                var r = e.Repair;
                // The repair line is written independently of the two rejection lines below; of
                // those, only the sidecar line appears when both flags are set.
                if (r.Repaired) sb.AppendLine($"  repair: {Krill.Parsing.SplatScaleRepair.Describe(in r)}");
                if (e.SidecarSkipped) sb.AppendLine($"  sidecar NOT persisted: leaf log-scale span {e.RejectedSpan:F1} " +
                    $"on axis {e.RejectedAxis} exceeds the plausibility cap.");
                else if (e.PyramidDropped) sb.AppendLine($"  HLOD pyramid dropped: combined log-scale span {e.RejectedSpan:F1} " +
                    $"on axis {e.RejectedAxis} exceeds the plausibility cap.");
            }
        }
        catch (Exception ex) { sb.AppendLine($"Import health unavailable: {ex.Message}"); }
    }

    private static void AppendGpuLines(StringBuilder sb)
    {
        try
        {
            // Finding no devices and a thrown query both end with the same two 'unavailable'
            // lines.
            var gpuInfos = DisplayDeviceInfo.GpuDeviceInfos();
            if (gpuInfos is null || gpuInfos.Count == 0)
            {
                KrillLogger.Warn("Diagnostics: GpuDeviceInfos() returned no devices.");
                sb.AppendLine("GPU: unavailable");
                sb.AppendLine("Driver date: unavailable");
                return;
            }

            // With several GPUs, flag the one with the most memory as [primary].
            var primaryIndex = 0;
            ulong maxMemory = 0;
            // Only a strictly larger Memory moves the pick, so ties keep the earlier GPU and
            // all-zero memory leaves index 0; for memories of 4, 8 and 8 GB the pick is index 1.
            for (var i = 0; i < gpuInfos.Count; i++)
            {
                var mem = gpuInfos[i].Memory;
                if (mem > maxMemory) { maxMemory = mem; primaryIndex = i; }
            }
            var multipleGpus = gpuInfos.Count > 1;

            for (var i = 0; i < gpuInfos.Count; i++)
            {
                var gpu = gpuInfos[i];
                var name = string.IsNullOrWhiteSpace(gpu.Name) ? "unknown" : gpu.Name;
                var vendor = string.IsNullOrWhiteSpace(gpu.Vendor) ? "unknown" : gpu.Vendor;
                var memory = string.IsNullOrWhiteSpace(gpu.MemoryAsString) ? "?" : gpu.MemoryAsString;
                // The [primary] tag is written only when two or more GPUs are listed.
                var suffix = (multipleGpus && i == primaryIndex) ? " [primary]" : "";
                sb.AppendLine($"GPU: {name} ({vendor}, {memory}){suffix}");
            }

            // Normalise the driver date to yyyy-MM-dd; fall back to the raw string when parsing fails.
            var raw = gpuInfos[primaryIndex].DriverDateAsString;
            string dateSummary;
            if (string.IsNullOrWhiteSpace(raw)) dateSummary = "unavailable";
            else if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dt) ||
                     DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                dateSummary = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else dateSummary = raw;
            sb.AppendLine($"Driver date: {dateSummary}");
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"Diagnostics: GPU info detection failed ({ex.Message}).");
            sb.AppendLine("GPU: unavailable");
            sb.AppendLine("Driver date: unavailable");
        }
    }

    private static string GetCullingProfileName()
    {
        // Any exception while reading the active profile gives 'unavailable'.
        try { return CullingPolicyProfiles.ActiveProfile.ToString(); }
        catch { return "unavailable"; }
    }

    private static (int count, int splats) GetSplatCounts()
    {
        try
        {
            // Reads RhinoDoc.ActiveDoc; any exception returns (0, 0), which looks the same as an
            // empty document in the report.
            var objects = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects().Where(o => !o.IsDeleted).ToList();
            var totalSplats = objects.Sum(o => o.EffectiveLeafCount);
            return (objects.Count, totalSplats);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Display names of loaded splats AND registered Krill block definitions,
    /// used to scrub user-private content from the clipboard report.
    /// </summary>
    private static IEnumerable<string> GetSplatDisplayNames()
    {
        // Names come from two sources in separate try blocks, so a failure reading splats still
        // lets registry names through; whitespace-only names are skipped, duplicates can occur,
        // and the list may be empty.
        var names = new List<string>();
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            try
            {
                foreach (var s in SplatObjectManager.ForDoc(doc).GetAllObjects())
                    if (!string.IsNullOrWhiteSpace(s?.DisplayName)) names.Add(s!.DisplayName!);
            }
            catch { }
            try
            {
                var reg = doc is not null ? KrillPlugin.GetDefRegistry(doc) : null;
                if (reg is not null)
                    foreach (var id in reg.EnumerateAll())
                        if (!string.IsNullOrWhiteSpace(id.Name)) names.Add(id.Name);
            }
            catch { }
        }
        catch { }
        return names;
    }

    private static string GetEngineStatus()
    {
        try
        {
            // Three outcomes: no conduit or no GPU renderer gives 'idle', a renderer gives
            // 'initialized', and an exception gives 'error'.
            var instance = SplatConduit.Instance;
            if (instance == null) return "idle";
            // A conduit without a GPU renderer is reported as idle.
            return instance.GetGpuRenderer() == null ? "idle" : "initialized";
        }
        catch
        {
            return "error";
        }
    }

    /// <summary>
    /// Block-model section: def-registry counts, top-level Krill IRef count, block-edit state.
    /// Read-only; safe if any of the per-doc contexts has been disposed.
    /// </summary>
    private static void AppendBlockModelMetadata(StringBuilder sb)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) { sb.AppendLine("(no active document)"); return; }

            var registry = KrillPlugin.GetDefRegistry(doc);
            if (registry is null)
            {
                sb.AppendLine("Def registry: unavailable (per-doc context not initialized)");
            }
            else
            {
                // Block types are matched case-insensitively; any other value, null included,
                // counts as other.
                int splatCount = 0, assemblyCount = 0, otherCount = 0;
                foreach (var id in registry.EnumerateAll())
                {
                    if (string.Equals(id.BlockType, "splat", StringComparison.OrdinalIgnoreCase)) splatCount++;
                    else if (string.Equals(id.BlockType, "assembly", StringComparison.OrdinalIgnoreCase)) assemblyCount++;
                    else otherCount++;
                }
                // The total comes from registry.Count while the breakdown comes from enumeration,
                // and empty buckets are left out: 3 splat and 1 assembly prints 'Krill block defs:
                // 4 (3 splat, 1 assembly)' when the two agree, and no parentheses appear when
                // every bucket is zero.
                int total = registry.Count;
                var breakdownParts = new List<string>(3);
                if (splatCount > 0)    breakdownParts.Add($"{splatCount} splat");
                if (assemblyCount > 0) breakdownParts.Add($"{assemblyCount} assembly");
                if (otherCount > 0)    breakdownParts.Add($"{otherCount} other");
                var breakdown = breakdownParts.Count > 0 ? " (" + string.Join(", ", breakdownParts) + ")" : string.Empty;
                sb.AppendLine($"Krill block defs: {total}{breakdown}");
            }

            // Walk doc.Objects once and count InstanceObjects whose InstanceDefinition is registered in the Krill registry.
            var topLevelIRefs = 0;
            try
            {
                // Registered ids go into a set so each instance check is a hash lookup; with no
                // registry the set stays empty and the count is 0.
                var registeredDefIds = new HashSet<Guid>();
                if (registry is not null)
                    foreach (var id in registry.EnumerateAll())
                        registeredDefIds.Add(id.DefId);
                // Deleted instances and instances without a definition are skipped; a failure
                // inside this block replaces only this one line of the section.
                foreach (var obj in doc.Objects)
                {
                    if (obj is not InstanceObject iref) continue;
                    if (iref.IsDeleted) continue;
                    if (iref.InstanceDefinition is null) continue;
                    if (registeredDefIds.Contains(iref.InstanceDefinition.Id)) topLevelIRefs++;
                }
                sb.AppendLine($"Top-level Krill IRefs: {topLevelIRefs}");
            }
            catch
            {
                sb.AppendLine("Top-level Krill IRefs: (enumeration failed)");
            }

            var blockState = KrillPlugin.GetEditState(doc);
            if (blockState is null)
            {
                sb.AppendLine("Block edit state: unavailable");
            }
            else if (blockState.InEdit)
            {
                // The name of the definition being edited comes from the registry, shown as '?'
                // when it is not registered or the registry is missing.
                var currentName = registry?.TryGet(blockState.EditingDefId)?.Name ?? "?";
                sb.AppendLine($"Block edit state: IN EDIT (def \"{currentName}\", {blockState.EditingDefId})");
            }
            else
            {
                sb.AppendLine("Block edit state: idle");
            }
            sb.AppendLine($"Block Edit New plugin: {PlugInLocator.DescribeStatus()}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"(block-model metadata collection failed: {ex.Message})");
        }
    }

    private static string GetBuildId()
    {
        try
        {
            // Returns the first AssemblyMetadata value keyed BuildId that is not blank; no match
            // and an exception both give 'unknown'.
            var attrs = typeof(KrillPlugin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>();
            foreach (var a in attrs)
                if (a.Key == "BuildId" && !string.IsNullOrWhiteSpace(a.Value))
                    return a.Value;
            return "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Maps each level to a fixed tag; any value outside the five named levels prints '?????'.
    /// </summary>
    private static string FormatLevel(LogLevel level) => level switch
    {
        LogLevel.Error => "ERROR",
        LogLevel.Warn  => "WARN",
        LogLevel.Info  => "INFO",
        LogLevel.Debug => "DEBUG",
        LogLevel.Trace => "TRACE",
        _ => "?????",
    };
}
