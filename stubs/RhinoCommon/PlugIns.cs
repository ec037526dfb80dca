// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    // A plug-in's settings. LoadPlugIn reads them from settings.json in the plug-in's folder under the user's config
    // folder (~/.config/<plug-in>/, as Rhino keeps them per plug-in), and each change is saved there at once.
    public class PersistentSettings
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string _file;

        public string GetString(string key, string defaultValue) => key != null && _values.TryGetValue(key, out var v) ? v : defaultValue;
        public void SetString(string key, string value)
        {
            _values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
        }

        public bool GetBool(string key, bool defaultValue) => bool.TryParse(GetString(key, null), out bool v) ? v : defaultValue;
        public void SetBool(string key, bool value) => SetString(key, value.ToString());

        // Host side: the settings saved for the named plug-in (LoadPlugIn hands them to the plug-in it loads).
        public static PersistentSettings Load(string plugInName)
        {
            var settings = new PersistentSettings();
            settings._file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), plugInName, "settings.json");
            if (File.Exists(settings._file))
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settings._file)))
                    settings._values[kv.Key] = kv.Value;
            return settings;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1,
    }

    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2,
        WhenNeededIgnoreDockingBars = 6,
        WhenNeededOrOptionsDialog = 10,
        WhenNeededOrTabbedDockBar = 18,
    }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> _loaded = new List<PlugIn>();

        protected PlugIn()
        {
            var guid = GetType().GetCustomAttribute<GuidAttribute>();
            Id = guid != null && Guid.TryParse(guid.Value, out var g) ? g : Guid.Empty;
        }

        public Guid Id { get; }
        public string Name => GetType().Assembly.GetName().Name;
        public PersistentSettings Settings { get; internal set; }
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        // Installed plug-ins (id -> name): the ones this host loaded.
        public static Dictionary<Guid, string> GetInstalledPlugIns() => _loaded.ToDictionary(p => p.Id, p => p.Name);

        public static bool PlugInExists(Guid id, out bool loaded, out bool loadProtected)
        {
            loadProtected = false;
            loaded = _loaded.Any(p => p.Id == id);
            return loaded;
        }

        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = string.Empty;
            string message = string.Empty;
            var code = OnLoad(ref message);
            errorMessage = message;
            if (code == LoadReturnCode.Success) _loaded.Add(this);
            return code;
        }

        internal static void ShutdownAll()
        {
            foreach (var p in _loaded.ToList())
            {
                _loaded.Remove(p);
                p.OnShutdown();
            }
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        static readonly HashSet<Assembly> _resolverInstalled = new HashSet<Assembly>();
        static readonly string[] _standInNames = { "krill_ffi", "opengl32", "kernel32" };

        public static LoadReturnCode LoadPlugIn(string assemblyPath) => LoadPlugIn(Assembly.LoadFrom(Path.GetFullPath(assemblyPath)), out _);

        // Loads a plug-in as Rhino does: native-library resolver, the PlugIn subclass, its commands, then OnLoad.
        public static LoadReturnCode LoadPlugIn(Assembly assembly, out PlugIn plugIn)
        {
            InstallNativeResolver(assembly);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var type = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            plugIn = null;
            if (type == null)
            {
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name} plug-in: it holds no PlugIn class.");
                return LoadReturnCode.ErrorNoDialog;
            }
            plugIn = (PlugIn)Activator.CreateInstance(type, true);
            plugIn.Settings = PersistentSettings.Load(plugIn.Name);
            var commands = new List<Command>();
            foreach (var t in types)
            {
                if (!typeof(Command).IsAssignableFrom(t) || t.IsAbstract || t.ContainsGenericParameters
                    || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null)
                    continue;
                Command command;
                try { command = (Command)Activator.CreateInstance(t, true); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Unable to create command {t.FullName}: {ex.InnerException?.Message ?? ex.Message}");
                    continue;
                }
                if (Command.Find(command.EnglishName) != null)
                {
                    Console.Error.WriteLine($"Unable to create command {command.EnglishName} ({t.FullName}): a command with that name exists.");
                    continue;
                }
                command.PlugIn = plugIn;
                Command.Register(command);
                commands.Add(command);
            }
            var code = plugIn.Load(out string error);
            if (code != LoadReturnCode.Success)
            {
                foreach (var c in commands) Command.Unregister(c);
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name} plug-in: {error}");
            }
            return code;
        }

        // Calls OnShutdown of every loaded plug-in, as Rhino does when it closes.
        public static void ShutdownPlugIns() => PlugIn.ShutdownAll();

        // On Linux the native names Krill imports resolve to libkrill_ffi.so beside the plug-in assembly.
        static void InstallNativeResolver(Assembly assembly)
        {
            if (!_resolverInstalled.Add(assembly)) return;
            string dir = Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;
            NativeLibrary.SetDllImportResolver(assembly, (name, asm, searchPath) =>
            {
                string bare = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
                if (bare.StartsWith("lib")) bare = bare.Substring(3);
                if (!_standInNames.Contains(bare)) return IntPtr.Zero;
                if (OperatingSystem.IsWindows()) return IntPtr.Zero;
                string path = Path.Combine(dir, "libkrill_ffi.so");
                return File.Exists(path) && NativeLibrary.TryLoad(path, out var handle) ? handle : IntPtr.Zero;
            });
        }
    }
}
