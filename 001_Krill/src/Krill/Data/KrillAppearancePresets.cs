/*
 * Keeps named colour-grade presets: a fixed list of built-ins merged with user presets stored one
 * per line in a small JSON-like file. Every load, lookup, save or delete reads the file again, and
 * each save or delete rewrites the whole file from the edited list. A hand-written writer and
 * parser handle only string values, so numbers are stored as quoted invariant-culture strings.
 * File errors are logged and give back an empty or partial list, or false, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Krill.Diagnostics;

namespace Krill.Data
{
    /// <summary>
    /// Saved appearance presets (named <see cref="KrillAppearanceSettings"/> grades). Built-ins are
    /// fixed; user presets persist to appearance_presets.json in the application data folder.
    /// </summary>
    public static class KrillAppearancePresets
    {
        /// <summary>
        /// One named grade; BuiltIn is set only on the fixed entries, and presets read from disk
        /// leave it false.
        /// </summary>
        public sealed class Preset
        {
            public bool BuiltIn;
            public string Name = string.Empty;
            public KrillAppearanceSettings Values = new KrillAppearanceSettings();
        }

        /// <summary>
        /// LoadAll and Find return these same objects, so a change to their Values shows up in
        /// every later call.
        /// </summary>
        static readonly IReadOnlyList<Preset> s_builtIns = new[]
        {
            new Preset
            {
                Name = "Reset (Neutral)",
                BuiltIn = true,
                Values = new KrillAppearanceSettings()
            },
            new Preset
            {
                Name = "Sepia",
                BuiltIn = true,
                Values = new KrillAppearanceSettings { Monochrome = 1f, ColorizeHex = "#704214", ColorizeAmount = 0.85f, Contrast = 0.15f, ExposureEv = 0.2f }
            },
            new Preset
            {
                Name = "Noir",
                BuiltIn = true,
                Values = new KrillAppearanceSettings { Monochrome = 1f, ExposureEv = -0.3f, Contrast = -0.2f }
            }
        };

        public static IReadOnlyList<Preset> BuiltIns => s_builtIns;

        /// <summary>
        /// Worked out again on each access, under the roaming application data folder.
        /// </summary>
        static string UserPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                KrillBranding.AppDataFolder,
                "appearance_presets.json");

        /// <summary>Built-ins first, then user presets (user names that collide with built-ins are ignored).</summary>
        public static List<Preset> LoadAll()
        {
            // Built-ins go first, so they keep their order and win any name lookup.
            var list = new List<Preset>(s_builtIns);
            foreach (var u in LoadUserPresets())
            {
                var dup = false;
                foreach (var b in s_builtIns)
                {
                    // Case-insensitive, so a stored user preset named "sepia" is hidden behind the
                    // built-in "Sepia".
                    if (string.Equals(b.Name, u.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        dup = true;
                        break;
                    }
                }

                if (!dup)
                    list.Add(u);
            }

            return list;
        }

        /// <summary>
        /// Reads the file again on each call and returns the first case-insensitive match, so a
        /// built-in beats a user preset, and among duplicate user names in a hand-edited file the
        /// earlier line wins.
        /// </summary>
        public static Preset? Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            foreach (var p in LoadAll())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p;
            }

            return null;
        }

        public static bool SaveUserPreset(string name, KrillAppearanceSettings values)
        {
            // Trimming before the checks means " Noir " is rejected as a built-in name, and a null
            // or blank name returns false without touching the file.
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0)
                return false;

            foreach (var b in s_builtIns)
            {
                if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            var user = LoadUserPresets();
            // Saving "Warm" over an existing "warm" replaces it, and the new entry moves to the
            // end with the new casing.
            user.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // Stored as a copy, so later edits to the caller's settings object do not change the
            // saved preset.
            user.Add(new Preset { Name = name, Values = CloneGrade(values) });
            return SaveUserPresets(user);
        }

        /// <summary>
        /// The name is matched as given, without trimming; when nothing matches, false is returned
        /// and the file is not rewritten.
        /// </summary>
        public static bool DeleteUserPreset(string name)
        {
            var user = LoadUserPresets();
            if (user.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
                return false;

            return SaveUserPresets(user);
        }

        /// <summary>
        /// Copies field by field; ColorizeHex shares the same string, which is immutable.
        /// </summary>
        public static KrillAppearanceSettings CloneGrade(KrillAppearanceSettings s)
        {
            return new KrillAppearanceSettings
            {
                WbTemp = s.WbTemp,
                WbTint = s.WbTint,
                ExposureEv = s.ExposureEv,
                Contrast = s.Contrast,
                Gamma = s.Gamma,
                Saturation = s.Saturation,
                Vibrance = s.Vibrance,
                ColorizeHex = s.ColorizeHex,
                ColorizeAmount = s.ColorizeAmount,
                Monochrome = s.Monochrome,
                OpacityMultiplier = s.OpacityMultiplier
            };
        }

        /// <summary>
        /// Compares only the grade values, not Name or BuiltIn; if NormalizeHex returns null for a
        /// colour, it counts as "FFFFFF".
        /// </summary>
        public static bool GradeEquals(KrillAppearanceSettings a, KrillAppearanceSettings b)
        {
            return AreFloatsEqual(a.WbTemp, b.WbTemp) &&
                   AreFloatsEqual(a.WbTint, b.WbTint) &&
                   AreFloatsEqual(a.ExposureEv, b.ExposureEv) &&
                   AreFloatsEqual(a.Contrast, b.Contrast) &&
                   AreFloatsEqual(a.Gamma, b.Gamma) &&
                   AreFloatsEqual(a.Saturation, b.Saturation) &&
                   AreFloatsEqual(a.Vibrance, b.Vibrance) &&
                   AreFloatsEqual(a.ColorizeAmount, b.ColorizeAmount) &&
                   AreFloatsEqual(a.Monochrome, b.Monochrome) &&
                   AreFloatsEqual(a.OpacityMultiplier, b.OpacityMultiplier) &&
                   string.Equals(KrillAppearanceSettings.NormalizeHex(a.ColorizeHex) ?? "FFFFFF", KrillAppearanceSettings.NormalizeHex(b.ColorizeHex) ?? "FFFFFF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; otherwise values within 1e-4 match, so
        /// 0.10000 and 0.10005 are equal but 0.1 and 0.1002 are not. NaN never equals anything,
        /// because the comparison with NaN is false.
        /// </summary>
        internal static bool AreFloatsEqual(float? a, float? b)
        {
            if (a.HasValue != b.HasValue)
                return false;
            return !a.HasValue || Math.Abs(a.Value - b.Value) < 1e-4f;
        }

        // ------------------------------------------------------------------
        // Persistence (one flat JSON object per line, backslash-escaped strings).
        // ------------------------------------------------------------------

        static List<Preset> LoadUserPresets()
        {
            var list = new List<Preset>();
            // If anything throws partway, the presets parsed so far are still returned after the
            // warning is logged.
            try
            {
                var path = UserPath;
                if (!File.Exists(path))
                    return list;

                foreach (var rawLine in File.ReadAllLines(path))
                {
                    // Blank or malformed lines give null and are skipped; they do not fail the
                    // whole load.
                    var dict = ParseFlatObject(rawLine);
                    if (dict == null)
                        continue;
                    // A line without a non-blank name is dropped.
                    if (!dict.TryGetValue("name", out var nm) || string.IsNullOrWhiteSpace(nm))
                        continue;

                    // A missing key or an unparsable number leaves that setting null, which is
                    // what the writer omits for null values.
                    var values = new KrillAppearanceSettings
                    {
                        WbTemp = GetFloat(dict, "wb_temp"),
                        WbTint = GetFloat(dict, "wb_tint"),
                        ExposureEv = GetFloat(dict, "exposure_ev"),
                        Contrast = GetFloat(dict, "contrast"),
                        Gamma = GetFloat(dict, "gamma"),
                        Saturation = GetFloat(dict, "saturation"),
                        Vibrance = GetFloat(dict, "vibrance"),
                        ColorizeHex = KrillAppearanceSettings.NormalizeHex(GetStr(dict, "colorize_hex")),
                        ColorizeAmount = GetFloat(dict, "colorize_amount"),
                        Monochrome = GetFloat(dict, "monochrome"),
                        OpacityMultiplier = GetFloat(dict, "opacity_multiplier")
                    };

                    list.Add(new Preset { Name = nm.Trim(), Values = values });
                }
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("KrillAppearancePresets.LoadUserPresets: " + ex.Message);
            }

            return list;
        }

        static bool SaveUserPresets(List<Preset> presets)
        {
            try
            {
                var path = UserPath;
                // Creates the application folder on first save.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var sb = new StringBuilder();
                foreach (var p in presets)
                {
                    // One preset per line, with the name escaped so ReadQuoted gets it back, and
                    // the keys in a fixed order; null settings are left out entirely.
                    sb.Append("{\"name\":\"").Append(Esc(p.Name)).Append('"');
                    var v = p.Values;
                    AppendNum("wb_temp", v.WbTemp, ref sb);
                    AppendNum("wb_tint", v.WbTint, ref sb);
                    AppendNum("exposure_ev", v.ExposureEv, ref sb);
                    AppendNum("contrast", v.Contrast, ref sb);
                    AppendNum("gamma", v.Gamma, ref sb);
                    AppendNum("saturation", v.Saturation, ref sb);
                    AppendNum("vibrance", v.Vibrance, ref sb);
                    // An empty hex is omitted, so it reloads as NormalizeHex(null).
                    if (!string.IsNullOrEmpty(v.ColorizeHex))
                        sb.Append(",\"colorize_hex\":\"").Append(v.ColorizeHex).Append('"');
                    AppendNum("colorize_amount", v.ColorizeAmount, ref sb);
                    AppendNum("monochrome", v.Monochrome, ref sb);
                    AppendNum("opacity_multiplier", v.OpacityMultiplier, ref sb);
                    sb.Append('}').AppendLine();
                }

                // Replaces the file contents with the full current list.
                File.WriteAllText(path, sb.ToString());
                return true;
            }
            catch (Exception ex)
            {
                KrillLogger.Warn("KrillAppearancePresets.SaveUserPresets: " + ex.Message);
                return false;
            }
        }

        #region Flat-object JSON parser

        /// <summary>
        /// Accepts only an object whose values are all quoted strings; an unquoted number or nested
        /// value makes the whole line null. Commas and whitespace are skipped together, so missing
        /// commas are tolerated. Keys are case-insensitive, and a repeated key keeps its last
        /// value.
        /// </summary>
        static Dictionary<string, string>? ParseFlatObject(string text)
        {
            text = text.Trim();
            if (text.Length < 2 || text[0] != '{' || text[^1] != '}')
                return null;

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var i = 1;
            // Stops before the closing brace at text.Length - 1.
            while (i < text.Length - 1)
            {
                while (i < text.Length && (text[i] == ',' || char.IsWhiteSpace(text[i])))
                    i++;
                // Only separators were left before the closing brace.
                if (i >= text.Length - 1)
                    break;
                if (text[i] != '"')
                    return null;

                // On success, i is left just past the closing quote of the key.
                if (!ReadQuoted(text, ref i, out var key))
                    return null;
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i >= text.Length || text[i] != ':')
                    return null;
                i++;
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i >= text.Length || text[i] != '"')
                    return null;

                if (!ReadQuoted(text, ref i, out var val))
                    return null;
                dict[key] = val;
            }

            return dict;
        }

        /// <summary>
        /// Expects i at the opening quote. A backslash turns n and t into newline and tab, and any
        /// other following character is taken literally, so \" gives " and \\ gives \. A backslash
        /// as the very last character is kept as-is. No closing quote returns false.
        /// </summary>
        static bool ReadQuoted(string text, ref int i, out string value)
        {
            var sb = new StringBuilder();
            value = string.Empty;
            i++;
            while (i < text.Length)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    var n = text[i + 1];
                    sb.Append(n switch { 'n' => '\n', 't' => '\t', _ => n });
                    i += 2;
                    continue;
                }

                if (c == '"')
                {
                    i++;
                    value = sb.ToString();
                    return true;
                }

                sb.Append(c);
                i++;
            }

            return false;
        }

        /// <summary>Escape the name so ParseFlatObject reads it back: '\' -> '\\', '"' -> '\"'.</summary>
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        static string? GetStr(Dictionary<string, string> d, string key) =>
            d.TryGetValue(key, out var v) ? v : null;

        /// <summary>
        /// Invariant culture means "0.85" parses the same under any system locale; an empty or
        /// unparsable value gives null, not zero.
        /// </summary>
        static float? GetFloat(Dictionary<string, string> d, string k)
        {
            var t = GetStr(d, k);
            if (string.IsNullOrEmpty(t))
                return null;
            return float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null;
        }

        /// <summary>
        /// "R" writes the shortest string that parses back to the same float, so 0.85f is stored as
        /// "0.85". It is quoted because the parser reads only string values.
        /// </summary>
        static void AppendNum(string key, float? v, ref StringBuilder sb)
        {
            if (v.HasValue)
                sb.Append(",\"").Append(key).Append("\":\"").Append(v.Value.ToString("R", CultureInfo.InvariantCulture)).Append('"');
        }

        #endregion
    }
}
