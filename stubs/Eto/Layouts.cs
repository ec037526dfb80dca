// Stand-in for Eto.Forms containers and layouts (the UI toolkit Krill's panels use); see README "Stand-ins".
// Layouts keep their rows, items and children so the host (a test) can walk them through Control.Controls.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum Orientation { Horizontal, Vertical }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum BorderType { Bezel, Line, None }

    public enum SplitterFixedPanel { Panel1, Panel2, None }

    public class Panel : Control
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }

        public override IEnumerable<Control> Controls
        {
            get
            {
                if (Content != null) yield return Content;
            }
        }
    }

    public class Scrollable : Panel
    {
        public BorderType Border { get; set; } = BorderType.Bezel;
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
        public Point ScrollPosition { get; set; }
    }

    public class GroupBox : Panel
    {
        public string Text { get; set; }
    }

    public class Splitter : Control
    {
        public Control Panel1 { get; set; }
        public Control Panel2 { get; set; }
        public Orientation Orientation { get; set; }
        public int Position { get; set; }
        public int Panel1MinimumSize { get; set; }
        public int Panel2MinimumSize { get; set; }
        public SplitterFixedPanel FixedPanel { get; set; }

        public override IEnumerable<Control> Controls => new[] { Panel1, Panel2 }.Where(c => c != null);
    }

    public class PixelLayout : Control
    {
        private readonly List<Control> _children = new List<Control>();

        // Children overlap at their pixel locations; with no screen only the children are kept.
        public void Add(Control control, int x, int y) => _children.Add(control);

        public override IEnumerable<Control> Controls => _children;
    }

    public class StackLayoutItem
    {
        public StackLayoutItem(Control control = null, bool expand = false)
        {
            Control = control;
            Expand = expand;
        }

        public Control Control { get; set; }
        public bool Expand { get; set; }

        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class StackLayout : Control
    {
        public Collection<StackLayoutItem> Items { get; } = new Collection<StackLayoutItem>();
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public int Spacing { get; set; }
        public Padding Padding { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }

        public override IEnumerable<Control> Controls => Items.Where(i => i?.Control != null).Select(i => i.Control);
    }

    public class TableCell
    {
        public TableCell(Control control = null, bool scaleWidth = false)
        {
            Control = control;
            ScaleWidth = scaleWidth;
        }

        public Control Control { get; set; }
        public bool ScaleWidth { get; set; }

        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    public class TableRow
    {
        public TableRow(params TableCell[] cells)
        {
            Cells = new Collection<TableCell>((cells ?? Array.Empty<TableCell>()).ToList());
        }

        public Collection<TableCell> Cells { get; }
        public bool ScaleHeight { get; set; }
    }

    public class TableLayout : Control
    {
        public Collection<TableRow> Rows { get; } = new Collection<TableRow>();
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }

        public override IEnumerable<Control> Controls
            => Rows.Where(r => r != null).SelectMany(r => r.Cells).Where(c => c?.Control != null).Select(c => c.Control);
    }

    // Rows of controls: AddRow and Add outside BeginHorizontal start a new row; inside, Add joins the open row.
    public class DynamicLayout : Control
    {
        private List<Control> _openRow;

        public List<List<Control>> Rows { get; } = new List<List<Control>>();
        public Padding Padding { get; set; }
        public Size Spacing { get; set; }

        public void AddRow(params Control[] controls) => Rows.Add(new List<Control>(controls ?? new Control[] { null }));

        public void Add(Control control, bool? xscale = null, bool? yscale = null)
        {
            if (_openRow != null) _openRow.Add(control);
            else Rows.Add(new List<Control> { control });
        }

        public void BeginHorizontal()
        {
            _openRow = new List<Control>();
            Rows.Add(_openRow);
        }

        public void EndHorizontal() => _openRow = null;

        public override IEnumerable<Control> Controls => Rows.SelectMany(r => r).Where(c => c != null);
    }
}
