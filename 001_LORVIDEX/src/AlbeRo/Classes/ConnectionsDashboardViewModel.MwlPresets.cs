using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The worklist tab's editors: the worklist presets (clone, save, delete, make active), their calling-AE filters,
    /// the saved query view of a preset, and giving a left-out patient its Patient ID.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        public string MwlPresetDisplayName
        {
            get => mMwlPresetDisplayName;
            set
            {
                if (SetProperty(ref mMwlPresetDisplayName, value))
                {
                    OnPropertyChanged(nameof(CanSaveMwlPreset));
                }
            }
        }

        public bool MwlPresetEnabled
        {
            get => mMwlPresetEnabled;
            set => SetProperty(ref mMwlPresetEnabled, value);
        }

        public string MwlPresetMaxEntries
        {
            get => mMwlPresetMaxEntries;
            set => SetProperty(ref mMwlPresetMaxEntries, value);
        }

        public string MwlPresetNotes
        {
            get => mMwlPresetNotes;
            set => SetProperty(ref mMwlPresetNotes, value);
        }

        public string MwlCallingAeRuleCallingAeTitle
        {
            get => mMwlCallingAeRuleCallingAeTitle;
            set
            {
                if (SetProperty(ref mMwlCallingAeRuleCallingAeTitle, value))
                {
                    OnPropertyChanged(nameof(CanSaveMwlCallingAeRule));
                }
            }
        }

        public bool MwlCallingAeRuleEnabled
        {
            get => mMwlCallingAeRuleEnabled;
            set => SetProperty(ref mMwlCallingAeRuleEnabled, value);
        }

        public string MwlCallingAeRuleModality
        {
            get => mMwlCallingAeRuleModality;
            set => SetProperty(ref mMwlCallingAeRuleModality, value);
        }

        public string MwlCallingAeRuleStationAeTitle
        {
            get => mMwlCallingAeRuleStationAeTitle;
            set => SetProperty(ref mMwlCallingAeRuleStationAeTitle, value);
        }

        public string MwlCallingAeRuleStationName
        {
            get => mMwlCallingAeRuleStationName;
            set => SetProperty(ref mMwlCallingAeRuleStationName, value);
        }

        public string MwlCallingAeRuleMaxResults
        {
            get => mMwlCallingAeRuleMaxResults;
            set => SetProperty(ref mMwlCallingAeRuleMaxResults, value);
        }

        public string MwlCallingAeRuleNotes
        {
            get => mMwlCallingAeRuleNotes;
            set => SetProperty(ref mMwlCallingAeRuleNotes, value);
        }

        /// <summary>A custom preset (or a clone of a built-in one) with a name can be saved.</summary>
        public bool CanSaveMwlPreset =>
            !IsLoading && !IsSavingMwlPreset && SelectedMwlPreset != null && NormalizeDetailValue(MwlPresetDisplayName) != null
            && (mEditingMwlPresetId == null || !SelectedMwlPreset.IsBuiltIn || !string.Equals(mEditingMwlPresetId, SelectedMwlPreset.PresetId, StringComparison.OrdinalIgnoreCase));

        /// <summary>Built-in presets are kept; a custom one may be deleted.</summary>
        public bool CanDeleteMwlPreset => !IsLoading && !IsSavingMwlPreset && SelectedMwlPreset != null && !SelectedMwlPreset.IsBuiltIn;

        public bool CanSaveMwlCallingAeRule =>
            !IsLoading && !IsSavingMwlCallingAeRule && SelectedMwlPreset != null && NormalizeDetailValue(MwlCallingAeRuleCallingAeTitle) != null;

        public bool CanDeleteMwlCallingAeRule =>
            !IsLoading && !IsSavingMwlCallingAeRule && SelectedMwlPreset != null && !string.IsNullOrWhiteSpace(SelectedMwlCallingAeRule?.RuleId);

        /// <summary>Fills the preset editor from a preset (a built-in one is edited as a clone).</summary>
        private void LoadMwlPresetEditor(ConnectionDashboardMwlPresetRow preset)
        {
            mEditingMwlPresetId = preset == null || preset.IsBuiltIn ? null : preset.PresetId;
            MwlPresetDisplayName = preset?.DisplayName;
            MwlPresetEnabled = preset?.IsEnabled ?? true;
            MwlPresetMaxEntries = preset != null && preset.MaxEntries > 0 ? preset.MaxEntries.ToString(CultureInfo.InvariantCulture) : null;
            MwlPresetNotes = preset?.Notes;
        }

        /// <summary>Starts a copy of the selected preset: saving makes a new custom preset from it.</summary>
        public void StartCloneMwlPreset()
        {
            if (SelectedMwlPreset == null)
            {
                return;
            }

            mEditingMwlPresetId = null;
            MwlPresetDisplayName = (SelectedMwlPreset.DisplayName ?? SelectedMwlPreset.PresetId) + " (copy)";
            MwlPresetEnabled = true;
            OnPropertyChanged(nameof(CanSaveMwlPreset));
            WorklistActionDetail = "Name the copy of " + (SelectedMwlPreset.DisplayName ?? SelectedMwlPreset.PresetId) + ", then save it.";
        }

        /// <summary>Selects the preset with this id (after a save), when it is listed.</summary>
        private void SelectMwlPreset(string presetId)
        {
            ConnectionDashboardMwlPresetRow preset = MwlPresets.FirstOrDefault(row => string.Equals(row?.PresetId, presetId, StringComparison.OrdinalIgnoreCase));
            if (preset != null)
            {
                SelectedMwlPreset = preset;
            }
        }

        /// <summary>Fills the calling-AE filter editor from a filter (null starts a new one).</summary>
        private void LoadMwlCallingAeRuleEditor(ConnectionDashboardMwlCallingAeRuleRow rule)
        {
            mEditingMwlCallingAeRuleId = rule?.RuleId;
            MwlCallingAeRuleCallingAeTitle = rule?.CallingAETitle;
            MwlCallingAeRuleEnabled = rule?.IsEnabled ?? true;
            MwlCallingAeRuleModality = rule?.Modality;
            MwlCallingAeRuleStationAeTitle = rule?.ScheduledStationAETitle;
            MwlCallingAeRuleStationName = rule?.ScheduledStationName;
            MwlCallingAeRuleMaxResults = rule != null && rule.MaxResults > 0 ? rule.MaxResults.ToString(CultureInfo.InvariantCulture) : null;
            MwlCallingAeRuleNotes = rule?.Notes;
        }

        /// <summary>Clears the calling-AE filter editor for a new filter on the selected preset.</summary>
        public void StartNewMwlCallingAeRule()
        {
            if (mSelectedMwlCallingAeRule != null)
            {
                mSelectedMwlCallingAeRule = null;
                OnPropertyChanged(nameof(SelectedMwlCallingAeRule));
                OnPropertyChanged(nameof(CanDeleteMwlCallingAeRule));
            }

            LoadMwlCallingAeRuleEditor(null);
        }

        /// <summary>Selects the calling-AE filter with this id on the selected preset (after a save).</summary>
        private void SelectMwlCallingAeRule(string ruleId)
        {
            ConnectionDashboardMwlCallingAeRuleRow rule = MwlCallingAeRules.FirstOrDefault(row => string.Equals(row?.RuleId, ruleId, StringComparison.OrdinalIgnoreCase));
            if (rule != null)
            {
                SelectedMwlCallingAeRule = rule;
            }
        }

        /// <summary>Makes the selected preset the one the local worklist serves.</summary>
        internal async Task ApplySelectedMwlPresetAsync()
        {
            ConnectionDashboardMwlPresetRow preset = SelectedMwlPreset;
            if (preset == null || IsWorklistBusy)
            {
                return;
            }

            IsWorklistBusy = true;
            LoadError = null;
            WorklistActionDetail = "Using worklist preset " + (preset.DisplayName ?? preset.PresetId) + ".";
            try
            {
                ConnectionDashboardMwlPresetActionResult result = await mConnectionDashboardService.SetActiveMwlPresetAsync(preset.PresetId);
                WorklistActionDetail = result?.Detail ?? "Worklist preset change finished.";
                if (result?.Succeeded == true)
                {
                    mWorklistActivePresetId = result.PresetId ?? preset.PresetId;
                }
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistActionDetail = "Worklist preset change failed: " + ex.Message;
            }
            finally
            {
                IsWorklistBusy = false;
            }

            await RefreshAsync();
            SelectMwlPreset(preset.PresetId);
        }

        /// <summary>Reads the worklist registries afresh from the stored settings and reloads the dashboard.</summary>
        public void ReloadWorklistRules()
        {
            _ = ReloadWorklistRulesAsync();
        }

        private async Task ReloadWorklistRulesAsync()
        {
            try
            {
                await ConfigService.LoadDicomSettings();
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
            }
        }

        /// <summary>Gives a patient the worklist left out (no Patient ID) the Patient ID typed on its row.</summary>
        internal async Task AddWorklistPatientIdAsync(ConnectionDashboardWorklistLeftOutRow row)
        {
            if (row == null || !CanSaveWorklistPatientId)
            {
                return;
            }

            if (NormalizeDetailValue(row.PatientIdText) == null)
            {
                WorklistActionDetail = "Type the Patient ID for " + (row.PatientName ?? "the patient") + " first.";
                return;
            }

            IsWorklistBusy = true;
            LoadError = null;
            try
            {
                ConnectionDashboardMwlPresetActionResult result = await mConnectionDashboardService.AddWorklistPatientIdAsync(row.PatientGuid, row.PatientIdText.Trim());
                WorklistActionDetail = result?.Detail ?? "The Patient ID was saved.";
                if (result?.Succeeded == true)
                {
                    await RefreshAsync();
                }
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistActionDetail = "The Patient ID could not be saved: " + ex.Message;
            }
            finally
            {
                IsWorklistBusy = false;
            }
        }

        // The saved query view of a preset ("Query View Settings").
        /// <summary>The selected preset with the query view saved for it.</summary>
        public WorklistPresetDefinition SelectedWorklistPreset =>
            SelectedMwlPreset == null ? null : WorklistPresetViewStore.Load(SelectedMwlPreset);

        /// <summary>An editable copy of the selected preset's query view, for the editor dialog.</summary>
        public WorklistPresetEditorDraft CreatePresetEditorDraft()
        {
            return WorklistPresetEditorDraft.From(SelectedWorklistPreset);
        }

        /// <summary>Saves the edited query view of the preset and shows the worklist through it.</summary>
        public void ApplyEditedPreset(WorklistPresetDefinition preset, WorklistPresetEditorDraft draft)
        {
            if (preset == null || draft == null)
            {
                return;
            }

            WorklistPresetDefinition edited = draft.ToDefinition(preset);
            WorklistPresetViewStore.Save(edited);
            if (!preset.IsBuiltIn && SelectedMwlPreset != null && string.Equals(SelectedMwlPreset.PresetId, preset.PresetId, StringComparison.OrdinalIgnoreCase))
            {
                MwlPresetDisplayName = edited.Name;
                MwlPresetEnabled = edited.Visible;
                if (CanSaveMwlPreset)
                {
                    _ = SaveMwlPresetAsync();
                }
            }

            OnPropertyChanged(nameof(SelectedWorklistPreset));
            OnPropertyChanged(nameof(VisibleWorklistRows));
            WorklistActionDetail = "Saved the view of " + (edited.Name ?? edited.PresetId) + ".";
        }

        /// <summary>The worklist rows as the selected preset's saved view shows them (filtered and sorted).</summary>
        public IList<ConnectionDashboardWorklistRow> VisibleWorklistRows => WorklistPresetViewStore.Apply(SelectedWorklistPreset, WorklistRows);
    }
}
