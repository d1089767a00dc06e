using AlbeRo.Classes;
using AlbeRo.Models;
using Windows.Storage;
using Windows.Storage.Pickers;
using System;
using System.IO;
using Windows.UI.Xaml;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// Dashboard state for the Connections UI. It follows the same simple ViewModel convention
    /// used elsewhere in this app: plain data, INotifyPropertyChanged, and public refresh/load
    /// methods that the code-behind can await.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>Timestamp and summary of the most recent recorded activity, or a placeholder when none.</summary>
        public string RecentActivityDetail
        {
            get => mRecentActivityDetail;
            private set => SetProperty(ref mRecentActivityDetail, value);
        }

        /// <summary>Inbox queue rows shown in the dashboard's Inbox card.</summary>
        public ObservableCollection<DicomQueueRow> InboxRows
        {
            get => mInboxRows;
            private set => SetProperty(ref mInboxRows, value);
        }

        /// <summary>Outbox queue rows shown in the dashboard's Outbox card.</summary>
        public ObservableCollection<DicomQueueRow> OutboxRows
        {
            get => mOutboxRows;
            private set => SetProperty(ref mOutboxRows, value);
        }

        /// <summary>Visible when the Inbox card has rows to show and the dashboard isn't loading.</summary>
        public Visibility InboxListVisibility => !IsLoading && mInboxRows?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Visible when the Inbox card is empty (and not loading).</summary>
        public Visibility InboxEmptyVisibility => !IsLoading && (mInboxRows == null || mInboxRows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Visible when the Outbox card has rows to show and the dashboard isn't loading.</summary>
        public Visibility OutboxListVisibility => !IsLoading && mOutboxRows?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Visible when the Outbox card is empty (and not loading).</summary>
        public Visibility OutboxEmptyVisibility => !IsLoading && (mOutboxRows == null || mOutboxRows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Visible while the dashboard is loading, hiding the queue cards until ready.</summary>
        public Visibility QueueLoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Always-on disclaimer shown beneath the Inbox/Outbox list explaining the list is a partial
        /// recent feed, not a complete queue history.
        /// </summary>
        public string QueuePartialDataText => "Recent events from this PC's log. Older ones are in the support log.";

        /// <summary>Outbound archive+upload queue summary shown on the Outbox card.</summary>
        public string OutboxUploadSummaryText
        {
            get => mOutboxUploadSummaryText;
            private set => SetProperty(ref mOutboxUploadSummaryText, value);
        }

        /// <summary>Severity of the Outbox upload summary, driving its color in the UI.</summary>
        public StatusKind OutboxUploadStatusKind
        {
            get => mOutboxUploadStatusKind;
            private set => SetProperty(ref mOutboxUploadStatusKind, value);
        }

        /// <summary>Short label paired with <see cref="OutboxUploadStatusKind"/> (e.g. "Unavailable", "Waiting", "Clear").</summary>
        public string OutboxUploadStatusLabel => mOutboxUploadStatusKind switch
        {
            StatusKind.Err => "Unavailable",
            StatusKind.Warn => "Waiting",
            StatusKind.Ok => "Clear",
            _ => "Uploads"
        };

        /// <summary>Hosted-sync login state line shown on the Outbox card.</summary>
        public string OutboxSessionText
        {
            get => mOutboxSessionText;
            private set => SetProperty(ref mOutboxSessionText, value);
        }

        /// <summary>Severity of the hosted-sync login state, driving its color in the UI.</summary>
        public StatusKind OutboxSessionStatusKind
        {
            get => mOutboxSessionStatusKind;
            private set => SetProperty(ref mOutboxSessionStatusKind, value);
        }

        /// <summary>Short label paired with <see cref="OutboxSessionStatusKind"/> (e.g. "Signed in", "Sign in").</summary>
        public string OutboxSessionStatusLabel => mOutboxSessionStatusKind switch
        {
            StatusKind.Ok => "Signed in",
            StatusKind.Err => "Sign in",
            StatusKind.Warn => "Unknown",
            _ => "Session"
        };

        /// <summary>Visible for any connection whose source surface supports migration-proof controls.</summary>
        public Visibility Hfa3HistoricalExportVisibility =>
            SelectedConnection?.HasHfa3HistoricalExportSurface == true
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>True when the selected connection is a DICOMweb endpoint (drives the endpoint-detail vocabulary).</summary>
        public bool IsSelectedDicomWebEndpoint =>
            string.Equals(SelectedConnection?.Kind, "dicomweb-endpoint", StringComparison.OrdinalIgnoreCase);

        /// <summary>Visible when the selected connection is a DICOMweb endpoint.</summary>
        public Visibility DicomWebDetailVisibility =>
            IsSelectedDicomWebEndpoint
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>Visible for connections that show DIMSE-style policy (AE allowlist, remote-query, etc.) — i.e. not DICOMweb endpoints.</summary>
        public Visibility DimseDetailPolicyVisibility =>
            IsSelectedDicomWebEndpoint
                ? Visibility.Collapsed
                : Visibility.Visible;

        /// <summary>Label for the detail panel's identifier field; varies with the selected connection's kind (AE title vs. endpoint ID).</summary>
        public string DetailAETitleLabel =>
            IsSelectedDicomWebEndpoint
                ? "Endpoint ID"
                : "AE title";

        /// <summary>Label for the detail panel's host field; varies with the selected connection's kind.</summary>
        public string DetailHostLabel =>
            IsSelectedDicomWebEndpoint
                ? "Base URL"
                : "Host";

        /// <summary>Label for the detail panel's port field; varies with the selected connection's kind (HTTP port for endpoints).</summary>
        public string DetailPortLabel =>
            IsSelectedDicomWebEndpoint
                ? "HTTP port"
                : "Port";

        /// <summary>Gates the migration-proof "write proof summary" button: not while loading/writing, and only for connections with a proof surface.</summary>
        public bool CanWriteHfa3MigrationRunSummary =>
            !IsLoading &&
            !IsWritingHfa3MigrationRunSummary &&
            SelectedConnection?.HasHfa3HistoricalExportSurface == true;

        /// <summary>Label for the migration-proof button, toggling to "Writing..." while the write is in flight.</summary>
        public string Hfa3MigrationRunSummaryActionLabel =>
            IsWritingHfa3MigrationRunSummary
                ? "Writing..."
                : "Write proof summary";

        /// <summary>Status line shown after (or near) the migration-proof summary write.</summary>
        public string Hfa3MigrationRunSummaryDetail
        {
            get => mHfa3MigrationRunSummaryDetail;
            private set => SetProperty(ref mHfa3MigrationRunSummaryDetail, value);
        }

        /// <summary>True while a profile/connection-management write (import, create, save) is in flight.</summary>
        public bool IsUpdatingProfile
        {
            get => mIsUpdatingProfile;
            private set => SetProperty(ref mIsUpdatingProfile, value);
        }

        /// <summary>Status line shown after a profile/connection-management write completes.</summary>
        public string ProfileActionDetail
        {
            get => mProfileActionDetail;
            private set => SetProperty(ref mProfileActionDetail, value);
        }

        /// <summary>True while a new connection is being created.</summary>
        public bool IsCreatingConnection
        {
            get => mIsCreatingConnection;
            private set
            {
                if (SetProperty(ref mIsCreatingConnection, value))
                {
                    RaiseSelectedConnectionPropertiesChanged();
                    OnPropertyChanged(nameof(DetailFieldsReadOnly));
                    OnPropertyChanged(nameof(CanSaveSelectedDetail));
                    OnPropertyChanged(nameof(CanApplyPullRule));
                    OnPropertyChanged(nameof(CanApplyRecentPollRule));
                }
            }
        }

        /// <summary>True while a Pull rule's request is being applied; toggles button availability and label.</summary>
        public bool IsApplyingPullRule
        {
            get => mIsApplyingPullRule;
            private set
            {
                if (SetProperty(ref mIsApplyingPullRule, value))
                {
                    OnPropertyChanged(nameof(CanApplyPullRule));
                    OnPropertyChanged(nameof(PullRuleActionLabel));
                }
            }
        }

        /// <summary>Status line shown after connection create/update actions.</summary>
        public string ConnectionActionDetail
        {
            get => mConnectionActionDetail;
            private set => SetProperty(ref mConnectionActionDetail, value);
        }

        /// <summary>Severity of the agent status indicator, driving its color in the dashboard's status banner.</summary>
        public StatusKind AgentStatusKind
        {
            get => mAgentStatusKind;
            private set => SetProperty(ref mAgentStatusKind, value);
        }

        /// <summary>Plain-language label for the agent status indicator (e.g. "Agent running", "No agent status").</summary>
        public string AgentStatusLabel
        {
            get => mAgentStatusLabel;
            private set
            {
                if (SetProperty(ref mAgentStatusLabel, value))
                {
                    OnPropertyChanged(nameof(HelperStatusWord));
                }
            }
        }

        /// <summary>
        /// Rewrites mechanical "agent"/"always-on agent" wording into the friendlier "helper" vocabulary
        /// used throughout the dashboard UI. Text is returned as-is when null/empty.
        /// </summary>
        internal static string HelperWords(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            text = Regex.Replace(text,
                @"\b[Tt]he always-on agent\b",
                match => match.Value[0] == 'T' ? "The helper" : "the helper");
            text = Regex.Replace(text, @"\balways-on agent\b", "helper");
            text = Regex.Replace(text, @"\bAgent\b", "Helper");
            return Regex.Replace(text, @"\bagent\b", "helper");
        }

        /// <summary>Capitalized one-word read of the agent status (e.g. "Running", "Idle", "No status yet") for inline UI prose.</summary>
        public string HelperStatusWord
        {
            get
            {
                var source = (mAgentStatusLabel ?? string.Empty).Trim();
                if (source.StartsWith("Agent ", StringComparison.OrdinalIgnoreCase))
                {
                    source = source.Substring("Agent ".Length).Trim();
                }
                else if (string.Equals(source, "No agent status", StringComparison.OrdinalIgnoreCase))
                {
                    source = "No status yet";
                }

                return source.Length == 0 ? "No status yet" : char.ToUpperInvariant(source[0]) + source.Substring(1);
            }
        }

        /// <summary>The agent's last-report timestamp, rephrased as "last report X" (or "last report time unknown") for inline UI prose.</summary>
        public string HelperUpdatedWords
        {
            get
            {
                var source = (mAgentStatusUpdatedText ?? string.Empty).Trim();
                if (source.StartsWith("Agent status timestamp", StringComparison.OrdinalIgnoreCase))
                {
                    return "last report time unknown";
                }

                if (source.StartsWith("Agent status ", StringComparison.OrdinalIgnoreCase))
                {
                    return "last report " + source.Substring("Agent status ".Length).Trim();
                }

                return string.Equals(source, "No status snapshot", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : HelperWords(source);
            }
        }

        /// <summary>Agent setup-task button label with mechanical "agent" wording rewritten into the helper vocabulary.</summary>
        public string HelperSetupActionLabel => HelperWords(mAgentSetupActionLabel);

        /// <summary>Agent status detail line shown under the status banner, helper-vocabulary formatted.</summary>
        public string AgentStatusDetail
        {
            get => HelperWords(mAgentStatusDetail);
            private set => SetProperty(ref mAgentStatusDetail, value);
        }

        /// <summary>Auto sign-in line, helper-vocabulary formatted.</summary>
        public string AgentAutoSignInText
        {
            get => HelperWords(mAgentAutoSignInText);
            private set => SetProperty(ref mAgentAutoSignInText, value);
        }

        /// <summary>Visibility of the auto sign-in line.</summary>
        public Visibility AgentAutoSignInVisibility
        {
            get => mAgentAutoSignInVisibility;
            private set => SetProperty(ref mAgentAutoSignInVisibility, value);
        }

        /// <summary>Visibility of the "set up sign-in" action button.</summary>
        public Visibility AgentAutoSignInSetupVisibility
        {
            get => mAgentAutoSignInSetupVisibility;
            private set => SetProperty(ref mAgentAutoSignInSetupVisibility, value);
        }

        /// <summary>Whether the "set up sign-in" action is clickable.</summary>
        public bool AgentAutoSignInSetupEnabled
        {
            get => mAgentAutoSignInSetupEnabled;
            private set => SetProperty(ref mAgentAutoSignInSetupEnabled, value);
        }

        /// <summary>Inline result of the last "set up sign-in" attempt, shown under the status banner until replaced.</summary>
        public string AgentAutoSignInSetupStatus
        {
            get => mAgentAutoSignInSetupStatus;
            private set
            {
                SetProperty(ref mAgentAutoSignInSetupStatus, value);
                AgentAutoSignInSetupStatusVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Visibility of the sign-in-setup inline result line; mirrors whether <see cref="AgentAutoSignInSetupStatus"/> is empty.</summary>
        public Visibility AgentAutoSignInSetupStatusVisibility
        {
            get => mAgentAutoSignInSetupStatusVisibility;
            private set => SetProperty(ref mAgentAutoSignInSetupStatusVisibility, value);
        }

        /// <summary>Crash-report summary line shown in the status banner, helper-vocabulary formatted.</summary>
        public string AgentCrashReportsText
        {
            get => HelperWords(mAgentCrashReportsText);
            private set => SetProperty(ref mAgentCrashReportsText, value);
        }

        /// <summary>Visibility of the crash-report summary line.</summary>
        public Visibility AgentCrashReportsVisibility
        {
            get => mAgentCrashReportsVisibility;
            private set => SetProperty(ref mAgentCrashReportsVisibility, value);
        }

        /// <summary>Visibility of the crash-report setup toggle row.</summary>
        public Visibility AgentCrashReportsSetupVisibility
        {
            get => mAgentCrashReportsSetupVisibility;
            private set => SetProperty(ref mAgentCrashReportsSetupVisibility, value);
        }

        /// <summary>Whether the crash-report toggle is interactive.</summary>
        public bool AgentCrashReportsSetupEnabled
        {
            get => mAgentCrashReportsSetupEnabled;
            private set => SetProperty(ref mAgentCrashReportsSetupEnabled, value);
        }

        /// <summary>Inline result of the last crash-report toggle write, shown under the toggle until replaced.</summary>
        public string AgentCrashReportsSetupStatus
        {
            get => mAgentCrashReportsSetupStatus;
            private set
            {
                SetProperty(ref mAgentCrashReportsSetupStatus, value);
                AgentCrashReportsSetupStatusVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Visibility of the crash-report-setup inline result line; mirrors whether <see cref="AgentCrashReportsSetupStatus"/> is empty.</summary>
        public Visibility AgentCrashReportsSetupStatusVisibility
        {
            get => mAgentCrashReportsSetupStatusVisibility;
            private set => SetProperty(ref mAgentCrashReportsSetupStatusVisibility, value);
        }

        /// <summary>Human-readable timestamp of the agent's last status heartbeat, used in the status banner and inline prose.</summary>
        public string AgentStatusUpdatedText
        {
            get => mAgentStatusUpdatedText;
            private set
            {
                if (SetProperty(ref mAgentStatusUpdatedText, value))
                {
                    OnPropertyChanged(nameof(HelperUpdatedWords));
                }
            }
        }

        /// <summary>Label for the agent setup-task button, used directly and rewritten via <see cref="HelperSetupActionLabel"/> for inline prose.</summary>
        public string AgentSetupActionLabel
        {
            get => mAgentSetupActionLabel;
            private set
            {
                if (SetProperty(ref mAgentSetupActionLabel, value))
                {
                    OnPropertyChanged(nameof(HelperSetupActionLabel));
                }
            }
        }

        /// <summary>Agent setup/diagnostics detail shown under the agent status banner, helper-vocabulary formatted.</summary>
        public string AgentSetupDetail
        {
            get => HelperWords(mAgentSetupDetail);
            private set => SetProperty(ref mAgentSetupDetail, value);
        }

        /// <summary>Visibility of the pull-rule setup panel; always hidden.</summary>
        public Visibility PullRuleSetupVisibility => Visibility.Collapsed;

        /// <summary>Visibility of the recent-poll setup panel; shown only when a recent-poll-capable source is selected.</summary>
        public Visibility RecentPollSetupVisibility => IsRecentPollSourceSelected ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Pull rule's target patient ID (one of the stable filter inputs).</summary>
        public string PullRulePatientId
        {
            get => mPullRulePatientId;
            set => SetPullRuleProperty(ref mPullRulePatientId, value);
        }

        /// <summary>Pull rule's target accession number (one of the stable filter inputs).</summary>
        public string PullRuleAccessionNumber
        {
            get => mPullRuleAccessionNumber;
            set => SetPullRuleProperty(ref mPullRuleAccessionNumber, value);
        }

        /// <summary>Pull rule's target Study Instance UID (one of the stable filter inputs).</summary>
        public string PullRuleStudyInstanceUid
        {
            get => mPullRuleStudyInstanceUid;
            set => SetPullRuleProperty(ref mPullRuleStudyInstanceUid, value);
        }

        /// <summary>Pull rule's target modality filter.</summary>
        public string PullRuleModality
        {
            get => mPullRuleModality;
            set => SetPullRuleProperty(ref mPullRuleModality, value);
        }

        /// <summary>Pull rule's target study date filter.</summary>
        public string PullRuleStudyDate
        {
            get => mPullRuleStudyDate;
            set => SetPullRuleProperty(ref mPullRuleStudyDate, value);
        }

        /// <summary>Pull rule's max query results, parsed as a positive integer when applying.</summary>
        public string PullRuleMaxQueryResults
        {
            get => mPullRuleMaxQueryResults;
            set => SetPullRuleProperty(ref mPullRuleMaxQueryResults, value);
        }

        /// <summary>True when this pull rule is a polling rule (re-runs on <see cref="PullRulePollIntervalMinutes"/>) rather than a one-shot.</summary>
        public bool PullRuleIsPollRule
        {
            get => mPullRuleIsPollRule;
            set
            {
                if (SetProperty(ref mPullRuleIsPollRule, value))
                {
                    OnPropertyChanged(nameof(CanApplyPullRule));
                    OnPropertyChanged(nameof(PullRuleActionLabel));
                }
            }
        }

        /// <summary>Pull rule's polling interval in minutes; only required to be positive when applying a polling rule (<see cref="PullRuleIsPollRule"/>).</summary>
        public string PullRulePollIntervalMinutes
        {
            get => mPullRulePollIntervalMinutes;
            set => SetPullRuleProperty(ref mPullRulePollIntervalMinutes, value);
        }

        /// <summary>Recent-poll rule's lookback window in days, parsed as a positive integer when applying.</summary>
        public string RecentPollLookbackDays
        {
            get => mRecentPollLookbackDays;
            set => SetRecentPollProperty(ref mRecentPollLookbackDays, value);
        }

        /// <summary>Recent-poll rule's modality filter.</summary>
        public string RecentPollModality
        {
            get => mRecentPollModality;
            set => SetRecentPollProperty(ref mRecentPollModality, value);
        }

        /// <summary>Recent-poll rule's max query results, parsed as a positive integer when applying.</summary>
        public string RecentPollMaxQueryResults
        {
            get => mRecentPollMaxQueryResults;
            set => SetRecentPollProperty(ref mRecentPollMaxQueryResults, value);
        }

        /// <summary>Recent-poll rule's max studies fetched per run, parsed as a positive integer when applying.</summary>
        public string RecentPollMaxStudiesPerRun
        {
            get => mRecentPollMaxStudiesPerRun;
            set => SetRecentPollProperty(ref mRecentPollMaxStudiesPerRun, value);
        }

        /// <summary>Recent-poll rule's max instances fetched per run, parsed as a positive integer when applying.</summary>
        public string RecentPollMaxInstancesPerRun
        {
            get => mRecentPollMaxInstancesPerRun;
            set => SetRecentPollProperty(ref mRecentPollMaxInstancesPerRun, value);
        }

        /// <summary>Recent-poll rule's polling interval in minutes, parsed as a positive integer when applying.</summary>
        public string RecentPollIntervalMinutes
        {
            get => mRecentPollIntervalMinutes;
            set => SetRecentPollProperty(ref mRecentPollIntervalMinutes, value);
        }

        /// <summary>True when a Pull rule can be applied: the proof pull-rule UI is enabled, not loading/creating/already-applying, a pull-rule source is selected, at least one stable filter and positive limits are set, and (if polling) a positive interval.</summary>
        public bool CanApplyPullRule =>
            IsProofPullRuleUiEnabled &&
            !IsLoading &&
            !IsCreatingConnection &&
            !IsApplyingPullRule &&
            IsPullRuleSourceSelected &&
            HasStablePullRuleFilter() &&
            ParsePositiveInt(PullRuleMaxQueryResults, 25) > 0 &&
            (!PullRuleIsPollRule || ParsePositiveInt(PullRulePollIntervalMinutes, 60) > 0);

        /// <summary>Button label for applying a pull rule, toggling to "Applying..." while in flight.</summary>
        public string PullRuleActionLabel =>
            IsApplyingPullRule
                ? "Applying..."
                : "Apply pull rule";

        /// <summary>True when a recent-poll rule can be applied: not loading/creating/already-applying, a poll-capable source is selected, and every window/limit/interval is a positive integer.</summary>
        public bool CanApplyRecentPollRule =>
            !IsLoading &&
            !IsCreatingConnection &&
            !IsApplyingRecentPollRule &&
            IsRecentPollSourceSelected &&
            ParsePositiveInt(RecentPollLookbackDays, 1) > 0 &&
            ParsePositiveInt(RecentPollIntervalMinutes, 60) > 0 &&
            ParsePositiveInt(RecentPollMaxQueryResults, 25) > 0 &&
            ParsePositiveInt(RecentPollMaxStudiesPerRun, 1) > 0 &&
            ParsePositiveInt(RecentPollMaxInstancesPerRun, 1) > 0;

        /// <summary>Button label for applying a recent-poll rule, toggling to "Applying..." while in flight.</summary>
        public string RecentPollActionLabel =>
            IsApplyingRecentPollRule
                ? "Applying..."
                : "Apply recent poll";

        /// <summary>Editable name field on the selected-connection detail panel.</summary>
        public string DetailName
        {
            get => mDetailName;
            set => SetDetailProperty(ref mDetailName, value);
        }

        /// <summary>Editable AE title field on the selected-connection detail panel.</summary>
        public string DetailAETitle
        {
            get => mDetailAETitle;
            set => SetDetailProperty(ref mDetailAETitle, value);
        }

        /// <summary>Editable host field on the selected-connection detail panel.</summary>
        public string DetailHost
        {
            get => mDetailHost;
            set => SetDetailProperty(ref mDetailHost, value);
        }

        /// <summary>Editable port field on the selected-connection detail panel.</summary>
        public string DetailPort
        {
            get => mDetailPort;
            set => SetDetailProperty(ref mDetailPort, value);
        }

        /// <summary>Editable role field on the selected-connection detail panel.</summary>
        public string DetailRole
        {
            get => mDetailRole;
            set => SetDetailProperty(ref mDetailRole, value);
        }

        /// <summary>Editable direction field on the selected-connection detail panel.</summary>
        public string DetailDirection
        {
            get => mDetailDirection;
            set => SetDetailProperty(ref mDetailDirection, value);
        }

        /// <summary>Free-text operator notes saved with the connection profile.</summary>
        public string DetailNotes
        {
            get => mDetailNotes;
            set => SetDetailProperty(ref mDetailNotes, value);
        }

        /// <summary>Whether the selected remote source is allowed to query (connection policy toggle).</summary>
        public bool DetailAllowsRemoteQuery
        {
            get => mDetailAllowsRemoteQuery;
            set => SetDetailProperty(ref mDetailAllowsRemoteQuery, value);
        }

        /// <summary>Whether the selected remote source is allowed to retrieve (connection policy toggle).</summary>
        public bool DetailAllowsRemoteRetrieve
        {
            get => mDetailAllowsRemoteRetrieve;
            set => SetDetailProperty(ref mDetailAllowsRemoteRetrieve, value);
        }

        /// <summary>Whether the selected remote source is allowed to serve Modality Worklist queries (connection policy toggle).</summary>
        public bool DetailAllowsRemoteModalityWorklist
        {
            get => mDetailAllowsRemoteModalityWorklist;
            set => SetDetailProperty(ref mDetailAllowsRemoteModalityWorklist, value);
        }

        /// <summary>Whether the selected remote source is allowed to query the Patient Root information model (connection policy toggle).</summary>
        public bool DetailAllowsPatientRootQuery
        {
            get => mDetailAllowsPatientRootQuery;
            set => SetDetailProperty(ref mDetailAllowsPatientRootQuery, value);
        }

        /// <summary>Whether the selected remote source may act as a C-MOVE destination (connection policy toggle).</summary>
        public bool DetailAllowsMoveDestination
        {
            get => mDetailAllowsMoveDestination;
            set => SetDetailProperty(ref mDetailAllowsMoveDestination, value);
        }

        /// <summary>Whether the selected remote source is expected to send a Storage Commitment N-EVENT-REPORT callback (connection policy toggle).</summary>
        public bool DetailAllowsStorageCommitmentCallback
        {
            get => mDetailAllowsStorageCommitmentCallback;
            set => SetDetailProperty(ref mDetailAllowsStorageCommitmentCallback, value);
        }

        /// <summary>
        /// Whether the selected connection is enabled. Disabling also clears any in-flight
        /// "marked offline" draft, since an offline connection is by definition enabled.
        /// </summary>
        public bool DetailConnectionEnabled
        {
            get => mDetailConnectionEnabled;
            set
            {
                if (!SetProperty(ref mDetailConnectionEnabled, value))
                {
                    return;
                }

                if (!value && mDetailMarkedOffline)
                {
                    mDetailMarkedOffline = false;
                    OnPropertyChanged(nameof(DetailMarkedOffline));
                }

                RaiseDetailPolicyPropertiesChanged();
            }
        }

        /// <summary>Whether the selected connection should use TLS.</summary>
        public bool DetailUseTls
        {
            get => mDetailUseTls;
            set => SetDetailProperty(ref mDetailUseTls, value);
        }

        /// <summary>Whether the selected connection should enforce the AE-title allowlist.</summary>
        public bool DetailRequireAeAllowlist
        {
            get => mDetailRequireAeAllowlist;
            set => SetDetailProperty(ref mDetailRequireAeAllowlist, value);
        }

        /// <summary>
        /// Operator-chosen "taken offline" flag for the selected connection. Only takes effect
        /// when the connection is otherwise enabled — see <see cref="DetailConnectionEnabled"/>.
        /// </summary>
        public bool DetailMarkedOffline
        {
            get => mDetailMarkedOffline;
            set => SetDetailProperty(ref mDetailMarkedOffline, DetailConnectionEnabled && value);
        }

        /// <summary>True when the detail panel's fields should be read-only (i.e. the selected connection is not a remote source, or a new connection is being created).</summary>
        public bool DetailFieldsReadOnly => SelectedConnection?.IsRemoteSource != true || IsCreatingConnection;

        /// <summary>True when the detail panel's Save button should be enabled: not loading/creating, and a remote-source connection is selected.</summary>
        public bool CanSaveSelectedDetail => !IsLoading && !IsCreatingConnection && SelectedConnection?.IsRemoteSource == true;

        /// <summary>True when the detail panel's "mark offline" toggle applies: Save is available and the connection is enabled.</summary>
        public bool CanMarkSelectedDetailOffline => CanSaveSelectedDetail && DetailConnectionEnabled;

        /// <summary>
        /// Effective severity for the detail-panel status banner, accounting for in-flight
        /// policy drafts and the enabled/offline toggles (not just the saved connection status).
        /// </summary>
        public StatusKind SelectedDetailStatusKind
        {
            get
            {
                if (SelectedConnection?.IsRemoteSource != true)
                {
                    return SelectedConnection?.StatusKind ?? StatusKind.Idle;
                }

                if (!DetailConnectionEnabled)
                {
                    return StatusKind.Idle;
                }

                if (DetailMarkedOffline)
                {
                    return StatusKind.Warn;
                }

                if (HasSelectedDetailPolicyDraftChanges())
                {
                    return StatusKind.Pending;
                }

                return SelectedConnection?.StatusKind ?? StatusKind.Idle;
            }
        }

        /// <summary>
        /// Effective label for the detail-panel status banner, matching whatever
        /// <see cref="SelectedDetailStatusKind"/> resolves to.
        /// </summary>
        public string SelectedDetailStatusLabel
        {
            get
            {
                if (SelectedConnection?.IsRemoteSource != true)
                {
                    return string.IsNullOrWhiteSpace(SelectedConnection?.StatusLabel)
                        ? "Not selected"
                        : SelectedConnection.StatusLabel;
                }

                var hasDraftChanges = HasSelectedDetailPolicyDraftChanges();

                if (!DetailConnectionEnabled)
                {
                    return hasDraftChanges ? "Disabled draft" : "Disabled";
                }

                if (DetailMarkedOffline)
                {
                    return hasDraftChanges ? "Offline draft" : "Offline";
                }

                if (hasDraftChanges)
                {
                    return "Policy draft";
                }

                return string.IsNullOrWhiteSpace(SelectedConnection?.StatusLabel)
                    ? "Not selected"
                    : SelectedConnection.StatusLabel;
            }
        }

        /// <summary>Hides the inline verification banner (e.g. when the user dismisses it) by raising <see cref="VerifyBannerVisibility"/>.</summary>
        public void DismissVerifyBanner()
        {
            if (!mIsVerifyBannerDismissed)
            {
                mIsVerifyBannerDismissed = true;
                OnPropertyChanged(nameof(VerifyBannerVisibility));
            }
        }

        /// <summary>
        /// Applies the current Pull rule for the selected connection through the helper.
        /// </summary>
        /// <returns>A result describing whether the rule was applied, with a detail line suitable for the status banner.</returns>
        public async Task<ConnectionDashboardPullRuleActionResult> ApplySelectedPullRuleAsync()
        {
            if (!IsProofPullRuleUiEnabled)
            {
                var proofOnlyDetail = "Pull rule management is locked for this proof build. Filtered proof pull rules must be created or replaced through the helper rule endpoints with the fixture destination as target.";
                ConnectionActionDetail = proofOnlyDetail;
                return new ConnectionDashboardPullRuleActionResult(
                    false,
                    SelectedConnection,
                    proofOnlyDetail);
            }

            if (!CanApplyPullRule || SelectedConnection is null)
            {
                ConnectionActionDetail = "Pull rule is not ready. Choose a remote source, keep at least one stable filter, and use positive limits.";
                return new ConnectionDashboardPullRuleActionResult(false, SelectedConnection, ConnectionActionDetail);
            }

            var connection = SelectedConnection;
            var request = new ConnectionPullRuleRequest
            {
                PatientId = PullRuleStableFilterValue(PullRulePatientId),
                AccessionNumber = PullRuleStableFilterValue(PullRuleAccessionNumber),
                StudyInstanceUid = PullRuleStableFilterValue(PullRuleStudyInstanceUid),
                Modality = PullRuleBlankIfAll(PullRuleModality),
                StudyDate = PullRuleStableFilterValue(PullRuleStudyDate),
                MaxQueryResults = ParsePositiveInt(PullRuleMaxQueryResults, 25),
                PollIntervalMinutes = PullRuleIsPollRule ? ParsePositiveInt(PullRulePollIntervalMinutes, 60) : 0
            };

            IsApplyingPullRule = true;
            ConnectionActionDetail = $"Applying helper pull rule for {connection.Name}...";
            try
            {
                var applied = await ConnectionCatalog.ApplyPullRuleAsync(connection.Id, request);
                if (!applied.IsApplied || applied.Snapshot is null)
                {
                    ConnectionActionDetail = string.IsNullOrWhiteSpace(applied.Detail)
                        ? "Helper did not apply the pull rule."
                        : applied.Detail;
                    return new ConnectionDashboardPullRuleActionResult(false, connection, ConnectionActionDetail);
                }

                ApplySnapshot(applied.Snapshot);
                var selected = Connections.FirstOrDefault(item =>
                    string.Equals(item.Id, connection.Id, StringComparison.OrdinalIgnoreCase));
                if (selected is not null)
                {
                    SelectConnection(selected);
                    ConnectionActionDetail = $"Applied {selected.Name} to the helper's scheduled pull set.";
                }
                else
                {
                    ConnectionActionDetail = $"Applied {connection.Name}, but the refreshed helper list did not contain it yet.";
                }

                return new ConnectionDashboardPullRuleActionResult(true, selected, ConnectionActionDetail);
            }
            finally
            {
                IsApplyingPullRule = false;
            }
        }

        /// <summary>
        /// Applies the current Recent poll rule for the selected source through the helper.
        /// </summary>
        /// <returns>A result describing whether the rule was applied, with a detail line suitable for the status banner.</returns>
        public async Task<ConnectionDashboardRecentPollRuleActionResult> ApplySelectedRecentPollRuleAsync()
        {
            if (!CanApplyRecentPollRule || SelectedConnection is null)
            {
                ConnectionActionDetail = "Recent poll rule is not ready. Choose a poll-capable remote source and use positive windows, limits, and interval.";
                return new ConnectionDashboardRecentPollRuleActionResult(false, SelectedConnection, ConnectionActionDetail);
            }

            var connection = SelectedConnection;
            var request = new RecentPollRuleRequest
            {
                LookbackDays = ParsePositiveInt(RecentPollLookbackDays, 1),
                Modality = PullRuleBlankIfAll(RecentPollModality),
                MaxQueryResults = ParsePositiveInt(RecentPollMaxQueryResults, 25),
                MaxStudiesPerRun = ParsePositiveInt(RecentPollMaxStudiesPerRun, 1),
                MaxInstancesPerRun = ParsePositiveInt(RecentPollMaxInstancesPerRun, 1),
                IntervalMinutes = ParsePositiveInt(RecentPollIntervalMinutes, 60)
            };

            IsApplyingRecentPollRule = true;
            ConnectionActionDetail = $"Applying helper recent poll rule for {connection.Name}...";
            try
            {
                var applied = await ConnectionCatalog.ApplyRecentPollRuleAsync(connection.Id, request);
                if (!applied.IsApplied || applied.Snapshot is null)
                {
                    ConnectionActionDetail = string.IsNullOrWhiteSpace(applied.Detail)
                        ? "Helper did not apply the recent poll rule."
                        : applied.Detail;
                    return new ConnectionDashboardRecentPollRuleActionResult(false, connection, ConnectionActionDetail);
                }

                ApplySnapshot(applied.Snapshot);
                var selected = Connections.FirstOrDefault(item =>
                    string.Equals(item.Id, connection.Id, StringComparison.OrdinalIgnoreCase));
                if (selected is not null)
                {
                    SelectConnection(selected);
                    ConnectionActionDetail = $"Applied {selected.Name} to the helper's recent-poll schedule set.";
                }
                else
                {
                    ConnectionActionDetail = $"Applied {connection.Name}, but the refreshed helper list did not contain it yet.";
                }

                return new ConnectionDashboardRecentPollRuleActionResult(true, selected, ConnectionActionDetail);
            }
            finally
            {
                IsApplyingRecentPollRule = false;
            }
        }

        /// <summary>
        /// Lets the user pick a DICOM studies profile file and imports it through the helper.
        /// </summary>
        /// <param name="templateId">Optional template id for the new profile (forwarded to the helper's import call).</param>
        public async Task EnsureProfileAsync(string templateId)
        {
            if (IsUpdatingProfile)
            {
                return;
            }

            var picker = new FileOpenPicker();
            picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            picker.FileTypeFilter.Add(".json");

            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                ProfileActionDetail = "No DICOM studies profile selected.";
                return;
            }

            await EnsureProfileAndImportRecentPollAsync(templateId, file.Name, () => file.OpenStreamForReadAsync());
        }

        /// <summary>
        /// Imports the contents of <paramref name="folder"/> using <paramref name="importMode"/> (loose DICOM folder vs. study/series folder), with a <paramref name="dryRun"/> preview option.
        /// </summary>
        internal async Task<LocalDicomFilesystemImportResult> ImportLooseDicomFolderAsync(
            StorageFolder folder,
            bool dryRun = false,
            LocalDicomFilesystemImportMode importMode = LocalDicomFilesystemImportMode.LooseDicomFolder)
        {
            if (folder is null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            ConnectionDashboardConnectionSummary destination;
            if (string.IsNullOrWhiteSpace(LocalDestinationSummaryText))
            {
                IsSelectingLocalDestination = true;
                try
                {
                    var selection = await ChooseOrCreateLocalDestinationAsync();
                    if (!selection.IsReady || selection.Destination is null)
                    {
                        ProfileActionDetail = selection.Detail;
                        ConnectionActionDetail = selection.Detail;
                        return new LocalDicomFilesystemImportResult(
                            false,
                            LocalDicomFilesystemImportResult.SchemaValue,
                            string.Empty,
                            AlbeRo.Classes.LocalDicomFilesystemImportMode.LooseDicomFolder,
                            false,
                            string.Empty,
                            string.Empty,
                            0,
                            string.Empty,
                            "Local destination is not configured.");
                    }

                    destination = selection.Destination.Connection ?? BuildFallbackDestinationConnection(folder.Name);
                }
                finally
                {
                    IsSelectingLocalDestination = false;
                }
            }
            else
            {
                destination = BuildFallbackDestinationConnection(folder.Name);
            }

            var destinationName = destination.Name ?? folder.Name;
            var workingLabel = importMode == AlbeRo.Classes.LocalDicomFilesystemImportMode.StudySeriesFolder
                ? $"{(dryRun ? "Reviewing" : "Preparing")} {folder.Name} for study/series import."
                : $"{(dryRun ? "Reviewing" : "Preparing")} {folder.Name} for loose DICOM folder import.";

            ProfileActionDetail = workingLabel;
            ConnectionActionDetail = workingLabel;

            return await LocalDicomFilesystemImportClient.ApplyAsync(
                folder,
                destination,
                destinationName,
                dryRun: dryRun,
                importMode: importMode);
        }
    }
}
