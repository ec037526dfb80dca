/*
 * Reads, writes and packs the appearance and colour-grading values that Krill keeps as UserStrings
 * on a Rhino object. Read parses each key into a nullable field, clamping numbers to a fixed range
 * and normalizing the colorize hex, so a missing or bad value becomes null. Write sets the values
 * that are present and deletes the absent ones inside one undo record. MergeEffective layers
 * instance values over block-definition values, and WriteGradeRecord then flattens the result into
 * a float table, filling neutral defaults for anything still null. ReadRawSignature joins the raw,
 * unparsed strings instead.
 */
using System;
using System.Globalization;
using System.Text;
using Krill.Diagnostics;
using Rhino;
using Rhino.DocObjects;

namespace Krill.Data
{
    // Per-instance + per-block-definition appearance / colour-grading settings,
    // stored as object UserStrings.
    public sealed class KrillAppearanceSettings
    {
        /// <summary>
        /// Stride of one grade record; WriteGradeRecord fills offsets 0 to 13 and leaves the rest
        /// of the block as it finds it.
        /// </summary>
        public const int GradeRecordFloats = 32;
        /// <summary>
        /// Within this class it only sets the initial StringBuilder capacity in ReadRawSignature;
        /// it does not limit how many keys are appended.
        /// </summary>
        public const int MaxSlots = 96;

        /// <summary>
        /// Bit flags packed into float slot 13 of a grade record; with both set the value is 3.
        /// </summary>
        public const uint FlagHasColourGrade = 1u << 0;
        public const uint FlagShOff          = 1u << 1;

        /// <summary>
        /// A nullable field is null when its UserString is absent or unparseable, which
        /// MergeEffective treats as inherit and WriteGradeRecord as neutral. Ranges after Read are
        /// WbTemp, WbTint, Contrast and Vibrance -1..1, ExposureEv -3..3, Gamma 0.2..5, Saturation
        /// 0..2, and the rest 0..1; values assigned to the fields directly are not clamped.
        /// </summary>
        public float? WbTemp;
        public float? WbTint;
        public float? ExposureEv;
        public float? Contrast;
        public float? Gamma;
        public float? Saturation;
        public float? Vibrance;
        /// <summary>
        /// When it comes from Read, this is six upper-case hex digits without '#', or null.
        /// </summary>
        public string ColorizeHex;
        public float? ColorizeAmount;
        public float? Monochrome;
        public float? OpacityMultiplier;
        /// <summary>
        /// Stored as the ValueSet marker string when true and as an absent key when false.
        /// </summary>
        public bool ShOff;
        /// <summary>
        /// Carried through Read, Write and MergeEffective, but not counted by HasAnyValue,
        /// HasColourGrade, CountSetValues or the raw signature.
        /// </summary>
        public string PresetLabel;

        /// <summary>
        /// Unlike HasColourGrade, this is also true for ShOff alone or for a colorize hex with no
        /// amount.
        /// </summary>
        public bool HasAnyValue =>
            WbTemp.HasValue
            || WbTint.HasValue
            || ExposureEv.HasValue
            || Contrast.HasValue
            || Gamma.HasValue
            || Saturation.HasValue
            || Vibrance.HasValue
            || ColorizeAmount.HasValue
            || Monochrome.HasValue
            || OpacityMultiplier.HasValue
            || ShOff
            || !string.IsNullOrEmpty(ColorizeHex);

        /// <summary>
        /// Drives FlagHasColourGrade; ColorizeHex alone does not count here.
        /// </summary>
        public bool HasColourGrade =>
            WbTemp.HasValue
            || WbTint.HasValue
            || ExposureEv.HasValue
            || Contrast.HasValue
            || Gamma.HasValue
            || Saturation.HasValue
            || Vibrance.HasValue
            || ColorizeAmount.HasValue
            || Monochrome.HasValue
            || OpacityMultiplier.HasValue;

        /// <summary>
        /// A null object or null attributes gives an all-unset instance rather than null, so
        /// callers can always read its fields. For example, a stored gamma of "0" reads back as
        /// 0.2, and "abc" reads back as null.
        /// </summary>
        public static KrillAppearanceSettings Read(RhinoObject proxy)
        {
            var s = new KrillAppearanceSettings();
            var attrs = proxy?.Attributes;
            if (attrs == null) return s;

            s.WbTemp          = ReadFloat(attrs, KrillUserStringKeys.AppearanceWbTemp, -1f, 1f);
            s.WbTint          = ReadFloat(attrs, KrillUserStringKeys.AppearanceWbTint, -1f, 1f);
            s.ExposureEv      = ReadFloat(attrs, KrillUserStringKeys.AppearanceExposureEv, -3f, 3f);
            s.Contrast        = ReadFloat(attrs, KrillUserStringKeys.AppearanceContrast, -1f, 1f);
            s.Gamma           = ReadFloat(attrs, KrillUserStringKeys.AppearanceGamma, 0.2f, 5f);
            s.Saturation      = ReadFloat(attrs, KrillUserStringKeys.AppearanceSaturation, 0f, 2f);
            s.Vibrance        = ReadFloat(attrs, KrillUserStringKeys.AppearanceVibrance, -1f, 1f);
            s.ColorizeHex     = NormalizeHex(attrs.GetUserString(KrillUserStringKeys.AppearanceColorizeHex));
            s.ColorizeAmount  = ReadFloat(attrs, KrillUserStringKeys.AppearanceColorizeAmount, 0f, 1f);
            s.Monochrome      = ReadFloat(attrs, KrillUserStringKeys.AppearanceMonochrome, 0f, 1f);
            s.OpacityMultiplier = ReadFloat(attrs, KrillUserStringKeys.AppearanceOpacityMultiplier, 0f, 1f);

            var shRaw = attrs.GetUserString(KrillUserStringKeys.AppearanceShOff);
            // Any other value, including a missing key, counts as off; the comparison ignores
            // case.
            s.ShOff = string.Equals(shRaw, KrillUserStringKeys.ValueSet, StringComparison.OrdinalIgnoreCase);

            var presetRaw = attrs.GetUserString(KrillUserStringKeys.AppearancePresetLabel);
            // An empty label is folded to null so that MergeEffective's ?? falls through to the
            // block value.
            s.PresetLabel = string.IsNullOrEmpty(presetRaw) ? null : presetRaw;

            return s;
        }

        /// <summary>
        /// A null doc, an empty id or an id not found in the object table all end in a blank
        /// instance.
        /// </summary>
        public static KrillAppearanceSettings Read(RhinoDoc doc, Guid proxyObjectId)
        {
            if (doc == null || proxyObjectId == Guid.Empty)
                return new KrillAppearanceSettings();
            var proxy = doc.Objects.FindId(proxyObjectId);
            return Read(proxy);
        }

        // Fingerprint helper — every appearance value concatenated, each followed
        // by a '|' separator.
        public static string ReadRawSignature(RhinoObject proxy)
        {
            var attrs = proxy?.Attributes;
            // No attributes gives the empty string, whereas an object with every key absent gives
            // twelve bare '|' characters.
            if (attrs == null) return string.Empty;

            var sb = new StringBuilder(MaxSlots);
            // Twelve keys are appended as raw strings, so "0.5" and "0.50" give different
            // signatures even though they parse alike.
            Append(KrillUserStringKeys.AppearanceWbTemp, sb, attrs);
            Append(KrillUserStringKeys.AppearanceWbTint, sb, attrs);
            Append(KrillUserStringKeys.AppearanceExposureEv, sb, attrs);
            Append(KrillUserStringKeys.AppearanceContrast, sb, attrs);
            Append(KrillUserStringKeys.AppearanceGamma, sb, attrs);
            Append(KrillUserStringKeys.AppearanceSaturation, sb, attrs);
            Append(KrillUserStringKeys.AppearanceVibrance, sb, attrs);
            Append(KrillUserStringKeys.AppearanceColorizeHex, sb, attrs);
            Append(KrillUserStringKeys.AppearanceColorizeAmount, sb, attrs);
            Append(KrillUserStringKeys.AppearanceMonochrome, sb, attrs);
            Append(KrillUserStringKeys.AppearanceOpacityMultiplier, sb, attrs);
            Append(KrillUserStringKeys.AppearanceShOff, sb, attrs);
            return sb.ToString();
        }

        /// <summary>
        /// Returns false for a null doc, an empty id, a missing object, a thrown exception, or when
        /// ModifyAttributes reports failure.
        /// </summary>
        public bool Write(RhinoDoc doc, Guid proxyObjectId)
        {
            if (doc == null || proxyObjectId == Guid.Empty) return false;

            var proxy = doc.Objects.FindId(proxyObjectId);
            if (proxy == null) return false;

            // Groups every key change under one undo record; the finally block closes it even when
            // the write fails or throws.
            var undoRecord = doc.BeginUndoRecord("Krill appearance write");
            try
            {
                // Edits a duplicate, so the object's attributes are replaced only by the
                // ModifyAttributes call below.
                var attrs = proxy.Attributes.Duplicate();

                // A null field deletes its key, so writing a partly-set instance removes stale
                // stored values instead of leaving them behind.
                WriteFloat(KrillUserStringKeys.AppearanceWbTemp, WbTemp, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceWbTint, WbTint, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceExposureEv, ExposureEv, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceContrast, Contrast, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceGamma, Gamma, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceSaturation, Saturation, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceVibrance, Vibrance, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceColorizeAmount, ColorizeAmount, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceMonochrome, Monochrome, attrs);
                WriteFloat(KrillUserStringKeys.AppearanceOpacityMultiplier, OpacityMultiplier, attrs);

                if (!string.IsNullOrEmpty(ColorizeHex))
                    attrs.SetUserString(KrillUserStringKeys.AppearanceColorizeHex, ColorizeHex);
                else
                    attrs.DeleteUserString(KrillUserStringKeys.AppearanceColorizeHex);

                if (ShOff)
                    attrs.SetUserString(KrillUserStringKeys.AppearanceShOff, KrillUserStringKeys.ValueSet);
                else
                    attrs.DeleteUserString(KrillUserStringKeys.AppearanceShOff);

                if (!string.IsNullOrEmpty(PresetLabel))
                    attrs.SetUserString(KrillUserStringKeys.AppearancePresetLabel, PresetLabel);
                else
                    attrs.DeleteUserString(KrillUserStringKeys.AppearancePresetLabel);

                return doc.Objects.ModifyAttributes(proxy, attrs, quiet: true);
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("KrillAppearanceSettings.Write failed: " + ex.Message);
                return false;
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Writing an all-unset instance deletes every appearance key, the preset label included,
        /// in one undoable step, and returns Write's result.
        /// </summary>
        public static bool Clear(RhinoDoc doc, Guid proxyObjectId)
        {
            var clean = new KrillAppearanceSettings();
            return clean.Write(doc, proxyObjectId);
        }

        // Pack this record into a 32-float block at the given offset.
        // Fields not set write the neutral default (1.0 for gamma / sat /
        // opacity_mult; 0.0 elsewhere).
        public void WriteGradeRecord(float[] table, int offset)
        {
            // The table must satisfy table.Length >= offset + 14, or an IndexOutOfRangeException
            // is thrown; offset is not checked against the 32-float stride.
            table[offset + 0]  = WbTemp ?? 0.0f;
            table[offset + 1]  = WbTint ?? 0.0f;
            table[offset + 2]  = ExposureEv ?? 0.0f;
            table[offset + 3]  = Contrast ?? 0.0f;
            table[offset + 4]  = Gamma ?? 1.0f;
            table[offset + 5]  = Saturation ?? 1.0f;
            table[offset + 6]  = Vibrance ?? 0.0f;
            table[offset + 7]  = Monochrome ?? 0.0f;

            // An unset or malformed hex gives (0,0,0). For example, "FF8000" gives 1.0, about
            // 0.502 (128/255), and 0.0.
            var (rgbR, rgbG, rgbB) = ParseHexRgb(ColorizeHex);
            table[offset + 8]  = rgbR;
            table[offset + 9]  = rgbG;
            table[offset + 10] = rgbB;
            table[offset + 11] = ColorizeAmount ?? 0.0f;
            table[offset + 12] = OpacityMultiplier ?? 1.0f;

            // The flags are stored as the float with the same bit pattern, not as a converted
            // number. Flags 3 becomes a tiny denormal float, so a reader must reinterpret the bits
            // as an integer to recover them.
            uint flags = 0;
            if (HasColourGrade) flags |= FlagHasColourGrade;
            if (ShOff)          flags |= FlagShOff;
            table[offset + 13] = BitConverter.Int32BitsToSingle((int)flags);
        }

        // Effective-value cascade: the instance value wins over the
        // block-definition value, which wins over the neutral default
        // (caller-side fallback).
        public static KrillAppearanceSettings MergeEffective(
            KrillAppearanceSettings instance,
            KrillAppearanceSettings block)
        {
            // Both arguments must be non-null. For each field, ?? keeps the instance value when it
            // is set: instance Gamma null with block Gamma 2 gives 2, while instance 1.5 gives
            // 1.5. ShOff is ORed, so an instance cannot switch off a block's ShOff.
            var effective = new KrillAppearanceSettings
            {
                WbTemp            = instance.WbTemp ?? block.WbTemp,
                WbTint            = instance.WbTint ?? block.WbTint,
                ExposureEv        = instance.ExposureEv ?? block.ExposureEv,
                Contrast          = instance.Contrast ?? block.Contrast,
                Gamma             = instance.Gamma ?? block.Gamma,
                Saturation        = instance.Saturation ?? block.Saturation,
                Vibrance          = instance.Vibrance ?? block.Vibrance,
                ColorizeHex       = instance.ColorizeHex ?? block.ColorizeHex,
                ColorizeAmount    = instance.ColorizeAmount ?? block.ColorizeAmount,
                Monochrome        = instance.Monochrome ?? block.Monochrome,
                OpacityMultiplier = instance.OpacityMultiplier ?? block.OpacityMultiplier,
                ShOff             = instance.ShOff || block.ShOff,
                PresetLabel       = instance.PresetLabel ?? block.PresetLabel,
            };
            return effective;
        }

        /// <summary>
        /// Counts the ten numeric fields plus ShOff, so the result runs from 0 to 11; ColorizeHex
        /// and PresetLabel are not counted.
        /// </summary>
        public int CountSetValues()
        {
            int count = 0;
            if (WbTemp.HasValue)            count++;
            if (WbTint.HasValue)            count++;
            if (ExposureEv.HasValue)        count++;
            if (Contrast.HasValue)          count++;
            if (Gamma.HasValue)             count++;
            if (Saturation.HasValue)        count++;
            if (Vibrance.HasValue)          count++;
            if (ColorizeAmount.HasValue)    count++;
            if (Monochrome.HasValue)        count++;
            if (OpacityMultiplier.HasValue) count++;
            if (ShOff)                      count++;
            return count;
        }

        // True when the per-instance UserString bag carries any appearance key.
        public static bool HasAnyAppearanceKey(ObjectAttributes attrs)
        {
            // Matches the key prefix ordinally and case-sensitively, so any key under the prefix
            // counts, even one that Read ignores; null attributes or an empty bag give false.
            var keys = attrs?.GetUserStrings();
            if (keys == null || keys.Count == 0) return false;
            foreach (var k in keys.AllKeys)
                if (k != null && k.StartsWith(KrillUserStringKeys.AppearanceKeyPrefix, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Missing, empty, unparseable, NaN or infinite text all give null, and anything else is
        /// clamped. Parsing uses the invariant culture, so "0.5" parses but "0,5" yields null; "7"
        /// read for ExposureEv returns 3.
        /// </summary>
        private static float? ReadFloat(ObjectAttributes attrs, string key, float lo, float hi)
        {
            var raw = attrs.GetUserString(key);
            if (string.IsNullOrEmpty(raw)) return null;
            if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return null;
            if (float.IsNaN(v) || float.IsInfinity(v)) return null;
            return Math.Clamp(v, lo, hi);
        }

        public static string NormalizeHex(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Trims whitespace and every leading '#', then requires exactly six hex digits: "
            // #ff8000 " becomes "FF8000", while "#FFF" and "GG0000" give null.
            var hex = raw.Trim().TrimStart('#');
            if (hex.Length != 6) return null;
            foreach (var c in hex)
            {
                if (!Uri.IsHexDigit(c)) return null;
            }
            return hex.ToUpperInvariant();
        }

        public static (float r, float g, float b) ParseHexRgb(string hex)
        {
            var norm = NormalizeHex(hex);
            if (norm == null) return (0f, 0f, 0f);
            int r = int.Parse(norm.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int g = int.Parse(norm.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int b = int.Parse(norm.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Each pair of digits is divided by 255 to give a channel from 0 to 1; "80" is 128,
            // which gives about 0.502.
            return (r / 255f, g / 255f, b / 255f);
        }

        private static void Append(string key, StringBuilder sb, ObjectAttributes attrs)
        {
            var v = attrs.GetUserString(key);
            // A null value appends nothing before the '|', so a missing key and an empty value
            // produce the same signature.
            sb.Append(v);
            sb.Append('|');
        }

        private static void WriteFloat(string key, float? value, ObjectAttributes attrs)
        {
            // The "R" format writes enough digits that ReadFloat, which uses the same invariant
            // culture, parses back the same float.
            if (value.HasValue)
                attrs.SetUserString(key, value.Value.ToString("R", CultureInfo.InvariantCulture));
            else
                attrs.DeleteUserString(key);
        }
    }
}
