/*
 * Shows and edits the appearance of splat blocks in a Rhino panel. Edits go to session state
 * (global), a block's proxy object, or one viewport instance. BindNode picks the mode from the
 * selected tree node, and SyncFromState loads the matching document values into the controls while
 * the _updating guard is set. Every user edit funnels into OnValueEdited, which pushes a live
 * preview to KrillAppearanceRuntime, redraws, and restarts a quiet-period timer. When that timer
 * fires, CommitPendingEdit writes the settings to the document. Block writes keep only values that
 * differ from each row's neutral, while instance writes keep only values that differ from the
 * block's. Selection changes, resets and preset saving all commit any pending preview first, so an
 * edit always lands on the target it was made for.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Krill.Data;
using Krill.Rendering;
using R = Rhino;

namespace Krill.UI;

/// <summary>
/// Per-object / global appearance sliders (tonemap, SH on/off, false colour).
/// Global: false colour and SH streaming (session state); both write live.
/// Per-block / per-instance: KrillAppearanceRuntime preview while dragging, written to the document on commit.
/// </summary>
public sealed class KrillAppearanceSettingsView : Panel
{
    /// <summary>
    /// One tunable parameter. The slider holds the value times SliderScale as an integer, and the
    /// stepper holds the float itself. Caption stays null until Row assigns it.
    /// </summary>
    private sealed class ParamRow
    {
        public Slider Slider = null!;
        public NumericStepper Stepper = null!;
        public Label Caption = null!;
        /// <summary>
        /// Value that counts as "unset": Diff drops any value within 0.0001 of it, and SetRow shows
        /// it when the stored value is null.
        /// </summary>
        public float Neutral;
        /// <summary>
        /// Slider units per parameter unit. With scale 100, an exposure of 1.25 sits at slider
        /// position 125.
        /// </summary>
        public float SliderScale;
    }

    /// <summary>
    /// None shows only the empty hint; Global edits session-wide state; PerObject edits the block's
    /// proxy object; PerInstance edits one placed copy's overrides.
    /// </summary>
    private enum Mode { None, Global, PerObject, PerInstance }

    /// <summary>Caption tint when a value is overridden at the instance: the one accent colour.</summary>
    private static readonly Color OverrideAccent = KrillIcons.AccentColor;

    /// <summary>
    /// Captions follow the Rhino theme text colour, falling back to Eto's control text colour.
    /// </summary>
    private static Color ThemeTextColor
    {
        // Reads the Rhino enabled-text paint colour and copies its byte channels into an Eto
        // colour. Any exception from that lookup yields the Eto control-text colour instead.
        get
        {
            try
            {
                var c = Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                    Rhino.ApplicationSettings.PaintColor.TextEnabled);
                return Color.FromArgb(c.R, c.G, c.B, c.A);
            }
            catch { return SystemColors.ControlText; }
        }
    }

    /// <summary>
    /// Quiet period before a drag is written to the document. Each edit restarts the countdown, so
    /// a commit happens 0.4 s after the last change.
    /// </summary>
    private const double CommitDelaySeconds = 0.4;
    private Mode _mode = Mode.None;
    /// <summary>
    /// Document object whose attributes hold the block's settings; Guid.Empty when no block is
    /// bound.
    /// </summary>
    private Guid _proxyObjectId = Guid.Empty;
    /// <summary>
    /// Instance reference edited in PerInstance mode; Guid.Empty in every other mode.
    /// </summary>
    private Guid _irefId = Guid.Empty;
    private string _objectName = "";
    /// <summary>
    /// Re-entrancy guard. It is set while code writes the controls itself, so change handlers skip
    /// programmatic updates and do not start a preview or a commit.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Created on the first edit and reused after that. Stop followed by Start restarts it.
    /// </summary>
    private UITimer? _commitTimer;

    private readonly Label _header;
    private readonly Label _modified;
    private readonly DropDown _falseColor;
    private readonly CheckBox _shMaster;
    private readonly StackLayout _globalSection;
    private readonly DropDown _preset;
    private readonly Button _savePreset;
    private readonly Button _managePresets;

    // Tonal
    private readonly ParamRow _exposure;
    private readonly ParamRow _contrast;
    private readonly ParamRow _gamma;
    // Colour
    private readonly ParamRow _wbTemp;
    private readonly ParamRow _wbTint;
    private readonly ParamRow _saturation;
    private readonly ParamRow _vibrance;
    // Presentation
    private readonly ParamRow _colorizeAmount;
    private readonly HueStrip _hueStrip;
    private readonly ColorSwatch _colorizeSwatch;
    /// <summary>
    /// Picked colorize colour and the single source for the swatch, the hue strip and the stored
    /// hex. This starting value is kept until a stored hex replaces it.
    /// </summary>
    private Color _colorizeValue = Color.FromArgb(46, 93, 158, 255);
    private readonly ParamRow _monochrome;
    private readonly ParamRow _opacity;
    private readonly DropDown _shOverride;

    private readonly Label _colorizeCaption;
    private readonly Label _shCaption;
    private readonly StackLayout _perBlockSection;
    private readonly Button _resetTonal;
    private readonly Button _resetColour;
    private readonly Button _resetPresentation;
    private readonly Button _resetAll;
    private readonly Label _empty;

    public KrillAppearanceSettingsView()
    {
        _header = new Label { Font = SystemFonts.Bold(9f, FontDecoration.None) };
        _modified = new Label { Text = "", TextColor = KrillIcons.AccentColor, Font = SystemFonts.Bold(8f, FontDecoration.None) };
        _falseColor = new DropDown();
        _shMaster = new CheckBox { Text = "Spherical Harmonics (view-dependent colour)" };
        _preset = new DropDown();
        _savePreset = new Button { Text = "Save as…" };
        _managePresets = new Button { Text = "Manage…" };
        _hueStrip = new HueStrip();
        _colorizeSwatch = new ColorSwatch();
        _shOverride = new DropDown();
        _colorizeCaption = new Label { Text = "Colorize" };
        _shCaption = new Label { Text = "Spherical Harmonics" };
        _resetTonal = new Button { Text = "Reset" };
        _resetColour = new Button { Text = "Reset" };
        _resetPresentation = new Button { Text = "Reset" };
        _resetAll = new Button { Text = "Reset all" };
        _empty = new Label { Text = "Select a Krill block (or “Krill Blocks” for global appearance)." };

        // Items are added in ModeNames order, so SelectedIndex equals the numeric mode stored in
        // KrillAppearanceState.
        foreach (string name in KrillAppearanceState.ModeNames)
            _falseColor.Items.Add(name);
        _falseColor.SelectedIndexChanged += (_, _) => OnFalseColorChanged();
        _shMaster.CheckedChanged += (_, _) => OnShMasterChanged();
        // Index 0 means inherit and index 1 means off; the settings builders test SelectedIndex ==
        // 1.
        _shOverride.Items.Add("Inherit");
        _shOverride.Items.Add("Off");
        _shOverride.SelectedIndexChanged += (_, _) => OnValueEdited();

        // Arguments are min, max, neutral, slider scale and stepper increment. For example, gamma
        // 0.2..5 with neutral 1 gives a slider range of 20..500 starting at 100.
        _exposure = MakeRow(-3f, 3f, 0f, 100, 0.1);
        _contrast = MakeRow(-1f, 1f, 0f, 100, 0.05);
        _gamma = MakeRow(0.2f, 5f, 1f, 100, 0.05);
        _wbTemp = MakeRow(-1f, 1f, 0f, 100, 0.05);
        _wbTint = MakeRow(-1f, 1f, 0f, 100, 0.05);
        _saturation = MakeRow(0f, 2f, 1f, 100, 0.05);
        _vibrance = MakeRow(-1f, 1f, 0f, 100, 0.05);
        _colorizeAmount = MakeRow(0f, 1f, 0f, 100, 0.05);
        _monochrome = MakeRow(0f, 1f, 0f, 100, 0.05);
        _opacity = MakeRow(0f, 1f, 1f, 100, 0.05);
        // Keeps the colour's saturation and lightness but forces them into a visibly chromatic
        // range. For example, a near-grey S 0.05, L 0.95 becomes S 0.75, L 0.8 at the new hue. The
        // swatch is updated directly because the strip already repainted itself.
        _hueStrip.HuePicked += hue =>
        {
            if (_updating) return;
            // Keep the current saturation/lightness; just move the hue, making sure the
            // colour is clearly chromatic rather than discarding it when it was near-grey.
            var current = new ColorHSL(_colorizeValue);
            float s = current.S < 0.1f ? 0.75f : current.S;
            float l = System.Math.Clamp(current.L, 0.2f, 0.8f);
            _colorizeValue = new ColorHSL(hue, s, l, 1f);
            _colorizeSwatch.Value = _colorizeValue;
            _colorizeSwatch.Invalidate();
            OnColorizePicked();
        };
        // Opens the modal colour dialog seeded with the current colour. Only OK replaces the
        // colour; it then resyncs both colour controls and counts as an edit.
        _colorizeSwatch.Clicked += () =>
        {
            if (_updating) return;
            var dlg = new ColorDialog { Color = _colorizeValue };
            if (dlg.ShowDialog(this) == DialogResult.Ok)
            {
                _colorizeValue = dlg.Color;
                SyncColorControls();
                OnColorizePicked();
            }
        };
        _preset.SelectedIndexChanged += (_, _) => OnPresetPicked();
        _savePreset.Click += (_, _) => OnSavePreset();
        _managePresets.Click += (_, _) => OnManagePresets();
        // Each reset button clears one group of values on the edited target; see OnGroupReset.
        _resetTonal.Click += (_, _) => OnGroupReset(tonal: true, colour: false, presentation: false);
        _resetColour.Click += (_, _) => OnGroupReset(tonal: false, colour: true, presentation: false);
        _resetPresentation.Click += (_, _) => OnGroupReset(tonal: false, colour: false, presentation: true);
        _resetAll.Click += (_, _) => OnResetAll();

        // ---- Global section ----------------------------------------------------
        _globalSection = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                Divider(),
                new Label { Text = "FALSE COLOUR (DIAGNOSTIC)", Font = SystemFonts.Bold(8f, FontDecoration.None) },
                _falseColor,
                new Label
                {
                    Text = "Session-only: replaces all colour, never saved in the file.",
                    Font = new Font(SystemFonts.Default().Family, 7.5f, FontStyle.Italic),
                    Wrap = WrapMode.Word
                },
                Divider(),
                new Label { Text = "SPHERICAL HARMONICS", Font = SystemFonts.Bold(8f, FontDecoration.None) },
                _shMaster
            }
        };

        // ---- Per-block section --------------------------------------------------
        var presetRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Items =
            {
                new StackLayoutItem(_preset, expand: true),
                _savePreset,
                _managePresets
            }
        };

        // Hue strip plus swatch (no native colour wheel in Eto WinForms).
        _colorizeCaption.Text = "  Colorize";
        // Fixed caption width, shared with every table row so the value columns line up.
        _colorizeCaption.Width = CaptionWidth;
        _colorizeCaption.ToolTip = "Blend toward one colour.";
        _hueStrip.ToolTip = "Drag for hue — live.";
        _colorizeSwatch.ToolTip = "Exact colour…";
        _shCaption.Text = "  SH";
        _shCaption.Width = CaptionWidth;
        _shCaption.ToolTip = "Spherical Harmonics — view-dependent colour.";
        _shOverride.ToolTip = _shCaption.ToolTip;
        // The value column's width tracks the +/- stepper, so the swatch and the SH dropdown
        // line up with it.
        _shOverride.Width = ValueColumnWidth;

        // All three tables use the same caption and value widths, so steppers and reset buttons
        // form one column across the sections.
        var tonalTable = BuildTable(
            HeaderRow("Tonal", _resetTonal),
            Row("Exposure", _exposure, "Brightness, photographic stops."),
            Row("Contrast", _contrast, "Contrast around mid-grey."),
            Row("Gamma", _gamma, "Tone curve. Below 1 lifts shadows."));
        var colourTable = BuildTable(
            HeaderRow("Colour", _resetColour),
            Row("WB temperature", _wbTemp, "Warm ↔ cool."),
            Row("WB tint", _wbTint, "Green ↔ magenta."),
            Row("Saturation", _saturation, "All colours equally."),
            Row("Vibrance", _vibrance, "Boosts muted colours only."));
        var presentationTable = BuildTable(
            HeaderRow("Presentation", _resetPresentation),
            new TableRow(_colorizeCaption, new TableCell(_hueStrip, true), _colorizeSwatch),
            Row("Amount", _colorizeAmount, "Colorize strength."),
            Row("Monochrome", _monochrome, "Mix toward greyscale."),
            Row("Opacity", _opacity, "Visual fade. Splats still render."),
            new TableRow(_shCaption, new TableCell(null, true), _shOverride));
        // Reset-all under the numeric columns so it lines up with the steppers.
        // The caption width spacer mirrors CaptionWidth so the value column lands where
        // the rows' steppers are; "Reset all" sits exactly above them.
        var resetAllRow = BuildTable(new TableRow(
            new Label { Width = CaptionWidth },
            new TableCell(null, true),
            _resetAll));

        // Shown in both PerObject and PerInstance modes; only the header and marker texts differ
        // between them.
        _perBlockSection = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                Divider(),
                new Label { Text = "PRESET", Font = SystemFonts.Bold(8f, FontDecoration.None) },
                presetRow,
                Divider(),
                tonalTable,
                Divider(),
                colourTable,
                Divider(),
                presentationTable,
                Divider(),
                resetAllRow
            }
        };

        // The content scrolls rather than competing for space; it is shrink-to-fit so
        // the scrollbar appears when the panel is short.
        Content = new Scrollable
        {
            Border = BorderType.None,
            ExpandContentWidth = true,
            ExpandContentHeight = false,
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Padding = new Padding(2, 4, 2, 2),
                Items =
                {
                    _empty,
                    // Object name and its modified readout side by side.
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items =
                        {
                            new StackLayoutItem(_header, expand: true),
                            _modified
                        }
                    },
                    _globalSection,
                    _perBlockSection
                }
            }
        };
        // Starts in Mode.None with only the hint visible. At this point CommitPendingEdit finds no
        // target, so it just clears any runtime preview.
        ShowEmpty();
    }

    /// <summary>
    /// Draws a one-pixel rule in the control-text colour at 25% alpha, so it contrasts with either
    /// theme.
    /// </summary>
    private static Control Divider()
    {
        // Derive the rule from the theme foreground rather than assuming a dark
        // UI tone — a hard-coded dark line is invisible on a dark Rhino theme.
        return new Panel { Height = 1, BackgroundColor = new Color(SystemColors.ControlText, 0.25f) };
    }

    // Shared column widths so the section tables line up with each other and with
    // the tonemap rows: a fixed caption column + a fixed value column. The parameter
    // rows put a slider (stretch) between them, so their steppers already share a
    // column; the narrow section rows have no slider, so these expand cells sit
    // between a fixed caption and a right-hand control (the reset button).
    private const int CaptionWidth = 105;
    private const int ValueColumnWidth = 62;

    /// <summary>
    /// Title in the caption column, an expanding empty middle, and the reset button sized to the
    /// value column so it sits above the steppers.
    /// </summary>
    private static TableRow HeaderRow(string title, Button reset)
    {
        reset.Width = ValueColumnWidth;
        reset.MinimumSize = new Size(ValueColumnWidth, 20);
        return new TableRow(
            new Label { Text = title.ToUpperInvariant(), Font = SystemFonts.Bold(8f, FontDecoration.None), Width = CaptionWidth },
            new TableCell(null, true),
            new TableCell(reset, false));
    }

    /// <summary>
    /// Stores the caption label in the ParamRow so UpdateOverrideMarkers can recolour it later. The
    /// tooltip is shared by caption, slider and stepper.
    /// </summary>
    private static TableRow Row(string caption, ParamRow row, string tooltip)
    {
        row.Caption = new Label { Text = "  " + caption, Width = CaptionWidth, ToolTip = tooltip };
        row.Slider.ToolTip = tooltip;
        row.Stepper.ToolTip = tooltip;
        return new TableRow(new TableCell(row.Caption), new TableCell(row.Slider, true), new TableCell(row.Stepper));
    }

    /// <summary>
    /// Filler cell at the right-hand value column's width, for rows that have no
    /// value control (the SH dropdown column), so they line up with steppers.
    /// </summary>
    private static TableCell ValueColumnFiller()
    {
        return new TableCell(new Panel { Width = ValueColumnWidth });
    }

    /// <summary>
    /// Builds a slider over the integer range min·scale..max·scale. TickFrequency spans that whole
    /// range; for example, exposure −3..3 at scale 100 gives −300..300 with ticks every 600. The
    /// Max(1, …) keeps the frequency at least 1.
    /// </summary>
    private ParamRow MakeRow(float min, float max, float neutral, float sliderScale, double increment)
    {
        var row = new ParamRow { Neutral = neutral, SliderScale = sliderScale };
        row.Slider = new Slider
        {
            MinValue = (int)System.Math.Round(min * sliderScale),
            MaxValue = (int)System.Math.Round(max * sliderScale),
            Value = (int)System.Math.Round(neutral * sliderScale),
            TickFrequency = System.Math.Max(1, (int)System.Math.Round((max - min) * sliderScale))
        };
        // Some platform builds still paint tick marks unless TickPlacement is None.
        // Keep the slider clean; the numeric field below is the readout.
        try
        {
            // Reflection over the handler's TickPlacement enum — avoids binding to
            // a TickPlacement type whose naming differs between Eto versions.
            var ctrl = row.Slider.ControlObject;
            // The property is set only when it exists and is an enum. Any exception is swallowed,
            // so the slider still works without it.
            var prop = ctrl?.GetType().GetProperty("TickPlacement");
            if (prop != null && prop.PropertyType.IsEnum)
                prop.SetValue(ctrl, Enum.Parse(prop.PropertyType, "None"));
        }
        catch { }
        // Float readout in parameter units, with two decimals and the same min, max and neutral as
        // the slider.
        row.Stepper = new NumericStepper
        {
            MinValue = min,
            MaxValue = max,
            Value = neutral,
            DecimalPlaces = 2,
            Increment = increment,
            Width = ValueColumnWidth
        };
        // Mirrors the slider into the stepper under the guard, so the stepper's own handler
        // returns at once. OnValueEdited runs once, after the guard is released. For example,
        // slider 125 at scale 100 sets the stepper to 1.25.
        row.Slider.ValueChanged += (_, _) =>
        {
            if (_updating) return;
            _updating = true;
            try { row.Stepper.Value = row.Slider.Value / row.SliderScale; }
            finally { _updating = false; }
            OnValueEdited();
        };
        // Mirrors the stepper into the slider with rounding: a stepper value of 0.333 at scale 100
        // puts the slider at 33. Edits still use the stepper's unrounded value.
        row.Stepper.ValueChanged += (_, _) =>
        {
            if (_updating) return;
            _updating = true;
            try { row.Slider.Value = (int)System.Math.Round(row.Stepper.Value * row.SliderScale); }
            finally { _updating = false; }
            OnValueEdited();
        };
        return row;
    }

    /// <summary>
    /// Picking a colour where the block colorizes nothing yet reads as "the control does
    /// nothing", so the strength steps up to a visible amount too.
    /// The colour is shown by the hue strip and the swatch beside it.
    /// </summary>
    private void OnColorizePicked()
    {
        // Ignored while controls are being loaded, so syncing a stored colour never bumps the
        // amount.
        if (_updating) return;
        // An amount below 0.005 counts as zero. It is raised to 0.75 under the guard so SetRow's
        // control events do not start their own edit; the single OnValueEdited below then previews
        // colour and amount together.
        if (RowValue(_colorizeAmount) < 0.005f)
        {
            _updating = true;
            try { SetRow(_colorizeAmount, 0.75f); }
            finally { _updating = false; }
        }
        OnValueEdited();
    }

    /// <summary>Keeps the swatch and the hue strip in step with the stored colour.</summary>
    private void SyncColorControls()
    {
        _colorizeSwatch.Value = _colorizeValue;
        _colorizeSwatch.Invalidate();
        // The strip marker follows the hue of the stored colour, including colours picked in the
        // dialog.
        _hueStrip.Hue = new ColorHSL(_colorizeValue).H;
        _hueStrip.Invalidate();
    }

    /// <summary>
    /// Reads the stepper rather than the slider, because the slider value is rounded to
    /// 1/SliderScale.
    /// </summary>
    private static float RowValue(ParamRow row) => (float)row.Stepper.Value;

    /// <summary>
    /// A null value shows the row's neutral. Both controls are written directly, so callers hold
    /// _updating to keep the change handlers quiet.
    /// </summary>
    private static void SetRow(ParamRow row, float? value)
    {
        float v = value ?? row.Neutral;
        row.Stepper.Value = v;
        row.Slider.Value = (int)System.Math.Round(v * row.SliderScale);
    }

    /// <summary>
    /// True for exactly the two node kinds BindNode can show: a block, or the splat containers
    /// root.
    /// </summary>
    public static bool IsRelevant(KrillTreeNode? node) =>
        node != null && (node.NodeKind == KrillTreeNodeKind.Block ||
                         node.NodeKind == KrillTreeNodeKind.SplatContainersRoot);

    /// <summary>
    /// Commits first, while _mode and the ids still name the previous target; clearing them before
    /// the commit would drop that edit.
    /// </summary>
    public void ShowEmpty()
    {
        // A selection change commits any drag-preview that hasn't timed out yet.
        CommitPendingEdit();

        _mode = Mode.None;
        _proxyObjectId = Guid.Empty;
        _irefId = Guid.Empty;
        KrillAppearanceRuntime.SetInstanceEditTarget(Guid.Empty); // nothing selected -> no instance target
        _empty.Visible = true;
        _globalSection.Visible = false;
        _perBlockSection.Visible = false;
        _header.Text = "";
        _modified.Text = "";
    }

    /// <summary>
    /// The commit must run before any field changes, so a pending edit is written to the previously
    /// bound target.
    /// </summary>
    public void BindNode(KrillTreeNode? node)
    {
        // Selecting another block flushes any drag-preview the previous one still had pending.
        CommitPendingEdit();

        if (node == null)
        {
            ShowEmpty();
            return;
        }

        // The containers root selects global mode, with no object ids and no instance edit target.
        if (node.NodeKind == KrillTreeNodeKind.SplatContainersRoot)
        {
            _mode = Mode.Global;
            _proxyObjectId = Guid.Empty;
            _irefId = Guid.Empty;
            _objectName = "Krill Blocks";
            KrillAppearanceRuntime.SetInstanceEditTarget(Guid.Empty); // block-level selection -> global
        }
        else if (node.NodeKind == KrillTreeNodeKind.Block)
        {
            // A block without a live, non-deleted splat object has no proxy to store settings on,
            // so the panel falls back to empty.
            _proxyObjectId = ResolveProxyIdForDef(node.DomainId);
            _objectName = string.IsNullOrEmpty(node.DisplayName) ? "Krill block" : node.DisplayName;
            if (_proxyObjectId == Guid.Empty)
            {
                ShowEmpty();
                return;
            }
            // A node carrying a viewport instance id means a single placed copy was picked, so
            // overrides are edited on that reference.
            if (node.ViewportIRefId != Guid.Empty)
            {
                // A copy picked in the viewport: edit that instance's overrides.
                _mode = Mode.PerInstance;
                _irefId = node.ViewportIRefId;
                // Scene caches are invalidated and views redrawn only when SetInstanceEditTarget
                // returns true.
                if (KrillAppearanceRuntime.SetInstanceEditTarget(_irefId))
                {
                    var doc = R.RhinoDoc.ActiveDoc;
                    if (doc != null)
                    {
                        KrillPlugin.GetSceneCache(doc)?.InvalidateAll();
                        doc.Views.Redraw();
                    }
                }
            }
            else
            {
                _mode = Mode.PerObject;
                _irefId = Guid.Empty;
                KrillAppearanceRuntime.SetInstanceEditTarget(Guid.Empty); // block edit -> no instance target
            }
        }
        else
        {
            ShowEmpty();
            return;
        }

        // Exactly one section is visible for the bound mode, and the hint is hidden.
        _empty.Visible = false;
        _globalSection.Visible = _mode == Mode.Global;
        _perBlockSection.Visible = _mode == Mode.PerObject || _mode == Mode.PerInstance;
        SyncFromState();
    }

    /// <summary>
    /// Linear scan for the first non-deleted splat object with this definition id. It returns
    /// Guid.Empty when there is no active document, the id is empty, or nothing matches.
    /// </summary>
    private static Guid ResolveProxyIdForDef(Guid defId)
    {
        var doc = R.RhinoDoc.ActiveDoc;
        if (doc == null || defId == Guid.Empty)
            return Guid.Empty;

        foreach (var splat in SplatObjectManager.ForDoc(doc).GetAllObjects())
        {
            if (splat != null && !splat.IsDeleted && splat.DefId == defId)
                return splat.ProxyObjectId;
        }

        return Guid.Empty;
    }

    /// <summary>
    /// Every control write below happens under _updating, so loading never fires a preview or
    /// commit. The finally clears the guard even on the early return in global mode.
    /// </summary>
    private void SyncFromState()
    {
        _updating = true;
        try
        {
            if (_mode == Mode.Global)
            {
                _header.Text = "Global appearance";
                _modified.Text = "";

                // Clamps a stored mode outside the list. For example, mode 7 with four names
                // selects index 3.
                int mode = System.Math.Clamp(KrillAppearanceState.FalseColorMode, 0, KrillAppearanceState.ModeNames.Length - 1);
                _falseColor.SelectedIndex = mode;
                _shMaster.Checked = KrillShStream.StreamEnabled;
                return;
            }

            var doc = R.RhinoDoc.ActiveDoc;
            var stored = KrillAppearanceSettings.Read(doc, _proxyObjectId);
            // Outside instance mode an empty settings object stands in, so instance-only readouts
            // have nothing to show.
            var instance = _mode == Mode.PerInstance
                ? KrillAppearanceSettings.Read(doc?.Objects.FindId(_irefId))
                : new KrillAppearanceSettings();
            // The rows show what the instance actually displays: block + its overrides.
            var effective = _mode == Mode.PerInstance
                ? KrillAppearanceSettings.MergeEffective(instance, stored)
                : stored;

            if (_mode == Mode.PerInstance)
            {
                _header.Text = _objectName + " — instance";
                // Counts the instance's own set values, giving "overrides 1 value", "overrides 3
                // values", or "(inherits block)" when the count is zero.
                int overrides = instance.CountSetValues();
                _modified.Text = overrides > 0 ? $"overrides {overrides} value{(overrides == 1 ? "" : "s")}" : "(inherits block)";
                _resetAll.Text = "Reset to block";
            }
            else
            {
                _header.Text = _objectName + " — block";
                _modified.Text = DescribeModified(effective);
                _resetAll.Text = "Reset all";
            }

            // Rows show effective values, and a null value shows the row's neutral.
            SetRow(_exposure, effective.ExposureEv);
            SetRow(_contrast, effective.Contrast);
            SetRow(_gamma, effective.Gamma);
            SetRow(_wbTemp, effective.WbTemp);
            SetRow(_wbTint, effective.WbTint);
            SetRow(_saturation, effective.Saturation);
            SetRow(_vibrance, effective.Vibrance);
            SetRow(_colorizeAmount, effective.ColorizeAmount);
            SetRow(_monochrome, effective.Monochrome);
            SetRow(_opacity, effective.OpacityMultiplier);
            // The colour is replaced only when a hex is stored; otherwise the previously held
            // colour stays in the controls.
            if (!string.IsNullOrEmpty(effective.ColorizeHex))
            {
                var (r, g, b) = KrillAppearanceSettings.ParseHexRgb(effective.ColorizeHex);
                _colorizeValue = new Color(r, g, b, 1f);
            }
            SyncColorControls();

            // An instance shows its own SH override; a block its stored one.
            bool shOff = _mode == Mode.PerInstance ? instance.ShOff : effective.ShOff;
            _shOverride.SelectedIndex = shOff ? 1 : 0;

            // Passing null in block mode returns every caption to the normal text colour.
            UpdateOverrideMarkers(_mode == Mode.PerInstance ? instance : null);
            // Runs inside the guard, so reselecting the stamped preset does not re-apply it
            // through OnPresetPicked.
            RefreshPresetList(effective.PresetLabel);
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Captions of parameters the selected instance overrides get the one accent colour;
    /// every other caption keeps the theme text colour (including after a drop back to block).
    /// </summary>
    private void UpdateOverrideMarkers(KrillAppearanceSettings? instance)
    {
        // Both colours are read once per call; the theme colour is looked up from Rhino each time
        // the property is read.
        var accent = OverrideAccent;
        var normal = ThemeTextColor;
        void Mark(ParamRow row, bool overridden)
        {
            if (row.Caption != null)
                row.Caption.TextColor = overridden ? accent : normal;
        }
        Mark(_exposure, instance?.ExposureEv != null);
        Mark(_contrast, instance?.Contrast != null);
        Mark(_gamma, instance?.Gamma != null);
        Mark(_wbTemp, instance?.WbTemp != null);
        Mark(_wbTint, instance?.WbTint != null);
        Mark(_saturation, instance?.Saturation != null);
        Mark(_vibrance, instance?.Vibrance != null);
        Mark(_colorizeAmount, instance?.ColorizeAmount != null);
        Mark(_monochrome, instance?.Monochrome != null);
        Mark(_opacity, instance?.OpacityMultiplier != null);
        _colorizeCaption.TextColor = !string.IsNullOrEmpty(instance?.ColorizeHex) ? accent : normal;
        _shCaption.TextColor = instance?.ShOff == true ? accent : normal;
    }

    /// <summary>
    /// Cases: no values and no label gives ""; values without a label give "(modified)"; a label
    /// missing from the library is shown bare; a known label shows bare when GradeEquals matches
    /// the preset and gains " (modified)" otherwise.
    /// </summary>
    private static string DescribeModified(KrillAppearanceSettings settings)
    {
        if (!settings.HasAnyValue && string.IsNullOrEmpty(settings.PresetLabel))
            return "";
        if (string.IsNullOrEmpty(settings.PresetLabel))
            return settings.HasAnyValue ? "(modified)" : "";

        var preset = KrillAppearancePresets.Find(settings.PresetLabel);
        if (preset == null)
            return settings.PresetLabel;

        return KrillAppearancePresets.GradeEquals(settings, preset.Values)
            ? settings.PresetLabel
            : settings.PresetLabel + " (modified)";
    }

    /// <summary>
    /// Index 0 is a placeholder and presets start at index 1. The first case-insensitive name match
    /// is selected; with no match the placeholder stays selected.
    /// </summary>
    private void RefreshPresetList(string? activeLabel)
    {
        _preset.Items.Clear();
        _preset.Items.Add("(choose preset)");
        int selected = 0;
        int idx = 1;
        foreach (var preset in KrillAppearancePresets.LoadAll())
        {
            _preset.Items.Add(preset.Name);
            if (!string.IsNullOrEmpty(activeLabel) &&
                string.Equals(preset.Name, activeLabel, StringComparison.OrdinalIgnoreCase))
            {
                selected = idx;
            }
            idx++;
        }
        _preset.SelectedIndex = selected;
    }

    private void OnFalseColorChanged()
    {
        // Acts only on user changes in global mode.
        if (_updating || _mode != Mode.Global)
            return;
        // A SelectedIndex of −1 (no selection) maps to mode 0. An unchanged mode returns without a
        // redraw.
        int next = System.Math.Max(0, _falseColor.SelectedIndex);
        if (next == KrillAppearanceState.FalseColorMode)
            return;
        KrillAppearanceState.FalseColorMode = next;
        // The conduit picks up the new mode on redraw.
        R.RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    private void OnShMasterChanged()
    {
        if (_updating || _mode != Mode.Global)
            return;
        // An indeterminate check state counts as off, and an unchanged state does nothing.
        bool on = _shMaster.Checked ?? false;
        if (on == KrillShStream.StreamEnabled)
            return;

        var doc = R.RhinoDoc.ActiveDoc;
        // The stream flag is set first, so the cache resets below rebuild under the new SH
        // setting.
        KrillShStream.StreamEnabled = on;

        var conduit = Krill.Conduits.SplatConduit.Instance;
        // Cached merged rows still describe the previous SH policy. Drop them before any
        // redraw path can reuse them.
        conduit?.InvalidateMergedContentForShToggle();

        // GPU data is rebuilt only when a document is open; the visibility flag and redraw still
        // run regardless.
        if (doc != null)
            conduit?.ClearCachedDataAndUpdateGpu(doc);

        conduit?.MarkNativeVisibilityDirty();
        doc?.Views.Redraw();
    }

    /// <summary>RGB hex form ("RRGGBB") of the picked colour.</summary>
    private string ColorizeHexFromPicker()
    {
        var c = _colorizeValue;
        int r = (int)System.Math.Round(c.R * 255);
        int g = (int)System.Math.Round(c.G * 255);
        int b = (int)System.Math.Round(c.B * 255);
        return $"{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Builds the block's stored form: each row is kept only if it differs from its neutral. The
    /// existing preset label is carried over so DescribeModified can report "(modified)" against
    /// it.
    /// </summary>
    private KrillAppearanceSettings SettingsFromControls()
    {
        var doc = R.RhinoDoc.ActiveDoc;
        var existing = KrillAppearanceSettings.Read(doc, _proxyObjectId);
        var settings = new KrillAppearanceSettings
        {
            ExposureEv = Diff(_exposure),
            Contrast = Diff(_contrast),
            Gamma = Diff(_gamma),
            WbTemp = Diff(_wbTemp),
            WbTint = Diff(_wbTint),
            Saturation = Diff(_saturation),
            Vibrance = Diff(_vibrance),
            ColorizeAmount = Diff(_colorizeAmount),
            Monochrome = Diff(_monochrome),
            OpacityMultiplier = Diff(_opacity),
            ShOff = _shOverride.SelectedIndex == 1,
            PresetLabel = existing.PresetLabel
        };
        // The colour is stored only with a non-neutral amount (neutral 0), so a picked colour at
        // zero strength is not saved on the block.
        if (settings.ColorizeAmount != null)
            settings.ColorizeHex = ColorizeHexFromPicker();
        return settings;
    }

    /// <summary>
    /// Instance values are stored only where they differ from the block's effective value,
    /// so a later change of the block flows through to non-overridden params. A value equal
    /// to the block's is not stored (clearing that param from the instance).
    /// </summary>
    private KrillAppearanceSettings InstanceOverridesFromControls(KrillAppearanceSettings block)
    {
        var existing = KrillAppearanceSettings.Read(R.RhinoDoc.ActiveDoc?.Objects.FindId(_irefId));
        var settings = new KrillAppearanceSettings
        {
            ExposureEv = DiffAgainst(_exposure, block.ExposureEv),
            Contrast = DiffAgainst(_contrast, block.Contrast),
            Gamma = DiffAgainst(_gamma, block.Gamma),
            WbTemp = DiffAgainst(_wbTemp, block.WbTemp),
            WbTint = DiffAgainst(_wbTint, block.WbTint),
            Saturation = DiffAgainst(_saturation, block.Saturation),
            Vibrance = DiffAgainst(_vibrance, block.Vibrance),
            ColorizeAmount = DiffAgainst(_colorizeAmount, block.ColorizeAmount),
            Monochrome = DiffAgainst(_monochrome, block.Monochrome),
            OpacityMultiplier = DiffAgainst(_opacity, block.OpacityMultiplier),
            // SH off can only be stricter than the block, never a re-enable.
            ShOff = _shOverride.SelectedIndex == 1 && !block.ShOff,
            PresetLabel = existing.PresetLabel
        };
        // The colorize colour is stored when the strength is overridden, or when it
        // differs from the block's and the strength is visible.
        string pickedHex = ColorizeHexFromPicker();
        // Compared case-insensitively against the block's hex, or "" when the block has none, so
        // any colour counts as picked then.
        bool colorPicked = !string.Equals(pickedHex, block.ColorizeHex ?? "", StringComparison.OrdinalIgnoreCase);
        // An amount at or below 0.005 hides the colour, so a differing colour alone is not stored
        // then.
        if (settings.ColorizeAmount != null || (colorPicked && RowValue(_colorizeAmount) > 0.005f))
            settings.ColorizeHex = pickedHex;
        return settings;
    }

    /// <summary>
    /// The instance's *displayed* values while a preview is active: every row, plus SH off
    /// from either the instance or the block.
    /// </summary>
    private KrillAppearanceSettings EffectiveFromControls(KrillAppearanceSettings block)
    {
        var effective = new KrillAppearanceSettings
        {
            ExposureEv = RowValue(_exposure),
            Contrast = RowValue(_contrast),
            Gamma = RowValue(_gamma),
            WbTemp = RowValue(_wbTemp),
            WbTint = RowValue(_wbTint),
            Saturation = RowValue(_saturation),
            Vibrance = RowValue(_vibrance),
            ColorizeAmount = RowValue(_colorizeAmount),
            Monochrome = RowValue(_monochrome),
            OpacityMultiplier = RowValue(_opacity),
            ColorizeHex = ColorizeHexFromPicker(),
            ShOff = _shOverride.SelectedIndex == 1 || block.ShOff
        };
        return effective;
    }

    /// <summary>
    /// Tolerance of 0.0001: an opacity of 0.99995 against neutral 1 is stored as null, which means
    /// unset.
    /// </summary>
    private static float? Diff(ParamRow row)
    {
        float value = RowValue(row);
        return System.Math.Abs(value - row.Neutral) > 0.0001f ? value : null;
    }

    /// <summary>
    /// Same tolerance as Diff, but measured from the block's value when it has one.
    /// </summary>
    private static float? DiffAgainst(ParamRow row, float? blockValue)
    {
        float baseline = blockValue ?? row.Neutral;
        float value = RowValue(row);
        return System.Math.Abs(value - baseline) > 0.0001f ? value : null;
    }

    /// <summary>
    /// The block preview receives the diffed stored form, while the instance preview receives fully
    /// merged values. Global and empty modes return before any redraw or timer.
    /// </summary>
    private void OnValueEdited()
    {
        if (_updating)
            return;

        if (_mode == Mode.PerObject && _proxyObjectId != Guid.Empty)
            KrillAppearanceRuntime.SetPreview(_proxyObjectId, SettingsFromControls());
        else if (_mode == Mode.PerInstance && _irefId != Guid.Empty)
        {
            var block = KrillAppearanceSettings.Read(R.RhinoDoc.ActiveDoc, _proxyObjectId);
            KrillAppearanceRuntime.SetInstancePreview(_irefId, EffectiveFromControls(block));
        }
        else
            return;

        R.RhinoDoc.ActiveDoc?.Views.Redraw();

        // Commit once on a quiet period. Every param row funnels into this same method.
        if (_commitTimer == null)
        {
            _commitTimer = new UITimer { Interval = CommitDelaySeconds };
            _commitTimer.Elapsed += (_, _) => CommitPendingEdit();
        }
        // Stopping before starting resets the countdown, so continuous dragging postpones the
        // commit until input pauses.
        _commitTimer.Stop();
        _commitTimer.Start();
    }

    private void CommitPendingEdit()
    {
        // The timer is stopped first so it cannot fire again for an edit that is committing now.
        _commitTimer?.Stop();
        var doc = R.RhinoDoc.ActiveDoc;

        if (_mode == Mode.PerObject && _proxyObjectId != Guid.Empty)
        {
            // With no preview for this target nothing was edited since the last commit, so a
            // selection change writes nothing.
            if (!KrillAppearanceRuntime.HasPreviewFor(_proxyObjectId))
                return;

            // The panel still holds the user's last values at this moment, so re-read them
            // rather than trusting the preview object we cleared.
            var settings = SettingsFromControls();
            // The preview is cleared before writing. With no document it is simply dropped and
            // nothing is stored.
            KrillAppearanceRuntime.ClearPreview();
            if (doc != null)
            {
                settings.Write(doc, _proxyObjectId);
                _modified.Text = DescribeModified(settings);
                doc.Views.Redraw();
            }
            return;
        }

        if (_mode == Mode.PerInstance && _irefId != Guid.Empty)
        {
            if (!KrillAppearanceRuntime.HasInstancePreviewFor(_irefId))
                return;

            // The block is re-read at commit time, so overrides are diffed against the block as it
            // is now.
            var block = KrillAppearanceSettings.Read(doc, _proxyObjectId);
            // Re-read the panel rather than the preview object.
            var overrides = InstanceOverridesFromControls(block);
            KrillAppearanceRuntime.ClearPreview();
            if (doc != null)
            {
                overrides.Write(doc, _irefId);
                int n = overrides.CountSetValues();
                _modified.Text = n > 0 ? $"overrides {n} value{(n == 1 ? "" : "s")}" : "(inherits block)";
                // Captions are recoloured from the overrides just written, so markers match what
                // was stored.
                UpdateOverrideMarkers(overrides);
                doc.Views.Redraw();
            }
        }
        else
        {
            // Global or empty mode, or a missing id: any preview is dropped and nothing is
            // written.
            KrillAppearanceRuntime.ClearPreview();
        }
    }

    /// <summary>
    /// The instance id in PerInstance mode, otherwise the proxy id. Both are empty in Global and
    /// None, which the action guards rely on.
    /// </summary>
    private Guid EditTargetId => _mode == Mode.PerInstance ? _irefId : _proxyObjectId;

    private void OnPresetPicked()
    {
        if (_updating || EditTargetId == Guid.Empty)
            return;
        // Only block or instance modes apply presets, and the placeholder at index 0 is ignored.
        if ((_mode != Mode.PerObject && _mode != Mode.PerInstance) || _preset.SelectedIndex <= 0)
            return;

        var preset = KrillAppearancePresets.Find(_preset.Items[_preset.SelectedIndex].Text);
        if (preset == null)
            return;

        var doc = R.RhinoDoc.ActiveDoc;
        if (doc == null)
            return;

        var existing = KrillAppearanceSettings.Read(doc, EditTargetId);
        var applied = KrillAppearancePresets.CloneGrade(preset.Values);
        // The target's SH flag is kept, so a preset never switches SH.
        applied.ShOff = existing.ShOff;
        bool isNeutral = string.Equals(preset.Name, "Neutral", StringComparison.OrdinalIgnoreCase);
        // Picking "Neutral" stores no label, so the target is not reported as stamped with it.
        applied.PresetLabel = isNeutral ? null : preset.Name;

        // The drag preview is dropped before the full preset replaces the target's settings.
        // SyncFromState then reloads every control from the document.
        KrillAppearanceRuntime.ClearPreview();
        applied.Write(doc, EditTargetId);
        SyncFromState();
        doc.Views.Redraw();
    }

    private void OnSavePreset()
    {
        if (EditTargetId == Guid.Empty ||
            (_mode != Mode.PerObject && _mode != Mode.PerInstance))
            return;

        // Commits first so the document holds the latest slider values before they are read.
        CommitPendingEdit();
        var doc = R.RhinoDoc.ActiveDoc;
        if (doc == null)
            return;

        string? name = PromptForName();
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Saves the block's stored values, or in instance mode the instance merged over the block,
        // which is what that copy displays.
        var settings = KrillAppearanceSettings.Read(doc, _proxyObjectId);
        if (_mode == Mode.PerInstance)
            settings = KrillAppearanceSettings.MergeEffective(KrillAppearanceSettings.Read(doc.Objects.FindId(_irefId)), settings);
        // A false return, shown here as a reserved name, leaves the target's label untouched.
        if (!KrillAppearancePresets.SaveUserPreset(name, settings))
        {
            MessageBox.Show(this,
                "Could not save the preset (built-in names are reserved).",
                "Krill", MessageBoxType.Warning);
            return;
        }

        // The new name is stamped on the edited target, block or instance, and the controls are
        // reloaded.
        var active = KrillAppearanceSettings.Read(doc, EditTargetId);
        active.PresetLabel = name;
        active.Write(doc, EditTargetId);
        SyncFromState();
    }

    /// <summary>
    /// Lists only user presets, since built-ins cannot be deleted.
    /// </summary>
    private void OnManagePresets()
    {
        var list = new ListBox { Height = 160 };
        void RefreshUserPresets()
        {
            list.Items.Clear();
            foreach (var preset in KrillAppearancePresets.LoadAll())
            {
                if (!preset.BuiltIn)
                    list.Items.Add(preset.Name);
            }
        }
        RefreshUserPresets();

        var deleteButton = new Button { Text = "Delete" };
        var closeButton = new Button { Text = "Close" };
        var dialog = new Dialog
        {
            Title = "Manage appearance presets",
            MinimumSize = new Size(300, 0),
            Content = new StackLayout
            {
                Padding = new Padding(8),
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new Label
                    {
                        Text = "Your saved presets. Deleting removes the library entry only — blocks stamped with it keep their values.",
                        Font = new Font(SystemFonts.Default().Family, 7.5f, FontStyle.Italic),
                        Wrap = WrapMode.Word
                    },
                    list
                }
            }
        };
        // With no selection this is a no-op; otherwise the delete runs only after a Yes answer.
        void DeleteSelectedPreset(object? sender, EventArgs args)
        {
            if (list.SelectedIndex < 0)
                return;
            string? name = list.Items[list.SelectedIndex].Text;
            if (MessageBox.Show(dialog, "Delete preset '" + name + "'?", "Krill",
                    MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default)
                == DialogResult.Yes)
            {
                KrillAppearancePresets.DeleteUserPreset(name);
                RefreshUserPresets();
            }
        }
        void CloseDialog(object? sender, EventArgs args) => dialog.Close();
        deleteButton.Click += DeleteSelectedPreset;
        closeButton.Click += CloseDialog;
        dialog.AbortButton = closeButton;
        dialog.NegativeButtons.Add(closeButton);
        dialog.PositiveButtons.Add(deleteButton);
        dialog.ShowModal(this);
        // Reloads after the dialog closes, so the preset dropdown and the modified readout reflect
        // any deletions.
        SyncFromState();
    }

    /// <summary>
    /// Returns the typed text only when Save closed the dialog with true; Cancel or abort returns
    /// null. The caller rejects blank names.
    /// </summary>
    private string? PromptForName()
    {
        var nameBox = new TextBox();
        string? result = null;
        var saveDialog = new Dialog<bool>
        {
            Title = "Save appearance preset",
            MinimumSize = new Size(280, 0),
            Content = new StackLayout
            {
                Padding = new Padding(8),
                Spacing = 6,
                Items =
                {
                    new Label { Text = "Preset name:" },
                    nameBox
                }
            }
        };
        var okButton = new Button { Text = "Save" };
        okButton.Click += (_, _) => saveDialog.Close(true);
        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.Click += (_, _) => saveDialog.Close(false);
        saveDialog.DefaultButton = okButton;
        saveDialog.AbortButton = cancelButton;
        saveDialog.PositiveButtons.Add(okButton);
        saveDialog.NegativeButtons.Add(cancelButton);
        if (saveDialog.ShowModal(this))
            result = nameBox.Text;
        return result;
    }

    /// <summary>
    /// Per-group Reset: clears only that group's values on the edited block or instance,
    /// keeping the other groups.
    /// </summary>
    private void OnGroupReset(bool tonal, bool colour, bool presentation)
    {
        if (EditTargetId == Guid.Empty ||
            (_mode != Mode.PerObject && _mode != Mode.PerInstance))
            return;

        // Commits first so a pending drag is written before the reset, and cannot land afterwards
        // and undo it.
        CommitPendingEdit();
        var doc = R.RhinoDoc.ActiveDoc;
        if (doc == null)
            return;

        var settings = KrillAppearanceSettings.Read(doc, EditTargetId);
        if (tonal)
        {
            settings.ExposureEv = null;
            settings.Contrast = null;
            settings.Gamma = null;
        }
        if (colour)
        {
            settings.WbTemp = null;
            settings.WbTint = null;
            settings.Saturation = null;
            settings.Vibrance = null;
        }
        if (presentation)
        {
            settings.ColorizeHex = null;
            settings.ColorizeAmount = null;
            settings.Monochrome = null;
            settings.OpacityMultiplier = null;
            // The presentation reset also clears the colour and the SH-off flag, which have no
            // neutral-valued row.
            settings.ShOff = false;
        }

        settings.Write(doc, EditTargetId);
        SyncFromState();
        doc.Views.Redraw();
    }

    /// <summary>
    /// Removes every stored setting on the target. In instance mode the button reads "Reset to
    /// block", since the instance then inherits everything.
    /// </summary>
    private void OnResetAll()
    {
        if (EditTargetId == Guid.Empty ||
            (_mode != Mode.PerObject && _mode != Mode.PerInstance))
            return;

        CommitPendingEdit();
        var doc = R.RhinoDoc.ActiveDoc;
        if (doc == null)
            return;

        KrillAppearanceRuntime.ClearPreview();
        KrillAppearanceSettings.Clear(doc, EditTargetId);
        SyncFromState();
        doc.Views.Redraw();
    }

    /// <summary>
    /// Hue gradient strip for Colorize: click or drag picks the hue live.
    /// </summary>
    private sealed class HueStrip : Drawable
    {
        /// <summary>
        /// Marker position in degrees, 0..360.
        /// </summary>
        public float Hue;

        public event Action<float>? HuePicked;

        public HueStrip()
        {
            Height = 18;
        }

        /// <summary>
        /// Paints one-pixel columns at hue 360·x/(w−1). For example, with width 181 the column at x
        /// = 90 is 180°. The band is inset 4 px top and bottom, with a minimum height of 4.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // smooth gradient strip over the full hue circle
            int w = System.Math.Max(Width, 1);
            var rect = new RectangleF(0, 4, w, System.Math.Max(Height - 8, 4));
            for (int x = 0; x < w; x++)
            {
                float hue = 360f * x / System.Math.Max(w - 1, 1);
                var c = new ColorHSL(hue, 0.85f, 0.5f, 1f);
                e.Graphics.FillRectangle(c, new RectangleF(x, rect.Top, 1, rect.Height));
            }
            // marker: a thin vertical line at the current hue + dark outline
            float mx = Hue / 360f * System.Math.Max(w - 1, 1);
            e.Graphics.FillRectangle(Colors.White, new RectangleF(mx - 1.5f, 0, 3, Height));
            e.Graphics.DrawRectangle(new Color(0, 0, 0, 0.6f), new RectangleF(mx - 2, 0, 4, Height - 1));
        }

        /// <summary>
        /// Uses the same mapping and clamps drags past either edge. For example, with width 201, x
        /// = 50 gives 90° and x = −10 gives 0°.
        /// </summary>
        private void Pick(PointF p)
        {
            Hue = System.Math.Clamp(p.X / System.Math.Max(Width - 1, 1) * 360f, 0f, 360f);
            Invalidate();
            HuePicked?.Invoke(Hue);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Buttons == MouseButtons.Primary)
            {
                Pick(e.Location);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moving with the primary button held keeps picking, so every move fires HuePicked and a
        /// live preview.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Buttons == MouseButtons.Primary)
            {
                Pick(e.Location);
                e.Handled = true;
            }
        }
    }

    /// <summary>Small colour swatch; click opens Eto's colour dialog.</summary>
    private sealed class ColorSwatch : Drawable
    {
        public event Action? Clicked;

        /// <summary>
        /// Colour painted by the swatch; the panel sets it and then calls Invalidate.
        /// </summary>
        public Color Value = Colors.Gray;

        public ColorSwatch()
        {
            // Width tracks the +/- stepper column so this stands alone as that column.
            Width = ValueColumnWidth;
            Height = 18;
            Cursor = Cursors.Pointer;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Width and height are reduced by one so the outline stays inside the control; a
            // minimum of 1 guards against zero sizes.
            var rect = new RectangleF(0, 0, System.Math.Max(Width - 1, 1), System.Math.Max(Height - 1, 1));
            e.Graphics.FillRectangle(Value, rect);
            e.Graphics.DrawRectangle(new Color(0.5f, 0.5f, 0.5f, 0.7f), rect);
        }

        /// <summary>
        /// A primary click raises Clicked; the panel's handler opens the colour dialog.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Buttons == MouseButtons.Primary)
            {
                Clicked?.Invoke();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Lays out captioned rows as a small table.
    /// </summary>
    internal static TableLayout BuildTable(params TableRow[] rows)
    {
        // Spacing is 6 px between columns and 3 px between rows. Rows are added in argument order.
        var table = new TableLayout { Spacing = new Size(6, 3) };
        foreach (var r in rows)
            table.Rows.Add(r);
        return table;
    }
}
