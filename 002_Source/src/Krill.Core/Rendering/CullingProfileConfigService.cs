/*
 * Keeps one in-memory culling-profile document that mirrors a JSON file under the user's local
 * application data folder, and hot-reloads it when that file changes. On first use the file is
 * created from built-in defaults if absent, then loaded, validated and normalized; if loading
 * fails the defaults are used instead. A file watcher and a one-shot timer share the Sync lock:
 * each file event restarts the timer, and when it fires the reload runs on the UI thread and then
 * calls the registered hook. Callers read the document through the public accessors, each of which
 * initializes first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Krill.Diagnostics;
using Krill.Host;

namespace Krill.Rendering;

public static class CullingProfileConfigService
{
    /// <summary>
    /// Loaded files must carry exactly this schemaVersion; any other value fails validation rather
    /// than being migrated.
    /// </summary>
    private const int SupportedSchemaVersion = 1;
    /// <summary>
    /// Quiet period after the last file event or profile change before one reload runs.
    /// </summary>
    private const int DebounceMilliseconds = 250;
    /// <summary>
    /// Guards currentDocument, watcher, reloadDebounceTimer and initialized; file events and timer
    /// callbacks arrive on other threads.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Case-insensitive matching applies to the JSON property names of the document types, not to
    /// dictionary keys, so profile names under "profiles" must still match the enum names as the
    /// dictionary compares them.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Starts as built-in defaults so it holds a document before initialization; reloads replace
    /// the reference under Sync.
    /// </summary>
    private static CullingProfileConfigDocument currentDocument = CullingProfileConfigDocument.CreateDefault();
    private static FileSystemWatcher? watcher;
    private static Timer? reloadDebounceTimer;
    private static bool initialized;

    /// <summary>
    /// Invoked on the UI thread after each successful hot reload so the runtime can apply the new
    /// document; if it is null, only a warning is logged.
    /// </summary>
    public static Action? ConfigReloadedHook { get; set; }

    public static string ConfigDirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Krill");

    public static string ConfigFilePath => Path.Combine(
        ConfigDirectoryPath,
        "cullingpolicy.json");

    public static CullingProfileConfigDocument CurrentDocument
    {
        // Returns the shared instance itself, so changes a caller makes to it are seen by every
        // other reader.
        get
        {
            EnsureInitialized();
            lock (Sync)
            {
                return currentDocument;
            }
        }
    }

    /// <summary>
    /// Runs the setup once. Later calls return at once until Shutdown clears the flag, and the next
    /// call then reloads the file from disk.
    /// </summary>
    public static void EnsureInitialized()
    {
        lock (Sync)
        {
            if (initialized)
            {
                return;
            }

            // File IO runs while Sync is held, so concurrent first callers wait for the load to
            // finish instead of seeing a half-initialized state.
            Directory.CreateDirectory(ConfigDirectoryPath);
            EnsureConfigFileExists();

            CullingProfileConfigDocument document;
            string? errorMessage;
            if (!TryLoadDocumentFromDisk(out document, out errorMessage))
            {
                KrillLogger.Warn("[culling-config] Failed to load '" + ConfigFilePath + "'. Falling back to built-in defaults. " + errorMessage);
                document = CullingProfileConfigDocument.CreateDefault();
                // Only writes the defaults back when the file is truly absent; a present but
                // invalid file is left on disk for the user to fix.
                if (!File.Exists(ConfigFilePath))
                {
                    _ = TryPersistDocument(document, out _);
                }
            }

            currentDocument = document;
            // Created disarmed (Infinite due time); ScheduleReloadSignal arms it. It must exist
            // before the watcher starts, or early events would be dropped.
            reloadDebounceTimer = new Timer(OnDebouncedReloadTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
            try
            {
                // If the watcher cannot be created, the service still initializes with the loaded
                // document; only automatic reload is lost, while TryReloadFromDisk still works.
                watcher = CreateWatcher();
            }
            catch (Exception ex)
            {
                watcher = null;
                KrillLogger.Warn("[culling-config] File watcher initialization failed. Hot reload is disabled. " + ex.Message);
            }
            initialized = true;
        }
    }

    /// <summary>
    /// Stops the watcher and timer. currentDocument is kept, so readers still see the last document
    /// until the next EnsureInitialized reloads it.
    /// </summary>
    public static void Shutdown()
    {
        lock (Sync)
        {
            watcher?.Dispose();
            watcher = null;
            reloadDebounceTimer?.Dispose();
            reloadDebounceTimer = null;
            initialized = false;
        }
    }

    /// <summary>
    /// Stamps the enum name into ActiveProfile, validates the whole document, writes it to disk,
    /// and then schedules a reload. That reload re-reads the written file and fires
    /// ConfigReloadedHook. The write usually also raises a watcher event, which only restarts the
    /// same debounce timer.
    /// </summary>
    public static bool TrySetActiveProfile(CullingProfileKind profile, out string errorMessage)
    {
        EnsureInitialized();

        lock (Sync)
        {
            var updatedDocument = currentDocument;
            updatedDocument.ActiveProfile = profile.ToString();

            if (!ValidateDocument(updatedDocument, out errorMessage))
            {
                return false;
            }

            if (!TryPersistDocument(updatedDocument, out errorMessage))
            {
                return false;
            }

            currentDocument = updatedDocument;
        }

        ScheduleReloadSignal();
        // Reset here because the failure branches above leave whatever message the validator or
        // writer produced.
        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Parsing is case-insensitive and trims whitespace. A document that passed ValidateDocument
    /// always parses, because the active profile is checked there.
    /// </summary>
    public static bool TryGetActiveProfileKind(out CullingProfileKind profile)
    {
        EnsureInitialized();
        return TryParseProfile(CurrentDocument.ActiveProfile, out profile);
    }

    /// <summary>
    /// Looks the profile up by the enum's name. On a miss it returns a new empty entry, so the out
    /// value is never null.
    /// </summary>
    public static bool TryGetProfile(CullingProfileKind profileKind, out CullingProfileConfigEntry profile, out string errorMessage)
    {
        EnsureInitialized();

        lock (Sync)
        {
            if (currentDocument.Profiles.TryGetValue(profileKind.ToString(), out profile!) && profile != null)
            {
                errorMessage = string.Empty;
                return true;
            }
        }

        profile = new CullingProfileConfigEntry();
        errorMessage = "[culling-config] Profile '" + profileKind + "' is missing in '" + ConfigFilePath + "'.";
        return false;
    }

    /// <summary>
    /// Reads and validates outside the lock, then swaps the reference under it. On any failure the
    /// current document stays in use, so a bad edit never replaces a good config.
    /// </summary>
    public static bool TryReloadFromDisk(out string errorMessage)
    {
        EnsureInitialized();

        CullingProfileConfigDocument document;
        if (!TryLoadDocumentFromDisk(out document, out errorMessage))
        {
            return false;
        }

        lock (Sync)
        {
            currentDocument = document;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Watches only the one file name in the config directory. Renamed is included because editors
    /// that save through a temp file and rename may never raise Changed for the target.
    /// </summary>
    private static FileSystemWatcher CreateWatcher()
    {
        var fileWatcher = new FileSystemWatcher(ConfigDirectoryPath, Path.GetFileName(ConfigFilePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
            EnableRaisingEvents = true
        };
        fileWatcher.Changed += OnFileSystemEvent;
        fileWatcher.Created += OnFileSystemEvent;
        fileWatcher.Renamed += OnFileSystemEvent;
        return fileWatcher;
    }

    private static void OnFileSystemEvent(object sender, FileSystemEventArgs e)
    {
        ScheduleReloadSignal();
    }

    /// <summary>
    /// Change restarts the one-shot countdown each time. For example, events at 0 ms, 100 ms and
    /// 200 ms give a single reload at 450 ms. After Shutdown the timer is null and signals are
    /// ignored.
    /// </summary>
    private static void ScheduleReloadSignal()
    {
        lock (Sync)
        {
            if (reloadDebounceTimer == null)
            {
                return;
            }

            reloadDebounceTimer.Change(DebounceMilliseconds, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs on a timer thread, so the reload, the hook and the redraw are marshalled to the UI
    /// thread. The catch covers only a failure to dispatch.
    /// </summary>
    private static void OnDebouncedReloadTimerElapsed(object? state)
    {
        try
        {
            KrillHost.Dispatcher.InvokeOnUiThread(() =>
            {
                string? errorMessage;
                if (TryReloadFromDisk(out errorMessage))
                {
                    // Read into a local so that a concurrent reassignment cannot turn a non-null
                    // check into a null call.
                    var reloadHook = ConfigReloadedHook;
                    if (reloadHook == null)
                    {
                        KrillLogger.Warn("[culling-config] Hot reload completed, but no runtime apply hook is registered.");
                    }
                    else
                    {
                        reloadHook();
                    }

                    KrillLogger.Info("[culling-config] Hot reload applied from '" + ConfigFilePath + "'. active=" + CurrentDocument.ActiveProfile + ".");
                    KrillHost.Dispatcher.RequestRedraw();
                }
                else
                {
                    KrillLogger.Warn("[culling-config] Hot reload failed. " + errorMessage);
                }
            });
        }
        catch (Exception ex)
        {
            KrillLogger.Warn("[culling-config] Failed to dispatch hot reload to UI thread. " + ex.Message);
        }
    }

    /// <summary>
    /// Writes a default file only when none exists, forcing a positive schema version so the fresh
    /// file is not written with a zero or negative one.
    /// </summary>
    private static void EnsureConfigFileExists()
    {
        if (File.Exists(ConfigFilePath))
        {
            return;
        }

        var nextDocument = CullingProfileConfigDocument.CreateDefault();
        if (nextDocument.SchemaVersion <= 0)
        {
            nextDocument.SchemaVersion = SupportedSchemaVersion;
        }

        string? errorMessage;
        if (!TryPersistDocument(nextDocument, out errorMessage))
        {
            KrillLogger.Warn("[culling-config] Failed to persist default config '" + ConfigFilePath + "'. " + errorMessage);
        }
    }

    /// <summary>
    /// The out document is preset to defaults so it always holds a value. Read, JSON and reflection
    /// exceptions all become a false result carrying the exception message.
    /// </summary>
    private static bool TryLoadDocumentFromDisk(out CullingProfileConfigDocument document, out string errorMessage)
    {
        document = CullingProfileConfigDocument.CreateDefault();
        errorMessage = string.Empty;

        if (!File.Exists(ConfigFilePath))
        {
            errorMessage = "Config file does not exist.";
            return false;
        }

        try
        {
            var raw = File.ReadAllText(ConfigFilePath);
            var loaded = JsonSerializer.Deserialize<CullingProfileConfigDocument>(raw, SerializerOptions);
            // A JSON file holding the literal null deserializes to null, which lands here.
            if (loaded == null)
            {
                errorMessage = "Config document is empty.";
                return false;
            }

            if (!ValidateDocument(loaded, out errorMessage))
            {
                return false;
            }

            bool schemaChanged;
            document = NormalizeLoadedDocument(loaded, out schemaChanged);
            // Writes the filled-in document back so the file shows the defaults it was missing.
            // That write can raise a watcher event and another debounced reload, which then finds
            // nothing to fill and does not write again.
            if (schemaChanged)
            {
                _ = TryPersistDocument(document, out _);
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Overwrites the whole file with indented JSON, recreating the directory first in case it was
    /// removed after initialization.
    /// </summary>
    private static bool TryPersistDocument(CullingProfileConfigDocument document, out string errorMessage)
    {
        errorMessage = string.Empty;
        try
        {
            Directory.CreateDirectory(ConfigDirectoryPath);
            var json = JsonSerializer.Serialize(document, SerializerOptions);
            File.WriteAllText(ConfigFilePath, json);
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: schema version, a parseable
    /// activeProfile, a non-empty profiles map, and then every enum member present with all three
    /// policy blocks. Extra profile keys are allowed.
    /// </summary>
    private static bool ValidateDocument(CullingProfileConfigDocument document, out string errorMessage)
    {
        if (document == null)
        {
            errorMessage = "Config document is null.";
            return false;
        }

        if (document.SchemaVersion != SupportedSchemaVersion)
        {
            errorMessage = "Unsupported schemaVersion " + document.SchemaVersion + ". Expected " + SupportedSchemaVersion + ".";
            return false;
        }

        CullingProfileKind activeProfileKind;
        if (!TryParseProfile(document.ActiveProfile, out activeProfileKind))
        {
            errorMessage = "Unknown activeProfile '" + document.ActiveProfile + "'.";
            return false;
        }

        if (document.Profiles == null || document.Profiles.Count == 0)
        {
            errorMessage = "profiles object is empty.";
            return false;
        }

        var profileNames = Enum.GetValues(typeof(CullingProfileKind));
        foreach (CullingProfileKind profileName in profileNames)
        {
            CullingProfileConfigEntry? entry;
            if (!document.Profiles.TryGetValue(profileName.ToString(), out entry) || entry == null)
            {
                errorMessage = "Required profile '" + profileName + "' was not found.";
                return false;
            }

            if (entry.MacroPolicy == null || entry.MicroPolicy == null || entry.ShadingPolicy == null)
            {
                errorMessage = "Profile '" + profileName + "' is missing one or more policy blocks.";
                return false;
            }
        }

        if (!document.Profiles.ContainsKey(activeProfileKind.ToString()))
        {
            errorMessage = "activeProfile '" + document.ActiveProfile + "' does not exist in profiles.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Mutates the loaded instance in place and returns it. schemaChanged becomes true if any blank
    /// or missing value in any profile was filled from the built-in defaults.
    /// </summary>
    private static CullingProfileConfigDocument NormalizeLoadedDocument(CullingProfileConfigDocument loaded, out bool schemaChanged)
    {
        schemaChanged = false;
        var defaults = CullingProfileConfigDocument.CreateDefault();

        foreach (CullingProfileKind profileName in Enum.GetValues(typeof(CullingProfileKind)))
        {
            CullingProfileConfigEntry? loadedEntry;
            if (!loaded.Profiles.TryGetValue(profileName.ToString(), out loadedEntry) || loadedEntry == null)
            {
                continue;
            }

            var defaultEntry = defaults.Profiles[profileName.ToString()];
            schemaChanged |= FillMissingDescribedValues(loadedEntry.MacroPolicy, defaultEntry.MacroPolicy);
            schemaChanged |= FillMissingDescribedValues(loadedEntry.MicroPolicy, defaultEntry.MicroPolicy);
            schemaChanged |= FillMissingDescribedValues(loadedEntry.ShadingPolicy, defaultEntry.ShadingPolicy);
        }

        return loaded;
    }

    /// <summary>
    /// Reflects over the public instance properties of the static type T. Blank strings take the
    /// default's non-blank text. A DescribedValue&lt;&gt; that is null takes the default's
    /// instance, and one that exists is repaired field by field. Properties of other types are left
    /// unchanged.
    /// </summary>
    private static bool FillMissingDescribedValues<T>(T loaded, T defaults) where T : class
    {
        if (loaded == null || defaults == null)
        {
            return false;
        }

        bool changed = false;
        foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || !property.CanWrite)
            {
                continue;
            }

            if (property.PropertyType == typeof(string))
            {
                var loadedText = property.GetValue(loaded) as string;
                var defaultText = property.GetValue(defaults) as string;
                if (string.IsNullOrWhiteSpace(loadedText) && !string.IsNullOrWhiteSpace(defaultText))
                {
                    property.SetValue(loaded, defaultText);
                    changed = true;
                }

                continue;
            }

            if (!property.PropertyType.IsGenericType ||
                property.PropertyType.GetGenericTypeDefinition() != typeof(DescribedValue<>))
            {
                continue;
            }

            var loadedValue = property.GetValue(loaded);
            var defaultValue = property.GetValue(defaults);
            if (loadedValue == null)
            {
                if (defaultValue != null)
                {
                    property.SetValue(loaded, defaultValue);
                    changed = true;
                }

                continue;
            }

            if (defaultValue == null)
            {
                continue;
            }

            changed |= FillMissingDescribedValue(loadedValue, defaultValue);
        }

        return changed;
    }

    /// <summary>
    /// The Value and Description properties are looked up on the loaded object's runtime type and
    /// also used to read the default, which holds because both come from the same property of the
    /// same type T.
    /// </summary>
    private static bool FillMissingDescribedValue(object loadedValue, object defaultValue)
    {
        var loadedPropertyValue = loadedValue.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
        var loadedTextProperty = loadedValue.GetType().GetProperty("Description", BindingFlags.Instance | BindingFlags.Public);
        if (loadedPropertyValue == null || loadedTextProperty == null)
        {
            return false;
        }

        bool changed = false;
        var currentText = loadedTextProperty.GetValue(loadedValue) as string;
        var defaultText = loadedTextProperty.GetValue(defaultValue) as string;
        // A blank Description means the entry counts as missing. Both the description and the
        // value are replaced, so {Value: 0.5, Description: ""} becomes the default's value and
        // text even though 0.5 was given.
        if (string.IsNullOrWhiteSpace(currentText))
        {
            loadedTextProperty.SetValue(loadedValue, defaultText ?? string.Empty);
            var fallbackValue = loadedPropertyValue.GetValue(defaultValue);
            if (fallbackValue != null)
            {
                loadedPropertyValue.SetValue(loadedValue, fallbackValue);
            }

            return true;
        }

        // For float values with a description present, only NaN is replaced by the default value;
        // other numbers, infinities included, are kept.
        if (loadedPropertyValue.PropertyType == typeof(float))
        {
            var rawValue = loadedPropertyValue.GetValue(loadedValue);
            if (rawValue is float floatValue)
            {
                if (float.IsNaN(floatValue))
                {
                    loadedPropertyValue.SetValue(loadedValue, loadedPropertyValue.GetValue(defaultValue));
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Balanced is the out value whenever parsing fails. Null or whitespace input is rejected
    /// before Enum.TryParse, which ignores case after trimming.
    /// </summary>
    private static bool TryParseProfile(string? rawValue, out CullingProfileKind profile)
    {
        profile = CullingProfileKind.Balanced;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        return Enum.TryParse(rawValue.Trim(), true, out profile);
    }
}
