using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlbeRo.Models;
using LORVIDEX.Core.Connections;
using Windows.UI.Xaml;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The dashboard's state the other pieces read and set: the fields behind their properties, the snapshot's
    /// lists (connections, worklist, presets, rules), the selected rows, the active tab and what each button may do now.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        // The helper card (agent status, auto sign-in, crash reports).
        private StatusKind mAgentStatusKind;
        private string mAgentStatusLabel;
        private string mAgentStatusDetail;
        private string mAgentStatusUpdatedText;
        private string mAgentSetupActionLabel;
        private string mAgentSetupDetail;
        private string mAgentAutoSignInText;
        private Visibility mAgentAutoSignInVisibility = Visibility.Collapsed;
        private Visibility mAgentAutoSignInSetupVisibility = Visibility.Collapsed;
        private bool mAgentAutoSignInSetupEnabled = true;
        private string mAgentAutoSignInSetupStatus;
        private Visibility mAgentAutoSignInSetupStatusVisibility = Visibility.Collapsed;
        private string mAgentCrashReportsText;
        private Visibility mAgentCrashReportsVisibility = Visibility.Collapsed;
        private Visibility mAgentCrashReportsSetupVisibility = Visibility.Collapsed;
        private bool mAgentCrashReportsSetupEnabled = true;
        private string mAgentCrashReportsSetupStatus;
        private Visibility mAgentCrashReportsSetupStatusVisibility = Visibility.Collapsed;
        private bool mAgentRetainedInboxAvailable;
        private int mAgentPendingFileCount;
        private int mAgentAppLocalStateInboxFileCount;
        private int mAgentAppLocalStatePackageCount;
        private string mAgentRetainedInboxDetail;
        private bool mPairingPickupWatchActive;

        // One auto sign-in / crash-reports run at a time for the whole app; the page on screen shows its lines.
        private static ConnectionsDashboardViewModel sAutoSignInCurrent;
        private static bool sAutoSignInSetupRunning;
        private static bool sAutoSignInOnWatchActive;
        private static string sAutoSignInStatusText = string.Empty;
        private static bool sCrashReportsSetupRunning;
        private static string sCrashReportsStatusText = string.Empty;
        private static string sCrashReportsAnswerLocalDumps;
        private static DateTime sCrashReportsAnswerAtUtc = DateTime.MinValue;

        private static readonly TimeSpan AutoSignInAgentFirstAnswerWait = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan AutoSignInAgentFetchWait = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan AutoSignInAgentPromptAnswerWait = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan AutoSignInResultWait = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan AutoSignInSnapshotWait = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan CrashReportsFirstAnswerWait = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan CrashReportsPromptAnswerWait = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan CrashReportsAnswerKeep = TimeSpan.FromMinutes(10);

        // The queue kinds the inbox and outbox lists group their entries by.
        private const string KindDecide = "decide";
        private const string KindAttention = "attention";
        private const string KindOther = "other";

        // The queues, the recent activity line and the outbox summary.
        private ObservableCollection<DicomQueueRow> mInboxRows = new ObservableCollection<DicomQueueRow>();
        private ObservableCollection<DicomQueueRow> mOutboxRows = new ObservableCollection<DicomQueueRow>();
        private string mRecentActivityDetail;
        private string mOutboxUploadSummaryText;
        private StatusKind mOutboxUploadStatusKind;
        private string mOutboxSessionText;
        private StatusKind mOutboxSessionStatusKind;
        private List<PatientReviewQueueRow> mPatientReviewAllRows = new List<PatientReviewQueueRow>();
        private ObservableCollection<PatientReviewQueueRow> mPatientReviewRows = new ObservableCollection<PatientReviewQueueRow>();
        private string mPatientReviewSummaryText;
        private QueueListModel mInboxQueue;
        private QueueListModel mOutboxQueue;

        // Actions and their lines.
        private string mConnectionActionDetail;
        private string mProfileActionDetail;
        private string mPullRuleActionDetail;
        private string mRecentPollActionDetail;
        private string mHfa3MigrationRunSummaryDetail;
        private string mWorklistSetupSummaryDetail;
        private bool mIsUpdatingProfile;
        private bool mIsCreatingConnection;
        private bool mIsApplyingPullRule;
        private bool mIsApplyingMwlProfile;
        private bool mIsImportingFolder;
        private bool mIsSelectingLocalDestination;
        private bool mIsSavingMwlPreset;
        private bool mIsSavingMwlCallingAeRule;
        private bool mIsVerifying;
        private bool mIsVerifyingAll;
        private bool mIsWritingHfa3MigrationRunSummary;
        private bool mIsWritingWorklistSetupSummary;
        private string mPendingSelectedSourceAETitle;
        private string mPendingSelectedAutomationRuleId;

        // The verify banner.
        private StatusKind mVerifyBannerKind = StatusKind.Idle;
        private bool mIsVerifyBannerDismissed = true;
        private bool mVerifyBannerDismissible;
        private string mVerifyActionSourceAETitle;

        // The connection detail editor.
        private string mDetailName;
        private string mDetailAETitle;
        private string mDetailHost;
        private string mDetailPort;
        private string mDetailRole;
        private string mDetailDirection;
        private string mDetailNotes;
        private bool mDetailAllowsRemoteQuery;
        private bool mDetailAllowsRemoteRetrieve;
        private bool mDetailAllowsRemoteModalityWorklist;
        private bool mDetailAllowsPatientRootQuery;
        private bool mDetailAllowsMoveDestination;
        private bool mDetailAllowsStorageCommitmentCallback;
        private bool mDetailConnectionEnabled;
        private bool mDetailUseTls;
        private bool mDetailRequireAeAllowlist;
        private bool mDetailMarkedOffline;
        private ConnectionDashboardVerifyResult mDetailVerificationResult;
        private string mDetailVerificationAt;

        // The pull and recent-poll rule drafts.
        private string mPullRulePatientId;
        private string mPullRuleAccessionNumber;
        private string mPullRuleStudyInstanceUid;
        private string mPullRuleModality;
        private string mPullRuleStudyDate;
        private string mPullRuleMaxQueryResults = "25";
        private bool mPullRuleIsPollRule;
        private string mPullRulePollIntervalMinutes = "60";
        private string mRecentPollLookbackDays = "1";
        private string mRecentPollModality;
        private string mRecentPollMaxQueryResults = "25";
        private string mRecentPollMaxStudiesPerRun = "1";
        private string mRecentPollMaxInstancesPerRun = "1";
        private string mRecentPollIntervalMinutes = "60";

        // The worklist tab: presets, calling-AE filters, remote query.
        private string mWorklistActivePresetId;
        private bool mWorklistOpenedThisSession;
        private string mEditingMwlPresetId;
        private string mEditingMwlCallingAeRuleId;
        private string mMwlPresetDisplayName;
        private bool mMwlPresetEnabled = true;
        private string mMwlPresetMaxEntries;
        private string mMwlPresetNotes;
        private string mMwlCallingAeRuleCallingAeTitle;
        private bool mMwlCallingAeRuleEnabled = true;
        private string mMwlCallingAeRuleModality;
        private string mMwlCallingAeRuleStationAeTitle;
        private string mMwlCallingAeRuleStationName;
        private string mMwlCallingAeRuleMaxResults;
        private string mMwlCallingAeRuleNotes;
        private ConnectionDashboardMwlPresetRow mSelectedMwlPreset;
        private ConnectionDashboardMwlCallingAeRuleRow mSelectedMwlCallingAeRule;
        private ConnectionDashboardWorklistRow mSelectedWorklistRow;
        private ConnectionDashboardWorklistRow mSelectedRemoteWorklistRow;
        private ConnectionDashboardRow mSelectedRemoteWorklistSource;
        private ConnectionDashboardAutomationRuleRow mSelectedAutomationRuleRow;
        private string mRemoteWorklistPatientId;
        private string mRemoteWorklistPatientName;
        private string mRemoteWorklistAccessionNumber;
        private string mRemoteWorklistModality;
        private string mRemoteWorklistScheduledDate;
        private string mRemoteWorklistMaxResults = "25";
        private bool mIsWorklistDetailsExpanded;
        private bool mIsWorklistMoreSettingsExpanded;
        private bool mIsWorklistLeftOutExpanded;
        private bool mMwlProviderSetupInstructionsCopied;

        // The snapshot.
        private string mActiveSection = "connections";
        private string mOverallStatusLabel;
        private StatusKind mOverallStatusKind;
        private string mLastRefreshedText;
        private string mSummaryText;
        private int mWorklistUnreadCount;
        private string mWorklistSetupAeTitle;
        private string mWorklistSetupAddress;
        private string mWorklistSetupPort;
        private string mLocalDestinationSummaryText;
        private MwlProviderSetupProfile mMwlProviderSetupProfile;

        /// <summary>Every connection the dashboard lists; the page adds the connector rows (Optos, IMAGEnet, HEYEX) to it.</summary>
        public ObservableCollection<ConnectionDashboardRow> Connections { get; } = new ObservableCollection<ConnectionDashboardRow>();

        public ObservableCollection<ConnectionDashboardOperationRow> Operations { get; } = new ObservableCollection<ConnectionDashboardOperationRow>();

        public ObservableCollection<ConnectionDashboardOperationRow> DeviceReadinessRows { get; } = new ObservableCollection<ConnectionDashboardOperationRow>();

        public ObservableCollection<ConnectionDashboardProfileRow> Profiles { get; } = new ObservableCollection<ConnectionDashboardProfileRow>();

        public ObservableCollection<ConnectionDashboardAutomationRuleRow> AutomationRuleRows { get; } = new ObservableCollection<ConnectionDashboardAutomationRuleRow>();

        public ObservableCollection<ConnectionDashboardWorklistRow> WorklistRows { get; } = new ObservableCollection<ConnectionDashboardWorklistRow>();

        public ObservableCollection<ConnectionDashboardWorklistLeftOutRow> WorklistLeftOutRows { get; } = new ObservableCollection<ConnectionDashboardWorklistLeftOutRow>();

        public ObservableCollection<ConnectionDashboardMwlPresetRow> MwlPresets { get; } = new ObservableCollection<ConnectionDashboardMwlPresetRow>();

        public ObservableCollection<ConnectionDashboardWorklistRow> RemoteWorklistRows { get; private set; } = new ObservableCollection<ConnectionDashboardWorklistRow>();

        /// <summary>The remote sources a worklist can be asked of (saved remote AEs that offer the worklist service).</summary>
        public IEnumerable<ConnectionDashboardRow> RemoteWorklistSources =>
            Connections.Where(row => row != null && row.IsRemoteSource && row.AllowsRemoteModalityWorklist);

        public string OverallStatusLabel
        {
            get => mOverallStatusLabel;
            private set => SetProperty(ref mOverallStatusLabel, value);
        }

        public StatusKind OverallStatusKind
        {
            get => mOverallStatusKind;
            private set => SetProperty(ref mOverallStatusKind, value);
        }

        public string LastRefreshedText
        {
            get => mLastRefreshedText;
            private set => SetProperty(ref mLastRefreshedText, value);
        }

        public string SummaryText
        {
            get => mSummaryText;
            private set => SetProperty(ref mSummaryText, value);
        }

        public int WorklistUnreadCount
        {
            get => mWorklistUnreadCount;
            private set => SetProperty(ref mWorklistUnreadCount, value);
        }

        public string WorklistSetupAeTitle
        {
            get => mWorklistSetupAeTitle;
            private set => SetProperty(ref mWorklistSetupAeTitle, value);
        }

        public string WorklistSetupAddress
        {
            get => mWorklistSetupAddress;
            private set => SetProperty(ref mWorklistSetupAddress, value);
        }

        public string WorklistSetupPort
        {
            get => mWorklistSetupPort;
            private set => SetProperty(ref mWorklistSetupPort, value);
        }

        public MwlProviderSetupProfile MwlProviderSetupProfile
        {
            get => mMwlProviderSetupProfile;
            private set => SetProperty(ref mMwlProviderSetupProfile, value);
        }

        /// <summary>Where a folder import lands (the local DICOM receiver), or empty when it is not set up.</summary>
        public string LocalDestinationSummaryText
        {
            get => mLocalDestinationSummaryText;
            private set => SetProperty(ref mLocalDestinationSummaryText, value);
        }

        public QueueListModel InboxQueue => mInboxQueue ??= new QueueListModel(BuildQueueKinds(), null);

        public QueueListModel OutboxQueue => mOutboxQueue ??= new QueueListModel(BuildQueueKinds(), null);

        public ObservableCollection<PatientReviewQueueRow> PatientReviewRows
        {
            get => mPatientReviewRows;
            private set => SetProperty(ref mPatientReviewRows, value);
        }

        public string PatientReviewSummaryText
        {
            get => mPatientReviewSummaryText;
            private set => SetProperty(ref mPatientReviewSummaryText, value);
        }

        public string PullRuleActionDetail
        {
            get => mPullRuleActionDetail;
            private set => SetProperty(ref mPullRuleActionDetail, value);
        }

        public string RecentPollActionDetail
        {
            get => mRecentPollActionDetail;
            private set => SetProperty(ref mRecentPollActionDetail, value);
        }

        public string WorklistSetupSummaryDetail
        {
            get => mWorklistSetupSummaryDetail;
            private set => SetProperty(ref mWorklistSetupSummaryDetail, value);
        }

        public bool IsApplyingMwlProfile
        {
            get => mIsApplyingMwlProfile;
            private set => SetProperty(ref mIsApplyingMwlProfile, value);
        }

        public bool IsImportingFolder
        {
            get => mIsImportingFolder;
            private set
            {
                if (SetProperty(ref mIsImportingFolder, value))
                {
                    OnPropertyChanged(nameof(CanImportDicomFolder));
                    OnPropertyChanged(nameof(ImportActionLabel));
                }
            }
        }

        public bool IsSelectingLocalDestination
        {
            get => mIsSelectingLocalDestination;
            private set => SetProperty(ref mIsSelectingLocalDestination, value);
        }

        public bool IsSavingMwlPreset
        {
            get => mIsSavingMwlPreset;
            private set
            {
                if (SetProperty(ref mIsSavingMwlPreset, value))
                {
                    OnPropertyChanged(nameof(CanSaveMwlPreset));
                    OnPropertyChanged(nameof(CanDeleteMwlPreset));
                }
            }
        }

        public bool IsSavingMwlCallingAeRule
        {
            get => mIsSavingMwlCallingAeRule;
            private set
            {
                if (SetProperty(ref mIsSavingMwlCallingAeRule, value))
                {
                    OnPropertyChanged(nameof(CanSaveMwlCallingAeRule));
                    OnPropertyChanged(nameof(CanDeleteMwlCallingAeRule));
                }
            }
        }

        public bool IsVerifying
        {
            get => mIsVerifying;
            private set
            {
                if (SetProperty(ref mIsVerifying, value))
                {
                    OnPropertyChanged(nameof(CanVerifySelected));
                    OnPropertyChanged(nameof(CanVerifyAll));
                    OnPropertyChanged(nameof(ConnectionActionInProgress));
                }
            }
        }

        public bool IsVerifyingAll
        {
            get => mIsVerifyingAll;
            private set
            {
                if (SetProperty(ref mIsVerifyingAll, value))
                {
                    OnPropertyChanged(nameof(CanVerifyAll));
                    OnPropertyChanged(nameof(VerifyAllActionLabel));
                    OnPropertyChanged(nameof(ConnectionActionInProgress));
                }
            }
        }

        public bool IsWritingHfa3MigrationRunSummary
        {
            get => mIsWritingHfa3MigrationRunSummary;
            private set
            {
                if (SetProperty(ref mIsWritingHfa3MigrationRunSummary, value))
                {
                    OnPropertyChanged(nameof(CanWriteHfa3MigrationRunSummary));
                    OnPropertyChanged(nameof(Hfa3MigrationRunSummaryActionLabel));
                }
            }
        }

        public bool IsWritingWorklistSetupSummary
        {
            get => mIsWritingWorklistSetupSummary;
            private set
            {
                if (SetProperty(ref mIsWritingWorklistSetupSummary, value))
                {
                    OnPropertyChanged(nameof(CanWriteWorklistSetupSummary));
                }
            }
        }

        /// <summary>True while a verify, a save or an import runs (the page's timer refresh waits for it).</summary>
        public bool ConnectionActionInProgress =>
            IsVerifying || IsVerifyingAll || IsCreatingConnection || IsApplyingPullRule || IsApplyingRecentPollRule || IsImportingFolder || IsUpdatingProfile;

        public bool CanVerifyAll => !IsLoading && !IsVerifying && !IsVerifyingAll && Connections.Any(IsVerifiableRemoteRow);

        public string VerifyAllActionLabel => IsVerifyingAll ? "Verifying..." : "Verify all connections";

        public bool CanVerifySelected => !IsLoading && !IsVerifying && !IsVerifyingAll && SelectedConnection?.IsRemoteSource == true && NormalizeDetailValue(DetailAETitle) != null;

        public bool CanImportDicomFolder => !IsLoading && !IsImportingFolder;

        public string ImportActionLabel => IsImportingFolder ? "Importing..." : "Import Center";

        public bool CanWriteWorklistSetupSummary => !IsLoading && !IsWritingWorklistSetupSummary;

        /// <summary>The proof build keeps pull-rule management behind the helper's rule endpoints: this dashboard may apply rules.</summary>
        public bool IsProofPullRuleUiEnabled => true;

        /// <summary>True when the selected row is a saved PACS or peer (a remote source a pull rule can read from).</summary>
        public bool IsPullRuleSourceSelected => IsPullCapableSource(SelectedConnection);

        public bool IsRecentPollSourceSelected => IsPullCapableSource(SelectedConnection);

        private static bool IsPullCapableSource(ConnectionDashboardRow row)
        {
            return row != null
                && row.IsRemoteSource
                && row.IsConnectionEnabled
                && !string.Equals(row.RoleKind, "modality", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for a saved remote AE that is turned on and can be asked for a C-ECHO.</summary>
        private static bool IsVerifiableRemoteRow(ConnectionDashboardRow row)
        {
            return row != null
                && row.IsRemoteSource
                && row.IsConnectionEnabled
                && !row.IsMarkedOffline
                && !string.IsNullOrWhiteSpace(row.SourceAETitle);
        }

        // Sections (tabs).
        public string ActiveSection
        {
            get => mActiveSection;
            private set
            {
                if (SetProperty(ref mActiveSection, value))
                {
                    OnPropertyChanged(nameof(IsConnectionsSectionActive));
                    OnPropertyChanged(nameof(IsInboxSectionActive));
                    OnPropertyChanged(nameof(IsOutboxSectionActive));
                    OnPropertyChanged(nameof(IsWorklistSectionActive));
                    OnPropertyChanged(nameof(IsRulesSectionActive));
                    OnPropertyChanged(nameof(ConnectionsSectionVisibility));
                }
            }
        }

        public bool IsConnectionsSectionActive => string.Equals(ActiveSection, "connections", StringComparison.Ordinal);

        public bool IsInboxSectionActive => string.Equals(ActiveSection, "inbox", StringComparison.Ordinal);

        public bool IsOutboxSectionActive => string.Equals(ActiveSection, "outbox", StringComparison.Ordinal);

        public bool IsWorklistSectionActive => string.Equals(ActiveSection, "worklist", StringComparison.Ordinal);

        public bool IsRulesSectionActive => string.Equals(ActiveSection, "rules", StringComparison.Ordinal);

        public Visibility ConnectionsSectionVisibility => IsConnectionsSectionActive ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Shows a tab ("connections", "inbox", "outbox", "worklist", "rules"); anything else shows the connections.</summary>
        public void SetActiveSection(string section)
        {
            string normalized = (section ?? string.Empty).Trim().ToLowerInvariant();
            ActiveSection = normalized == "inbox" || normalized == "outbox" || normalized == "worklist" || normalized == "rules"
                ? normalized
                : "connections";
            if (IsWorklistSectionActive)
            {
                _ = LoadWorklistOnViewOpenAsync();
            }
        }

        // Selected rows.
        public ConnectionDashboardMwlPresetRow SelectedMwlPreset
        {
            get => mSelectedMwlPreset;
            set
            {
                if (SetProperty(ref mSelectedMwlPreset, value))
                {
                    LoadMwlPresetEditor(value);
                    OnPropertyChanged(nameof(MwlCallingAeRules));
                    OnPropertyChanged(nameof(WorklistListIndex));
                    OnPropertyChanged(nameof(CanSaveMwlPreset));
                    OnPropertyChanged(nameof(CanDeleteMwlPreset));
                    OnPropertyChanged(nameof(CanSaveMwlCallingAeRule));
                    StartNewMwlCallingAeRule();
                }
            }
        }

        /// <summary>The calling-AE filters of the selected preset.</summary>
        public IList<ConnectionDashboardMwlCallingAeRuleRow> MwlCallingAeRules =>
            SelectedMwlPreset?.CallingAeRules ?? new List<ConnectionDashboardMwlCallingAeRuleRow>();

        /// <summary>The position of the selected preset in the list (-1 when none), for the list picker.</summary>
        public int WorklistListIndex
        {
            get => SelectedMwlPreset == null ? -1 : MwlPresets.IndexOf(SelectedMwlPreset);
            set
            {
                if (value >= 0 && value < MwlPresets.Count && !ReferenceEquals(MwlPresets[value], SelectedMwlPreset))
                {
                    _ = SwitchMwlPresetAndRefreshAsync(MwlPresets[value].PresetId);
                }
            }
        }

        public ConnectionDashboardMwlCallingAeRuleRow SelectedMwlCallingAeRule
        {
            get => mSelectedMwlCallingAeRule;
            set
            {
                if (SetProperty(ref mSelectedMwlCallingAeRule, value))
                {
                    LoadMwlCallingAeRuleEditor(value);
                    OnPropertyChanged(nameof(CanDeleteMwlCallingAeRule));
                }
            }
        }

        public ConnectionDashboardWorklistRow SelectedWorklistRow
        {
            get => mSelectedWorklistRow;
            set
            {
                if (SetProperty(ref mSelectedWorklistRow, value))
                {
                    OnPropertyChanged(nameof(CanRemoveSelectedWorklistRow));
                }
            }
        }

        public ConnectionDashboardWorklistRow SelectedRemoteWorklistRow
        {
            get => mSelectedRemoteWorklistRow;
            set
            {
                if (SetProperty(ref mSelectedRemoteWorklistRow, value))
                {
                    OnPropertyChanged(nameof(CanApplyRemoteWorklistCandidatePullRule));
                }
            }
        }

        public ConnectionDashboardRow SelectedRemoteWorklistSource
        {
            get => mSelectedRemoteWorklistSource;
            set
            {
                if (SetProperty(ref mSelectedRemoteWorklistSource, value))
                {
                    OnPropertyChanged(nameof(CanQueryRemoteWorklist));
                    OnPropertyChanged(nameof(CanApplyRemoteWorklistCandidatePullRule));
                }
            }
        }

        public ConnectionDashboardAutomationRuleRow SelectedAutomationRuleRow
        {
            get => mSelectedAutomationRuleRow;
            set
            {
                if (SetProperty(ref mSelectedAutomationRuleRow, value))
                {
                    OnPropertyChanged(nameof(CanRunSelectedAutomationRule));
                }
            }
        }

        public bool CanRunSelectedAutomationRule => !IsAutomationBusy && SelectedAutomationRuleRow?.IsRunnable == true;

        public bool CanRemoveSelectedWorklistRow => !IsWorklistBusy && !string.IsNullOrWhiteSpace(SelectedWorklistRow?.WorklistItemId) && SelectedWorklistRow.IsRemoteCandidate == false;

        public bool CanQueryRemoteWorklist => !IsWorklistBusy && !string.IsNullOrWhiteSpace(SelectedRemoteWorklistSource?.SourceAETitle);

        public bool CanApplyRemoteWorklistCandidatePullRule =>
            !IsWorklistBusy
            && SelectedRemoteWorklistRow != null
            && SelectedRemoteWorklistRow.CanSeedPullRule
            && !string.IsNullOrWhiteSpace(SelectedRemoteWorklistSource?.SourceAETitle);

        /// <summary>True when a left-out patient may be given a Patient ID now.</summary>
        public bool CanSaveWorklistPatientId => !IsWorklistBusy;

        // The remote worklist query filters.
        public string RemoteWorklistPatientId
        {
            get => mRemoteWorklistPatientId;
            set => SetProperty(ref mRemoteWorklistPatientId, value);
        }

        public string RemoteWorklistPatientName
        {
            get => mRemoteWorklistPatientName;
            set => SetProperty(ref mRemoteWorklistPatientName, value);
        }

        public string RemoteWorklistAccessionNumber
        {
            get => mRemoteWorklistAccessionNumber;
            set => SetProperty(ref mRemoteWorklistAccessionNumber, value);
        }

        public string RemoteWorklistModality
        {
            get => mRemoteWorklistModality;
            set => SetProperty(ref mRemoteWorklistModality, value);
        }

        public string RemoteWorklistScheduledDate
        {
            get => mRemoteWorklistScheduledDate;
            set => SetProperty(ref mRemoteWorklistScheduledDate, value);
        }

        public string RemoteWorklistMaxResults
        {
            get => mRemoteWorklistMaxResults;
            set => SetProperty(ref mRemoteWorklistMaxResults, value);
        }

        /// <summary>Empties the remote worklist query's filters and the candidates it found.</summary>
        public void ClearFilters()
        {
            RemoteWorklistPatientId = null;
            RemoteWorklistPatientName = null;
            RemoteWorklistAccessionNumber = null;
            RemoteWorklistModality = null;
            RemoteWorklistScheduledDate = null;
            RemoteWorklistMaxResults = "25";
            RemoteWorklistRows = new ObservableCollection<ConnectionDashboardWorklistRow>();
            OnPropertyChanged(nameof(RemoteWorklistRows));
            SelectedRemoteWorklistRow = null;
        }

        // The worklist tab's folding parts.
        public bool IsWorklistDetailsExpanded
        {
            get => mIsWorklistDetailsExpanded;
            private set => SetProperty(ref mIsWorklistDetailsExpanded, value);
        }

        public bool IsWorklistMoreSettingsExpanded
        {
            get => mIsWorklistMoreSettingsExpanded;
            private set => SetProperty(ref mIsWorklistMoreSettingsExpanded, value);
        }

        public bool IsWorklistLeftOutExpanded
        {
            get => mIsWorklistLeftOutExpanded;
            private set => SetProperty(ref mIsWorklistLeftOutExpanded, value);
        }

        public void ToggleWorklistDetails() => IsWorklistDetailsExpanded = !IsWorklistDetailsExpanded;

        public void ToggleWorklistMoreSettings() => IsWorklistMoreSettingsExpanded = !IsWorklistMoreSettingsExpanded;

        public void ToggleWorklistLeftOut() => IsWorklistLeftOutExpanded = !IsWorklistLeftOutExpanded;

        /// <summary>Says on the worklist line that what the page copied is on the clipboard.</summary>
        public void MarkWorklistSetupCopied(string detail)
        {
            WorklistActionDetail = detail;
        }

        /// <summary>Says on the worklist line that a save went through.</summary>
        public void MarkWorklistSaveSucceeded(string detail)
        {
            LoadError = null;
            WorklistActionDetail = detail;
        }

        /// <summary>Notes that the IT setup steps were copied (the setup card then shows them as handed on).</summary>
        public void MarkMwlProviderSetupInstructionsCopied()
        {
            mMwlProviderSetupInstructionsCopied = true;
            OnPropertyChanged(nameof(MwlProviderSetupInstructionsCopied));
        }

        public bool MwlProviderSetupInstructionsCopied => mMwlProviderSetupInstructionsCopied;

        private static IList<QueueKind> BuildQueueKinds()
        {
            return new List<QueueKind>
            {
                new QueueKind { Key = KindDecide, Title = "Needs a decision", Fold = true, CountMembers = false, EmptyWords = "No patient needs a decision." },
                new QueueKind { Key = KindAttention, Title = "Needs attention", Fold = false, CountMembers = true, EmptyWords = "Nothing needs attention." },
                new QueueKind { Key = KindOther, Title = "Other", Fold = false, CountMembers = true },
            };
        }
    }
}
