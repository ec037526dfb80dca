using App.Mathematics;
using Eto.Forms;
using Krill.Commands;
using Krill.Data;
using Krill.Data.Selection;
using Krill.UI;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace Krill.Tests;

/// <summary>The Krill panel as Rhino's Panels menu opens it (no gate on the way), its tree and its inspector.</summary>
[Collection("Krill")]
public class PanelTests
{
    private readonly KrillHost _host;

    public PanelTests(KrillHost host) => _host = host;

    [Fact]
    public void GatedAddSplatButtonCancelsBeforeAskingForAFile()
    {
        var panel = PanelHost.Open();
        string path = KrillHost.WritePly(5);
        int blocks = _host.Doc.InstanceDefinitions.Count();
        HostDialogs.FileNames.Enqueue(path);
        try
        {
            string output = PanelHost.Press(PanelHost.ButtonByTip(panel, "Add splat file... (PLY)"));

            Assert.Contains("the plugin is suspended", output);
            Assert.Equal(blocks, _host.Doc.InstanceDefinitions.Count());
            Assert.Single(HostDialogs.FileNames);
        }
        finally
        {
            HostDialogs.FileNames.Clear();
        }
    }

    [Fact]
    public void SearchBoxKeepsOnlyMatchingRowsUnderTheRoots()
    {
        var panel = PanelHost.Open();
        var wanted = PanelHost.Import(_host.Doc, "findme");
        var other = PanelHost.Import(_host.Doc, "other");
        var search = PanelHost.All(panel).OfType<TextBox>().Single(t => t.PlaceholderText == "Search...");
        try
        {
            search.Text = "  " + wanted.Name.ToUpperInvariant() + " ";

            var roots = PanelHost.Tree(panel).DataStore.Cast<KrillTreeNode>().ToList();
            Assert.Equal(new[] { KrillTreeNodeKind.GlobalVolumesRoot, KrillTreeNodeKind.SplatContainersRoot }, roots.Select(r => r.NodeKind));
            Assert.Equal(new[] { wanted.Name }, roots[1].Children.Cast<KrillTreeNode>().Select(n => n.DisplayName));
        }
        finally
        {
            search.Text = "";
        }
        Assert.NotNull(PanelHost.BlockRow(panel, other.DefId));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EyeColumnHidesASplatThroughItsProxyFlagAndAVolumeThroughRhinoUndoably(bool splat)
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "eye");
        Guid id = splat ? block.ProxyId(_host.Doc) : PanelHost.AddCutter(_host.Doc);
        var tree = PanelHost.Tree(panel);

        tree.PerformCellClick(PanelHost.Row(panel, n => n.RhinoObjectId == id), tree.Columns[1]);

        var obj = _host.Doc.Objects.FindId(id);
        Assert.Equal(splat ? "false" : null, obj.Attributes.GetUserString("Krill_ProxyVisible"));
        Assert.Equal(splat, obj.Attributes.Visible);
        Assert.False(PanelHost.Row(panel, n => n.RhinoObjectId == id).IsEffectivelyVisible);

        Assert.True(_host.Doc.Undo());
        obj = _host.Doc.Objects.FindId(id);
        Assert.True(KrillUserStringKeys.ReadProxyVisible(obj) && obj.Attributes.Visible);
    }

    [Fact]
    public void ViewportPickOfAnInstanceSelectsItsBlockRowAndInspectsThatInstance()
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "pick");
        _host.Doc.Objects.UnselectAll();

        _host.Doc.Objects.Select(block.InstanceId);
        _host.Doc.Views.Redraw();

        var selected = Assert.Single(PanelHost.Tree(panel).SelectedItems.Cast<KrillTreeNode>());
        Assert.Equal(block.DefId, selected.DomainId);
        Assert.Equal(block.InstanceId, selected.ViewportIRefId);
        var inspector = PanelHost.Inspector(panel);
        Assert.Equal(block.Name, PanelHost.Info(inspector, "Name:"));
        Assert.Equal("1", PanelHost.Info(inspector, "Instances:"));
        _host.Doc.Objects.UnselectAll();
    }

    [Fact]
    public void ClickingABlockRowSelectsItsInstanceInTheViewport()
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "click");

        PanelHost.Select(panel, n => n.NodeKind == KrillTreeNodeKind.Block && n.DomainId == block.DefId);

        Assert.Equal(new[] { block.InstanceId }, _host.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        _host.Doc.Objects.UnselectAll();
    }

    [Fact]
    public void RightClickOnAScrolledTreeSelectsTheRowUnderThePointer()
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "scrolled");
        var tree = PanelHost.Tree(panel);
        var row = PanelHost.BlockRow(panel, block.DefId);
        tree.UnselectAll();
        tree.ScrollOffset = 20 * tree.VisibleRows.ToList().IndexOf(row);   // the row scrolled up under the header
        try
        {
            tree.PerformMouseDown(new MouseEventArgs(MouseButtons.Alternate, Keys.None, new Eto.Drawing.PointF(10, 30)));
        }
        finally
        {
            tree.ScrollOffset = 0;
        }

        Assert.Same(row, tree.SelectedItem);
        _host.Doc.Objects.UnselectAll();
    }

    [Fact]
    public void InspectorInfoDescribesTheSelectedSplatAndBlockRows()
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "info", 12);
        var inspector = PanelHost.Inspector(panel);

        PanelHost.Select(panel, n => n.RhinoObjectId == block.ProxyId(_host.Doc));
        Assert.Equal("Loaded", PanelHost.Info(inspector, "Status:"));
        Assert.Equal("12", PanelHost.Info(inspector, "Splats:"));
        Assert.Equal(block.Path, PanelHost.Info(inspector, "Path:"));

        _host.Doc.Objects.AddInstanceObject(_host.Doc.InstanceDefinitions.FindId(block.DefId).Index, Transform.Translation(5, 0, 0));
        PanelHost.Select(panel, n => n.NodeKind == KrillTreeNodeKind.Block && n.DomainId == block.DefId);
        Assert.Equal("1 item", PanelHost.Info(inspector, "Children:"));
        Assert.Equal("2", PanelHost.Info(inspector, "Instances:"));
    }

    [Fact]
    public void InspectorTabsFollowTheRowKindAndTheExperimentalSwitch()
    {
        KrillExperimentalFeatures.RelightEnabled = false;   // the plug-in settings may hold it on from an earlier start
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "tabs");
        Guid cutter = PanelHost.AddCutter(_host.Doc);
        var inspector = PanelHost.Inspector(panel);
        var appearance = PanelHost.ButtonByTip(inspector, "Appearance (colour grade / presets / false colour)");
        var shadow = PanelHost.ButtonByTip(inspector, "Shadow / relight settings");

        PanelHost.Select(panel, n => n.RhinoObjectId == cutter);
        Assert.False(appearance.Enabled);
        Assert.False(shadow.Visible);

        PanelHost.Select(panel, n => n.NodeKind == KrillTreeNodeKind.Block && n.DomainId == block.DefId);
        Assert.True(appearance.Enabled);
        using (PanelHost.Experimental())
            Assert.True(shadow.Visible && shadow.Enabled);
        Assert.False(shadow.Visible);
    }

    [Fact]
    public void VolumeViewportCheckboxWritesTheViewportMaskUndoably()
    {
        var panel = PanelHost.Open();
        Guid cutter = PanelHost.AddCutter(_host.Doc);
        PanelHost.Select(panel, n => n.RhinoObjectId == cutter);
        var box = PanelHost.All(PanelHost.Inspector(panel)).OfType<CheckBox>().Single(c => c.Visible && c.Text == "Perspective");
        Assert.True(box.Checked);

        box.Checked = false;

        Assert.Equal((ulong.MaxValue & ~1UL).ToString(), _host.Doc.Objects.FindId(cutter).Attributes.GetUserString("Krill_ViewportMask"));
        Assert.True(_host.Doc.Undo());
        Assert.Equal(ulong.MaxValue, KrillUserStringKeys.ReadViewportMask(_host.Doc.Objects.FindId(cutter)));
    }

    [Theory]
    [InlineData(KrillTreeNodeKind.GlobalVolumesRoot, "Add Cut Volume...|Add Crop Volume...")]
    [InlineData(KrillTreeNodeKind.SplatContainersRoot, "")]
    [InlineData(KrillTreeNodeKind.Block, "Rename|Select all instances|Insert...|Export definition only...||Delete")]
    [InlineData(KrillTreeNodeKind.SplatObject, "Rename|Relink...||Delete")]
    [InlineData(KrillTreeNodeKind.Volume, "Rename|Remove Volume...||Delete")]
    public void ContextMenuOffersTheActionsOfTheSelectedRowKind(KrillTreeNodeKind kind, string items)
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "menu");
        Guid cutter = PanelHost.AddCutter(_host.Doc);
        var tree = PanelHost.Tree(panel);
        PanelHost.Select(panel, n => n.NodeKind == kind
            && (n.DomainId == block.DefId || n.RhinoObjectId == block.ProxyId(_host.Doc) || n.RhinoObjectId == cutter || n.Parent == null));

        tree.ContextMenu.Show(tree);

        Assert.Equal(items, string.Join("|", tree.ContextMenu.Items.Select(i => i.Text)));
    }

    [Fact]
    public void ContextMenuOffersRestoreWithTheCountOfDeletedSplats()
    {
        var panel = PanelHost.Open();
        var block = PanelHost.Import(_host.Doc, "restore");
        KrillSplatMaskEditor.HideSplats(_host.Doc, block.Splat(_host.Doc), new uint[] { 1, 3, 4 });
        var tree = PanelHost.Tree(panel);
        PanelHost.Select(panel, n => n.RhinoObjectId == block.ProxyId(_host.Doc));

        tree.ContextMenu.Show(tree);

        Assert.Contains("Restore deleted splats (3)", tree.ContextMenu.Items.Select(i => i.Text));
    }

    [Fact]
    public void AboutShowsTheAgreementInViewModeAndRecordsNothing()
    {
        var panel = PanelHost.Open();
        EulaDialog shown = null;
        Dialog.ModalUser = d =>
        {
            shown = d as EulaDialog;
            PanelHost.Press(PanelHost.All(d).OfType<Button>().Single(b => b.Text == "Accept and Use Krill"));
        };
        try
        {
            string output = PanelHost.Press(PanelHost.ButtonByTip(panel, "About"));

            Assert.Equal("", output);
        }
        finally
        {
            Dialog.ModalUser = null;
        }
        Assert.Equal("Obtania Agreement", shown?.Title);
        Assert.Empty(PanelHost.All(shown).OfType<CheckBox>());
        Assert.True(shown.Result);
        Assert.False(EulaGate.HasStoredAcceptance());
    }

    [Fact]
    public void LegacyBannerShowsForAnOldKrillDocumentWithNoBlocks()
    {
        var panel = PanelHost.Open();
        var banner = PanelHost.All(panel).OfType<Label>().Single(l => l.Text.Contains("Legacy Krill document format"));
        var legacy = RhinoDoc.Create();
        try
        {
            legacy.Strings.SetString("Krill_Folders", "Scans");
            panel.RefreshSplatList();
            Assert.True(banner.Visible);
        }
        finally
        {
            legacy.Close();
            RhinoDoc.ActiveDoc = _host.Doc;
            panel.RefreshSplatList();
        }
        Assert.False(banner.Visible);
    }

    [Fact]
    public void AcceptModeAgreeNeedsTheBoxAndThePhraseAndRecordsNothingItself()
    {
        var dialog = new EulaDialog(EulaDialog.DialogMode.Accept);
        var buttons = PanelHost.All(dialog).OfType<Button>().ToList();
        var agree = buttons.Single(b => b.Text.StartsWith("Agree"));
        var box = PanelHost.All(dialog).OfType<CheckBox>().Single();
        var phrase = PanelHost.All(dialog).OfType<TextBox>().Single();

        phrase.Text = " hooli ";
        Assert.False(agree.Enabled);
        box.Checked = true;
        Assert.True(agree.Enabled);
        phrase.Text = "Hooly";
        Assert.False(agree.Enabled);

        PanelHost.Press(buttons.Single(b => b.Text == "Decline"));
        Assert.False(dialog.Result);
        phrase.Text = "Hooli";
        PanelHost.Press(agree);
        Assert.True(dialog.Result);
        Assert.False(EulaGate.HasStoredAcceptance());
        Assert.True(EulaGate.IsAccepted); // the suspension flag, under its misleading name: still suspended
    }

    [Fact]
    public void ExportOptionsDialogReturnsTheChosenScopeVolumesUnitAndDeletedToggle()
    {
        var type = typeof(ExportPlyCommand).GetNestedType("ExportOptionsDialog", System.Reflection.BindingFlags.NonPublic);
        // As the command builds it (selection scope, no volume mode, metres, definition-only not allowed),
        // for a selection with volumes and deleted splats.
        var dialog = (Dialog<bool>)Activator.CreateInstance(type,
            ExportPlyScope.Selection, ExportPlyVolumeMode.None, UnitSystem.Meters, true, false, true);
        var radios = PanelHost.All(dialog).OfType<RadioButton>().ToList();
        Assert.False(radios.Single(r => r.Text.StartsWith("Definition only")).Enabled);

        radios.Single(r => r.Text == "Global volumes only").Checked = true;
        PanelHost.All(dialog).OfType<CheckBox>().Single(c => c.Text == "Export deleted splats").Checked = true;
        PanelHost.All(dialog).OfType<DropDown>().Single().SelectedKey = "Feet";
        PanelHost.Press(PanelHost.All(dialog).OfType<Button>().Single(b => b.Text == "Export…"));

        Assert.True(dialog.Result);
        object Chosen(string name) => type.GetProperty(name).GetValue(dialog);
        Assert.Equal(ExportPlyScope.Selection, Chosen("SelectedScope"));
        Assert.Equal(ExportPlyVolumeMode.Global, Chosen("SelectedVolumeMode"));
        Assert.Equal(UnitSystem.Feet, Chosen("SelectedUnit"));
        Assert.Equal(false, Chosen("SelectedExcludeDeleted"));
    }
}

/// <summary>The host's side of the panel: opening it, finding its controls and rows, and setting up a scene.</summary>
internal static class PanelHost
{
    internal sealed record Block(string Name, string Path, Guid DefId, Guid InstanceId)
    {
        // The proxy is re-baked (a new object) when masks or volumes change; look it up each time.
        public SplatObject Splat(RhinoDoc doc) => SplatObjectManager.ForDoc(doc).GetAllObjects().Single(s => s.DefId == DefId && !s.IsDeleted);
        public Guid ProxyId(RhinoDoc doc) => Splat(doc).ProxyObjectId;
    }

    internal static KrillPanel Open()
    {
        Panels.OpenPanel(typeof(KrillPanel).GUID);
        return Panels.GetPanel<KrillPanel>();
    }

    internal static Block Import(RhinoDoc doc, string prefix, int count = 10)
    {
        string path = KrillHost.WritePly(count, prefix + Guid.NewGuid().ToString("N")[..8]);
        Assert.True(ImportPlyCommand.ImportPlyFile(path, doc));
        var splat = SplatObjectManager.ForDoc(doc).GetAllObjects().Single(s => s.FilePath == path);
        var instance = doc.InstanceDefinitions.FindId(splat.DefId).GetReferences(0).Single();
        return new Block(System.IO.Path.GetFileNameWithoutExtension(path), path, splat.DefId, instance.Id);
    }

    /// <summary>A closed box made a global cut volume by the ungated KrillAddCutter command.</summary>
    internal static Guid AddCutter(RhinoDoc doc)
    {
        Guid id = doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(-1, -1, -1), new Point3d(1, 1, 1))));
        doc.Objects.UnselectAll();
        doc.Objects.Select(id);
        Assert.Contains("added 1 global cut volume", KrillHost.Run("_KrillAddCutter"));
        doc.Objects.UnselectAll();
        doc.Views.Redraw();
        return id;
    }

    internal static IEnumerable<Control> All(Control control)
    {
        yield return control;
        foreach (var child in control.Controls)
            foreach (var c in All(child))
                yield return c;
    }

    internal static Button ButtonByTip(Control root, string tip) => All(root).OfType<Button>().Single(b => b.ToolTip == tip);

    /// <summary>Presses the button as the user does and returns what went to the command line.</summary>
    internal static string Press(Button button)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            button.PerformClick();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString();
    }

    internal static TreeGridView Tree(KrillPanel panel) => All(panel).OfType<TreeGridView>().Single();

    internal static KrillInspectorPanel Inspector(KrillPanel panel) => All(panel).OfType<KrillInspectorPanel>().Single();

    internal static KrillTreeNode Row(KrillPanel panel, Func<KrillTreeNode, bool> match)
    {
        IEnumerable<KrillTreeNode> Walk(IEnumerable<ITreeGridItem> items) =>
            items.Cast<KrillTreeNode>().SelectMany(n => new[] { n }.Concat(Walk(n.Children)));
        var all = Walk(Tree(panel).DataStore).ToList();
        return all.FirstOrDefault(match) ?? throw new Exception(string.Join("\n", all.Select(n => $"{n.NodeKind} {n.DisplayName} {n.RhinoObjectId} {n.DomainId}")));
    }

    /// <summary>The user clicks a row (the viewport's selection already drawn, as on screen).</summary>
    internal static KrillTreeNode Select(KrillPanel panel, Func<KrillTreeNode, bool> match)
    {
        RhinoDoc.ActiveDoc.Objects.UnselectAll();
        RhinoDoc.ActiveDoc.Views.Redraw();
        var row = Row(panel, match);
        Tree(panel).SelectedItem = row;
        return row;
    }

    internal static KrillTreeNode BlockRow(KrillPanel panel, Guid defId) =>
        Row(panel, n => n.NodeKind == KrillTreeNodeKind.Block && n.DomainId == defId);

    /// <summary>The value beside a caption in the inspector's Info table.</summary>
    internal static string Info(KrillInspectorPanel inspector, string caption)
    {
        var row = All(inspector).OfType<TableLayout>().SelectMany(t => t.Rows)
            .Single(r => r.Cells.Count == 2 && (r.Cells[0].Control as Label)?.Text == caption);
        var value = (Label)row.Cells[1].Control;
        return value.Visible ? value.Text : null;
    }

    /// <summary>Experimental features on (the KrillExperimental command) until disposed.</summary>
    internal static IDisposable Experimental()
    {
        if (!KrillExperimentalFeatures.RelightEnabled)
            KrillHost.Run("_KrillExperimental");
        Assert.True(KrillExperimentalFeatures.RelightEnabled);
        return new Off();
    }

    private sealed class Off : IDisposable
    {
        public void Dispose()
        {
            KrillHost.Run("_KrillExperimental");
            Assert.False(KrillExperimentalFeatures.RelightEnabled);
        }
    }
}
