/*
 * Keeps the experimental relight switch, loading it lazily from plugin settings on first read or
 * write. Each change is saved and then Changed is raised. Subscribers are added and removed
 * without a lock through a compare-and-swap loop on the delegate field.
 */
using System;
using System.Threading;
using App.Resources;

namespace Krill.Data
{
    public static class KrillExperimentalFeatures
    {
        private const string RelightSettingKey = "Experimental.Relight";
        private static bool _relightEnabled;
        private static bool _loaded;
        private static EventHandler? _changed;
        public static event EventHandler? Changed
        {
            add
            {
                EventHandler? initial = _changed;
                EventHandler? comparand;
                // If another thread replaced the delegate between the read and the swap,
                // CompareExchange returns that newer value and the loop retries with it, so no
                // concurrent subscription is lost.
                do
                {
                    comparand = initial;
                    var newValue = (EventHandler?)Delegate.Combine(comparand, value);
                    initial = Interlocked.CompareExchange(ref _changed, newValue, comparand);
                }
                while (!ReferenceEquals(initial, comparand));
            }
            remove
            {
                EventHandler? initial = _changed;
                EventHandler? comparand;
                do
                {
                    comparand = initial;
                    var newValue = (EventHandler?)Delegate.Remove(comparand, value);
                    initial = Interlocked.CompareExchange(ref _changed, newValue, comparand);
                }
                while (!ReferenceEquals(initial, comparand));
            }
        }
        public static bool RelightEnabled
        {
            get { EnsureLoaded(); return _relightEnabled; }
            set
            {
                EnsureLoaded();
                // Setting the current value does nothing, so nothing is saved and no event is
                // raised.
                if (_relightEnabled == value) return;
                _relightEnabled = value;
                Persist();
                try
                {
                    // Sender is null. An exception from a handler is swallowed, though handlers
                    // later in the invocation list don't run after it.
                    _changed?.Invoke(null, EventArgs.Empty);
                }
                catch { }
            }
        }
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Marked loaded before the attempt, so a missing plugin instance or a failed read
            // isn't retried and the flag stays false.
            _loaded = true;
            try
            {
                var settings = KrillPlugin.Instance?.Settings;
                if (settings != null)
                    _relightEnabled = settings.GetBool(StringTable.RelightSettingKey(), false);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine(StringTable.SettingsLoadFailedPrefix() + ex.Message);
            }
        }
        public static bool GuardRelight()
        {
            // Returns false and prints a message to the command line when relight is off.
            if (RelightEnabled) return true;
            Rhino.RhinoApp.WriteLine(StringTable.RelightDisabledMessage());
            return false;
        }
        private static void Persist()
        {
            try
            {
                var settings = KrillPlugin.Instance?.Settings;
                settings?.SetBool(StringTable.RelightSettingKey(), _relightEnabled);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine(StringTable.SettingsSaveFailedPrefix() + ex.Message);
            }
        }
    }
}
