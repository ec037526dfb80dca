namespace Krill.Host;

/// <summary>
/// Host-bound diagnostic sink. Implementations route to whatever log the
/// host already maintains.
/// </summary>
public interface IKrillHostLog
{
    /// <summary>
    /// One preformatted message per call; no level or category travels with it.
    /// </summary>
    void WriteLine(string message);
}
