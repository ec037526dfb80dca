// Stand-in for Eto.Forms application services, input events, timers and clipboard (the UI toolkit Krill's panels use);
// see README "Stand-ins". Nobody is at a screen: invokes run at once, UITimer ticks when the host raises idle.
using Eto.Drawing;

namespace Eto.Forms
{
    public class Application
    {
        private static Application s_instance;

        public static Application Instance => s_instance ??= new Application();

        // The platform's command modifier (Ctrl on Windows and Linux).
        public Keys CommonModifier => Keys.Control;

        // There is a single (host) thread: the action runs at once.
        public void Invoke(Action action) => action?.Invoke();

        public void AsyncInvoke(Action action) => action?.Invoke();

        // Nobody is at a screen: no browser is started.
        public void Open(string url)
        {
        }
    }

    public class UITimer : Widget
    {
        private static readonly List<UITimer> s_started = new List<UITimer>();

        public double Interval { get; set; } = 1;
        private bool Started => s_started.Contains(this);

        public event EventHandler<EventArgs> Elapsed;

        public void Start()
        {
            if (!Started) s_started.Add(this);
        }

        public void Stop() => s_started.Remove(this);

        public override void Dispose()
        {
            Stop();
            base.Dispose();
        }

        // Host hook: the host calls this when it raises idle; every started timer elapses once.
        public static void TickAll()
        {
            foreach (var timer in s_started.ToList())
            {
                if (timer.Started) timer.Elapsed?.Invoke(timer, EventArgs.Empty);
            }
        }
    }

    // One clipboard for the process, kept in memory.
    public class Clipboard
    {
        private const string TextType = "text/plain";
        private static readonly Dictionary<string, byte[]> s_data = new Dictionary<string, byte[]>();

        public string[] Types => s_data.Keys.ToArray();

        public string Text
        {
            get => s_data.TryGetValue(TextType, out var bytes) ? System.Text.Encoding.UTF8.GetString(bytes) : null;
            set => s_data[TextType] = System.Text.Encoding.UTF8.GetBytes(value ?? "");
        }

        public byte[] GetData(string type) => s_data.TryGetValue(type, out var bytes) ? bytes : null;

        public void SetData(byte[] value, string type) => s_data[type] = value;

        public void Clear() => s_data.Clear();
    }

    [Flags]
    public enum Keys
    {
        None = 0,
        Enter = 0x0D,
        Delete = 0x2E,
        Shift = 0x10000,
        Control = 0x40000,
        ModifierMask = Shift | Control
    }

    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keys keyData) { KeyData = keyData; }

        public Keys KeyData { get; }
        public Keys Key => KeyData & ~Keys.ModifierMask;
        public Keys Modifiers => KeyData & Keys.ModifierMask;
        public bool Handled { get; set; }
    }

    [Flags]
    public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButtons buttons, Keys modifiers, PointF location)
        {
            Buttons = buttons;
            Modifiers = modifiers;
            Location = location;
        }

        public MouseButtons Buttons { get; }
        public Keys Modifiers { get; }
        public PointF Location { get; }
        public bool Handled { get; set; }
    }
}
