namespace Krill;

/// <summary>
/// Names shared across Krill: the log files written by <see cref="Krill.Diagnostics.KrillLogger"/> and the user-string
/// keys and tags that mark an object as a crop or cut volume.
/// </summary>
public static class Constants
{
    // %APPDATA%\Krill\Logs\krill.log, rolled to krill.1.log, krill.2.log.
    public const string StorageFolderName = "Krill";
    public const string LogFolderName = "Logs";
    public const string LogFilePrefix = "krill";
    public const string LogFileExtension = ".log";
    public const string LogSessionSeparator = "-";
    public const string LogHostSeparator = "-pid";
    public const string LogRotationSeparator = ".";
    public const string LogRotationArchiveSuffix = LogRotationSeparator + "1" + LogFileExtension;
    public const string LogFileSinkDisabledMarker = LogFilePrefix + ".disabled" + LogFileExtension;
    public const string LogWriterThreadName = "Krill log writer";
    public const string LogFileLineFormat = "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}";
    public const string LogRhinoPrefix = "Krill ";
    public const string LogSeparator = ": ";
    public const string LogLevelErrorTag = "ERROR";
    public const string LogLevelWarnTag = "WARN";
    public const string LogLevelInfoTag = "INFO";
    public const string LogLevelDebugTag = "DEBUG";
    public const string LogLevelTraceTag = "TRACE";
    public const string LogLevelOtherTag = "LOG";

    // Volume markers: the kind of a Krill volume and the proxy a crop/cut volume is bound to.
    public const string KeyKrillType = "Krill_Type";
    public const string TagCrop = "Crop";
    public const string TagCutter = "Cutter";
    public const string KeyKrillCropTarget = "Krill_CropTarget";
    public const string KeyKrillCutTarget = "Krill_CutTarget";
}
