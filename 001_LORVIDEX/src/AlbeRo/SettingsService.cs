namespace AlbeRo
{
    /// <summary>
    /// Settings about the settings themselves, kept with the app's other settings (App's LocalSettings):
    /// whether the connector switches have been moved over from the old settings page.
    /// </summary>
    public sealed class SettingsService
    {
        private const string DidMigrateFromSettingsKey = "didmigratefromsettings";

        private static readonly SettingsService sInstance = new SettingsService();

        public static SettingsService Instance
        {
            get { return sInstance; }
        }

        /// <summary>True once the user has set a connector on the settings page (the old settings no longer apply).</summary>
        public bool DidMigrateFromSettings
        {
            get { return bool.TryParse(App.ReadSettingText(DidMigrateFromSettingsKey), out bool done) && done; }
            set { App.WriteSettingText(DidMigrateFromSettingsKey, value ? "true" : "false"); }
        }
    }
}
