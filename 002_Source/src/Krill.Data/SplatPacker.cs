using System;

namespace Krill.Data
{
    /// <summary>
    /// CPU packer: converts a <see cref="SplatData"/> instance into a
    /// <see cref="PackedSplatData"/> (20 bytes, 5×uint): UNorm16 positions,
    /// 8-bit scales, rotations and colours, with the SH-zero → 0.5-grey colour
    /// mapping and the hidden flag in bit 8 of word 4.
    /// </summary>
    public static class SplatPacker
    {
        /// <summary>
        /// Quantisation bounds padding factor on position extents: an axis whose bounds
        /// are `[min, max]` packs as `[min − pad, max + pad]` with
        /// `pad = max(floor, max(abs(min), abs(max)) * factor)`.
        /// </summary>
        private const float QuantRangePaddingFactor = 1e-5f;

        /// <summary>
        /// Quantisation bounds padding floor for position axes (units): the minimum
        /// pad added beyond the value-scaled pad. Applies only to position axes; scale
        /// axes use the absolute <see cref="QuantRangeScalePaddingFloor"/> instead.
        /// </summary>
        private const float QuantRangePositionPaddingFloor = 0.1f;

        /// <summary>
        /// Quantisation bounds padding for scale axes (scale-coordinate units):
        /// absolute, not value-scaled.
        /// </summary>
        private const float QuantRangeScalePaddingFloor = 0.01f;

        /// <summary>
        /// Sigma multiplier for robust-trim filtering: values outside
        /// `mean ± RobustTrimSigma * stddev` are excluded from the quantisation box.
        /// </summary>
        private const float RobustTrimSigma = 5f;

        /// <summary>
        /// Iteration cap for robust trim: at most this many passes re-estimate the
        /// mean / variance over the values still inside the box.
        /// </summary>
        private const int RobustTrimMaxIterations = 3;

        /// <summary>
        /// Packs a single splat into 20 bytes using quantisation derived from the
        /// given position/scale bounds.
        /// </summary>
        /// <param name="splat">source linear-space splat</param>
        /// <param name="posMin">[3] minimum position bound per axis</param>
        /// <param name="posMax">[3] maximum position bound per axis</param>
        /// <param name="scaleMin">[3] minimum scale bound per axis</param>
        /// <param name="scaleMax">[3] maximum scale bound per axis</param>
        /// <param name="hidden">hidden flag (sets bit 8 in word 4)</param>
        public static PackedSplatData Pack(SplatData splat,
                                           float[] posMin, float[] posMax,
                                           float[] scaleMin, float[] scaleMax,
                                           bool hidden = false)
        {
            PackedSplatData packed = default;

            // Position: UNorm16 per axis
            ushort px = Quantize16(splat.PositionX, posMin[0], posMax[0]);
            ushort py = Quantize16(splat.PositionY, posMin[1], posMax[1]);
            ushort pz = Quantize16(splat.PositionZ, posMin[2], posMax[2]);

            // Scale: UNorm8 per axis
            byte sx = Quantize8(splat.ScaleX, scaleMin[0], scaleMax[0]);
            byte sy = Quantize8(splat.ScaleY, scaleMin[1], scaleMax[1]);
            byte sz = Quantize8(splat.ScaleZ, scaleMin[2], scaleMax[2]);

            // Rotation: [-1, 1] mapped to 8 bits per component
            byte rx = Quantize8(splat.RotationX, -1f, 1f);
            byte ry = Quantize8(splat.RotationY, -1f, 1f);
            byte rz = Quantize8(splat.RotationZ, -1f, 1f);
            byte rw = Quantize8(splat.RotationW, -1f, 1f);

            // Colour: SH-zero → 0.5-grey baseline
            float r = splat.ColorR * 0.282095f + 0.5f;
            float g = splat.ColorG * 0.282095f + 0.5f;
            float b = splat.ColorB * 0.282095f + 0.5f;
            byte cr = Quantize8(r, 0f, 1f);
            byte cg = Quantize8(g, 0f, 1f);
            byte cb = Quantize8(b, 0f, 1f);
            // Opacity is quantised as given, clamped to [0, 1], with no transform applied here.
            byte cAlpha = Quantize8(splat.Opacity, 0f, 1f);

            // Word 0: [pos.x:16][pos.y:16]
            packed.Word0 = px | ((uint)py << 16);
            // Word 1: [pos.z:16][scale.x:8][scale.y:8]
            packed.Word1 = pz | ((uint)sx << 16) | ((uint)sy << 24);
            // Word 2: [scale.z:8][rot.xyz:24]
            packed.Word2 = sz | ((uint)rx << 8) | ((uint)ry << 16) | ((uint)rz << 24);
            // Word 3: [rot.w:8][col.rgb:24]
            packed.Word3 = rw | ((uint)cr << 8) | ((uint)cg << 16) | ((uint)cb << 24);
            // Word 4: [col.a:8][hidden:1][pad:23]
            packed.Word4 = (uint)(cAlpha | (hidden ? (1 << 8) : 0));

            return packed;
        }

        /// <summary>
        /// Scans <c>splats[start .. start + count)</c> and produces the quantisation
        /// bounds. The output arrays are 3-element each (x, y, z).
        ///
        /// **`robust = false`** uses a plain min/max sweep. **`robust = true`**
        /// additionally applies the iterative mean ± 5σ outlier rejection.
        ///
        /// **Padding**: position axis `i` is extended on both sides by
        /// `max(QuantRangePositionPaddingFloor, max(abs(min), abs(max)) * QuantRangePaddingFactor)`;
        /// scale axes are extended by the absolute <see cref="QuantRangeScalePaddingFloor"/>.
        /// </summary>
        public static void ComputeQuantRange(SplatData[] splats, int start, int count,
                                             float[] posMin, float[] posMax,
                                             float[] scaleMin, float[] scaleMax,
                                             bool robust = true)
        {
            ComputeQuantRange(splats, null, start, count, posMin, posMax, scaleMin, scaleMax, robust);
        }

        /// <summary>
        /// Index-map–aware variant of <see cref="ComputeQuantRange(SplatData[], int, int, float[], float[], float[], float[], bool)"/>:
        /// when `indexMap` is non-null, reads via `splats[indexMap[start + i]]` instead of
        /// `splats[start + i]`. Null `indexMap` falls through to the sequential read.
        /// </summary>
        public static void ComputeQuantRange(SplatData[] splats, int[] indexMap, int start, int count,
                                             float[] posMin, float[] posMax,
                                             float[] scaleMin, float[] scaleMax,
                                             bool robust = true)
        {
            const float fltMax = float.MaxValue;
            const float fltMin = float.MinValue;

            // Slots 0–2 are position x, y, z and slots 3–5 are scale x, y, z. They start inverted
            // so the first value sets both ends.
            var min = new float[] { fltMax, fltMax, fltMax, fltMax, fltMax, fltMax };
            var max = new float[] { fltMin, fltMin, fltMin, fltMin, fltMin, fltMin };

            int end = start + count;
            for (int i = start; i < end; i++)
            {
                // indexMap is read at the absolute index i. It must hold at least start + count
                // entries, each a valid index into splats.
                ref SplatData s = ref splats[indexMap == null ? i : indexMap[i]];
                UpdateMinMax(min, max, 0, s.PositionX);
                UpdateMinMax(min, max, 1, s.PositionY);
                UpdateMinMax(min, max, 2, s.PositionZ);
                UpdateMinMax(min, max, 3, s.ScaleX);
                UpdateMinMax(min, max, 4, s.ScaleY);
                UpdateMinMax(min, max, 5, s.ScaleZ);
            }

            // Trimming runs before padding, so the trimmed box is the one that gets padded. A
            // single splat has no spread to trim against.
            if (robust && count > 1)
            {
                RefineRobust(splats, indexMap, start, count, min, max);
            }

            // Sanitise: an axis that saw no values (min > max) collapses to a
            // zero-range axis so the pad step below still gives a valid box.
            for (int axis = 0; axis < 6; axis++)
            {
                if (min[axis] > max[axis])
                {
                    min[axis] = 0f;
                    max[axis] = 0f;
                }
            }

            // Symmetric pad: extend the quantisation grid on both sides of each
            // axis's observed range.
            const float padFactor = SplatPacker.QuantRangePaddingFactor;
            const float posFloor = SplatPacker.QuantRangePositionPaddingFloor;
            const float scaleFloor = SplatPacker.QuantRangeScalePaddingFloor;
            for (int axis = 0; axis < 3; axis++)
            {
                // The pad grows with magnitude once it passes the floor. An axis spanning [−50,
                // 2000] gets pad max(0.1, 0.02) = 0.1 and becomes [−50.1, 2000.1]. The
                // value-scaled term only wins beyond 10000 units.
                float bound = System.MathF.Max(System.MathF.Abs(min[axis]), System.MathF.Abs(max[axis]));
                float epsilon = System.MathF.Max(posFloor, bound * padFactor);
                posMin[axis] = min[axis] - epsilon;
                posMax[axis] = max[axis] + epsilon;

                // Scale axes (offset 3) get the absolute scale-space pad.
                scaleMin[axis] = min[axis + 3] - scaleFloor;
                scaleMax[axis] = max[axis + 3] + scaleFloor;
            }
        }

        private static void UpdateMinMax(float[] min, float[] max, int idx, float val)
        {
            // A NaN fails both comparisons, so it never widens the box.
            if (val < min[idx]) min[idx] = val;
            if (val > max[idx]) max[idx] = val;
        }

        /// <summary>
        /// Tightens the given position bounds with the robust mean ± 5σ outlier
        /// rejection; scale bounds are not involved.
        /// </summary>
        public static void RefineRobustPositionBounds(
            SplatData[] splats, int start, int count,
            float[] posMin, float[] posMax)
        {
            // With zero or one splat the bounds are returned unchanged.
            if (count <= 1) return;

            const float fltMax = float.MaxValue;
            const float fltMin = float.MinValue;
            // Position slots start from the caller's box, so only values inside it count. Scale
            // slots start inverted, so no scale value ever lands inside them and those axes are
            // skipped. Only the three position slots are copied back.
            float[] min = { posMin[0], posMin[1], posMin[2], fltMax, fltMax, fltMax };
            float[] max = { posMax[0], posMax[1], posMax[2], fltMin, fltMin, fltMin };
            RefineRobust(splats, start, count, min, max);
            for (int i = 0; i < 3; i++)
            {
                posMin[i] = min[i];
                posMax[i] = max[i];
            }
        }

        private static void RefineRobust(SplatData[] splats, int start, int count,
                                          float[] min, float[] max)
        {
            RefineRobust(splats, null, start, count, min, max);
        }

        /// <summary>
        /// Iterative mean-deviation outlier rejection applied to all six axes of the
        /// min/max box: values inside the current box are used to estimate mean and
        /// standard deviation, and bounds are tightened to `mean ± 5σ` (never widened).
        /// At most three iterations; the loop exits early if no bound moved.
        /// </summary>
        private static void RefineRobust(SplatData[] splats, int[] indexMap, int start, int count,
                                          float[] min, float[] max)
        {
            int end = start + count;
            var sum = new double[6];
            var sumSq = new double[6];
            var nCounted = new int[6];
            var accMin = new float[6];
            var accMax = new float[6];

            // Sums and the kept min/max are reset every pass, because the box they are filtered
            // against has moved.
            for (int iter = 0; iter < RobustTrimMaxIterations; iter++)
            {
                // Pass over the live arrays to accumulate mean/stddev per axis
                for (int i = 0; i < 6; i++)
                {
                    sum[i] = 0.0;
                    sumSq[i] = 0.0;
                    nCounted[i] = 0;
                    accMin[i] = float.MaxValue;
                    accMax[i] = float.MinValue;
                }

                for (int i = start; i < end; i++)
                {
                    ref SplatData s = ref splats[indexMap == null ? i : indexMap[i]];
                    AccumulateRobust(sum, sumSq, nCounted, accMin, accMax, min, max, 0, s.PositionX);
                    AccumulateRobust(sum, sumSq, nCounted, accMin, accMax, min, max, 1, s.PositionY);
                    AccumulateRobust(sum, sumSq, nCounted, accMin, accMax, min, max, 2, s.PositionZ);
                    AccumulateRobust(sum, sumSq, nCounted, accMin, accMax, min, max, 3, s.ScaleX);
                    AccumulateRobust(sum, sumSq, nCounted, accMin, accMax, min, max, 4, s.ScaleY);
                    AccumulateRobust(sum, sumSq, nCounted, accMin, accMax, min, max, 5, s.ScaleZ);
                }

                bool anyMoved = false;
                for (int i = 0; i < 6; i++)
                {
                    // An axis with no value inside its box keeps its current bounds.
                    if (nCounted[i] == 0) continue;
                    double mean = sum[i] / nCounted[i];
                    // Population variance as E[x²] − mean², summed in double. Rounding can push it
                    // slightly below zero, which the next line clamps.
                    double variance = (sumSq[i] / nCounted[i]) - (mean * mean);
                    if (variance < 0) variance = 0;
                    double stddev = System.Math.Sqrt(variance);

                    // The new bound is the tighter of the extreme kept value and mean ± 5σ. Since
                    // σ is the population deviation, no single value can be more than √(n−1) σ
                    // from the mean. A lone outlier is trimmed only once at least 27 values sit in
                    // the box. For example, nine values at 0 and one at 100 give mean 10 and σ 30,
                    // so 100 is only 3σ out and is kept.
                    float newMin = (float)System.Math.Max(accMin[i], mean - RobustTrimSigma * stddev);
                    float newMax = (float)System.Math.Min(accMax[i], mean + RobustTrimSigma * stddev);

                    // Only tighten; never widen beyond the box already produced.
                    if (newMin > min[i]) { min[i] = newMin; anyMoved = true; }
                    if (newMax < max[i]) { max[i] = newMax; anyMoved = true; }
                }

                // Each pass can only narrow the box, so a pass that moves nothing would repeat
                // exactly.
                if (!anyMoved) break;
            }
        }

        private static void AccumulateRobust(double[] sum, double[] sumSq, int[] nCounted,
                                              float[] accMin, float[] accMax,
                                              float[] lo, float[] hi,
                                              int idx, float val)
        {
            if (val < lo[idx] || val > hi[idx]) return;
            sum[idx] += val;
            sumSq[idx] += (double)val * val;
            nCounted[idx]++;
            if (val < accMin[idx]) accMin[idx] = val;
            if (val > accMax[idx]) accMax[idx] = val;
        }

        private static ushort Quantize16(float v, float min, float max)
        {
            // Truncates rather than rounds, and values outside the box clamp to 0 or 65535. For
            // example, the box midpoint gives 0.5 * 65535 = 32767.5, which becomes 32767. Boxes
            // from ComputeQuantRange are at least 0.2 wide on position axes, so max − min is never
            // zero for them.
            return (ushort)(System.Math.Clamp((v - min) / (max - min), 0f, 1f) * 65535f);
        }

        private static byte Quantize8(float v, float min, float max)
        {
            // Same truncating, clamping mapping onto 0..255. Rotation components at −1, 0 and 1
            // give 0, 127 and 255.
            return (byte)(System.Math.Clamp((v - min) / (max - min), 0f, 1f) * 255f);
        }
    }
}
