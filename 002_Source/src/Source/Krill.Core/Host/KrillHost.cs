namespace Krill.Host;

/// <summary>
/// The host services the core calls: the UI-thread dispatcher and the host's log. The plug-in installs its
/// implementations when it loads (see Krill.RhinoHost); until then, actions run inline and lines go to the console.
/// </summary>
public static class KrillHost
{
    private static IKrillHostDispatcher _dispatcher = new InlineDispatcher();
    private static IKrillHostLog _log = new ConsoleLog();

    public static IKrillHostDispatcher Dispatcher
    {
        get => _dispatcher;
        set => _dispatcher = value ?? new InlineDispatcher();
    }

    public static IKrillHostLog Log
    {
        get => _log;
        set => _log = value ?? new ConsoleLog();
    }

    private sealed class InlineDispatcher : IKrillHostDispatcher
    {
        public void InvokeOnUiThread(System.Action action) => action?.Invoke();
        public void RunOnceWhenIdle(System.Action action) => action?.Invoke();
        public void RequestRedraw() { }
    }

    private sealed class ConsoleLog : IKrillHostLog
    {
        public void WriteLine(string message) => System.Console.WriteLine(message);
    }
}
