/*
 * Declares the per-user settings over ApplicationSettingsBase. Every property reads and writes the
 * base indexer under nameof itself, so each stored key is exactly the property name, lower-case
 * first letters included. Changes stay in memory until Save is called on the instance, and Default
 * is the one instance callers share. Each default is written as a string and converted to the
 * property's type when the value is first read.
 */
using System.Configuration;

namespace LorleVan.Shared.Properties
{
    /// <summary>
    /// The shared library's per-user settings (user.config through ApplicationSettingsBase). Empty strings and
    /// zero mean "not set"; clashTitleScope starts negative so the legacy allowGroupRename flag decides.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized flags this instance as thread-safe and returns the same object, so the cast
        /// holds. The static initializer builds it once.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each getter casts the stored object directly, so the DefaultSettingValue text must
        /// convert to the property type: "0" becomes int 0 and "False" becomes bool false.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string Language { get => (string)this[nameof(Language)]; set => this[nameof(Language)] = value; }
        /// <summary>
        /// The model id and name are separate keys, and nothing here keeps them in step.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string SelectedLocalModelId { get => (string)this[nameof(SelectedLocalModelId)]; set => this[nameof(SelectedLocalModelId)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string SelectedLocalModelName { get => (string)this[nameof(SelectedLocalModelName)]; set => this[nameof(SelectedLocalModelName)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string ModelCatalogEtag { get => (string)this[nameof(ModelCatalogEtag)]; set => this[nameof(ModelCatalogEtag)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")] public int SidecarPort { get => (int)this[nameof(SidecarPort)]; set => this[nameof(SidecarPort)] = value; }
        /// <summary>
        /// Timestamps are plain strings rather than DateTime settings, so each reader parses
        /// whatever format its writer chose.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string LastCatalogFetchUtc { get => (string)this[nameof(LastCatalogFetchUtc)]; set => this[nameof(LastCatalogFetchUtc)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string LastModificationSyncUtc { get => (string)this[nameof(LastModificationSyncUtc)]; set => this[nameof(LastModificationSyncUtc)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string LastKnownSubscriptionTier { get => (string)this[nameof(LastKnownSubscriptionTier)]; set => this[nameof(LastKnownSubscriptionTier)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string LastKnownSubscriptionTierFetchedUtc { get => (string)this[nameof(LastKnownSubscriptionTierFetchedUtc)]; set => this[nameof(LastKnownSubscriptionTierFetchedUtc)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool AutoFallbackToServer { get => (bool)this[nameof(AutoFallbackToServer)]; set => this[nameof(AutoFallbackToServer)] = value; }
        /// <summary>
        /// Holds a whole preset collection in one string value. Its encoding belongs to the code
        /// that writes it, not to this class.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string ClashGroupingPresets { get => (string)this[nameof(ClashGroupingPresets)]; set => this[nameof(ClashGroupingPresets)] = value; }
        /// <summary>
        /// Pane widths are ints, so a layout reads 0 until a width has been saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")] public int ClashGroupingTestsPaneWidth { get => (int)this[nameof(ClashGroupingTestsPaneWidth)]; set => this[nameof(ClashGroupingTestsPaneWidth)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string SearchSetPresets { get => (string)this[nameof(SearchSetPresets)]; set => this[nameof(SearchSetPresets)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")] public int SearchSetPresetsPaneWidth { get => (int)this[nameof(SearchSetPresetsPaneWidth)]; set => this[nameof(SearchSetPresetsPaneWidth)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string PropertyMappingConfig { get => (string)this[nameof(PropertyMappingConfig)]; set => this[nameof(PropertyMappingConfig)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string RefreshToken { get => (string)this[nameof(RefreshToken)]; set => this[nameof(RefreshToken)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string Email { get => (string)this[nameof(Email)]; set => this[nameof(Email)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string LastChosenProjectId { get => (string)this[nameof(LastChosenProjectId)]; set => this[nameof(LastChosenProjectId)] = value; }
        /// <summary>
        /// Lower-case names are keys too. Renaming any property here changes its stored key, so
        /// values saved under the old name are no longer read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string mixedIncludedStandards { get => (string)this[nameof(mixedIncludedStandards)]; set => this[nameof(mixedIncludedStandards)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool SyncRecommendedPriority { get => (bool)this[nameof(SyncRecommendedPriority)]; set => this[nameof(SyncRecommendedPriority)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool SyncRecommendedStatus { get => (bool)this[nameof(SyncRecommendedStatus)]; set => this[nameof(SyncRecommendedStatus)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool SyncRecommendedContact { get => (bool)this[nameof(SyncRecommendedContact)]; set => this[nameof(SyncRecommendedContact)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool AddSyncComment { get => (bool)this[nameof(AddSyncComment)]; set => this[nameof(AddSyncComment)] = value; }
        /// <summary>
        /// This is the only string default in the class that is not empty.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Name")] public string SyncContactType { get => (string)this[nameof(SyncContactType)]; set => this[nameof(SyncContactType)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string SyncCommentText { get => (string)this[nameof(SyncCommentText)]; set => this[nameof(SyncCommentText)] = value; }
        /// <summary>
        /// Stored as a single string, like PriorityMappings below, with an empty default.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")] public string StatusMappings { get => (string)this[nameof(StatusMappings)]; set => this[nameof(StatusMappings)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string PriorityMappings { get => (string)this[nameof(PriorityMappings)]; set => this[nameof(PriorityMappings)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string selectedNamingStandardName { get => (string)this[nameof(selectedNamingStandardName)]; set => this[nameof(selectedNamingStandardName)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")] public int selectedNamingSampleIndex { get => (int)this[nameof(selectedNamingSampleIndex)]; set => this[nameof(selectedNamingSampleIndex)] = value; }
        [UserScopedSetting, DefaultSettingValue("")] public string TargetLanguage { get => (string)this[nameof(TargetLanguage)]; set => this[nameof(TargetLanguage)] = value; }
        /// <summary>
        /// These flags, through reviewTitlesBeforeApply, read false until the user saves another
        /// value.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool newClashesOnly { get => (bool)this[nameof(newClashesOnly)]; set => this[nameof(newClashesOnly)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool canIncludeCompleted { get => (bool)this[nameof(canIncludeCompleted)]; set => this[nameof(canIncludeCompleted)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool includeClashTitle { get => (bool)this[nameof(includeClashTitle)]; set => this[nameof(includeClashTitle)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool includeClashTestName { get => (bool)this[nameof(includeClashTestName)]; set => this[nameof(includeClashTestName)] = value; }
        [UserScopedSetting, DefaultSettingValue("False")] public bool reviewTitlesBeforeApply { get => (bool)this[nameof(reviewTitlesBeforeApply)]; set => this[nameof(reviewTitlesBeforeApply)] = value; }
        /// <summary>
        /// Raw int codes. The meaning of each value lives in the code that reads them.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")] public int SelectedUpdatePreviousRadioButton { get => (int)this[nameof(SelectedUpdatePreviousRadioButton)]; set => this[nameof(SelectedUpdatePreviousRadioButton)] = value; }
        [UserScopedSetting, DefaultSettingValue("0")] public int updateClashOption { get => (int)this[nameof(updateClashOption)]; set => this[nameof(updateClashOption)] = value; }
        /// <summary>
        /// This is the only negative default in the class.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("-1")] public int clashTitleScope { get => (int)this[nameof(clashTitleScope)]; set => this[nameof(clashTitleScope)] = value; }
        /// <summary>
        /// Because this defaults to False, a user who never set either value gets the False branch
        /// of the legacy flag.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool allowGroupRename { get => (bool)this[nameof(allowGroupRename)]; set => this[nameof(allowGroupRename)] = value; }
    }
}
