using System.Reflection;
using Clipping;
using Krill.Data;
using Krill.Diagnostics;
using Krill.Rendering.Relight;
using Krill.Runtime.Hlod;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Krill.Tests;

/// <summary>Jobs 1b (experimental relight) and 1c (developer and debug toggles and probes).</summary>
[Collection("Krill")]
public class RelightAndDebugCommandTests
{
    private readonly KrillHost _host;

    public RelightAndDebugCommandTests(KrillHost host) => _host = host;

    [Fact]
    public void ExperimentalTurnsTheRelightFeaturesOnAndTurningThemOffSwitchesRelightOff()
    {
        bool wasExperimental = KrillExperimentalFeatures.RelightEnabled;
        bool wasRelight = KrillRelightState.RelightEnabled;
        try
        {
            KrillExperimentalFeatures.RelightEnabled = false;

            Assert.Contains("experimental features ENABLED", KrillHost.Run("_KrillExperimental"));
            Assert.True(KrillExperimentalFeatures.RelightEnabled);

            KrillRelightState.RelightEnabled = true;
            Assert.Contains("Relight is hidden and turned off", KrillHost.Run("_KrillExperimental"));
            Assert.False(KrillExperimentalFeatures.RelightEnabled);
            Assert.False(KrillRelightState.RelightEnabled);
        }
        finally
        {
            KrillRelightState.RelightEnabled = wasRelight;
            KrillExperimentalFeatures.RelightEnabled = wasExperimental;
        }
    }

    [Theory]
    [InlineData("_KrillToggleRelight")]
    [InlineData("_KrillRelightBlend 0.5")]
    [InlineData("_KrillRelightModeClass Arctic")]
    public void RelightCommandsCancelWhileExperimentalFeaturesAreOff(string script)
    {
        bool wasExperimental = KrillExperimentalFeatures.RelightEnabled;
        var before = (KrillRelightState.RelightEnabled, KrillRelightState.BlendFactor, KrillRelightState.ModeClassOverrides.Count);
        try
        {
            KrillExperimentalFeatures.RelightEnabled = false;

            KrillHost.Run(script);
            Assert.Equal(before, (KrillRelightState.RelightEnabled, KrillRelightState.BlendFactor, KrillRelightState.ModeClassOverrides.Count));
        }
        finally
        {
            KrillExperimentalFeatures.RelightEnabled = wasExperimental;
        }
    }

    [Fact]
    public void ToggleRelightBuildsTheSplatProxyMeshAndHarvestsRhinoMeshesAsOccluders()
    {
        SplatObject splat = Import(KrillHost.WritePly(Rod(4, 4, 2)));
        Guid meshId = _host.Doc.Objects.Add(Quad(777.25));
        bool wasExperimental = KrillExperimentalFeatures.RelightEnabled;
        bool wasRelight = KrillRelightState.RelightEnabled;
        try
        {
            KrillExperimentalFeatures.RelightEnabled = true;
            KrillRelightState.RelightEnabled = false;

            Assert.Contains("Krill: relight ON.", KrillHost.Run("_KrillToggleRelight"));
            WaitForProxyWorker();

            // The draw hands these to the engine; with its GPU path off (see README) they stay queued.
            Assert.True(KrillRelightState.RelightEnabled);
            int triangles = KrillRelightProxyGenerator.Generate(splat.SplatData, splat.EffectiveLeafCount).TriangleCount;
            Assert.True(triangles > 0);
            Assert.Contains(KrillRelightState.PendingUploads, p => p is KrillRelightState.MeshGroupPayload g && g.GroupKey == splat.Id && g.Indices.Length == 3 * triangles);
            Assert.Contains(KrillRelightState.PendingUploads, p => p is KrillRelightState.OccluderPayload o && o.AabbMax[2] == 777.25f);

            Assert.Contains("Krill: relight OFF.", KrillHost.Run("_KrillToggleRelight"));
            Assert.IsType<KrillRelightState.ClearAllPayload>(KrillRelightState.PendingUploads.Last());
        }
        finally
        {
            if (KrillRelightState.RelightEnabled != wasRelight)
            {
                KrillRelightState.RelightEnabled = wasRelight;
                KrillRelightSubsystems.OnToggled(_host.Doc, wasRelight);
            }
            KrillExperimentalFeatures.RelightEnabled = wasExperimental;
            _host.Doc.Objects.Delete(meshId, true);
        }
    }

    [Theory]
    [InlineData("none")]
    [InlineData("mostly faint")]
    [InlineData("one point")]
    [InlineData("line")]
    [InlineData("thin rod")]
    public void ProxyGeneratorRefusesSplatsItCannotMeshIntoAShadowCaster(string shape)
    {
        SplatData[] splats = shape switch
        {
            "none" => Array.Empty<SplatData>(),
            "mostly faint" => Enumerable.Range(0, 20).Select(i => Splat(i, 0f, 0f, i < 3 ? 0.9f : 0.1f)).ToArray(),
            "one point" => Enumerable.Range(0, 20).Select(_ => Splat(1f, 2f, 3f)).ToArray(),
            "line" => Enumerable.Range(0, 100).Select(i => Splat(i / 99f, 0f, 0f)).ToArray(),
            _ => Rod(3, 4, 3),
        };

        var result = KrillRelightProxyGenerator.Generate(splats, 0);

        Assert.False(result.Success);
    }

    [Fact]
    public void RelightModeClassOverridesTheActiveDisplayModesClass()
    {
        bool wasExperimental = KrillExperimentalFeatures.RelightEnabled;
        Guid mode = _host.Doc.Views.ActiveView.ActiveViewport.DisplayMode.Id;
        bool hadOverride = KrillRelightState.ModeClassOverrides.TryGetValue(mode, out float previous);
        try
        {
            KrillExperimentalFeatures.RelightEnabled = true;

            Assert.Contains("relight class = Arctic", KrillHost.Run("_KrillRelightModeClass Arctic"));
            Assert.Contains("modeClass=3", KrillHost.Run("_KrillRelightSpikeTelemetry"));

            Assert.Contains("relight class = Auto", KrillHost.Run("_KrillRelightModeClass Auto"));
            Assert.False(KrillRelightState.ModeClassOverrides.ContainsKey(mode));
            Assert.Contains("modeClass=1", KrillHost.Run("_KrillRelightSpikeTelemetry"));
        }
        finally
        {
            if (hadOverride)
                KrillRelightState.ModeClassOverrides[mode] = previous;
            KrillExperimentalFeatures.RelightEnabled = wasExperimental;
        }
    }

    [Fact]
    public void RelightSpikeTelemetryClassifiesEveryInstalledDisplayMode()
    {
        string output = KrillHost.Run("_KrillRelightSpikeTelemetry");

        Assert.Matches(@"class=3\s+scheme=AmbientOcclusion\s+shadowsOn=True\s+Arctic", output);
        Assert.Matches(@"class=2\s+scheme=SceneLighting\s+shadowsOn=True\s+Rendered", output);
        Assert.Matches(@"class=1\s+scheme=DefaultLighting\s+shadowsOn=False\s+Shaded", output);
    }

    [Theory]
    [InlineData("KrillRelightBlend", "1.5", 0.25)]
    [InlineData("KrillRelightSpikeAoTune", "2.5", 1.5)]
    [InlineData("KrillRelightSpikeSealFill", "1.5", 0.4)]
    [InlineData("KrillRelightSpikeSelfShadowBias", "0.06", 0.01)]
    [InlineData("KrillRelightSpikeShadowTune", "1.5", 0.6)]
    public void RelightNumberCommandsTakeValuesOnlyInTheirRange(string command, string outOfRange, double value)
    {
        bool wasExperimental = KrillExperimentalFeatures.RelightEnabled;
        var (get, set) = NumberSetting(command);
        float previous = get();
        try
        {
            KrillExperimentalFeatures.RelightEnabled = true;

            string output = KrillHost.Run($"_{command} {outOfRange} {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

            Assert.Contains("Invalid number: " + outOfRange, output);
            Assert.Equal((float)value, get());
        }
        finally
        {
            set(previous);
            KrillExperimentalFeatures.RelightEnabled = wasExperimental;
        }
    }

    [Theory]
    [InlineData("KrillRelightSpikeShadowRes", "4096x4096|8192x8192|1024x1024|2048x2048")]
    [InlineData("KrillRelightSpikeCastMode", "KRILL UNIFIED|RHINO ONLY|BLEND")]
    [InlineData("KrillForceLod", "FORCE L0|FORCE L1|FORCE L2|FORCE L3|FORCE L4|FORCE L5|FORCE L6|FREEZE|AUTO")]
    public void CyclingCommandsStepThroughTheirModesBackToTheStart(string command, string steps)
    {
        var (get, set, start) = CycleSetting(command);
        int previous = get();
        try
        {
            set(start);
            foreach (string step in steps.Split('|'))
                Assert.Contains(step, KrillHost.Run("_" + command));

            Assert.Equal(start, get());
        }
        finally
        {
            set(previous);
        }
    }

    [Theory]
    [InlineData("KrillToggleSH", "SH view-dependent color ON", "SH view-dependent color OFF")]
    [InlineData("KrillToggleColorFix", "color-fidelity fix is now ON", "color-fidelity fix is now OFF")]
    [InlineData("KrillToggleNprDedup", "NPR multi-fire dedup is now ON", "NPR multi-fire dedup is now OFF")]
    [InlineData("KrillProbeSortDepthLog", "sort-depth log ON", "sort-depth log OFF")]
    [InlineData("KrillRelightSpikeAo", "SCREEN-SPACE AO", "FLAT SKYLIGHT")]
    [InlineData("KrillRelightSpikeOpacityWeight", "COVERAGE-WEIGHTED", "FULL (all pixels)")]
    public void TogglesFlipTheirSwitchAndSayWhichWay(string command, string onText, string offText)
    {
        Func<bool> state = ToggleState(command);
        bool before = state();

        Assert.Contains(before ? offText : onText, KrillHost.Run("_" + command));
        Assert.Equal(!before, state());

        Assert.Contains(before ? onText : offText, KrillHost.Run("_" + command));
        Assert.Equal(before, state());
    }

    [Fact]
    public void MicrolagProbeSummarisesTheFrameIntervalsDrawnWhileOn()
    {
        Assert.Contains("microlag probe ON", KrillHost.Run("_KrillToggleMicrolagProbe"));
        for (int i = 0; i < 4; i++)
            _host.Doc.Views.Redraw();

        Assert.Contains("microlag probe OFF", KrillHost.Run("_KrillToggleMicrolagProbe"));
        var summary = KrillLogger.GetRecentEntries().Last(e => e.Message.StartsWith("[MicrolagProbe]")).Message;
        Assert.Matches(@"^\[MicrolagProbe\] \d+ frame intervals: mean", summary);
        Assert.True(int.Parse(summary.Split(' ')[1]) >= 4);
    }

    [Fact]
    public void KrillTestRunsTheScriptedBenchmarkAndWritesItsLog()
    {
        Import(KrillHost.WritePly(30));
        _host.Doc.Views.Redraw();

        KrillHost.Run("-_KrillTest");

        string logLine = KrillLogger.GetRecentEntries().Last(e => e.Message.StartsWith("KrillTest log: ")).Message;
        string logPath = logLine.Substring("KrillTest log: ".Length);
        try
        {
            string[] lines = File.ReadAllLines(logPath);
            Assert.Equal("KrillTest Benchmark", lines[0]);
            Assert.Contains("Motion profile: Mixed", lines);
            Assert.Contains("Measured redraw frames: 500", lines);
        }
        finally
        {
            File.Delete(logPath);
        }
    }

    [Fact]
    public void ChurnProbeCountsTheDocumentEventsBetweenItsTwoRuns()
    {
        Assert.Contains("churn probe STARTED", KrillHost.Run("_KrillRelightSpikeChurn"));
        Guid id = _host.Doc.Objects.Add(new Point(new Point3d(1, 2, 3)));
        _host.Doc.Objects.Delete(id, true);

        string output = KrillHost.Run("_KrillRelightSpikeChurn");

        Assert.Contains("add 1, delete 1, replace 0, undelete 0", output);
        Assert.Contains("distinct objects touched: 1", output);
    }

    [Fact]
    public void HarvestProbeReportsTheMeshesRelightWouldCastFrom()
    {
        string name = "harvest-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Guid id = _host.Doc.Objects.Add(Quad(5), new ObjectAttributes { Name = name });
        try
        {
            string output = KrillHost.Run("_KrillRelightSpikeHarvest");

            Assert.Contains("[RelightSpike S2] mesh-harvest probe", output);
            Assert.Matches(@"heavy:\s+2 tris\s+Mesh\s+" + name, output);
        }
        finally
        {
            _host.Doc.Objects.Delete(id, true);
        }
    }

    private static Mesh Quad(double z)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(0, 0, z);
        mesh.Vertices.Add(1, 0, z);
        mesh.Vertices.Add(1, 1, z);
        mesh.Vertices.Add(0, 1, z);
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }

    private SplatObject Import(string path) => KrillHost.Import(_host.Doc, path);

    private static SplatData Splat(float x, float y, float z, float opacity = 0.9f) =>
        SplatData.Create(x, y, z, 0f, 0f, 0f, 1f, -12f, -12f, -12f, 0.5f, 0.5f, 0.5f, opacity);

    /// <summary>A 1 m rod of tiny opaque splats: side x side per cross-section, spaced in cells of the proxy's 384-cell grid.</summary>
    private static SplatData[] Rod(int side, int alongCells, int acrossCells)
    {
        const float cell = 1f / 384f;
        var splats = new List<SplatData>();
        for (float x = 0; x <= 1f; x += alongCells * cell)
            for (int j = 0; j < side; j++)
                for (int k = 0; k < side; k++)
                    splats.Add(Splat(x, j * acrossCells * cell, k * acrossCells * cell));
        return splats.ToArray();
    }

    // The proxy worker publishes, then refreshes instances and redraws; let it finish before the host moves on.
    private static void WaitForProxyWorker()
    {
        var active = typeof(KrillRelightProxyManager).GetField("workerActive", BindingFlags.NonPublic | BindingFlags.Static);
        for (int i = 0; i < 600 && (int)active.GetValue(null) != 0; i++)
            Thread.Sleep(50);
    }

    private static (Func<float> Get, Action<float> Set) NumberSetting(string command) => command switch
    {
        "KrillRelightBlend" => (() => KrillRelightState.BlendFactor, v => KrillRelightState.BlendFactor = v),
        "KrillRelightSpikeAoTune" => (() => KrillRelightState.AoStrengthScale, v => KrillRelightState.AoStrengthScale = v),
        "KrillRelightSpikeSealFill" => (() => KrillRelightState.SealFillStrength, v => KrillRelightState.SealFillStrength = v),
        "KrillRelightSpikeSelfShadowBias" => (() => KrillRelightState.ProxySelfShadowBias, v => KrillRelightState.ProxySelfShadowBias = v),
        _ => (() => KrillRelightState.ShadowMaxDrop, v => KrillRelightState.ShadowMaxDrop = v),
    };

    private static (Func<int> Get, Action<int> Set, int Start) CycleSetting(string command) => command switch
    {
        "KrillRelightSpikeShadowRes" => (() => KrillRelightState.ShadowMapSize, v => KrillRelightState.ShadowMapSize = v, 2048),
        "KrillRelightSpikeCastMode" => (() => KrillRelightState.CastMode, v => KrillRelightState.CastMode = v, 1),
        _ => (() => KrillActivePacketListBuilder.ForcedLevel, v => KrillActivePacketListBuilder.ForcedLevel = v, -1),
    };

    private static Func<bool> ToggleState(string command) => command switch
    {
        "KrillToggleSH" => () => KrillShStream.StreamEnabled,
        "KrillToggleColorFix" => () => IdleDispatcher.CalculatedObjectDrawColorsDegammaOverride,
        "KrillToggleNprDedup" => () => IdleDispatcher.NprMultiFireDedupOverride,
        "KrillProbeSortDepthLog" => () => KrillPrecisionProbes.SortDepthLog,
        "KrillRelightSpikeAo" => () => KrillRelightState.AoMechanismScreenSpace,
        _ => () => KrillRelightState.OpacityWeightReception,
    };
}
