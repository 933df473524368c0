/*
 * Three settings, an integer terminal id and two strings, exposed through getters only; each falls
 * back to its DefaultSettingValue when nothing else sets it, and Default is the one synchronized
 * instance that all callers share.
 */
using System.Configuration;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring.Properties
{
    /// <summary>
    /// Application-scoped: the values come from the host program's config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public int TerminalId => (int)this[nameof(TerminalId)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string Directory => (string)this[nameof(Directory)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string Config => (string)this[nameof(Config)];
    }
}
