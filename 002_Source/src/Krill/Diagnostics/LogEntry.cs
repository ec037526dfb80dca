/*
 * Immutable record of one logged line; KrillLogger enqueues these into its ring buffer, except
 * lines written through DebugProbe.
 */
using System;

namespace Krill.Diagnostics;

public sealed class LogEntry
{
    public LogEntry(DateTime timestamp, LogLevel level, string message)
    {
        Timestamp = timestamp;
        Level = level;
        Message = message;
    }

    public DateTime Timestamp { get; }

    public LogLevel Level { get; }

    public string Message { get; }
}
