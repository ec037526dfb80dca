using System;
using System.Collections.Generic;
using System.IO;

using Krill.Host;
using Krill.Parsing;

namespace Krill.Diagnostics;

/// <summary>
/// Import health (scale repair, scale-span rejection, pyramid drops) recorded into a bounded, file-keyed list.
/// There is no popup: the import is never blocked.
///
/// Two channels, neither of which blocks the import:
///  1. a bounded, file-keyed entry (a repeated observation for the same file refreshes its earlier entry
///     rather than piling a duplicate);
///  2. the log + the host's output stream — one sentence each, plus the remediation where there is one,
///     and a notice when the problem cost content rather than values.
/// </summary>
public static class KrillImportHealth
{
    /// <summary>
    /// Snapshot hands out these live instances, not copies. Every field write in this class happens
    /// under _gate.
    /// </summary>
    public sealed class Entry
    {
        private long _accessStamp;

        public string FileName { get; set; } = string.Empty;
        public SplatScaleRepairStats Repair { get; set; }
        public bool PyramidDropped { get; set; }
        public bool SidecarSkipped { get; set; }
        public float RejectedSpan { get; set; }
        /// <summary>
        /// -1 means no scale-span rejection has been recorded for this file.
        /// </summary>
        public int RejectedAxis { get; set; } = -1;

        internal long GetAccessStamp() => _accessStamp;
        internal void SetAccessStamp(long stamp) => _accessStamp = stamp;
    }

    private static readonly object _gate = new();
    private static readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxEntries = 64;
    private static long _seq;

    /// <summary>Records a scale repair for the file; the file-keyed replace keeps the list tidy, so no
    /// bespoke suppression is needed here.</summary>
    public static void RecordRepair(string sourcePath, in SplatScaleRepairStats stats)
    {
        // UpsertEntry has already re-stamped the entry as the newest, so recording a repair also
        // moves it to the front of Snapshot.
        Entry entry = UpsertEntry(sourcePath);
        lock (_gate) { entry.Repair = stats; }
    }

    /// <summary>A scale span whose signature implies an impossible Gaussian. Either the sidecar was skipped or the
    /// residency pyramid was dropped.
    /// </summary>
    public static void RecordScaleSpanRejection(string sourcePath, float span, int axis, bool sidecarSkipped)
    {
        Entry entry = UpsertEntry(sourcePath);
        lock (_gate)
        {
            entry.RejectedSpan = span;
            entry.RejectedAxis = axis;
            // The flags are only ever set, never cleared. A later rejection of the other kind
            // leaves both true.
            if (sidecarSkipped) entry.SidecarSkipped = true;
            else entry.PyramidDropped = true;
        }
    }

    /// <summary>Snapshot of the recorded import-health observations, newest first.</summary>
    public static IReadOnlyList<Entry> Snapshot()
    {
        lock (_gate)
        {
            List<Entry> list = new(_entries.Values);
            // Descending by stamp, so newest first. Stamps are unique because they come from
            // ++_seq under the lock.
            list.Sort(static (x, y) => y.GetAccessStamp().CompareTo(x.GetAccessStamp()));
            return list;
        }
    }

    /// <summary>The sentence for a scale repair. The count is the actual number repaired; a notice is appended
    /// when splats were dropped.</summary>
    public static void AnnounceRepair(string sourcePath, in SplatScaleRepairStats stats)
    {
        string name = FileLabel(sourcePath);
        // This counts repaired axes, not splats. For example, 3 clamped plus 5 lowered reports 8.
        long repaired = stats.ClampedAxisCount + stats.LoweredAxisCount;

        string message = $"{KrillResources.Import_ScaleRepairedFmt(repaired, name)}{KrillResources.Import_ScaleRepairedAdvice()}";
        if (stats.DroppedSplatCount > 0)
        {
            message += KrillResources.Import_SplatsDroppedAppendFmt(stats.DroppedSplatCount);
        }

        Announce(message);
    }

    /// <summary>The sentence for a rejected scale span. <paramref name="sidecarSkipped"/> selects the consequence that
    /// actually applies.</summary>
    public static void AnnounceScaleSpanRejection(string sourcePath, float span, bool sidecarSkipped)
    {
        string name = FileLabel(sourcePath);
        // Divides by ln 10 (2.3025851) and rounds. For example, a span of 11.5 reports 5.
        int ratio = (int)Math.Round(span / 2.3025851f);

        string consequence = sidecarSkipped
            ? KrillResources.Import_ScaleSpanConsequenceNoBoundsFmt()
            : KrillResources.Import_ScaleSpanConsequenceMissFmt();

        Announce($"{KrillResources.Import_ScaleSpanLeadFmt(name, ratio)}{consequence}{KrillResources.Import_ScaleSpanAdvice()}");
    }

    // ---- internals -----------------------------------------------------------------

    /// <summary>Create (or refresh and re-stamp) the entry for <paramref name="sourcePath"/>, recency-evicting past the
    /// cap.</summary>
    private static Entry UpsertEntry(string sourcePath)
    {
        // A null path shares the empty-string key, so all unnamed sources collapse into one entry.
        string key = sourcePath ?? string.Empty;
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out Entry? entry))
            {
                entry = new Entry { FileName = FileLabel(key) };
                _entries[key] = entry;
                // The cap is 64. The new entry still has stamp 0 here, so it is excluded;
                // otherwise it would always be the one evicted.
                if (_entries.Count > MaxEntries)
                {
                    string? victim = null;
                    long oldest = long.MaxValue;
                    foreach (System.Collections.Generic.KeyValuePair<string, Entry> kv in _entries)
                    {
                        if (!ReferenceEquals(kv.Value, entry) && kv.Value.GetAccessStamp() < oldest) { oldest = kv.Value.GetAccessStamp(); victim = kv.Key; }
                    }
                    if (victim is not null) _entries.Remove(victim);
                }
            }
            // Stamped on every call, including refreshes, so eviction drops the least recently
            // recorded file.
            entry.SetAccessStamp(++_seq);
            return entry;
        }
    }

    private static string FileLabel(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return KrillResources.Import_FileUnknown();
        }

        // Any exception from GetFileName falls back to the unknown label, so labelling never
        // throws.
        try { return Path.GetFileName(path); }
        catch { return KrillResources.Import_FileUnknown(); }
    }

    /// <summary>Write the sentence to the log and, on the host's UI thread, to the host's output stream. Never throws.</summary>
    private static void Announce(string message)
    {
        // Info is below the default Rhino sink level (Warn), so the logger does not echo this line
        // to the host; the dispatched write below does.
        KrillLogger.Info(message);
        try
        {
            // Both the dispatch and the queued write swallow exceptions, so announcing can never
            // fail the import.
            KrillHost.Dispatcher.InvokeOnUiThread(() =>
            {
                try
                {
                    KrillHost.Log.WriteLine(message);
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }
}
