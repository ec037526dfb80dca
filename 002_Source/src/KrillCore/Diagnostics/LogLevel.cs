namespace Krill.Diagnostics;

/// <summary>
/// Severity ladder for diagnostics log lines.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Lower values are more severe: Error is 0 and Trace is 4.
    /// </summary>
    Error = 0,
    Warn = 1,
    Info = 2,
    Debug = 3,
    Trace = 4,
}
