/*
 * Strips machine-specific details from text by swapping the local and roaming application data
 * folders, the user profile folder, the machine name and the user name for replacement strings
 * from the string table, then running two more table-driven regex rewrites. ReplaceSegments
 * separately replaces caller-supplied name segments, longest first. All matching is
 * case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Resources;

namespace App.Mathematics
{
    internal static class PathRedactor
    {
        /// <summary>
        /// Built once and compiled because every RedactPaths call reuses it; for each match only a
        /// named group is kept, behind a prefix from the table.
        /// </summary>
        private static readonly Regex redactionPattern = new Regex(StringTable.QK(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public static string RedactPaths(string text)
        {
            // A null input comes back as an empty string; an empty input comes back unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }
            string result = text;
            // A folder lookup that throws gives an empty string, and the matching replacement
            // below is then skipped.
            string localAppData = GetFolderPathSafe(System.Environment.SpecialFolder.LocalApplicationData);
            string appData = GetFolderPathSafe(System.Environment.SpecialFolder.ApplicationData);
            string userProfile = GetFolderPathSafe(System.Environment.SpecialFolder.UserProfile);
            // The two application data paths are replaced before the user profile path, so the
            // profile path cannot rewrite their leading part first and leave them unmatched.
            if (!string.IsNullOrEmpty(localAppData))
            {
                result = ReplaceIgnoreCase(result, localAppData, StringTable.Qe());
            }
            if (!string.IsNullOrEmpty(appData))
            {
                result = ReplaceIgnoreCase(result, appData, StringTable.QF());
            }
            if (!string.IsNullOrEmpty(userProfile))
            {
                result = ReplaceIgnoreCase(result, userProfile, StringTable.Qf());
            }
            string machineName = System.Environment.MachineName ?? string.Empty;
            if (!string.IsNullOrEmpty(machineName))
            {
                result = ReplaceIgnoreCase(result, machineName, StringTable.QG());
            }
            string userName = System.Environment.UserName ?? string.Empty;
            if (!string.IsNullOrEmpty(userName))
            {
                // Escaping makes characters such as dots or backslashes in the user name match
                // literally inside the pattern built around it.
                string escapedUserName = Regex.Escape(userName);
                result = Regex.Replace(result, StringTable.Qg() + escapedUserName + StringTable.QH(), StringTable.Qh(), RegexOptions.IgnoreCase);
            }
            result = redactionPattern.Replace(result, (Match match) => StringTable.Yo() + match.Groups[StringTable.YP()].Value);
            result = Regex.Replace(result, StringTable.QI(), StringTable.Qi(), RegexOptions.IgnoreCase);
            return result;
        }

        public static string ReplaceSegments(string text, System.Collections.Generic.IEnumerable<string> segments, string replacement = "<splat_name>")
        {
            if (string.IsNullOrEmpty(text) || segments == null)
            {
                return text ?? string.Empty;
            }
            // Drops null, blank and too-short entries (trimmed length under 3), trims the rest,
            // removes case-insensitive duplicates and sorts longest first. For example, with
            // "Scan" and "Scan_01", "Scan_01" is replaced whole before "Scan" could turn it into
            // "<splat_name>_01".
            System.Collections.Generic.List<string> ordered = segments
                .Where((string s) => !string.IsNullOrWhiteSpace(s) && !(s.Trim().Length < 3))
                .Select((string s) => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending((string s) => s.Length)
                .ToList();
            string result = text;
            for (int i = 0; i < ordered.Count; i++)
            {
                string segment = ordered[i];
                // Each segment is escaped and wrapped in a prefix and suffix from the table, so it
                // matches as literal text.
                result = Regex.Replace(result, StringTable.QJ() + Regex.Escape(segment) + StringTable.Qj(), replacement, RegexOptions.IgnoreCase);
            }
            return result;
        }

        /// <summary>
        /// Any exception from the folder lookup becomes an empty string, which callers treat as
        /// "skip this replacement".
        /// </summary>
        private static string GetFolderPathSafe(System.Environment.SpecialFolder folder)
        {
            try
            {
                return System.Environment.GetFolderPath(folder);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Performs a literal, case-insensitive replace by escaping the value, and returns the text
        /// unchanged when either argument is empty.
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string value, string replacement)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(value))
            {
                return text;
            }
            return Regex.Replace(text, Regex.Escape(value), replacement, RegexOptions.IgnoreCase);
        }
    }
}
