/*
 * Tracks display optimization per source path, compared case-insensitively, as a phase plus the
 * tick it was entered. Begin adds or restarts an entry, and Advance moves a known entry to a new
 * phase. MarkDone, a timed-out GetPhase or NotifyPresented removes it. All dictionary access
 * happens under one lock, while _inFlightCount mirrors the entry count so readers can skip the
 * lock when nothing is tracked.
 */
using System;
using System.Collections.Generic;

namespace Krill.Data
{
    public sealed class KrillDisplayOptimizationTracker
    {
        public const long AwaitingFirstPresentTimeoutMs = 120_000L;
        private readonly object _lock = new object();
        private readonly Dictionary<string, TrackedEntry> _entriesByPath = new Dictionary<string, TrackedEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Updated after every change under the lock and read without it. A Begin that races with a
        /// reader may be missed until that reader's next call.
        /// </summary>
        private volatile int _inFlightCount;
        public bool AnyInFlight => _inFlightCount > 0;
        public void Begin(string normalizedSourcePath, long nowTick)
        {
            lock (_lock)
            {
                _entriesByPath[normalizedSourcePath] = new TrackedEntry(
                    KrillDisplayOptimizationPhase.Optimizing, nowTick);
                _inFlightCount = _entriesByPath.Count;
            }
        }
        public void Advance(string normalizedSourcePath, KrillDisplayOptimizationPhase phase, long nowTick)
        {
            lock (_lock)
            {
                // Unknown paths are ignored, so a late Advance can't revive a removed entry. The
                // start tick is reset, so the timeout counts from the last Advance.
                if (_entriesByPath.ContainsKey(normalizedSourcePath))
                    _entriesByPath[normalizedSourcePath] = new TrackedEntry(phase, nowTick);
            }
        }
        public void MarkDone(string normalizedSourcePath)
        {
            lock (_lock)
            {
                if (_entriesByPath.Remove(normalizedSourcePath))
                    _inFlightCount = _entriesByPath.Count;
            }
        }
        public KrillDisplayOptimizationPhase GetPhase(string normalizedSourcePath, long nowTick)
        {
            if (_inFlightCount <= 0) return KrillDisplayOptimizationPhase.None;
            lock (_lock)
            {
                if (!_entriesByPath.TryGetValue(normalizedSourcePath, out var entry)) return KrillDisplayOptimizationPhase.None;
                // Example: an entry advanced to AwaitingFirstPresent at tick 1000 and queried at
                // 121000 gives a difference of 120000, which reaches the limit, so the entry is
                // dropped and None returned. At 120999 the phase is still returned. Units are
                // those of nowTick.
                if (entry.Phase == KrillDisplayOptimizationPhase.AwaitingFirstPresent
                    && nowTick - entry.StartTick >= AwaitingFirstPresentTimeoutMs)
                {
                    _entriesByPath.Remove(normalizedSourcePath);
                    _inFlightCount = _entriesByPath.Count;
                    return KrillDisplayOptimizationPhase.None;
                }
                return entry.Phase;
            }
        }
        public int NotifyPresented()
        {
            if (_inFlightCount <= 0) return 0;
            lock (_lock)
            {
                // Keys are gathered first and removed after the loop rather than during
                // enumeration. The list is allocated only when a match exists.
                List<string>? toRemove = null;
                foreach (var kv in _entriesByPath)
                {
                    var entry = kv.Value;
                    if (entry.Phase != KrillDisplayOptimizationPhase.AwaitingFirstPresent) continue;
                    toRemove ??= new List<string>();
                    toRemove.Add(kv.Key);
                }
                if (toRemove == null) return 0;
                foreach (var key in toRemove) _entriesByPath.Remove(key);
                _inFlightCount = _entriesByPath.Count;
                return toRemove.Count;
            }
        }
        
        readonly struct TrackedEntry
        {
            public TrackedEntry(KrillDisplayOptimizationPhase phase, long startTick)
            {
                _phase = phase;
                _startTick = startTick;
            }
            public KrillDisplayOptimizationPhase Phase => _phase;
            public long StartTick => _startTick;
            private readonly KrillDisplayOptimizationPhase _phase;
            private readonly long _startTick;
        }
    }
}
