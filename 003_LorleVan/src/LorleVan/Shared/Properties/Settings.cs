using System.Configuration;

namespace LorleVan.Shared.Properties
{
    /// <summary>
    /// The user-scoped settings of the shared library (the settings designer's class, written by hand).
    /// Holds the values the sign-in, the local-AI settings and the language settings keep between runs.
    /// </summary>
    public sealed partial class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string RefreshToken { get => (string)this[nameof(RefreshToken)]; set => this[nameof(RefreshToken)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Email { get => (string)this[nameof(Email)]; set => this[nameof(Email)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Language { get => (string)this[nameof(Language)]; set => this[nameof(Language)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SelectedLocalModelId { get => (string)this[nameof(SelectedLocalModelId)]; set => this[nameof(SelectedLocalModelId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SelectedLocalModelName { get => (string)this[nameof(SelectedLocalModelName)]; set => this[nameof(SelectedLocalModelName)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SidecarPort { get => (int)this[nameof(SidecarPort)]; set => this[nameof(SidecarPort)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ModelCatalogEtag { get => (string)this[nameof(ModelCatalogEtag)]; set => this[nameof(ModelCatalogEtag)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastCatalogFetchUtc { get => (string)this[nameof(LastCatalogFetchUtc)]; set => this[nameof(LastCatalogFetchUtc)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastModificationSyncUtc { get => (string)this[nameof(LastModificationSyncUtc)]; set => this[nameof(LastModificationSyncUtc)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastKnownSubscriptionTier { get => (string)this[nameof(LastKnownSubscriptionTier)]; set => this[nameof(LastKnownSubscriptionTier)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastKnownSubscriptionTierFetchedUtc { get => (string)this[nameof(LastKnownSubscriptionTierFetchedUtc)]; set => this[nameof(LastKnownSubscriptionTierFetchedUtc)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoFallbackToServer { get => (bool)this[nameof(AutoFallbackToServer)]; set => this[nameof(AutoFallbackToServer)] = value; }
    }
}
