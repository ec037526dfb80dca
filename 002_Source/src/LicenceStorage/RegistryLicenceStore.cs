using System;
using App.Resources;

namespace LicenceStorage
{
    /// <summary>
    /// Stores the licence text in the current user's registry. Outside Windows nothing is persisted.
    /// </summary>
    internal sealed class RegistryLicenceStore : Licensing.IStringChannel
    {
        private const string KeyPath = "SOFTWARE\\Obtania\\Krill";

        private const string ValueName = "LicenceStoreJson";

        public void Send(string value)
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.GetString1035());
                key?.SetValue(StringTable.GetString1036(), value, Microsoft.Win32.RegistryValueKind.String);
            }
            catch
            {
                // Registry unavailable; degrade silently so callers always get a best-effort persist.
            }
        }

        public string? Receive()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.GetString1035());
                return key?.GetValue(StringTable.GetString1036()) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
