/*
 * Writes or removes one user-text entry on an instance definition after checking the arguments.
 * Then, when a registry is given, it asks the registry to refresh that definition so its cached
 * view matches the document.
 */
using System;
using App.Resources;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Krill.Data
{
    public static class KrillDefWriter
    {
        public static void Set(InstanceDefinition def, string key, string? value, KrillDefRegistry? registry)
        {
            if (def == null) throw new ArgumentNullException(StringTable.DefParamName());
            if (string.IsNullOrEmpty(key)) throw new ArgumentException(StringTable.KeyEmptyMessage(), StringTable.KeyParamName());

            def.SetUserString(key, value);
            registry?.Refresh(def.Id);
        }

        public static void Clear(InstanceDefinition def, string key, KrillDefRegistry? registry)
        {
            if (def == null) throw new ArgumentNullException(StringTable.DefParamName());
            if (string.IsNullOrEmpty(key)) throw new ArgumentException(StringTable.KeyEmptyMessage(), StringTable.KeyParamName());

            // Passing null to SetUserString removes the key, so Set with a null value has the same
            // effect.
            def.SetUserString(key, null);
            registry?.Refresh(def.Id);
        }
    }
}
