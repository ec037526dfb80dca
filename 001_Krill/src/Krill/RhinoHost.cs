using System;
using Krill.Host;
using Rhino;

namespace Krill
{
    /// <summary>
    /// Rhino's side of <see cref="KrillHost"/>: the core's UI-thread calls go to RhinoApp, its log lines to the
    /// command history. Installed by KrillPlugin.OnLoad.
    /// </summary>
    internal sealed class RhinoHost : IKrillHostDispatcher, IKrillHostLog
    {
        private readonly object _idleLock = new object();
        private Action _idleAction;

        internal static void Install()
        {
            var host = new RhinoHost();
            KrillHost.Dispatcher = host;
            KrillHost.Log = host;
        }

        public void InvokeOnUiThread(Action action)
        {
            if (action != null) RhinoApp.InvokeOnUiThread(action);
        }

        public void RunOnceWhenIdle(Action action)
        {
            if (action == null) return;
            lock (_idleLock)
            {
                bool subscribe = _idleAction == null;
                _idleAction = action;
                if (!subscribe) return;
            }
            RhinoApp.Idle += OnIdle;
        }

        private void OnIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnIdle;
            Action action;
            lock (_idleLock)
            {
                action = _idleAction;
                _idleAction = null;
            }
            action?.Invoke();
        }

        public void RequestRedraw() => RhinoDoc.ActiveDoc?.Views.Redraw();

        public void WriteLine(string message) => RhinoApp.WriteLine(message);
    }
}
