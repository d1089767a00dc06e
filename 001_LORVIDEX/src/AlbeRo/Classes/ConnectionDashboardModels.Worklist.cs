using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AlbeRo.Models
{
    public partial class ConnectionDashboardRow
    {
        /// <summary>The row's identity: its AE title for a saved remote AE, else its kind ("local-listener", "optos-local" ...).</summary>
        public string Id => string.IsNullOrWhiteSpace(SourceAETitle) ? Kind : SourceAETitle.Trim();
    }

    public partial class ConnectionDashboardSnapshot
    {
        public IList<ConnectionDashboardMwlPresetRow> MwlPresets { get; set; }
        public MwlProviderSetupProfile MwlProviderSetupProfile { get; set; }
        public ConnectionDashboardReceiverSetup ReceiverSetup { get; set; }
        public IList<ConnectionDashboardWorklistInstrumentRow> WorklistInstrumentRows { get; set; }
        public IList<DicomTrafficEventRow> TrafficEvents { get; set; }
        public IList<DicomTrafficEventRow> QueueTrafficEvents { get; set; }
    }

    public partial class ConnectionDashboardWorklistLeftOutRow : INotifyPropertyChanged
    {
        private string mPatientIdText;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The patient's chart in the app.</summary>
        public Guid PatientGuid { get; set; }
        public string PatientName { get; set; }
        public string BornText { get; set; }
        public string DetailText { get; set; }

        /// <summary>The Patient ID typed on the row (saved to the chart by the dashboard).</summary>
        public string PatientIdText
        {
            get => mPatientIdText;
            set
            {
                if (!string.Equals(mPatientIdText, value, StringComparison.Ordinal))
                {
                    mPatientIdText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PatientIdText)));
                }
            }
        }
    }

    /// <summary>A worklist preset as the worklist tab lists it, with its calling-AE filters.</summary>
    public class ConnectionDashboardMwlPresetRow
    {
        public string PresetId { get; set; }
        public string DisplayName { get; set; }
        public bool IsEnabled { get; set; }
        public string SourceKind { get; set; }
        public int MaxEntries { get; set; }
        public string Notes { get; set; }
        public bool IsActive { get; set; }
        public bool IsBuiltIn { get; set; }
        public string SummaryText { get; set; }
        public IList<ConnectionDashboardMwlCallingAeRuleRow> CallingAeRules { get; set; } = new List<ConnectionDashboardMwlCallingAeRuleRow>();
    }

    /// <summary>A device that asked this workstation for its worklist.</summary>
    public class ConnectionDashboardWorklistInstrumentRow
    {
        public string Name { get; set; }
        public string CallingAETitle { get; set; }
        public string Modality { get; set; }
        public string LastSeenText { get; set; }
        public string DetailText { get; set; }
    }

    /// <summary>What a device is told to send to: this workstation's receiver AE title, address and port.</summary>
    public class ConnectionDashboardReceiverSetup
    {
        public string AETitle { get; set; }
        public string Address { get; set; }
        public string Port { get; set; }
        public bool IsListening { get; set; }
        public string StatusText { get; set; }
    }

    /// <summary>How a device (or its IT) sets up asking this workstation for the worklist, and the steps to copy for them.</summary>
    public class MwlProviderSetupProfile
    {
        public string Title { get; set; }
        public StatusKind StatusKind { get; set; }
        public string StatusLabel { get; set; }
        public string AETitle { get; set; }
        public string Address { get; set; }
        public string Port { get; set; }
        public string ActivePresetText { get; set; }
        public IList<string> Steps { get; set; } = new List<string>();
        public string CopyInstructionsText { get; set; }
    }

    /// <summary>A worklist preset with the query view saved for it: which rows it shows and in what order.</summary>
    public class WorklistPresetDefinition
    {
        public string PresetId { get; set; }
        public bool IsBuiltIn { get; set; }
        public string Name { get; set; }
        /// <summary>"all", "prior-study", "remote-lookup" or "modality-worklist".</summary>
        public string Kind { get; set; }
        public bool Visible { get; set; } = true;
        /// <summary>Rows scheduled longer ago than this many days are not shown; 0 for no limit.</summary>
        public int CloseAfterDays { get; set; }
        public string SortBy { get; set; }
        public string Modality { get; set; }
        public string Physician { get; set; }
        public string Accession { get; set; }
        public string StudyDescription { get; set; }
        public string PatientId { get; set; }
    }

    /// <summary>The query view editor's fields (bound two-way by the editor dialog).</summary>
    public class WorklistPresetEditorDraft : INotifyPropertyChanged
    {
        private string mName;
        private string mKind;
        private bool mVisible = true;
        private string mCloseAfterDaysText;
        private string mSortBy;
        private string mModality;
        private string mPhysician;
        private string mAccession;
        private string mStudyDescription;
        private string mPatientId;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get => mName; set => Set(ref mName, value); }
        public string Kind { get => mKind; set => Set(ref mKind, value); }
        public bool Visible { get => mVisible; set => Set(ref mVisible, value); }
        public string CloseAfterDaysText { get => mCloseAfterDaysText; set => Set(ref mCloseAfterDaysText, value); }
        public string SortBy { get => mSortBy; set => Set(ref mSortBy, value); }
        public string Modality { get => mModality; set => Set(ref mModality, value); }
        public string Physician { get => mPhysician; set => Set(ref mPhysician, value); }
        public string Accession { get => mAccession; set => Set(ref mAccession, value); }
        public string StudyDescription { get => mStudyDescription; set => Set(ref mStudyDescription, value); }
        public string PatientId { get => mPatientId; set => Set(ref mPatientId, value); }

        public static WorklistPresetEditorDraft From(WorklistPresetDefinition preset)
        {
            return new WorklistPresetEditorDraft
            {
                Name = preset?.Name,
                Kind = string.IsNullOrWhiteSpace(preset?.Kind) ? "all" : preset.Kind,
                Visible = preset?.Visible ?? true,
                CloseAfterDaysText = preset != null && preset.CloseAfterDays > 0 ? preset.CloseAfterDays.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                SortBy = preset?.SortBy,
                Modality = preset?.Modality,
                Physician = preset?.Physician,
                Accession = preset?.Accession,
                StudyDescription = preset?.StudyDescription,
                PatientId = preset?.PatientId,
            };
        }

        /// <summary>The preset with the edited view (the preset's id kept; an unreadable day count is no limit).</summary>
        public WorklistPresetDefinition ToDefinition(WorklistPresetDefinition preset)
        {
            int.TryParse(CloseAfterDaysText?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int days);
            return new WorklistPresetDefinition
            {
                PresetId = preset?.PresetId,
                IsBuiltIn = preset?.IsBuiltIn ?? false,
                Name = string.IsNullOrWhiteSpace(Name) ? preset?.Name : Name.Trim(),
                Kind = string.IsNullOrWhiteSpace(Kind) ? "all" : Kind.Trim(),
                Visible = Visible,
                CloseAfterDays = Math.Max(0, days),
                SortBy = Trimmed(SortBy),
                Modality = Trimmed(Modality),
                Physician = Trimmed(Physician),
                Accession = Trimmed(Accession),
                StudyDescription = Trimmed(StudyDescription),
                PatientId = Trimmed(PatientId),
            };
        }

        private static string Trimmed(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
