/*
 * Wraps the persisted application settings for the local AI feature: each setter writes one value
 * and calls Save at once, so every assignment is persisted on its own. Getters turn a missing
 * string into an empty string, and nullable timestamps are stored as text through FormatUtc and
 * read back through ParseUtc. Some members are fixed values with no stored setting and no setter.
 */
using System;
using System.Globalization;
using LorleVan.Shared.Properties;

namespace LorleVan.Shared.Settings
{
    public static class LocalAiSettings
    {
        /// <summary>
        /// These defaults are returned directly by the getters below and are never read from or
        /// written to the settings store.
        /// </summary>
        private const int DefaultSidecarIdleTimeoutMinutes = 10;
        private const int DefaultSidecarParallelSlots = 2;

        public static ExecutionMode ExecutionMode
        {
            // Always reports Local, whatever the stored settings hold.
            get { return ExecutionMode.Local; }
        }

        public static string SelectedLocalModelId
        {
            get { return Properties.Settings.Default.SelectedLocalModelId ?? string.Empty; }
            set
            {
                Properties.Settings.Default.SelectedLocalModelId = value ?? string.Empty;
                Properties.Settings.Default.Save();
            }
        }

        public static string SelectedLocalModelName
        {
            get
            {
                var name = Properties.Settings.Default.SelectedLocalModelName;
                // A null, empty or whitespace name falls back to the stored model id; for example,
                // name "" and id "m1" gives "m1".
                if (!string.IsNullOrWhiteSpace(name))
                    return name;

                return Properties.Settings.Default.SelectedLocalModelId ?? string.Empty;
            }
            set
            {
                Properties.Settings.Default.SelectedLocalModelName = value ?? string.Empty;
                Properties.Settings.Default.Save();
            }
        }

        public static int SidecarPort
        {
            get { return Properties.Settings.Default.SidecarPort; }
            set
            {
                Properties.Settings.Default.SidecarPort = value;
                Properties.Settings.Default.Save();
            }
        }

        public static int SidecarIdleTimeoutMinutes
        {
            get { return DefaultSidecarIdleTimeoutMinutes; }
        }

        public static int SidecarParallelSlots
        {
            get { return DefaultSidecarParallelSlots; }
        }

        public static bool LocalAiOptedIn
        {
            // Fixed to true; there is no stored opt-in value behind it.
            get { return true; }
        }

        public static string ModelCatalogEtag
        {
            get { return Properties.Settings.Default.ModelCatalogEtag ?? string.Empty; }
            set
            {
                Properties.Settings.Default.ModelCatalogEtag = value ?? string.Empty;
                Properties.Settings.Default.Save();
            }
        }

        public static DateTime? LastCatalogFetchUtc
        {
            // Returns null when the stored text is blank or cannot be parsed, and assigning null
            // stores an empty string.
            get { return ParseUtc(Properties.Settings.Default.LastCatalogFetchUtc); }
            set
            {
                Properties.Settings.Default.LastCatalogFetchUtc = FormatUtc(value);
                Properties.Settings.Default.Save();
            }
        }

        public static DateTime? LastModificationSyncUtc
        {
            get { return ParseUtc(Properties.Settings.Default.LastModificationSyncUtc); }
            set
            {
                Properties.Settings.Default.LastModificationSyncUtc = FormatUtc(value);
                Properties.Settings.Default.Save();
            }
        }

        public static SubscriptionTier LastKnownSubscriptionTier
        {
            get
            {
                SubscriptionTier tier;
                // Parsing ignores case, and any stored text that does not parse, empty included,
                // yields Unknown; numeric text also parses to a tier value.
                return Enum.TryParse(Properties.Settings.Default.LastKnownSubscriptionTier, true, out tier)
                    ? tier
                    : SubscriptionTier.Unknown;
            }
            set
            {
                Properties.Settings.Default.LastKnownSubscriptionTier = value.ToString();
                Properties.Settings.Default.Save();
            }
        }

        public static DateTime? LastKnownSubscriptionTierFetchedUtc
        {
            get { return ParseUtc(Properties.Settings.Default.LastKnownSubscriptionTierFetchedUtc); }
            set
            {
                Properties.Settings.Default.LastKnownSubscriptionTierFetchedUtc = FormatUtc(value);
                Properties.Settings.Default.Save();
            }
        }

        public static bool AutoFallbackToServer
        {
            get { return Properties.Settings.Default.AutoFallbackToServer; }
            set
            {
                Properties.Settings.Default.AutoFallbackToServer = value;
                Properties.Settings.Default.Save();
            }
        }

        private static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            DateTime parsed;
            // RoundtripKind keeps the trailing Z written by FormatUtc, so the parsed value comes
            // back with Utc kind instead of being shifted to local time.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                return null;

            return parsed;
        }

        private static string FormatUtc(DateTime? value)
        {
            if (!value.HasValue)
                return string.Empty;

            // Local and Unspecified values are converted as if they were local time, while a Utc
            // value is unchanged, so the "o" text always ends in Z.
            var utc = value.Value.ToUniversalTime();
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
