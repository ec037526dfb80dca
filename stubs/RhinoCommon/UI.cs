// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Reflection;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc = 0,
        System = 1,
    }

    public static class Panels
    {
        sealed class Registration
        {
            public PlugIn PlugIn;
            public Type PanelType;
            public string Caption;
            public System.Drawing.Icon Icon;
            public object Instance;
            public bool Visible;
        }

        static readonly Dictionary<Guid, Registration> _panels = new Dictionary<Guid, Registration>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon, PanelType type)
        {
            if (panelType == null) throw new ArgumentNullException(nameof(panelType));
            _panels[panelType.GUID] = new Registration { PlugIn = plugin, PanelType = panelType, Caption = caption, Icon = icon };
        }

        // Opening creates the panel (once) and shows it.
        public static void OpenPanel(Guid panelId)
        {
            if (!_panels.TryGetValue(panelId, out var r)) return;
            r.Instance ??= Activator.CreateInstance(r.PanelType);
            r.Visible = true;
        }

        public static void ClosePanel(Guid panelId)
        {
            if (_panels.TryGetValue(panelId, out var r)) r.Visible = false;
        }

        public static bool IsPanelVisible(Guid panelId) => _panels.TryGetValue(panelId, out var r) && r.Visible;

        // Host side: the panel instance OpenPanel created (null before it was opened).
        public static object GetPanel(Guid panelId) => _panels.TryGetValue(panelId, out var r) ? r.Instance : null;
        public static T GetPanel<T>() where T : class => GetPanel(typeof(T).GUID) as T;
    }

    // The progress meter of the status bar: it keeps its range and position.
    public static class StatusBar
    {
        public static int ProgressLower { get; private set; }
        public static int ProgressUpper { get; private set; }
        public static int ProgressPosition { get; private set; }
        public static string ProgressLabel { get; private set; }
        public static bool ProgressVisible { get; private set; }

        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            ProgressLower = lowerLimit;
            ProgressUpper = upperLimit;
            ProgressPosition = lowerLimit;
            ProgressLabel = label;
            ProgressVisible = true;
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            if (!ProgressVisible) return 0;
            ProgressPosition = Math.Clamp(absolute ? position : ProgressPosition + position, ProgressLower, Math.Max(ProgressLower, ProgressUpper));
            return 1;
        }

        public static void HideProgressMeter() => ProgressVisible = false;
    }

    public static class RhinoEtoApp
    {
        static Eto.Forms.Window _mainWindow;

        // The host's main window; nothing is shown, modal dialogs on it answer their default.
        public static Eto.Forms.Window MainWindow => _mainWindow ??= new Eto.Forms.Form { Title = "Rhino" };
    }

    // File dialogs: nobody is at a screen, so they cancel unless the host queued the file name a user would pick.
    public static class HostDialogs
    {
        public static readonly Queue<string> FileNames = new Queue<string>();

        internal static bool Answer(out string fileName)
        {
            fileName = FileNames.Count > 0 ? FileNames.Dequeue() : null;
            return fileName != null;
        }
    }

    public class OpenFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        public bool ShowOpenDialog()
        {
            if (!HostDialogs.Answer(out var name)) return false;
            FileName = name;
            return true;
        }
    }

    public class SaveFileDialog
    {
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        public bool ShowSaveDialog()
        {
            if (!HostDialogs.Answer(out var name)) return false;
            FileName = name;
            return true;
        }
    }

    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4,
        XButton1 = 8,
        XButton2 = 16,
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point point, MouseButton button, bool shift, bool ctrl)
        {
            View = view; ViewportPoint = point; MouseButton = button; ShiftKeyDown = shift; CtrlKeyDown = ctrl;
        }
        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool ShiftKeyDown { get; }
        public bool CtrlKeyDown { get; }
        public bool Cancel { get; set; }
        public bool IsOverGumball() => false;
    }

    public enum MouseEvent
    {
        Down,
        Up,
        Move,
        DoubleClick,
        Enter,
        Leave,
    }

    public abstract class MouseCallback
    {
        static readonly List<MouseCallback> _enabled = new List<MouseCallback>();
        bool _isEnabled;

        public bool Enabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                if (value) _enabled.Add(this); else _enabled.Remove(this);
            }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnEndMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnEndMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnEndMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseEnter(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }

        // Host side: sends a mouse event on a view to every enabled callback, in the order Rhino calls them.
        // Returns true when a callback cancelled it (Rhino then skips its own handling and the End* calls).
        public static bool Send(MouseEvent kind, RhinoView view, System.Drawing.Point viewportPoint,
            MouseButton button = MouseButton.Left, bool shift = false, bool ctrl = false)
        {
            var e = new MouseCallbackEventArgs(view, viewportPoint, button, shift, ctrl);
            var callbacks = _enabled.ToList();
            void Each(Action<MouseCallback> call)
            {
                foreach (var c in callbacks)
                    if (c._isEnabled && !e.Cancel) call(c);
            }
            switch (kind)
            {
                case MouseEvent.Down:
                    Each(c => c.OnMouseDown(e));
                    if (!e.Cancel) Each(c => c.OnEndMouseDown(e));
                    break;
                case MouseEvent.Up:
                    Each(c => c.OnMouseUp(e));
                    if (!e.Cancel) Each(c => c.OnEndMouseUp(e));
                    break;
                case MouseEvent.Move:
                    Each(c => c.OnMouseMove(e));
                    if (!e.Cancel) Each(c => c.OnEndMouseMove(e));
                    break;
                case MouseEvent.DoubleClick: Each(c => c.OnMouseDoubleClick(e)); break;
                case MouseEvent.Enter: Each(c => c.OnMouseEnter(e)); break;
                case MouseEvent.Leave: Each(c => c.OnMouseLeave(e)); break;
            }
            return e.Cancel;
        }
    }
}

// Krill imports this namespace; it calls nothing in it.
namespace Rhino.UI.Dialogs
{
    public enum ShowMessageResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
    }
}
