/*
 * Shows and edits relight shadow settings for the bound organizer node. BindNode picks a mode and
 * target, and SyncFromState copies stored values into the controls while _updating is set. Control
 * events then run OnValueChanged or OnEnabledChanged, which turn slider integers back into floats
 * and write them either to KrillRelightState or to the proxy's override record. In per-object mode
 * only values that differ from the current globals are stored. OnReset restores fixed defaults or
 * clears the overrides, then resyncs, and each path that writes state then redraws the active
 * document's views.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Krill.Data;
using Krill.Rendering.Relight;
using Rhino;

namespace Krill.UI;

/// <summary>
/// The page is bound to the current selection: with a Krill block selected
/// it shows that object's proxy-pass settings (seeded/cleared against the
/// global defaults); with the Krill Blocks root selected it shows the
/// global defaults. The controls write straight through to the per-object
/// overrides / the global relight state — no apply/cancel step.
/// </summary>
public sealed class KrillRelightSettingsView : Panel
{
    /// <summary>
    /// None means no target: the controls are hidden and the handlers write nothing. Global writes
    /// to KrillRelightState. PerObject writes override records keyed by _proxyObjectId.
    /// </summary>
    private enum Mode
    {
        None,
        Global,
        PerObject
    }

    private Mode _mode = Mode.None;
    /// <summary>
    /// Stays Empty outside PerObject mode, and every per-object write or clear is skipped while it
    /// is Empty.
    /// </summary>
    private Guid _proxyObjectId = Guid.Empty;
    private string _objectName = "";
    /// <summary>
    /// Set while SyncFromState assigns control values, so the ValueChanged and CheckedChanged
    /// events those assignments raise are not written back as user edits.
    /// </summary>
    private bool _updating;

    private readonly Label _empty;
    private readonly StackLayout _controls;
    private readonly Label _header;
    private readonly Label _modified;
    private readonly CheckBox _enabledBox;
    private readonly Slider _blend;
    private readonly Label _blendVal;
    private readonly DropDown _castMode;
    private readonly DropDown _shadowRes;
    private readonly Slider _seal;
    private readonly Label _sealVal;
    private readonly Slider _ao;
    private readonly Label _aoVal;
    private readonly Slider _drop;
    private readonly Label _dropVal;
    private readonly Slider _bias;
    private readonly Label _biasVal;
    private readonly Button _reset;
    /// <summary>
    /// Held as fields so SetRowVisible can hide these two rows when a block is bound.
    /// </summary>
    private TableRow _castRow;
    private TableRow _shadowResRow;

    public KrillRelightSettingsView()
    {
        _empty = new Label { Text = "Select a Krill block (or “Krill Blocks” for global settings)." };
        _header = new Label { Font = SystemFonts.Bold(9f) };
        _modified = new Label { Text = "", TextColor = Colors.Orange, Font = SystemFonts.Bold(8f) };
        _enabledBox = new CheckBox { Text = "Relight enabled" };
        // Slider scales: blend, seal and drop use hundredths (0–100 is 0.00–1.00), AO uses
        // hundredths up to 2.00, and bias uses thousandths (0–50 is 0.000–0.050).
        _blend = new Slider { MinValue = 0, MaxValue = 100, TickFrequency = 25 };
        _blendVal = new Label();
        _castMode = new DropDown();
        _castMode.Items.Add("Rhino only");
        _castMode.Items.Add("Blend");
        _castMode.Items.Add("Krill unified");
        // Item order must match both index mappings below: 0 is 1024, 1 is 2048, 2 is 4096 and 3
        // is 8192, and 4096 is the fallback both ways.
        _shadowRes = new DropDown();
        _shadowRes.Items.Add("1024");
        _shadowRes.Items.Add("2048");
        _shadowRes.Items.Add("4096");
        _shadowRes.Items.Add("8192");
        _seal = new Slider { MinValue = 0, MaxValue = 100, TickFrequency = 25 };
        _sealVal = new Label();
        _ao = new Slider { MinValue = 0, MaxValue = 200, TickFrequency = 50 };
        _aoVal = new Label();
        _drop = new Slider { MinValue = 0, MaxValue = 100, TickFrequency = 25 };
        _dropVal = new Label();
        _bias = new Slider { MinValue = 0, MaxValue = 50, TickFrequency = 10 };
        _biasVal = new Label();
        _reset = new Button { Text = "Reset to global" };

        _enabledBox.CheckedChanged += (_, _) => OnEnabledChanged();
        _blend.ValueChanged += (_, _) => OnValueChanged();
        _castMode.SelectedIndexChanged += (_, _) => OnValueChanged();
        _shadowRes.SelectedIndexChanged += (_, _) => OnValueChanged();
        _seal.ValueChanged += (_, _) => OnValueChanged();
        _ao.ValueChanged += (_, _) => OnValueChanged();
        _drop.ValueChanged += (_, _) => OnValueChanged();
        _bias.ValueChanged += (_, _) => OnValueChanged();
        _reset.Click += (_, _) => OnReset();

        // Cast mode / shadow resolution mean nothing per object — keep
        // these rows separate so the per-object view can hide them.
        _castRow = new TableRow(
            new TableCell(new Label { Text = "Cast" }),
            new TableCell(_castMode, true));
        _shadowResRow = new TableRow(
            new TableCell(new Label { Text = "Shadow res" }),
            new TableCell(_shadowRes, true));

        TableLayout layout = new TableLayout
        {
            Spacing = new Size(6, 3),
            Rows =
            {
                new TableRow(new TableCell(new Label { Text = "Blend" }), new TableCell(_blend, true), new TableCell(_blendVal)),
                _castRow,
                _shadowResRow,
                new TableRow(new TableCell(new Label { Text = "Seal fill" }), new TableCell(_seal, true), new TableCell(_sealVal)),
                new TableRow(new TableCell(new Label { Text = "AO strength" }), new TableCell(_ao, true), new TableCell(_aoVal)),
                new TableRow(new TableCell(new Label { Text = "Shadow drop" }), new TableCell(_drop, true), new TableCell(_dropVal)),
                new TableRow(new TableCell(new Label { Text = "Self-shadow bias" }), new TableCell(_bias, true), new TableCell(_biasVal))
            }
        };
        Label warning = new Label
        {
            Text = "⚠  Relightable splats is an experimental feature — still in development.",
            TextColor = Colors.Orange,
            Font = new Font(SystemFonts.Default().Family, 8f, FontStyle.Italic),
            Wrap = WrapMode.Word
        };
        _controls = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Padding = new Padding(2),
            Items =
            {
                warning,
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { new StackLayoutItem(_header, true), _modified } },
                _enabledBox,
                layout,
                _reset
            }
        };

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            Padding = new Padding(2, 4, 2, 2),
            Items = { _empty, _controls }
        };

        // Nothing is bound until BindNode runs, so the panel starts with the hint label and no
        // writable target.
        ShowEmpty();
    }

    /// <summary>True when the selected organizer node has relight settings (global root or a block).</summary>
    public static bool IsRelevant(KrillTreeNode node)
    {
        // Matches the two node kinds BindNode accepts; any other kind shows the empty state.
        return node is not null &&
               (node.NodeKind == KrillTreeNodeKind.Block || node.NodeKind == KrillTreeNodeKind.SplatContainersRoot);
    }

    public void ShowEmpty()
    {
        _mode = Mode.None;
        _proxyObjectId = Guid.Empty;
        _empty.Visible = true;
        _controls.Visible = false;
    }

    public void BindNode(KrillTreeNode node)
    {
        if (node is null)
        {
            ShowEmpty();
            return;
        }
        if (node.NodeKind == KrillTreeNodeKind.SplatContainersRoot)
        {
            _mode = Mode.Global;
            _proxyObjectId = Guid.Empty;
            _objectName = "Krill Blocks";
        }
        else if (node.NodeKind == KrillTreeNodeKind.Block)
        {
            _mode = Mode.PerObject;
            // Resolved live from the block's DomainId rather than taken from the node.
            _proxyObjectId = ResolveProxyIdForDef(node.DomainId);
            _objectName = string.IsNullOrEmpty(node.DisplayName) ? "Krill block" : node.DisplayName;
            // No active document, or no undeleted splat object for this def, leaves nothing valid
            // to edit, so the panel falls back to the empty state.
            if (_proxyObjectId == Guid.Empty)
            {
                ShowEmpty();
                return;
            }
        }
        else
        {
            ShowEmpty();
            return;
        }
        _empty.Visible = false;
        _controls.Visible = true;
        // Runs after the mode and target are set, because SyncFromState branches on _mode and
        // reads overrides for _proxyObjectId.
        SyncFromState();
    }

    /// <summary>
    /// The organizer tree bakes proxy ids at build time, but an instance-only
    /// add bakes a fresh proxy onto the shared def without rebuilding
    /// the tree's baked node copy — so the tree's ProxyObjectId can be stale
    /// and per-object relight edits would write to a dead pass-through.
    /// Look the current proxy up live from the splat objects instead.
    /// </summary>
    private static Guid ResolveProxyIdForDef(Guid defId)
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc is null || defId == Guid.Empty)
        {
            return Guid.Empty;
        }
        // The first undeleted object whose DefId matches wins, so when several objects share a
        // def, enumeration order picks the proxy.
        foreach (SplatObject sov in SplatObjectManager.ForDoc(doc).GetAllObjects())
        {
            if (!(sov is null) && !sov.IsDeleted && sov.DefId == defId)
            {
                return sov.ProxyObjectId;
            }
        }
        return Guid.Empty;
    }

    private KrillRelightObjectOverrides ReadOverrides()
    {
        return KrillRelightObjectOverrides.Read(RhinoDoc.ActiveDoc, _proxyObjectId);
    }

    private void SyncFromState()
    {
        _updating = true;
        try
        {
            bool global = _mode == Mode.Global;
            // The enable box and the cast and shadow-resolution rows apply only to the global
            // state, so they are hidden per object.
            _enabledBox.Visible = global;
            _reset.Text = global ? "Reset to defaults" : "Reset to global";
            SetRowVisible(_castRow, global);
            SetRowVisible(_shadowResRow, global);

            float blend;
            float seal;
            float ao;
            float drop;
            float bias;
            if (global)
            {
                _header.Text = "Global shadow settings";
                _modified.Text = "";
                _enabledBox.Checked = KrillRelightState.RelightEnabled;
                blend = KrillRelightState.BlendFactor;
                seal = KrillRelightState.SealFillStrength;
                ao = KrillRelightState.AoStrengthScale;
                drop = KrillRelightState.ShadowMaxDrop;
                bias = KrillRelightState.ProxySelfShadowBias;
            }
            else
            {
                KrillRelightObjectOverrides o = ReadOverrides();
                _header.Text = _objectName + " — shadow settings";
                // Shows the Effective* values from the override record, and marks the block
                // "(modified)" when it stores any override.
                _modified.Text = o.HasAnyOverride ? "(modified)" : "";
                blend = o.EffectiveBlendFactor;
                seal = o.EffectiveSealFillStrength;
                ao = o.EffectiveAoStrengthScale;
                drop = o.EffectiveShadowMaxDrop;
                bias = o.EffectiveProxySelfShadowBias;
            }
            // Floats are scaled to slider integers and pinned to each slider's range. For example,
            // blend 0.73 becomes 73, bias 0.025 becomes 25, and AO 2.5 pins to 200 while its label
            // still reads "2.50".
            _blend.Value = Clamp(blend * 100f, 0, 100);
            _blendVal.Text = blend.ToString("F2");
            // Cast mode and shadow size always come from the global state, even in per-object mode
            // where their rows are hidden.
            _castMode.SelectedIndex = Math.Clamp(KrillRelightState.CastMode, 0, 2);
            // A size with no dropdown entry, such as 3000, displays as 4096, and the next global
            // edit writes 4096 back.
            _shadowRes.SelectedIndex = KrillRelightState.ShadowMapSize switch
            {
                1024 => 0,
                2048 => 1,
                8192 => 3,
                _ => 2
            };
            _seal.Value = Clamp(seal * 100f, 0, 100);
            _sealVal.Text = seal.ToString("F2");
            _ao.Value = Clamp(ao * 100f, 0, 200);
            _aoVal.Text = ao.ToString("F2");
            _drop.Value = Clamp(drop * 100f, 0, 100);
            _dropVal.Text = drop.ToString("F2");
            _bias.Value = Clamp(bias * 1000f, 0, 50);
            _biasVal.Text = bias.ToString("F3");
        }
        finally
        {
            // The guard is cleared even if reading the state throws, so later user edits are not
            // silently ignored.
            _updating = false;
        }
    }

    private static int Clamp(float v, int lo, int hi)
    {
        // Clamps first and then rounds: 99.6 becomes 100, and -5 becomes 0.
        return (int)Math.Round(Math.Min(hi, Math.Max(lo, v)));
    }

    private static void SetRowVisible(TableRow row, bool visible)
    {
        if (row?.Cells is null)
        {
            return;
        }
        foreach (TableCell cell in row.Cells)
        {
            if (!(cell.Control is null))
            {
                cell.Control.Visible = visible;
            }
        }
    }

    private void OnEnabledChanged()
    {
        // Only global mode has an enable flag; the box is also hidden per object.
        if (_updating || _mode != Mode.Global)
        {
            return;
        }
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }
        bool on = _enabledBox.Checked == true;
        // Returns early when the state already matches, so OnToggled does not run for a state that
        // has not changed.
        if (on == KrillRelightState.RelightEnabled)
        {
            return;
        }
        KrillRelightState.RelightEnabled = on;
        KrillRelightSubsystems.OnToggled(doc, on);
        doc.Views.Redraw();
    }

    private void OnValueChanged()
    {
        if (_updating)
        {
            return;
        }
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        // Every control is read, not just the one that changed, so each edit rewrites the full
        // set. A selection index of -1 becomes cast mode 0 and size 4096.
        float blend = _blend.Value / 100f;
        int castMode = Math.Clamp(_castMode.SelectedIndex, 0, 2);
        int shadowRes = _shadowRes.SelectedIndex switch
        {
            0 => 1024,
            1 => 2048,
            3 => 8192,
            _ => 4096
        };
        float seal = _seal.Value / 100f;
        float ao = _ao.Value / 100f;
        float drop = _drop.Value / 100f;
        float bias = _bias.Value / 1000f;

        // The labels are refreshed even in None mode, where nothing else is written.
        _blendVal.Text = blend.ToString("F2");
        _sealVal.Text = seal.ToString("F2");
        _aoVal.Text = ao.ToString("F2");
        _dropVal.Text = drop.ToString("F2");
        _biasVal.Text = bias.ToString("F3");

        if (_mode == Mode.Global)
        {
            KrillRelightState.BlendFactor = blend;
            KrillRelightState.CastMode = castMode;
            KrillRelightState.AoStrengthScale = ao;
            KrillRelightState.ShadowMaxDrop = drop;
            KrillRelightState.ProxySelfShadowBias = bias;
            SetEngineSeal(seal);
            SetEngineShadowRes(shadowRes);
            KrillRelightTelemetry.Invalidate();
        }
        else if (_mode == Mode.PerObject && _proxyObjectId != Guid.Empty)
        {
            // The record is rebuilt from all sliders, and each field is null when it is within
            // 1e-4 of the current global. Sliders quantize, so a global seal of 0.333 reads back
            // as 0.33; that differs by 0.003, so editing any other slider stores seal 0.33 as an
            // override.
            KrillRelightObjectOverrides o = new KrillRelightObjectOverrides
            {
                BlendFactor = Diff(blend, KrillRelightState.BlendFactor),
                SealFillStrength = Diff(seal, KrillRelightState.SealFillStrength),
                AoStrengthScale = Diff(ao, KrillRelightState.AoStrengthScale),
                ShadowMaxDrop = Diff(drop, KrillRelightState.ShadowMaxDrop),
                ProxySelfShadowBias = Diff(bias, KrillRelightState.ProxySelfShadowBias)
            };
            o.Write(doc, _proxyObjectId);
            // The marker follows the record just written, so dragging a slider back to the global
            // value clears "(modified)".
            _modified.Text = o.HasAnyOverride ? "(modified)" : "";
            KrillRelightTelemetry.Invalidate();
        }
        doc.Views.Redraw();
    }

    private void OnReset()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }
        if (_mode == Mode.Global)
        {
            // Fixed defaults for everything on the page except RelightEnabled, which reset leaves
            // as it is.
            KrillRelightState.BlendFactor = 1.0f;
            KrillRelightState.CastMode = 2;
            KrillRelightState.AoStrengthScale = 0f;
            KrillRelightState.ShadowMaxDrop = 0.30f;
            KrillRelightState.ProxySelfShadowBias = 0.025f;
            SetEngineSeal(1.0f);
            SetEngineShadowRes(4096);
            KrillRelightTelemetry.Invalidate();
        }
        else if (_mode == Mode.PerObject && _proxyObjectId != Guid.Empty)
        {
            // With the overrides removed, the SyncFromState call below shows the block's effective
            // values again.
            KrillRelightObjectOverrides.Clear(doc, _proxyObjectId);
            KrillRelightTelemetry.Invalidate();
        }
        // The controls do not track state on their own, so they are reloaded here. _updating stops
        // the value events this raises from writing back.
        SyncFromState();
        doc.Views.Redraw();
    }

    private static float? Diff(float value, float global)
    {
        // Returns null to mean "no override". For example, 0.30 against a global of 0.30 gives
        // null, and 0.25 gives 0.25.
        return Math.Abs(value - global) > 1e-4f ? value : (float?)null;
    }

    private static void SetEngineSeal(float strength)
    {
        KrillRelightState.SealFillStrength = strength;
    }

    private static void SetEngineShadowRes(int size)
    {
        KrillRelightState.ShadowMapSize = size;
    }
}
