using System.Reflection;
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

    /// <summary>A small 3DGS PLY of <paramref name="count"/> splats on a line, written by Krill's own writer.</summary>
    public static string WritePly(int count, string name = null)
    {
        var splats = new SplatData[count];
        for (int i = 0; i < count; i++)
            splats[i] = SplatData.Create(i * 0.1f, 0.5f, -0.25f, 0f, 0f, 0f, 1f, -3f, -3f, -3f, 0.2f, 0.4f, 0.6f, 0.9f);
        string dir = Path.Combine(Path.GetTempPath(), "krill-tests");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, (name ?? Guid.NewGuid().ToString("N")) + ".ply");
        PlyWriter.Write(splats, path);
        return path;
    }
}

[CollectionDefinition("Krill")]
public sealed class KrillCollection : ICollectionFixture<KrillHost>
{
}
