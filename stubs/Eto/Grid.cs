// Stand-in for Eto.Forms TreeGridView and its items, columns and cells (the UI toolkit Krill's panels use);
// see README "Stand-ins". The view keeps its data store, columns and selection and raises its events when
// they change; the Perform* methods are the host's (a test's) clicks and expand/collapse.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public interface ITreeGridItem
    {
        ITreeGridItem Parent { get; set; }
        bool Expanded { get; set; }
        bool Expandable { get; }
    }

    public class TreeGridItemCollection : Collection<ITreeGridItem>
    {
        private readonly ITreeGridItem _owner;

        public TreeGridItemCollection()
        {
        }

        internal TreeGridItemCollection(ITreeGridItem owner) { _owner = owner; }

        protected override void InsertItem(int index, ITreeGridItem item)
        {
            if (item != null) item.Parent = _owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, ITreeGridItem item)
        {
            if (item != null) item.Parent = _owner;
            base.SetItem(index, item);
        }
    }

    public class TreeGridItem : ITreeGridItem
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public TreeGridItem() { Children = new TreeGridItemCollection(this); }

        public TreeGridItemCollection Children { get; }
        public ITreeGridItem Parent { get; set; }
        public bool Expanded { get; set; }
        public bool Expandable => Children.Count > 0;
        public object Tag { get; set; }

        public virtual object GetValue(int column) => _values.TryGetValue(column, out var v) ? v : null;

        public virtual void SetValue(int column, object value) => _values[column] = value;
    }

    public abstract class Cell
    {
    }

    public class ImageTextCell : Cell
    {
        public ImageTextCell(int imageColumn, int textColumn)
        {
            ImageColumn = imageColumn;
            TextColumn = textColumn;
        }

        public int ImageColumn { get; }
        public int TextColumn { get; }
    }

    public class ImageViewCell : Cell
    {
        public ImageViewCell(int column) { Column = column; }

        public int Column { get; }
    }

    public class GridColumn
    {
        public string HeaderText { get; set; }
        public Cell DataCell { get; set; }
        public bool AutoSize { get; set; } = true;
        public int Width { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Editable { get; set; }
    }

    public class TreeGridCell
    {
        public TreeGridCell(object item) { Item = item; }

        public object Item { get; }
    }

    public class GridCellMouseEventArgs : MouseEventArgs
    {
        public GridCellMouseEventArgs(GridColumn gridColumn, int row, object item, MouseButtons buttons)
            : base(buttons, Keys.None, default)
        {
            GridColumn = gridColumn;
            Row = row;
            Item = item;
        }

        public GridColumn GridColumn { get; }
        public int Row { get; }
        public object Item { get; }
    }

    public class TreeGridViewItemEventArgs : EventArgs
    {
        public TreeGridViewItemEventArgs(ITreeGridItem item) { Item = item; }

        public ITreeGridItem Item { get; }
    }

    public class TreeGridView : Control
    {
        private readonly List<ITreeGridItem> _selected = new List<ITreeGridItem>();
        private TreeGridItemCollection _dataStore;

        public Collection<GridColumn> Columns { get; } = new Collection<GridColumn>();
        public bool AllowMultipleSelection { get; set; }

        // A new data store clears the selection.
        public TreeGridItemCollection DataStore
        {
            get => _dataStore;
            set
            {
                _dataStore = value;
                UnselectAll();
            }
        }

        public ITreeGridItem SelectedItem
        {
            get => _selected.Count > 0 ? _selected[0] : null;
            set
            {
                if (_selected.Count == (value == null ? 0 : 1) && (value == null || _selected[0] == value)) return;
                _selected.Clear();
                if (value != null) _selected.Add(value);
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public IEnumerable<object> SelectedItems => _selected.ToList();

        public event EventHandler<EventArgs> SelectionChanged;
        public event EventHandler<GridCellMouseEventArgs> CellClick;
        public event EventHandler<TreeGridViewItemEventArgs> Expanded;
        public event EventHandler<TreeGridViewItemEventArgs> Collapsed;

        // The rows on screen: the data store walked depth-first through expanded items.
        public IReadOnlyList<ITreeGridItem> VisibleRows
        {
            get
            {
                var rows = new List<ITreeGridItem>();
                void Walk(IEnumerable<ITreeGridItem> items)
                {
                    foreach (var item in items)
                    {
                        rows.Add(item);
                        if (item.Expanded && item is TreeGridItem tgi) Walk(tgi.Children);
                    }
                }
                if (_dataStore != null) Walk(_dataStore);
                return rows;
            }
        }

        // The rows lie RowHeight apart under a header row of that height, moved up by ScrollOffset
        // (the host's hook: how far a user has scrolled them).
        private const int RowHeight = 20;
        public float ScrollOffset { get; set; }

        public TreeGridCell GetCellAt(PointF location)
        {
            var rows = VisibleRows;
            int row = (int)Math.Floor((location.Y + ScrollOffset - RowHeight) / RowHeight);
            return row >= 0 && row < rows.Count ? new TreeGridCell(rows[row]) : null;
        }

        public void UnselectAll()
        {
            if (_selected.Count == 0) return;
            _selected.Clear();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        // Adds the row to the selection (replaces it when multiple selection is off).
        public void SelectRow(int row)
        {
            var rows = VisibleRows;
            if (row < 0 || row >= rows.Count || _selected.Contains(rows[row])) return;
            if (!AllowMultipleSelection) _selected.Clear();
            _selected.Add(rows[row]);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        // Nothing is drawn: the rows are read from the data store when asked.
        public void ReloadData()
        {
        }

        // Host hooks: a click on a cell, and the user expanding or collapsing a row.
        public void PerformCellClick(ITreeGridItem item, GridColumn column, MouseButtons buttons = MouseButtons.Primary)
        {
            int row = VisibleRows.ToList().IndexOf(item);
            CellClick?.Invoke(this, new GridCellMouseEventArgs(column, row, item, buttons));
        }

        public void PerformExpand(ITreeGridItem item)
        {
            if (item.Expanded) return;
            item.Expanded = true;
            Expanded?.Invoke(this, new TreeGridViewItemEventArgs(item));
        }

        public void PerformCollapse(ITreeGridItem item)
        {
            if (!item.Expanded) return;
            item.Expanded = false;
            Collapsed?.Invoke(this, new TreeGridViewItemEventArgs(item));
        }
    }
}
