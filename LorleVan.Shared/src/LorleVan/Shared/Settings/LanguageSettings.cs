using NLog;
using System;
using System.Globalization;
using System.Linq;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Properties;

namespace LorleVan.Shared.Settings
{
    /// <summary>
    /// Handles language settings and preferences for LorleVan
    /// Language detection is based on Navisworks culture settings to ensure consistency with Navisworks UI
    /// </summary>
    public static class LanguageSettings
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets or sets the current language setting
        /// This will sync with Navisworks language on first run and persist user's choice
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                try
                {
                    var language = Properties.Settings.Default.Language;
                    
                    // If no language is set, use the detected Navisworks language
                    if (string.IsNullOrEmpty(language))
                    {
                        // An empty saved value is returned as the detected language but is not
                        // written back; the setting stays empty until something assigns
                        // CurrentLanguage.
                        var detectedLanguage = LocalizationHelper.GetNavisworksLanguage();
                        Logger.Debug("No saved language found, using detected language: {Language}", detectedLanguage);
                        return detectedLanguage;
                    }

                    return language;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error getting current language, defaulting to English");
                    // Any exception while reading settings or detecting the host language falls
                    // back to "en", so this getter never throws.
                    return "en";
                }
            }
            set
            {
                try
                {
                    // Null or empty input is ignored, leaving the saved setting and the active
                    // culture unchanged.
                    if (string.IsNullOrEmpty(value))
                    {
                        Logger.Warn("Attempted to set null or empty language");
                        return;
                    }

                    // Validate language is supported
                    if (!LocalizationHelper.IsLanguageSupported(value))
                    {
                        Logger.Warn("Unsupported language code: {Language}, defaulting to English", value);
                        // An unsupported code is replaced by "en" before saving, so the stored
                        // value is always empty or a supported code when set through this
                        // property.
                        value = "en";
                    }

                    // Save runs before SetCulture, so a culture failure is logged but the new
                    // value still stays persisted.
                    Properties.Settings.Default.Language = value;
                    Properties.Settings.Default.Save();
                    
                    // Apply the language change immediately
                    LocalizationHelper.SetCulture(value);
                    
                    Logger.Info("Language changed to: {Language}", value);
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so callers cannot tell from the setter
                    // whether the change took effect.
                    Logger.Error(ex, "Error setting language to: {Language}", value);
                }
            }
        }

        /// <summary>
        /// Initialize language settings on first run or when reset
        /// Always syncs with Navisworks culture settings to ensure UI consistency
        /// </summary>
        public static void InitializeLanguage()
        {
            try
            {
                Logger.Info("Initializing language settings");
                
                // Detect Navisworks language
                var navisworksLanguage = LocalizationHelper.GetNavisworksLanguage();
                Logger.Info("Detected Navisworks language: {Language}", navisworksLanguage);
                
                // Check if we have a saved preference
                var savedLanguage = Properties.Settings.Default.Language;
                Logger.Info("Saved language preference: {Language}", 
                    string.IsNullOrEmpty(savedLanguage) ? "None" : savedLanguage);

                // Language sync logic:
                // 1. If no saved preference, use Navisworks language
                // 2. If saved preference differs from Navisworks, update to Navisworks language
                // 3. If saved preference matches Navisworks, keep it
                // This ensures LorleVan always uses the same language as Navisworks UI
                var languageToUse = navisworksLanguage;
                
                // A differing saved language is logged and replaced by the detected one
                if (!string.IsNullOrEmpty(savedLanguage) && savedLanguage != navisworksLanguage)
                {
                    // This branch only logs; languageToUse is already the detected language, so a
                    // saved choice never survives initialization.
                    Logger.Info("Saved language '{SavedLanguage}' differs from detected '{DetectedLanguage}'. Using detected language to match Navisworks.", 
                        savedLanguage, navisworksLanguage);
                }
                
                // Set and save the language
                CurrentLanguage = languageToUse;
                
                Logger.Info("Language initialization completed. Active language: {Language}", 
                    LocalizationHelper.GetCurrentCultureCode());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error initializing language settings, defaulting to English");
                try
                {
                    // Only the culture is forced to English here; the saved setting is left as it
                    // was before the failure.
                    LocalizationHelper.SetCulture("en");
                }
                catch (Exception cultureEx)
                {
                    Logger.Error(cultureEx, "Failed to set default English culture");
                }
            }
        }

        /// <summary>
        /// Reset language to auto-detect from Navisworks
        /// Clears saved preference and forces re-detection from current Navisworks settings
        /// </summary>
        public static void ResetToAutoDetect()
        {
            try
            {
                Logger.Info("Resetting language to auto-detect");
                
                // Clear saved preference
                Properties.Settings.Default.Language = string.Empty;
                // The empty value is saved first, so the cleared preference persists even if
                // re-initialization then fails.
                Properties.Settings.Default.Save();
                
                // Force re-initialization which will detect from Navisworks
                InitializeLanguage();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error resetting language to auto-detect");
            }
        }

        /// <summary>
        /// Get language display name for UI
        /// </summary>
        public static string GetLanguageDisplayName(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
                return "Unknown";

            try
            {
                // CultureInfo throws for codes it does not recognize; the switch below then
                // supplies a native name, or the uppercased code for anything else.
                var cultureInfo = new CultureInfo(languageCode);
                return cultureInfo.DisplayName;
            }
            catch
            {
                // Fallback display names
                switch (languageCode.ToLowerInvariant())
                {
                    case "en": return "English";
                    case "de": return "Deutsch";
                    case "es": return "Español";
                    case "fr": return "Français";
                    case "it": return "Italiano";
                    case "ja": return "日本語";
                    case "ko": return "한국어";
                    case "ru": return "Русский";
                    case "zh-cn": return "简体中文";
                    case "zh-tw": return "繁體中文";
                    default: return languageCode.ToUpperInvariant();
                }
            }
        }

        /// <summary>
        /// Check if language was manually set by user (vs auto-detected)
        /// </summary>
        public static bool IsLanguageManuallySet()
        {
            try
            {
                var savedLanguage = Properties.Settings.Default.Language;
                // Because initialization always stores the detected language, this returns true
                // only while the host language differs from the last saved one, for example after
                // the host's language has changed.
                var navisworksLanguage = LocalizationHelper.GetNavisworksLanguage();
                
                // If saved language exists and differs from what Navisworks auto-detect would give
                return !string.IsNullOrEmpty(savedLanguage) && 
                       !string.Equals(savedLanguage, navisworksLanguage, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error checking if language is manually set");
                return false;
            }
        }
    }
}
