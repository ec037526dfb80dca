using Eto.Forms;
using Krill.Data;
using Krill.Rendering;
using Krill.UI;
using Rhino;
using Xunit;

namespace Krill.Tests;

/// <summary>The inspector's Appearance and Shadow tabs: the settings views as the user works them.</summary>
[Collection("Krill")]
public class AppearanceTests
{
    private const string AppearanceTab = "Appearance (colour grade / presets / false colour)";
    private const string ShadowTab = "Shadow / relight settings";
    private readonly KrillHost _host;

    public AppearanceTests(KrillHost host) => _host = host;

    [Fact]
    public void GlobalRowSetsTheFalseColourModeAndShStreaming()
    {
        var view = OpenTab<KrillAppearanceSettingsView>(AppearanceTab, n => n.NodeKind == KrillTreeNodeKind.SplatContainersRoot);
        var falseColour = PanelHost.All(view).OfType<DropDown>().Single(d => d.Items.Any(i => i.Text == "ByDepth"));
        var sh = PanelHost.All(view).OfType<CheckBox>().Single(c => c.Text.StartsWith("Spherical Harmonics"));
        int mode = falseColour.SelectedIndex;
        bool streaming = sh.Checked == true;
        Assert.Equal(KrillAppearanceState.FalseColorMode, mode);
        Assert.Equal(KrillShStream.StreamEnabled, streaming);
        try
        {
            falseColour.SelectedKey = mode == 2 ? "ByAlpha" : "ByDepth";
            sh.Checked = !streaming;

            Assert.Equal(mode == 2 ? KrillFalseColorMode.Alpha : KrillFalseColorMode.Depth, (KrillFalseColorMode)KrillAppearanceState.FalseColorMode);
            Assert.Equal(!streaming, KrillShStream.StreamEnabled);
        }
        finally
        {
            falseColour.SelectedIndex = mode;
            sh.Checked = streaming;
        }
        Assert.Equal(streaming, KrillShStream.StreamEnabled);
    }

    [Fact]
    public void BlockSliderPreviewsLiveAndWritesTheBlockAfterTheQuietPeriod()
    {
        var block = PanelHost.Import(_host.Doc, "grade");
        var view = OpenTab<KrillAppearanceSettingsView>(AppearanceTab, BlockRow(block));
        Guid proxy = block.ProxyId(_host.Doc);

        Slider(view, "Exposure").Value = 150;

        Assert.True(KrillAppearanceRuntime.HasPreviewFor(proxy));
        Assert.Null(KrillAppearanceSettings.Read(_host.Doc, proxy).ExposureEv);
        RhinoApp.RaiseIdle();
        Assert.False(KrillAppearanceRuntime.HasPreviewFor(proxy));
        Assert.Equal(1.5f, KrillAppearanceSettings.Read(_host.Doc, proxy).ExposureEv);
        Assert.Contains(PanelHost.All(view).OfType<Label>(), l => l.Text == "(modified)");
    }

    [Fact]
    public void InstancePickedInTheViewportStoresOnlyItsOverrides()
    {
        var block = PanelHost.Import(_host.Doc, "override");
        new KrillAppearanceSettings { Saturation = 1.5f }.Write(_host.Doc, block.ProxyId(_host.Doc));
        var panel = PanelHost.Open();
        _host.Doc.Objects.UnselectAll();
        _host.Doc.Objects.Select(block.InstanceId);
        _host.Doc.Views.Redraw();
        PanelHost.Press(PanelHost.ButtonByTip(PanelHost.Inspector(panel), AppearanceTab));
        var view = PanelHost.All(PanelHost.Inspector(panel)).OfType<KrillAppearanceSettingsView>().Single();
        Assert.Equal(150, Slider(view, "Saturation").Value);

        Slider(view, "Exposure").Value = -100;
        RhinoApp.RaiseIdle();

        var instance = KrillAppearanceSettings.Read(_host.Doc.Objects.FindId(block.InstanceId));
        Assert.Equal(-1f, instance.ExposureEv);
        Assert.Null(instance.Saturation);
        Assert.Null(KrillAppearanceSettings.Read(_host.Doc, block.ProxyId(_host.Doc)).ExposureEv);
        _host.Doc.Objects.UnselectAll();
        _host.Doc.Views.Redraw();
    }

    [Fact]
    public void PickingAPresetWritesItsGradeAndLabel()
    {
        var block = PanelHost.Import(_host.Doc, "preset");
        var view = OpenTab<KrillAppearanceSettingsView>(AppearanceTab, BlockRow(block));

        Presets(view).SelectedKey = "Sepia";

        var settings = KrillAppearanceSettings.Read(_host.Doc, block.ProxyId(_host.Doc));
        Assert.Equal(("Sepia", 1f, 0.85f), (settings.PresetLabel, settings.Monochrome, settings.ColorizeAmount));
        Assert.Equal(100, Slider(view, "Monochrome").Value);
    }

    [Fact]
    public void SaveAsWritesThePresetsFileAndManageListsOnlyUserPresets()
    {
        var block = PanelHost.Import(_host.Doc, "save");
        var view = OpenTab<KrillAppearanceSettingsView>(AppearanceTab, BlockRow(block));
        string name = "Test look " + Guid.NewGuid().ToString("N")[..6];
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), KrillBranding.AppDataFolder, "appearance_presets.json");
        List<string> listed = null;
        Slider(view, "Exposure").Value = 50;
        try
        {
            Dialog.ModalUser = d =>
            {
                PanelHost.All(d).OfType<TextBox>().Single().Text = name;
                PanelHost.Press(d.PositiveButtons.Single());
            };
            PanelHost.Press(Button(view, "Save as…"));
            Dialog.ModalUser = d =>
            {
                var list = PanelHost.All(d).OfType<ListBox>().Single();
                listed = list.Items.Select(i => i.Text).ToList();
                list.SelectedKey = name;
                PanelHost.Press(d.PositiveButtons.Single(b => b.Text == "Delete"));
            };
            PanelHost.Press(Button(view, "Manage…"));

            Assert.Contains("{\"name\":\"" + name + "\",\"exposure_ev\":\"0.5\"}", File.ReadAllText(file));
            Assert.Equal(name, KrillAppearanceSettings.Read(_host.Doc, block.ProxyId(_host.Doc)).PresetLabel);
            Assert.Equal(name, Presets(view).SelectedKey);
            Assert.Contains(name, listed);
            Assert.DoesNotContain("Sepia", listed);
            Assert.NotNull(KrillAppearancePresets.Find(name));

            MessageBox.Answers.Enqueue(DialogResult.Yes);
            PanelHost.Press(Button(view, "Manage…"));
            Assert.Null(KrillAppearancePresets.Find(name));
            Assert.DoesNotContain(name, File.ReadAllText(file));
        }
        finally
        {
            Dialog.ModalUser = null;
            MessageBox.Answers.Clear();
            KrillAppearancePresets.DeleteUserPreset(name);
        }
    }

    [Fact]
    public void GroupResetClearsOnlyItsGroupAndResetAllClearsTheRest()
    {
        var block = PanelHost.Import(_host.Doc, "reset");
        new KrillAppearanceSettings { ExposureEv = 1f, Saturation = 1.5f }.Write(_host.Doc, block.ProxyId(_host.Doc));
        var view = OpenTab<KrillAppearanceSettingsView>(AppearanceTab, BlockRow(block));

        PanelHost.Press(PanelHost.All(view).OfType<Button>().First(b => b.Text == "Reset"));

        var settings = KrillAppearanceSettings.Read(_host.Doc, block.ProxyId(_host.Doc));
        Assert.Equal((null, 1.5f), (settings.ExposureEv, settings.Saturation));
        Assert.Equal(0, Slider(view, "Exposure").Value);
        PanelHost.Press(Button(view, "Reset all"));
        Assert.False(KrillAppearanceSettings.Read(_host.Doc, block.ProxyId(_host.Doc)).HasAnyValue);
    }

    [Fact]
    public void RelightGlobalRowSwitchesRelightAndSetsAndResetsTheGlobalValues()
    {
        using (PanelHost.Experimental())
        {
            var view = OpenTab<KrillRelightSettingsView>(ShadowTab, n => n.NodeKind == KrillTreeNodeKind.SplatContainersRoot);
            var enabled = PanelHost.All(view).OfType<CheckBox>().Single(c => c.Text == "Relight enabled");
            try
            {
                enabled.Checked = true;
                Assert.True(KrillRelightState.RelightEnabled);
                Slider(view, "Blend").Value = 40;
                Assert.Equal(0.4f, KrillRelightState.BlendFactor);

                PanelHost.Press(Button(view, "Reset to defaults"));

                Assert.Equal(1f, KrillRelightState.BlendFactor);
                Assert.Equal(100, Slider(view, "Blend").Value);
            }
            finally
            {
                enabled.Checked = false;
            }
            Assert.False(KrillRelightState.RelightEnabled);
        }
    }

    private static Func<KrillTreeNode, bool> BlockRow(PanelHost.Block block) =>
        n => n.NodeKind == KrillTreeNodeKind.Block && n.DomainId == block.DefId;

    /// <summary>Selects the row in the panel's tree and presses the inspector's tab; returns the tab's view.</summary>
    private static T OpenTab<T>(string tab, Func<KrillTreeNode, bool> row) where T : Control
    {
        var panel = PanelHost.Open();
        PanelHost.Select(panel, row);
        var inspector = PanelHost.Inspector(panel);
        PanelHost.Press(PanelHost.ButtonByTip(inspector, tab));
        return PanelHost.All(inspector).OfType<T>().Single();
    }

    /// <summary>The slider on the row captioned <paramref name="caption"/>.</summary>
    private static Slider Slider(Control view, string caption) =>
        (Slider)PanelHost.All(view).OfType<TableLayout>().SelectMany(t => t.Rows)
            .Single(r => (r.Cells[0].Control as Label)?.Text.Trim() == caption).Cells[1].Control;

    private static Button Button(Control view, string text) => PanelHost.All(view).OfType<Button>().Single(b => b.Text == text);

    private static DropDown Presets(Control view) =>
        PanelHost.All(view).OfType<DropDown>().Single(d => d.Items.Count > 0 && d.Items[0].Text == "(choose preset)");
}
