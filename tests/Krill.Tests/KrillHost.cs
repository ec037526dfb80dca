using System.Reflection;
using System.Text;
using Krill;
using Krill.Commands;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Parsing;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Krill.Tests;

/// <summary>The plug-in as Rhino joins it: one document, Krill.dll loaded through the host's plug-in loader.</summary>
public sealed class KrillHost
{
    public KrillHost()
    {
        Doc = RhinoDoc.Create();
        Assert.Equal(LoadReturnCode.Success, HostUtils.LoadPlugIn(typeof(KrillPlugin).Assembly, out _));
        LoadLog = KrillLogger.GetRecentEntries();
        RhinoApp.RaiseIdle();
    }

    public RhinoDoc Doc { get; }

    /// <summary>The log ring right after the load (later tests fill the ring).</summary>
    public IReadOnlyList<LogEntry> LoadLog { get; }

    /// <summary>Runs a command script as the host does and returns what it wrote to the command line.</summary>
    public static string Run(string script)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            RhinoApp.RunScript(script, true);
            RhinoApp.RaiseIdle();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }

    /// <summary>
    /// Imports a PLY as the import command does after its gate, then raises idles until Krill's background build of
    /// its SOG sidecar has finished and activated, so the splats are in their stored order.
    /// </summary>
    public static SplatObject Import(RhinoDoc doc, string path, UnitSystem? sourceUnits = null, bool block = true)
    {
        Assert.True(ImportPlyCommand.ImportPlyFile(path, doc, sourceUnitsOverride: sourceUnits, skipAutoFolder: !block));
        var wait = System.Diagnostics.Stopwatch.StartNew();
        do
        {
            RhinoApp.RaiseIdle();
            Thread.Sleep(5);
        }
        while (SogSidecarStore.IsDisplayOptimizationInFlight(path) && wait.ElapsedMilliseconds < 10000);
        return SplatObjectManager.ForDoc(doc).GetAllObjects().Single(o => o.FilePath == path && !o.IsDeleted);
    }

    /// <summary>A small PLY of <paramref name="count"/> splats on a line (see <see cref="WritePly(SplatData[], string)"/>).</summary>
    public static string WritePly(int count, string name = null)
    {
        var splats = new SplatData[count];
        for (int i = 0; i < count; i++)
            splats[i] = SplatData.Create(i * 0.1f, 0.5f, -0.25f, 0f, 0f, 0f, 1f, -3f, -3f, -3f, 0.2f, 0.4f, 0.6f, 0.9f);
        return WritePly(splats, name);
    }

    /// <summary>
    /// Writes <paramref name="splats"/> as a compressed PLY (chunks of 256 splats, each with its position and log-scale
    /// box; packed 11/10/11-bit position and scale, smallest-three rotation, 8-bit colour and opacity). Krill's own
    /// PlyWriter and PlyParser take their header words from the hidden string table, so the tests write the layout
    /// that CompressedPlyParser reads.
    /// </summary>
    public static string WritePly(SplatData[] splats, string name = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "krill-tests");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, (name ?? Guid.NewGuid().ToString("N")) + ".ply");
        int chunks = (splats.Length + 255) / 256;
        var header = new StringBuilder($"ply\nformat binary_little_endian 1.0\nelement chunk {chunks}\n");
        foreach (string axis in new[] { "min_x", "min_y", "min_z", "max_x", "max_y", "max_z", "min_scale_x", "min_scale_y", "min_scale_z", "max_scale_x", "max_scale_y", "max_scale_z" })
            header.Append("property float ").Append(axis).Append('\n');
        header.Append($"element vertex {splats.Length}\nproperty uint packed_position\nproperty uint packed_rotation\nproperty uint packed_scale\nproperty uint packed_color\nend_header\n");
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes(header.ToString()));
        var boxes = new float[chunks][];
        for (int c = 0; c < chunks; c++)
        {
            var chunk = splats.Skip(c * 256).Take(256).Select(s => new[] { s.PositionX, s.PositionY, s.PositionZ, s.ScaleX, s.ScaleY, s.ScaleZ }).ToArray();
            boxes[c] = new float[12];
            for (int k = 0; k < 6; k++)
            {
                int min = k < 3 ? k : k + 3;
                boxes[c][min] = chunk.Min(v => v[k]);
                boxes[c][min + 3] = chunk.Max(v => v[k]);
            }
            foreach (float v in boxes[c])
                writer.Write(v);
        }
        for (int i = 0; i < splats.Length; i++)
        {
            var s = splats[i];
            float[] box = boxes[i / 256];
            uint Unorm(float v, float min, float max, int bits) => max > min ? (uint)MathF.Round((v - min) / (max - min) * ((1 << bits) - 1)) : 0u;
            uint Packed(float x, float y, float z, int first) =>
                (Unorm(x, box[first], box[first + 3], 11) << 21) | (Unorm(y, box[first + 1], box[first + 4], 10) << 11) | Unorm(z, box[first + 2], box[first + 5], 11);
            float[] q = { s.RotationX, s.RotationY, s.RotationZ, s.RotationW };
            int largest = Array.IndexOf(q, q.MaxBy(MathF.Abs));
            float sign = q[largest] < 0 ? -1f : 1f;
            uint rotation = (uint)largest << 30;
            for (int k = 0, shift = 20; k < 4; k++)
            {
                if (k == largest)
                    continue;
                rotation |= Unorm(sign * q[k] / MathF.Sqrt(2f) + 0.5f, 0f, 1f, 10) << shift;
                shift -= 10;
            }
            uint Colour(float dc, int shift) => Unorm(Math.Clamp(0.5f + 0.28209479f * dc, 0f, 1f), 0f, 1f, 8) << shift;
            writer.Write(Packed(s.PositionX, s.PositionY, s.PositionZ, 0));
            writer.Write(rotation);
            writer.Write(Packed(s.ScaleX, s.ScaleY, s.ScaleZ, 6));
            writer.Write(Colour(s.ColorR, 24) | Colour(s.ColorG, 16) | Colour(s.ColorB, 8) | Unorm(s.Opacity, 0f, 1f, 8));
        }
        return path;
    }
}

[CollectionDefinition("Krill")]
public sealed class KrillCollection : ICollectionFixture<KrillHost>
{
}
