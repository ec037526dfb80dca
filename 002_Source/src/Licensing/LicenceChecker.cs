using System;
using System.Globalization;
using App.Resources;

namespace Licensing
{
    internal static class LicenceChecker
    {
        internal const string ProductId = "obtania-beta-2026";

        internal const string RhinoHost = "rhino";

        internal const string RevitHost = "revit";

        internal static readonly DateTime DefaultExpiry = new DateTime(2026, 11, 30);

        internal static readonly DateTime TrialStart = new DateTime(2026, 6, 10);

        private static bool expiryNotified;

        private static bool promptInProgress;

        internal static DateTime GetExpiry(LicenceDocument document, string product)
        {
            return GetExpiry(document, product, null);
        }

        internal static DateTime GetExpiry(LicenceDocument document, string product, ISignatureVerifier[]? verifiers)
        {
            KeyMatcher matcher = new KeyMatcher();
            matcher.Expected = product;
            LicenceInfo licence = document.Licence;
            DebugSurfaceKind result = verifiers == null ? LicenceVerifier.Verify(document) : LicenceVerifier.VerifyWith(document, verifiers);
            if (licence?.Products != null && Array.Exists(licence.Products, new Predicate<string>(matcher.Matches)) && result == DebugSurfaceKind.Depth && DateTime.TryParse(licence.Expires, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime expires))
            {
                return expires.Date;
            }
            return DefaultExpiry;
        }

        internal static bool IsPastExpiry(LicenceDocument document, string product, DateTime now)
        {
            return now.Date >= GetExpiry(document, product);
        }

        internal static bool MatchesKey(LicenceDocument document, string key)
        {
            string? hash = document.Eula?.TextHash;
            if (string.IsNullOrEmpty(hash))
            {
                return false;
            }
            return string.Equals(hash, key, StringComparison.OrdinalIgnoreCase);
        }

        internal static void WriteTrialStamp(LicenceCache cache, string tag)
        {
            TrialWriter writer = new TrialWriter();
            writer.Tag = tag;
            bool updated;
            cache.Update(new Action<LicenceDocument>(writer.Apply), out updated);
        }

        internal static bool TryStoreKey(LicenceCache store, string key, string date)
        {
            ActivationWriter writer = new ActivationWriter();
            writer.Key = key;
            writer.Date = date;
            if (string.IsNullOrEmpty(writer.Key))
            {
                return false;
            }
            string? existing = store.Load().Eula?.TextHash;
            if (existing != null && existing.Length > 0)
            {
                return false;
            }
            bool updated;
            store.Update(new Action<LicenceDocument>(writer.Apply), out updated);
            return true;
        }

        internal static bool IsHostMatch(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            return string.Equals(host.Trim(), StringTable.CachedString223(), StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Validate(LicenceCache cache, string product, string key, global::Krill.Packed.IRefreshable prompt)
        {
            LicenceDocument document = cache.Load();
            if (IsPastExpiry(document, product, DateTime.UtcNow))
            {
                if (!expiryNotified)
                {
                    expiryNotified = true;
                    try
                    {
                        prompt.Refresh();
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            if (!MatchesKey(document, key))
            {
                if (promptInProgress)
                {
                    return true;
                }
                promptInProgress = true;
                bool ready;
                try
                {
                    ready = prompt.IsReady();
                }
                catch
                {
                    ready = false;
                }
                finally
                {
                    promptInProgress = false;
                }
                if (!ready)
                {
                    return true;
                }
                WriteTrialStamp(cache, key);
            }
            return false;
        }

        private sealed class ActivationWriter
        {
            public string Key = string.Empty;

            public string? Date;

            internal void Apply(LicenceDocument document)
            {
                string? existing = document.Eula?.TextHash;
                if (existing != null && existing.Length > 0)
                {
                    return;
                }
                EulaAcceptance acceptance = new EulaAcceptance();
                acceptance.TextHash = Key;
                acceptance.AcceptedDateUtc = (!string.IsNullOrEmpty(Date) ? Date : DateTime.UtcNow.ToString(StringTable.GetString1034(), CultureInfo.InvariantCulture));
                document.Eula = acceptance;
                if (document.Beta == null)
                {
                    BetaAccess beta = new BetaAccess();
                    beta.AccessAuthorized = true;
                    document.Beta = beta;
                }
            }
        }

        private sealed class KeyMatcher
        {
            public string Expected = string.Empty;

            internal bool Matches(string value)
            {
                return string.Equals(value, Expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class TrialWriter
        {
            public string Tag = string.Empty;

            internal void Apply(LicenceDocument document)
            {
                EulaAcceptance acceptance = new EulaAcceptance();
                acceptance.TextHash = Tag;
                acceptance.AcceptedDateUtc = DateTime.UtcNow.ToString(StringTable.GetString1034(), CultureInfo.InvariantCulture);
                document.Eula = acceptance;
                if (document.Beta == null)
                {
                    document.Beta = new BetaAccess();
                }
                document.Beta.AccessAuthorized = true;
                BetaAccess beta = document.Beta;
                if (beta.DateUtc == null)
                {
                    DateTime now = DateTime.UtcNow;
                    beta.DateUtc = now.ToString(StringTable.GetString1034(), CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
