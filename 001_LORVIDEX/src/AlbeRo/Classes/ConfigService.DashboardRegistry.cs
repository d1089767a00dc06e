using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The DICOM registries as the connections dashboard reads and edits them: the automation rules and profiles, the
    /// worklist presets (the two built-in Unified presets always listed) and the active preset, and the local folders
    /// its support summaries read.
    /// </summary>
    public static partial class ConfigService
    {
        public const string BuiltInMwlPresetToday = "unified-patient-today";
        public const string BuiltInMwlPresetRecent = "unified-patient-recent";
        public const string CacheFolderName = "cache";

        /// <summary>The app's own folder inside its LocalState (the agent shares it).</summary>
        public static string ApplicationMainFolderPath => Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath);

        public static IReadOnlyList<DicomAutomationRule> GetRegisteredDicomAutomationRules()
        {
            lock (sDicomRegistryLock)
            {
                return (CurrentDicomSettings().AutomationRules ?? new List<DicomAutomationRule>()).ToList();
            }
        }

        public static IReadOnlyList<DicomAutomationProfile> GetRegisteredDicomAutomationProfiles()
        {
            lock (sDicomRegistryLock)
            {
                return (CurrentDicomSettings().AutomationProfiles ?? new List<DicomAutomationProfile>()).ToList();
            }
        }

        /// <summary>The worklist presets: the stored ones, and the built-in Unified presets when they are not stored.</summary>
        public static IReadOnlyList<DicomMwlPreset> GetRegisteredDicomMwlPresets()
        {
            lock (sDicomRegistryLock)
            {
                List<DicomMwlPreset> presets = (CurrentDicomSettings().MwlPresets ?? new List<DicomMwlPreset>()).Where(p => p != null).ToList();
                foreach (DicomMwlPreset builtIn in BuiltInMwlPresets())
                {
                    if (!presets.Any(p => string.Equals(p.PresetId, builtIn.PresetId, StringComparison.OrdinalIgnoreCase)))
                    {
                        presets.Insert(0, builtIn);
                    }
                }

                return presets;
            }
        }

        /// <summary>The preset the local worklist serves: the stored active one, else Unified Patient (today).</summary>
        public static string GetActiveDicomMwlPresetId()
        {
            string id = CurrentDicomSettings().ActiveMwlPresetId;
            return string.IsNullOrWhiteSpace(id) ? BuiltInMwlPresetToday : id.Trim();
        }

        /// <summary>Makes the preset active when it is listed and turned on; false otherwise.</summary>
        public static bool TrySetActiveDicomMwlPreset(string presetId)
        {
            DicomMwlPreset preset = GetRegisteredDicomMwlPresets()
                .FirstOrDefault(p => string.Equals(p.PresetId, presetId?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (preset == null || !preset.IsEnabled)
            {
                return false;
            }

            SetActiveDicomMwlPreset(preset.PresetId);
            return true;
        }

        /// <summary>
        /// Saves a custom preset made from a source preset: a new one starts with the source's calling-AE filters (and its
        /// source kind when none is given). False when the source preset is not listed.
        /// </summary>
        public static bool UpsertCustomDicomMwlPreset(DicomMwlPreset preset, string sourcePresetId)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.PresetId))
            {
                return false;
            }

            IReadOnlyList<DicomMwlPreset> presets = GetRegisteredDicomMwlPresets();
            DicomMwlPreset source = presets.FirstOrDefault(p => string.Equals(p.PresetId, sourcePresetId?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                return false;
            }

            bool isNew = !presets.Any(p => string.Equals(p.PresetId, preset.PresetId, StringComparison.OrdinalIgnoreCase));
            if (isNew && preset.CallingAeRules == null)
            {
                preset.CallingAeRules = (source.CallingAeRules ?? new List<DicomMwlCallingAeRule>())
                    .Where(rule => rule != null)
                    .Select(rule => new DicomMwlCallingAeRule
                    {
                        RuleId = rule.RuleId,
                        CallingAETitle = rule.CallingAETitle,
                        IsEnabled = rule.IsEnabled,
                        Modality = rule.Modality,
                        ScheduledStationAETitle = rule.ScheduledStationAETitle,
                        ScheduledStationName = rule.ScheduledStationName,
                        MaxResults = rule.MaxResults,
                        Notes = rule.Notes,
                    })
                    .ToList();
            }

            if (string.IsNullOrWhiteSpace(preset.SourceKind))
            {
                preset.SourceKind = source.SourceKind;
            }

            UpsertCustomDicomMwlPreset(preset);
            return true;
        }

        /// <summary>
        /// Saves a calling-AE filter on a preset (a built-in preset is stored first), replacing the filter it was edited
        /// from. False when the preset is not listed.
        /// </summary>
        public static bool UpsertDicomMwlCallingAeRule(string presetId, DicomMwlCallingAeRule rule, string previousRuleId)
        {
            DicomMwlPreset preset = GetRegisteredDicomMwlPresets()
                .FirstOrDefault(p => string.Equals(p.PresetId, presetId?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (preset == null || rule == null)
            {
                return false;
            }

            lock (sDicomRegistryLock)
            {
                DicomSettings settings = CurrentDicomSettings();
                List<DicomMwlPreset> stored = settings.MwlPresets ?? (settings.MwlPresets = new List<DicomMwlPreset>());
                if (!stored.Any(p => p != null && string.Equals(p.PresetId, preset.PresetId, StringComparison.OrdinalIgnoreCase)))
                {
                    stored.Add(preset);
                }

                if (!string.IsNullOrWhiteSpace(previousRuleId) && !string.Equals(previousRuleId, rule.RuleId, StringComparison.OrdinalIgnoreCase))
                {
                    preset.CallingAeRules?.RemoveAll(r => r != null && string.Equals(r.RuleId, previousRuleId.Trim(), StringComparison.OrdinalIgnoreCase));
                }
            }

            UpsertDicomMwlCallingAeRule(preset.PresetId, rule);
            return true;
        }

        /// <summary>Saves an automation profile, replacing the one stored under the previous id.</summary>
        public static DicomAutomationProfile UpsertRegisteredDicomAutomationProfile(DicomAutomationProfile profile, string previousProfileId)
        {
            RemoveRenamed(previousProfileId, profile?.ProfileId, settings => settings.AutomationProfiles, p => p.ProfileId, DICOM_AUTOMATION_PROFILES_TOKEN);
            return UpsertRegisteredDicomAutomationProfile(profile);
        }

        /// <summary>Saves an automation rule, replacing the one stored under the previous id.</summary>
        public static DicomAutomationRule UpsertRegisteredDicomAutomationRule(DicomAutomationRule rule, string previousRuleId)
        {
            RemoveRenamed(previousRuleId, rule?.RuleId, settings => settings.AutomationRules, r => r.RuleId, DICOM_AUTOMATION_RULES_TOKEN);
            return UpsertRegisteredDicomAutomationRule(rule);
        }

        private static void RemoveRenamed<T>(string previousId, string newId, Func<DicomSettings, List<T>> list, Func<T, string> idOf, string key)
            where T : class
        {
            if (string.IsNullOrWhiteSpace(previousId) || string.Equals(previousId.Trim(), newId?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            lock (sDicomRegistryLock)
            {
                List<T> items = list(CurrentDicomSettings());
                if (items != null && items.RemoveAll(item => item != null && string.Equals(idOf(item), previousId.Trim(), StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    SaveList(key, items);
                }
            }
        }

        /// <summary>The built-in presets: the Unified patients of today, and of the recent days.</summary>
        private static IEnumerable<DicomMwlPreset> BuiltInMwlPresets()
        {
            yield return new DicomMwlPreset { PresetId = BuiltInMwlPresetToday, DisplayName = "Unified Patient (Today)", IsEnabled = true, SourceKind = "unified-patient" };
            yield return new DicomMwlPreset { PresetId = BuiltInMwlPresetRecent, DisplayName = "Unified Patient (Recent)", IsEnabled = true, SourceKind = "unified-patient" };
        }

        /// <summary>Whether the online (cloud) resources a wrapped-worklist exchange publishes to may be used: a signed-in session.</summary>
        public static Task<PublishResourceStatus> GetPublishResourceStatusAsync()
        {
            return Task.FromResult(new PublishResourceStatus { OnlineEnabled = App.aMobileServiceUser != null });
        }

        /// <summary>The folders of this workstation's local mode (its retained DICOM store, its diagnostics).</summary>
        public static Task<LocalModeExternalArg> GetLocalModeExternalArg()
        {
            return Task.FromResult(new LocalModeExternalArg(ApplicationMainFolderPath));
        }
    }

    public sealed class PublishResourceStatus
    {
        public bool OnlineEnabled { get; set; }
    }

    /// <summary>This workstation's local-mode folders, under the app's own folder.</summary>
    public sealed class LocalModeExternalArg
    {
        private readonly string mRoot;

        public LocalModeExternalArg(string root)
        {
            mRoot = root;
        }

        public LocalModeReportDirs GetReportDirs()
        {
            return new LocalModeReportDirs
            {
                RetainedRoot = Path.Combine(mRoot, App.aDicomStorePath),
                DiagnosticsRoot = Path.Combine(mRoot, App.aDiagnosticsPath),
            };
        }
    }

    public sealed class LocalModeReportDirs
    {
        public string RetainedRoot { get; set; }
        public string DiagnosticsRoot { get; set; }
    }
}
