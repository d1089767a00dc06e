using System;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The Optos camera PC connector's settings as the settings page saves them.</summary>
    public static class OptosLocalConnectorSettings
    {
        /// <summary>Reads the toggle's saved value ("yes"/"false") into the app's switch.</summary>
        public static void LoadFrom(ApplicationDataContainer settings)
        {
            if (settings != null && settings.Values.TryGetValue("optoslocalconnector", out object stored) && stored is string text)
                App.aOptosLocalConnectorEnabled = string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether an Optos folder has been chosen on this PC.</summary>
        public static bool HasSavedFolder
        {
            get { return ConfigService.HasOptosLocalStoreGrant(); }
        }
    }

    /// <summary>The OptosAdvance connector's settings as the settings page saves them.</summary>
    public static class OptosAdvanceConnectorSettings
    {
        /// <summary>Reads the toggle's saved value ("yes"/"false") into the app's switch.</summary>
        public static void LoadFrom(ApplicationDataContainer settings)
        {
            if (settings != null && settings.Values.TryGetValue("optosadvanceconnector", out object stored) && stored is string text)
                App.aOptosAdvanceConnectorEnabled = string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether an OptosAdvance folder has been chosen on this PC.</summary>
        public static bool HasSavedFolder
        {
            get { return ConfigService.HasOptosAdvanceStoreGrant(); }
        }
    }

    /// <summary>Where the Optos camera PC's folder is, before the watcher has read it.</summary>
    public static class OptosLocalStorePath
    {
        /// <summary>The folder chosen on this PC, as recorded when it was chosen; empty when none was.</summary>
        public static string RecommendedStorePath
        {
            get { return ConfigService.GetOptosLocalStoreGrantPath() ?? string.Empty; }
        }
    }

    /// <summary>The OptosAdvance folder the settings card shows and offers.</summary>
    public static class OptosAdvanceConnectorSource
    {
        private static string sLookedStoreFolder;

        public static string StoreFolderToken
        {
            get { return ConfigService.OptosAdvanceStoreToken; }
        }

        /// <summary>Keeps the photo folder OptosAdvance's database names (the settings page's last look); null when it did not answer.</summary>
        public static void NoteLook(string storeFolder)
        {
            sLookedStoreFolder = string.IsNullOrWhiteSpace(storeFolder) ? null : storeFolder;
        }

        /// <summary>The folder the connector reads: the one it is watching, else the one chosen on this PC.</summary>
        public static string EffectiveStorePath
        {
            get
            {
                string watching = OptosAdvanceConnectorService.Instance.StorePath;
                return !string.IsNullOrEmpty(watching) ? watching : (ConfigService.GetOptosAdvanceStoreGrantPath() ?? string.Empty);
            }
        }

        /// <summary>Whether a folder has been chosen on this PC, so catch-up has somewhere to read.</summary>
        public static bool HasResolvableStoreFolder
        {
            get { return ConfigService.HasOptosAdvanceStoreGrant(); }
        }

        /// <summary>The folder OptosAdvance's database names, the one "Use this folder" takes.</summary>
        public static string RecommendedChooseFolderPath
        {
            get { return sLookedStoreFolder ?? string.Empty; }
        }

        /// <summary>The folder "Use this folder" opens: the one the database names, else the one in use.</summary>
        public static string NamedSubFolderPath(string from)
        {
            string path = sLookedStoreFolder ?? EffectiveStorePath;
            _ = App.AppendSupportDiagnosticAsync("optos-advance-use-named-folder", "from=" + (from ?? string.Empty) + " folder=" + path);
            return path;
        }

        /// <summary>Whether the chosen folder differs from the one this PC already holds a grant for.</summary>
        public static bool PathNeedsSaving(string path)
        {
            string granted = ConfigService.GetOptosAdvanceStoreGrantPath();
            return granted == null || !string.Equals(
                granted.TrimEnd('\\', '/'), (path ?? string.Empty).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Whether the Optos visits can be matched to patients yet (the View matches button).</summary>
    public static class OptosLocalMatchReport
    {
        /// <summary>True once the watcher has read the Optos database the matches come from.</summary>
        public static bool LatestReportExists()
        {
            return OptosLocalConnectorService.Instance.HasDatabase;
        }
    }

    /// <summary>The OptosAdvance catch-up's progress as the settings card reads it.</summary>
    public static class CatchUpProgressStore
    {
        /// <summary>True while a catch-up has started and not finished.</summary>
        public static bool LatestIsUnfinished()
        {
            OptosAdvanceCatchUpProgress progress = OptosAdvanceConnectorService.Instance.CurrentCatchUpProgress;
            return progress != null && !progress.Done;
        }
    }
}
