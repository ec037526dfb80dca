using System.Collections.Generic;

namespace Clipping
{
    /// <summary>Engine log lines kept while native logging or telemetry is on (krill_ffi has no log callback).</summary>
    internal static class NativeLogBridge
    {
        private const int Capacity = 4096;
        private static readonly List<string> _lines = new List<string>();
        private static NativeLogMode _selection = NativeLogMode.Focused;

        internal static NativeLogMode GetNativeTelemetrySelection() => _selection;

        internal static void SetNativeTelemetrySelection(NativeLogMode mode) => _selection = mode;

        internal static void ResetNativeLogBuffer()
        {
            lock (_lines)
                _lines.Clear();
        }

        internal static List<string> CollectNativeLogBufferSnapshot()
        {
            lock (_lines)
                return new List<string>(_lines);
        }

        internal static void Append(string line)
        {
            lock (_lines)
            {
                if (_lines.Count >= Capacity)
                    _lines.RemoveAt(0);
                _lines.Add(line);
            }
        }
    }

    internal enum NativeLogMode
    {
        Focused,
        Full,
    }

    /// <summary>How splat frames reach Rhino's viewport.</summary>
    internal enum SharedSurfaceMode
    {
        Off,
        AdaptiveCudaExternal,
    }
}
