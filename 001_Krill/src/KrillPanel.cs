/*
 * Builds and runs a docked panel that shows the active document's splat blocks and cut/crop
 * volumes as a tree, and routes toolbar clicks, context-menu entries and drag gestures to document
 * edits or to named Rhino commands. RebuildTree is the centre of the file. It rebuilds the tree
 * from scratch out of the def registry, the splat object manager and the volume user strings.
 * Document, layer, registry and splat-manager events call it, marshalled onto the UI thread.
 * Selection runs in both directions: tree clicks push to the viewport through a deferred callback,
 * and each display pass pulls the viewport selection back into the tree. Both directions share
 * _suppressSelectionSync and _lastSyncedSelectionIds, which stop the two syncs from feeding each
 * other. Cut/crop assignment edits register a custom undo event, and its handler re-registers
 * itself with the opposite direction on every playback.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using App.Mathematics;
using Clipping;
using Eto.Forms;
using Eto.Drawing;
using Krill.Commands;
using Krill.Conduits;
using Krill.Data;
using Krill.Data.Selection;
using Krill.Diagnostics;
using Krill.Domain;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Krill.UI;

/// <summary>
/// Main panel for Krill plugin. Displays list of imported Gaussian Splat objects
/// and provides controls for managing them.
/// </summary>
[Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D")]
public class KrillPanel : Panel
{
    /// <summary>
    /// One view-model per in-block splat proxy row, cleared at the start of every rebuild and
    /// refilled only by BuildSplatObjectNode.
    /// </summary>
    private ObservableCollection<SplatObjectViewModel> _splatObjects;
    /// <summary>
    /// Top-level rows of the grid. After each rebuild it holds exactly two roots, Global Volumes
    /// first and Krill Blocks second, and HitTestRecursive counts rows starting from them in that
    /// order.
    /// </summary>
    private TreeGridItemCollection _treeData;
    /// <summary>
    /// Object ids and block def ids last pushed into or read from the viewport. The display-pass
    /// sync compares each new set against it and skips the tree update when they are equal, which
    /// keeps the two sync directions from ping-ponging.
    /// </summary>
    private HashSet<Guid> _lastSyncedSelectionIds = new HashSet<Guid>();
    /// <summary>
    /// Maps a Rhino object id to its volume or splat-proxy row. Block rows go in the def-keyed map
    /// instead. Cleared on every rebuild and used to restore selection, to filter attribute events
    /// and to avoid adding a volume row twice.
    /// </summary>
    private Dictionary<Guid, KrillTreeNode> _nodesByRhinoObjectId = new Dictionary<Guid, KrillTreeNode>();
    /// <summary>
    /// Block rows keyed by instance definition id. When one def is built under several parents, the
    /// row built last wins.
    /// </summary>
    private Dictionary<Guid, KrillTreeNode> _blockNodesByDefId = new Dictionary<Guid, KrillTreeNode>();
    /// <summary>
    /// Def ids whose block rows the user left open. It lives as long as this panel instance, so
    /// expansion survives rebuilds, which create fresh node objects.
    /// </summary>
    private readonly HashSet<Guid> _expandedBlockDefIds = new HashSet<Guid>();
    private TreeGridView _treeView;
    private GridColumn _nameColumn;
    private GridColumn _visibilityColumn;
    private ContextMenu _treeContextMenu;
    /// <summary>
    /// Drawable laid over the grid that paints the delayed hover label. It is kept disabled so it
    /// does not take mouse input.
    /// </summary>
    private Drawable _tooltipOverlay;
    private string _tooltipOverlayText;
    private PointF _tooltipMouseLocation;
    /// <summary>
    /// Created lazily on the first hover. Restarting it is what delays the label until the pointer
    /// has rested on one row.
    /// </summary>
    private UITimer _tooltipTimer;
    /// <summary>
    /// Seconds, because this value is assigned straight to UITimer.Interval.
    /// </summary>
    private const double TooltipHoverDelaySeconds = 1.2;
    /// <summary>
    /// Row the pending or shown label belongs to. Cleared when the pointer leaves a row or the
    /// tree.
    /// </summary>
    private KrillTreeNode _tooltipPendingNode;
    private TextBox _searchBox;
    /// <summary>
    /// Trimmed search text, or null when the box is empty or only whitespace. RebuildTree prunes
    /// the tree only when this has content.
    /// </summary>
    private string _searchFilter;
    /// <summary>
    /// Set when a splat object is added, so the next rebuild opens the Krill Blocks root once and
    /// then clears the flag.
    /// </summary>
    private bool _pendingExpandKrillBlocksRoot;
    /// <summary>
    /// True while the code itself replaces or reloads the data store, so the Expanded and Collapsed
    /// events this fires do not edit _expandedBlockDefIds.
    /// </summary>
    private bool _suppressExpansionTracking;
    private Button _addButton;
    private Button _globalVolumeEditToggle;
    private Button _krillBlockEditButton;
    private Button _splatEditButton;
    private Button _exportButton;
    private Button _addCutButton;
    private Button _addCropButton;
    private Button _diagnosticsButton;
    private Button _infoButton;
    private StackLayout _toolbarLayout;
    private Label _legacyFormatBanner;
    private Label _staleStateBanner;
    private StackLayout _editModeRow;
    /// <summary>
    /// Controls BuildToolbarLayout packs into rows, each with a flag choosing the narrow divider
    /// width over the button width.
    /// </summary>
    private List<(Control Control, bool IsCompact)> _toolbarSlots = new List<(Control, bool)>();
    /// <summary>
    /// Starts at -1 so that the first positive panel width, even one that rounds down to 0, differs
    /// from it and triggers a layout.
    /// </summary>
    private int _lastToolbarWidth = -1;
    /// <summary>
    /// Width changes are bucketed to multiples of this before comparing. For example, 245 and 259
    /// both round to 240, so the second resize does no work.
    /// </summary>
    private const int ToolbarWidthQuantum = 30;
    private const int CompactSlotWidth = 6;
    private const int ButtonSlotWidth = 28;
    private const int SlotSpacing = 2;
    /// <summary>
    /// While true, OnTreeSelectionChanged does not push the tree selection into the viewport. Set
    /// around every selection change made by code, and for the whole length of a drag.
    /// </summary>
    private bool _suppressSelectionSync;
    private bool _dragActive;
    /// <summary>
    /// Records whether a mouse-down was followed by a selection change. OnTreeMouseUp uses it to
    /// tell a click on the already-selected row, which deselects it, from a click that selected it.
    /// </summary>
    private bool _selectionChangedSinceMouseDown;
    /// <summary>
    /// Location of the last primary mouse-down. A drag starts once the pointer moves
    /// DragThresholdPx away from it on either axis.
    /// </summary>
    private PointF _dragStartPoint;
    private const float DragThresholdPx = 5f;
    /// <summary>
    /// Movable rows captured when the drag started. A row in this list cannot be its own drop
    /// target.
    /// </summary>
    private List<KrillTreeNode> _dragNodes = new List<KrillTreeNode>();
    /// <summary>
    /// Re-entrancy guard: clearing the selection during a drag raises SelectionChanged again inside
    /// the handler.
    /// </summary>
    private bool _clearingDragSelection;
    private const float FallbackRowHeight = 20f;
    /// <summary>
    /// Row pitch used for coordinate hit-testing until DetectRowHeight measures the rendered rows.
    /// </summary>
    private float _rowHeight = FallbackRowHeight;
    /// <summary>
    /// Y offset of the first row below the grid top, which is the header band. Starts equal to the
    /// fallback row height.
    /// </summary>
    private float _headerHeight = FallbackRowHeight;
    /// <summary>
    /// Set only once a measurement succeeds. Until then, every hit test retries DetectRowHeight.
    /// </summary>
    private bool _rowHeightDetected;
    /// <summary>
    /// Drop target under the pointer during a drag, or null when the spot is not allowed. The
    /// indicator overlay paints from this value.
    /// </summary>
    private DropInfo? _currentDropInfo;
    private Drawable _dropIndicatorOverlay;
    private KrillInspectorPanel _inspector;
    /// <summary>
    /// True only while the constructor runs. Doc-event handlers return early while it is set, so
    /// events raised by the first build are not handled twice.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// User-string key on splat proxies that holds "true" or "false". The eye column toggles this
    /// key instead of the proxy's Rhino visibility.
    /// </summary>
    private const string KeyProxyVisible = "Krill_ProxyVisible";
    /// <summary>
    /// Edit-state instance whose StateChanged this panel is attached to. Kept so it can be detached
    /// when the active document's instance changes.
    /// </summary>
    private KrillBlockEditState _subscribedEditState;
    /// <summary>
    /// Registry instance whose Changed event is attached, kept for the same detach-and-replace
    /// check.
    /// </summary>
    private KrillDefRegistry _subscribedRegistry;

    /// <summary>
    /// Same value as the Guid attribute on the class.
    /// </summary>
    public static Guid PanelId => new Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D");

    /// <summary>
    /// Weak reference to the most recently constructed panel, through which the static helpers
    /// reach it without keeping it alive.
    /// </summary>
    private static WeakReference<KrillPanel> _currentInstance;
    /// <summary>
    /// Global Volume Edit flag. Being static, it is shared by every panel instance and can be read
    /// without one. It also switches which row kind SyncViewportSelectionFromList pushes to the
    /// viewport.
    /// </summary>
    public static bool IsEditMode { get; set; } = false;
    private static readonly Eto.Drawing.Color RingModeAccentColor = Eto.Drawing.Color.FromArgb(176, 48, 36, 255);

    /// <summary>
    /// Before and After draw a line at a row edge, Into shades the whole row of a container.
    /// </summary>
    private enum DropPosition { Before, Into, After }
    /// <summary>
    /// Hit-test result for one pointer position during a drag: target row, position, flat visible
    /// row index and indicator Y in grid coordinates.
    /// </summary>
    private struct DropInfo
    {
        public KrillTreeNode TargetNode;
        public DropPosition Position;
        public int RowIndex;
        public float IndicatorY;
    }

    public KrillPanel()
    {
        // Local factory for the fixed 24×24 toolbar buttons. It wires the click handler before
        // returning the button.
        Button MakeIconButton(Bitmap icon, string tooltip, EventHandler<EventArgs> onClick, bool startsEnabled)
        {
            var btn = new Button
            {
                Image = icon,
                ToolTip = tooltip,
                Size = new Eto.Drawing.Size(24, 24),
                MinimumSize = new Eto.Drawing.Size(24, 24),
                Enabled = startsEnabled,
            };
            btn.Click += onClick;
            return btn;
        }
        _splatObjects = new ObservableCollection<SplatObjectViewModel>();
        _treeData = new TreeGridItemCollection();

        // Layout shape: vertical stack of toolbar rows. A row wraps onto
        // a follow-up row based on measured panel width. The two "mode"
        // buttons live on a separate row underneath the toolbar.
        var main = new DynamicLayout
        {
            Padding = new Padding(6, 6, 6, 6),
            Spacing = new Eto.Drawing.Size(4, 4),
        };

        // Toolbar buttons.
        _addButton = MakeIconButton(KrillIcons.AddSplat, "Add splat file... (PLY)", OnAddButtonClick, true);

        _addCutButton = MakeIconButton(KrillIcons.AddCut,
            "Add cut volume — global outside _BlockEdit, block-local inside",
            OnAddGlobalCutButtonClick, true);
        _addCropButton = MakeIconButton(KrillIcons.AddCrop,
            "Add crop volume — global outside _BlockEdit, block-local inside",
            OnAddGlobalCropButtonClick, true);
        _globalVolumeEditToggle = MakeIconButton(KrillIcons.GlobalVolumeEdit,
            "Global Volume Edit — show global cut/crop volumes as editable wireframes and preview their effect on splats",
            OnEditModeToggleChanged, true);
        // IsEditMode is static and may already be on from an earlier panel instance, so the new
        // button shows the current state right away.
        ApplyGlobalVolumeEditToggleAppearance(IsEditMode);

        _splatEditButton = MakeIconButton(
            KrillIcons.SplatEdit,
            SplatEditToggleTooltip(SplatSelectionManager.IsActive(), false, false),
            OnSplatEditButtonClick, true);
        // The listener is removed again in OnUnLoad and re-attached in OnLoad.
        SplatSelectionManager.AddActivationListener(OnSplatEditActiveChanged);
        ApplySplatEditToggleAppearance(SplatSelectionManager.IsActive());
        _exportButton = MakeIconButton(KrillIcons.ExportSplat,
            "Export selected splat object(s) to PLY (KrillExportPly). Pick splats in the viewport first.",
            OnExportButtonClick, true);
        _diagnosticsButton = MakeIconButton(KrillIcons.Diagnostics,
            "Copy diagnostics to clipboard (KrillCopyDiagnostics)",
            OnDiagnosticsButtonClick, true);
        _infoButton = MakeIconButton(KrillIcons.Info,
            "About",
            OnInfoButtonClick, true);

        // Slot list — each slot pairs a control with whether it is a
        // compact (divider-width) slot.
        _toolbarSlots = new List<(Control, bool)>
        {
            (_addButton, false),
            (_addCutButton, false),
            (_addCropButton, false),
            (_exportButton, false),
            (_diagnosticsButton, false),
            (_infoButton, false),
        };

        // The two mode buttons, side by side at the start of their row.
        _editModeRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _editModeRow.Items.Add(_globalVolumeEditToggle);
        _editModeRow.Items.Add(_splatEditButton);

        // Wrapping toolbar. Each row is its own horizontal stack.
        _toolbarLayout = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };

        // Held in a Panel so its width can be read on resize.
        _toolbarHost = new Panel { Content = _toolbarLayout };
        // The host Panel's width is what OnPanelSizeChanged reads to decide the wrap.
        main.AddRow(_toolbarHost);

        // Build the initial layout with a fallback width; the resize
        // handler re-builds with the real width once the panel is laid out.
        BuildToolbarLayout(300);
        // Each size change re-packs the toolbar, subject to the width-quantum check.
        SizeChanged += OnPanelSizeChanged;

        // "Legacy format detected" banner. Hidden by default; shown by
        // the refresh pass when the document carries the legacy marker
        // but no def registry entries.
        _legacyFormatBanner = new Label
        {
            Text = "⚠ Legacy Krill document format detected — re-import your PLY to populate this doc.",
            ToolTip = "This document was created with an earlier Krill version. The scene graph moved to Rhino's native block definitions; re-import each PLY via the +splat button to populate the new panel.",
            TextColor = Eto.Drawing.Colors.DarkOrange,
            Wrap = WrapMode.Word,
            Visible = false,
        };
        main.AddRow(_legacyFormatBanner);

        // "Externally-stale state" banner — shown when the edit state
        // says InEdit=true but EditingDefId is Guid.Empty.
        _staleStateBanner = new Label
        {
            Text = "⚠ Block Edit detected externally — close and reopen the block for full Krill integration.",
            ToolTip = "Krill started while a Rhino block-edit session was already active (for example a Yak-delayed plugin load). Leave block-edit and reopen from Krill's panel for full tracking.",
            TextColor = Eto.Drawing.Colors.DarkOrange,
            Wrap = WrapMode.Word,
            Visible = false,
        };
        main.AddRow(_staleStateBanner);

        // Search box. Filters tree by name (case-insensitive).
        _searchBox = new TextBox
        {
            PlaceholderText = "Search...",
            ToolTip = "Filter tree by name (case-insensitive)",
        };
        _searchBox.TextChanged += OnSearchTextChanged;
        main.AddRow(_searchBox);

        // Grid
        _treeView = new TreeGridView()
        {
            Size = new Eto.Drawing.Size(300, 200),
            Height = 200,
        };
        // Multiple selection lets a context-menu action or a drag cover several rows at once.
        _treeView.AllowMultipleSelection = true;

        // Data store
        _treeView.DataStore = _treeData;

        // Columns: Name, Visibility
        _nameColumn = new GridColumn
        {
            HeaderText = "",
            DataCell = new ImageTextCell(0, 1),
            AutoSize = false,
            Width = 200,
            Resizable = true,
            Editable = false,
        };
        _treeView.Columns.Add(_nameColumn);

        // The eye column is fixed at 24 px. ReflowNameColumnWidth subtracts its width when sizing
        // the name column.
        _visibilityColumn = new GridColumn
        {
            HeaderText = "",
            DataCell = new ImageViewCell(2),
            Width = 24,
            Editable = false,
            Resizable = false,
        };
        _treeView.Columns.Add(_visibilityColumn);

        // Cell clicks only matter in the eye column, where they toggle visibility.
        _treeView.CellClick += OnTreeCellClick;
        _treeView.SelectionChanged += OnTreeSelectionChanged;
        _treeView.KeyDown += OnTreeKeyDown;
        _treeView.MouseDown += OnTreeMouseDown;
        _treeView.MouseMove += OnTreeMouseMove;
        _treeView.MouseUp += OnTreeMouseUp;
        _treeView.MouseLeave += OnTreeMouseLeave;
        // Row heights get detected after the first layout pass so
        // HitTestTreeNode uses the actual rendered row geometry rather
        // than the fallback.
        _treeView.Shown += (_, _) => DetectRowHeight();
        // Expand and collapse events feed _expandedBlockDefIds unless _suppressExpansionTracking
        // is set.
        _treeView.Expanded += OnTreeNodeExpanded;
        _treeView.Collapsed += OnTreeNodeCollapsed;

        // Context menu
        _treeContextMenu = new ContextMenu();
        // Items are rebuilt on every Opening, so the menu always matches the selection at the
        // moment of the right-click.
        _treeContextMenu.Opening += OnTreeContextMenuOpening;
        _treeView.ContextMenu = _treeContextMenu;

        // Drop indicator overlay (hidden by default)
        _dropIndicatorOverlay = new Drawable
        {
            Visible = false,
            Enabled = false,
        };
        _dropIndicatorOverlay.Paint += OnDropIndicatorPaint;

        // Hover-tooltip overlay. Enabled = false keeps it from
        // swallowing mouse events.
        _tooltipOverlay = new Drawable
        {
            Visible = false,
            Enabled = false,
        };
        _tooltipOverlay.Paint += OnTooltipOverlayPaint;

        // Wrap the grid + both overlays in a PixelLayout so they
        // overlap at (0,0).
        var treeContainer = new PixelLayout();
        // Controls added later to the PixelLayout are stacked above earlier ones, so both overlays
        // draw over the grid.
        treeContainer.Add(_treeView, 0, 0);
        treeContainer.Add(_dropIndicatorOverlay, 0, 0);
        treeContainer.Add(_tooltipOverlay, 0, 0);
        // Applied now and again on LoadComplete, so the hit-test change also lands once each
        // overlay is loaded.
        TryDisableWpfHitTest(_dropIndicatorOverlay);
        TryDisableWpfHitTest(_tooltipOverlay);
        _dropIndicatorOverlay.LoadComplete += (_, _) => TryDisableWpfHitTest(_dropIndicatorOverlay);
        _tooltipOverlay.LoadComplete += (_, _) => TryDisableWpfHitTest(_tooltipOverlay);
        // The overlays must match the grid's size so that paint coordinates line up with the rows.
        _treeView.SizeChanged += (_, _) =>
        {
            if (_dropIndicatorOverlay != null && _treeView != null)
                _dropIndicatorOverlay.Size = _treeView.Size;
            if (_tooltipOverlay != null && _treeView != null)
                _tooltipOverlay.Size = _treeView.Size;
            ReflowNameColumnWidth();
        };

        // Keep the grid and overlays sized to the container.
        treeContainer.SizeChanged += (_, _) =>
        {
            if (_treeView == null) return;
            var s = treeContainer.Size;
            if (s.Width <= 0 || s.Height <= 0) return;
            _treeView.Size = s;
            if (_dropIndicatorOverlay != null) _dropIndicatorOverlay.Size = s;
            if (_tooltipOverlay != null) _tooltipOverlay.Size = s;
        };

        // Tree-view / inspector vertical split. Tree on top, inspector
        // pinned to the bottom.
        _inspector = new KrillInspectorPanel();
        // FixedPanel = Panel2 keeps the inspector's height when the splitter resizes, so extra
        // height goes to the tree.
        var treeInspectorSplit = new Splitter
        {
            Orientation = Orientation.Vertical,
            Panel1 = treeContainer,
            Panel2 = _inspector,
            Position = 200,
            Panel1MinimumSize = 80,
            Panel2MinimumSize = 60,
            FixedPanel = SplitterFixedPanel.Panel2,
        };
        // Makes the default split a one-time action that waits for the first usable height, then
        // detaches its own handler. Later resizes keep whatever position the user set.
        bool splitterDefaultApplied = false;
        EventHandler<EventArgs> splitSizeHandler = null;
        splitSizeHandler = (_, _) =>
        {
            if (splitterDefaultApplied) return;
            var h = treeInspectorSplit.Size.Height;
            if (h <= 0) return;
            // 60% tree / 40% inspector on first real size.
            int defaultPos = (int)(h * 0.6);
            // For example, h = 500 gives 300. For h = 120, 72 is raised to 80, but then only 40
            // remains for the inspector, so it drops to 60, which is below 80. The handler then
            // returns and waits for a taller size.
            if (defaultPos < 80) defaultPos = 80;
            if (h - defaultPos < 60) defaultPos = h - 60;
            if (defaultPos < 80) return;
            treeInspectorSplit.Position = defaultPos;
            splitterDefaultApplied = true;
            treeInspectorSplit.SizeChanged -= splitSizeHandler;
        };
        treeInspectorSplit.SizeChanged += splitSizeHandler;

        main.Add(treeInspectorSplit,
            xscale: true, yscale: true);

        Content = main;

        // Subscribes to the splat manager of the document active at construction time, so these
        // three events report on that document only.
        SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).ObjectAdded += OnSplatObjectAdded;
        SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).ObjectRemoved += OnSplatObjectRemoved;
        SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).ObjectUpdated += OnSplatObjectUpdated;
        // These are static RhinoDoc events, so they fire for object, layer and attribute changes
        // in any open document.
        RhinoDoc.AddRhinoObject += OnAddRhinoObjectForInspector;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObjectForInspector;
        RhinoDoc.LayerTableEvent += OnLayerTableEvent;
        RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
        // Runs the viewport-to-tree selection sync on every display pass.
        DisplayPipeline.PostDrawObjects += OnDisplayPipelinePostDrawObjects;
        HookKrillBlockEditState();
        HookKrillDefRegistry();
        // First build of the tree. Called while _isInitializing is still true, so handlers gated
        // on that flag ignore the events this build raises.
        RefreshSplatList();
        // Doc-event handlers are gated on _isInitializing until the
        // initial build is done.
        _isInitializing = false;
        // From here on, RequestRefresh and TryGetSelectedBlockNode act on this instance.
        _currentInstance = new WeakReference<KrillPanel>(this);
        KrillLogger.Info("UI initialized successfully");
    }

    private void OnAddButtonClick(object? sender, EventArgs e)
    {
        // A true result from EnsureAccepted stops the action. The same guard opens most of the
        // panel's action handlers.
        if (EulaGate.EnsureAccepted()) return;
        var dialog = new Rhino.UI.OpenFileDialog
        {
            Filter = "PLY Files (*.ply)|*.ply|All Files (*.*)|*.*",
            Title = "Select a PLY file containing 3D Gaussian Splatting data",
        };

        if (!dialog.ShowOpenDialog()) return;

        var filePath = dialog.FileName;
        // The dialog can return a path that has since disappeared, so existence is checked again
        // before the unit prompt.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            KrillLogger.Error($"File does not exist: {filePath}");
            return;
        }

        // A null result means the user pressed Escape at the unit prompt, which cancels the whole
        // import.
        var sourceUnits = ShowImportUnitSelection();
        if (!sourceUnits.HasValue) return;

        ImportPlyFile(filePath, sourceUnits.Value);
    }

    private void ImportPlyFile(string filePath, UnitSystem sourceUnits)
    {
        KrillLogger.Info($"Importing PLY file: {filePath} (Source units: {sourceUnits})");
        // The tree is refreshed directly on success instead of waiting for the manager's
        // ObjectAdded event.
        if (ImportPlyCommand.ImportPlyFile(filePath, null, null, true, sourceUnits, false, false))
        {
            KrillLogger.Info("PLY file imported successfully.");
            RefreshSplatList();
            return;
        }

        KrillLogger.Warn("Failed to import PLY file. Check command line for errors.");
    }

    /// <summary>
    /// Asks for the source units of the PLY on the command line. Enter
    /// keeps the last-used units; Escape cancels the import.
    /// </summary>
    private static UnitSystem? ShowImportUnitSelection()
    {
        // Returns null for Escape or any other result that is not a point or option pick. Enter
        // returns the stored default, and each pick becomes the new default.
        var getOption = new GetOption();

        string defaultLabel;
        // Sets only the label shown in the prompt. Any unit other than the four listed reads as
        // "Meters" here, while Enter still returns the stored value itself.
        switch (ImportPlyCommand.DefaultSourceUnits)
        {
            case UnitSystem.Millimeters:
                defaultLabel = "Millimeters";
                break;
            case UnitSystem.Centimeters:
                defaultLabel = "Centimeters";
                break;
            case UnitSystem.Feet:
                defaultLabel = "Feet";
                break;
            case UnitSystem.Inches:
                defaultLabel = "Inches";
                break;
            default:
                defaultLabel = "Meters";
                break;
        }

        getOption.SetCommandPrompt("Import scale (Enter=" + defaultLabel + ")");
        int metersIndex = getOption.AddOption("Meters");
        int millimetersIndex = getOption.AddOption("Millimeters");
        int centimetersIndex = getOption.AddOption("Centimeters");
        int feetIndex = getOption.AddOption("Feet");
        int inchesIndex = getOption.AddOption("Inches");
        // Accepting nothing makes Enter come back as GetResult.Nothing, the "keep default" case
        // below.
        getOption.AcceptNothing(true);

        var result = getOption.Get();
        if (result == GetResult.Cancel) return null;

        UnitSystem chosen;
        if (result == GetResult.Nothing)
        {
            chosen = ImportPlyCommand.DefaultSourceUnits;
        }
        else if (result == GetResult.Option)
        {
            int index = getOption.OptionIndex();
            if (index == metersIndex) chosen = UnitSystem.Meters;
            else if (index == millimetersIndex) chosen = UnitSystem.Millimeters;
            else if (index == centimetersIndex) chosen = UnitSystem.Centimeters;
            else if (index == feetIndex) chosen = UnitSystem.Feet;
            else if (index == inchesIndex) chosen = UnitSystem.Inches;
            else return null;
        }
        else
        {
            return null;
        }

        // The choice is written back, so the next import offers it as the Enter default.
        ImportPlyCommand.DefaultSourceUnits = chosen;
        return chosen;
    }


    /// <summary>
    /// Flips the static global-edit flag, then brings the document in line with it: layer
    /// visibility and volume colours are re-applied, Krill objects are deselected and the tree
    /// selection is cleared.
    /// </summary>
    private void OnEditModeToggleChanged(object? sender, EventArgs e)
    {
        // The constructor calls ApplyGlobalVolumeEditToggleAppearance, not this handler. The guard
        // keeps any click or event during construction from flipping the mode.
        if (_isInitializing) return;
        if (EulaGate.EnsureAccepted()) return;

        if (_globalVolumeEditToggle != null)
        {
            IsEditMode = !IsEditMode;
            ApplyGlobalVolumeEditToggleAppearance(IsEditMode);
            KrillLogger.Info($"Global Volume Edit {(IsEditMode ? "enabled" : "disabled")}");

            // Re-apply layer visibility (which flips per IsEditMode),
            // recolour every Krill volume, then drop selection on every
            // Krill object and clear our tracking + tree highlight.
            IdleDispatcher.Flush();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                KrillPlugin.ApplyScopedLayerVisibility(doc);
                Krill.Data.CutterVisibilityHelper.RefreshKrillVolumeColors(doc);
                DeselectAllKrillObjects(doc);
                // Clearing the last-synced set makes the next display pass treat whatever is still
                // selected as new and copy it into the tree.
                _lastSyncedSelectionIds.Clear();
                try
                {
                    // The programmatic clear must not push an empty selection back into the
                    // viewport, hence the suppression with a finally reset.
                    _suppressSelectionSync = true;
                    ClearTreeSelection();
                }
                finally
                {
                    _suppressSelectionSync = false;
                }
                doc.Views.Redraw();
            }
        }
    }

    /// <summary>
    /// Highlight background when on, transparent when off. The tooltip text also carries the
    /// current state.
    /// </summary>
    private void ApplyGlobalVolumeEditToggleAppearance(bool active)
    {
        if (_globalVolumeEditToggle == null) return;
        _globalVolumeEditToggle.BackgroundColor = active
            ? SystemColors.Highlight
            : Eto.Drawing.Colors.Transparent;
        _globalVolumeEditToggle.ToolTip =
            $"Global Volume Edit ({(active ? "On" : "Off")}) — show global cut/crop volumes as editable wireframes and preview their effect on splats";
    }

    /// <summary>
    /// Cycle: while inactive, a click runs _KrillSplatEdit, but only inside an editable block.
    /// While active without rings, a click turns rings on and nothing else. While active with
    /// rings, a click runs _KrillSplatEdit again.
    /// </summary>
    private void OnSplatEditButtonClick(object? sender, EventArgs e)
    {
        if (RhinoDoc.ActiveDoc == null) return;

        if (SplatSelectionManager.IsActive())
        {
            // Active: the first click switches rings on, the next one
            // leaves splat edit.
            if (!SplatSelectionManager.IsMaskMode())
            {
                SplatSelectionManager.ToggleMaskMode(true);
                return;
            }
            RhinoApp.RunScript("_KrillSplatEdit", false);
            return;
        }

        // Inactive. The mode only means something inside an editable
        // block, so say so rather than acting silently.
        if (!CanUseSplatEdit())
        {
            RhinoApp.WriteLine("Krill: enter a block edit on a Krill block (double-click it) to use splat edit.");
            return;
        }

        RhinoApp.RunScript("_KrillSplatEdit", false);
    }

    /// <summary>
    /// Activation callback from SplatSelectionManager. It only repaints the button.
    /// </summary>
    private void OnSplatEditActiveChanged(bool active)
    {
        ApplySplatEditToggleAppearance(active);
    }

    /// <summary>
    /// True when there is a Krill block currently open for editing that
    /// holds splat data, which is the only context splat edit can act in.
    /// </summary>
    private static bool CanUseSplatEdit()
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null) return false;

        KrillBlockEditState state = KrillPlugin.GetEditState(doc);
        if (state == null || !state.InEdit || state.EditingDefId == Guid.Empty)
        {
            return false;
        }

        foreach (SplatObject splatObject in SplatObjectManager.ForDoc(doc).GetAllObjects())
        {
            if (splatObject == null || splatObject.IsDeleted) continue;
            if (splatObject.DefId != state.EditingDefId) continue;
            if (splatObject.SplatData == null || splatObject.SplatData.Length == 0) continue;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Three looks: an accent fill when rings are on, a light accent when only the mode is on, and
    /// transparent otherwise. The icon switches to the disabled variant when the mode is off and no
    /// editable block qualifies.
    /// </summary>
    private void ApplySplatEditToggleAppearance(bool active)
    {
        if (_splatEditButton == null) return;

        // An active session counts as available without re-checking the block, so the button stays
        // usable for leaving the mode.
        bool available = active || CanUseSplatEdit();

        // Plain highlight marks the mode on, a solid accent fill marks
        // rings on.
        bool rings = active && SplatSelectionManager.IsMaskMode();

        _splatEditButton.BackgroundColor = rings
            ? RingModeAccentColor
            : active
                ? KrillIcons.AccentColorLight
                : Eto.Drawing.Colors.Transparent;

        _splatEditButton.Image = available ? KrillIcons.SplatEdit : KrillIcons.SplatEditDisabled;
        _splatEditButton.ToolTip = SplatEditToggleTooltip(active, available, rings);
    }

    /// <summary>
    /// Runs from edit-state changes, rebuilds, selection changes and OnLoad, because
    /// CanUseSplatEdit reads live document state.
    /// </summary>
    private void UpdateSplatEditButtonState()
    {
        // Availability changes with the edit state and the selection, so
        // the button has to re-evaluate when those do.
        ApplySplatEditToggleAppearance(SplatSelectionManager.IsActive());
    }

    /// <summary>
    /// Unavailable text takes priority over the rings text, which takes priority over the On/Off
    /// text. Only the On variant adds the hint about rings.
    /// </summary>
    private static string SplatEditToggleTooltip(bool active, bool available, bool rings)
    {
        if (!available)
        {
            return "Splat edit — unavailable here. Enter a block edit on a Krill block (double-click it) first, then delete individual splats inside it.";
        }

        if (rings)
        {
            return "Splat edit — RINGS on. Each splat is outlined, and a rectangle now selects every splat it touches (not just those centred inside it). Click still picks only what you can see. Click again to leave splat edit.";
        }

        return "Splat edit (" + (active ? "On" : "Off") + ") — delete individual splats inside the block being edited. Click a splat or drag a rectangle; Delete removes, Escape clears/exits." + (active ? " Click again to outline the splats (rings)." : "");
    }

    /// <summary>
    /// Without an active document the command is not run.
    /// </summary>
    private void OnDiagnosticsButtonClick(object? sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;
        if (RhinoDoc.ActiveDoc == null) return;
        RhinoApp.RunScript("_KrillCopyDiagnostics", false);
    }

    /// <summary>
    /// Opens the license dialog in view mode. Any exception is caught and only reported on the
    /// command line.
    /// </summary>
    private void OnInfoButtonClick(object? sender, EventArgs e)
    {
        try
        {
            var dialog = new EulaDialog(EulaDialog.DialogMode.View);
            dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Krill: Could not show About dialog: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs the whole context first, so a click that does nothing can still be traced. The command
    /// runs only when there is a document and a block row is selected.
    /// </summary>
    private void OnKrillBlockEditButtonClick(object? sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;

        var doc = RhinoDoc.ActiveDoc;
        var editState = doc != null ? KrillPlugin.GetEditState(doc) : null;
        var selectedNode = TryGetSelectedBlockNode();
        KrillLogger.Info(
            $"KrillBlockEdit invoked: " +
            $"selectedNodeKind={selectedNode?.NodeKind.ToString() ?? "null"}, " +
            $"selectedNodeName='{selectedNode?.DisplayName ?? ""}', " +
            $"editStateInEdit={editState?.InEdit ?? false}, " +
            $"doc={(doc?.RuntimeSerialNumber ?? 0)}");
        if (doc == null)
        {
            KrillLogger.Warn("KrillBlockEdit: no active document.");
            return;
        }

        if (selectedNode == null)
        {
            KrillLogger.Info("KrillBlockEdit: ignored (no block row selected).");
            return;
        }

        RhinoApp.RunScript("_KrillBlockEdit", false);
    }

    /// <summary>
    /// Flips the legacy-format banner visible when the active document
    /// carries the legacy marker AND has an empty def registry.
    /// </summary>
    private void UpdateLegacyFormatBanner(RhinoDoc? doc)
    {
        if (_legacyFormatBanner == null) return;
        if (doc == null)
        {
            _legacyFormatBanner.Visible = false;
            return;
        }

        bool hasLegacyMarker = false;
        try { hasLegacyMarker = !string.IsNullOrWhiteSpace(doc.Strings.GetValue("Krill_Folders")); }
        catch { hasLegacyMarker = false; }

        if (!hasLegacyMarker)
        {
            _legacyFormatBanner.Visible = false;
            return;
        }

        var registry = KrillPlugin.GetDefRegistry(doc);
        bool hasNewFormatBlocks = registry != null && registry.Count > 0;
        _legacyFormatBanner.Visible = !hasNewFormatBlocks;
    }

    /// <summary>
    /// Detaches the activation listener that OnLoad or the constructor attached.
    /// </summary>
    protected override void OnUnLoad(EventArgs e)
    {
        SplatSelectionManager.RemoveActivationListener(OnSplatEditActiveChanged);
        base.OnUnLoad(e);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        // Removing before adding keeps the constructor's registration and this one from both
        // staying attached.
        SplatSelectionManager.RemoveActivationListener(OnSplatEditActiveChanged);
        SplatSelectionManager.AddActivationListener(OnSplatEditActiveChanged);
        // The mode may have changed while the panel was unloaded, so the button is repainted on
        // load.
        UpdateSplatEditButtonState();
    }

    /// <summary>
    /// Subscribes the panel to the doc-level <see cref="KrillBlockEditState"/>
    /// instance so the button states reflect <c>InEdit</c> changes
    /// without polling. Re-subscribes if the active doc's state changed.
    /// </summary>
    private void HookKrillBlockEditState()
    {
        var doc = RhinoDoc.ActiveDoc;
        var current = doc != null ? KrillPlugin.GetEditState(doc) : null;
        if (ReferenceEquals(_subscribedEditState, current)) return;

        if (_subscribedEditState != null)
            _subscribedEditState.StateChanged -= OnKrillBlockEditStateChanged;
        _subscribedEditState = current;
        if (_subscribedEditState != null)
            _subscribedEditState.StateChanged += OnKrillBlockEditStateChanged;

        UpdateKrillBlockEditButtonState();
        UpdateSplatEditButtonState();
    }

    /// <summary>
    /// StateChanged may come from any thread, so the button, banner and redraw work is posted to
    /// the UI thread.
    /// </summary>
    private void OnKrillBlockEditStateChanged(object? sender, EventArgs e)
    {
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            UpdateKrillBlockEditButtonState();
            UpdateSplatEditButtonState();
            UpdateStaleStateBanner();
            RhinoDoc.ActiveDoc?.Views.Redraw();
        });
    }

    /// <summary>
    /// Shows the stale-state banner when Krill's edit-state flag is
    /// <c>InEdit=true</c> but no Krill Block def is actually being
    /// edited.
    /// </summary>
    private void UpdateStaleStateBanner()
    {
        if (_staleStateBanner == null) return;

        var doc = RhinoDoc.ActiveDoc;
        var editState = doc != null ? KrillPlugin.GetEditState(doc) : null;
        bool externallyStale = editState != null
            && editState.InEdit
            && editState.EditingDefId == Guid.Empty;

        _staleStateBanner.Visible = externallyStale;
    }

    /// <summary>
    /// Subscribes the panel to the per-doc <see cref="KrillDefRegistry"/>
    /// instance. Re-subscribes if the registry changed.
    /// </summary>
    private void HookKrillDefRegistry()
    {
        var doc = RhinoDoc.ActiveDoc;
        var current = doc != null ? KrillPlugin.GetDefRegistry(doc) : null;
        if (ReferenceEquals(_subscribedRegistry, current)) return;

        if (_subscribedRegistry != null)
            _subscribedRegistry.Changed -= OnKrillDefRegistryChanged;
        _subscribedRegistry = current;
        if (_subscribedRegistry != null)
            _subscribedRegistry.Changed += OnKrillDefRegistryChanged;
    }

    /// <summary>
    /// Registry edits during undo or redo playback are skipped. Both the document's own flags and
    /// the transform handler's flag are checked.
    /// </summary>
    private void OnKrillDefRegistryChanged(object? sender, KrillDefRegistryChangedArgs e)
    {
        // Skip while undo / redo is playing back.
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null && (doc.UndoActive || doc.RedoActive)) return;
        if (Krill.Data.TransformEventHandler.IsUndoRedoInProgress) return;

        // Marshal to the UI thread — Eto controls are not safe to mutate
        // from arbitrary threads.
        Eto.Forms.Application.Instance.AsyncInvoke(() => RefreshSplatList());
    }

    /// <summary>
    /// Enables/disables the Edit Block button based on tree selection,
    /// edit state, and the external-stale-state probe.
    /// </summary>
    private void UpdateKrillBlockEditButtonState()
    {
        if (_krillBlockEditButton == null) return;

        var doc = RhinoDoc.ActiveDoc;
        KrillBlockEditState editState = doc != null ? KrillPlugin.GetEditState(doc) : null;
        KrillTreeNode selectedBlockNode = TryGetSelectedBlockNode();

        bool inEdit = editState?.InEdit ?? false;
        // editState cannot be null here, because inEdit is only true when editState exists and
        // says InEdit.
        bool externallyStale = inEdit && editState.EditingDefId == Guid.Empty;
        bool canEdit = selectedBlockNode != null
            && !inEdit
            && !externallyStale;

        _krillBlockEditButton.Enabled = canEdit;
        _krillBlockEditButton.ToolTip = canEdit
            ? "Edit this Krill Block (double-click alternative)"
            : externallyStale
                ? "Block Edit detected externally — close and reopen the block to enable"
                : inEdit
                    ? "Commit or cancel the current block edit first"
                    : "Select a Krill Block to enable";
    }

    /// <summary>
    /// Only clicks in the eye column on a non-root row toggle visibility.
    /// </summary>
    private void OnTreeCellClick(object? sender, GridCellMouseEventArgs e)
    {
        if (_visibilityColumn == null || e.GridColumn != _visibilityColumn) return;
        if (e.Item is not KrillTreeNode node) return;

        // The root rows have no visibility of their own.
        if (node.NodeKind == KrillTreeNodeKind.GlobalVolumesRoot
            || node.NodeKind == KrillTreeNodeKind.SplatContainersRoot)
        {
            return;
        }

        ToggleNodeVisibility(node);
    }

    /// <summary>
    /// A row bound to a Rhino object changes that object inside an undo record and redraws. A row
    /// without one only flips its in-memory IsEnabled. Both paths then rebuild the tree.
    /// </summary>
    private void ToggleNodeVisibility(KrillTreeNode node)
    {
        RhinoDoc doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        if (node.RhinoObjectId != Guid.Empty)
        {
            RhinoObject obj = doc.Objects.FindId(node.RhinoObjectId);
            if (obj == null || obj.IsDeleted) return;

            // One undo record covers the change, so one Undo step reverts the toggle.
            uint undoRecordSN = doc.BeginUndoRecord("Krill Toggle Visibility");
            try
            {
                bool isSplatProxy = node.NodeKind == KrillTreeNodeKind.SplatObject
                    && ProxyFileStatusHelper.IsKrillProxy(obj);

                // Only rows that are splat objects and whose object is a Krill proxy take this
                // path. Volumes, block instances and other rows flip real Rhino visibility
                // instead.
                if (isSplatProxy)
                {
                    // Splat proxies keep their Rhino visibility; the eye
                    // flips the proxy-visible user string that the
                    // conduit reads instead.
                    bool currentlyVisible = KrillUserStringKeys.ReadProxyVisible(obj);

                    // The attributes are duplicated and then passed to ModifyAttributes, so the
                    // change goes through the document table.
                    var attrs = obj.Attributes.Duplicate();
                    attrs.SetUserString(KeyProxyVisible,
                        currentlyVisible ? "false" : "true");
                    doc.Objects.ModifyAttributes(obj, attrs, true);

                    // Tells the conduit that its cached visibility no longer holds, in both
                    // branches.
                    SplatConduit.Instance?.MarkNativeVisibilityDirty();
                }
                else
                {
                    // For a block row, RhinoObjectId is the def's primary instance, so this hides
                    // or shows that instance.
                    obj.Attributes.Visible = !obj.Attributes.Visible;
                    obj.CommitChanges();
                    SplatConduit.Instance?.MarkNativeVisibilityDirty();
                }
            }
            finally
            {
                doc.EndUndoRecord(undoRecordSN);
            }

            doc.Views.Redraw();
        }
        else
        {
            node.IsEnabled = !node.IsEnabled;
        }

        RefreshSplatList();
    }

    /// <summary>
    /// Layer additions, deletions and modifications can change what the tree shows, so each one
    /// queues a full rebuild on the UI thread.
    /// </summary>
    private void OnLayerTableEvent(object? sender, LayerTableEventArgs e)
    {
        // Skip during the initial panel-construction window.
        if (_isInitializing) return;

        // Rebuild on any event that changes the tree's derived state.
        if (e.EventType == LayerTableEventType.Modified
            || e.EventType == LayerTableEventType.Added
            || e.EventType == LayerTableEventType.Deleted)
        {
            // UI-thread marshal — Eto controls aren't safe to mutate
            // from arbitrary threads.
            Eto.Forms.Application.Instance.AsyncInvoke(() => RefreshSplatList());
        }
    }

    /// <summary>
    /// Rebuilds only when Visible changed and the object has a volume or proxy row. Other attribute
    /// edits, such as renames via user strings, do not come through here.
    /// </summary>
    private void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        // Skip during the initial panel-construction window.
        if (_isInitializing) return;

        // Only a visibility flip on an object the panel shows a row for
        // can change what the tree displays.
        bool? oldVis = e.OldAttributes?.Visible;
        bool? newVis = e.NewAttributes?.Visible;
        // A null on either side (missing attributes) counts as its own value, so null-to-true
        // still triggers a rebuild.
        if (oldVis == newVis) return;

        if (!_nodesByRhinoObjectId.ContainsKey(e.RhinoObject.Id)) return;

        Eto.Forms.Application.Instance.AsyncInvoke(() => RefreshSplatList());
    }

    /// <summary>
    /// Each keystroke rebuilds the whole tree with the new filter.
    /// </summary>
    private void OnSearchTextChanged(object? sender, EventArgs e)
    {
        if (_searchBox == null) return;
        var text = _searchBox.Text?.Trim();
        _searchFilter = string.IsNullOrEmpty(text) ? null : text;
        RefreshSplatList();
    }

    /// <summary>
    /// Recursively removes children that neither match nor lead to a match.
    /// Root nodes are always kept.
    /// </summary>
    private static bool ApplySearchFilter(KrillTreeNode node, string filter)
    {
        bool childMatch = false;
        // Iterates a copy, because removal happens inside the loop.
        foreach (var child in node.Children.OfType<KrillTreeNode>().ToList())
        {
            if (ApplySearchFilter(child, filter))
            {
                childMatch = true;
            }
            else
            {
                node.Children.Remove(child);
            }
        }

        if (childMatch)
        {
            node.Expanded = true;
        }

        // Roots are kept even with no matching child, so both headings stay on screen with an
        // empty body.
        if (node.NodeKind == KrillTreeNodeKind.GlobalVolumesRoot ||
            node.NodeKind == KrillTreeNodeKind.SplatContainersRoot)
        {
            return true;
        }

        return NodeMatchesSearch(node, filter) || childMatch;
    }

    /// <summary>
    /// Case-insensitive substring test, in this order: row name, file path, then the object's
    /// display-name, relative-path and volume-name user strings, then its layer's full path. An
    /// empty filter matches everything, and any exception during the object lookup gives false.
    /// </summary>
    private static bool NodeMatchesSearch(KrillTreeNode node, string filter)
    {
        if (string.IsNullOrEmpty(filter)) return true;

        var cmp = StringComparison.OrdinalIgnoreCase;
        if (!string.IsNullOrEmpty(node.DisplayName)
            && node.DisplayName.IndexOf(filter, cmp) >= 0)
            return true;
        if (!string.IsNullOrEmpty(node.FilePath)
            && node.FilePath.IndexOf(filter, cmp) >= 0)
            return true;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return false;

        if (node.RhinoObjectId != Guid.Empty)
        {
            try
            {
                var rhinoObj = doc.Objects.FindId(node.RhinoObjectId);
                if (rhinoObj != null && !rhinoObj.IsDeleted)
                {
                    var displayName = rhinoObj.Attributes.GetUserString("Krill_DisplayName");
                    if (!string.IsNullOrEmpty(displayName)
                        && displayName.IndexOf(filter, cmp) >= 0)
                        return true;

                    var relPath = rhinoObj.Attributes.GetUserString("Krill_RelativePath");
                    if (!string.IsNullOrEmpty(relPath)
                        && relPath.IndexOf(filter, cmp) >= 0)
                        return true;

                    var volName = rhinoObj.Attributes.GetUserString("Krill_VolumeName");
                    if (!string.IsNullOrEmpty(volName)
                        && volName.IndexOf(filter, cmp) >= 0)
                        return true;

                    // Include the object's layer path in the search.
                    var layerIndex = rhinoObj.Attributes.LayerIndex;
                    // Guards the layer index before indexing doc.Layers, so a bad index skips the
                    // layer test instead of throwing.
                    if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
                    {
                        var layerPath = doc.Layers[layerIndex]?.FullPath;
                        if (!string.IsNullOrEmpty(layerPath)
                            && layerPath.IndexOf(filter, cmp) >= 0)
                            return true;
                    }
                }
            }
            catch { }
        }

        return false;
    }

    /// <summary>
    /// Runs synchronously on the calling thread, so callers outside the UI thread marshal to it
    /// first, as the event handlers here do.
    /// </summary>
    public void RefreshSplatList()
    {
        RebuildTree();
    }

    /// <summary>
    /// Static route used by the undo handler. Does nothing when no panel is alive. Otherwise the
    /// rebuild is queued, not run inline.
    /// </summary>
    internal static void RequestRefresh()
    {
        if (_currentInstance != null && _currentInstance.TryGetTarget(out var panel))
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() => panel.RefreshSplatList());
        }
    }

    /// <summary>
    /// Walks the current tree selection and returns the first node that
    /// represents a Krill Block.
    /// </summary>
    public static KrillTreeNode? TryGetSelectedBlockNode()
    {
        if (_currentInstance == null || !_currentInstance.TryGetTarget(out var panel))
            return null;

        if (panel._treeView == null) return null;

        // Scan all selected rows for any Block; fall back to
        // SelectedItem when no multi-set is available.
        try
        {
            if (panel._treeView.SelectedItems is IEnumerable<object> items)
            {
                foreach (var o in items)
                {
                    if (o is KrillTreeNode n && n.NodeKind == KrillTreeNodeKind.Block) return n;
                }
            }
        }
        catch { }

        if (panel._treeView.SelectedItem is KrillTreeNode node
            && node.NodeKind == KrillTreeNodeKind.Block)
        {
            return node;
        }
        return null;
    }

    /// <summary>
    /// Order matters: banners, then capture of the selection to keep, then data gathering, then a
    /// full rebuild of both roots under selection suppression, then the search prune, a data-store
    /// reset and the selection restore. The buttons are refreshed only after suppression ends.
    /// </summary>
    private void RebuildTree()
    {
        if (_treeView == null) return;

        var doc = RhinoDoc.ActiveDoc;
        UpdateLegacyFormatBanner(doc);
        UpdateStaleStateBanner();

        // Preserve current selection — capture rhino object IDs
        var preservedSelectionIds = new HashSet<Guid>();
        if (doc != null)
        {
            try
            {
                foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
                {
                    if (obj != null && (obj is InstanceObject
                        || ProxyFileStatusHelper.IsKrillProxy(obj)
                        || !string.IsNullOrEmpty(obj.Attributes.GetUserString("Krill_VolumeKind"))))
                    {
                        preservedSelectionIds.Add(obj.Id);
                    }
                }
            }
            catch { }
        }

        // Fallback: the rows currently selected in the tree.
        if (preservedSelectionIds.Count == 0)
        {
            foreach (var vm in GetSelectedViewModels())
            {
                if (vm.ObjectId != Guid.Empty)
                    preservedSelectionIds.Add(vm.ObjectId);
            }
        }

        // Deleted splat objects are left out up front, so neither the root walk nor the proxy
        // lookups see them.
        var loadedObjects = doc != null
            ? SplatObjectManager.ForDoc(doc).GetAllObjects().Where(o => !o.IsDeleted).ToList()
            : new List<SplatObject>();

        var loadedByProxyId = loadedObjects
            .Where(o => o.ProxyObjectId != Guid.Empty)
            .ToDictionary(o => o.ProxyObjectId, o => o);

        var registry = doc != null ? KrillPlugin.GetDefRegistry(doc) : null;
        // Document-level global lists. Membership alone makes an object a root candidate below,
        // even without tags.
        var globalCropIds = doc != null
            ? new HashSet<Guid>(CropVolumeAssignmentHelper.GetGlobalCropIds(doc))
            : new HashSet<Guid>();
        var globalCutIds = doc != null
            ? new HashSet<Guid>(CutterAssignmentHelper.GetGlobalCutIds(doc))
            : new HashSet<Guid>();

        // Suppress the SelectionChanged handler's panel→viewport sync
        // during the entire rebuild; every selection change here is
        // programmatic.
        _suppressSelectionSync = true;
        try
        {
            _splatObjects.Clear();
            _treeData.Clear();
            _nodesByRhinoObjectId.Clear();
            _blockNodesByDefId.Clear();

            var globalVolumesNode = new KrillTreeNode
            {
                NodeKind = KrillTreeNodeKind.GlobalVolumesRoot,
                DisplayName = "Global Volumes",
                Expanded = true,
            };

            var splatRootNode = new KrillTreeNode
            {
                NodeKind = KrillTreeNodeKind.SplatContainersRoot,
                DisplayName = "Krill Blocks",
                Expanded = true,
            };

            // Track which volume Rhino IDs the block walk claimed, so the
            // root walk below doesn't double-add them.
            var nestedClaimed = new HashSet<Guid>();

            if (registry != null && doc != null)
            {
                // Top-level blocks come in name order, case-insensitive in the current culture,
                // with a null name sorting as empty. The ToList snapshot keeps the loop
                // independent of registry changes.
                foreach (var identity in registry.EnumerateAll().OrderBy(d => d.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase).ToList())
                {
                    var instanceDef = doc.InstanceDefinitions.FindId(identity.DefId);
                    if (instanceDef == null || instanceDef.IsDeleted) continue;

                    // Defs nested in a Krill-typed def are reached by recursion from their
                    // container, not listed at the top.
                    if (!IsTopLevelKrillDef(instanceDef)) continue;

                    var blockNode = BuildBlockNode(doc, instanceDef, identity,
                                                   loadedObjects, nestedClaimed, depth: 0);
                    if (blockNode != null) splatRootNode.Children.Add(blockNode);
                }
            }

            // Root-level walk: every Krill volume not claimed by the
            // block walk and not block-local becomes a child of the
            // Global Volumes node.
            if (doc != null)
            {
                // Copies of the global lists. Each id the walk turns into a row is removed, so
                // what is left goes to the fallback.
                var localCropIds = new HashSet<Guid>(globalCropIds);
                var localCutIds = new HashSet<Guid>(globalCutIds);
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted) continue;
                    if (nestedClaimed.Contains(obj.Id)) continue;
                    var isCutter = !string.IsNullOrEmpty(obj.Attributes.GetUserString("Krill_Cutter"));
                    var isVol = !string.IsNullOrEmpty(obj.Attributes.GetUserString("Krill_VolumeKind"));
                    var isEditVol = string.Equals(obj.Attributes.GetUserString("Krill_EditVolume"),
                        "true", StringComparison.OrdinalIgnoreCase);
                    bool viaList = globalCropIds.Contains(obj.Id) || globalCutIds.Contains(obj.Id);
                    if (!isCutter && !isVol && !isEditVol && !viaList) continue;

                    var scope = KrillUserStringKeys.ReadVolumeScopeKind(obj);
                    if (string.Equals(scope, "BlockLocal",
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        // Block-local volume: handled in BuildBlockNode.
                        continue;
                    }

                    // Global root volume.
                    bool isGlobalRoot = scope == "Global"
                        || viaList
                        || (isCutter && !IsVolumeAssignedToAnyProxy(obj.Id, loadedObjects));
                    if (!isGlobalRoot) continue;

                    var name = KrillUserStringKeys.ReadVolumeName(obj);
                    var sortOrder = KrillUserStringKeys.ReadSortOrder(obj);
                    var vn = new KrillTreeNode
                    {
                        NodeKind = KrillTreeNodeKind.Volume,
                        RhinoObjectId = obj.Id,
                        DisplayName = name,
                        IsLoaded = true,
                        IsEnabled = true,
                        SortOrder = sortOrder,
                    };
                    globalVolumesNode.Children.Add(vn);
                    _nodesByRhinoObjectId[obj.Id] = vn;

                    localCropIds.Remove(obj.Id);
                    localCutIds.Remove(obj.Id);
                }

                // Listed global IDs that weren't tagged get added through
                // the fallback.
                AddGlobalVolumeFallback(doc, localCropIds, globalVolumesNode, isCrop: true);
                AddGlobalVolumeFallback(doc, localCutIds, globalVolumesNode, isCrop: false);
            }

            _treeData.Add(globalVolumesNode);
            _treeData.Add(splatRootNode);

            // Prunes after the full build, so _nodesByRhinoObjectId still holds rows the filter
            // removed.
            if (!string.IsNullOrWhiteSpace(_searchFilter))
            {
                ApplySearchFilter(globalVolumesNode, _searchFilter);
                ApplySearchFilter(splatRootNode, _searchFilter);
            }

            if (_pendingExpandKrillBlocksRoot)
            {
                splatRootNode.Expanded = true;
                _pendingExpandKrillBlocksRoot = false;
            }

            // TreeGridView fires Expanded/Collapsed events when its
            // DataStore is replaced; don't let them touch the per-def
            // expansion set.
            _suppressExpansionTracking = true;
            try
            {
                _treeView.DataStore = _treeData;
            }
            finally
            {
                _suppressExpansionTracking = false;
            }

            // Clearing before restoring means only the preserved ids end up selected, not stale
            // rows from before.
            ClearTreeSelection();

            if (preservedSelectionIds.Count > 0)
            {
                RestoreTreeSelection(preservedSelectionIds);
            }
        }
        finally
        {
            _suppressSelectionSync = false;
        }

        // Runs after suppression ends, so the button states reflect the restored selection.
        UpdateButtonStates();
    }

    /// <summary>
    /// Returns true when the def should appear as a TOP-LEVEL row in the
    /// Krill Blocks tree: it has no containing def tagged as a Krill
    /// block. Nested Krill defs appear under their containing def.
    /// </summary>
    private static bool IsTopLevelKrillDef(InstanceDefinition def)
    {
        try
        {
            var containers = def.GetContainers();
            if (containers == null || containers.Length == 0) return true;
            foreach (var cont in containers)
            {
                if (cont == null) continue;
                if (KrillUserStringKeys.ReadKrillBlockType(cont) != null) return false;
            }
            return true;
        }
        catch
        {
            return true; // Defensive — don't hide on read errors
        }
    }

    /// <summary>
    /// Builds the panel node for <paramref name="def"/>. The def's
    /// contained objects are dispatched as follows:
    /// <list type="bullet">
    /// <item>An <see cref="InstanceObject"/> referencing another
    /// registered Krill def recurses into a child
    /// <see cref="KrillTreeNodeKind.Block"/> node; other instances are
    /// skipped.</item>
    /// <item>A PointCloud Krill proxy becomes a splat node via
    /// <see cref="BuildSplatObjectNode"/>.</item>
    /// <item>An object tagged as a volume (<c>Krill_VolumeKind</c>,
    /// <c>Krill_Cutter</c> or block-local scope) becomes a volume child
    /// and is recorded in <paramref name="localVolumeIdsClaimed"/>.</item>
    /// </list>
    /// Recursion is depth-guarded.
    /// </summary>
    /// <param name="localVolumeIdsClaimed">
    /// Output: every block-local volume Rhino id added during this walk.
    /// </param>
    private KrillTreeNode? BuildBlockNode(
        RhinoDoc doc,
        InstanceDefinition def,
        KrillDefIdentity identity,
        IReadOnlyList<SplatObject> loadedObjects,
        HashSet<Guid> localVolumeIdsClaimed,
        int depth)
    {
        if (depth > 64)
        {
            KrillLogger.Warn($"KrillPanel: tree depth guard hit at def '{def.Name}'.");
            return new KrillTreeNode
            {
                NodeKind = KrillTreeNodeKind.Block,
                DomainId = def.Id,
                DisplayName = (identity.Name ?? def.Name ?? "(unnamed)") + " …",
            };
        }

        // RhinoObjectId is the def's primary instance, or empty when there is none. The
        // tree-to-viewport sync selects that instance for a block row.
        var blockNode = new KrillTreeNode
        {
            NodeKind = KrillTreeNodeKind.Block,
            DomainId = def.Id,
            RhinoObjectId = KrillBlockEditCommand.FindPrimaryIRef(def)?.Id ?? Guid.Empty,
            DisplayName = identity.Name ?? def.Name ?? "(unnamed)",
            SortOrder = 0,
            // Restore prior expansion state; first-time blocks are collapsed.
            Expanded = _expandedBlockDefIds.Contains(def.Id),
        };
        // Registered before the children are walked. If the same def is reached again under
        // another parent, the later row replaces this entry.
        _blockNodesByDefId[def.Id] = blockNode;

        RhinoObject[] objects = null;
        // A throwing GetObjects is logged, and the row is returned with no children.
        try { objects = def.GetObjects(); }
        catch (Exception ex) { KrillLogger.Warn($"KrillPanel: def.GetObjects threw for '{def.Name}': {ex.Message}"); }
        if (objects == null) return blockNode;

        // Looked up once per call and used only to tell Krill nested defs from other block
        // instances.
        var registry = KrillPlugin.GetDefRegistry(doc);

        // Checks run in order: instance, then point-cloud proxy, then volume tags. The first match
        // decides the row kind and the rest are skipped.
        foreach (var obj in objects)
        {
            if (obj == null || obj.IsDeleted) continue;

            // Nested InstanceObject of a Krill def → child Block node.
            if (obj is InstanceObject nestedInstance)
            {
                var nestedDef = nestedInstance.InstanceDefinition;
                if (nestedDef == null) continue;
                var nestedIdentity = registry?.TryGet(nestedDef.Id);
                if (nestedIdentity == null) continue; // skip non-Krill blocks

                var childBlock = BuildBlockNode(doc, nestedDef, nestedIdentity.Value,
                                                loadedObjects, localVolumeIdsClaimed, depth + 1);
                if (childBlock != null) blockNode.Children.Add(childBlock);
                continue;
            }

            // Krill splat proxy.
            if (obj.Geometry is PointCloud
                && ProxyFileStatusHelper.IsKrillProxy(obj))
            {
                var splatNode = BuildSplatObjectNode(doc, obj, loadedObjects);
                if (splatNode != null) blockNode.Children.Add(splatNode);
                continue;
            }

            // Krill volume inside the block.
            var volKindStr = obj.Attributes.GetUserString("Krill_VolumeKind");
            var scope = obj.Attributes.GetUserString("Krill_VolumeScopeKind");
            var isCutterTag = !string.IsNullOrEmpty(obj.Attributes.GetUserString("Krill_Cutter"));
            if (string.IsNullOrEmpty(volKindStr) && !isCutterTag
                && !string.Equals(scope, "BlockLocal",
                                   StringComparison.OrdinalIgnoreCase))
            {
                // Non-Krill loose object inside the block. Skip.
                continue;
            }

            var locName = KrillUserStringKeys.ReadVolumeName(obj);
            var locSort = KrillUserStringKeys.ReadSortOrder(obj);
            var locVol = new KrillTreeNode
            {
                NodeKind = KrillTreeNodeKind.Volume,
                RhinoObjectId = obj.Id,
                DisplayName = locName,
                IsLoaded = true,
                IsEnabled = true,
                SortOrder = locSort,
            };
            blockNode.Children.Add(locVol);
            // Registered by object id, so selection restore and attribute events can find
            // block-local volumes.
            _nodesByRhinoObjectId[obj.Id] = locVol;
            localVolumeIdsClaimed.Add(obj.Id);
        }

        return blockNode;
    }

    /// <summary>
    /// Builds a <see cref="KrillTreeNodeKind.SplatObject"/> panel node for
    /// one in-block Krill proxy and registers it with the panel's
    /// tracking dictionary and the view-model list.
    /// </summary>
    private KrillTreeNode BuildSplatObjectNode(
        RhinoDoc doc,
        RhinoObject proxy,
        IReadOnlyList<SplatObject> loadedObjects)
    {
        SplatObject splatObj = null;
        foreach (var so in loadedObjects)
        {
            if (so.ProxyObjectId == proxy.Id) { splatObj = so; break; }
        }
        if (splatObj == null)
        {
            // Fall back to the splat id stored on the proxy.
            var splatIdStr = proxy.Attributes.GetUserString("Krill_SplatId");
            if (!string.IsNullOrEmpty(splatIdStr) && Guid.TryParse(splatIdStr, out var splatGuid))
            {
                foreach (var so in loadedObjects)
                {
                    if (so.Id == splatGuid) { splatObj = so; break; }
                }
            }
        }

        var proxyIsMissing = ProxyFileStatusHelper.GetIsMissingFlag(proxy);
        var proxyIsProxyVisible = true;
        var visStr = proxy.Attributes.GetUserString(KeyProxyVisible);
        // bool.TryParse writes false when it fails, so a proxy-visible string that is present but
        // not "true" or "false" shows the row as hidden.
        if (!string.IsNullOrEmpty(visStr)) bool.TryParse(visStr, out proxyIsProxyVisible);

        string displayName;
        string filePath;
        bool isEnabled;
        if (splatObj != null)
        {
            displayName = splatObj.DisplayName;
            filePath = splatObj.FilePath ?? "";
            isEnabled = splatObj.IsEnabled;
        }
        else
        {
            // Name order: display-name user string, then the object name, then "Splat Object".
            displayName = proxy.Attributes.GetUserString("Krill_DisplayName")
                          ?? proxy.Attributes.Name
                          ?? "Splat Object";
            filePath = proxy.Attributes.GetUserString("Krill_FilePath")
                       ?? proxy.Attributes.GetUserString("Krill_RelativePath")
                       ?? "";
            isEnabled = true;
            var enStr = proxy.Attributes.GetUserString("Krill_Enabled");
            // Same TryParse rule: an unparsable Krill_Enabled string reads as disabled.
            if (!string.IsNullOrEmpty(enStr)) bool.TryParse(enStr, out isEnabled);

            // When no loaded object backs the proxy, an unresolvable file path also marks the row
            // missing.
            if (!proxyIsMissing)
            {
                proxyIsMissing = string.IsNullOrEmpty(
                    ProxyFileStatusHelper.ResolveProxyFilePath(proxy, doc));
            }
        }

        var node = new KrillTreeNode
        {
            NodeKind = KrillTreeNodeKind.SplatObject,
            DomainId = splatObj?.Id ?? Guid.Empty,
            RhinoObjectId = proxy.Id,
            DisplayName = displayName,
            FilePath = filePath,
            IsLoaded = splatObj != null,
            IsMissing = proxyIsMissing,
            IsEnabled = isEnabled,
            IsProxyVisible = proxyIsProxyVisible,
            SortOrder = 0,
        };

        _nodesByRhinoObjectId[proxy.Id] = node;

        // One view-model row per in-block proxy.
        var viewModel = new SplatObjectViewModel
        {
            DisplayName = displayName,
            FilePath = filePath,
            ObjectId = proxy.Id,
            IsLoaded = splatObj != null,
            IsMissing = proxyIsMissing,
            IsEnabled = isEnabled,
            IsProxyVisible = proxyIsProxyVisible,
        };
        // Rebuilt only here, so _splatObjects mirrors the splat rows currently in the tree.
        _splatObjects.Add(viewModel);

        return node;
    }

    /// <summary>
    /// Collects cut-volume and crop-volume nodes for a splat proxy.
    /// Crop volumes that are global are skipped, as is any volume that
    /// already has a node. Records the nodes in
    /// <paramref name="localVolumesByProxy"/>.
    /// </summary>
    private void CollectLocalVolumes(
        RhinoDoc doc,
        SplatObject splatObj,
        Dictionary<Guid, SplatObject> loadedByProxyId,
        HashSet<Guid> globalCropIds,
        Dictionary<Guid, List<KrillTreeNode>> localVolumesByProxy)
    {
        if (doc == null || splatObj.ProxyObjectId == Guid.Empty) return;

        var localForThisProxy = new List<KrillTreeNode>();

        // Local Cut volumes — proxy's Cutters list.
        if (splatObj.Cutters != null)
        {
            foreach (var cutterId in splatObj.Cutters)
            {
                if (cutterId == Guid.Empty) continue;
                if (_nodesByRhinoObjectId.ContainsKey(cutterId)) continue;
                var cutterObj = doc.Objects.FindId(cutterId);
                if (cutterObj == null || cutterObj.IsDeleted) continue;
                var name = KrillUserStringKeys.ReadVolumeName(cutterObj);
                var sortOrder = KrillUserStringKeys.ReadSortOrder(cutterObj);
                var cutterNode = new KrillTreeNode
                {
                    NodeKind = KrillTreeNodeKind.Volume,
                    RhinoObjectId = cutterId,
                    DisplayName = name,
                    IsLoaded = true,
                    IsEnabled = true,
                    SortOrder = sortOrder,
                };
                localForThisProxy.Add(cutterNode);
                _nodesByRhinoObjectId[cutterId] = cutterNode;
            }
        }

        // Local CropVolumes — proxy's CropVolumes list minus globals.
        if (splatObj.CropVolumes != null)
        {
            foreach (var cropId in splatObj.CropVolumes)
            {
                if (cropId == Guid.Empty) continue;
                // Only the crop path filters global ids. The cutter loop above does not test
                // global cut ids.
                if (globalCropIds.Contains(cropId)) continue;
                var cropObj = doc.Objects.FindId(cropId);
                if (cropObj == null || cropObj.IsDeleted) continue;
                if (_nodesByRhinoObjectId.ContainsKey(cropId)) continue;
                var name = KrillUserStringKeys.ReadVolumeName(cropObj);
                var sortOrder = KrillUserStringKeys.ReadSortOrder(cropObj);
                var cropNode = new KrillTreeNode
                {
                    NodeKind = KrillTreeNodeKind.Volume,
                    RhinoObjectId = cropId,
                    DisplayName = name,
                    IsLoaded = true,
                    IsEnabled = true,
                    SortOrder = sortOrder,
                };
                localForThisProxy.Add(cropNode);
                _nodesByRhinoObjectId[cropId] = cropNode;
            }
        }

        if (localForThisProxy.Count > 0)
            localVolumesByProxy[splatObj.ProxyObjectId] = localForThisProxy;
    }

    /// <summary>
    /// Adds a Global Volumes row for each listed id the root walk did not place. Each one is first
    /// moved to the internal crop or cutter layer, so this step changes the document during a
    /// rebuild.
    /// </summary>
    private void AddGlobalVolumeFallback(RhinoDoc doc, HashSet<Guid> pendingIds, KrillTreeNode root, bool isCrop)
    {
        foreach (var rid in pendingIds)
        {
            if (_nodesByRhinoObjectId.ContainsKey(rid)) continue;
            var obj = doc.Objects.FindId(rid);
            if (obj == null || obj.IsDeleted) continue;

            if (isCrop)
                CutterVisibilityHelper.MoveObjectToInternalCropLayer(doc, obj, false);
            else
                CutterVisibilityHelper.MoveObjectToInternalCuttersLayer(doc, obj, false);
            var name = KrillUserStringKeys.ReadVolumeName(obj);
            var sortOrder = KrillUserStringKeys.ReadSortOrder(obj);
            var volNode = new KrillTreeNode
            {
                NodeKind = KrillTreeNodeKind.Volume,
                RhinoObjectId = rid,
                DisplayName = name,
                IsLoaded = true,
                IsEnabled = true,
                SortOrder = sortOrder,
            };
            root.Children.Add(volNode);
            _nodesByRhinoObjectId[rid] = volNode;
        }
    }

    /// <summary>
    /// Linear scan of every loaded splat's cutter and crop lists. Costs one pass per candidate
    /// cutter in the root walk.
    /// </summary>
    private static bool IsVolumeAssignedToAnyProxy(Guid volumeId, List<SplatObject> loadedObjects)
    {
        foreach (var splatObj in loadedObjects)
        {
            if (splatObj.Cutters != null && splatObj.Cutters.Contains(volumeId)) return true;
            if (splatObj.CropVolumes != null && splatObj.CropVolumes.Contains(volumeId)) return true;
        }
        return false;
    }

    private void RestoreTreeSelection(HashSet<Guid> preservedIds)
    {
        SelectTreeNodesByRhinoObjectIds(preservedIds);
    }

    /// <summary>
    /// The add-volume buttons take their scope at click time, so they are never disabled here.
    /// </summary>
    private void UpdateButtonStates()
    {
        // Add Cut / Crop work anywhere — globals at model root, locals
        // inside an active block edit. Always enabled.
        if (_addCutButton != null) _addCutButton.Enabled = true;
        if (_addCropButton != null) _addCropButton.Enabled = true;

        UpdateKrillBlockEditButtonState();
        UpdateSplatEditButtonState();
    }

    /// <summary>
    /// Unlike the handlers that use AsyncInvoke, this one uses synchronous Invoke, so the caller
    /// waits until the tree has been rebuilt. The flag is set first so that rebuild opens the Krill
    /// Blocks root.
    /// </summary>
    private void OnSplatObjectAdded(object? sender, SplatObjectEventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null && (doc.UndoActive || doc.RedoActive)) return;
        if (Krill.Data.TransformEventHandler.IsUndoRedoInProgress) return;
        _pendingExpandKrillBlocksRoot = true;
        Eto.Forms.Application.Instance.Invoke(() => RefreshSplatList());
    }

    private void OnSplatObjectRemoved(object? sender, SplatObjectEventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null && (doc.UndoActive || doc.RedoActive)) return;
        if (Krill.Data.TransformEventHandler.IsUndoRedoInProgress) return;
        Eto.Forms.Application.Instance.Invoke(() => RefreshSplatList());
    }

    private void OnSplatObjectUpdated(object? sender, SplatObjectEventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc != null && (doc.UndoActive || doc.RedoActive)) return;
        if (Krill.Data.TransformEventHandler.IsUndoRedoInProgress) return;
        Eto.Forms.Application.Instance.Invoke(() => RefreshSplatList());
    }

    // Keeps the inspector's instance count current when a Krill block
    // instance is added to the document.
    private void OnAddRhinoObjectForInspector(object sender, RhinoObjectEventArgs e)
    {
        if (_inspector == null) return;
        var instanceObj = e?.TheObject as InstanceObject;
        if (instanceObj == null) return;
        var instanceDef = instanceObj.InstanceDefinition;
        if (instanceDef == null) return;
        if (string.IsNullOrEmpty(instanceDef.GetUserString("Krill_BlockType"))) return;

        var defId = instanceDef.Id;
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            _inspector?.RefreshInstanceCountIfShowingBlock(defId);
        });
    }

    /// <summary>
    /// The def lookup sits in a try because the object is being deleted. The refresh is posted even
    /// when the id stays empty.
    /// </summary>
    private void OnDeleteRhinoObjectForInspector(object sender, RhinoObjectEventArgs e)
    {
        if (_inspector == null) return;
        var instanceObj = e?.TheObject as InstanceObject;
        if (instanceObj == null) return;

        Guid defId = Guid.Empty;
        try
        {
            var instanceDef = instanceObj.InstanceDefinition;
            if (instanceDef != null && !string.IsNullOrEmpty(instanceDef.GetUserString("Krill_BlockType")))
                defId = instanceDef.Id;
        }
        catch { }

        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            _inspector?.RefreshInstanceCountIfShowingBlock(defId);
        });
    }

    /// <summary>
    /// During a drag, any selection change wipes the tree selection (the dragged rows were captured
    /// at drag start), and the viewport sync is skipped. Outside suppression, the change updates
    /// the buttons, the inspector and the viewport.
    /// </summary>
    private void OnTreeSelectionChanged(object? sender, EventArgs e)
    {
        if (_suppressSelectionSync)
        {
            if (_dragActive && !_clearingDragSelection)
            {
                _clearingDragSelection = true;
                ClearTreeSelection();
                _clearingDragSelection = false;
            }
            return;
        }
        // Lets OnTreeMouseUp know this press changed the selection, so it must not deselect on
        // release.
        _selectionChangedSinceMouseDown = true;
        UpdateButtonStates();
        UpdateInspector();
        SyncViewportSelectionFromList();
    }

    /// <summary>
    /// Clears ViewportIRefId on each selected row, because a pick made in the tree has no instance
    /// picked in the viewport. The display-pass sync sets that field for viewport picks.
    /// </summary>
    private void UpdateInspector()
    {
        if (_inspector == null) return;
        var nodes = GetSelectedTreeNodes();
        foreach (var n in nodes)
        {
            if (n != null) n.ViewportIRefId = Guid.Empty;
        }
        _inspector.UpdateForSelection(nodes);
    }

    /// <summary>
    /// Primary press: records the start point and resets drag state. Alternate press on a row
    /// outside the selection: selects that row alone, with sync suppressed, so the context menu
    /// acts on it. A right-click inside a multi-selection leaves the selection as is.
    /// </summary>
    private void OnTreeMouseDown(object? sender, MouseEventArgs e)
    {
        if (_treeView == null || e == null) return;

        if (e.Buttons == MouseButtons.Primary) // left
        {
            _dragStartPoint = e.Location;
            _dragActive = false;
            _selectionChangedSinceMouseDown = false;
            _dragNodes.Clear();
        }
        else if (e.Buttons == MouseButtons.Alternate) // right
        {
            var node = HitTestTreeNode(e.Location);
            if (node == null) return;
            if (GetSelectedTreeNodes().Contains(node)) return; // keep multi-selection

            try
            {
                _suppressSelectionSync = true;
                ClearTreeSelection();
                _treeView.SelectedItem = node;
            }
            catch { }
            finally
            {
                _suppressSelectionSync = false;
            }
        }
    }

    /// <summary>
    /// Tracks user expansion of block nodes so the next tree rebuild
    /// can restore open/closed state per def for the panel session.
    /// </summary>
    private void OnTreeNodeExpanded(object? sender, TreeGridViewItemEventArgs e)
    {
        if (_suppressExpansionTracking) return;
        if (!(e?.Item is KrillTreeNode node)) return;
        if (node.NodeKind != KrillTreeNodeKind.Block) return;
        if (node.DomainId == Guid.Empty) return;
        _expandedBlockDefIds.Add(node.DomainId);
    }

    private void OnTreeNodeCollapsed(object? sender, TreeGridViewItemEventArgs e)
    {
        if (_suppressExpansionTracking) return;
        if (!(e?.Item is KrillTreeNode node)) return;
        if (node.NodeKind != KrillTreeNodeKind.Block) return;
        if (node.DomainId == Guid.Empty) return;
        _expandedBlockDefIds.Remove(node.DomainId);
    }

    /// <summary>
    /// Leaving the grid ends a drag with no drop and restores the cursor and the selection sync.
    /// </summary>
    private void OnTreeMouseLeave(object? sender, MouseEventArgs e)
    {
        // Cancel any pending hover-tooltip.
        ClearHoverTooltip();

        // Cancel drag if the mouse leaves the tree
        if (!_dragActive) return;
        _dragActive = false;
        _suppressSelectionSync = false;
        _currentDropInfo = null;
        if (_dropIndicatorOverlay != null) _dropIndicatorOverlay.Visible = false;
        _dragNodes.Clear();
        try { _treeView.Cursor = Cursors.Default; } catch { }
    }

    /// <summary>
    /// Each move re-hit-tests the row. While the pointer stays on the same logical row the timer
    /// keeps running. Moving to a new row hides any shown label and restarts the full delay. No
    /// label is shown during a drag or over an empty area.
    /// </summary>
    private void UpdateHoverTooltip(PointF location)
    {
        if (_treeView == null) return;
        _tooltipMouseLocation = location;

        // No tooltip while a drag is in progress.
        if (_dragActive)
        {
            ClearHoverTooltip();
            return;
        }

        var hit = HitTestTreeNode(location);
        var hitText = hit?.DisplayName;
        if (hit == null || string.IsNullOrEmpty(hitText))
        {
            ClearHoverTooltip();
            return;
        }

        // Same row: keep the timer running, just refresh the reference.
        if (IsSameLogicalNode(_tooltipPendingNode, hit))
        {
            _tooltipPendingNode = hit;
            return;
        }

        _tooltipPendingNode = hit;
        HideTooltipOverlay();
        RestartTooltipTimer();
    }

    /// <summary>
    /// Turns off native hit-testing on an overlay via reflection on the
    /// native control's <c>IsHitTestVisible</c> property, if it has one.
    /// </summary>
    private static void TryDisableWpfHitTest(Eto.Forms.Control control)
    {
        if (control == null) return;
        try
        {
            var inner = ((Eto.Widget)control).ControlObject;
            if (inner == null) return;
            var prop = inner.GetType().GetProperty("IsHitTestVisible");
            if (prop == null || !prop.CanWrite) return;
            prop.SetValue(inner, false);
        }
        catch { }
    }

    /// <summary>
    /// Treat two row nodes as "the same" for tooltip-restart purposes
    /// when their identity properties match.
    /// </summary>
    private static bool IsSameLogicalNode(KrillTreeNode a, KrillTreeNode b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        return a.NodeKind == b.NodeKind
            && a.DomainId == b.DomainId
            && a.RhinoObjectId == b.RhinoObjectId
            && string.Equals(a.DisplayName, b.DisplayName, StringComparison.Ordinal);
    }

    /// <summary>
    /// The timer is created on first use, and later calls stop it before starting it again, which
    /// resets the countdown.
    /// </summary>
    private void RestartTooltipTimer()
    {
        if (_treeView == null) return;
        if (_tooltipTimer == null)
        {
            _tooltipTimer = new UITimer
            {
                Interval = TooltipHoverDelaySeconds,
            };
            _tooltipTimer.Elapsed += OnTooltipTimerElapsed;
        }
        else
        {
            _tooltipTimer.Stop();
            _tooltipTimer.Interval = TooltipHoverDelaySeconds;
        }
        _tooltipTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first makes it fire once per hover. The label shows the pending row's
    /// name, or nothing if a drag began during the delay.
    /// </summary>
    private void OnTooltipTimerElapsed(object sender, EventArgs e)
    {
        _tooltipTimer?.Stop();
        if (_treeView == null) return;
        if (_tooltipPendingNode == null) return;
        // If the user started a drag during the delay, drop the tooltip.
        if (_dragActive) return;

        var text = _tooltipPendingNode.DisplayName;
        if (string.IsNullOrEmpty(text)) return;

        _tooltipOverlayText = text;
        if (_tooltipOverlay != null)
        {
            _tooltipOverlay.Visible = true;
            _tooltipOverlay.Invalidate();
        }
    }

    private void ClearHoverTooltip()
    {
        _tooltipTimer?.Stop();
        _tooltipPendingNode = null;
        HideTooltipOverlay();
    }

    private void HideTooltipOverlay()
    {
        _tooltipOverlayText = null;
        if (_tooltipOverlay != null)
        {
            _tooltipOverlay.Visible = false;
            _tooltipOverlay.Invalidate();
        }
    }

    /// <summary>
    /// Sizes a box around the measured text, offset 12 px right and 18 px down from the pointer.
    /// When it would overflow, it is pulled left or flipped above the pointer. For example, with an
    /// overlay 200 wide, pointer X 150 and box width 80, x becomes 162, overflows, and is pulled to
    /// 118.
    /// </summary>
    private void OnTooltipOverlayPaint(object sender, PaintEventArgs e)
    {
        if (string.IsNullOrEmpty(_tooltipOverlayText)) return;
        if (_tooltipOverlay == null) return;

        const float padX = 6f;
        const float padY = 3f;

        var font = SystemFonts.Default(9f);
        var measured = e.Graphics.MeasureString(font, _tooltipOverlayText);
        var boxW = measured.Width + padX * 2;
        var boxH = measured.Height + padY * 2;

        // Anchor the box to the right and below the cursor. Clamp to
        // panel bounds.
        float x = _tooltipMouseLocation.X + 12f;
        float y = _tooltipMouseLocation.Y + 18f;
        var panelW = _tooltipOverlay.Width;
        var panelH = _tooltipOverlay.Height;
        if (x + boxW > panelW) x = Math.Max(0, panelW - boxW - 2);
        if (y + boxH > panelH) y = Math.Max(0, _tooltipMouseLocation.Y - boxH - 4);
        if (x < 0) x = 0;
        if (y < 0) y = 0;

        // Pale yellow background with a grey border.
        using (var bg = new SolidBrush(new Eto.Drawing.Color(1f, 1f, 0.88f, 1f)))
        using (var border = new Pen(new Eto.Drawing.Color(0.45f, 0.45f, 0.45f, 1f), 1f))
        {
            e.Graphics.FillRectangle(bg, x, y, boxW, boxH);
            e.Graphics.DrawRectangle(border, x, y, boxW - 1, boxH - 1);
            e.Graphics.DrawText(font, Eto.Drawing.Colors.Black,
                                x + padX, y + padY,
                                _tooltipOverlayText);
        }
    }

    /// <summary>
    /// Reflow the Name column's width so the columns sum to about the
    /// grid's width. The Name column absorbs all leftover width.
    /// </summary>
    private void ReflowNameColumnWidth()
    {
        if (_treeView == null || _nameColumn == null) return;
        var refWidth = _treeView.Width;
        if (refWidth <= 0) return;

        var visibilityWidth = _visibilityColumn?.Width ?? 24;
        var wantNameWidth = refWidth - visibilityWidth - 28;

        const int kMinNameWidth = 60;
        var nameWidth = wantNameWidth < kMinNameWidth ? kMinNameWidth : wantNameWidth;

        if (_nameColumn.Width != nameWidth)
            _nameColumn.Width = nameWidth;
    }

    /// <summary>
    /// Reads the actual rendered row height from the native grid's
    /// item container generator, so HitTestTreeNode and the drop
    /// indicator align with the rendered rows at any UI scale. Caches
    /// the result on the first successful call; leaves the fallback in
    /// place if the native control doesn't expose the members.
    /// </summary>
    private void DetectRowHeight()
    {
        if (_rowHeightDetected || _treeView == null) return;
        try
        {
            object ctl = ((Eto.Widget)_treeView).ControlObject;
            if (ctl == null) return;

            object gen = ctl.GetType().GetProperty("ItemContainerGenerator")?.GetValue(ctl);
            if (gen == null) return;

            // ContainerFromIndex returns null for rows not yet realized. With fewer than two, the
            // pair test fails and the fallback below runs.
            var methodInfo = gen.GetType().GetMethod("ContainerFromIndex", new[] { typeof(int) });
            if (methodInfo == null) return;

            var c0 = methodInfo.Invoke(gen, new object[] { 0 });
            var c1 = methodInfo.Invoke(gen, new object[] { 1 });

            if (c0 != null && c1 != null)
            {
                var y0 = GetElementYRelativeTo(c0, ctl);
                var y1 = GetElementYRelativeTo(c1, ctl);
                if (y0.HasValue && y1.HasValue)
                {
                    var delta = y1.Value - y0.Value;
                    if (delta > 5f)
                    {
                        _rowHeight = delta;
                        _headerHeight = y0.Value;
                        _rowHeightDetected = true;
                        return;
                    }
                }
            }

            // Fallback to the first row's ActualHeight.
            if (c0 != null)
            {
                var p = c0.GetType().GetProperty("ActualHeight");
                if (p != null)
                {
                    var val = p.GetValue(c0);
                    if (val is double dh && dh > 5)
                    {
                        _rowHeight = (float)dh;
                        var y = GetElementYRelativeTo(c0, ctl);
                        // When the first row's position can't be read, the header is assumed to be
                        // one row tall.
                        _headerHeight = y ?? _rowHeight;
                        _rowHeightDetected = true;
                    }
                }
            }
        }
        catch { /* leave fallback in place */ }
    }

    /// <summary>
    /// Returns the element's Y coordinate in the ancestor's coordinate
    /// space, found by reflection on <c>TransformToAncestor</c> and the
    /// resulting transform's <c>Transform(Point)</c>.
    /// </summary>
    private static float? GetElementYRelativeTo(object element, object ancestor)
    {
        try
        {
            // The first try asks for a parameter typed as the ancestor's base type. If none
            // exists, every base class of the element is searched for a one-parameter overload
            // that accepts the ancestor.
            System.Reflection.MethodInfo? method = element.GetType().GetMethod(
                "TransformToAncestor",
                new[] { ancestor.GetType().BaseType ?? ancestor.GetType() });
            if (method == null)
            {
                // Search by name + single parameter assignable from the
                // ancestor's runtime type.
                for (var t = element.GetType(); t != null; t = t.BaseType)
                {
                    foreach (var m in t.GetMethods())
                    {
                        if (m.Name != "TransformToAncestor") continue;
                        var ps = m.GetParameters();
                        if (ps.Length != 1) continue;
                        if (ps[0].ParameterType.IsAssignableFrom(ancestor.GetType()))
                        {
                            method = m;
                            break;
                        }
                    }
                    if (method != null) break;
                }
            }
            if (method == null) return null;

            var transform = method.Invoke(element, new[] { ancestor });
            if (transform == null) return null;

            // Apply the transform to a (0,0) point and read its Y.
            foreach (var apply in transform.GetType().GetMethods())
            {
                if (apply.Name != "Transform") continue;
                var ps = apply.GetParameters();
                if (ps.Length != 1) continue;

                var pointType = ps[0].ParameterType;
                if (pointType.Name != "Point") continue;

                // The point is built by reflection from two doubles, so the element's top-left
                // corner maps into ancestor coordinates.
                var pointInst = Activator.CreateInstance(pointType, new object[] { 0d, 0d });
                if (pointInst == null) continue;

                var resulting = apply.Invoke(transform, new[] { pointInst });
                if (resulting == null) continue;

                var yProp = resulting.GetType().GetProperty("Y");
                if (yProp == null) continue;

                if (yProp.GetValue(resulting) is double yD) return (float)yD;
            }
        }
        catch { /* caller handles the null case */ }
        return null;
    }

    /// <summary>
    /// Every move updates the hover label. Only primary-button moves affect dragging: before a drag
    /// they test the threshold, and during one they update the drop indicator.
    /// </summary>
    private void OnTreeMouseMove(object? sender, MouseEventArgs e)
    {
        if (_treeView == null || e == null) return;

        // Hover-tooltip updates on every mouse-move.
        UpdateHoverTooltip(e.Location);

        if (e.Buttons != MouseButtons.Primary) return;

        if (_dragActive)
        {
            var info = HitTestDropPosition(e.Location);
            // The indicator appears only when the row under the pointer is not one being dragged
            // and IsDropAllowed accepts the spot. Otherwise it is hidden and the drop info is
            // cleared.
            if (info.HasValue && !_dragNodes.Contains(info.Value.TargetNode)
                && IsDropAllowed(info.Value, _dragNodes))
            {
                _currentDropInfo = info;
                if (_dropIndicatorOverlay != null)
                {
                    _dropIndicatorOverlay.Visible = true;
                    _dropIndicatorOverlay.Invalidate();
                }
            }
            else
            {
                _currentDropInfo = null;
                if (_dropIndicatorOverlay != null) _dropIndicatorOverlay.Visible = false;
            }
        }
        else
        {
            var dx = Math.Abs(e.Location.X - _dragStartPoint.X);
            var dy = Math.Abs(e.Location.Y - _dragStartPoint.Y);
            // The drag starts once either axis moves DragThresholdPx or more. For example, dx 4
            // and dy 6 starts it, while dx 4 and dy 4 does not.
            if (dx < DragThresholdPx && dy < DragThresholdPx) return;

            var nodes = GetSelectedTreeNodes();
            _dragNodes.Clear();
            foreach (var n in nodes)
            {
                // Only splat, block and volume rows can be dragged. When none is selected, no drag
                // starts.
                if (IsNodeMoveable(n)) _dragNodes.Add(n);
            }
            if (_dragNodes.Count > 0)
            {
                _dragActive = true;
                // Suppression stays on for the whole drag and is reset on mouse up or when the
                // pointer leaves the grid.
                _suppressSelectionSync = true;
                try { _treeView.Cursor = Cursors.Move; } catch { }
            }
        }
    }

    /// <summary>
    /// A release that ends a drag resets the drag state and returns. A plain primary click on the
    /// single selected splat row, which did not change the selection on the way down, deselects it
    /// in the tree and then in the viewport.
    /// </summary>
    private void OnTreeMouseUp(object? sender, MouseEventArgs e)
    {
        if (_treeView == null || e == null) return;

        if (_dragActive)
        {
            _dragActive = false;
            _suppressSelectionSync = false;
            _currentDropInfo = null;
            if (_dropIndicatorOverlay != null) _dropIndicatorOverlay.Visible = false;
            try { _treeView.Cursor = Cursors.Default; } catch { }
            _dragNodes.Clear();
            return;
        }

        _dragActive = false;
        _suppressSelectionSync = false;
        _currentDropInfo = null;
        if (_dropIndicatorOverlay != null) _dropIndicatorOverlay.Visible = false;
        _dragNodes.Clear();
        try { _treeView.Cursor = Cursors.Default; } catch { }

        if (e.Buttons == MouseButtons.Alternate) return; // right-click → context menu

        if (_suppressSelectionSync) return;
        if (e.Buttons != MouseButtons.Primary) return;
        // Ctrl / Shift clicks are multi-select edits — leave them to Eto.
        var mods = Application.Instance.CommonModifier;
        if (mods.HasFlag(Keys.Control) || mods.HasFlag(Keys.Shift)) return;

        var viewModels = GetSelectedViewModels();
        // Only splat rows count as view-models, so re-clicking a block or volume row does not
        // deselect it.
        if (viewModels.Count != 1) return;
        if (_selectionChangedSinceMouseDown) return;

        // Re-clicking the single selected row deselects it, so
        // SyncViewportSelectionFromList drops the object from Rhino's
        // selection too.
        Guid clickedObjectId = Guid.Empty;
        if (_treeView.SelectedItem is KrillTreeNode node)
            clickedObjectId = node.RhinoObjectId;
        else if (_treeView.SelectedItem is TreeGridItem tgi && tgi.Tag is SplatObjectViewModel vm)
            clickedObjectId = vm.ObjectId;
        if (clickedObjectId == Guid.Empty) return;
        if (viewModels[0].ObjectId != clickedObjectId) return;

        try
        {
            _suppressSelectionSync = true;
            ClearTreeSelection();
        }
        finally
        {
            _suppressSelectionSync = false;
        }
        UpdateButtonStates();
        SyncViewportSelectionFromList();
    }

    /// <summary>
    /// Falls back to SelectedItem when SelectedItems yields nothing or throws.
    /// </summary>
    private List<KrillTreeNode> GetSelectedTreeNodes()
    {
        var result = new List<KrillTreeNode>();
        if (_treeView == null) return result;
        try
        {
            if (_treeView.SelectedItems is IEnumerable<object> items)
            {
                foreach (var o in items)
                {
                    if (o is KrillTreeNode n) result.Add(n);
                }
            }
        }
        catch { }
        if (result.Count == 0 && _treeView.SelectedItem is KrillTreeNode single)
        {
            result.Add(single);
        }
        return result;
    }

    private static bool IsNodeMoveable(KrillTreeNode node)
        => node.NodeKind == KrillTreeNodeKind.SplatObject || node.NodeKind == KrillTreeNodeKind.Block
           || node.NodeKind == KrillTreeNodeKind.Volume;

    private static bool IsValidDropTarget(KrillTreeNode node)
        => node.NodeKind == KrillTreeNodeKind.Block
           || node.NodeKind == KrillTreeNodeKind.SplatContainersRoot
           || node.NodeKind == KrillTreeNodeKind.GlobalVolumesRoot
           || node.NodeKind == KrillTreeNodeKind.SplatObject;

    /// <summary>
    /// For Into, the parent is the target itself. Otherwise it is the target's parent, and a target
    /// with no parent row is rejected. Only Block rows may land directly under the Krill Blocks
    /// root: dropping a splat Before a top-level block is refused.
    /// </summary>
    private static bool IsDropAllowed(DropInfo info, List<KrillTreeNode> dragNodes)
    {
        KrillTreeNodeKind targetParentKind;
        if (info.Position == DropPosition.Into)
        {
            targetParentKind = info.TargetNode.NodeKind;
        }
        else
        {
            if (info.TargetNode.Parent is not KrillTreeNode parentNode) return false;
            targetParentKind = parentNode.NodeKind;
        }

        if (targetParentKind == KrillTreeNodeKind.SplatContainersRoot)
        {
            foreach (var n in dragNodes)
            {
                if (n.NodeKind != KrillTreeNodeKind.Block) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses the grid's own cell hit test first. Otherwise it computes a flat row from the measured
    /// geometry: with header 24 and row 20, Y 75 gives 51 / 20 = 2, the third visible row.
    /// </summary>
    private KrillTreeNode? HitTestTreeNode(PointF location)
    {
        if (_treeView == null) return null;

        if (!_rowHeightDetected) DetectRowHeight();

        var cell = _treeView.GetCellAt(location);
        if (cell != null) return cell.Item as KrillTreeNode;

        var y = location.Y - _headerHeight;
        if (y < 0) return null;
        var flatIndex = (int)(y / _rowHeight);

        int currentRow = 0;
        foreach (var item in _treeData)
        {
            var node = HitTestRecursive(item as KrillTreeNode, flatIndex, ref currentRow);
            if (node != null) return node;
        }
        return null;
    }

    /// <summary>
    /// Pre-order numbering that counts only rows actually shown: a collapsed node takes one number
    /// and its subtree none. SelectMatchingNodesRecursive numbers rows the same way.
    /// </summary>
    private static KrillTreeNode? HitTestRecursive(KrillTreeNode? node, int targetRow, ref int currentRow)
    {
        if (node == null) return null;
        if (currentRow == targetRow) return node;
        currentRow++;
        if (node.Expanded)
        {
            foreach (var child in node.Children)
            {
                var result = HitTestRecursive(child as KrillTreeNode, targetRow, ref currentRow);
                if (result != null) return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Into shades the target row translucently. Before and After draw a 2 px line at IndicatorY
    /// across the repaint area.
    /// </summary>
    private void OnDropIndicatorPaint(object sender, PaintEventArgs e)
    {
        if (_currentDropInfo == null) return;
        var info = _currentDropInfo.Value;
        var width = (float)e.ClipRectangle.Width;
        if (info.Position == DropPosition.Into)
        {
            using (var brush = new SolidBrush(new Eto.Drawing.Color(0.3f, 0.5f, 0.8f, 0.25f)))
                e.Graphics.FillRectangle(brush, 0, info.IndicatorY, width, _rowHeight);
        }
        else
        {
            using (var pen = new Pen(new Eto.Drawing.Color(0.3f, 0.5f, 1f, 1f), 2f))
                e.Graphics.DrawLine(pen, 0, info.IndicatorY, width, info.IndicatorY);
        }
    }

    /// <summary>
    /// Computes row geometry only, without the grid's cell hit test. Container rows split into
    /// quarters, other rows into halves. With row height 20 on a block, an offset of 3 gives
    /// Before, 12 gives Into and 17 gives After.
    /// </summary>
    private DropInfo? HitTestDropPosition(PointF location)
    {
        if (_treeView == null) return null;
        if (!_rowHeightDetected) DetectRowHeight();
        var y = location.Y - _headerHeight;
        if (y < 0) return null;
        var flatIndex = (int)(y / _rowHeight);
        var offsetInRow = y - flatIndex * _rowHeight;
        int currentRow = 0;
        KrillTreeNode? targetNode = null;
        foreach (var item in _treeData)
        {
            targetNode = HitTestRecursive(item as KrillTreeNode, flatIndex, ref currentRow);
            if (targetNode != null) break;
        }
        if (targetNode == null) return null;

        DropPosition pos;
        // Container rows accept "drop into" when the cursor is in the
        // middle of the row.
        if (targetNode.NodeKind == KrillTreeNodeKind.Block ||
            targetNode.NodeKind == KrillTreeNodeKind.SplatContainersRoot ||
            targetNode.NodeKind == KrillTreeNodeKind.GlobalVolumesRoot)
        {
            if (offsetInRow < _rowHeight * 0.25f) pos = DropPosition.Before;
            else if (offsetInRow > _rowHeight * 0.75f) pos = DropPosition.After;
            else pos = DropPosition.Into;
        }
        else
        {
            pos = offsetInRow < _rowHeight * 0.5f ? DropPosition.Before : DropPosition.After;
        }

        // The two roots only accept Into, because nothing may be placed beside them.
        if (pos != DropPosition.Into)
        {
            if (targetNode.NodeKind == KrillTreeNodeKind.SplatContainersRoot ||
                targetNode.NodeKind == KrillTreeNodeKind.GlobalVolumesRoot)
                pos = DropPosition.Into;
        }

        // After on an open parent with children becomes Before its first child. The line stays on
        // the same edge, but the target moves one level down.
        if (pos == DropPosition.After && targetNode.Expanded && targetNode.Children.Count > 0)
        {
            if (targetNode.Children[0] is KrillTreeNode firstChild)
            {
                targetNode = firstChild;
                pos = DropPosition.Before;
                flatIndex++;
            }
        }

        // Before and Into both use the row's top edge. After uses the bottom edge.
        var rowTopY = _headerHeight + flatIndex * _rowHeight;
        float indicatorY;
        if (pos == DropPosition.Before)
            indicatorY = rowTopY;
        else if (pos == DropPosition.After)
            indicatorY = rowTopY + _rowHeight;
        else
            indicatorY = rowTopY;

        return new DropInfo
        {
            TargetNode = targetNode,
            Position = pos,
            RowIndex = flatIndex,
            IndicatorY = indicatorY,
        };
    }

    private void OnTreeContextMenuOpening(object? sender, EventArgs e)
    {
        if (_treeContextMenu == null) return;
        _treeContextMenu.Items.Clear();
        BuildTreeContextMenuItems(_treeContextMenu);
    }

    /// <summary>
    /// Entries depend on the set of selected row kinds. Kind-specific entries appear only when
    /// every selected row is the same kind, and Rename only for a single row. Delete appears when
    /// every kind is block, splat or volume.
    /// </summary>
    private void BuildTreeContextMenuItems(ContextMenu menu)
    {
        if (_treeView == null) return;
        var selectedNodes = GetSelectedTreeNodes();
        if (selectedNodes.Count == 0) return;

        var kinds = new HashSet<KrillTreeNodeKind>(selectedNodes.Select(n => n.NodeKind));

        // Add Global Volume (cut / crop) — only on the Global Volumes root.
        if (kinds.Count == 1 && kinds.Contains(KrillTreeNodeKind.GlobalVolumesRoot))
        {
            var addCutItem = new ButtonMenuItem { Text = "Add Cut Volume..." };
            addCutItem.Image = KrillIcons.GlobalCut;
            addCutItem.Click += OnAddGlobalCutButtonClick;
            menu.Items.Add(addCutItem);

            var addCropItem = new ButtonMenuItem { Text = "Add Crop Volume..." };
            addCropItem.Image = KrillIcons.GlobalCrop;
            addCropItem.Click += OnAddGlobalCropButtonClick;
            menu.Items.Add(addCropItem);
        }

        if (kinds.Count == 1 && kinds.Contains(KrillTreeNodeKind.Block) && selectedNodes.Count == 1)
        {
            var renameItem = new ButtonMenuItem { Text = "Rename" };
            // The handlers close over the list captured when the menu opened, so they act on that
            // selection even if it changes later.
            renameItem.Click += (s, e) => OnRenameClick(selectedNodes[0]);
            menu.Items.Add(renameItem);

            // Selects every instance of this Krill Block def in the file.
            var selectAllInstancesItem = new ButtonMenuItem { Text = "Select all instances" };
            selectAllInstancesItem.Click += (s, e) => OnContextSelectAllInstances(selectedNodes[0]);
            menu.Items.Add(selectAllInstancesItem);

            // Places a new instance of this Krill Block at a chosen point.
            var insertItem = new ButtonMenuItem { Text = "Insert..." };
            insertItem.Click += (s, e) => OnContextInsertBlock(selectedNodes[0]);
            menu.Items.Add(insertItem);

            var exportDefOnlyItem = new ButtonMenuItem { Text = "Export definition only..." };
            exportDefOnlyItem.Click += (s, e) => OnContextExportDefOnly(selectedNodes[0]);
            menu.Items.Add(exportDefOnlyItem);
        }

        if (kinds.Count == 1 && kinds.Contains(KrillTreeNodeKind.SplatObject))
        {
            if (selectedNodes.Count == 1)
            {
                var renameItem = new ButtonMenuItem { Text = "Rename" };
                renameItem.Click += (s, e) => OnRenameClick(selectedNodes[0]);
                menu.Items.Add(renameItem);
            }

            var relinkItem = new ButtonMenuItem { Text = "Relink..." };
            relinkItem.Click += OnRelinkButtonClick;
            menu.Items.Add(relinkItem);

            // Restore deleted splats — only when at least one selected
            // proxy has deleted splats.
            int totalDeleted = 0;
            foreach (var n in selectedNodes)
                totalDeleted += GetDeletedSplatCount(n);
            if (totalDeleted > 0)
            {
                var restoreItem = new ButtonMenuItem
                {
                    Text = $"Restore deleted splats ({totalDeleted:N0})",
                };
                restoreItem.Click += (s, e) => OnContextRestoreDeletedSplats(selectedNodes);
                menu.Items.Add(restoreItem);
            }
        }

        if (kinds.Count == 1 && kinds.Contains(KrillTreeNodeKind.Volume))
        {
            if (selectedNodes.Count == 1)
            {
                var renameItem = new ButtonMenuItem { Text = "Rename" };
                renameItem.Click += (s, e) => OnRenameClick(selectedNodes[0]);
                menu.Items.Add(renameItem);
            }

            var removeItem = new ButtonMenuItem { Text = "Remove Volume..." };
            removeItem.Click += (s, e) => OnRemoveVolumeClick(selectedNodes);
            menu.Items.Add(removeItem);
        }

        // Delete covers Block, SplatObject and Volume nodes.
        bool hasDeletableKind = kinds.Any(k =>
            k != KrillTreeNodeKind.GlobalVolumesRoot &&
            k != KrillTreeNodeKind.SplatContainersRoot);
        if (kinds.All(k => k == KrillTreeNodeKind.Block
                            || k == KrillTreeNodeKind.SplatObject
                            || k == KrillTreeNodeKind.Volume)
            && hasDeletableKind)
        {
            if (menu.Items.Count > 0)
                menu.Items.Add(new SeparatorMenuItem());

            var deleteItem = new ButtonMenuItem { Text = "Delete" };
            deleteItem.Click += (s, e) => OnContextDelete(selectedNodes);
            menu.Items.Add(deleteItem);
        }
    }

    /// <summary>
    /// Stages a definition-only export of this def with no volumes, then runs the export command.
    /// Does nothing for a row without a def id.
    /// </summary>
    private void OnContextExportDefOnly(KrillTreeNode node)
    {
        if (EulaGate.EnsureAccepted()) return;
        if (node == null || node.DomainId == Guid.Empty) return;

        ExportPlyCommand.PrepareScriptInvocation(
            ExportPlyScope.DefOnly,
            node.DomainId,
            ExportPlyVolumeMode.None,
            true);
        RhinoApp.RunScript("_KrillExportPly", false);
    }

    /// <summary>
    /// Block rows rename the instance definition and refresh its registry entry. Splat rows set the
    /// proxy's display-name string and the manager's object. Volume rows set Krill_VolumeName. A
    /// blank or unchanged name does nothing, and the whole edit is one undo step.
    /// </summary>
    private void OnRenameClick(KrillTreeNode node)
    {
        if (EulaGate.EnsureAccepted()) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var newName = PromptForText("Rename", "Enter new name:", node.DisplayName);
        if (string.IsNullOrWhiteSpace(newName) || newName == node.DisplayName) return;

        uint undoRecordSN = doc.BeginUndoRecord("Krill Rename");
        try
        {
            if (node.NodeKind == KrillTreeNodeKind.Block && node.DomainId != Guid.Empty)
            {
                var def = doc.InstanceDefinitions.FindId(node.DomainId);
                if (def != null && !def.IsDeleted)
                {
                    doc.InstanceDefinitions.Modify(def, newName, def.Description, true);
                    var registry = KrillPlugin.GetDefRegistry(doc);
                    registry?.Refresh(node.DomainId);
                }
            }
            else if (node.NodeKind == KrillTreeNodeKind.SplatObject && node.RhinoObjectId != Guid.Empty)
            {
                var rhinoObj = doc.Objects.FindId(node.RhinoObjectId);
                if (rhinoObj != null)
                {
                    rhinoObj.Attributes.SetUserString("Krill_DisplayName", newName);
                    rhinoObj.CommitChanges();
                }

                var reg = SplatObjectManager.ForDoc(doc);
                var obj = reg.GetObjectByProxyId(node.RhinoObjectId);
                if (obj != null)
                {
                    obj.DisplayName = newName;
                    reg.UpdateObject(obj);
                }
            }
            else if (node.NodeKind == KrillTreeNodeKind.Volume && node.RhinoObjectId != Guid.Empty)
            {
                var rhinoObj = doc.Objects.FindId(node.RhinoObjectId);
                if (rhinoObj != null && !rhinoObj.IsDeleted)
                {
                    rhinoObj.Attributes.SetUserString("Krill_VolumeName", newName);
                    rhinoObj.CommitChanges();
                }
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecordSN);
        }

        RefreshSplatList();
    }

    /// <summary>
    /// Clears the document selection first, so afterwards only this def's instances are selected.
    /// The reported count only includes instances whose Select call returned true.
    /// </summary>
    private void OnContextSelectAllInstances(KrillTreeNode node)
    {
        if (EulaGate.EnsureAccepted()) return;
        if (node == null || node.NodeKind != KrillTreeNodeKind.Block || node.DomainId == Guid.Empty) return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var instanceDef = doc.InstanceDefinitions.FindId(node.DomainId);
        if (instanceDef == null || instanceDef.IsDeleted)
        {
            KrillLogger.Warn($"#90 Select-Instances: def {node.DomainId:D} not found or deleted; aborting.");
            return;
        }

        InstanceObject[] refs = null;
        try
        {
            refs = instanceDef.GetReferences(0);
        }
        catch { refs = null; }

        if (refs == null || refs.Length == 0)
        {
            RhinoApp.WriteLine($"Krill: no instances of '{instanceDef.Name}' to select.");
            return;
        }

        doc.Objects.UnselectAll();
        int selected = 0;
        foreach (var inst in refs)
        {
            if (inst == null || inst.IsDeleted) continue;
            if (doc.Objects.Select(inst.Id, true, true)) selected++;
        }
        doc.Views.Redraw();
        RhinoApp.WriteLine($"Krill: selected {selected} instance{(selected == 1 ? "" : "s")} of '{instanceDef.Name}'.");
    }

    /// <summary>
    /// Previews the def's bounding box and up to 2000 sampled points shifted by the pointer's
    /// offset from the origin. It then places an instance translated the same way, so the def's
    /// origin lands on the picked point, and selects it alone.
    /// </summary>
    private void OnContextInsertBlock(KrillTreeNode node)
    {
        if (EulaGate.EnsureAccepted()) return;
        if (node == null || node.NodeKind != KrillTreeNodeKind.Block || node.DomainId == Guid.Empty) return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var instanceDef = doc.InstanceDefinitions.FindId(node.DomainId);
        if (instanceDef == null || instanceDef.IsDeleted)
        {
            KrillLogger.Warn($"#69 Insert: def {node.DomainId:D} not found or deleted; aborting.");
            return;
        }

        var defBox = ComputeDefBoundingBox(instanceDef);

        // Up to 2000 evenly spaced points of the def's first point cloud
        // are drawn at the drag preview point, along with the bbox.
        var previewPoints = BuildInsertPreviewPoints(instanceDef, maxPoints: 2000);

        var gp = new GetPoint();
        gp.SetCommandPrompt($"Insertion point for Krill block '{instanceDef.Name}'");
        gp.DynamicDraw += (sender, e) =>
        {
            // The same vector moves both the box and the points, so the preview matches where the
            // instance will land.
            var offset = e.CurrentPoint - Point3d.Origin;
            // Cyan wire bbox.
            var bboxColor = System.Drawing.Color.FromArgb(180, 0, 200, 255);
            // Brighter cyan for the preview points.
            var pointsColor = System.Drawing.Color.FromArgb(220, 120, 220, 255);

            if (defBox.IsValid)
            {
                var translated = defBox;
                translated.Transform(Transform.Translation(offset));
                e.Display.DrawBox(translated, bboxColor);
            }

            if (previewPoints != null && previewPoints.Length > 0)
            {
                var translatedPoints = new Point3d[previewPoints.Length];
                for (int i = 0; i < previewPoints.Length; i++)
                    translatedPoints[i] = previewPoints[i] + offset;
                e.Display.DrawPoints(translatedPoints, PointStyle.Simple, 2, pointsColor);
            }
        };

        var result = gp.Get();
        if (result != GetResult.Point) return;

        var insertionPoint = gp.Point();
        var translation = Transform.Translation(insertionPoint - Point3d.Origin);

        // AddInstanceObject reports failure as an empty id, which is logged, and the selection is
        // left unchanged.
        var newInstanceId = doc.Objects.AddInstanceObject(instanceDef.Index, translation);
        if (newInstanceId == Guid.Empty)
        {
            KrillLogger.Warn($"#69 Insert: AddInstanceObject failed for def '{instanceDef.Name}'.");
            return;
        }

        doc.Objects.UnselectAll();
        doc.Objects.Select(newInstanceId, true);
        doc.Views.Redraw();
    }

    /// <summary>
    /// Union of the valid bounding boxes of the def's objects. Stays invalid when none is valid,
    /// and the preview then skips the box.
    /// </summary>
    private static BoundingBox ComputeDefBoundingBox(InstanceDefinition def)
    {
        var bbox = BoundingBox.Empty;
        var objects = def.GetObjects();
        if (objects == null) return bbox;

        foreach (var obj in objects)
        {
            if (obj?.Geometry == null) continue;
            var b = obj.Geometry.GetBoundingBox(false);
            if (!b.IsValid) continue;
            if (!bbox.IsValid) bbox = b;
            else bbox.Union(b);
        }
        return bbox;
    }

    /// <summary>
    /// Picks up to <paramref name="maxPoints"/> points, evenly spaced
    /// across the source array, from the def's first non-empty
    /// PointCloud. Returns an empty array when the def has none.
    /// </summary>
    private static Point3d[] BuildInsertPreviewPoints(InstanceDefinition def, int maxPoints)
    {
        var objects = def.GetObjects();
        if (objects == null) return Array.Empty<Point3d>();

        foreach (var obj in objects)
        {
            if (!(obj?.Geometry is PointCloud pc)) continue;
            if (pc.Count <= 0) continue;

            var allPts = pc.GetPoints();
            int total = allPts.Length;
            int count = Math.Min(maxPoints, total);
            if (count <= 0) return Array.Empty<Point3d>();

            var sampled = new Point3d[count];
            if (count == 1 || total == 1)
            {
                sampled[0] = allPts[0];
                return sampled;
            }

            for (int i = 0; i < count; i++)
            {
                // The multiply is done in long, because i times (total − 1) can exceed int range
                // for large clouds.
                int sourceIndex = (int)((long)i * (total - 1) / (count - 1));
                sampled[i] = allPts[sourceIndex];
            }

            return sampled;
        }
        return Array.Empty<Point3d>();
    }

    /// <summary>
    /// Count of deleted splats recorded on the SplatObject for a
    /// <see cref="KrillTreeNodeKind.SplatObject"/> panel node. Returns 0
    /// for non-proxy nodes, missing proxies, or unedited proxies.
    /// </summary>
    private static int GetDeletedSplatCount(KrillTreeNode node)
    {
        return TryResolveSplatObject(node)?.DeletionMask?.HiddenCount ?? 0;
    }

    /// <summary>
    /// Goes through the row's view-model to get the proxy id, then asks the document's splat
    /// manager for the object with that proxy.
    /// </summary>
    private static SplatObject? TryResolveSplatObject(KrillTreeNode node)
    {
        if (node == null || node.NodeKind != KrillTreeNodeKind.SplatObject) return null;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return null;
        var vm = node.ToViewModel();
        if (vm.ObjectId == Guid.Empty) return null;
        return SplatObjectManager.ForDoc(doc).GetObjectByProxyId(vm.ObjectId);
    }

    /// <summary>
    /// Restore deleted splats across the proxies referenced by
    /// <paramref name="selectedNodes"/>. A single undo record wraps the
    /// whole pass.
    /// </summary>
    private void OnContextRestoreDeletedSplats(List<KrillTreeNode> selectedNodes)
    {
        if (EulaGate.EnsureAccepted()) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        int totalRestored = 0;
        uint undoRecordSN = doc.BeginUndoRecord("Krill Restore Deleted Splats");
        try
        {
            foreach (var node in selectedNodes)
            {
                var so = TryResolveSplatObject(node);
                if (so == null || so.IsDeleted) continue;
                totalRestored += KrillSplatMaskEditor.UnhideAll(doc, so);
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecordSN);
        }

        if (totalRestored > 0)
            RhinoApp.WriteLine($"Krill: {totalRestored:N0} splat(s) restored.");
        else
            RhinoApp.WriteLine("Krill: nothing to restore.");

        RefreshSplatList();
        doc.Views.Redraw();
    }

    /// <summary>
    /// Blocks, volumes and splats are handled in that order. Blocks and splats each get one
    /// confirmation and one undo record for their group. Each volume gets its own prompt and record
    /// from DeleteVolumeNode.
    /// </summary>
    private void OnContextDelete(List<KrillTreeNode> selectedNodes)
    {
        if (EulaGate.EnsureAccepted()) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var blockNodesToDelete = selectedNodes.Where(n => n.NodeKind == KrillTreeNodeKind.Block).ToList();
        var splatNodesToDelete = selectedNodes.Where(n => n.NodeKind == KrillTreeNodeKind.SplatObject).ToList();
        var volumeNodesToDelete = selectedNodes.Where(n => n.NodeKind == KrillTreeNodeKind.Volume).ToList();

        if (blockNodesToDelete.Count > 0)
        {
            var message = blockNodesToDelete.Count == 1
                ? $"Delete block '{blockNodesToDelete[0].DisplayName}' and all of its instances?"
                : $"Delete {blockNodesToDelete.Count} Krill blocks and all of their instances?";

            var result = MessageBox.Show(
                message,
                "Delete Krill Block(s)",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question,
                MessageBoxDefaultButton.Default);

            if (result == DialogResult.Yes)
            {
                uint undoRecordSN = doc.BeginUndoRecord("Krill Delete Blocks");
                try
                {
                    foreach (var node in blockNodesToDelete)
                    {
                        if (node.DomainId == Guid.Empty) continue;
                        var instanceDef = doc.InstanceDefinitions.FindId(node.DomainId);
                        if (instanceDef == null || instanceDef.IsDeleted) continue;
                        // The two true arguments are passed for each confirmed def, so its
                        // instances go with it, as the prompt says.
                        doc.InstanceDefinitions.Delete(instanceDef.Index, true, true);
                    }
                }
                finally
                {
                    doc.EndUndoRecord(undoRecordSN);
                }
            }
        }

        if (volumeNodesToDelete.Count > 0)
        {
            foreach (var node in volumeNodesToDelete)
            {
                if (node.RhinoObjectId != Guid.Empty)
                    DeleteVolumeNode(doc, node);
            }
        }

        if (splatNodesToDelete.Count > 0)
        {
            var splatVms = splatNodesToDelete.Select(n => n.ToViewModel()).ToList();
            var message = splatVms.Count == 1
                ? $"Are you sure you want to delete '{splatVms[0].DisplayName}'?"
                : $"Are you sure you want to delete {splatVms.Count} splat object(s)?";

            var result = MessageBox.Show(
                message,
                "Delete Splat Object(s)",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question,
                MessageBoxDefaultButton.Default);

            if (result == DialogResult.Yes)
            {
                uint undoRecordSN = doc.BeginUndoRecord("Delete Splat Objects");
                try
                {
                    foreach (var vm in splatVms)
                    {
                        DeleteSplatObjectHelper.DeleteSplatObject(vm.ObjectId, doc);
                    }
                }
                finally
                {
                    doc.EndUndoRecord(undoRecordSN);
                }
            }
        }

        RefreshSplatList();
        doc.Views.Redraw();
    }

    /// <summary>
    /// Takes no input from the tree: the command works on the viewport selection.
    /// </summary>
    private void OnExportButtonClick(object? sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;
        // Export the current viewport selection via the export command.
        RhinoApp.RunScript("_KrillExportPly", false);
    }

    /// <summary>
    /// Deletes a volume node: removes the volume from all object
    /// assignments, then deletes the volume from the RhinoDoc.
    /// </summary>
    private static void DeleteVolumeNode(RhinoDoc doc, KrillTreeNode node)
    {
        if (node.RhinoObjectId == Guid.Empty) return;

        var volName = node.DisplayName;
        var result = MessageBox.Show(
            $"Delete volume '{volName}'?",
            "Delete Volume",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question,
            MessageBoxDefaultButton.Default);
        if (result != DialogResult.Yes) return;

        uint undoRecordSN = doc.BeginUndoRecord("Krill Delete Volume");
        try
        {
            // Remove from all assignments
            CutterAssignmentHelper.RemoveCutterFromAllObjects(node.RhinoObjectId);
            CropVolumeAssignmentHelper.RemoveCropFromAllObjects(node.RhinoObjectId);
            CropVolumeAssignmentHelper.RemoveGlobalCropIds(doc, new[] { node.RhinoObjectId });

            doc.Objects.Delete(node.RhinoObjectId, true);
        }
        finally
        {
            doc.EndUndoRecord(undoRecordSN);
        }
    }

    /// <summary>
    /// Depth-first collection of a view-model for the node and every splat row below it.
    /// </summary>
    private static void CollectViewModelsForAction(KrillTreeNode node, List<SplatObjectViewModel> vms)
    {
        if (node.NodeKind == KrillTreeNodeKind.SplatObject)
        {
            vms.Add(node.ToViewModel());
        }

        foreach (var child in node.Children)
        {
            if (child is KrillTreeNode childNode)
            {
                CollectViewModelsForAction(childNode, vms);
            }
        }
    }

    /// <summary>
    /// Returns the text on OK or Enter (the default button), and null on Cancel or Escape (the
    /// abort button). The existing text is pre-selected so typing replaces it.
    /// </summary>
    private static string PromptForText(string title, string label, string defaultValue)
    {
        var dialog = new Dialog<string>
        {
            Title = title,
            ClientSize = new Eto.Drawing.Size(300, 120),
            Resizable = false,
        };

        var textBox = new TextBox { Text = defaultValue };
        textBox.SelectAll();

        var okButton = new Button { Text = "OK" };
        okButton.Click += (s, e) => dialog.Close(textBox.Text);

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.Click += (s, e) => dialog.Close(null);

        var layout = new DynamicLayout
        {
            Padding = new Padding(10),
            Spacing = new Eto.Drawing.Size(5, 5),
        };

        layout.AddRow(new Label { Text = label });
        layout.AddRow(textBox);
        layout.BeginHorizontal();
        layout.Add(null);
        layout.Add(cancelButton);
        layout.Add(okButton);
        layout.EndHorizontal();

        dialog.Content = layout;
        dialog.DefaultButton = okButton;
        dialog.AbortButton = cancelButton;

        return dialog.ShowModal();
    }

    /// <summary>
    /// Calls UnselectAll or ClearSelection by reflection when the grid type has one, and otherwise
    /// nulls SelectedItem. Callers wrap it in suppression because it raises SelectionChanged.
    /// </summary>
    private void ClearTreeSelection()
    {
        if (_treeView == null) return;
        var treeType = _treeView.GetType();
        var unselectAll = treeType.GetMethod("UnselectAll") ?? treeType.GetMethod("ClearSelection");
        if (unselectAll != null)
        {
            try { unselectAll.Invoke(_treeView, null); return; }
            catch { }
        }
        try { _treeView.SelectedItem = null; } catch { }
    }

    /// <summary>
    /// Index is the flat visible-row number from SelectMatchingNodesRecursive. Does nothing when
    /// the grid has no SelectRow method or the call throws.
    /// </summary>
    private void SelectTreeRow(int index)
    {
        if (_treeView == null) return;
        var selectRow = _treeView.GetType().GetMethod("SelectRow");
        if (selectRow != null)
        {
            try { selectRow.Invoke(_treeView, new object[] { index }); return; }
            catch { }
        }
    }

    private void SelectTreeNodesByRhinoObjectIds(HashSet<Guid> rhinoObjectIds)
    {
        SelectTreeNodesByIds(rhinoObjectIds, null);
    }

    /// <summary>
    /// Collects rows by object id and by def id, opens every closed ancestor (saving block ones to
    /// the expansion set) and reloads the grid if anything opened, so row numbers match what is
    /// shown. It then selects each match by its flat row index.
    /// </summary>
    private void SelectTreeNodesByIds(HashSet<Guid>? rhinoObjectIds, HashSet<Guid>? blockDefIds)
    {
        if (_treeView == null) return;

        bool hasRhinoIds = rhinoObjectIds != null && rhinoObjectIds.Count > 0;
        bool hasBlockIds = blockDefIds != null && blockDefIds.Count > 0;
        if (!hasRhinoIds && !hasBlockIds) return;

        var matchingNodes = new HashSet<KrillTreeNode>();
        if (hasRhinoIds)
        {
            foreach (var id in rhinoObjectIds)
            {
                if (_nodesByRhinoObjectId.TryGetValue(id, out var node))
                    matchingNodes.Add(node);
            }
        }
        if (hasBlockIds)
        {
            foreach (var defId in blockDefIds)
            {
                if (_blockNodesByDefId.TryGetValue(defId, out var node))
                    matchingNodes.Add(node);
            }
        }
        if (matchingNodes.Count == 0) return;

        // Expand every ancestor branch so the matches become visible,
        // and persist block expansions to the def-level set so the next
        // rebuild keeps them open.
        bool anyExpanded = false;
        foreach (var matched in matchingNodes)
        {
            var parent = matched.Parent as KrillTreeNode;
            while (parent != null)
            {
                if (!parent.Expanded)
                {
                    parent.Expanded = true;
                    anyExpanded = true;
                    if (parent.NodeKind == KrillTreeNodeKind.Block && parent.DomainId != Guid.Empty)
                        _expandedBlockDefIds.Add(parent.DomainId);
                }
                parent = parent.Parent as KrillTreeNode;
            }
        }
        if (anyExpanded)
        {
            // Reload so the grid renders the newly expanded rows before
            // the row-index walk below. Expansion tracking is suppressed
            // during the reload.
            _suppressExpansionTracking = true;
            try
            {
                // Prefer an explicit ReloadData if the control exposes
                // one; otherwise re-assign the data store.
                var reloadMi = _treeView.GetType().GetMethod("ReloadData", Type.EmptyTypes);
                bool reloaded = false;
                if (reloadMi != null)
                {
                    try { reloadMi.Invoke(_treeView, null); reloaded = true; } catch { }
                }
                if (!reloaded)
                {
                    _treeView.DataStore = null;
                    _treeView.DataStore = _treeData;
                }
            }
            finally
            {
                _suppressExpansionTracking = false;
            }
        }

        // The first match becomes SelectedItem before the row walk. A HashSet has no defined
        // order, so any match may end up as the primary item.
        var first = matchingNodes.FirstOrDefault();
        if (first != null)
        {
            try { _treeView.SelectedItem = first; } catch { }
        }

        // Walk the flat row index and select every row whose node is
        // one of the matches.
        int idx = 0;
        foreach (var item in _treeData)
        {
            SelectMatchingNodesRecursive(item as KrillTreeNode, matchingNodes, ref idx);
        }
    }

    /// <summary>
    /// Same pre-order numbering as HitTestRecursive, so the indices match the rows the grid
    /// displays.
    /// </summary>
    private void SelectMatchingNodesRecursive(KrillTreeNode? node, HashSet<KrillTreeNode> targets, ref int rowIndex)
    {
        if (node == null) return;

        if (targets.Contains(node))
        {
            SelectTreeRow(rowIndex);
        }
        rowIndex++;

        if (node.Expanded)
        {
            foreach (var child in node.Children)
            {
                SelectMatchingNodesRecursive(child as KrillTreeNode, targets, ref rowIndex);
            }
        }
    }

    /// <summary>
    /// Delete acts only on selected splat rows, through the same confirm-and-delete path as the
    /// splat delete action.
    /// </summary>
    private void OnTreeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Keys.Delete)
        {
            OnDeleteButtonClick(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Accepts both row shapes: a splat-kind tree row, or a TreeGridItem tagged with a view-model.
    /// Falls back to SelectedItem when SelectedItems yields nothing.
    /// </summary>
    private List<SplatObjectViewModel> GetSelectedViewModels()
    {
        var result = new List<SplatObjectViewModel>();
        if (_treeView == null) return result;

        try
        {
            if (_treeView.SelectedItems is IEnumerable<object> items)
            {
                foreach (var item in items)
                {
                    if (item is KrillTreeNode node && node.NodeKind == KrillTreeNodeKind.SplatObject)
                    {
                        result.Add(node.ToViewModel());
                    }
                    else if (item is TreeGridItem tgi && tgi.Tag is SplatObjectViewModel vm)
                    {
                        result.Add(vm);
                    }
                }
            }
        }
        catch
        {
        }

        if (result.Count == 0)
        {
            if (_treeView.SelectedItem is KrillTreeNode node && node.NodeKind == KrillTreeNodeKind.SplatObject)
            {
                result.Add(node.ToViewModel());
            }
            else if (_treeView.SelectedItem is TreeGridItem tgi && tgi.Tag is SplatObjectViewModel vm)
            {
                result.Add(vm);
            }
        }

        return result;
    }

    /// <summary>
    /// Deletes each confirmed splat in one undo record and counts successes and failures. The
    /// summary box appears only when at least one delete failed.
    /// </summary>
    private void OnDeleteButtonClick(object? sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;
        if (_treeView == null) return;
        var viewModels = GetSelectedViewModels();
        if (viewModels.Count == 0) return;

        var message = viewModels.Count == 1
            ? $"Are you sure you want to delete '{viewModels[0].DisplayName}'?"
            : $"Are you sure you want to delete {viewModels.Count} splat object(s)?";

        var result = MessageBox.Show(
            message,
            "Delete Splat Object(s)",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question,
            MessageBoxDefaultButton.Default);

        if (result != DialogResult.Yes) return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc != null)
        {
            uint undoRecordSN = doc.BeginUndoRecord("Delete Splat Objects");
            int deletedCount = 0;
            int failedCount = 0;

            foreach (var viewModel in viewModels)
            {
                var success = DeleteSplatObjectHelper.DeleteSplatObject(viewModel.ObjectId, doc);
                if (success)
                {
                    deletedCount++;
                    KrillLogger.Info($"Deleted splat object '{viewModel.DisplayName}'.");
                }
                else
                {
                    failedCount++;
                    KrillLogger.Warn($"Failed to delete '{viewModel.DisplayName}'.");
                }
            }

            doc.EndUndoRecord(undoRecordSN);
            if (failedCount > 0)
                MessageBox.Show($"Deleted {deletedCount} object(s), failed to delete {failedCount} object(s). Check command line for errors.",
                              "Delete Results", MessageBoxType.Warning);
            RefreshSplatList();
            doc.Views.Redraw();
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    //  Fixed-width adaptive-wrap toolbar
    //
    //  Each button slot has a fixed width — 28px for regular buttons,
    //  6px for compact slots. Slots pack horizontally into a row until
    //  the next slot would overflow the panel's measured width; that
    //  slot then starts a new row. Re-building is gated on a non-zero
    //  width and on the width changing by at least one quantum.
    // ────────────────────────────────────────────────────────────────────────

    private Panel _toolbarHost;
    /// <summary>
    /// The unrounded width goes to the layout. Rounding only gates the rebuild: 245 then 271
    /// rebuilds (240 then 270), while 245 then 259 does not.
    /// </summary>
    private void OnPanelSizeChanged(object? sender, EventArgs e)
    {
        if (_toolbarHost == null) return;
        int w = _toolbarHost.Width;
        if (w <= 0) return;

        int roundedW = (w / ToolbarWidthQuantum) * ToolbarWidthQuantum;
        if (roundedW == _lastToolbarWidth) return;
        _lastToolbarWidth = roundedW;

        BuildToolbarLayout(w);
    }

    /// <summary>
    /// Greedy packing with an 8 px margin. At width 100 (usable 92), buttons cost 28, 58 and 88,
    /// and a fourth would need 118, so six buttons form two rows of three. A divider that would
    /// start a row is dropped.
    /// </summary>
    private void BuildToolbarLayout(int availableWidth)
    {
        if (_toolbarLayout == null || _toolbarSlots.Count == 0) return;

        // The floor of 28 keeps at least one button's width, so on a very narrow panel each button
        // gets its own row.
        int usableWidth = Math.Max(28, availableWidth - 8);
        var rows = new List<List<Control>>();
        var currentRow = new List<Control>();
        int currentUsed = 0;

        foreach (var (control, isCompact) in _toolbarSlots)
        {
            int slotW = isCompact ? CompactSlotWidth : ButtonSlotWidth;
            int addW = (currentUsed == 0) ? slotW : currentUsed + SlotSpacing + slotW;
            if (addW > usableWidth && currentRow.Count > 0)
            {
                rows.Add(currentRow);
                currentRow = new List<Control>();
                currentUsed = 0;
                if (isCompact) continue; // don't lead a row with a divider
                addW = slotW;
            }
            currentRow.Add(control);
            currentUsed = addW;
        }
        if (currentRow.Count > 0) rows.Add(currentRow);

        // Rows are rebuilt from scratch on each layout, then the divider and the mode row are
        // appended at the bottom.
        _toolbarLayout.Items.Clear();
        foreach (var row in rows)
        {
            var rowStack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = SlotSpacing,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            foreach (var c in row) rowStack.Items.Add(c);
            _toolbarLayout.Items.Add(rowStack);
        }
        if (_editModeRow != null)
        {
            // Divider above the mode row so it reads as a separate band.
            _toolbarLayout.Items.Add(new Panel
            {
                Height = 1,
                Width = usableWidth,
                BackgroundColor = KrillIcons.DividerColor,
            });
            _toolbarLayout.Items.Add(_editModeRow);
        }
    }

    /// <summary>
    /// Off global edit mode, selected block rows push their primary instance and track their def
    /// id. In edit mode, selected splat rows push their proxy. Volume rows push nothing.
    /// </summary>
    private void SyncViewportSelectionFromList()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;
        if (_treeView == null) return;

        var desired = new HashSet<Guid>();
        var tracked = new HashSet<Guid>();
        try
        {
            if (_treeView.SelectedItems is IEnumerable<object> items)
            {
                foreach (var o in items)
                {
                    if (o is not KrillTreeNode n || n.RhinoObjectId == Guid.Empty) continue;
                    if (!IsEditMode && n.NodeKind == KrillTreeNodeKind.Block)
                    {
                        desired.Add(n.RhinoObjectId);
                        tracked.Add(n.DomainId);
                    }
                    else if (IsEditMode && n.NodeKind == KrillTreeNodeKind.SplatObject)
                    {
                        desired.Add(n.RhinoObjectId);
                    }
                }
            }
        }
        catch { }

        // Deferred to the UI thread so the doc-object calls run outside
        // the tree's SelectionChanged handler; skipped if the active
        // document changed in the meantime.
        var desiredCopy = new HashSet<Guid>(desired);
        // The callback checks the runtime serial number and does nothing if another document
        // became active before it ran.
        uint docSn = doc.RuntimeSerialNumber;
        Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            var doc2 = RhinoDoc.ActiveDoc;
            if (doc2 == null) return;
            if (doc2.RuntimeSerialNumber != docSn) return;

            try
            {
                _suppressSelectionSync = true;
                // UnselectAll clears every selected object in the document, not only Krill ones,
                // before the desired ids are selected.
                doc2.Objects.UnselectAll();
                foreach (var id in desiredCopy)
                {
                    doc2.Objects.Select(id, true, true);
                }
            }
            finally
            {
                _suppressSelectionSync = false;
            }
            // The viewport now holds the tree's selection: the viewport → tree sync has nothing to bring back.
            tracked.UnionWith(desiredCopy);
            // For a block pushed here, the display pass later sees its instance id plus its def
            // id. That matches this set, so it does not copy the selection back.
            _lastSyncedSelectionIds = tracked;
            doc2.Views.Redraw();
            // Gives keyboard focus back to the main window after the tree click.
            RhinoApp.SetFocusToMainWindow();
        });
    }

    /// <summary>
    /// Viewport → tree selection sync. Every pipeline pass walks Rhino's
    /// selected objects, maps them to tree rows and inspector nodes,
    /// and updates the tree only when the resolved set changed.
    /// </summary>
    private void OnDisplayPipelinePostDrawObjects(object sender, DrawEventArgs e)
    {
        if (_isInitializing) return;
        if (_treeView == null) return;
        if (_dragActive) return;

        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var selectedViewModelIds = new HashSet<Guid>();
        var selectedBlockDefIds = new HashSet<Guid>();
        var inspectorNodes = new List<KrillTreeNode>();
        try
        {
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (obj == null) continue;

                if (obj is InstanceObject instanceObj)
                {
                    // Krill block instance → the block's tree node, stamped
                    // with the instance the user actually picked (not one
                    // the tree's own row selected).
                    var instDef = instanceObj.InstanceDefinition;
                    if (instDef == null) continue;
                    if (string.IsNullOrEmpty(instDef.GetUserString("Krill_BlockType"))) continue;
                    selectedBlockDefIds.Add(instDef.Id);
                    selectedViewModelIds.Add(instanceObj.Id);
                    if (_blockNodesByDefId.TryGetValue(instDef.Id, out var blockNode))
                    {
                        // A viewport pick of a different instance than the one the tree pushed is
                        // stamped on the row, so the inspector can show the picked instance.
                        if (!_lastSyncedSelectionIds.Contains(instanceObj.Id)) blockNode.ViewportIRefId = instanceObj.Id;
                        inspectorNodes.Add(blockNode);
                    }
                    else
                    {
                        // A Krill instance whose def has no row (filtered out, or built after the
                        // last rebuild) still reaches the inspector through a temporary row.
                        inspectorNodes.Add(new KrillTreeNode
                        {
                            NodeKind = KrillTreeNodeKind.Block,
                            DomainId = instDef.Id,
                            DisplayName = instDef.Name ?? "(unnamed block)",
                            ViewportIRefId = instanceObj.Id,
                        });
                    }
                }
                else if (IsKrillVolumeObject(obj))
                {
                    // Volume (cutter or crop); transient node if it has no row.
                    selectedViewModelIds.Add(obj.Id);
                    if (_nodesByRhinoObjectId.TryGetValue(obj.Id, out var volNode))
                        inspectorNodes.Add(volNode);
                    else
                        inspectorNodes.Add(BuildTransientVolumeNode(obj));
                }
                else if (ProxyFileStatusHelper.IsKrillProxy(obj))
                {
                    // Splat proxy; transient node if the tree hasn't
                    // rebuilt since the import.
                    selectedViewModelIds.Add(obj.Id);
                    if (_nodesByRhinoObjectId.TryGetValue(obj.Id, out var spNode))
                        inspectorNodes.Add(spNode);
                    else
                        inspectorNodes.Add(BuildTransientSplatProxyNode(obj, doc));
                }
            }
        }
        catch { return; }

        // Skip the sync when the resolved selection set is identical
        // to what we last applied.
        var combinedTracked = new HashSet<Guid>(selectedViewModelIds);
        foreach (var dId in selectedBlockDefIds) combinedTracked.Add(dId);
        // Both selection sets go into one comparison. When the set is unchanged the tree is not
        // touched, which also keeps this method from fighting SyncViewportSelectionFromList.
        if (_lastSyncedSelectionIds.SetEquals(combinedTracked)) return;
        _lastSyncedSelectionIds = combinedTracked;

        var viewModelSnapshot = new HashSet<Guid>(selectedViewModelIds);
        var blockDefSnapshot = new HashSet<Guid>(selectedBlockDefIds);
        var inspectorNodesSnapshot = inspectorNodes;
        // Synchronous Invoke, so the draw callback waits until the tree and the inspector have
        // been updated.
        Eto.Forms.Application.Instance.Invoke(() =>
        {
            if (_treeView == null) return;
            try
            {
                _suppressSelectionSync = true;
                ClearTreeSelection();
                SelectTreeNodesByIds(viewModelSnapshot, blockDefSnapshot);
            }
            finally
            {
                _suppressSelectionSync = false;
            }
            UpdateButtonStates();
            if (_inspector != null) _inspector.UpdateForSelection(inspectorNodesSnapshot);
        });
    }

    /// <summary>
    /// Name order: volume-name string, then the object name, then a placeholder.
    /// </summary>
    private static KrillTreeNode BuildTransientVolumeNode(RhinoObject obj)
    {
        var name = obj.Attributes.GetUserString("Krill_VolumeName")
                   ?? obj.Name
                   ?? "(unnamed volume)";
        return new KrillTreeNode
        {
            NodeKind = KrillTreeNodeKind.Volume,
            RhinoObjectId = obj.Id,
            DisplayName = name,
        };
    }

    /// <summary>
    /// Same proxy-then-splat-id lookup as BuildSplatObjectNode, but against the manager directly.
    /// The row counts as loaded only when the object also has SplatData.
    /// </summary>
    private static KrillTreeNode BuildTransientSplatProxyNode(RhinoObject obj, RhinoDoc doc)
    {
        var reg = Krill.Data.SplatObjectManager.ForDoc(doc);
        var splatObj = reg.GetObjectByProxyId(obj.Id);
        if (splatObj == null)
        {
            var splatIdStr = obj.Attributes.GetUserString("Krill_SplatId");
            if (!string.IsNullOrEmpty(splatIdStr) && Guid.TryParse(splatIdStr, out var splatGuid))
            {
                foreach (var so in reg.GetAllObjects())
                {
                    if (so != null && !so.IsDeleted && so.Id == splatGuid)
                    {
                        splatObj = so;
                        break;
                    }
                }
            }
        }
        var displayName = obj.Attributes.GetUserString("Krill_DisplayName")
                          ?? splatObj?.DisplayName
                          ?? obj.Name
                          ?? "(unnamed splat)";
        return new KrillTreeNode
        {
            NodeKind = KrillTreeNodeKind.SplatObject,
            DomainId = splatObj?.Id ?? Guid.Empty,
            RhinoObjectId = obj.Id,
            DisplayName = displayName,
            FilePath = splatObj?.FilePath ?? string.Empty,
            IsLoaded = splatObj != null && splatObj.SplatData != null,
        };
    }

    /// <summary>
    /// Returns true if the object carries the Krill volume kind tag
    /// (Cut or Crop) or the Krill cutter tag.
    /// </summary>
    private static bool IsKrillVolumeObject(RhinoObject obj)
    {
        if (obj?.Attributes == null) return false;
        var kind = obj.Attributes.GetUserString("Krill_VolumeKind");
        if (string.Equals(kind, "Cut", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "Crop", StringComparison.OrdinalIgnoreCase))
            return true;
        var cutterTag = obj.Attributes.GetUserString("Krill_Cutter");
        return string.Equals(cutterTag, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deselects each selected Krill proxy and reports whether any changed. An exception makes the
    /// whole call report false.
    /// </summary>
    private static bool DeselectSelectedKrillProxies(RhinoDoc doc)
    {
        if (doc == null) return false;

        bool changed = false;
        try
        {
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (obj == null) continue;
                if (!ProxyFileStatusHelper.IsKrillProxy(obj)) continue;
                if (obj.IsSelected(false) == 0) continue;
                obj.Select(false);
                changed = true;
            }
        }
        catch
        {
            return false;
        }

        return changed;
    }

    /// <summary>
    /// Clears selection on every selected Krill proxy or container.
    /// Harmless when nothing is selected.
    /// </summary>
    private static void DeselectAllKrillObjects(RhinoDoc doc)
    {
        if (doc == null) return;
        try
        {
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
            {
                if (obj == null) continue;
                if (ProxyFileStatusHelper.IsKrillProxy(obj)
                    || ProxyFileStatusHelper.IsKrillContainer(obj))
                {
                    obj.Select(false);
                }
            }
        }
        catch { /* best-effort */ }
    }

    private void OnAddGlobalCropButtonClick(object? sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;
        RunAddVolumeFlow("Crop");
    }

    private void OnAddGlobalCutButtonClick(object? sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;
        RunAddVolumeFlow("Cut");
    }

    /// <summary>
    /// Entry point for the add cut / add crop buttons and menu entries.
    /// Picks the target scope from the active edit state at call time:
    ///
    ///   • No block in edit → global volume.
    ///   • Block in edit → block-local volume owned by the editing def.
    /// </summary>
    internal void RunAddVolumeFlow(string kind)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        bool isCrop = string.Equals(kind, "Crop", StringComparison.OrdinalIgnoreCase);
        string prompt = isCrop
            ? "Select crop volume object(s) (Mesh, Brep, or Extrusion)"
            : "Select cut volume object(s) (Mesh, Brep, or Extrusion)";
        var selected = PromptForCutterIds(doc, prompt);
        if (selected.Count == 0) return;

        // Resolve scope from the active edit state.
        var (scopeKind, ownerId) =
            Krill.Data.KrillVolumeCreation.ResolveTargetScope(doc);
        bool blockLocal = string.Equals(scopeKind,
            "BlockLocal", StringComparison.OrdinalIgnoreCase);

        string undoLabel = (isCrop ? "Krill Add Crop Volume" : "Krill Add Cut Volume")
                           + (blockLocal ? " (Block-Local)" : "");
        // Captured before the undo record opens, so the marker can put the global lists back
        // exactly as they were.
        var cutterBefore = CutterAssignmentHelper.GetGlobalCutIds(doc);
        var cropBefore   = CropVolumeAssignmentHelper.GetGlobalCropIds(doc);

        uint undoRecordSN = doc.BeginUndoRecord(undoLabel);
        int added = 0;
        try
        {
            foreach (var id in selected)
            {
                var cutterObj = doc.Objects.FindId(id);
                if (cutterObj == null || cutterObj.IsDeleted) continue;

                if (!Krill.Data.KrillVolumeCreation.StampAsKrillVolume(
                        doc, cutterObj, kind, scopeKind, ownerId)) continue;

                added++;
            }

            // Block-local volumes don't go on the doc-level global list.
            if (!blockLocal && added > 0)
            {
                if (isCrop)
                    CropVolumeAssignmentHelper.AddGlobalCropIds(doc, selected);
                else
                    CutterAssignmentHelper.AddGlobalCutIds(doc, selected);

                // Proxy states are empty because adding a global volume changes no proxy's lists.
                // RestoreBefore makes the first playback apply the Before lists.
                RegisterCutterAssignmentUndoMarker(doc, new CutterAssignmentUndoTag
                {
                    ActionName = undoLabel,
                    Before = new List<CutterAssignmentState>(),
                    After = new List<CutterAssignmentState>(),
                    AffectedCutterIds = isCrop ? new HashSet<Guid>() : new HashSet<Guid>(selected),
                    AffectedCropIds = isCrop ? new HashSet<Guid>(selected) : new HashSet<Guid>(),
                    GlobalCropIdsBefore = cropBefore,
                    GlobalCropIdsAfter = CropVolumeAssignmentHelper.GetGlobalCropIds(doc),
                    GlobalCutIdsBefore = new List<Guid>(cutterBefore),
                    GlobalCutIdsAfter = new List<Guid>(CutterAssignmentHelper.GetGlobalCutIds(doc)),
                    RestoreBefore = true,
                });
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecordSN);
        }

        string scopeLabel = blockLocal
            ? $"block-local (def {ownerId:D})"
            : "global";
        KrillLogger.Info($"Added {added} {scopeLabel} {kind.ToLowerInvariant()} volume(s).");
        // Reconcile newly stamped crops, then apply the layer visibility.
        if (isCrop)
            foreach (var id in selected)
                Krill.Data.CutterVisibilityHelper.ReconcileCropObjectState(doc, id);
        Krill.Data.CutterVisibilityHelper.RefreshKrillVolumeColors(doc);
        KrillPlugin.ApplyScopedLayerVisibility(doc);

        // Mark merged data dirty so downstream consumers can detect
        // cutter/crop changes without polling.
        Krill.Conduits.SplatConduit.Instance?.MarkMergedDataDirty();

        // Re-classify the proxy masks affected by the new volume: the
        // owning block for a local volume, every proxy for a global one.
        KrillSplatProxyMaskSync.SyncProxiesForVolumeChange(
            doc, blockLocal ? (ownerId ?? Guid.Empty) : Guid.Empty);

        RefreshSplatList();
        RequestImmediateAndDeferredRedraw(doc);
    }

    /// <summary>
    /// Removes the picked cutters from the selected splat proxies, inside one undo record that ends
    /// with a marker holding before/after snapshots. It then reconciles the cutters and re-syncs
    /// all proxy masks when anything changed.
    /// </summary>
    private void OnRemoveCutterButtonClick(object sender, EventArgs e)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var targets = GetSelectedViewModels();
        if (targets.Count == 0) return;

        // Selected splat rows become distinct, non-empty proxy ids. When none remain, nothing is
        // prompted.
        var requestedIds = targets
            .Select(vm => vm.ObjectId)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        if (requestedIds.Length == 0) return;

        // validate is false, so objects that are not closed or solid can still be picked for
        // removal.
        var selected = PromptForCutterIds(doc, "Select cutter object(s) to remove (Mesh, Brep, or Extrusion)", validate: false);
        if (selected.Count == 0) return;

        var splatTargets = requestedIds
            .Select(id => SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(id))
            .Where(o => o != null && !o.IsDeleted)
            .ToList();

        var before = CaptureCutterAssignmentStates(splatTargets);

        int updated = 0;
        uint undoRecordSN = doc.BeginUndoRecord("Krill Remove Cutter");
        if (KrillLogger.IsDebugEnabled)
        {
            KrillLogger.Debug($"Remove Cutter begin undo record serial={undoRecordSN}");
        }
        try
        {
            foreach (var cutterId in selected)
            {
                updated += CutterAssignmentHelper.RemoveCutterFromObjects(cutterId, requestedIds);
            }

            // Write the run marker while the undo record is still open.
            if (updated > 0)
            {
                // Round-trip "O" format with the invariant culture gives a culture-independent UTC
                // timestamp string.
                doc.Strings.SetString(
                    "Krill_RemoveCutter_LastRunUtc",
                    DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));

                var after = CaptureCutterAssignmentStates(splatTargets);
                RegisterCutterAssignmentUndoMarker(doc, new CutterAssignmentUndoTag
                {
                    ActionName = "Krill Remove Cutter",
                    Before = before,
                    After = after,
                    AffectedCutterIds = new HashSet<Guid>(selected),
                    RestoreBefore = true,
                });
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecordSN);
            if (KrillLogger.IsDebugEnabled)
            {
                KrillLogger.Debug($"Remove Cutter end undo record serial={undoRecordSN}");
            }
        }

        KrillLogger.Info($"Removed cutter links: {updated}.");
        // Reconcile every selected cutter's state on removal, then apply
        // layer visibility.
        foreach (var cutterId in selected)
            Krill.Data.CutterVisibilityHelper.ReconcileCutterObjectState(doc, cutterId);
        Krill.Data.CutterVisibilityHelper.RefreshKrillVolumeColors(doc);
        KrillPlugin.ApplyScopedLayerVisibility(doc);

        // Removal changes the proxy masks; re-classify all proxies.
        if (updated > 0)
        {
            KrillSplatProxyMaskSync.SyncProxiesForVolumeChange(doc, Guid.Empty);
        }

        RequestImmediateAndDeferredRedraw(doc);
    }

    /// <summary>
    /// At least one object is required with no upper limit. Pre-selected objects are accepted, and
    /// existing selection is kept. Cancel or a non-success result returns an empty set. With
    /// validate, only closed meshes and solids are kept.
    /// </summary>
    private static HashSet<Guid> PromptForCutterIds(RhinoDoc doc, string prompt, bool validate = true)
    {
        var ids = new HashSet<Guid>();
        var go = new GetObject();
        go.SetCommandPrompt(prompt);
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh
            | Rhino.DocObjects.ObjectType.Brep
            | Rhino.DocObjects.ObjectType.Extrusion;
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = false;
        go.AcceptNothing(false);

        if (go.GetMultiple(1, 0) == GetResult.Cancel) return ids;
        if (go.CommandResult() != Rhino.Commands.Result.Success) return ids;

        foreach (var objRef in go.Objects())
        {
            var obj = objRef?.Object();
            if (obj == null) continue;
            if (!validate || IsValidCutterGeometry(obj))
            {
                ids.Add(obj.Id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Closed valid mesh, valid solid brep, or an extrusion whose brep conversion is valid and
    /// solid. Any other geometry, or a failed conversion, is rejected.
    /// </summary>
    private static bool IsValidCutterGeometry(RhinoObject obj)
    {
        if (obj == null || obj.Geometry == null) return false;

        if (obj.Geometry is Mesh mesh)
            return mesh.IsValid && mesh.IsClosed;

        if (obj.Geometry is Brep brep)
            return brep.IsValid && brep.IsSolid;

        if (obj.Geometry is Extrusion extrusion)
        {
            Brep extBrep = null;
            try { extBrep = extrusion.ToBrep(); } catch { }
            return extBrep != null && extBrep.IsValid && extBrep.IsSolid;
        }

        return false;
    }

    /// <summary>
    /// With an active document it only moves the object to the internal cutter layer. Without one
    /// it writes the cutter tag, makes the object visible and commits. Failures are logged, not
    /// thrown.
    /// </summary>
    private static void TryMarkAsKrillCutter(RhinoObject cutterObj)
    {
        try
        {
            if (cutterObj == null) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                CutterVisibilityHelper.MoveObjectToInternalCuttersLayer(doc, cutterObj, false);
                return;
            }

            cutterObj.Attributes?.SetUserString("Krill_Cutter", "true");
            if (cutterObj.Attributes != null)
                cutterObj.Attributes.Visible = true;
            cutterObj.CommitChanges();
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"TryMarkAsKrillCutter failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks an object as a Krill crop volume: moves it to the internal
    /// crop layer, or without an active document tags it with
    /// <c>Krill_VolumeKind = "Crop"</c>.
    /// </summary>
    private static void TryMarkAsKrillCropVolume(RhinoObject cropObj)
    {
        try
        {
            if (cropObj == null) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                CutterVisibilityHelper.MoveObjectToInternalCropLayer(doc, cropObj, false);
                return;
            }

            cropObj.Attributes?.SetUserString("Krill_VolumeKind", "Crop");
            if (cropObj.Attributes != null)
                cropObj.Attributes.Visible = true;
            cropObj.CommitChanges();
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"TryMarkAsKrillCropVolume failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the selected Volume nodes from all assignments and turns
    /// them back into regular Rhino objects, in one undo record.
    /// </summary>
    private void OnRemoveVolumeClick(List<KrillTreeNode> selectedNodes)
    {
        if (EulaGate.EnsureAccepted()) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        uint undoRecordSN = doc.BeginUndoRecord("Krill Remove Volume");
        try
        {
            foreach (var node in selectedNodes)
            {
                if (node.NodeKind != KrillTreeNodeKind.Volume) continue;
                var volId = node.RhinoObjectId;
                if (volId == Guid.Empty) continue;

                // Remove from all proxies (works for both cutters and crops)
                CutterAssignmentHelper.RemoveCutterFromAllObjects(volId);
                CutterAssignmentHelper.RemoveGlobalCutIds(doc, new[] { volId });
                CropVolumeAssignmentHelper.RemoveCropFromAllObjects(volId);
                CropVolumeAssignmentHelper.RemoveGlobalCropIds(doc, new[] { volId });

                // Keep the volume as a regular Rhino object: strip the
                // Krill keys and restore its native state.
                var obj = doc.Objects.FindId(volId);
                if (obj != null && !obj.IsDeleted)
                {
                    obj.Attributes.SetUserString("Krill_VolumeTemplateId", null);
                    obj.Attributes.SetUserString("Krill_VolumeColorArgb", null);
                    obj.Attributes.SetUserString("Krill_ParentId", null);
                    CutterVisibilityHelper.RestoreObjectToNativeState(doc, obj);
                    KrillLogger.Info($"Removed volume {volId:D} — promoted to regular Rhino object.");
                }
            }
        }
        finally
        {
            doc.EndUndoRecord(undoRecordSN);
        }
        RefreshSplatList();

        RequestImmediateAndDeferredRedraw(doc);
    }

    /// <summary>
    /// Ensures the volume has a name by naming it prefix + next available
    /// sequence number, scanning all volumes in the document for the
    /// highest existing number. E.g. existing "Cut 1", "Cut 5" → new
    /// "Cut 6". Does nothing if the volume is already named.
    /// </summary>
    private static void AssignSequentialVolumeName(RhinoDoc doc, RhinoObject volumeObj, string prefix)
    {
        if (doc == null || volumeObj == null) return;
        var existingName = volumeObj.Attributes.GetUserString("Krill_VolumeName");
        if (!string.IsNullOrEmpty(existingName)) return;

        var allIds = new HashSet<Guid>();
        foreach (var id in Krill.Data.CutterAssignmentHelper.GetGlobalCutIds(doc))
            allIds.Add(id);
        foreach (var id in Krill.Data.CropVolumeAssignmentHelper.GetGlobalCropIds(doc))
            allIds.Add(id);
        foreach (var so in Krill.Data.SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects())
        {
            if (so == null || so.IsDeleted) continue;
            if (so.Cutters != null)
                foreach (var id in so.Cutters) allIds.Add(id);
            if (so.CropVolumes != null)
                foreach (var id in so.CropVolumes) allIds.Add(id);
        }
        foreach (var other in doc.Objects)
        {
            if (other == null || other.IsDeleted) continue;
            if (string.IsNullOrEmpty(other.Attributes.GetUserString("Krill_VolumeName"))) continue;
            allIds.Add(other.Id);
        }
        allIds.Remove(volumeObj.Id);

        int maxNumber = 0;
        foreach (var otherId in allIds)
        {
            var other = doc.Objects.FindId(otherId);
            if (other == null || other.IsDeleted) continue;
            var otherName = other.Attributes.GetUserString("Krill_VolumeName");
            if (!string.IsNullOrEmpty(otherName) && otherName.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(otherName.Substring(prefix.Length).Trim(), out int n) && n > maxNumber)
            {
                maxNumber = n;
            }
        }

        var newName = $"{prefix} {maxNumber + 1}";
        volumeObj.Attributes.SetUserString("Krill_VolumeName", newName);
    }

    // ────────────────────────────────────────────────────────────────────
    // Cutter / Crop assignment helpers
    // ────────────────────────────────────────────────────────────────────

    private sealed class CutterAssignmentState
    {
        public Guid ProxyObjectId { get; set; }
        public List<Guid> CutterIds { get; set; } = new();
        public List<Guid> CropIds { get; set; } = new();
    }

    /// <summary>
    /// Snapshot of a single volume's scope keys (Krill_ParentId +
    /// Krill_VolumeScopeKind + Krill_VolumeScopeOwnerId), replayed on
    /// undo/redo playback so the scope state stays in step with the
    /// assignment lists.
    /// </summary>
    private sealed class VolumeScopeSnapshot
    {
        /// <summary>
        /// A null field makes ApplyVolumeScopeSnapshots remove that key from the object on replay.
        /// </summary>
        public Guid? ParentId { get; set; }
        public string VolumeScopeKind { get; set; }
        public Guid? VolumeScopeOwnerId { get; set; }
    }

    /// <summary>
    /// Data for one custom undo entry. RestoreBefore picks which side a playback applies, and the
    /// handler flips it each time it re-registers.
    /// </summary>
    private sealed class CutterAssignmentUndoTag
    {
        public string ActionName { get; set; } = "Krill Cutter Assignment";
        public List<CutterAssignmentState> Before { get; set; } = new();
        public List<CutterAssignmentState> After { get; set; } = new();
        public HashSet<Guid> AffectedCutterIds { get; set; } = new();
        public HashSet<Guid> AffectedCropIds { get; set; } = new();
        // Global crop-volume ids at each end of this action.
        public List<Guid> GlobalCropIdsBefore { get; set; } = new();
        public List<Guid> GlobalCropIdsAfter { get; set; } = new();

        // Global cutter ids at each end of this action.
        public List<Guid> GlobalCutIdsBefore { get; set; } = new();
        public List<Guid> GlobalCutIdsAfter { get; set; } = new();

        // Scope-keys snapshot per affected volume Id. Empty when the
        // action only changed proxy-assignment lists.
        public Dictionary<Guid, VolumeScopeSnapshot> VolumeScopeBefore { get; set; } = new();
        public Dictionary<Guid, VolumeScopeSnapshot> VolumeScopeAfter { get; set; } = new();

        public bool RestoreBefore { get; set; } = true;
    }

    /// <summary>
    /// One snapshot per distinct non-empty id. Ids with no object found are skipped.
    /// </summary>
    private static Dictionary<Guid, VolumeScopeSnapshot> CaptureVolumeScopes(RhinoDoc doc, IEnumerable<Guid> volumeIds)
    {
        var result = new Dictionary<Guid, VolumeScopeSnapshot>();
        if (doc == null || volumeIds == null) return result;

        foreach (var id in volumeIds)
        {
            if (id == Guid.Empty || result.ContainsKey(id)) continue;
            var obj = doc.Objects.FindId(id);
            if (obj == null) continue;
            result[id] = new VolumeScopeSnapshot
            {
                ParentId = KrillUserStringKeys.ReadParentId(obj),
                VolumeScopeKind = obj.Attributes.GetUserString("Krill_VolumeScopeKind"),
                VolumeScopeOwnerId = KrillUserStringKeys.ReadVolumeScopeOwnerId(obj),
            };
        }
        return result;
    }

    /// <summary>
    /// Writes the three keys exactly as snapshotted, using "D" format for ids. An empty kind or a
    /// null id removes the key. Deleted or missing objects are skipped.
    /// </summary>
    private static void ApplyVolumeScopeSnapshots(RhinoDoc doc, Dictionary<Guid, VolumeScopeSnapshot> snapshots)
    {
        if (doc == null || snapshots == null) return;
        foreach (var kv in snapshots)
        {
            var obj = doc.Objects.FindId(kv.Key);
            if (obj == null || obj.IsDeleted) continue;
            var snap = kv.Value;
            obj.Attributes.SetUserString("Krill_ParentId",
                snap.ParentId?.ToString("D"));
            obj.Attributes.SetUserString("Krill_VolumeScopeKind",
                string.IsNullOrEmpty(snap.VolumeScopeKind) ? null : snap.VolumeScopeKind);
            obj.Attributes.SetUserString("Krill_VolumeScopeOwnerId",
                snap.VolumeScopeOwnerId?.ToString("D"));
            obj.CommitChanges();
        }
    }

    /// <summary>
    /// Empty ids are dropped, duplicates removed, and deleted splats or splats without a proxy are
    /// skipped.
    /// </summary>
    private static List<CutterAssignmentState> CaptureCutterAssignmentStates(IEnumerable<SplatObject> targets)
    {
        return targets
            .Where(s => s != null && !s.IsDeleted && s.ProxyObjectId != Guid.Empty)
            .Select(s => new CutterAssignmentState
            {
                ProxyObjectId = s.ProxyObjectId,
                CutterIds = (s.Cutters ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList(),
                CropIds = (s.CropVolumes ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList(),
            })
            .ToList();
    }

    /// <summary>
    /// Returns the selected proxies plus every live proxy that lists any of the given volumes. With
    /// no volume ids it returns the selected proxies alone. Each result is re-resolved through the
    /// manager by proxy id.
    /// </summary>
    private static List<SplatObject> CollectAffectedVolumeTargets(IEnumerable<SplatObject> selectedTargets, IEnumerable<Guid> volumeIds)
    {
        var selected = (selectedTargets ?? Enumerable.Empty<SplatObject>())
            .Where(s => s != null && !s.IsDeleted && s.ProxyObjectId != Guid.Empty)
            .ToList();
        var proxyIds = new HashSet<Guid>(selected.Select(s => s.ProxyObjectId));

        var volumeSet = new HashSet<Guid>((volumeIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        if (volumeSet.Count == 0)
            return selected;

        foreach (var so in SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects())
        {
            if (so == null || so.IsDeleted || so.ProxyObjectId == Guid.Empty) continue;
            bool matchesCutter = so.Cutters != null && so.Cutters.Any(volumeSet.Contains);
            bool matchesCrop = so.CropVolumes != null && so.CropVolumes.Any(volumeSet.Contains);
            if (matchesCutter || matchesCrop)
                proxyIds.Add(so.ProxyObjectId);
        }

        return proxyIds
            .Select(id => SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(id))
            .Where(s => s != null && !s.IsDeleted && s.ProxyObjectId != Guid.Empty)
            .ToList();
    }

    /// <summary>
    /// Overwrites each listed proxy's cutter and crop lists, pushes them to the proxy and sets the
    /// global lists when given (an empty list clears them). It then reconciles the affected
    /// volumes. Colours, visibility and a redraw follow only when something was applied.
    /// </summary>
    private static bool ApplyCutterAssignmentStates(
        RhinoDoc doc,
        IEnumerable<CutterAssignmentState> states,
        IEnumerable<Guid> affectedCutterIds,
        IEnumerable<Guid> affectedCropIds,
        IEnumerable<Guid> globalCropIds,
        IEnumerable<Guid> globalCutIds = null)
    {
        if (doc == null || states == null) return false;

        bool changed = false;
        foreach (var state in states)
        {
            if (state == null || state.ProxyObjectId == Guid.Empty) continue;
            var splatObj = SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetObjectByProxyId(state.ProxyObjectId);
            if (splatObj == null || splatObj.IsDeleted) continue;

            splatObj.Cutters = (state.CutterIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            splatObj.CropVolumes = (state.CropIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).UpdateObject(splatObj);
            CutterAssignmentHelper.SyncCutterIdsToProxy(doc, splatObj);
            CropVolumeAssignmentHelper.SyncCropIdsToProxy(doc, splatObj);
            changed = true;
        }

        // Restore the doc-level global volume id lists alongside the
        // per-proxy state.
        if (globalCropIds != null)
        {
            CropVolumeAssignmentHelper.SetGlobalCropIds(doc, globalCropIds);
            // A non-null global list counts as a change even when no proxy state applied, so the
            // refresh at the end still runs.
            changed = true;
        }
        if (globalCutIds != null)
        {
            CutterAssignmentHelper.SetGlobalCutIds(doc, globalCutIds);
            changed = true;
        }

        if (affectedCutterIds != null)
        {
            foreach (var cId in affectedCutterIds.Where(id => id != Guid.Empty))
                Krill.Data.CutterVisibilityHelper.ReconcileCutterObjectState(doc, cId);
        }

        if (affectedCropIds != null)
        {
            foreach (var cId in affectedCropIds.Where(id => id != Guid.Empty))
                Krill.Data.CutterVisibilityHelper.ReconcileCropObjectState(doc, cId);
        }

        if (changed)
        {
            Krill.Data.CutterVisibilityHelper.RefreshKrillVolumeColors(doc);
            KrillPlugin.ApplyScopedLayerVisibility(doc);
            RequestImmediateAndDeferredRedraw(doc);
        }

        return changed;
    }

    /// <summary>
    /// Registration failure is logged, and the edit stays in place without a custom undo entry.
    /// </summary>
    private static void RegisterCutterAssignmentUndoMarker(RhinoDoc doc, CutterAssignmentUndoTag tag)
    {
        if (doc == null || tag == null) return;

        try
        {
            doc.AddCustomUndoEvent(tag.ActionName, OnCutterAssignmentCustomUndo, tag);
        }
        catch (Exception ex)
        {
            KrillLogger.Warn($"Failed to register cutter assignment undo event: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies the tag's chosen side, replays or re-derives the scope keys, refreshes, then
    /// registers a copy with RestoreBefore flipped. Each undo or redo step therefore applies the
    /// other side and queues the reverse.
    /// </summary>
    private static void OnCutterAssignmentCustomUndo(object sender, Rhino.Commands.CustomUndoEventArgs e)
    {
        var doc = e?.Document ?? RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var tag = e?.Tag as CutterAssignmentUndoTag;
        // Without a tag there is no snapshot, so both assignment helpers re-derive everything from
        // the proxies.
        if (tag == null)
        {
            // No tag — re-derive the assignments from the proxies.
            CutterAssignmentHelper.SyncAllAssignmentsFromProxy(doc);
            CropVolumeAssignmentHelper.SyncAllAssignmentsFromProxy(doc);
            RequestImmediateAndDeferredRedraw(doc);
            return;
        }

        var statesToApply = tag.RestoreBefore ? tag.Before : tag.After;
        var cropsToApply = tag.RestoreBefore ? tag.GlobalCropIdsBefore : tag.GlobalCropIdsAfter;
        var cutsToApply  = tag.RestoreBefore ? tag.GlobalCutIdsBefore  : tag.GlobalCutIdsAfter;
        // When nothing applied, the handler returns without re-registering, so this entry has no
        // reverse step.
        if (!ApplyCutterAssignmentStates(doc, statesToApply, tag.AffectedCutterIds, tag.AffectedCropIds, cropsToApply, cutsToApply))
            return;

        // Replay the volume scope keys on affected volumes.
        var scopesToApply = tag.RestoreBefore ? tag.VolumeScopeBefore : tag.VolumeScopeAfter;
        if (scopesToApply != null && scopesToApply.Count > 0)
        {
            ApplyVolumeScopeSnapshots(doc, scopesToApply);
        }
        else
        {
            // Tags without scope snapshots — derive scope keys from the
            // restored assignment lists.
            StampVolumeScopeFromAssignments(doc, tag.AffectedCutterIds, isCrop: false);
            StampVolumeScopeFromAssignments(doc, tag.AffectedCropIds, isCrop: true);
        }

        try { IdleDispatcher.Invalidate(); } catch { }
        Krill.Conduits.SplatConduit.Instance?.MarkMergedDataDirty();
        // The handler is static, so the panel is reached through the weak reference and refreshed
        // on the UI thread.
        RequestRefresh();

        // The sets, global lists and scope maps are copied into the new tag. The Before and After
        // proxy state lists are passed as they are.
        RegisterCutterAssignmentUndoMarker(doc, new CutterAssignmentUndoTag
        {
            ActionName = tag.ActionName,
            Before = tag.Before,
            After = tag.After,
            AffectedCutterIds = new HashSet<Guid>(tag.AffectedCutterIds),
            AffectedCropIds = new HashSet<Guid>(tag.AffectedCropIds),
            GlobalCropIdsBefore = new List<Guid>(tag.GlobalCropIdsBefore),
            GlobalCropIdsAfter = new List<Guid>(tag.GlobalCropIdsAfter),
            GlobalCutIdsBefore = new List<Guid>(tag.GlobalCutIdsBefore),
            GlobalCutIdsAfter = new List<Guid>(tag.GlobalCutIdsAfter),
            VolumeScopeBefore = new Dictionary<Guid, VolumeScopeSnapshot>(tag.VolumeScopeBefore),
            VolumeScopeAfter = new Dictionary<Guid, VolumeScopeSnapshot>(tag.VolumeScopeAfter),
            RestoreBefore = !tag.RestoreBefore,
        });
    }

    /// <summary>
    /// Re-derives <c>Krill_ParentId</c> + <c>Krill_VolumeScopeKind</c> +
    /// <c>Krill_VolumeScopeOwnerId</c> on each affected volume from
    /// the assignment lists. A volume on the global cut (or crop) list
    /// becomes <c>Global</c>; otherwise, if a proxy lists it, it is
    /// stamped as <c>Assembly</c> owned by that proxy; otherwise it is
    /// left untouched.
    /// </summary>
    private static void StampVolumeScopeFromAssignments(
        RhinoDoc doc,
        IEnumerable<Guid> volumeIds,
        bool isCrop)
    {
        // Reads both global lists once, before the loop. When several proxies list a volume, the
        // first one the manager returns becomes its owner.
        if (doc == null || volumeIds == null) return;

        var cutterIds = new HashSet<Guid>(Krill.Data.CutterAssignmentHelper.GetGlobalCutIds(doc));
        var cropIds = new HashSet<Guid>(Krill.Data.CropVolumeAssignmentHelper.GetGlobalCropIds(doc));

        foreach (var volId in volumeIds)
        {
            if (volId == Guid.Empty) continue;
            var obj = doc.Objects.FindId(volId);
            if (obj == null || obj.IsDeleted) continue;

            bool isGlobal = isCrop ? cropIds.Contains(volId) : cutterIds.Contains(volId);

            if (isGlobal)
            {
                obj.Attributes.SetUserString("Krill_VolumeScopeKind", "Global");
                obj.Attributes.SetUserString("Krill_VolumeScopeOwnerId", null);
                obj.Attributes.SetUserString("Krill_ParentId", null);
                obj.CommitChanges();
                continue;
            }

            // Not global — find the proxy it belongs to. When no proxy
            // claims it, leave the scope keys alone.
            SplatObject owningProxy = null;
            foreach (var so in Krill.Data.SplatObjectManager.ForDoc(RhinoDoc.ActiveDoc).GetAllObjects())
            {
                if (so == null || so.IsDeleted || so.ProxyObjectId == Guid.Empty) continue;
                var list = isCrop ? so.CropVolumes : so.Cutters;
                if (list != null && list.Contains(volId))
                {
                    owningProxy = so;
                    break;
                }
            }
            if (owningProxy == null) continue;

            var proxyObj = doc.Objects.FindId(owningProxy.ProxyObjectId);
            Guid? parentId = proxyObj != null ? KrillUserStringKeys.ReadParentId(proxyObj) : null;
            obj.Attributes.SetUserString("Krill_VolumeScopeKind", "Assembly");
            obj.Attributes.SetUserString("Krill_VolumeScopeOwnerId", owningProxy.ProxyObjectId.ToString("D"));
            // The volume takes its parent id from the owning proxy's parent, and the key is
            // removed when the proxy has none.
            obj.Attributes.SetUserString("Krill_ParentId", parentId?.ToString("D"));
            obj.CommitChanges();
        }
    }

    /// <summary>
    /// Redraws now, then again about 50 ms later on the UI thread, through a thread-pool task. The
    /// second redraw targets whatever document is active at that moment.
    /// </summary>
    private static void RequestImmediateAndDeferredRedraw(RhinoDoc doc)
    {
        if (doc == null) return;

        // Immediate redraw.
        doc.Views.Redraw();

        // Second redraw a moment later, after Rhino's post-command UI
        // refresh.
        System.Threading.Tasks.Task.Run(async () =>
        {
            await System.Threading.Tasks.Task.Delay(50);
            try
            {
                Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                }));
            }
            catch { }
        });
    }

    /// <summary>
    /// Yes searches one chosen folder for every selected proxy. No opens a file dialog per proxy,
    /// and cancelling one skips just that proxy. Cancel aborts. Rows that are not Krill proxies are
    /// skipped, and each outcome is logged.
    /// </summary>
    private void OnRelinkButtonClick(object sender, EventArgs e)
    {
        if (EulaGate.EnsureAccepted()) return;
        if (_treeView == null) return;
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null) return;

        var viewModels = GetSelectedViewModels();
        if (viewModels.Count == 0) return;

        var result = MessageBox.Show(
            "Relink options:\n\n- Yes: Select a folder once and Krill will search by expected file names\n- No: Select each file manually\n- Cancel: Skip",
            "Krill - Relink",
            MessageBoxButtons.YesNoCancel,
            MessageBoxType.Question,
            MessageBoxDefaultButton.Default);

        bool folderMode = result == DialogResult.Yes;
        if (result == DialogResult.Cancel) return;

        string searchFolder = null;
        if (folderMode)
        {
            var folderDialog = new SelectFolderDialog
            {
                Title = "Select a folder to search for PLY files"
            };

            // Cancelling the folder dialog or getting an empty path aborts the whole relink, not
            // just one proxy.
            if (folderDialog.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow) != DialogResult.Ok) return;
            if (string.IsNullOrEmpty(folderDialog.Directory)) return;
            searchFolder = folderDialog.Directory;
        }

        foreach (var viewModel in viewModels)
        {
            var rhinoObj = doc.Objects.FindId(viewModel.ObjectId);
            if (rhinoObj == null || !ProxyFileStatusHelper.IsKrillProxy(rhinoObj)) continue;

            bool relinked;
            if (folderMode && !string.IsNullOrEmpty(searchFolder))
            {
                relinked = ProxyFileStatusHelper.RelinkFromFolder(doc, viewModel.ObjectId, searchFolder, true);
            }
            else
            {
                var fileDialog = new Rhino.UI.OpenFileDialog
                {
                    Filter = "PLY Files (*.ply)|*.ply|All Files (*.*)|*.*",
                    Title = $"Relink PLY for '{viewModel.DisplayName}'"
                };

                if (!fileDialog.ShowOpenDialog()) continue;

                var filePath = fileDialog.FileName;
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    KrillLogger.Error($"File does not exist: {filePath}");
                    continue;
                }

                relinked = ProxyFileStatusHelper.RelinkAndReload(doc, viewModel.ObjectId, filePath);
            }

            if (relinked)
                KrillLogger.Info($"Relinked '{viewModel.DisplayName}'");
            else
                KrillLogger.Warn($"Failed to relink '{viewModel.DisplayName}'");
        }

        RefreshSplatList();
        doc.Views.Redraw();
    }
}
