/*
 * Per-object relight overrides: five nullable values, where null means use the global
 * KrillRelightState value at the moment an Effective property is read. They are stored on the
 * proxy object as one user string of key=value; pairs, written with invariant culture and read
 * back tolerantly. Write replaces or deletes that string inside an undo record.
 * ResolveSingleObject finds the overrides of the document's sole live splat.
 */
using System;
using System.Globalization;
using System.Text;
using App.Resources;
using Krill.Diagnostics;
using Rhino;
using Rhino.DocObjects;

namespace Krill.Data
{
    /// <summary>
    /// Per-object relight settings stored as a user string on the proxy object.
    /// Unset values fall back to the global <see cref="KrillRelightState"/> settings.
    /// </summary>
    public sealed class KrillRelightObjectOverrides
    {
        public float? BlendFactor;
        public float? SealFillStrength;
        public float? AoStrengthScale;
        public float? ShadowMaxDrop;
        public float? ProxySelfShadowBias;

        /// <summary>
        /// False means Serialize returns an empty string, which Write turns into deleting the user
        /// string.
        /// </summary>
        public bool HasAnyOverride =>
            BlendFactor.HasValue || SealFillStrength.HasValue || AoStrengthScale.HasValue
            || ShadowMaxDrop.HasValue || ProxySelfShadowBias.HasValue;

        public float EffectiveBlendFactor => BlendFactor ?? KrillRelightState.BlendFactor;
        public float EffectiveSealFillStrength => SealFillStrength ?? KrillRelightState.SealFillStrength;
        public float EffectiveAoStrengthScale => AoStrengthScale ?? KrillRelightState.AoStrengthScale;
        public float EffectiveShadowMaxDrop => ShadowMaxDrop ?? KrillRelightState.ShadowMaxDrop;
        public float EffectiveProxySelfShadowBias => ProxySelfShadowBias ?? KrillRelightState.ProxySelfShadowBias;

        /// <summary>
        /// Only set values are written, in a fixed order. With just BlendFactor set the result is
        /// one key=value; pair; with none set it is empty.
        /// </summary>
        public string Serialize()
        {
            OverrideBuffer buffer;
            buffer.Builder = new StringBuilder();
            AppendValue(StringTable.BlendFactorKey(), BlendFactor, ref buffer);
            AppendValue(StringTable.SealFillStrengthKey(), SealFillStrength, ref buffer);
            AppendValue(StringTable.AoStrengthScaleKey(), AoStrengthScale, ref buffer);
            AppendValue(StringTable.ShadowMaxDropKey(), ShadowMaxDrop, ref buffer);
            AppendValue(StringTable.ProxySelfShadowBiasKey(), ProxySelfShadowBias, ref buffer);
            return buffer.Builder.ToString();
        }

        public static KrillRelightObjectOverrides Deserialize(string raw)
        {
            var result = new KrillRelightObjectOverrides();
            if (string.IsNullOrEmpty(raw)) return result;
            // Empty pieces from doubled or trailing semicolons are skipped, and a piece with no
            // '=' or with '=' first is ignored. Unknown keys fall through every test. Later
            // duplicates overwrite earlier ones, so 'K=0.25;K=x' for a known key K ends as null
            // because x fails to parse.
            foreach (string pair in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                if (separator <= 0) continue;
                string key = pair.Substring(0, separator);
                string value = pair.Substring(separator + 1);
                if (key == StringTable.BlendFactorKey())
                    result.BlendFactor = ParseFloat(value);
                else if (key == StringTable.SealFillStrengthKey())
                    result.SealFillStrength = ParseFloat(value);
                else if (key == StringTable.AoStrengthScaleKey())
                    result.AoStrengthScale = ParseFloat(value);
                else if (key == StringTable.ShadowMaxDropKey())
                    result.ShadowMaxDrop = ParseFloat(value);
                else if (key == StringTable.ProxySelfShadowBiasKey())
                    result.ProxySelfShadowBias = ParseFloat(value);
            }
            return result;
        }

        private static float? ParseFloat(string text)
        {
            // Invariant culture matches Serialize, so a value written as 0.5 reads back the same
            // under any user locale.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return null;
            return value;
        }

        public static KrillRelightObjectOverrides Read(RhinoObject proxy)
        {
            // A missing proxy or missing attributes yields empty overrides, never null, so callers
            // fall back to the globals.
            if (proxy?.Attributes == null) return new KrillRelightObjectOverrides();
            return Deserialize(proxy.Attributes.GetUserString(StringTable.OverridesUserStringKey()));
        }

        public static KrillRelightObjectOverrides Read(RhinoDoc doc, Guid proxyObjectId)
        {
            if (doc == null || proxyObjectId == Guid.Empty) return new KrillRelightObjectOverrides();
            return Read(doc.Objects.FindId(proxyObjectId));
        }

        public bool Write(RhinoDoc doc, Guid proxyObjectId)
        {
            if (doc == null || proxyObjectId == Guid.Empty) return false;
            RhinoObject proxy = doc.Objects.FindId(proxyObjectId);
            if (proxy == null) return false;

            string serialized = Serialize();
            // The undo record is opened only after the proxy is found. It is closed in finally, so
            // it ends even when the modification throws.
            uint undoRecord = doc.BeginUndoRecord(StringTable.OverridesUndoLabel());
            try
            {
                // Changes are made on a copy of the attributes, and ModifyAttributes with quiet
                // set to true applies them. Its return value becomes the result.
                ObjectAttributes attributes = proxy.Attributes.Duplicate();
                if (string.IsNullOrEmpty(serialized))
                    attributes.DeleteUserString(StringTable.OverridesUserStringKey());
                else
                    attributes.SetUserString(StringTable.OverridesUserStringKey(), serialized);
                return doc.Objects.ModifyAttributes(proxy, attributes, true);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn(StringTable.OverridesWriteFailedPrefix() + ex.Message);
                return false;
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }
        }

        public static bool Clear(RhinoDoc doc, Guid proxyObjectId)
        {
            // A fresh instance serializes to an empty string, so this deletes the stored
            // overrides.
            return new KrillRelightObjectOverrides().Write(doc, proxyObjectId);
        }

        /// <summary>
        /// Returns the overrides of the only live splat object in the document,
        /// or null when there is none or more than one.
        /// </summary>
        public static KrillRelightObjectOverrides ResolveSingleObject(RhinoDoc doc)
        {
            if (doc == null) return null;
            SplatObjectManager manager = SplatObjectManager.ForDoc(doc);
            SplatObject single = null;
            foreach (SplatObject splat in manager.GetAllObjects())
            {
                if (splat == null || splat.IsDeleted || splat.SplatData == null || splat.SplatData.Length == 0)
                    continue;
                // Returns null as soon as a second live splat is found; splats that are null,
                // deleted or without data don't count. Example: one deleted and one live splat
                // resolve to the live one's overrides.
                if (single != null) return null;
                single = splat;
            }
            if (single == null) return null;
            // Read returns empty overrides rather than null when the proxy can't be found.
            return Read(doc, single.ProxyObjectId);
        }

        private static void AppendValue(string key, float? value, ref OverrideBuffer buffer)
        {
            if (!value.HasValue) return;
            buffer.Builder.Append(key).Append('=')
                .Append(value.Value.ToString(StringTable.GetText413(), CultureInfo.InvariantCulture))
                .Append(';');
        }

        private struct OverrideBuffer
        {
            public StringBuilder Builder;
        }
    }
}
