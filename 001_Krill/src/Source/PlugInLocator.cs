/*
 * Reports whether a companion plug-in is present and loaded, using RhinoCommon's PlugIn queries.
 * FindPlugIn first asks PlugInExists about the fixed PlugInId. Only if that id is unknown does it
 * scan GetInstalledPlugIns for a name containing a fragment and return the first match that
 * PlugInExists confirms. Any exception becomes PlugInState.Failed, and DescribeStatus turns the
 * result into a text line.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Rhino.PlugIns;

namespace App.Mathematics
{
    /// <summary>
    /// Looks up a companion plug-in, first by its id and then by known name fragments,
    /// and reports whether it is installed or loaded.
    /// </summary>
    internal static class PlugInLocator
    {
        /// <summary>Id of the companion plug-in that is looked up first.</summary>
        public static readonly Guid PlugInId = new Guid(StringTable.no());

        /// <summary>
        /// Name fragments matched against the plug-in names in
        /// Rhino's <c>GetInstalledPlugIns</c> dictionary.
        /// </summary>
        private static readonly string[] NameFragments = new[] { StringTable.GetString241(), StringTable.nP(), StringTable.np() };

        /// <summary>Simple companion plug-in presence state.</summary>
        public enum PlugInState
        {
            None = 0,
            Installed = 1,
            Loaded = 2,
            Failed = 3,
        }

        /// <summary>
        /// Finds the companion plug-in.
        /// Detection order: the known id first, then installed plug-ins whose names match a known fragment.
        /// </summary>
        public static PlugInState FindPlugIn(out Guid pluginId, out string pluginName)
        {
            // The outputs are set before any call that can throw, so None and Failed always come
            // back with an Empty id and an empty name.
            pluginId = Guid.Empty;
            pluginName = string.Empty;

            try
            {
                bool loaded;
                if (PlugIn.PlugInExists(
                        PlugInId,
                        out loaded,
                        out bool loadProtected))
                {
                    pluginId = PlugInId;
                    // A failure while reading the name is swallowed so the id-based result is
                    // still returned, with an empty name.
                    try
                    {
                        Dictionary<Guid, string> installed = PlugIn.GetInstalledPlugIns();
                        if (installed != null && installed.TryGetValue(PlugInId, out string installedName)
                            && !string.IsNullOrEmpty(installedName))
                        {
                            pluginName = installedName;
                        }
                    }
                    catch
                    {
                    }

                    // A plug-in found by id reports Installed when PlugInExists says it is not
                    // loaded.
                    return loaded ? PlugInState.Loaded : PlugInState.Installed;
                }

                Dictionary<Guid, string> installedPlugIns = PlugIn.GetInstalledPlugIns();
                if (installedPlugIns != null)
                {
                    // When several installed plug-ins match, the dictionary's enumeration order
                    // decides which one is returned.
                    foreach (KeyValuePair<Guid, string> entry in installedPlugIns)
                    {
                        string name = entry.Value;
                        if (!string.IsNullOrEmpty(name) && IsKnownPlugInName(name)
                            && PlugIn.PlugInExists(
                                entry.Key,
                                out bool entryLoaded,
                                out loadProtected))
                        {
                            pluginId = entry.Key;
                            pluginName = name;
                            return entryLoaded ? PlugInState.Loaded : PlugInState.Installed;
                        }
                    }
                }

                return PlugInState.None;
            }
            catch
            {
                return PlugInState.Failed;
            }
        }

        /// <summary>
        /// Matches when any fragment occurs anywhere in the name, ignoring case, so a fragment in
        /// the middle of a longer name still counts.
        /// </summary>
        public static bool IsKnownPlugInName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (string fragment in NameFragments)
            {
                if (name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Human-readable status line.</summary>
        public static string DescribeStatus()
        {
            // Each call repeats the whole lookup; the name appears in the line only when one was
            // found, and the id always does for Loaded and Installed.
            PlugInState state = FindPlugIn(out Guid id, out string name);
            switch (state)
            {
                case PlugInState.Loaded:
                    return string.IsNullOrEmpty(name)
                        ? StringTable.nM() + id.ToString(StringTable.GetString152()) + StringTable.GetString75()
                        : StringTable.nL() + name + StringTable.nl() + id.ToString(StringTable.GetString152()) + StringTable.GetString75();
                case PlugInState.Installed:
                    return string.IsNullOrEmpty(name)
                        ? StringTable.nN() + id.ToString(StringTable.GetString152()) + StringTable.GetString75()
                        : StringTable.nm() + name + StringTable.nl() + id.ToString(StringTable.GetString152()) + StringTable.GetString75();
                case PlugInState.Failed:
                    return StringTable.nn();
                default:
                    return StringTable.nO();
            }
        }
    }
}
