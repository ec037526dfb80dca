using Krill.Commands;
using Xunit;

namespace Krill.Tests;

[Collection("Krill")]
public class PlugInTests
{
    private readonly KrillHost _host;

    public PlugInTests(KrillHost host) => _host = host;

    [Fact]
    public void LoadReachesItsEndWithThePanelRegistered()
    {
        Assert.Contains(_host.LoadLog, e => e.Message.Contains("Krill Plugin loaded successfully"));
    }

    [Fact]
    public void GatedCommandCancelsWithTheSuspensionMessage()
    {
        string output = KrillHost.Run("_KrillExportPly");
        Assert.Contains("the plugin is suspended", output);
    }

    [Fact]
    public void ImportBuildsASplatBlock()
    {
        string path = KrillHost.WritePly(25);
        int before = _host.Doc.InstanceDefinitions.Count(d => d.GetUserString("Krill_BlockType") == "splat");

        Assert.True(ImportPlyCommand.ImportPlyFile(path, _host.Doc));

        Assert.Equal(before + 1, _host.Doc.InstanceDefinitions.Count(d => d.GetUserString("Krill_BlockType") == "splat"));
    }
}
