namespace Krill.Host;

/// <summary>
/// Host-bound primitive for crossing the background->UI-thread boundary.
/// Implementations deliver <paramref name="action"/> on the host's UI thread.
/// </summary>
public interface IKrillHostDispatcher
{
    /// <summary>
    /// Runs the action on the UI thread; whether the caller blocks until then is up to each
    /// implementation.
    /// </summary>
    void InvokeOnUiThread(System.Action action);

    /// <summary>Post one latched UI update for the next host-loop idle edge.</summary>
    void RunOnceWhenIdle(System.Action action);

    /// <summary>Request a primary-viewport frame.</summary>
    void RequestRedraw();
}
