/*
 * Looks up localized text through one ResourceManager and keeps track of the thread's UI culture
 * used for those lookups. The static constructor creates the manager once. GetString reads the
 * calling thread's CurrentUICulture on every call, so a SetCulture call only affects lookups made
 * afterwards. SetCulture then calls LocalizationManager.NotifyCultureChanged so that bound
 * LocalizedString objects query again. Culture names are normalized by MapNavisworksLanguageToCode
 * into the codes from GetSupportedLanguages, falling back to "en". The lookup and culture methods
 * catch exceptions and return a fallback value (the key, "en" or nothing) instead of throwing.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows;
using NLog;

namespace LorleVan.Shared.Localization
{
    /// <summary>
    /// Helper class for localization functionality
    /// </summary>
    public static class LocalizationHelper
    {
        /// <summary>
        /// Shared NLog logger; nearly every method logs, and GetString writes Debug entries on each
        /// lookup.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by the static constructor; it stays null if both constructions fail, and
        /// GetString's catch then turns the resulting exception into returning the key.
        /// </summary>
        private static ResourceManager _resourceManager;

        /// <summary>
        /// Runs once, before the first member access. It tries the base name "Resources.Strings"
        /// first and uses the namespaced name only if that constructor throws.
        /// </summary>
        static LocalizationHelper()
        {
            try
            {
                // Initialize resource manager for Resources.Strings
                _resourceManager = new ResourceManager("Resources.Strings", typeof(LocalizationHelper).Assembly);
                Logger.Debug("LocalizationHelper initialized successfully with Resources.Strings");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize LocalizationHelper with Resources.Strings, trying LorleVan.Shared.Resources.Strings");
                // Fallback to the proper namespace
                try
                {
                    _resourceManager = new ResourceManager("LorleVan.Shared.Resources.Strings", typeof(LocalizationHelper).Assembly);
                    Logger.Debug("LocalizationHelper initialized successfully with LorleVan.Shared.Resources.Strings");
                }
                catch (Exception fallbackEx)
                {
                    Logger.Error(fallbackEx, "Failed to initialize LocalizationHelper");
                }
            }
        }

        /// <summary>
        /// Gets a localized string for the specified key
        /// </summary>
        /// <param name="key">The resource key</param>
        /// <returns>Localized string or key if not found</returns>
        public static string GetString(string key)
        {
            // Three outcomes: an empty string for a null or empty key, the resource value when one
            // is found, and the key itself when the lookup finds nothing or throws.
            try
            {
                // An empty key returns string.Empty rather than the key, so callers cannot tell it
                // apart from a resource whose value is empty.
                if (string.IsNullOrEmpty(key))
                {
                    Logger.Warn("Attempted to get localized string with null or empty key");
                    return string.Empty;
                }

                var currentCulture = Thread.CurrentThread.CurrentUICulture;
                Logger.Debug("Getting string for key '{Key}' with culture '{Culture}'", key, currentCulture.Name);

                // ResourceManager falls back through parent cultures to the neutral resources, so
                // "de-AT" can resolve from a "de" entry. It returns null only when no culture in
                // that chain has the key.
                var localizedString = _resourceManager.GetString(key, currentCulture);
                
                if (localizedString == null)
                {
                    Logger.Warn("Localized string not found for key: {Key} in culture: {Culture}", key, currentCulture.Name);
                    // Returning the key keeps the UI readable, e.g. a missing "Language_fr" shows
                    // as "Language_fr"; GetLanguageDisplayName relies on this to detect misses.
                    return key; // Return key as fallback
                }

                Logger.Debug("Retrieved localized string for key '{Key}': '{Value}'", key, localizedString);
                return localizedString;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error retrieving localized string for key: {Key}", key);
                return key; // Return key as fallback
            }
        }

        /// <summary>
        /// Gets a formatted localized string
        /// </summary>
        /// <param name="key">The resource key</param>
        /// <param name="args">Format arguments</param>
        /// <returns>Formatted localized string</returns>
        public static string GetFormattedString(string key, params object[] args)
        {
            try
            {
                // If the key is missing, the key itself becomes the format string, so a key
                // without braces comes back unchanged.
                var baseString = GetString(key);
                // Example: a resource "Found {0} items" with args 5 gives "Found 5 items". A
                // template that references more arguments than were given throws a
                // FormatException, which is caught below.
                return string.Format(baseString, args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error formatting localized string for key: {Key}", key);
                // On a format failure the raw key is returned, not the unformatted template.
                return key;
            }
        }

        /// <summary>
        /// Sets the current culture for localization
        /// </summary>
        /// <param name="cultureCode">Culture code (e.g., "en", "de")</param>
        public static void SetCulture(string cultureCode)
        {
            try
            {
                if (string.IsNullOrEmpty(cultureCode))
                {
                    Logger.Warn("Attempted to set culture with null or empty culture code");
                    return;
                }

                // Captured before any assignment so that the log can show the old and new values.
                var previousCulture = Thread.CurrentThread.CurrentUICulture.Name;
                // An unknown name throws CultureNotFoundException here, before any thread culture
                // is changed, so a bad code leaves the current culture untouched.
                var culture = new CultureInfo(cultureCode);
                
                // Sets both the formatting culture (numbers, dates) and the UI culture (resource
                // lookup) on the calling thread only.
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                // The default properties apply to threads that have not set their own culture;
                // threads that already exist and have set one keep their culture.
                CultureInfo.DefaultThreadCurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;

                Logger.Info("Culture changed from '{PreviousCulture}' to '{NewCulture}' ({DisplayName})", 
                    previousCulture, cultureCode, culture.DisplayName);
                
                // Add thread information for debugging
                Logger.Info("Current Thread ID: {ThreadId}, Thread Name: {ThreadName}", 
                    Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name ?? "Unnamed");

                // Add stack trace to see what's calling SetCulture
                var stackTrace = new System.Diagnostics.StackTrace(true);
                // The thread cultures are assigned above, before the notification that follows, so
                // handlers that run synchronously on this thread already read the new culture when
                // they call GetString.
                Logger.Debug("SetCulture called from: {StackTrace}", stackTrace.ToString());

                // Notify subscribers that culture has changed
                LocalizationManager.NotifyCultureChanged();
                
                // Log successful culture change
                Logger.Info("Culture successfully set to: {CultureCode} ({CultureName})", cultureCode, culture.DisplayName);
            }
            catch (CultureNotFoundException ex)
            {
                Logger.Error(ex, "Invalid culture code: {CultureCode}", cultureCode);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error setting culture to: {CultureCode}", cultureCode);
            }
        }

        /// <summary>
        /// Gets the current culture code
        /// </summary>
        /// <returns>Current culture code or "en" as fallback</returns>
        public static string GetCurrentCultureCode()
        {
            // Returns one of the supported codes. Example: a UI culture named "de-AT" maps to
            // "de", which is supported, so the result is "de".
            try
            {
                var culture = Thread.CurrentThread.CurrentUICulture;
                if (culture == null)
                {
                    Logger.Warn("CurrentUICulture is null, defaulting to English");
                    return "en";
                }
                
                // The invariant culture has an empty Name, which the mapper turns into "en".
                var languageCode = MapNavisworksLanguageToCode(culture.Name);
                if (IsLanguageSupported(languageCode))
                {
                    Logger.Debug("Current culture code: {LanguageCode}", languageCode);
                    return languageCode;
                }
                
                // A culture such as "nl-NL" falls through the mapper's default branch to "en".
                Logger.Debug("Current culture '{CultureName}' not supported, defaulting to English", culture.Name);
                return "en";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting current culture code, defaulting to English");
                return "en";
            }
        }

        /// <summary>
        /// Gets the current Navisworks language using UI culture
        /// </summary>
        /// <returns>Current language code or "en" as default</returns>
        public static string GetNavisworksLanguage()
        {
            // Produces the same result as GetCurrentCultureCode for the same UI culture; it only
            // logs more detail about the detected culture, at Debug and Info levels.
            try
            {
                var currentCulture = Thread.CurrentThread.CurrentUICulture;
                
                if (currentCulture == null)
                {
                    Logger.Warn("CurrentUICulture is null, defaulting to English");
                    return "en";
                }
                
                // The culture name, display name and ISO code are logged separately to help
                // diagnose unexpected mappings.
                Logger.Debug("Detected Language: {CultureName}", currentCulture.Name);
                Logger.Debug("Display Name: {DisplayName}", currentCulture.DisplayName);
                Logger.Debug("Two Letter ISO: {TwoLetterISO}", currentCulture.TwoLetterISOLanguageName);
                
                // Map Navisworks culture to our supported language codes
                var languageCode = MapNavisworksLanguageToCode(currentCulture.Name);
                
                if (IsLanguageSupported(languageCode))
                {
                    Logger.Info("Using detected language: {LanguageCode}", languageCode);
                    return languageCode;
                }
                
                Logger.Warn("Detected language '{CultureName}' not supported, defaulting to English", currentCulture.Name);
                return "en";
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting Navisworks language, defaulting to English");
                return "en";
            }
        }

        /// <summary>
        /// Maps Navisworks language to our supported language codes
        /// </summary>
        /// <param name="navisworksLanguage">Navisworks language identifier</param>
        /// <returns>Supported language code</returns>
        private static string MapNavisworksLanguageToCode(string navisworksLanguage)
        {
            // Accepts several forms for each language: full culture names, neutral codes, numeric
            // strings, and English or native language names.
            try
            {
                if (string.IsNullOrEmpty(navisworksLanguage))
                    return "en";
                // Trimming and invariant lowercasing make matching tolerant of input: "  PT-br "
                // becomes "pt-br" and returns "pt-BR".
                var lang = navisworksLanguage.Trim().ToLowerInvariant();
                // Each case returns a code from GetSupportedLanguages. "pt-BR" keeps its mixed
                // case, which is why IsLanguageSupported compares without regard to case.
                switch (lang)
                {
                    case "english":
                    case "en":
                    case "en-us":
                    case "en-gb":
                    case "1033":
                        return "en";
                    
                    case "deutsch":
                    case "de":
                    case "de-de":
                    case "de-at":
                    case "de-ch":
                    case "1031":
                    case "german":
                        return "de";
                    
                    case "spanish":
                    case "español":
                    case "es":
                    case "es-es":
                    case "es-mx":
                    case "3082":
                        return "es";
                    
                    case "french":
                    case "français":
                    case "fr":
                    case "fr-fr":
                    case "fr-ca":
                    case "1036":
                        return "fr";
                    
                    case "italian":
                    case "italiano":
                    case "it":
                    case "it-it":
                    case "1040":
                        return "it";
                    
                    case "japanese":
                    case "日本語":
                    case "ja":
                    case "ja-jp":
                    case "1041":
                        return "ja";
                    
                    case "ko":
                    case "ko-kr":
                    case "1042":
                    case "korean":
                    case "한국어":
                        return "ko";
                    
                    case "russian":
                    case "русский":
                    case "ru":
                    case "ru-ru":
                    case "1049":
                        return "ru";
                    
                    // Simplified-script names such as "zh-hans" or "zh-sg" map to "zh-cn".
                    case "zh-hans":
                    case "中文":
                    case "zh-cn":
                    case "zh-sg":
                    case "2052":
                    case "简体中文":
                    case "zh-chs":
                    case "chinese (prc)":
                    case "chinese simplified":
                    case "chinese":
                        return "zh-cn";

                    // Traditional-script names, including Hong Kong and Macau, map to "zh-tw".
                    case "zh-hant":
                    case "zh-mo":
                    case "zh-tw":
                    case "zh-hk":
                    case "繁體中文":
                    case "1028":
                    case "zh-cht":
                    case "chinese (traditional)":
                    case "chinese traditional":
                    case "chinese (taiwan)":
                        return "zh-tw";

                    case "pt":
                    case "pt-br":
                    case "1046":
                    case "portuguese (brazil)":
                    case "portuguese":
                    case "brazilian portuguese":
                    case "português brasileiro":
                    case "português":
                        return "pt-BR";

                    // A bare "zh" is ambiguous between the two scripts and is handled here before
                    // the English fallback.
                    default:
                        // Check for Chinese language variations
                        if (lang == "zh")
                        {
                            // Default Chinese to Simplified Chinese
                            Logger.Debug("Ambiguous Chinese language code 'zh', defaulting to Simplified (zh-cn)");
                            return "zh-cn";
                        }
                        
                        Logger.Debug("Unknown Navisworks language: {Language}, defaulting to English", navisworksLanguage);
                        // Any other input, e.g. "nl-nl", falls back to "en" rather than failing.
                        return "en";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error mapping Navisworks language '{Language}', defaulting to English", navisworksLanguage);
                return "en";
            }
        }

        /// <summary>
        /// Gets supported languages
        /// </summary>
        /// <returns>Array of supported language codes</returns>
        public static string[] GetSupportedLanguages()
        {
            // Builds a new eleven-element array on each call, so a caller that changes the
            // returned array does not affect other callers.
            return new[] { "en", "de", "es", "fr", "it", "ja", "ko", "ru", "zh-cn", "zh-tw", "pt-BR" };
        }

        /// <summary>
        /// Checks if a language is supported
        /// </summary>
        /// <param name="languageCode">Language code to check</param>
        /// <returns>True if supported, false otherwise</returns>
        public static bool IsLanguageSupported(string languageCode)
        {
            // Null or empty input is never supported.
            if (string.IsNullOrEmpty(languageCode)) return false;
            var candidate = languageCode.Trim();
            // The comparison trims the input and ignores case, so "PT-br " matches "pt-BR" and
            // "ZH-CN" matches "zh-cn".
            return Array.Exists(GetSupportedLanguages(), supported => string.Equals(supported, candidate, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the display name for a language code
        /// </summary>
        /// <param name="languageCode">Language code</param>
        /// <returns>Display name or empty string if not found</returns>
        public static string GetLanguageDisplayName(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode)) return string.Empty;
            // Replaces the input with the casing used in the supported list, so "PT-BR" builds the
            // key "Language_pt-BR". An unsupported code is only trimmed.
            var normalized = Array.Find(GetSupportedLanguages(), supported => string.Equals(supported, languageCode.Trim(), StringComparison.OrdinalIgnoreCase)) ?? languageCode.Trim();
            // Example: "de" gives the resource key "Language_de".
            string key = $"Language_{normalized}";
            string localizedName = GetString(key);
            
            // GetString returns the key itself on a miss, so a result equal to the key means no
            // display name exists.
            if (string.IsNullOrEmpty(localizedName) || localizedName == key)
            {
                // The fallback returns the caller's original, untrimmed input, not the normalized
                // code.
                return languageCode; // Return the code as fallback
            }
            
            return localizedName;
        }
    }
}
