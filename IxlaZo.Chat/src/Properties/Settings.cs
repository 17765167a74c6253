/*
 * Exposes per-user settings through one shared instance whose properties read and write the base
 * class's name-keyed store.
 */
using System.Configuration;

namespace IxlaZo.Chat.Properties
{
    /// <summary>The chat plug-in's per-user settings (user.config through ApplicationSettingsBase).</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Reads false until a user value has been saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")] public bool OverwriteWebGroupsOnUpdate { get => (bool)this[nameof(OverwriteWebGroupsOnUpdate)]; set => this[nameof(OverwriteWebGroupsOnUpdate)] = value; }
    }
}
