using System.Text;
using App.Resources;
using Krill.Data;

namespace Krill.Parsing;

/// <summary>
/// Writes a <see cref="SplatData"/> array back out as a 3DGS-format PLY
/// with the INRIA vertex layout.
///
/// The 45 f_rest values come from the optional parallel SH rest stream
/// (45 bytes per splat). Without that stream the splats are written as
/// SH degree 0.
///
/// <see cref="ValidateRoundtrip"/> writes synthetic splats, reads them back
/// via <see cref="PlyParser.ParseFull"/> and reports any value drift.
/// </summary>
public static partial class PlyWriter
{
    // Number of vertex properties: x y z, nx ny nz, f_dc_0..2,
    // f_rest_0..44, opacity, scale_0..2, rot_0..3.
    private const int VertexPropertyCount = 62;
    // INRIA 3DGS PLY layout, fixed at 248 bytes per vertex:
    //   * position        12 bytes  (x, y, z Float32)
    //   * normals         12 bytes  (nx, ny, nz Float32; always zero for 3DGS)
    //   * color DC        12 bytes  (f_dc_0, f_dc_1, f_dc_2 Float32)
    //   * f_rest           180 bytes (45 Float32; coefficient k of channel c at
    //                                15 * c + k)
    //   * opacity         4 bytes   (Float32)
    //   * scale           12 bytes  (Float32)
    //   * rot             16 bytes  (Float32 quat)
    // No face element is written.
    private const int PerVertexBytes = 248;
    // Estimated header size.
    private const int HeaderRecommendedSize = 1024;

    // -----------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------

    /// <summary>
    /// Emit a 3DGS-format .ply at <paramref name="filePath"/> without SH
    /// rest data (SH degree 0).
    ///
    /// The file is written to a sibling temp path first and then moved
    /// into place.
    /// </summary>
    public static void Write(
        ReadOnlySpan<SplatData> splats,
        string filePath)
    {
        Write(splats, null, filePath);
    }

    /// <summary>
    /// Emit a 3DGS-format .ply with the parallel SH-rest stream attached.
    /// <paramref name="shRest"/> must be N×45 bytes laid out per vertex as
    /// one 15-byte block per channel (offset 15 * channel + k).
    /// Pass null to emit SH-0.
    /// </summary>
    public static void Write(
        ReadOnlySpan<SplatData> splats,
        byte[]? shRest,
        string filePath)
    {
        // Both checks run before any file is touched, so bad arguments leave no temp file behind.
        // The length check multiplies in long; for example, 3 splats need exactly 135 bytes.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException(StringTable.CachedString119(), StringTable.CachedString120());
        // The SH-rest stream must hold exactly 45 bytes per vertex.
        if (shRest != null && shRest.Length != splats.Length * (long)KrillShStream.CoeffsPerSplat)
            throw new ArgumentException(
                StringTable.CachedString121() + shRest.Length + StringTable.CachedString122() +
                splats.Length + StringTable.CachedString123() + KrillShStream.CoeffsPerSplat + StringTable.CachedString45(),
                StringTable.CachedString124());

        // Write to a sibling temp file and move it into place afterwards,
        // so that a failure mid-write leaves no partial file at the
        // destination.
        string tempPath = filePath + StringTable.CachedString125();
        // The temp file sits next to the destination, so the final File.Move stays on the same
        // volume.
        try
        {
            // A 64 KiB FileStream buffer batches the many small writes.
            using (var stream = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024))
            {
                // Header first, then the per-vertex payload.
                WriteHeader(stream, splats.Length);
                // The header's vertex count comes from splats.Length, the same span the payload
                // iterates, so the two always agree.
                WritePayload(stream, splats, shRest);
                stream.Flush();
            }
            // The stream is disposed by this point. File.Move does not overwrite, so an existing
            // destination is deleted first.
            if (File.Exists(filePath))
                File.Delete(filePath);
            File.Move(tempPath, filePath);
        }
        finally
        {
            // Best-effort cleanup of the temp file if the move did not
            // happen. A failed delete is ignored so that it does not hide
            // the original exception.
            if (File.Exists(tempPath))
            {
                // After a successful move tempPath no longer exists, so this runs only when an
                // earlier step threw. That exception then continues to the caller.
                try { File.Delete(tempPath); }
                catch { }
            }
        }
    }

    /// <summary>Array overload — dispatches to span.</summary>
    public static void Write(SplatData[] splats, string filePath) =>
        Write(new ReadOnlySpan<SplatData>(splats), filePath);

    /// <summary>Array overload — dispatches to span.</summary>
    public static void Write(SplatData[] splats, byte[] shRest, string filePath) =>
        Write(new ReadOnlySpan<SplatData>(splats), shRest, filePath);

    // -----------------------------------------------------------------
    // Header encoder
    // -----------------------------------------------------------------

    /// <summary>
    /// Writes the INRIA 3DGS PLY header to <paramref name="stream"/>.
    /// </summary>
    /// <param name="splatCount">Number of splats; emitted as the <c>element vertex</c> count.</param>
    private static void WriteHeader(System.IO.Stream stream, int splatCount)
    {
        // Append order fixes the property order, and that order defines each value's byte offset
        // in the body. WritePayload must emit values in the same sequence.
        var sb = new System.Text.StringBuilder(2048);
        sb.Append(StringTable.CachedString126());
        sb.Append(StringTable.CachedString127());
        sb.Append(StringTable.CachedString128());
        sb.Append(splatCount);
        sb.Append('\n');
        sb.Append(StringTable.CachedString129());
        sb.Append(StringTable.CachedString130());
        sb.Append(StringTable.CachedString131());
        sb.Append(StringTable.CachedString132());
        sb.Append(StringTable.CachedString133());
        sb.Append(StringTable.CachedString134());
        sb.Append(StringTable.CachedString135());
        sb.Append(StringTable.CachedString136());
        sb.Append(StringTable.CachedString137());
        // SH rest (45 entries)
        for (int i = 0; i < KrillShStream.CoeffsPerSplat; i++) sb.Append(StringTable.CachedString138()).Append(i).Append('\n');
        sb.Append(StringTable.CachedString139());
        sb.Append(StringTable.CachedString140());
        sb.Append(StringTable.CachedString141());
        sb.Append(StringTable.CachedString142());
        sb.Append(StringTable.CachedString143());
        sb.Append(StringTable.CachedString144());
        sb.Append(StringTable.CachedString145());
        sb.Append(StringTable.CachedString146());
        sb.Append(StringTable.CachedString147());

        // The header uses '\n' line endings regardless of platform.
        var headerBytes = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        // The header bytes go directly before the payload, with nothing in between.
        stream.Write(headerBytes);
    }

    // -----------------------------------------------------------------
    // Roundtrip self-test
    // -----------------------------------------------------------------

    /// <summary>
    /// Write a known synthetic <c>SplatData</c> array to a temp file, parse
    /// it back via <see cref="PlyParser.ParseFull"/>, and fail on any value
    /// drift (opacity within a small tolerance). Returns whether every
    /// value survived, plus a human-readable report.
    /// </summary>
    public static (bool Passed, string Report) ValidateRoundtrip(string? tempDirectory = null)
    {
        tempDirectory ??= Path.GetTempPath();
        var report = new System.Text.StringBuilder();
        bool allOk = true;

        // Four synthetic splats: mixed values, all-zero with identity
        // rotation, large values, and near-zero values.
        var testSplats = new []
        {
            SplatData.Create(
                x: 1.0f,   y: -2.5f,   z:  3.7f,
                rotX: 0.1f, rotY: 0.2f, rotZ: 0.3f, rotW: 0.9f,
                scaleX: -1.5f, scaleY: 0.5f, scaleZ: 2.0f,
                colorR: 0.5f, colorG: -0.3f, colorB: 0.8f, opacity: 0.95f),
            SplatData.Create(
                x: 0,    y: 0,     z: 0,
                rotX: 0,   rotY: 0,  rotZ: 0,   rotW: 1f,
                scaleX: 0, scaleY: 0, scaleZ: 0,
                colorR: 0, colorG: 0, colorB: 0, opacity: 0.5f),
            SplatData.Create(
                x: -100, y: 200,   z: -300,
                rotX: 0.5f, rotY: -0.5f, rotZ: 0.5f, rotW: 0.5f,
                scaleX: 3.0f, scaleY: -3.0f, scaleZ: 1.0f,
                colorR: 1.2f, colorG: 0.7f, colorB: -0.1f, opacity: 0.01f),
            SplatData.Create(
                x: 0.001f, y: 0.002f, z: 0.003f,
                rotX: -0.7f, rotY: 0.1f, rotZ: 0.1f, rotW: 0.7f,
                scaleX: -5.0f, scaleY: -5.0f, scaleZ: -5.0f,
                colorR: -1.0f, colorG: 2.0f, colorB: 0.5f, opacity: 0.99f)
        };

        // The file name is fixed, so the test file always lands at the same path inside
        // tempDirectory. It is removed in the finally block.
        var path = Path.Combine(tempDirectory, StringTable.CachedString148());
        try
        {
            // Negative scales and colors outside [0, 1] are included because the parser reads
            // these as stored, so any transform on write or read shows up as drift. Exceptions
            // from Write propagate after cleanup.
            Write(testSplats, path);
            report.AppendLine(StringTable.CachedString149() + testSplats.Length + StringTable.CachedString150() + path);
            // ParseFull also runs SplatScaleRepair, so the scales compared below are post-repair
            // values, including those of the all-zero-scale splat.
            var parsed = PlyParser.ParseFull(path);
            if (!parsed.Success || parsed.Splats == null)
            {
                report.AppendLine(StringTable.CachedString151() + parsed.ErrorMessage);
                return (false, report.ToString());
            }
            if (parsed.Splats.Length != testSplats.Length)
            {
                report.AppendLine(StringTable.CachedString152() + testSplats.Length + StringTable.CachedString153() + parsed.Splats.Length);
                return (false, report.ToString());
            }

            report.AppendLine(StringTable.CachedString154() + parsed.Splats.Length + StringTable.CachedString155());
            for (int k = 0; k < testSplats.Length; k++)
            {
                ref readonly var expected = ref testSplats[k];
                ref readonly var actual = ref parsed.Splats[k];
                bool ok = true;
                // ok uses &=, so every field is compared and every mismatch of a splat is
                // reported, not just the first.
                ok &= Compare(report, k, StringTable.CachedString156(), expected.PositionX, actual.PositionX);
                ok &= Compare(report, k, StringTable.CachedString157(), expected.PositionY, actual.PositionY);
                ok &= Compare(report, k, StringTable.CachedString158(), expected.PositionZ, actual.PositionZ);
                ok &= Compare(report, k, StringTable.CachedString159(), expected.RotationX, actual.RotationX);
                ok &= Compare(report, k, StringTable.CachedString160(), expected.RotationY, actual.RotationY);
                ok &= Compare(report, k, StringTable.CachedString161(), expected.RotationZ, actual.RotationZ);
                ok &= Compare(report, k, StringTable.CachedString162(), expected.RotationW, actual.RotationW);
                ok &= Compare(report, k, StringTable.CachedString163(), expected.ScaleX, actual.ScaleX);
                ok &= Compare(report, k, StringTable.CachedString164(), expected.ScaleY, actual.ScaleY);
                ok &= Compare(report, k, StringTable.CachedString165(), expected.ScaleZ, actual.ScaleZ);
                ok &= Compare(report, k, StringTable.CachedString166(), expected.ColorR, actual.ColorR);
                ok &= Compare(report, k, StringTable.CachedString167(), expected.ColorG, actual.ColorG);
                ok &= Compare(report, k, StringTable.CachedString168(), expected.ColorB, actual.ColorB);
                // Opacity goes through the parser's sigmoid, so it gets a 1e-5 tolerance. All
                // other fields must compare exactly equal.
                ok &= Compare(report, k, StringTable.CachedString169(), expected.Opacity, actual.Opacity, tolerance: 1e-5f);
                if (ok)
                    report.AppendLine(StringTable.CachedString170() + k + StringTable.CachedString171());
                allOk &= ok;
            }
            report.AppendLine(allOk ? StringTable.CachedString173() : StringTable.CachedString172());
        }
        finally
        {
            // A failed delete is swallowed so that cleanup cannot replace the result or an
            // exception from Write.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
        return (allOk, report.ToString());
    }

    private static bool Compare(
        System.Text.StringBuilder report,
        int idx,
        string name,
        float expected,
        float actual,
        float tolerance = 0f)
    {
        // Zero tolerance means exact float equality: 0 and -0 compare equal, but any rounding
        // counts as drift.
        if (tolerance == 0f)
        {
            if (expected != actual)
            {
                report.AppendLine(StringTable.CachedString170() + idx + StringTable.CachedString174() + name + StringTable.CachedString175()
                    + expected + StringTable.CachedString153() + actual);
                return false;
            }
        }
        else
        {
            float delta = MathF.Abs(expected - actual);
            if (delta > tolerance)
            {
                report.AppendLine(StringTable.CachedString170() + idx + StringTable.CachedString174() + name + StringTable.CachedString175()
                    + expected + StringTable.CachedString153() + actual + StringTable.CachedString176() + delta);
                return false;
            }
        }
        return true;
    }
}
