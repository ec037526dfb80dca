using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using IoFile = System.IO.File;
using System.IO;
using System.Text;
using System.Threading;

using Krill.Host;

namespace Krill.Diagnostics;

/// <summary>
/// Three sinks, independently throttled:
///   1. An in-memory ring buffer — always on; UI panels render from it. Diagnostic probes stay out of
///      the buffer, so a noisy render loop cannot evict high-signal Warning/Error rows.
///   2. Rhino's RhinoApp.WriteLine — level ≤ rhinoSinkLevel (default Warn). Warnings and errors stay
///      visible in the command history where the user expects them; trace chatter does not.
///   3. A rotating log file — level ≤ fileSinkLevel (default Debug).
///
/// The rotating file is backed by a dedicated writer thread so runtime diagnostics never perform file
/// I/O on Rhino's UI thread, and log-file failures can never affect the host.
/// </summary>
public static class KrillLogger
{
    /// <summary>
    /// The cap is approximate: the counter and the queue update separately, so concurrent writers
    /// can briefly exceed it.
    /// </summary>
    private const int RingCapacity = 800;

    /// <summary>
    /// A lower enum value is more severe. Write drops any level numerically above _level, for every
    /// sink.
    /// </summary>
    private static volatile LogLevel _level = LogLevel.Info;
    private static volatile LogLevel _rhinoSinkLevel = LogLevel.Warn;
    private static volatile LogLevel _fileSinkLevel = LogLevel.Debug;

    private static readonly ConcurrentQueue<LogEntry> _entries = new();
    private static int _entryCount;

    // File sink: rotating, bounded, async.
    private const long MaxFileBytes = 5L * 1024 * 1024;
    private const int MaxFiles = 3;
    /// <summary>
    /// Bounded at 4096. When it is full, Write drops the line rather than block the caller.
    /// </summary>
    private static BlockingCollection<string> _fileQueue = new(boundedCapacity: 4096);
    private static string _fileBaseName = Constants.LogFilePrefix;
    private static Thread? _fileThread;
    private static volatile bool _fileSinkInitialized;
    private static string? _logDir;
    private static string? _logPath;

    /// <summary>Current active level (cached on each call for zero-allocation gates).</summary>
    public static bool IsTraceEnabled => _level <= LogLevel.Trace;
    public static bool IsDebugEnabled => _level <= LogLevel.Debug;
    public static bool IsInfoEnabled  => _level <= LogLevel.Info;
    public static bool IsWarnEnabled  => _level <= LogLevel.Warn;

    /// <summary>The on-disk log file currently in use.</summary>
    public static string? LogFilePath => _logPath;

    /// <summary>Initializes the logger; calls after the first are ignored until <see cref="Shutdown"/>.</summary>
    /// <param name="rhinoSinkLevel">Minimum level forwarded to Rhino's command history. Defaults to Warn so trace chatter stays out of the user's console.</param>
    /// <param name="fileSinkLevel">Minimum level written to the log file. Defaults to Debug.</param>
    /// <param name="hostTag">Per-Rhino-process tag so multiple Rhino instances do not trample each other's log file when they share a profile (e.g. NAS-shared AppData).</param>
    public static void Initialize(LogLevel rhinoSinkLevel = LogLevel.Warn,
                                  LogLevel fileSinkLevel = LogLevel.Debug,
                                  string? hostTag = null)
    {
        // Repeat calls return here without applying their level arguments.
        if (_fileSinkInitialized) return;

        _rhinoSinkLevel = rhinoSinkLevel;
        _fileSinkLevel  = fileSinkLevel;
        // The gate never sits below Debug. With fileSinkLevel Warn, _level becomes Debug, so Debug
        // lines still reach the ring buffer.
        _level = (LogLevel)Math.Max((int)fileSinkLevel, (int)LogLevel.Debug);

        _logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Constants.StorageFolderName,
            Constants.LogFolderName);

        AcquireAvailableLogFile(hostTag);

        // After Shutdown the old queue has completed adding and cannot take lines, so a fresh one
        // is needed.
        if (_fileQueue.IsAddingCompleted) _fileQueue = new BlockingCollection<string>(boundedCapacity: 4096);

        // Background, so the writer never keeps the process alive on exit.
        _fileThread = new Thread(FileWriterLoop)
        {
            Name = Constants.LogWriterThreadName,
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
        };
        _fileThread.Start();

        // Set last, so Write queues nothing before the path and the writer thread exist.
        _fileSinkInitialized = true;
    }

    /// <summary>Flushes and shuts down the file writer. Safe to call on unload.</summary>
    public static void Shutdown()
    {
        if (!_fileSinkInitialized) return;
        // Cleared before CompleteAdding so new Write calls stop queueing. A racing TryAdd that
        // throws is caught in Write.
        _fileSinkInitialized = false;
        _fileQueue.CompleteAdding();
        if (_fileThread is not null && _fileThread.IsAlive)
        {
            // Waits at most 2 s. Lines still queued after that may never reach disk, since the
            // thread is background.
            _fileThread.Join(TimeSpan.FromSeconds(2));
        }
        _fileThread = null;
    }

    public static void SetLevel(LogLevel level)              => _level = level;
    public static void SetRhinoSinkLevel(LogLevel level)     => _rhinoSinkLevel = level;
    public static void SetFileSinkLevel(LogLevel level)      => _fileSinkLevel = level;

    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Warn(string message)  => Write(LogLevel.Warn,  message);
    public static void Info(string message)  => Write(LogLevel.Info,  message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Trace(string message) => Write(LogLevel.Trace, message);

    /// <summary>A Debug line that skips the in-memory ring buffer.</summary>
    public static void DebugProbe(string message) => Write(LogLevel.Debug, message, keepInRing: false);

    /// <summary>
    /// Returns the newest count entries in oldest-first order. A negative count throws from the
    /// array allocation.
    /// </summary>
    public static IReadOnlyList<LogEntry> GetRecentEntries(int count = RingCapacity)
    {
        var snapshot = _entries.ToArray();
        if (count >= snapshot.Length) return snapshot;
        var tail = new LogEntry[count];
        Array.Copy(snapshot, snapshot.Length - count, tail, 0, count);
        return tail;
    }

    private static void Write(LogLevel level, string message, bool keepInRing = true)
    {
        if (level > _level) return;

        // One local timestamp is shared by the ring entry and the file line.
        DateTime now = DateTime.Now;
        if (keepInRing)
        {
            var entry = new LogEntry(now, level, message);
            _entries.Enqueue(entry);
            // Enqueue first, then trim the oldest. The counter drops only when a dequeue actually
            // succeeded.
            if (Interlocked.Increment(ref _entryCount) > RingCapacity)
            {
                if (_entries.TryDequeue(out _)) Interlocked.Decrement(ref _entryCount);
            }
        }

        if (level <= _rhinoSinkLevel)
        {
            // This write runs synchronously on the caller's thread.
            try { KrillHost.Log.WriteLine(Constants.LogRhinoPrefix + LevelTag(level) + Constants.LogSeparator + message); }
            catch { /* logging must never throw */ }
        }

        if (_fileSinkInitialized && level <= _fileSinkLevel)
        {
            // Invariant culture keeps file lines formatted identically under any user locale.
            string line = string.Format(CultureInfo.InvariantCulture,
                Constants.LogFileLineFormat,
                now, LevelTag(level), message);
            // Non-blocking; drop if the queue is full (writer is bursty, UI must never stall).
            try { _fileQueue.TryAdd(line); }
            catch (InvalidOperationException) { /* sink shut down concurrently; logging must never throw */ }
        }
    }

    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Error => Constants.LogLevelErrorTag,
        LogLevel.Warn  => Constants.LogLevelWarnTag,
        LogLevel.Info  => Constants.LogLevelInfoTag,
        LogLevel.Debug => Constants.LogLevelDebugTag,
        LogLevel.Trace => Constants.LogLevelTraceTag,
        _              => Constants.LogLevelOtherTag,
    };

    private static void FileWriterLoop()
    {
        StreamWriter? writer = null;
        try
        {
            // Blocks until a line arrives or CompleteAdding. It drains the remaining lines before
            // the loop ends.
            foreach (string line in _fileQueue.GetConsumingEnumerable())
            {
                try
                {
                    writer = EnsureWriterOpen(writer);
                    if (writer is null) continue; // directory creation or open failed; drop the line silently
                    writer.WriteLine(line);
                    // Flushed per line so BaseStream.Length is current. The file can still pass 5
                    // MiB by one line before rolling.
                    writer.Flush();
                    if (writer.BaseStream.Length >= MaxFileBytes)
                    {
                        // Closed before RollFiles because the current file gets moved. The next
                        // line reopens _logPath as a new file.
                        writer.Dispose();
                        writer = null;
                        RollFiles();
                    }
                }
                catch
                {
                    // Per-line failure — drop and continue. Don't let one bad write kill the sink.
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            try { writer?.Dispose(); } catch { }
        }
    }

    private static StreamWriter? EnsureWriterOpen(StreamWriter? writer)
    {
        if (writer is not null) return writer;
        try
        {
            if (_logDir is not null) Directory.CreateDirectory(_logDir);
            if (_logPath is null) return null;
            // FileShare.Read lets viewers read the file but refuses a second writer, which is the
            // probe IsLogFileInUse relies on.
            return new StreamWriter(new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8)
            {
                AutoFlush = false,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Acquires Krill's single-file session-owned log reservation. Rhino snapshot isolation uses a physically separate
    /// base name so a launch-time roll cannot disturb the original session's continuously held file.
    /// </summary>
    private static void AcquireAvailableLogFile(string? hostTag)
    {
        try
        {
            if (_logDir is not null) Directory.CreateDirectory(_logDir);
        }
        catch
        {
        }

        // An empty or whitespace tag falls back to the process id.
        string safeTag = string.IsNullOrWhiteSpace(hostTag) ? Environment.ProcessId.ToString() : hostTag!;
        // Tried in order: the shared base name first, then tagged, then tagged plus process id.
        var candidates = new[]
        {
            Constants.LogFilePrefix,
            $"{Constants.LogFilePrefix}{Constants.LogSessionSeparator}{safeTag}",
            $"{Constants.LogFilePrefix}{Constants.LogSessionSeparator}{safeTag}{Constants.LogHostSeparator}{Environment.ProcessId}",
        };

        foreach (string candidate in candidates)
        {
            string path = Path.Combine(_logDir ?? string.Empty, candidate + Constants.LogFileExtension);
            if (!IsLogFileInUse(path))
            {
                _fileBaseName = candidate;
                _logPath = path;
                return;
            }
        }

        // Every candidate was held, so the path is set to the disabled-marker name under the log
        // directory.
        _fileBaseName = Constants.LogFilePrefix;
        _logPath = Path.Combine(_logDir ?? string.Empty, Constants.LogFileSinkDisabledMarker);
    }

    private static bool IsLogFileInUse(string path)
    {
        try
        {
            // Share.Read cannot block our logger, but deliberately refuses another KRILL session's write-mode open.
            using var reservation = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            return false;
        }
        catch (IOException)
        {
            // A sharing violation surfaces as IOException and means another writer holds the file.
            return true;
        }
        catch
        {
            // Other failures count as free. If the later open then fails, lines are dropped
            // silently.
            return false;
        }
    }

    private static void RollFiles()
    {
        if (_logDir is null || _logPath is null) return;
        try
        {
            // Delete oldest, shift N-1 → N, ..., shift 1 → 2, move current → 1.
            string oldest = Path.Combine(_logDir, _fileBaseName + Constants.LogRotationSeparator + (MaxFiles - 1) + Constants.LogFileExtension);
            // Deleted first so the shifts below never move onto an existing file.
            if (IoFile.Exists(oldest)) IoFile.Delete(oldest);
            // Descending, so each move targets a slot already emptied. With MaxFiles 3 this is
            // just 1 → 2.
            for (int i = MaxFiles - 2; i >= 1; i--)
            {
                string from = Path.Combine(_logDir, _fileBaseName + Constants.LogRotationSeparator + i         + Constants.LogFileExtension);
                string to   = Path.Combine(_logDir, _fileBaseName + Constants.LogRotationSeparator + (i + 1) + Constants.LogFileExtension);
                if (IoFile.Exists(from)) IoFile.Move(from, to);
            }
            if (IoFile.Exists(_logPath))
            {
                string archived = Path.Combine(_logDir, _fileBaseName + Constants.LogRotationArchiveSuffix);
                IoFile.Move(_logPath, archived);
            }
        }
        catch
        {
            // Rolling failed — keep writing to the existing file. Better degraded than silent.
        }
    }
}
