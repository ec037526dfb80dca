using System.Runtime.CompilerServices;
using Krill.Data;

namespace Krill.Parsing;

/// <summary>Counts describing what <see cref="SplatScaleRepair.Repair"/> changed in one scene.</summary>
public readonly struct SplatScaleRepairStats
{
    /// <summary>Scale axes raised because they were below the visibility floor or not a number.</summary>
    public long ClampedAxisCount { get; init; }

    /// <summary>Splats that had at least one axis raised.</summary>
    public long ClampedSplatCount { get; init; }

    /// <summary>Scale axes lowered because they were above the magnitude ceiling.</summary>
    public long LoweredAxisCount { get; init; }

    /// <summary>Splats that had at least one axis lowered.</summary>
    public long LoweredSplatCount { get; init; }

    /// <summary>Splats removed because every scale axis was below the visibility floor or not a number.</summary>
    public int DroppedSplatCount { get; init; }

    /// <summary>Median of the per-splat maximum finite axis log-scale.</summary>
    public float MedianMaxAxisLogScale { get; init; }

    /// <summary>Visibility floor used for raising, in log world units.</summary>
    public float FloorLogScale { get; init; }

    /// <summary>Magnitude ceiling used for lowering, in log world units.</summary>
    public float CeilingLogScale { get; init; }

    /// <summary>Largest per-axis max-minus-min log-scale across the whole scene, before repair.</summary>
    public float SpanBefore { get; init; }

    /// <summary>Largest per-axis max-minus-min log-scale across the kept splats, after repair.</summary>
    public float SpanAfter { get; init; }

    /// <summary>True when a scene had to be touched at all.</summary>
    public bool Repaired => ClampedAxisCount > 0 || LoweredAxisCount > 0 || DroppedSplatCount > 0;
}

/// <summary>
///   Guards 3DGS scenes against per-axis scale outliers.
///
///   Scale values are stored in log world units. The pass finds the median of each splat's largest finite axis and
///   derives a visibility floor and a magnitude ceiling from it:
///   <list type="bullet">
///     <item>axes that are not a number or below the floor are raised to the floor;</item>
///     <item>axes above the ceiling are lowered to the ceiling;</item>
///     <item>splats whose three axes all sit below the floor (or are not a number) are removed, and the matching
///           spherical-harmonic rest data is compacted with them.</item>
///   </list>
///   Positions, rotations, colours and opacity are left untouched.
/// </summary>
public static class SplatScaleRepair
{
    /// <summary>Version of this repair pass.</summary>
    public const int Version = 1;

    /// <summary>The visibility floor never sits above this value, in log world units.</summary>
    public const float AbsoluteInvisibleLogScale = -18.420681f;

    /// <summary>
    ///   How far below the scene's median scale the visibility floor sits, in whole log e units.
    /// </summary>
    public const float RelativeFloorOffset = 25f;

    /// <summary>
    ///   How far above the scene's median scale a splat may sit before it is considered too big, in whole log e units.
    /// </summary>
    public const float RelativeCeilingOffset = 25f;

    // Log-scale histogram used to find the scene median without allocating or storing every value. It covers
    // [-160, 160) with a resolution of 1/BinsPerUnit; values outside land in the edge bins.
    private const float HistogramMinimum = -160f;
    /// <summary>
    /// Bins are 0.25 log units wide, so the median is accurate to within ±0.125.
    /// </summary>
    private const float BinsPerUnit = 4f;
    /// <summary>
    /// Must equal 320 × BinsPerUnit so the bins exactly span [-160, 160).
    /// </summary>
    private const int BinCount = 1280;

    // Bytes of spherical-harmonic rest data stored per splat.
    private const int ShRestBytesPerSplat = 45;

    /// <summary>Applies the repair. Mutates the splat array (possibly resized) and, when provided, the SH array.</summary>
    public static SplatScaleRepairStats Repair(ref SplatData[] splats, ref byte[] shRest)
    {
        // Null or empty input returns all-zero stats with Repaired false and leaves both arrays
        // untouched.
        if (splats == null || splats.Length == 0)
        {
            return default;
        }

        // Pass 1: find the scene's median scale. The whole repair is relative to that.
        int[] scaleHistogram = new int[BinCount];
        // Counts only splats with at least one finite axis, which are the ones that feed the
        // median.
        long maxAxisScaleCount = 0;
        float minimumScaleLogX = float.PositiveInfinity;
        float maximumScaleLogX = float.NegativeInfinity;
        float minimumScaleLogY = float.PositiveInfinity;
        float maximumScaleLogY = float.NegativeInfinity;
        float minimumScaleLogZ = float.PositiveInfinity;
        float maximumScaleLogZ = float.NegativeInfinity;

        for (int scanIndex = 0; scanIndex < splats.Length; scanIndex++)
        {
            ref SplatData splat = ref splats[scanIndex];
            float scaleLogU = splat.ScaleX;
            float scaleLogV = splat.ScaleY;
            float scaleLogW = splat.ScaleZ;

            // NaN comparisons are false, so NaN axes never move these bounds. Infinities do, which
            // makes the span before repair infinite.
            if (scaleLogU < minimumScaleLogX)
            {
                minimumScaleLogX = scaleLogU;
            }

            if (scaleLogU > maximumScaleLogX)
            {
                maximumScaleLogX = scaleLogU;
            }

            if (scaleLogV < minimumScaleLogY)
            {
                minimumScaleLogY = scaleLogV;
            }

            if (scaleLogV > maximumScaleLogY)
            {
                maximumScaleLogY = scaleLogV;
            }

            if (scaleLogW < minimumScaleLogZ)
            {
                minimumScaleLogZ = scaleLogW;
            }

            if (scaleLogW > maximumScaleLogZ)
            {
                maximumScaleLogZ = scaleLogW;
            }

            // A splat with no finite axis keeps this at negative infinity and is left out of the
            // median.
            float maximumAxisScaleLogForSplat = float.NegativeInfinity;

            if (float.IsFinite(scaleLogU) && scaleLogU > maximumAxisScaleLogForSplat)
            {
                maximumAxisScaleLogForSplat = scaleLogU;
            }

            if (float.IsFinite(scaleLogV) && scaleLogV > maximumAxisScaleLogForSplat)
            {
                maximumAxisScaleLogForSplat = scaleLogV;
            }

            if (float.IsFinite(scaleLogW) && scaleLogW > maximumAxisScaleLogForSplat)
            {
                maximumAxisScaleLogForSplat = scaleLogW;
            }

            if (float.IsFinite(maximumAxisScaleLogForSplat))
            {
                scaleHistogram[RepairHistogramBin(maximumAxisScaleLogForSplat)]++;
                maxAxisScaleCount++;
            }
        }

        float spanBeforeScaleLog = RepairComputeSpan(
            minimumScaleLogX,
            maximumScaleLogX,
            minimumScaleLogY,
            maximumScaleLogY,
            minimumScaleLogZ,
            maximumScaleLogZ
        );

        // With no finite axis anywhere, the median is 0, giving a floor of -25 and a ceiling of
        // 25.
        float medianMaxAxisLogScale = maxAxisScaleCount > 0
            ? RepairHistogramMedian(scaleHistogram, maxAxisScaleCount)
            : 0f;
        // The floor never sits above the absolute cap. Median -3 gives floor min(-28, -18.42) =
        // -28. Median 10 gives -18.42 rather than -15, with a ceiling of 35.
        float floorLogScale = System.Math.Min(medianMaxAxisLogScale - RelativeFloorOffset,
            AbsoluteInvisibleLogScale);
        float ceilingLogScale = medianMaxAxisLogScale + RelativeCeilingOffset;

        // SH rows are compacted only when the buffer holds exactly 45 bytes per splat, for example
        // 4500 bytes for 100 splats. The long multiply keeps large counts from overflowing.
        bool shAligned = shRest != null && shRest.Length == splats.Length * (long)ShRestBytesPerSplat;

        // Pass 2: repair in place with a write cursor, dropping invisible splats as we go.
        long clampedAxisCount = 0;
        long loweredAxisCount = 0;
        long clampedSplatCount = 0;
        long loweredSplatCount = 0;
        int droppedSplatCount = 0;
        int writeIndex = 0;

        // Bounds are reset so the span after repair covers only the kept, repaired splats.
        minimumScaleLogX = minimumScaleLogY = minimumScaleLogZ = float.PositiveInfinity;
        maximumScaleLogX = maximumScaleLogY = maximumScaleLogZ = float.NegativeInfinity;

        for (int readIndex = 0; readIndex < splats.Length; readIndex++)
        {
            ref SplatData splat = ref splats[readIndex];
            float scaleLogU = splat.ScaleX;
            float scaleLogV = splat.ScaleY;
            float scaleLogW = splat.ScaleZ;

            // A splat is dropped only if all three axes are NaN or below the floor. One usable
            // axis keeps it, and the others are raised. +∞ is not below the floor, so it is kept
            // and lowered.
            if (RepairIsAxisBelowFloor(scaleLogU, floorLogScale) &&
                RepairIsAxisBelowFloor(scaleLogV, floorLogScale) &&
                RepairIsAxisBelowFloor(scaleLogW, floorLogScale))
            {
                // Skipping writeIndex++ lets the next kept splat reuse this slot.
                droppedSplatCount++;
                continue;
            }

            int clampedAxesForSplat = 0;
            int loweredAxesForSplat = 0;
            // Each call adds at most one to exactly one of the two per-splat counters.
            scaleLogU = RepairClampAxisScaleLog(
                scaleLogU,
                floorLogScale,
                ceilingLogScale,
                ref clampedAxesForSplat,
                ref loweredAxesForSplat);
            scaleLogV = RepairClampAxisScaleLog(
                scaleLogV,
                floorLogScale,
                ceilingLogScale,
                ref clampedAxesForSplat,
                ref loweredAxesForSplat);
            scaleLogW = RepairClampAxisScaleLog(
                scaleLogW,
                floorLogScale,
                ceilingLogScale,
                ref clampedAxesForSplat,
                ref loweredAxesForSplat);

            if (clampedAxesForSplat > 0)
            {
                clampedAxisCount += clampedAxesForSplat;
                clampedSplatCount++;
            }

            if (loweredAxesForSplat > 0)
            {
                loweredAxisCount += loweredAxesForSplat;
                loweredSplatCount++;
            }

            // Written back through the ref before the move, so the copied splat carries the
            // repaired scales.
            splat.ScaleX = scaleLogU;
            splat.ScaleY = scaleLogV;
            splat.ScaleZ = scaleLogW;

            if (scaleLogU < minimumScaleLogX)
            {
                minimumScaleLogX = scaleLogU;
            }

            if (scaleLogU > maximumScaleLogX)
            {
                maximumScaleLogX = scaleLogU;
            }

            if (scaleLogV < minimumScaleLogY)
            {
                minimumScaleLogY = scaleLogV;
            }

            if (scaleLogV > maximumScaleLogY)
            {
                maximumScaleLogY = scaleLogV;
            }

            if (scaleLogW < minimumScaleLogZ)
            {
                minimumScaleLogZ = scaleLogW;
            }

            if (scaleLogW > maximumScaleLogZ)
            {
                maximumScaleLogZ = scaleLogW;
            }

            // writeIndex never exceeds readIndex, so moving forward never overwrites a splat that
            // is still unread. Until the first drop, nothing moves.
            if (writeIndex != readIndex)
            {
                splats[writeIndex] = splat;

                if (shAligned)
                {
                    // Source and destination are whole 45-byte rows at different indices, so they
                    // never overlap.
                    System.Buffer.BlockCopy(shRest, readIndex * ShRestBytesPerSplat, shRest,
                        writeIndex * ShRestBytesPerSplat, ShRestBytesPerSplat
                    );
                }
            }

            writeIndex++;
        }

        // Arrays are replaced only when something was dropped. Otherwise the caller keeps the same
        // instances, including an SH buffer of mismatched size.
        if (droppedSplatCount > 0)
        {
            System.Array.Resize(ref splats, writeIndex);

            if (shRest != null)
            {
                if (shAligned)
                {
                    System.Array.Resize(ref shRest, writeIndex * ShRestBytesPerSplat);
                }
                else
                {
                    // A buffer whose size does not match the splat count cannot be realigned with
                    // the survivors, so it is discarded.
                    shRest = null;
                }
            }
        }

        // SpanAfter is 0 when every splat was dropped, since the bounds would still be infinite.
        return new SplatScaleRepairStats
        {
            ClampedAxisCount = clampedAxisCount,
            ClampedSplatCount = clampedSplatCount,
            LoweredAxisCount = loweredAxisCount,
            LoweredSplatCount = loweredSplatCount,
            DroppedSplatCount = droppedSplatCount,
            MedianMaxAxisLogScale = medianMaxAxisLogScale,
            FloorLogScale = floorLogScale,
            CeilingLogScale = ceilingLogScale,
            SpanBefore = spanBeforeScaleLog,
            SpanAfter = writeIndex > 0 ? RepairComputeSpan(
                minimumScaleLogX,
                maximumScaleLogX,
                minimumScaleLogY,
                maximumScaleLogY,
                minimumScaleLogZ,
                maximumScaleLogZ) : 0f,
        };
    }

    /// <summary>Human-readable one-liner for logging.</summary>
    public static string Describe(in SplatScaleRepairStats stats)
    {
        // The raised-axes clause is always present, even with zero counts. F0 rounds the floor, so
        // -18.420681 prints as -18.
        string report =
            $"{stats.ClampedAxisCount} sub-pixel scale axes across {stats.ClampedSplatCount} splats raised (min ≥ {stats.FloorLogScale:F0})";

        if (stats.LoweredAxisCount > 0)
        {
            report +=
                $" · {stats.LoweredAxisCount} over-range axes lowered across {stats.LoweredSplatCount} splats (max ≤ {stats.CeilingLogScale:F0})";
        }

        if (stats.DroppedSplatCount > 0)
        {
            report += $" · {stats.DroppedSplatCount} invalid splats dropped";
        }

        return $"{report} · scale span {stats.SpanBefore:F0} → {stats.SpanAfter:F0} ln units";
    }

    // NaN counts as below the floor.
    private static bool RepairIsAxisBelowFloor(float value, float floor) =>
        float.IsNaN(value) || value < floor;

    private static float RepairClampAxisScaleLog(float value, float floor, float ceiling, ref int clamped,
        ref int lowered)
    {
        // NaN and -∞ go to the floor. +∞ fails this test and goes to the ceiling below.
        if (float.IsNaN(value) || value < floor)
        {
            clamped++;
            return floor;
        }

        if (value > ceiling)
        {
            lowered++;
            return ceiling;
        }

        return value;
    }

    private static int RepairHistogramBin(float value)
    {
        // Example: -3 maps to floor(157 × 4) = 628, and -3.1 maps to 627. Values outside the range
        // clamp to the edge bins.
        int bin = (int)System.Math.Floor((value - HistogramMinimum) * BinsPerUnit);

        if (bin < 0)
        {
            return 0;
        }

        if (bin >= BinCount)
        {
            return BinCount - 1;
        }

        return bin;
    }

    // Lower median, returned as the centre of the bin that holds it.
    private static float RepairHistogramMedian(int[] histogram, long count)
    {
        // Lower median by rank: a count of 4 targets rank 2, and a count of 5 targets rank 3.
        long targetRank = (count + 1) / 2;
        long cumulative = 0;

        for (int bin = 0; bin < histogram.Length; bin++)
        {
            cumulative += histogram[bin];

            if (cumulative >= targetRank)
            {
                // Bin centre, for example bin 628 gives -160 + 628.5 / 4 = -2.875.
                return HistogramMinimum + (bin + 0.5f) / BinsPerUnit;
            }
        }

        // Reached only if the histogram holds fewer entries than count.
        return HistogramMinimum;
    }

    private static float RepairComputeSpan(float minimumScaleLogX, float maximumScaleLogX,
        float minimumScaleLogY, float maximumScaleLogY, float minimumScaleLogZ,
        float maximumScaleLogZ)
    {
        // Infinite bounds make these differences infinite or NaN, which the final check reports as
        // +∞.
        float spanAxisScaleLog = maximumScaleLogX - minimumScaleLogX;
        float spanScaleLogY = maximumScaleLogY - minimumScaleLogY;
        float spanScaleLogZ = maximumScaleLogZ - minimumScaleLogZ;

        if (spanScaleLogY > spanAxisScaleLog)
        {
            spanAxisScaleLog = spanScaleLogY;
        }

        if (spanScaleLogZ > spanAxisScaleLog)
        {
            spanAxisScaleLog = spanScaleLogZ;
        }

        if (!float.IsFinite(spanAxisScaleLog))
        {
            return float.PositiveInfinity;
        }

        return spanAxisScaleLog;
    }
}
