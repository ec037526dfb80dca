using System.Text;
using System.Text.Json.Nodes;
using App.Mathematics;
using Krill.Commands;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Host;
using Krill.Parsing;
using Krill.Rendering;
using Rhino;
using Xunit;

namespace Krill.Tests;

/// <summary>Section 5 of the jobs: files read and written (PLY, compressed PLY, SOG sidecars, settings, logs).</summary>
[Collection("Krill")]
public class FormatTests
{
    private readonly KrillHost _host;

    public FormatTests(KrillHost host) => _host = host;

    [Fact]
    public void CompressedPlyIsDetectedAndDecodedFromItsChunkBounds()
    {
        var header = new StringBuilder("ply\nformat binary_little_endian 1.0\nelement chunk 1\n");
        foreach (string name in new[] { "min_x", "min_y", "min_z", "max_x", "max_y", "max_z", "min_scale_x", "min_scale_y", "min_scale_z",
                     "max_scale_x", "max_scale_y", "max_scale_z", "min_r", "min_g", "min_b", "max_r", "max_g", "max_b" })
            header.Append("property float ").Append(name).Append('\n');
        header.Append("element vertex 1\nproperty uint packed_position\nproperty uint packed_rotation\nproperty uint packed_scale\nproperty uint packed_color\n");
        header.Append("element sh 1\n");
        for (int k = 0; k < 45; k++)
            header.Append("property uchar f_rest_").Append(k).Append('\n');
        header.Append("end_header\n");

        string path = TempFile(".ply");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(Encoding.ASCII.GetBytes(header.ToString()));
            foreach (float v in new[] { 0f, 0f, 0f, 2f, 4f, 8f, -5f, -5f, -5f, -1f, -1f, -1f, 0f, 0f, 0f, 1f, 1f, 1f })
                writer.Write(v);
            writer.Write((2047u << 21) | (1023u << 11));                     // x = max, y = max, z = min
            writer.Write((3u << 30) | (512u << 20) | (946u << 10) | 512u);   // w largest; (x, y, z) ≈ (0, 0.6, 0)
            writer.Write(2047u << 21);                                       // scale x = max, y = z = min
            writer.Write((255u << 24) | (0u << 16) | (255u << 8) | 51u);     // r = 1, g = 0, b = 1, opacity 0.2
            for (int k = 0; k < 45; k++)
                writer.Write((byte)(k == 0 ? 0 : k == 15 ? 255 : 128));
        }

        Assert.True(CompressedPlyParser.IsCompressedPly(path));
        string plain = TempFile(".ply");
        File.WriteAllText(plain, "ply\nformat binary_little_endian 1.0\nelement vertex 1\nproperty float x\nend_header\n");
        Assert.False(CompressedPlyParser.IsCompressedPly(plain));
        var result = CompressedPlyParser.ParseFull(path);

        Assert.True(result.Success, result.ErrorMessage);
        var s = Assert.Single(result.Splats);
        Assert.Equal((2f, 4f, 0f), (s.PositionX, s.PositionY, s.PositionZ));
        Assert.Equal((-1f, -5f, -5f), (s.ScaleX, s.ScaleY, s.ScaleZ));
        Assert.Equal(0f, s.RotationX, 2);
        Assert.Equal(0.6f, s.RotationY, 2);
        Assert.Equal(0.8f, s.RotationW, 2);
        Assert.Equal(0.5f / 0.28209479f, s.ColorR, 4);
        Assert.Equal(-0.5f / 0.28209479f, s.ColorG, 4);
        Assert.Equal(0.2f, s.Opacity, 4);
        Assert.Equal(KrillShStream.Quantize(-4f), result.ShRest[0]);
        Assert.Equal(KrillShStream.Quantize((255.5f / 256f - 0.5f) * 8f), result.ShRest[15]);
        Assert.Equal(KrillShStream.Quantize((128.5f / 256f - 0.5f) * 8f), result.ShRest[44]);
    }

    [Fact]
    public void ExportSidecarLoadsBackOnReimportInItsStoredOrder()
    {
        var model = new SplatData[300];
        var sh = new byte[model.Length * 45];
        for (int i = 0; i < model.Length; i++)
        {
            model[i] = SplatData.Create((i * 37 % 100) * 10f, (i * 53 % 100) * 10f, (i % 7) * 10f, 0f, 0f, 0f, 1f,
                -2f, -2f, -2f - i * 0.01f, 0.2f, 0.4f, 0.6f, 0.9f);
            sh[i * 45] = (byte)i;
        }
        var ply = (SplatData[])model.Clone();
        SplatCoordinateConversion.RhinoTo3DGS(ply, KrillUnitSystem.Millimeters, KrillUnitSystem.Meters);
        string path = TempFile(".ply");
        PlyWriter.Write(ply, sh, path);

        string sidecar = SogSidecarStore.BuildSidecarForExport(path, model, UnitSystem.Meters, UnitSystem.Millimeters, sh);
        Assert.Equal(path + ".sog", sidecar);
        Assert.True(ImportPlyCommand.ImportPlyFile(path, _host.Doc, sourceUnitsOverride: UnitSystem.Meters));

        var telemetry = SogSidecarStore.GetLastLoadTelemetry();
        Assert.Equal((SogSidecarStore.SidecarLoadSource.Sidecar, sidecar), (telemetry.Source, telemetry.SidecarPath));
        var loaded = SplatObjectManager.ForDoc(_host.Doc).GetAllObjects().Single(o => o.FilePath == path);
        Assert.Equal(model.Length, loaded.SplatData.Length);
        Assert.NotEqual(Enumerable.Range(0, model.Length).Select(i => (uint)i), loaded.SourceIndices);
        for (int i = 0; i < model.Length; i++)
        {
            Assert.Equal(model[loaded.SourceIndices[i]], loaded.SplatData[i]);
            Assert.Equal((byte)loaded.SourceIndices[i], loaded.ShRest[i * 45]);
        }

        // The PLY written again no longer matches the sidecar's hash.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        var info = new FileInfo(path);
        Assert.False(SogSidecarStore.TryGetUpToDateSidecarPath(path, UnitSystem.Meters, UnitSystem.Millimeters,
            info.LastWriteTimeUtc, info.Length, out _));
    }

    [Fact]
    public void SogV9ReaderOpensABuiltSidecarAndRefusesABadMagic()
    {
        var splats = Enumerable.Range(0, 5000)
            .Select(i => SplatData.Create(i % 50, i / 50, 0f, 0f, 0f, 0f, 1f, -3f, -3f, -3f, 0.5f, 0.5f, 0.5f, 0.8f)).ToArray();
        string path = TempFile(".ply");
        PlyWriter.Write(splats, path);
        string sidecar = SogSidecarStore.BuildSidecarForExport(path, splats, UnitSystem.Meters, UnitSystem.Millimeters, null);

        using var cache = new SogFileCache();
        Assert.True(cache.TryOpen(sidecar, out var reader, out string error), error);
        Assert.Equal(5000, reader.GetHeader().SplatCount);
        var packets = reader.PacketSpan;
        Assert.Equal(2, packets.Length);
        Assert.Equal((4096, 4096, 904), (packets[1].SourceStartIndex, reader.RenderPacketSpan[1].SourceStartIndex, packets[1].SourceCount));

        string bad = TempFile(".sog");
        byte[] bytes = File.ReadAllBytes(sidecar);
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(bad, bytes);
        Assert.False(cache.TryOpen(bad, out _, out error));
    }

    [Fact]
    public void ScaleRepairOnImportIsRecordedInImportHealthAndAnnounced()
    {
        var splats = Enumerable.Range(0, 20)
            .Select(i => SplatData.Create(i, 0f, 0f, 0f, 0f, 0f, 1f, i == 7 ? -40f : -3f, -3f, -3f, 0.5f, 0.5f, 0.5f, 0.9f)).ToArray();
        string path = KrillHost.WritePly(splats);

        string output = Capture(() => Assert.True(ImportPlyCommand.ImportPlyFile(path, _host.Doc)));

        string name = Path.GetFileName(path);
        Assert.Contains($"Krill: repaired 1 invalid splat scale value(s) in {name}.", output);
        var entry = Assert.Single(KrillImportHealth.Snapshot(), e => e.FileName == name);
        Assert.Equal((1L, 0), (entry.Repair.ClampedAxisCount, entry.Repair.DroppedSplatCount));
    }

    [Fact]
    public void CullingConfigIsCreatedLoadedAndHotReloaded()
    {
        string path = CullingProfileConfigService.ConfigFilePath;
        CullingProfileConfigService.EnsureInitialized();
        string original = File.ReadAllText(path);
        var rendererSettings = typeof(GpuRenderer).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select(f => (f, f.GetValue(null))).ToList();
        try
        {
            CullingProfileConfigService.Shutdown();
            File.Delete(path);
            CullingProfileConfigService.EnsureInitialized();
            var json = JsonNode.Parse(File.ReadAllText(path));
            Assert.Equal(CullingProfileKind.QualityMax, CullingPolicyProfiles.ActiveProfile);

            // The user picks another profile and leaves a value out: the running plug-in picks it up.
            json["ActiveProfile"] = "Performance";
            json["Profiles"]["Performance"]["MicroPolicy"].AsObject().Remove("TinyAlphaThreshold");
            json["Profiles"]["Performance"]["ShadingPolicy"]["QuadSigmaMax"]["Value"] = 2.25;
            File.WriteAllText(path, json.ToJsonString());
            Assert.True(SpinWait.SpinUntil(() => CullingPolicyProfiles.ActiveProfile == CullingProfileKind.Performance, 10000));
            Assert.Equal(0.015f, CullingPolicyProfiles.BuildFramePolicy(0).Micro.TinyAlphaThreshold);
            // ... and the renderer holds the reloaded Shading and Micro values.
            Assert.True(SpinWait.SpinUntil(() => GpuRenderer.QuadSigmaMax == 2.25f, 10000));
            Assert.Equal(0.2f, GpuRenderer.PreSortMinSignificantAreaPx2);

            // A broken file is refused and the last good document stays.
            File.WriteAllText(path, "{ \"SchemaVersion\": 7 }");
            Assert.False(CullingProfileConfigService.TryReloadFromDisk(out string error));
            Assert.Contains("schemaVersion 7", error);
            Assert.Equal(CullingProfileKind.Performance, CullingPolicyProfiles.ActiveProfile);

            // At the next start the broken file falls back to the defaults and stays as the user left it.
            CullingProfileConfigService.Shutdown();
            CullingProfileConfigService.EnsureInitialized();
            Assert.Equal("{ \"SchemaVersion\": 7 }", File.ReadAllText(path));
        }
        finally
        {
            CullingProfileConfigService.Shutdown();
            File.WriteAllText(path, original);
            CullingProfileConfigService.EnsureInitialized();
            foreach (var (field, value) in rendererSettings)
                field.SetValue(null, value);
        }
    }

    [Fact]
    public void LoggerKeepsARingEchoesWarningsAndWritesItsFile()
    {
        string marker = "logger test " + Guid.NewGuid().ToString("N");

        string output = Capture(() =>
        {
            KrillLogger.Warn(marker);
            KrillLogger.Info(marker + " info");
            KrillLogger.DebugProbe(marker + " probe");
        });

        Assert.Contains("Krill WARN: " + marker, output);
        Assert.DoesNotContain(marker + " info", output);
        Assert.Contains(KrillLogger.GetRecentEntries(), e => e.Message == marker + " info");
        Assert.DoesNotContain(KrillLogger.GetRecentEntries(), e => e.Message == marker + " probe");
        Assert.True(SpinWait.SpinUntil(() => LogText().Contains(marker + " probe"), 5000));
        Assert.Contains("[WARN] " + marker, LogText());

        for (int i = 0; i < 800; i++)
            KrillLogger.Debug(marker + " fill");
        Assert.True(SpinWait.SpinUntil(() => KrillLogger.GetRecentEntries().Count == 800, 2000));
        Assert.DoesNotContain(KrillLogger.GetRecentEntries(), e => e.Message == marker);

        // Unloaded and loaded again, the plug-in's logger writes its file again.
        KrillLogger.Shutdown();
        KrillLogger.Initialize(LogLevel.Warn, LogLevel.Debug);
        KrillLogger.Info(marker + " again");
        Assert.True(SpinWait.SpinUntil(() => LogText().Contains(marker + " again"), 5000));
    }

    [Fact]
    public void AppearancePresetIsSavedFoundAndDeleted()
    {
        string name = "Test \"preset\" \\ " + Guid.NewGuid().ToString("N");
        var grade = new KrillAppearanceSettings { ExposureEv = 0.75f, Contrast = -0.125f, ColorizeHex = "112233", Monochrome = 0.5f };
        try
        {
            Assert.True(KrillAppearancePresets.SaveUserPreset(name, grade));
            Assert.False(KrillAppearancePresets.SaveUserPreset("sepia", grade));

            var found = KrillAppearancePresets.Find(name.ToUpperInvariant());
            Assert.NotNull(found);
            Assert.Equal(name, found.Name);
            Assert.False(found.BuiltIn);
            Assert.True(KrillAppearancePresets.GradeEquals(grade, found.Values));
            Assert.Null(found.Values.Gamma);
            Assert.True(KrillAppearancePresets.Find("Sepia").BuiltIn);
        }
        finally
        {
            Assert.True(KrillAppearancePresets.DeleteUserPreset(name));
        }
        Assert.Null(KrillAppearancePresets.Find(name));
    }

    private static string TempFile(string extension)
    {
        string dir = Path.Combine(Path.GetTempPath(), "krill-tests");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Guid.NewGuid().ToString("N") + extension);
    }

    private static string Capture(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }

    // The log file and the files it rolled into (another process sharing the folder may roll it).
    private static string LogText()
    {
        string path = KrillLogger.LogFilePath;
        return string.Concat(Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "*.log")
            .Select(file =>
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return new StreamReader(stream).ReadToEnd();
            }));
    }
}
