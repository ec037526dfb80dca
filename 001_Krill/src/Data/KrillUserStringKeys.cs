using System;
using System.Globalization;
using Rhino.DocObjects;

namespace Krill.Data
{
    /// <summary>
    /// User-string keys Krill stores on Rhino objects and block definitions, and their readers.
    /// Each key is the one spelling its writers use (ImportPlyCommand, KrillPanel, KrillInspectorPanel).
    /// </summary>
    public static class KrillUserStringKeys
    {
        private const string BlockTypeKey = "Krill_BlockType";
        private const string ParentIdKey = "Krill_ParentId";
        private const string ProxyVisibleKey = "Krill_ProxyVisible";
        private const string SortOrderKey = "Krill_SortOrder";
        private const string ViewportMaskKey = "Krill_ViewportMask";
        private const string VolumeNameKey = "Krill_VolumeName";
        private const string VolumeScopeKindKey = "Krill_VolumeScopeKind";
        private const string VolumeScopeOwnerIdKey = "Krill_VolumeScopeOwnerId";
        private const string IRefVisibleKey = "Krill_IRefVisible";

        public const string Proxy = "Krill_Proxy";
        public const string SplatId = "Krill_SplatId";
        public const string Role = "Krill_Role";
        public const string KRILL_ORIGIN_PATH_KEY = "Krill_FilePath";
        public const string CutterInstanceId = "Krill_CutterInstanceId";

        /// <summary>Objects inside a block definition that carry this key belong to that definition's
        /// volume set: it is the owner id a block-local volume is stamped with.</summary>
        public const string MemberOf = VolumeScopeOwnerIdKey;

        /// <summary>Scope kind of a volume owned by a block definition.</summary>
        public const string VolumeScopeDef = "BlockLocal";

        public const string ValueSet = "1";

        public const string AppearanceKeyPrefix = "Krill_Appearance_";
        public const string AppearanceWbTemp = AppearanceKeyPrefix + "WbTemp";
        public const string AppearanceWbTint = AppearanceKeyPrefix + "WbTint";
        public const string AppearanceExposureEv = AppearanceKeyPrefix + "ExposureEv";
        public const string AppearanceContrast = AppearanceKeyPrefix + "Contrast";
        public const string AppearanceGamma = AppearanceKeyPrefix + "Gamma";
        public const string AppearanceSaturation = AppearanceKeyPrefix + "Saturation";
        public const string AppearanceVibrance = AppearanceKeyPrefix + "Vibrance";
        public const string AppearanceColorizeHex = AppearanceKeyPrefix + "ColorizeHex";
        public const string AppearanceColorizeAmount = AppearanceKeyPrefix + "ColorizeAmount";
        public const string AppearanceMonochrome = AppearanceKeyPrefix + "Monochrome";
        public const string AppearanceOpacityMultiplier = AppearanceKeyPrefix + "OpacityMultiplier";
        public const string AppearanceShOff = AppearanceKeyPrefix + "ShOff";
        public const string AppearancePresetLabel = AppearanceKeyPrefix + "PresetLabel";

        /// <summary>The Krill block type of a definition ("splat"), or null for a non-Krill block.</summary>
        public static string ReadKrillBlockType(InstanceDefinition def)
        {
            var value = def?.GetUserString(BlockTypeKey);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static Guid? ReadParentId(RhinoObject obj) => ReadGuid(obj, ParentIdKey);

        public static Guid? ReadVolumeScopeOwnerId(RhinoObject obj) => ReadGuid(obj, VolumeScopeOwnerIdKey);

        public static string ReadVolumeScopeKind(RhinoObject obj) => Read(obj, VolumeScopeKindKey);

        /// <summary>True unless the proxy-visible flag is explicitly "false" (a proxy is imported visible).</summary>
        public static bool ReadProxyVisible(RhinoObject obj)
        {
            return !string.Equals(Read(obj, ProxyVisibleKey), "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Per-viewport visibility bits; every viewport when the key is absent or unreadable.</summary>
        public static ulong ReadViewportMask(RhinoObject obj)
        {
            return ulong.TryParse(Read(obj, ViewportMaskKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong mask)
                ? mask
                : ulong.MaxValue;
        }

        public static int ReadSortOrder(RhinoObject obj)
        {
            return int.TryParse(Read(obj, SortOrderKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out int order) ? order : 0;
        }

        public static string ReadVolumeName(RhinoObject obj)
        {
            var name = Read(obj, VolumeNameKey);
            if (string.IsNullOrEmpty(name)) name = obj?.Attributes?.Name;
            return string.IsNullOrEmpty(name) ? "(unnamed volume)" : name;
        }

        /// <summary>The explicit show/hide override of an instance, or null when it inherits the proxy visibility.</summary>
        public static bool? ReadIRefVisibleExplicit(InstanceObject iref)
        {
            return bool.TryParse(Read(iref, IRefVisibleKey), out bool visible) ? visible : null;
        }

        private static string Read(RhinoObject obj, string key)
        {
            var value = obj?.Attributes?.GetUserString(key);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static Guid? ReadGuid(RhinoObject obj, string key)
        {
            return Guid.TryParse(Read(obj, key), out Guid id) && id != Guid.Empty ? id : null;
        }
    }

    public static class KrillUserStringValues
    {
        public const string True = "true";
    }

    public static class KrillBlockTypes
    {
        /// <summary>The block type ImportPlyCommand stamps on the definition holding a splat proxy.</summary>
        public const string LeafIRef = "splat";
    }

    /// <summary>Keys that identify a splat proxy point cloud, as ImportPlyCommand writes them.</summary>
    public static class KrillInternalKeys
    {
        public const string KrillKindKey = KrillUserStringKeys.Proxy;
        public const string KrillKindSplat = KrillUserStringValues.True;
        public const string FilePathKey = KrillUserStringKeys.KRILL_ORIGIN_PATH_KEY;
    }
}
