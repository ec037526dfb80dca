// Stand-in for Eto.Forms controls (the UI toolkit Krill's panels use); see README "Stand-ins".
// Nobody is at a screen: controls hold their state and raise their events when it changes;
// the Perform* methods are the host's (a test's) way to press, click and move the mouse.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto
{
    public abstract class Widget : IDisposable
    {
        // No native control stands behind a stand-in widget.
        public object ControlObject => null;

        public virtual void Dispose()
        {
        }
    }
}

namespace Eto.Forms
{
    public class Control : Widget
    {
        private Size _size;

        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public Color BackgroundColor { get; set; }
        public Cursor Cursor { get; set; }
        public ContextMenu ContextMenu { get; set; }

        public Size Size
        {
            get => _size;
            set
            {
                if (_size.Equals(value)) return;
                _size = value;
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Width
        {
            get => Size.Width;
            set => Size = new Size(value, Size.Height);
        }

        public int Height
        {
            get => Size.Height;
            set => Size = new Size(Size.Width, value);
        }

        public event EventHandler<EventArgs> SizeChanged;
        public event EventHandler<EventArgs> LoadComplete;
        public event EventHandler<EventArgs> Shown;
        public event EventHandler<EventArgs> GotFocus;
        public event EventHandler<EventArgs> LostFocus;
        public event EventHandler<MouseEventArgs> MouseDown;
        public event EventHandler<MouseEventArgs> MouseUp;
        public event EventHandler<MouseEventArgs> MouseMove;
        public event EventHandler<MouseEventArgs> MouseLeave;
        public event EventHandler<KeyEventArgs> KeyDown;

        // The child controls a layout or container holds (for walking the tree of controls).
        public virtual IEnumerable<Control> Controls => Enumerable.Empty<Control>();

        public virtual void Invalidate()
        {
        }

        protected virtual void OnLoad(EventArgs e)
        {
        }

        protected virtual void OnUnLoad(EventArgs e)
        {
        }

        protected virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
        protected virtual void OnMouseUp(MouseEventArgs e) => MouseUp?.Invoke(this, e);
        protected virtual void OnMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
        protected virtual void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);

        // Host hooks: the host shows the control (load, load complete, shown; children too) or removes it.
        public void PerformLoad()
        {
            OnLoad(EventArgs.Empty);
            foreach (var child in Controls.Where(c => c != null).ToList())
                child.PerformLoad();
            LoadComplete?.Invoke(this, EventArgs.Empty);
            Shown?.Invoke(this, EventArgs.Empty);
        }

        public void PerformUnLoad()
        {
            foreach (var child in Controls.Where(c => c != null).ToList())
                child.PerformUnLoad();
            OnUnLoad(EventArgs.Empty);
        }

        // Host hooks: a pointer, keyboard or focus event sent to this control.
        public void PerformMouseDown(MouseEventArgs e) => OnMouseDown(e);
        public void PerformMouseUp(MouseEventArgs e) => OnMouseUp(e);
        public void PerformMouseMove(MouseEventArgs e) => OnMouseMove(e);
        public void PerformMouseLeave(MouseEventArgs e) => MouseLeave?.Invoke(this, e);
        public void PerformKeyDown(KeyEventArgs e) => OnKeyDown(e);
        public void PerformGotFocus() => GotFocus?.Invoke(this, EventArgs.Empty);
        public void PerformLostFocus() => LostFocus?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Cursor
    {
        internal Cursor(string name) { Name = name; }
        public string Name { get; }
    }

    public static class Cursors
    {
        public static Cursor Default { get; } = new Cursor("Default");
        public static Cursor Move { get; } = new Cursor("Move");
        public static Cursor Pointer { get; } = new Cursor("Pointer");
    }

    public enum WrapMode { None, Word, Character }

    public class TextControl : Control
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> TextChanged;
    }

    public class Label : TextControl
    {
        public Font Font { get; set; }
        public Color TextColor { get; set; } = SystemColors.ControlText;
        public WrapMode Wrap { get; set; } = WrapMode.Word;
    }

    public class Button : TextControl
    {
        public Image Image { get; set; }
        public Size MinimumSize { get; set; }

        public event EventHandler<EventArgs> Click;

        // Host hook: a press on the button (a disabled or hidden button does not respond).
        public void PerformClick()
        {
            if (Enabled && Visible) Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class LinkButton : TextControl
    {
        public event EventHandler<EventArgs> Click;

        public void PerformClick()
        {
            if (Enabled && Visible) Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CheckBox : TextControl
    {
        private bool? _checked = false;

        public bool? Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> CheckedChanged;
    }

    public class RadioButton : TextControl
    {
        private readonly List<RadioButton> _group;
        private bool _checked;

        public RadioButton(RadioButton controller = null)
        {
            _group = controller?._group ?? new List<RadioButton>();
            _group.Add(this);
        }

        // Checking one button of a group unchecks the others.
        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                if (value)
                {
                    foreach (var other in _group)
                        if (other != this) other.Checked = false;
                }
            }
        }
    }

    public class TextBox : TextControl
    {
        public string PlaceholderText { get; set; }
        public int SelectionStart { get; private set; }
        public int SelectionLength { get; private set; }

        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionLength = Text.Length;
        }
    }

    public class TextArea : TextControl
    {
        private int _caretIndex;

        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; } = true;

        public int CaretIndex
        {
            get => _caretIndex;
            set => _caretIndex = Math.Clamp(value, 0, Text.Length);
        }
    }

    public class Slider : Control
    {
        private int _value;

        public int MinValue { get; set; }
        public int MaxValue { get; set; } = 100;
        public int TickFrequency { get; set; }

        public int Value
        {
            get => _value;
            set
            {
                value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
                if (_value == value) return;
                _value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> ValueChanged;
    }

    public class NumericStepper : Control
    {
        private double _value;

        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public double Increment { get; set; } = 1;
        public int DecimalPlaces { get; set; }

        public double Value
        {
            get => _value;
            set
            {
                value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
                if (_value == value) return;
                _value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> ValueChanged;
    }

    public interface IListItem
    {
        string Text { get; }
        string Key { get; }
    }

    public class ListItem : IListItem
    {
        private string _key;

        public string Text { get; set; }

        public string Key
        {
            get => _key ?? Text;
            set => _key = value;
        }
    }

    public sealed class ListItemCollection : Collection<IListItem>
    {
        private readonly ListControl _owner;

        internal ListItemCollection(ListControl owner) { _owner = owner; }

        public void Add(string text) => Add(new ListItem { Text = text });

        protected override void ClearItems()
        {
            base.ClearItems();
            _owner.SelectedIndex = -1;
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            if (_owner.SelectedIndex >= Count) _owner.SelectedIndex = -1;
        }
    }

    public abstract class ListControl : Control
    {
        private int _selectedIndex = -1;

        protected ListControl() { Items = new ListItemCollection(this); }

        public ListItemCollection Items { get; }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (value < -1 || value >= Items.Count) value = -1;
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SelectedKey
        {
            get => SelectedIndex >= 0 ? Items[SelectedIndex].Key : null;
            set
            {
                int index = -1;
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Key == value) { index = i; break; }
                }
                SelectedIndex = index;
            }
        }

        public event EventHandler<EventArgs> SelectedIndexChanged;
    }

    public class DropDown : ListControl
    {
    }

    public class ListBox : ListControl
    {
    }

    public class PaintEventArgs : EventArgs
    {
        public PaintEventArgs(Graphics graphics, RectangleF clipRectangle)
        {
            Graphics = graphics;
            ClipRectangle = clipRectangle;
        }

        public Graphics Graphics { get; }
        public RectangleF ClipRectangle { get; }
    }

    public class Drawable : Control
    {
        private bool _painting;

        public event EventHandler<PaintEventArgs> Paint;

        protected virtual void OnPaint(PaintEventArgs e) => Paint?.Invoke(this, e);

        // Invalidating repaints at once: Paint gets a Graphics on a bitmap of the control's size.
        public override void Invalidate()
        {
            if (_painting) return;
            _painting = true;
            try
            {
                Repaint();
            }
            finally
            {
                _painting = false;
            }
        }

        private void Repaint()
        {
            int w = Math.Max(1, Width), h = Math.Max(1, Height);
            using var bitmap = new Bitmap(w, h, PixelFormat.Format32bppRgba);
            using var graphics = new Graphics(bitmap);
            OnPaint(new PaintEventArgs(graphics, new RectangleF(0, 0, w, h)));
        }
    }
}
