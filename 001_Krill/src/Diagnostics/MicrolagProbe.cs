using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Rhino.Display;

namespace Krill.Diagnostics
{
    /// <summary>
    /// Records the interval between drawn frames while enabled (toggled by KrillToggleMicrolagProbe) and writes
    /// a summary of the hitches to the Krill log.
    /// </summary>
    public static class MicrolagProbe
    {
        private const double HitchMs = 33.3;
        private const int MaxSamples = 100_000;

        private static readonly object _lock = new object();
        private static readonly List<double> _intervalsMs = new List<double>();
        private static readonly Stopwatch _clock = new Stopwatch();
        private static double _lastFrameMs = -1;
        private static bool _enabled;

        public static bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value)
                {
                    _lastFrameMs = -1;
                    _clock.Restart();
                    DisplayPipeline.PostDrawObjects += OnPostDrawObjects;
                }
                else
                {
                    DisplayPipeline.PostDrawObjects -= OnPostDrawObjects;
                    _clock.Stop();
                }
            }
        }

        public static void Reset()
        {
            lock (_lock)
            {
                _intervalsMs.Clear();
                _lastFrameMs = -1;
            }
        }

        public static void Summarize()
        {
            double[] samples;
            lock (_lock) samples = _intervalsMs.ToArray();
            if (samples.Length == 0)
            {
                KrillLogger.Info("[MicrolagProbe] no frames were drawn while the probe was on.");
                return;
            }

            Array.Sort(samples);
            double sum = 0;
            int hitches = 0;
            foreach (double ms in samples)
            {
                sum += ms;
                if (ms > HitchMs) hitches++;
            }
            var inv = CultureInfo.InvariantCulture;
            KrillLogger.Info(string.Format(inv,
                "[MicrolagProbe] {0} frame intervals: mean {1:F1} ms, p50 {2:F1} ms, p95 {3:F1} ms, max {4:F1} ms, {5} above {6:F1} ms.",
                samples.Length, sum / samples.Length, Percentile(samples, 0.50), Percentile(samples, 0.95),
                samples[samples.Length - 1], hitches, HitchMs));
        }

        private static double Percentile(double[] sorted, double p)
        {
            return sorted[Math.Min(sorted.Length - 1, (int)(p * (sorted.Length - 1) + 0.5))];
        }

        private static void OnPostDrawObjects(object sender, DrawEventArgs e)
        {
            double now = _clock.Elapsed.TotalMilliseconds;
            lock (_lock)
            {
                if (_lastFrameMs >= 0 && _intervalsMs.Count < MaxSamples)
                    _intervalsMs.Add(now - _lastFrameMs);
                _lastFrameMs = now;
            }
        }
    }
}
