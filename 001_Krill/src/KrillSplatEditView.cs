using System;
using System.Collections.Generic;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Krill.Interaction;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Display;

namespace Krill.UI;

// Warns once per session when a viewport stops using the OpenGL display engine:
// splats are only drawn through OpenGL.
internal static class KrillOpenGlDisplayNotice {
  /// <summary>
  /// Starts true so the first non-OpenGL frame of a session already counts as a transition and
  /// raises the notice.
  /// </summary>
  private static bool _lastWasOpenGl = true;
  private static bool _dialogShown;

  internal static bool EnsureOpenGl(DisplayPipeline display) {
    if (display is null) {
      return true;
    }

    bool isOpenGl;
    try {
      isOpenGl = display.IsOpenGL;
    } catch {
      // If the pipeline cannot report its engine, assume OpenGL so no false warning is raised and
      // drawing proceeds.
      isOpenGl = true;
    }

    // Notifies only on the OpenGL to other-engine edge, not on every frame. Each new transition
    // logs again, but the dialog appears at most once per session.
    if (!isOpenGl && _lastWasOpenGl) {
      NotifyTransition();
    }

    // The return value tells the caller whether splats can be drawn in this viewport.
    _lastWasOpenGl = isOpenGl;
    return isOpenGl;
  }

  private static void NotifyTransition() {
    const string message = "Krill: splats need Rhino's OpenGL display engine, but this viewport runs another display technology (Rhino 9 defaults to Direct3D 11). Select OpenGL on the GPU page in Rhino Options and the splats reappear.";

    KrillLogger.Error(message);
    try {
      RhinoApp.WriteLine(message);
    } catch {
      // Command-line restricted sessions can reject console writes; the dialog still explains.
    }

    if (_dialogShown) {
      return;
    }

    // Set before subscribing, so a failed subscription still never retries the dialog.
    _dialogShown = true;
    try {
      // Show the dialog on the next idle, outside the display pipeline callback.
      RhinoApp.Idle += ShowDialogOnIdle;
    } catch {
      // No UI thread available (for example during shutdown): the log line still explains.
    }
  }

  private static void ShowDialogOnIdle(object? sender, EventArgs e) {
    // Unsubscribes before showing, so the handler runs once even if the dialog throws.
    RhinoApp.Idle -= ShowDialogOnIdle;
    try {
      MessageBox.Show(
          "Krill renders splats through Rhino's OpenGL display engine.\n\n" +
          "This viewport is using a different display technology (Rhino 9 uses Direct3D 11 by default), so splats cannot be drawn.\n\n" +
          "To show splats: open Rhino Options and select OpenGL on the GPU page. The change takes effect right away; if the viewport does not update, restart Rhino.",
          "Krill",
          MessageBoxType.Warning);
    } catch (Exception ex) {
      KrillLogger.Warn("OpenGL display notice dialog failed: " + ex.Message);
    }
  }
}

/// <summary>Two-handle size slider with a log histogram backdrop.</summary>
public sealed class KrillRangeSlider : Drawable {
  private const float ThumbWidth = 8f;
  private const float TrackMargin = 5f;

  private double _lo;
  private double _hi = 1;
  private int _dragThumb = -1; // 0 = lo, 1 = hi

  public KrillRangeSlider() {
    Height = 30;
  }

  public double Low => _lo;
  public double High => _hi;
  public float[]? Histogram;

  public event Action? RangeChanged;
  public event Action? DragCompleted;

  public void SetRange(double low, double high, bool raise = false) {
    // Reversed arguments are swapped and both ends clamped to [0,1], so callers may pass either
    // order.
    _lo = Math.Clamp(Math.Min(low, high), 0, 1);
    _hi = Math.Clamp(Math.Max(low, high), 0, 1);
    Invalidate();
    if (raise) {
      RangeChanged?.Invoke();
    }
  }

  private static Color ThemeText {
    get {
      try {
        var c = AppearanceSettings.GetPaintColor(PaintColor.TextEnabled);
        return Color.FromArgb(c.R, c.G, c.B, c.A);
      } catch {
        return SystemColors.ControlText;
      }
    }
  }

  protected override void OnPaint(PaintEventArgs e) {
    float w = Math.Max(Width, 1);
    float h = Math.Max(Height, 1);
    const float margin = TrackMargin;
    float span = Math.Max(w - margin - margin, 1f);
    var text = ThemeText;

    if (Histogram is { Length: > 0 }) {
      const float BaseMargin = 2f;
      // With the default height of 30, the base line sits at 20 and bars reach at most 18 px.
      float plot = h - (margin * 2);              // the base line; bars stand above it
      float barMax = Math.Max(plot - BaseMargin, 4f);
      float barW = span / Histogram.Length;
      var barColor = new Color(text, 0.25f);
      for (int i = 0; i < Histogram.Length; i++) {
        float bh = Math.Clamp(Histogram[i], 0f, 1f) * barMax;
        if (bh < 0.5f) {
          continue; // too short to read: no hairline skeleton along the track
        }
        e.Graphics.FillRectangle(barColor, margin + (i * barW), plot - bh, Math.Max(barW - 0.5f, 0.5f), bh);
      }
    }

    float trackY = h - 7;
    e.Graphics.FillRectangle(new Color(text, 0.30f), new RectangleF(margin, trackY, span, 3f));

    float xLo = margin + ((float)_lo * span);
    float xHi = margin + ((float)_hi * span);
    // Always at least 1 px wide, so an empty range (lo == hi) still shows a mark.
    e.Graphics.FillRectangle(KrillIcons.AccentColor, new RectangleF(xLo, trackY - 1, Math.Max(xHi - xLo, 1f), 5f));

    DrawThumb(e.Graphics, xLo, h);
    DrawThumb(e.Graphics, xHi, h);
  }

  private static void DrawThumb(Graphics g, float x, float h) {
    var rect = new RectangleF(x - (ThumbWidth / 2), 1f, ThumbWidth, h - 2f);
    g.FillRectangle(KrillIcons.AccentColor, rect);
    // Accent fill alone is too light a mark on light themes; a dark hairline frames it.
    g.DrawRectangle(new Color(0f, 0f, 0f, 0.45f), rect);
  }

  // The track's pixel-to-value mapping: 5 px of track margin at each end -- must
  // match OnPaint's margin geometry exactly.
  private double PositionToNorm(float px) {
    float span = Math.Max(Math.Max(Width, 1) - (TrackMargin * 2), 1f);
    return Math.Clamp((px - TrackMargin) / span, 0f, 1f);
  }

  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    if (e.Buttons != MouseButtons.Primary) return;
    double p = PositionToNorm(e.Location.X);

    double dLo = Math.Abs(p - _lo);
    double dHi = Math.Abs(p - _hi);
    // Picks the nearer thumb. On a tie, such as both thumbs on one spot after lo == hi, a click
    // left of them grabs lo and any other click grabs hi. With lo = hi = 0.5, a click at 0.3 drags
    // lo left and a click at 0.7 drags hi right, so overlapping thumbs never lock.
    _dragThumb = dLo < dHi || (dHi >= dLo && p < _lo) ? 0 : 1;
    ApplyDrag(p);
    e.Handled = true;
  }

  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    if (_dragThumb < 0 || e.Buttons != MouseButtons.Primary) return;
    ApplyDrag(PositionToNorm(e.Location.X));
    e.Handled = true;
  }

  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    // DragCompleted fires only if a press on this control started a drag.
    if (_dragThumb < 0) return;
    _dragThumb = -1;
    DragCompleted?.Invoke();
    e.Handled = true;
  }

  private void ApplyDrag(double p) {
    // A thumb stops at the other thumb, keeping lo <= hi during a drag.
    if (_dragThumb == 0) _lo = Math.Min(p, _hi);
    else _hi = Math.Max(p, _lo);
    Invalidate();
    RangeChanged?.Invoke();
  }
}

/// <summary>
/// The "Splat Edit" panel: a size-filter service (Off / Selection filter / Live delete)
/// bound to the active Enter-Edit session's splat, with a log-scale range slider and
/// numeric entry so a user can delete (or filter) splats by size. The backend seam is
/// KrillSplatSizeFilter; this view only maps UI gestures onto its three modes.
/// </summary>
public sealed class KrillSplatEditView : Panel {
  private const int HistogramBins = 128;

  private readonly Label _info;
  private readonly Label _empty;
  private readonly DropDown _mode;
  private readonly KrillRangeSlider _slider;
  private readonly TextBox _minBox;
  private readonly TextBox _maxBox;
  private readonly Button _accept;
  private readonly Button _restoreAll;
  private readonly StackLayout _body;

  // The session edits persist across visits to this panel (the panel is rebuilt) and
  // across Enter-Edit sessions: keyed by splat id, keeping size bounds and mode.
  private static readonly Dictionary<Guid, SavedSettings> SavedBySplat = new();

  /// <summary>
  /// Set while code writes the dropdown, boxes or slider, so their change handlers do not apply,
  /// commit or save those programmatic values.
  /// </summary>
  private bool _updating;

  // Sigma->document scale: doc = localSigma * docPerLocal;
  // the bounds are [_boundMinDoc, _boundMaxDoc] (log-mapped to the slider).
  private Guid _statsSplatId = Guid.Empty;
  private int _statsLeafVersion = -1;
  private int _statsMaskVersion = -1;
  private double _docPerLocal = 1.0;
  private double _boundMinDoc = 1.0;   // smallest visible splat
  private double _boundMaxDoc = 10.0;  // largest visible splat
  private int _decimals = 1;

  // Chosen range (document / local units).
  private double _minValue = 1.0;
  private double _maxValue = 10.0;

  private long _visibleLeafCount;

  public KrillSplatEditView() {
    _info = new Label { Font = SystemFonts.Default(8) };
    _empty = new Label { Text = "Enter splat edit on a Krill block to use the size filter." };
    _mode = new DropDown();
    _slider = new KrillRangeSlider();
    _minBox = new TextBox { Width = 70 };
    _maxBox = new TextBox { Width = 70 };
    _accept = new Button { Text = "Delete splats in range" };
    _restoreAll = new Button { Text = "Restore all deleted" };

    // Item order is the mode index used by SelectedMode, SyncModeFromFilter and the saved
    // ModeIndex. All three must agree.
    _mode.Items.Add("Off");
    _mode.Items.Add("Selection filter");
    _mode.Items.Add("Live delete");
    _mode.SelectedIndex = 0;
    _mode.ToolTip =
        "Off — the filter does nothing.\n" +
        "Selection filter — only splats inside the size range can be selected.\n" +
        "Live delete — splats inside the range are hidden live; " +
        "Accept makes it a real (undoable) deletion.";
    _mode.SelectedIndexChanged += (_, _) => { if (!_updating) OnModeChanged(); };
    _slider.ToolTip = "Drag the two handles — sizes are the longest axis of each splat, in document units.";
    _slider.RangeChanged += OnSliderChanged;
    ConfigureSizeBox(_minBox);
    ConfigureSizeBox(_maxBox);
    _accept.Click += (_, _) => OnAccept();
    _restoreAll.Click += (_, _) => OnRestoreAll();

    var rangeRow = new StackLayout {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      VerticalContentAlignment = VerticalAlignment.Center,
      Items = { _minBox, new Label { Text = "–" }, _maxBox, new StackLayoutItem(_mode, expand: true) }
    };
    var buttonRow = new StackLayout {
      Orientation = Orientation.Horizontal,
      Spacing = 6,
      Items = { _accept, new StackLayoutItem(null, expand: true), _restoreAll }
    };

    _body = new StackLayout {
      Orientation = Orientation.Vertical,
      Spacing = 4,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
      Items = {
        _info,
        Divider(),
        new Label { Text = "SIZE FILTER", Font = SystemFonts.Bold(8) },
        _slider,
        rangeRow,
        buttonRow,
      }
    };

    Content = new Scrollable {
      Border = BorderType.None,
      ExpandContentWidth = true,
      ExpandContentHeight = false,
      Content = new StackLayout {
        Orientation = Orientation.Vertical,
        Spacing = 4,
        Padding = new Padding(2, 4, 2, 2),
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { _empty, _body },
      },
    };

    ShowEmpty();
    KrillSplatMaskEditor.MaskChanged += OnMaskChangedExternally;
  }

  protected override void OnLoad(EventArgs e) {
    base.OnLoad(e);
    // The constructor already subscribed, and the panel can load again after an unload. Removing
    // first keeps exactly one subscription on the static event.
    KrillSplatMaskEditor.MaskChanged -= OnMaskChangedExternally;
    KrillSplatMaskEditor.MaskChanged += OnMaskChangedExternally;
  }

  protected override void OnUnLoad(EventArgs e) {
    base.OnUnLoad(e);
    KrillSplatMaskEditor.MaskChanged -= OnMaskChangedExternally;
  }

  private void OnMaskChangedExternally(Guid splatId) {
    try {
      var session = KrillRipEditSessionManager.Session;
      if (session is null || session.Id != splatId || !_body.Visible) {
        return; // not bound to this splat / no session UI to refresh
      }
      // The refresh is deferred to the UI loop, and the session and visibility are checked again
      // there because either may change before it runs.
      Application.Instance.AsyncInvoke(() => {
        try {
          var s = KrillRipEditSessionManager.Session;
          if (s is not null && s.Id == splatId && _body.Visible) {
            SyncModeFromFilter();
            BindSession();
          }
        } catch (Exception ex) { KrillLogger.Warn("Splat size filter view refresh failed: " + ex.Message); }
      });
    } catch {
      // best-effort: a stale view refreshes on the next bind/visibility change anyway
    }
  }

  // Keep the dropdown honest about the filter's true state: hide/unhide paths can
  // disengage the filter without raising the editor-changed event, so the combo
  // would otherwise claim "Selection filter"/"Live delete" while nothing is filtering.
  private void SyncModeFromFilter() {
    int wanted = KrillSplatSizeFilter.Mode switch {
      KrillSplatSizeFilterMode.SelectionFilter => 1,
      KrillSplatSizeFilterMode.DeletePreview => 2,
      _ => 0,
    };
    if (_mode.SelectedIndex == wanted) {
      return;
    }
    _updating = true;
    try { _mode.SelectedIndex = wanted; } finally { _updating = false; }
    UpdateModeUi();
  }

  private static Control Divider() =>
      new Panel { Height = 1, BackgroundColor = new Color(SystemColors.ControlText, 0.25f) };

  /// <summary>Size boxes take typed values; Enter applies (handled in the view, so the
  /// command line never sees the keystroke).</summary>
  private void ConfigureSizeBox(TextBox box) {
    box.ToolTip = "Type a size directly — document units. Enter applies.";
    // Flags text entry while a size box has focus. Losing focus clears the flag and commits the
    // typed values.
    box.GotFocus += (_, _) => KrillRipEditSessionManager.SetTextEntryActive(true);
    box.LostFocus += (_, _) => {
      KrillRipEditSessionManager.SetTextEntryActive(false);
      if (!_updating) CommitTextBoxes();
    };
    box.KeyDown += (_, e) => {
      if (e.Key == Keys.Enter && !_updating) {
        CommitTextBoxes();
        e.Handled = true;
      }
    };
  }

  private void ShowEmpty() {
    _empty.Visible = true;
    _body.Visible = false;
  }

  /// <summary>
  /// Bind the panel to the active Enter-Edit session's splat (called when the panel
  /// becomes visible and after the mode changes). Recomputes the size bounds only
  /// when the splat or its arrays differ from what the cache was computed for, and
  /// keeps the range/mode across visits when the splat is unchanged.
  /// </summary>
  public void BindSession() {
    var splat = KrillRipEditSessionManager.Session;
    var doc = KrillRipEditSessionManager.ActiveDoc;
    if (splat is null || doc is null || splat.SplatData is null) {
      ShowEmpty();
      return;
    }
    _empty.Visible = false;
    _body.Visible = true;

    // A delete-preview hide toggle changes only the mask version, not the arrays:
    // stale stats would strand/hide the new mask AND clobber the user's saved range
    // on a later reopen.
    var maskVersion = splat.DeletionMask?.Version ?? 0;
    var splatChanged = _statsSplatId != splat.Id;
    if (splatChanged
        || _statsLeafVersion != splat.LeafOrderVersion
        || _statsMaskVersion != maskVersion) {
      RecomputeStats(doc, splat);
      _statsSplatId = splat.Id;
      _statsLeafVersion = splat.LeafOrderVersion;
      _statsMaskVersion = maskVersion;

      // Restore the last size range (and mode) chosen for this splat, within the
      // recomputed bounds: a reopen lands where the user left it, so an existing
      // deletion preview stays consistent. Never seen before -> full range, Off.
      var min = _boundMinDoc;
      var max = _boundMaxDoc;
      // Re-stats of the same splat keep the current dropdown. A different splat starts at Off
      // unless saved settings exist.
      var modeIndex = splatChanged ? 0 : _mode.SelectedIndex;
      if (SavedBySplat.TryGetValue(splat.Id, out var saved)) {
        min = Math.Clamp(saved.Min, _boundMinDoc, _boundMaxDoc);
        max = Math.Clamp(saved.Max, _boundMinDoc, _boundMaxDoc);
        // A saved live delete (index 2) restores as the non-destructive selection filter.
        if (splatChanged) {
          modeIndex = saved.ModeIndex == 2 ? 1 : saved.ModeIndex;
        }
      }
      _updating = true;
      try {
        _minValue = Math.Min(min, max);
        _maxValue = Math.Max(min, max);
        _mode.SelectedIndex = modeIndex;
        SyncRangeControls();
      } finally {
        _updating = false;
      }
      // Runs after _updating is cleared, so the restored range and mode reach the filter once.
      ApplyFilter();
    }

    UpdateModeUi();
    UpdateInfo();
  }

  public void OnSessionEnded() {
    _updating = true;
    try {
      _mode.SelectedIndex = 0; // Off -- the filter must not linger past the session.
    } finally {
      _updating = false;
    }
    // Clearing the cache keys forces the next bind to recompute stats, even for the same splat.
    _statsSplatId = Guid.Empty;
    _statsLeafVersion = -1;
    _statsMaskVersion = -1;
    ShowEmpty();
  }

  // ------------------------------------------------------------------ stats & values

  private void RecomputeStats(RhinoDoc doc, SplatObject splat) {
    // Document units per local-sigma unit, from the splat's own transform.
    KrillSplatSizeFilter.TryComputeDocUnitsPerLocalSigma(doc, splat, out _docPerLocal);

    var leaves = splat.SplatData;
    // Never reads past either the effective count or the array.
    int realCount = Math.Min(splat.EffectiveLeafCount, leaves.Length);
    var hidden = KrillSplatIndexService.TryGetHiddenBitmap(splat);

    // The range covers exactly what the filter can select (visible splats).
    double lo = double.MaxValue, hi = double.MinValue;
    long visibleCount = 0;
    for (int i = 0; i < realCount; i++) {
      if (hidden is not null && hidden[i]) continue;
      var size = KrillSplatSizeFilter.LocalSigma(in leaves[i]) * _docPerLocal;
      if (!double.IsFinite(size) || size <= 0) continue;
      visibleCount++;
      if (size < lo) lo = size;
      if (size > hi) hi = size;
    }
    _visibleLeafCount = visibleCount;
    // With no usable sizes, placeholder bounds 1 to 10 keep the log mapping finite, and the
    // histogram is cleared.
    if (visibleCount == 0 || hi <= 0) {
      _boundMinDoc = 1.0;
      _boundMaxDoc = 10.0;
      _slider.Histogram = null;
      _slider.Invalidate();
      _decimals = 1;
      return;
    }

    // Also limits the range to six decades. With hi = 2, lo is at least 2e-6, so the log span
    // stays at or below ln(1e6), about 13.8.
    lo = Math.Max(lo, hi * 1e-6); // guard log(0)
    // Gives equal sizes a nonzero log span, so the slider and the bins do not divide by zero.
    if (hi <= lo * 1.0001) {      // all splats (nearly) the same size
      hi = lo * 1.0001;
    }
    _boundMinDoc = lo;
    _boundMaxDoc = hi;
    // Decimals follow the largest size, clamped to 0..6. A max of 250 gives 3 - 2 = 1 decimal, and
    // a max of 0.04 gives 3 + 2 = 5.
    _decimals = Math.Clamp(3 - (int)Math.Floor(Math.Log10(_boundMaxDoc)), 0, 6);

    var counts = new int[HistogramBins];
    double logLo = Math.Log(lo);
    // Maps ln(lo)..ln(hi) onto bins 0..127, so the largest size lands in the last bin.
    double scale = (HistogramBins - 1) / Math.Max(Math.Log(hi) - logLo, 1e-9);
    for (int i = 0; i < realCount; i++) {
      if (hidden is not null && hidden[i]) continue;
      double size = KrillSplatSizeFilter.LocalSigma(in leaves[i]) * _docPerLocal;
      if (!double.IsFinite(size) || size <= 0) continue;
      int bin = (int)Math.Clamp((Math.Log(size) - logLo) * scale, 0, HistogramBins - 1);
      counts[bin]++;
    }
    int peak = 0;
    foreach (var c in counts) {
      peak = Math.Max(peak, c);
    }
    var hist = new float[counts.Length];
    if (peak > 0) {
      for (int i = 0; i < counts.Length; i++) {
        // A bin holding a quarter of the peak count draws at half height.
        hist[i] = (float)Math.Sqrt(counts[i] / (double)peak); // sqrt lifts rare tall pillars for readability
      }
    }
    _slider.Histogram = hist;
    _slider.Invalidate();
  }

  // ------------------------------------------------------------------ mapping & UI sync

  private string FormatSize(double v) =>
      v.ToString("0." + new string('#', Math.Max(_decimals, 1)), CultureInfo.InvariantCulture);

  private static bool TryParseSize(string? text, out double value) {
    value = 0;
    if (string.IsNullOrWhiteSpace(text)) return false;
    // A comma is read as the decimal point, so "0,5" parses as 0.5. Zero, negative and non-finite
    // values are rejected.
    return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value > 0;
  }

  private void SyncRangeControls() {
    _minBox.Text = FormatSize(_minValue);
    _maxBox.Text = FormatSize(_maxValue);
    _slider.SetRange(NormFromValue(_minValue), NormFromValue(_maxValue), raise: false);
  }

  // Log-scale mapping over [_boundMinDoc, _boundMaxDoc] <-> slider norm [0,1].
  private double NormFromValue(double v) {
    double logLo = Math.Log(_boundMinDoc);
    double span = Math.Max(Math.Log(_boundMaxDoc) - logLo, 1e-9);
    // Values below the lower bound map to 0 instead of taking the log of a smaller number.
    return Math.Clamp((Math.Log(Math.Max(v, _boundMinDoc)) - logLo) / span, 0d, 1d);
  }

  private double ValueFromNorm(double norm) {
    double logLo = Math.Log(_boundMinDoc);
    // Inverse of NormFromValue. Norm 0.5 gives the geometric mean of the bounds: bounds 0.01 and
    // 100 give 1.
    double span = Math.Log(_boundMaxDoc) - logLo;
    return Math.Exp(logLo + (Math.Clamp(norm, 0d, 1d) * span));
  }

  // ------------------------------------------------------------------ handlers

  private void OnSliderChanged() {
    if (_updating) {
      return;
    }
    // The boxes are written under _updating so their events do not commit the just-formatted text
    // back.
    _minValue = ValueFromNorm(_slider.Low);
    _maxValue = ValueFromNorm(_slider.High);
    _updating = true;
    try {
      _minBox.Text = FormatSize(_minValue);
      _maxBox.Text = FormatSize(_maxValue);
    } finally {
      _updating = false;
    }
    ApplyFilter();
    SaveSettings();
  }

  private void CommitTextBoxes() {
    // An unparseable or nonpositive entry keeps the previous value for that end.
    double lo = TryParseSize(_minBox.Text, out var p1) ? p1 : _minValue;
    double hi = TryParseSize(_maxBox.Text, out var p2) ? p2 : _maxValue;
    lo = Math.Clamp(lo, _boundMinDoc, _boundMaxDoc);
    hi = Math.Clamp(hi, _boundMinDoc, _boundMaxDoc);
    // A max below the min collapses onto the min rather than swapping the ends.
    if (hi < lo) {
      hi = lo;
    }
    _minValue = lo;
    _maxValue = hi;
    _updating = true;
    try {
      SyncRangeControls();
    } finally {
      _updating = false;
    }
    ApplyFilter();
    SaveSettings();
  }

  private void OnModeChanged() {
    ApplyFilter();
    UpdateModeUi();
    UpdateInfo();
    SaveSettings();
  }

  private KrillSplatSizeFilterMode SelectedMode => _mode.SelectedIndex switch {
    1 => KrillSplatSizeFilterMode.SelectionFilter,
    2 => KrillSplatSizeFilterMode.DeletePreview,
    _ => KrillSplatSizeFilterMode.Off,
  };

  private void SaveSettings() {
    var splat = KrillRipEditSessionManager.Session;
    if (splat is null) {
      return;
    }

    // Live delete is stored as index 2. BindSession turns it back into the selection filter when a
    // splat is reopened.
    SavedBySplat[splat.Id] = new SavedSettings(_minValue, _maxValue, _mode.SelectedIndex);
  }

  private void ApplyFilter() {
    var splat = KrillRipEditSessionManager.Session;
    var doc = KrillRipEditSessionManager.ActiveDoc;
    if (splat is null || doc is null) {
      return;
    }

    KrillSplatSizeFilterMode mode = SelectedMode;
    if (mode == KrillSplatSizeFilterMode.Off) {
      KrillSplatSizeFilter.Reset(doc);
      return;
    }

    // Document -> local-sigma units.
    double docPerLocal = _docPerLocal > 0 ? _docPerLocal : 1.0;
    // The filter takes the bounds in local-sigma units as floats.
    KrillSplatSizeFilter.Apply(doc, splat, mode,
        (float)(_minValue / docPerLocal), (float)(_maxValue / docPerLocal));
  }

  private void UpdateModeUi() {
    // Accept hardens the live delete into a real (undoable) deletion.
    _accept.Visible = SelectedMode == KrillSplatSizeFilterMode.DeletePreview;
  }

  private void UpdateInfo() {
    var inv = CultureInfo.InvariantCulture;
    int hidden = KrillRipEditSessionManager.Session?.DeletionMask?.HiddenCount ?? 0;
    _info.Text = hidden > 0
        ? $"{_visibleLeafCount.ToString("N0", inv)} splats ({hidden.ToString("N0", inv)} deleted)"
        : $"{_visibleLeafCount.ToString("N0", inv)} splats";
  }

  private void OnAccept() {
    if (SelectedMode != KrillSplatSizeFilterMode.DeletePreview) {
      return;
    }
    // The command changes the filter mode and the deletion mask. The dropdown is resynced from the
    // filter before saving, so the saved mode matches the real state.
    RhinoApp.RunScript("_KrillSplatSizeFilterAccept", echo: false);
    // The accepted deletion changes the filter state and the mask: resync the panel.
    SyncModeFromFilter();
    SaveSettings();
    BindSession();
  }

  // Un-hide every hidden splat: visible feedback that the filter only ever hides.
  private void OnRestoreAll() {
    // Does nothing when a document change cannot start now.
    if (!KrillRipEditSessionManager.TryBeginDocumentMutation()) {
      return;
    }
    RhinoApp.RunScript("_KrillSplatRestoreAll", echo: false);
    BindSession();
  }

  /// <summary>
  /// Min and Max are in document units. ModeIndex is the dropdown index.
  /// </summary>
  private readonly struct SavedSettings {
    public SavedSettings(double min, double max, int modeIndex) {
      Min = min;
      Max = max;
      ModeIndex = modeIndex;
    }

    public double Min { get; }
    public double Max { get; }
    public int ModeIndex { get; }
  }
}
