/*
 * Holds parallel per-packet arrays of start index, splat count and quantization box, and checks
 * that the packets cover a splat array back to back with no gaps or overlaps.
 */
using System.Runtime.CompilerServices;

namespace Krill.Data
{
    /// <summary>
    /// Explicit packet ranges (start, count and quantization box per packet) stored
    /// alongside packed splats.
    /// </summary>
    public sealed class KrillPacketRangeSet
    {
        private readonly int[] _starts;
        private readonly int[] _counts;
        private readonly SplatQuantRange[] _ranges;

        public required int[] Starts { get => _starts; init => _starts = value; }
        public required int[] Counts { get => _counts; init => _counts = value; }
        public required SplatQuantRange[] Ranges { get => _ranges; init => _ranges = value; }

        public bool TilesExactly(int splatCount)
        {
            // The three arrays must have the same non-zero length, so an empty set fails even when
            // splatCount is 0.
            if (_starts.Length == 0 || _counts.Length != _starts.Length || _ranges.Length != _starts.Length)
            {
                return false;
            }

            int start = 0;
            for (int i = 0; i < _starts.Length; i++)
            {
                // Each packet must begin where the previous one ended and hold at least one splat;
                // for example, counts {3, 2} need starts {0, 3} and tile exactly when splatCount
                // is 5.
                if (_starts[i] != start || _counts[i] <= 0)
                {
                    return false;
                }

                start += _counts[i];
            }
            return start == splatCount;
        }
    }
}
