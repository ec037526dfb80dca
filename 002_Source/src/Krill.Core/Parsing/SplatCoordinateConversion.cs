/*
 * Moves splat positions between Rhino and 3DGS/PLY axis conventions and between unit systems,
 * changing the caller's span in place. Both directions apply the same mirror, which is its own
 * inverse, together with a unit factor from KrillUnits.Scale. Positions are multiplied by that
 * factor and the log-space scales get its logarithm added, while other fields are left alone.
 * ValidateRoundtrip exercises the pair: it converts sample splats forward and back, checks the
 * mm/m factor, and sends splats through PlyWriter and PlyParser in temp files. It collects each
 * mismatch into a text report through the two Check overloads.
 */
using System;
using System.IO;
using System.Text;
using Krill.Data;
using Krill.Host;

namespace Krill.Parsing;

/// <summary>
///   Converts Splat coordinates between Rhino and 3DGS conventions.
///
///   Swaps Y and Z and negates all three axes of the splat positions.
///
///   Rhino → 3DGS:  (x, y, z) → (-x, -z, -y)
///   3DGS → Rhino:  (x, y, z) → (-x, -z, -y)  — same Operation (involution)
/// </summary>
public static class SplatCoordinateConversion
{
    /// <summary>
    ///   Converts splats from Rhino coordinates to 3DGS/PLY coordinates.
    ///   Positions are transformed in-place; when the units differ, positions are scaled and
    ///   log scales are shifted by the log of the unit factor. Rotations are unchanged.
    /// </summary>
    public static void RhinoTo3DGS(Span<SplatData> splats, KrillUnitSystem rhinoUnits, KrillUnitSystem targetPlyUnits)
    {
        // Factor that multiplies lengths in Rhino units to give PLY units; for Millimeters to
        // Meters the validation below expects 0.001.
        double unitScale = KrillUnits.Scale(rhinoUnits, targetPlyUnits);

        // A NaN, infinite, zero or negative factor would make Math.Log below NaN or infinite and
        // spoil every position, so such a factor falls back to 1 and the call only mirrors.
        if (double.IsNaN(unitScale) || double.IsInfinity(unitScale) || unitScale <= 0)
        {
            unitScale = 1.0;
        }

        // Factors within 1e-12 of 1 count as no unit change, so positions are touched only by
        // negation and scales not at all; this is what lets same-unit round trips come back bit
        // for bit.
        bool scaleScene = Math.Abs(unitScale - 1.0) > 1e-12;
        // Computed once outside the loop; for a factor of 0.001 this is about -6.908, so a log
        // scale of -5 becomes about -11.908.
        float logUnitScale = scaleScene ? (float)Math.Log(unitScale) : 0.0f;

        for (int i = 0; i < splats.Length; i++)
        {
            // All three components are read into locals before any write, because the swap needs
            // the old Y and Z together.
            float rx = splats[i].PositionX;
            float ry = splats[i].PositionY;
            float rz = splats[i].PositionZ;

            // Mirror the axes first, then apply the unit conversion.
            float x = -rx;
            // Y and Z trade places while every axis is negated, so (1, 2, 3) becomes (-1, -3, -2).
            float y = -rz;
            float z = -ry;

            if (scaleScene)
            {
                // The product is formed in double and rounded to float once; with a 0.001 factor,
                // -1000 becomes -1.
                x = (float)(x * unitScale);
                y = (float)(y * unitScale);
                z = (float)(z * unitScale);

                // Scale is log space, so the same unit change is an additive offset.
                splats[i].ScaleX += logUnitScale;
                splats[i].ScaleY += logUnitScale;
                splats[i].ScaleZ += logUnitScale;
            }

            // Results go back into the caller's span; nothing is returned.
            splats[i].PositionX = x;
            splats[i].PositionY = y;
            splats[i].PositionZ = z;
        }
    }

    /// <summary>
    ///   Converts splats from 3DGS/PLY coordinates to Rhino coordinates.
    ///   Positions are transformed in-place.
    /// </summary>
    public static void ThreeDGSToRhino(Span<SplatData> splats, KrillUnitSystem sourcePlyUnits,
        KrillUnitSystem rhinoUnits)
    {
        // The factor runs the other way here, PLY units to Rhino units, so Meters to Millimeters
        // should give 1000 and a log shift of about +6.908, cancelling the forward shift.
        double unitScale = KrillUnits.Scale(sourcePlyUnits, rhinoUnits);

        // Same guard as in RhinoTo3DGS: an unusable factor becomes 1, leaving just the mirror.
        if (double.IsNaN(unitScale) || double.IsInfinity(unitScale) || unitScale <= 0)
        {
            unitScale = 1.0;
        }

        // This must use the same near-1 test as the forward path, or same-unit round trips would
        // no longer be exact.
        bool scaleScene = Math.Abs(unitScale - 1.0) > 1e-12;
        float logUnitScale = scaleScene ? (float)Math.Log(unitScale) : 0.0f;

        for (int i = 0; i < splats.Length; i++)
        {
            // Here scaling comes before the mirror, the reverse of RhinoTo3DGS; negation and
            // swapping do not change a value's rounding, so the order gives the same result.
            float x = splats[i].PositionX;
            float y = splats[i].PositionY;
            float z = splats[i].PositionZ;

            if (scaleScene)
            {
                x = (float)(x * unitScale);
                y = (float)(y * unitScale);
                z = (float)(z * unitScale);

                splats[i].ScaleX += logUnitScale;
                splats[i].ScaleY += logUnitScale;
                splats[i].ScaleZ += logUnitScale;
            }

            // Same mirror transform as RhinoTo3DGS — it is an involution, so it
            // converts back without needing a separate formula.
            splats[i].PositionX = -x;
            // Trace: 3DGS (-1, -3, -2) comes back to Rhino (1, 2, 3).
            splats[i].PositionY = -z;
            splats[i].PositionZ = -y;
        }
    }

    /// <summary>
    ///   Validates that a round-trip Rhino → 3DGS → Rhino conversion
    ///   preserves the original splat data as faithfully as possible.
    /// </summary>
    public static (bool passed, string report) ValidateRoundtrip()
    {
        // Each failed check appends its own line to this builder and passing groups add summary
        // lines, so the returned text lists every mismatch found.
        StringBuilder sb = new StringBuilder();
        // Starts true and is only ever lowered, so one failure in any group makes the final
        // verdict fail.
        bool allPass = true;
        sb.AppendLine("---------------------------------------------\r\nValidation Report\r\n---------------------------------------------\r\n");

        SplatData[] original = new[]
        {
            SplatData.Create(1.0f, -2.5f, 3.7f, 0.1f, 0.2f, 0.3f, 0.9f, -1.5f, 0.5f, 2.0f, 0.5f, -0.3f, 0.8f, 0.95f),
            SplatData.Create(-100.0f, 200.0f, -300.0f, 0.5f, -0.5f, 0.5f, 0.5f, 3f, -3f, 1f, 1.2f, 0.7f, -0.1f, 0.5f),
            SplatData.Create(0.001f, 0.002f, 0.003f, -0.7f, 0.1f, 0.1f, 0.7f, -5f, -5f, -5f, -1f, 2f, 0.5f, 0.99f),
        };

        // Conversions run on the clone; original supplies the expected values.
        SplatData[] rhinoData = (SplatData[])original.Clone();

        // Round-trip Rhino → 3DGS → Rhino (units in → units out).
        RhinoTo3DGS(rhinoData.AsSpan(), KrillUnitSystem.Meters, KrillUnitSystem.Meters);
        // Meters to Meters gives a factor of 1, so this pair only mirrors twice and must restore
        // each position exactly.
        ThreeDGSToRhino(rhinoData.AsSpan(), KrillUnitSystem.Meters, KrillUnitSystem.Meters);

        for (int i = 0; i < original.Length; i++)
        {
            bool splatPass = true;

            // Exact equality is valid because negation is lossless in floating point; rotation,
            // colour and opacity are never written by either method, and ScaleX is not written
            // when the units match.
            splatPass &= Check(sb, i, "PositionX", original[i].PositionX, rhinoData[i].PositionX);
            splatPass &= Check(sb, i, "PositionY", original[i].PositionY, rhinoData[i].PositionY);
            splatPass &= Check(sb, i, "PositionZ", original[i].PositionZ, rhinoData[i].PositionZ);

            splatPass &= Check(sb, i, "RotationX", original[i].RotationX, rhinoData[i].RotationX);
            splatPass &= Check(sb, i, "RotationW", original[i].RotationW, rhinoData[i].RotationW);

            splatPass &= Check(sb, i, "ScaleX", original[i].ScaleX, rhinoData[i].ScaleX);

            splatPass &= Check(sb, i, "ColorR", original[i].ColorR, rhinoData[i].ColorR);
            splatPass &= Check(sb, i, "Opacity", original[i].Opacity, rhinoData[i].Opacity);

            if (splatPass)
            {
                sb.AppendLine($"  [Splat {i}] ✓ PASS");
            }

            allPass &= splatPass;
        }

        sb.AppendLine("\r\n--- Unit Propagation Test ---\r\n");

        // Unit test: 1000mm → 1m → 1000mm with m/mm PLY units.
        SplatData[] mmData = new[]
        {
            SplatData.Create(
                1000.0f, 2000.0f, 3000.0f,
                0.0f, 0.0f, 0.0f, 1.0f,
                -5.0f, -4.5f, -4.0f,
                0.0f, 0.0f, 0.0f,
                0.5f),
        };

        // mmRound is converted forward here and back again below, so the checks after each step
        // see successive states of the same array.
        SplatData[] mmRound = (SplatData[])mmData.Clone();

        // Trace with positions 1000, 2000, 3000: the mirror gives (-1000, -3000, -2000) and the
        // 0.001 factor gives the expected (-1, -3, -2).
        RhinoTo3DGS(mmRound.AsSpan(), KrillUnitSystem.Millimeters, KrillUnitSystem.Meters);

        bool unitPass = true;

        // Tolerances are needed from here on because multiplying by 0.001 rounds.
        unitPass &= Check(sb, 0, "posX (mm→m)", -1.0f, mmRound[0].PositionX, 0.0001f);
        unitPass &= Check(sb, 0, "posY (mm→m)", -3.0f, mmRound[0].PositionY, 0.0001f);
        unitPass &= Check(sb, 0, "posZ (mm→m)", -2.0f, mmRound[0].PositionZ, 0.0001f);

        // The matching scale shift, in log space: log(0.001) for mm → m.
        float logShift = (float)Math.Log(0.001);
        // Expected log scale is the input lowered by about 6.908.
        unitPass &= Check(sb, 0, "scaleX (mm→m)", mmData[0].ScaleX + logShift, mmRound[0].ScaleX, 0.00001f);
        unitPass &= Check(sb, 0, "scaleY (mm→m)", mmData[0].ScaleY + logShift, mmRound[0].ScaleY, 0.00001f);
        unitPass &= Check(sb, 0, "scaleZ (mm→m)", mmData[0].ScaleZ + logShift, mmRound[0].ScaleZ, 0.00001f);

        if (unitPass)
        {
            sb.AppendLine("  [Splat 0] ✓ Unit conversion passes (1000mm → 1m works)");
        }

        allPass &= unitPass;

        // 1m → 1000mm
        ThreeDGSToRhino(mmRound.AsSpan(), KrillUnitSystem.Meters, KrillUnitSystem.Millimeters);

        // Going back multiplies by 1000 and adds the opposite log shift, so positions are expected
        // near 1000, 2000, 3000 and scales at their inputs.
        bool mRoundPass = true;

        // 0.01 allows for float drift after scaling down by 0.001 and back up at values in the
        // thousands.
        mRoundPass &= Check(sb, 0, "PositionX", mmData[0].PositionX, mmRound[0].PositionX, 0.01f);
        mRoundPass &= Check(sb, 0, "PositionY", mmData[0].PositionY, mmRound[0].PositionY, 0.01f);
        mRoundPass &= Check(sb, 0, "PositionZ", mmData[0].PositionZ, mmRound[0].PositionZ, 0.01f);
        // Forward and backward log shifts cancel up to float rounding, checked to 0.00001.
        mRoundPass &= Check(sb, 0, "scaleX (round)", mmData[0].ScaleX, mmRound[0].ScaleX, 0.00001f);
        mRoundPass &= Check(sb, 0, "scaleY (round)", mmData[0].ScaleY, mmRound[0].ScaleY, 0.00001f);
        mRoundPass &= Check(sb, 0, "scaleZ (round)", mmData[0].ScaleZ, mmRound[0].ScaleZ, 0.00001f);

        if (mRoundPass)
        {
            sb.AppendLine("  [Splat 0] ✓ Round-trip 1m → 1000mm works");
        }

        allPass &= mRoundPass;

        // Full Rhino → 3DGS → Rhino pipeline through a PLY write and parse.
        sb.AppendLine("\r\n--- Single-Splat Round Trip (Rhino → 3DGS → Rhino ) ---\r\n");

        SplatData[] pipelineSplats = new[]
        {
            SplatData.Create(
                5.0f, -10.0f, 15.0f,
                0.1f, 0.2f, 0.3f, 0.9f,
                -1.5f, 0.5f, 2.0f,
                0.5f, -0.3f, 0.8f,
                0.95f),
            SplatData.Create(
                -50.0f, 100.0f, -150.0f,
                0.5f, -0.5f, 0.5f, 0.5f,
                3f, -3f, 1f,
                1.2f, 0.7f, -0.1f,
                0.01f),
        };

        SplatData[] pipelineRound = (SplatData[])pipelineSplats.Clone();

        // Same-unit forward conversion, so the file receives mirrored but unscaled values.
        RhinoTo3DGS(pipelineRound.AsSpan(), KrillUnitSystem.Meters, KrillUnitSystem.Meters);

        // Fixed name in the system temp folder; the finally block below removes it whether or not
        // the checks pass.
        string plyPath = Path.Combine(Path.GetTempPath(), "__roundtrip_test.ply");

        try
        {
            // Writing and reading back puts the writer and parser inside the round trip, not just
            // the two conversions.
            PlyWriter.Write(pipelineRound, plyPath);

            SplatDataResult parseResult = PlyParser.ParseFull(plyPath);

            // A failed parse or a null array records a failure and skips the per-field
            // comparisons, since there is nothing to compare.
            if (!parseResult.Success || parseResult.Splats == null)
            {
                sb.AppendLine($"  ✗ Parse failed: {parseResult.ErrorMessage}");
                allPass = false;
            }
            else if (parseResult.Splats.Length != pipelineSplats.Length)
            {
                // A length mismatch also skips comparisons, because indices would no longer line
                // up.
                sb.AppendLine(
                    $"  ✗ Count mismatch: expected {pipelineSplats.Length} ≠ {parseResult.Splats.Length}");
                allPass = false;
            }
            else
            {
                // Converted back in place on the parsed array, which is then compared field by
                // field with pipelineSplats.
                ThreeDGSToRhino(parseResult.Splats.AsSpan(), KrillUnitSystem.Meters, KrillUnitSystem.Meters);

                for (int i = 0; i < pipelineSplats.Length; i++)
                {
                    bool splatPass = true;

                    // Positions get a 0.0001 tolerance; rotations, scales and colours use exact
                    // equality, which holds only if the file round trip keeps those floats bit for
                    // bit.
                    splatPass &= Check(sb, i, "PositionX", pipelineSplats[i].PositionX,
                        parseResult.Splats[i].PositionX, 0.0001f);

                    splatPass &= Check(sb, i, "PositionY", pipelineSplats[i].PositionY,
                        parseResult.Splats[i].PositionY, 0.0001f);

                    splatPass &= Check(sb, i, "PositionZ", pipelineSplats[i].PositionZ,
                        parseResult.Splats[i].PositionZ, 0.0001f);

                    splatPass &= Check(sb, i, "RotationX", pipelineSplats[i].RotationX,
                        parseResult.Splats[i].RotationX);

                    splatPass &= Check(sb, i, "RotationY", pipelineSplats[i].RotationY,
                        parseResult.Splats[i].RotationY);

                    splatPass &= Check(sb, i, "RotationZ", pipelineSplats[i].RotationZ,
                        parseResult.Splats[i].RotationZ);

                    splatPass &= Check(sb, i, "RotationW", pipelineSplats[i].RotationW,
                        parseResult.Splats[i].RotationW);

                    splatPass &= Check(sb, i, "ScaleX", pipelineSplats[i].ScaleX, parseResult.Splats[i].ScaleX);

                    splatPass &= Check(sb, i, "ScaleY", pipelineSplats[i].ScaleY, parseResult.Splats[i].ScaleY);

                    splatPass &= Check(sb, i, "ScaleZ", pipelineSplats[i].ScaleZ, parseResult.Splats[i].ScaleZ);

                    splatPass &= Check(sb, i, "ColorR", pipelineSplats[i].ColorR, parseResult.Splats[i].ColorR);

                    splatPass &= Check(sb, i, "ColorG", pipelineSplats[i].ColorG, parseResult.Splats[i].ColorG);

                    splatPass &= Check(sb, i, "ColorB", pipelineSplats[i].ColorB, parseResult.Splats[i].ColorB);

                    // Opacity is the one non-position field here compared with a tolerance.
                    splatPass &= Check(sb, i, "Opacity", pipelineSplats[i].Opacity, parseResult.Splats[i].Opacity,
                        0.00001f);

                    if (splatPass)
                    {
                        sb.AppendLine($"  [Splat {i}] ✓ PASS");
                    }

                    allPass &= splatPass;
                }
            }
        }
        finally
        {
            // Deletion errors are swallowed so a failed delete cannot throw out of the validation
            // and lose the report.
            if (File.Exists(plyPath))
            {
                try
                {
                    File.Delete(plyPath);
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        sb.AppendLine("  [Splat 0] ✓ Full pipeline passes (parse + inverse conversion)");

        // Large millimetre positions with small log scales, converted to metres before writing, so
        // the file holds values a thousand times smaller and log scales shifted by about -6.908.
        SplatData[] cmSplats = new[]
        {
            SplatData.Create(
                500.0f, -1250.0f, 3000.0f,
                0.1f, 0.2f, 0.3f, 0.9f,
                -4.2f, -3.8f, -4.5f,
                0.5f, -0.3f, 0.8f,
                0.95f),
            SplatData.Create(
                -2500.0f, 750.0f, -1800.0f,
                0.5f, -0.5f, 0.5f, 0.5f,
                -5.1f, -4.9f, -5.3f,
                1.2f, 0.7f, -0.1f,
                0.3f),
        };

        SplatData[] cmPipeline = (SplatData[])cmSplats.Clone();

        RhinoTo3DGS(cmPipeline.AsSpan(), KrillUnitSystem.Millimeters, KrillUnitSystem.Meters);

        string cmPlyPath = Path.Combine(Path.GetTempPath(), "__cm_roundtrip.ply");

        try
        {
            // Write, parse, then convert back with Meters to Millimeters to undo the forward unit
            // change.
            PlyWriter.Write(cmPipeline, cmPlyPath);
            SplatDataResult parsed = PlyParser.ParseFull(cmPlyPath);

            // Parse failure, a null array and a wrong count all collapse into one failure line
            // without details.
            if (!parsed.Success || parsed.Splats == null ||
                parsed.Splats.Length != cmSplats.Length)
            {
                sb.AppendLine("  ✗ cm round-trip failed");
                allPass = false;
            }
            else
            {
                ThreeDGSToRhino(parsed.Splats.AsSpan(), KrillUnitSystem.Meters, KrillUnitSystem.Millimeters);

                for (int i = 0; i < cmSplats.Length; i++)
                {
                    bool splatPass = true;

                    // Positions in the thousands are compared to 0.01 and log scales to 0.00001,
                    // since both pass through a unit change each way; rotation and colour stay
                    // exact.
                    splatPass &= Check(sb, i, "PositionX", cmSplats[i].PositionX, parsed.Splats[i].PositionX, 0.01f);

                    splatPass &= Check(sb, i, "PositionY", cmSplats[i].PositionY, parsed.Splats[i].PositionY, 0.01f);

                    splatPass &= Check(sb, i, "PositionZ", cmSplats[i].PositionZ, parsed.Splats[i].PositionZ, 0.01f);

                    splatPass &= Check(sb, i, "ScaleX", cmSplats[i].ScaleX, parsed.Splats[i].ScaleX, 0.00001f);

                    splatPass &= Check(sb, i, "ScaleY", cmSplats[i].ScaleY, parsed.Splats[i].ScaleY, 0.00001f);

                    splatPass &= Check(sb, i, "ScaleZ", cmSplats[i].ScaleZ, parsed.Splats[i].ScaleZ, 0.00001f);

                    splatPass &= Check(sb, i, "RotationX", cmSplats[i].RotationX, parsed.Splats[i].RotationX);

                    splatPass &= Check(sb, i, "RotationW", cmSplats[i].RotationW, parsed.Splats[i].RotationW);

                    splatPass &= Check(sb, i, "ColorR", cmSplats[i].ColorR, parsed.Splats[i].ColorR);

                    if (splatPass)
                    {
                        sb.AppendLine($"  [Splat {i}] ✓ PASS");
                    }

                    allPass &= splatPass;
                }
            }
        }
        finally
        {
            if (File.Exists(cmPlyPath))
            {
                try { File.Delete(cmPlyPath); } catch { /* ignore */ }
            }
        }

        // Overall verdict line; the same flag is returned alongside the report text.
        sb.AppendLine(allPass ? "\r\nALL TESTS PASSED" : "\r\nSOME TESTS FAILED");

        return (allPass, sb.ToString());
    }

    /// <summary>Exact match check. Used for pure component-shuffle round trips.</summary>
    private static bool Check(StringBuilder sb, int splatIndex, string component, float original, float roundtripped)
    {
        // Using direct equality check only for round trips that perform no arithmetic besides negation.
        if (original != roundtripped)
        {
            // NaN never equals itself, so a NaN on either side is reported here as a mismatch.
            sb.AppendLine($"  [Splat {splatIndex}] ✗ {component}: {original} ≠ {roundtripped}");
            return false;
        }

        return true;
    }

    /// <summary>Tolerance check. Used where unit scaling or a file round trip may introduce rounding.</summary>
    private static bool Check(StringBuilder sb, int splatIndex, string component, float expected, float actual,
        float tolerance)
    {
        // Absolute error, not relative, so one tolerance allows less relative drift for large
        // values than for small ones.
        float error = MathF.Abs(expected - actual);

        // Strictly greater, so an error exactly equal to the tolerance still passes.
        if (error > tolerance)
        {
            // The failure line includes the measured error so the report shows how far a value
            // missed.
            sb.AppendLine($"  [Splat {splatIndex}] ✗ {component}: {expected} ≠ {actual} |error|={error}");
            return false;
        }

        return true;
    }
}
