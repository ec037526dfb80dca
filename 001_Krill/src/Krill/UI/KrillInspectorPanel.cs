/*
 * Fills an Eto panel in Rhino with details about the selected tree nodes, and hosts the appearance
 * and shadow settings views beside that detail table. UpdateForSelection sends each selection to a
 * single-node or multi-node handler. Each handler sets label text and hides the table rows that
 * don't apply. UpdateTabsForNode then decides which tab is active and which control fills
 * _bodyHost. Shared state ties these together: _currentNode for the settings views, _desiredTab
 * for the user's last tab choice, and _currentBlockDefId for later instance-count refreshes.
 * Toggling a viewport checkbox writes a bitmask user string onto the volume's Rhino object inside
 * an undo record.
 */
using System;
using Rhino;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Rhino.DocObjects;
using Rhino.Display;
using Krill.Data;
using Krill.Rendering;

namespace Krill.UI
{
    /// <summary>
    /// Inspector/properties panel. A 2-column key/value table at the top summarises
    /// the current selection; underneath, a "Viewport Visibility" section with the
    /// viewport-mask toggles is shown for a single Volume selection.
    /// Appearance and Shadow tabs swap the body for their settings views when relevant.
    /// </summary>
    public class KrillInspectorPanel : Panel
    {
        /// <summary>
        /// RefreshBodyVisibility maps each tab to the control shown in the body host; Info shows
        /// the detail table.
        /// </summary>
        enum InspectorTab
        {
            Info,
            Appearance,
            Shadow,
        }

        Button _infoTabButton;
        Button _appearanceTabButton;
        Button _shadowTabButton;
        KrillRelightSettingsView _relightView;
        KrillAppearanceSettingsView _appearanceView;
        Panel _bodyHost;
        /// <summary>
        /// The tab actually shown. It can differ from _desiredTab when the chosen tab is not
        /// available for the current node.
        /// </summary>
        InspectorTab _activeTab = InspectorTab.Info;
        /// <summary>
        /// The tab the user last clicked. If the user picks Shadow and then selects a node where
        /// Shadow is not relevant, Info is shown but this stays Shadow. Selecting a relevant node
        /// later brings Shadow back.
        /// </summary>
        InspectorTab _desiredTab = InspectorTab.Info;
        /// <summary>
        /// The node last passed to UpdateTabsForNode. It is null for an empty selection or a
        /// multi-selection, and it is bound into a settings view whenever that view's tab becomes
        /// active.
        /// </summary>
        KrillTreeNode _currentNode;

        Label _displayNameValue;
        Label _filePathValue;
        Label _statusValue;
        Label _roleValue;
        Label _childCountValue;
        Label _splatCountValue;
        Label _instanceCountValue;
        TableRow _displayNameRow;
        TableRow _filePathRow;
        TableRow _statusRow;
        TableRow _roleRow;
        TableRow _childCountRow;
        TableRow _splatCountRow;
        TableRow _instanceCountRow;
        Label _viewportSectionLabel;
        StackLayout _viewportTogglesContainer;
        TableLayout _detailTable;
        StackLayout _bodyLayout;
        /// <summary>
        /// Instance definition id of the Block whose instance count is on screen. Guid.Empty means
        /// no live count row, which makes RefreshInstanceCountIfShowingBlock return at once.
        /// </summary>
        Guid _currentBlockDefId = Guid.Empty;

        public KrillInspectorPanel()
        {
            // Layout must exist first, because Clear writes to the labels and rows that
            // BuildLayout creates.
            BuildLayout();
            Clear();

            // Toggling experimental features can show or hide the Shadow tab, so the tab state is
            // recomputed for the node already on screen.
            KrillExperimentalFeatures.Changed += OnExperimentalChanged;
        }

        void OnExperimentalChanged(object sender, EventArgs e)
        {
            try
            {
                // The work is marshalled onto the UI thread through Invoke. Any exception is
                // swallowed, so a failure here never reaches the code that raised Changed.
                Eto.Forms.Application.Instance.Invoke(() => UpdateTabsForNode(_currentNode));
            }
            catch { }
        }

        void BuildLayout()
        {
            _infoTabButton = new Button
            {
                Image = KrillIcons.Info,
                ToolTip = "Inspector",
                Size = new Size(24, 24),
                MinimumSize = new Size(24, 24),
            };
            // All tab clicks go through SetActiveTab, which ignores tabs whose button is disabled.
            _infoTabButton.Click += (s, e) => SetActiveTab(InspectorTab.Info);

            _appearanceTabButton = new Button
            {
                Image = KrillIcons.Appearance,
                ToolTip = "Appearance (colour grade / presets / false colour)",
                Size = new Size(24, 24),
                MinimumSize = new Size(24, 24),
                Enabled = false,
            };
            _appearanceTabButton.Click += (s, e) => SetActiveTab(InspectorTab.Appearance);

            _shadowTabButton = new Button
            {
                Image = KrillIcons.Shadow,
                ToolTip = "Shadow / relight settings",
                Size = new Size(24, 24),
                MinimumSize = new Size(24, 24),
                Enabled = false,
            };
            _shadowTabButton.Click += (s, e) => SetActiveTab(InspectorTab.Shadow);

            var tabBar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Items =
                {
                    _infoTabButton,
                    _appearanceTabButton,
                    _shadowTabButton,
                    new StackLayoutItem(null, true),
                },
            };

            _displayNameValue = new Label { Text = "", Wrap = WrapMode.None };
            // Only the path label wraps, so long file paths break across lines while the name
            // stays on one line.
            _filePathValue = new Label { Text = "", Wrap = WrapMode.Word };
            _statusValue = new Label { Text = "" };
            _roleValue = new Label { Text = "" };
            _childCountValue = new Label { Text = "" };
            _splatCountValue = new Label { Text = "" };
            _instanceCountValue = new Label { Text = "" };

            // Each row pairs a bold caption with its value label. The row is kept in a field so
            // SetRowVisible can hide both cells together.
            _displayNameRow = new TableRow(
                new TableCell(new Label { Text = "Name:", Font = SystemFonts.Bold(9) }),
                new TableCell(_displayNameValue, true));
            _filePathRow = new TableRow(
                new TableCell(new Label { Text = "Path:", Font = SystemFonts.Bold(9) }),
                new TableCell(_filePathValue, true));
            _statusRow = new TableRow(
                new TableCell(new Label { Text = "Status:", Font = SystemFonts.Bold(9) }),
                new TableCell(_statusValue, true));
            _roleRow = new TableRow(
                new TableCell(new Label { Text = "Role:", Font = SystemFonts.Bold(9) }),
                new TableCell(_roleValue, true));
            _childCountRow = new TableRow(
                new TableCell(new Label { Text = "Children:", Font = SystemFonts.Bold(9) }),
                new TableCell(_childCountValue, true));
            _splatCountRow = new TableRow(
                new TableCell(new Label { Text = "Splats:", Font = SystemFonts.Bold(9) }),
                new TableCell(_splatCountValue, true));
            _instanceCountRow = new TableRow(
                new TableCell(new Label { Text = "Instances:", Font = SystemFonts.Bold(9) }),
                new TableCell(_instanceCountValue, true));

            // All seven rows always stay in the table. Each handler shows or hides the rows it
            // needs rather than rebuilding the table.
            _detailTable = new TableLayout
            {
                Spacing = new Size(6, 2),
                Rows = { _displayNameRow, _filePathRow, _statusRow, _roleRow, _childCountRow, _splatCountRow, _instanceCountRow },
            };

            _viewportSectionLabel = new Label
            {
                Text = "Viewport Visibility:",
                Font = SystemFonts.Bold(9),
                Visible = false,
            };
            // Stays hidden until BuildViewportToggles finds at least one mapped viewport for a
            // single Volume.
            _viewportTogglesContainer = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2, Visible = false };

            _bodyLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Padding = new Padding(2, 4, 2, 2),
                Items =
                {
                    _detailTable,
                    _viewportSectionLabel,
                    _viewportTogglesContainer,
                },
            };

            // Both settings views are created once and reused; only the content of _bodyHost is
            // swapped.
            _relightView = new KrillRelightSettingsView();
            _appearanceView = new KrillAppearanceSettingsView();
            _bodyHost = new Panel { Content = _bodyLayout };

            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                Padding = new Padding(0, 4, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    tabBar,
                    new StackLayoutItem(_bodyHost, true),
                },
            };

            Content = layout;

            // Highlights the Info button, since _activeTab starts as Info.
            ApplyTabAppearance();
        }

        /// <summary>
        /// Puts the control for _activeTab into the body host. The reference check leaves the host
        /// alone when that control is already shown.
        /// </summary>
        void RefreshBodyVisibility()
        {
            Control desired;
            switch (_activeTab)
            {
                case InspectorTab.Appearance: desired = _appearanceView; break;
                case InspectorTab.Shadow: desired = _relightView; break;
                default: desired = _bodyLayout; break;
            }
            if (!ReferenceEquals(_bodyHost.Content, desired))
            {
                _bodyHost.Content = desired;
            }
        }

        void SetActiveTab(InspectorTab tab)
        {
            // Disabled tabs are ignored even if a click arrives, so _desiredTab only ever records
            // a tab that was available when chosen.
            if (tab == InspectorTab.Shadow && !_shadowTabButton.Enabled) return;
            if (tab == InspectorTab.Appearance && !_appearanceTabButton.Enabled) return;

            // Both fields are set because this is an explicit user choice, which UpdateTabsForNode
            // will try to restore on later selections.
            _activeTab = tab;
            _desiredTab = tab;

            // The view is bound to the current node before it is swapped in, so it never shows
            // stale data.
            if (tab == InspectorTab.Shadow) _relightView.BindNode(_currentNode);
            if (tab == InspectorTab.Appearance) _appearanceView.BindNode(_currentNode);
            ApplyTabAppearance();
            RefreshBodyVisibility();
        }

        void ApplyTabAppearance()
        {
            _infoTabButton.BackgroundColor =
                _activeTab == InspectorTab.Info ? SystemColors.Highlight : Colors.Transparent;
            _appearanceTabButton.BackgroundColor =
                _activeTab == InspectorTab.Appearance ? SystemColors.Highlight : Colors.Transparent;
            _shadowTabButton.BackgroundColor =
                _activeTab == InspectorTab.Shadow ? SystemColors.Highlight : Colors.Transparent;
        }

        /// <summary>
        /// Recomputes tab availability for a node and picks the active tab. The Shadow button is
        /// visible only while the relight feature is on, and enabled only when relight also applies
        /// to the node. The Appearance button is always visible and is enabled only when appearance
        /// applies.
        /// </summary>
        void UpdateTabsForNode(KrillTreeNode node)
        {
            _currentNode = node;

            bool globalEnabled = KrillExperimentalFeatures.RelightEnabled;
            bool tabVisible = globalEnabled && KrillRelightSettingsView.IsRelevant(node);
            _shadowTabButton.Visible = globalEnabled;
            _shadowTabButton.Enabled = tabVisible;

            bool appearanceRelevant = KrillAppearanceSettingsView.IsRelevant(node);
            _appearanceTabButton.Enabled = appearanceRelevant;

            // Restores _desiredTab when it is available, otherwise falls back to Info. For
            // example, with _desiredTab = Appearance and appearanceRelevant false, the result is
            // Info even if Shadow is available.
            _activeTab = _desiredTab == InspectorTab.Appearance && appearanceRelevant
                ? InspectorTab.Appearance
                : _desiredTab == InspectorTab.Shadow && tabVisible
                    ? InspectorTab.Shadow
                    : InspectorTab.Info;

            if (_activeTab == InspectorTab.Shadow) _relightView.BindNode(node);
            if (_activeTab == InspectorTab.Appearance) _appearanceView.BindNode(node);
            ApplyTabAppearance();
            RefreshBodyVisibility();
        }

        /// <summary>
        /// Resets the panel to the "Select an item to inspect" placeholder. Only the status row
        /// stays visible, and the toggles are removed. The tabs are recomputed for no node.
        /// </summary>
        public void Clear()
        {
            _displayNameValue.Text = "";
            _filePathValue.Text = "";
            _statusValue.Text = "Select an item to inspect";
            _roleValue.Text = "";
            _childCountValue.Text = "";
            _splatCountValue.Text = "";
            _instanceCountValue.Text = "";
            _currentBlockDefId = Guid.Empty;
            SetRowVisible(_displayNameRow, false);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_splatCountRow, false);
            SetRowVisible(_instanceCountRow, false);
            _viewportSectionLabel.Visible = false;
            _viewportTogglesContainer.Visible = false;
            _viewportTogglesContainer.Items.Clear();
            // The null check means the tab update runs only once BuildLayout has created the tab
            // buttons.
            if (_shadowTabButton != null)
            {
                UpdateTabsForNode(null);
            }
        }

        /// <summary>
        /// A null or empty selection clears the panel. One node gets its full details and drives
        /// the tabs. Several nodes reset the tabs with a null node and show a count. The count is
        /// typed when all nodes share one NodeKind: two Volumes give "2 volumes selected", while a
        /// Volume plus a Block give "2 items selected".
        /// </summary>
        public void UpdateForSelection(IReadOnlyList<KrillTreeNode> selectedNodes)
        {
            if (selectedNodes == null || selectedNodes.Count == 0) { Clear(); return; }
            if (selectedNodes.Count == 1) { UpdateForSingleNode(selectedNodes[0]); UpdateTabsForNode(selectedNodes[0]); return; }

            UpdateTabsForNode(null);
            var kinds = new HashSet<KrillTreeNodeKind>(selectedNodes.Select(n => n.NodeKind));
            if (kinds.Count == 1)
                UpdateForMultiSameKind(selectedNodes, kinds.First());
            else
                UpdateForMultiMixed(selectedNodes);
        }

        // ----------------------------------------------------------------
        // Single selection dispatch
        // ----------------------------------------------------------------

        void UpdateForSingleNode(KrillTreeNode node)
        {
            // The toggles are removed up front, so only the Volume path, through
            // BuildViewportToggles, can show them again.
            _viewportSectionLabel.Visible = false;
            _viewportTogglesContainer.Visible = false;
            _viewportTogglesContainer.Items.Clear();

            switch (node.NodeKind)
            {
                case KrillTreeNodeKind.SplatObject: ShowSplatObjectInfo(node); break;
                case KrillTreeNodeKind.SplatInstance: ShowSplatInstanceInfo(node); break;
                case KrillTreeNodeKind.Volume: ShowVolumeInfo(node); break;
                case KrillTreeNodeKind.Block: ShowBlockInfo(node); break;
                case KrillTreeNodeKind.GlobalVolumesRoot:
                case KrillTreeNodeKind.SplatContainersRoot: ShowRootInfo(node); break;
            }
        }

        void ShowSplatObjectInfo(KrillTreeNode node)
        {
            _currentBlockDefId = Guid.Empty;
            SetRowVisible(_displayNameRow, true);
            SetRowVisible(_filePathRow, true);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_instanceCountRow, false);

            _displayNameValue.Text = node.DisplayName;
            _filePathValue.Text = string.IsNullOrEmpty(node.FilePath) ? "(no file)" : node.FilePath;
            // Missing is checked before loaded state, so a missing file reads "Missing" whatever
            // IsLoaded says.
            if (node.IsMissing)
                _statusValue.Text = "Missing";
            else if (node.IsLoaded)
                _statusValue.Text = "Loaded";
            else
                _statusValue.Text = "Not loaded";

            // The count row appears only when a live splat object is found; otherwise it is hidden
            // rather than showing zero.
            int? count = TryGetLoadedSplatCount(node, out int deletedCount);
            if (count != null)
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                SetRowVisible(_splatCountRow, true);
                // The number shown first excludes deleted splats. With count 10000 and
                // deletedCount 250 this reads "9,750 + 250 deleted"; with no deletions it reads
                // "10,000". The invariant culture fixes the comma grouping.
                _splatCountValue.Text = deletedCount > 0
                    ? (count.Value - deletedCount).ToString("N0", inv) + " + " + deletedCount.ToString("N0", inv) + " deleted"
                    : count.Value.ToString("N0", inv);
            }
            else
            {
                SetRowVisible(_splatCountRow, false);
            }
        }

        void ShowSplatInstanceInfo(KrillTreeNode node)
        {
            _currentBlockDefId = Guid.Empty;
            SetRowVisible(_displayNameRow, true);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_splatCountRow, false);
            SetRowVisible(_instanceCountRow, false);

            _displayNameValue.Text = node.DisplayName;
            // An instance's status reflects only its enabled flag.
            _statusValue.Text = node.IsEnabled ? "Enabled" : "Hidden";
        }

        void ShowVolumeInfo(KrillTreeNode node)
        {
            _currentBlockDefId = Guid.Empty;
            SetRowVisible(_displayNameRow, true);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, true);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_splatCountRow, false);
            SetRowVisible(_instanceCountRow, false);

            _displayNameValue.Text = node.DisplayName;

            // Reads the volume's type and scope from the Rhino object it refers to. If there is no
            // active document, the id is empty, or the object is not found, the fallback at the
            // end is used.
            var doc = RhinoDoc.ActiveDoc;
            if (doc != null && node.RhinoObjectId != Guid.Empty)
            {
                var obj = doc.Objects.FindId(node.RhinoObjectId);
                if (obj != null)
                {
                    string scopeKind = KrillUserStringKeys.ReadVolumeScopeKind(obj);
                    // The "Krill_VolumeKind" user string is compared case-insensitively with
                    // "crop". Any other value, or none, displays as "Cut".
                    bool isCrop = string.Equals(obj.Attributes.GetUserString("Krill_VolumeKind"), "crop", StringComparison.OrdinalIgnoreCase);
                    _statusValue.Text = isCrop ? "Crop" : "Cut";
                    if (string.Equals(scopeKind, "Global", StringComparison.OrdinalIgnoreCase))
                    {
                        _roleValue.Text = "Global";
                    }
                    else
                    {
                        var ownerId = KrillUserStringKeys.ReadVolumeScopeOwnerId(obj);
                        // A non-Global volume shows its scope kind in parentheses only when it has
                        // a non-empty owner id. For example, a scope kind of "Block" with an owner
                        // gives "Local (Block)", and with no owner just "Local".
                        _roleValue.Text = ownerId.HasValue && ownerId.Value != Guid.Empty
                            ? $"Local ({scopeKind})"
                            : "Local";
                    }
                    BuildViewportToggles(obj);
                    // Returning here skips the "Unknown" fallback below.
                    return;
                }
            }

            // The toggles stay hidden on this path because UpdateForSingleNode already cleared
            // them.
            _statusValue.Text = "Unknown";
            _roleValue.Text = "";
        }

        void ShowBlockInfo(KrillTreeNode node)
        {
            SetRowVisible(_displayNameRow, true);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, false);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, true);
            SetRowVisible(_splatCountRow, false);

            _displayNameValue.Text = node.DisplayName;
            int childCount = node.Children.Count;
            // The count is pluralised by hand: 1 gives "1 item" and 3 gives "3 items".
            _childCountValue.Text = $"{childCount} item{(childCount == 1 ? "" : "s")}";

            int? instCount = TryGetInstanceCount(node.DomainId);
            if (instCount != null)
            {
                // The definition id is remembered only when a count was found, so
                // RefreshInstanceCountIfShowingBlock has a block to re-query.
                _currentBlockDefId = node.DomainId;
                SetRowVisible(_instanceCountRow, true);
                _instanceCountValue.Text = instCount.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                _currentBlockDefId = Guid.Empty;
                SetRowVisible(_instanceCountRow, false);
            }
        }

        /// <summary>
        /// Returns null for an empty id, no active document, a missing or deleted definition, or
        /// any exception. Otherwise it returns the length of the array from GetReferences(0), with
        /// a null array counted as 0.
        /// </summary>
        static int? TryGetInstanceCount(Guid defId)
        {
            if (defId == Guid.Empty) return null;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;
            try
            {
                var def = doc.InstanceDefinitions.FindId(defId);
                if (def == null || def.IsDeleted) return null;
                var refs = def.GetReferences(0);
                return refs?.Length ?? 0;
            }
            catch { return null; }
        }

        /// <summary>
        /// Re-query the Block's instance count and update the inspector row if and only
        /// if the currently-displayed node is the affected Block. A Guid.Empty defId
        /// means "unknown affected block — refresh whatever we're showing".
        /// </summary>
        public void RefreshInstanceCountIfShowingBlock(Guid affectedDefId)
        {
            // Nothing to refresh unless a Block's instance count is currently displayed.
            if (_currentBlockDefId == Guid.Empty) return;
            // A specific id that differs from the shown block is ignored. Guid.Empty refreshes
            // regardless: with block A shown, a call for A or for Guid.Empty re-queries, while a
            // call for block B does nothing.
            if (affectedDefId != Guid.Empty && affectedDefId != _currentBlockDefId) return;
            int? instCount = TryGetInstanceCount(_currentBlockDefId);
            if (instCount != null)
            {
                _instanceCountValue.Text = instCount.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            // If the block no longer exists (instCount == null), leave the row where it is.
        }

        /// <summary>
        /// Root nodes reuse the status row to show their child count, pluralised the same way as in
        /// ShowBlockInfo.
        /// </summary>
        void ShowRootInfo(KrillTreeNode node)
        {
            _currentBlockDefId = Guid.Empty;
            SetRowVisible(_displayNameRow, true);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_splatCountRow, false);
            SetRowVisible(_instanceCountRow, false);

            _displayNameValue.Text = node.DisplayName;
            int childCount = node.Children.Count;
            _statusValue.Text = $"{childCount} item{(childCount == 1 ? "" : "s")}";
        }

        // ----------------------------------------------------------------
        // Multi-selection: same kind
        // ----------------------------------------------------------------

        void UpdateForMultiSameKind(IReadOnlyList<KrillTreeNode> nodes, KrillTreeNodeKind kind)
        {
            _currentBlockDefId = Guid.Empty;
            _viewportSectionLabel.Visible = false;
            _viewportTogglesContainer.Visible = false;
            _viewportTogglesContainer.Items.Clear();

            SetRowVisible(_displayNameRow, false);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_splatCountRow, false);
            SetRowVisible(_instanceCountRow, false);

            // Kinds without a label here, such as the roots, fall back to "items". Three Blocks
            // give "3 Krill block instances selected".
            string typeLabel = kind switch
            {
                KrillTreeNodeKind.SplatObject => nodes.Count == 1 ? "splat" : "splats",
                KrillTreeNodeKind.SplatInstance => nodes.Count == 1 ? "instance" : "instances",
                KrillTreeNodeKind.Volume => nodes.Count == 1 ? "volume" : "volumes",
                KrillTreeNodeKind.Block => nodes.Count == 1 ? "Krill block instance" : "Krill block instances",
                _ => "items",
            };
            _statusValue.Text = $"{nodes.Count} {typeLabel} selected";
        }

        /// <summary>
        /// Used when the selected nodes span more than one kind; only the total count is shown.
        /// </summary>
        void UpdateForMultiMixed(IReadOnlyList<KrillTreeNode> nodes)
        {
            _currentBlockDefId = Guid.Empty;
            _viewportSectionLabel.Visible = false;
            _viewportTogglesContainer.Visible = false;
            _viewportTogglesContainer.Items.Clear();

            SetRowVisible(_displayNameRow, false);
            SetRowVisible(_filePathRow, false);
            SetRowVisible(_statusRow, true);
            SetRowVisible(_roleRow, false);
            SetRowVisible(_childCountRow, false);
            SetRowVisible(_splatCountRow, false);
            SetRowVisible(_instanceCountRow, false);

            _statusValue.Text = $"{nodes.Count} items selected";
        }

        // ----------------------------------------------------------------
        // Viewport mask toggles
        // ----------------------------------------------------------------

        void BuildViewportToggles(RhinoObject volumeObj)
        {
            // Builds one checkbox per document view whose active viewport has a bit index, ticked
            // from the volume's stored mask. The section is hidden when there is no document or no
            // mapped viewport.
            _viewportTogglesContainer.Items.Clear();

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                _viewportSectionLabel.Visible = false;
                _viewportTogglesContainer.Visible = false;
                return;
            }
            var indexMap = KrillViewportIndexMap.Build(doc);
            if (indexMap.Count == 0)
            {
                _viewportSectionLabel.Visible = false;
                _viewportTogglesContainer.Visible = false;
                return;
            }

            ulong mask = KrillUserStringKeys.ReadViewportMask(volumeObj);

            foreach (var view in doc.Views)
            {
                var vp = view.ActiveViewport;
                if (vp == null) continue;
                if (!indexMap.TryGetValue(vp.Id, out int idx)) continue;
                // The mask is a 64-bit ulong. C# masks shift counts to their low six bits, so 1UL
                // << 64 would equal 1UL and alias bit 0; indexes of 64 or more are therefore
                // skipped.
                if (idx >= 64) continue;
                // For example, with idx 2 and a mask of 5 (bits 0 and 2), the checkbox starts
                // ticked.
                bool current = (mask & (1UL << idx)) != 0;

                var checkbox = new CheckBox { Text = vp.Name, Checked = current };
                // Copies are taken per iteration so each handler keeps its own bit index and
                // volume id.
                int capturedBitIndex = idx;
                Guid volumeObjId = volumeObj.Id;
                checkbox.CheckedChanged += (s, e) =>
                {
                    // An indeterminate (null) check state is treated as unchecked.
                    OnViewportCheckboxToggled(volumeObjId, capturedBitIndex, checkbox.Checked ?? false);
                };
                _viewportTogglesContainer.Items.Add(checkbox);
            }

            _viewportSectionLabel.Visible = true;
            _viewportTogglesContainer.Visible = true;
        }

        /// <summary>
        /// Sets or clears one viewport bit in a volume's mask. The mask is re-read from the object
        /// at toggle time, so changes made through other checkboxes since the panel was built are
        /// kept. With a stored mask of 5, unticking bit 2 writes 1 and ticking bit 1 writes 7.
        /// </summary>
        void OnViewportCheckboxToggled(Guid volumeObjId, int bitIndex, bool newState)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var obj = doc.Objects.FindId(volumeObjId);
            if (obj == null) return;

            ulong mask = KrillUserStringKeys.ReadViewportMask(obj);
            if (newState)
                mask |= (1UL << bitIndex);
            else
                mask &= ~(1UL << bitIndex);

            // The user-string write and commit happen inside one undo record, so a single undo
            // reverts the toggle.
            uint sn = doc.BeginUndoRecord("Krill Toggle Viewport Volume");
            // The mask is stored as its decimal string under "Krill_ViewportMask".
            obj.Attributes.SetUserString("Krill_ViewportMask", mask.ToString());
            obj.CommitChanges();
            doc.EndUndoRecord(sn);

            // Redraws all views so the new visibility shows at once.
            doc.Views.Redraw();
        }

        /// <summary>
        /// Hides or shows a row by toggling the controls in its cells; the row itself stays in the
        /// table. A null row or null cell collection is a no-op.
        /// </summary>
        static void SetRowVisible(TableRow row, bool visible)
        {
            if (row?.Cells == null) return;
            foreach (var cell in row.Cells)
            {
                if (cell.Control != null)
                    cell.Control.Visible = visible;
            }
        }

        /// <summary>
        /// Finds the live SplatObject for a node and returns its EffectiveLeafCount, with the
        /// hidden count as deletedCount. The object is looked up first by proxy Rhino object id,
        /// then by scanning for a non-deleted object whose Id matches DomainId. It returns null for
        /// a null node, no active document, no match, a deleted object, or missing SplatData.
        /// </summary>
        static int? TryGetLoadedSplatCount(KrillTreeNode node, out int deletedCount)
        {
            deletedCount = 0;
            if (node == null) return null;
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;

            var manager = SplatObjectManager.ForDoc(doc);
            SplatObject liveObject = null;

            if (node.RhinoObjectId != Guid.Empty)
                liveObject = manager.GetObjectByProxyId(node.RhinoObjectId);

            if (liveObject == null && node.DomainId != Guid.Empty)
            {
                foreach (var obj in manager.GetAllObjects())
                {
                    if (obj != null && !obj.IsDeleted && obj.Id == node.DomainId)
                    {
                        liveObject = obj;
                        break;
                    }
                }
            }

            if (liveObject == null || liveObject.IsDeleted || liveObject.SplatData == null)
                return null;

            // deletedCount is capped at the leaf count so the displayed remainder is never
            // negative. With 1200 hidden and 1000 leaves, deletedCount is 1000 and the panel shows
            // "0 + 1,000 deleted".
            deletedCount = Math.Min(liveObject.DeletionMask?.HiddenCount ?? 0, liveObject.EffectiveLeafCount);
            return liveObject.EffectiveLeafCount;
        }
    }
}
