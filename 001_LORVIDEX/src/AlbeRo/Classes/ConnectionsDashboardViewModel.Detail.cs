using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Models;
using Windows.UI.Xaml;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The selected connection's detail editor (its fields, whether they changed, the draft they make), the verify
    /// banner, the pull-rule drafts and the lines each action result is told in.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>The connection the detail pane shows (the selected one).</summary>
        public ConnectionDashboardRow SelectedDetail => SelectedConnection;

        /// <summary>What the detail editor holds now, as the draft the service saves.</summary>
        public ConnectionDashboardConnectionDraft SelectedDetailEditor => BuildSelectedDetailDraft();

        /// <summary>Selects a connection and loads its detail editor from it.</summary>
        private void SelectConnection(ConnectionDashboardRow row)
        {
            if (ReferenceEquals(SelectedConnection, row))
            {
                LoadSelectedDetail();
            }
            else
            {
                SelectedConnection = row;
            }
        }

        /// <summary>Selects the connection with this AE title (or kind, for the rows that have none), if it is listed.</summary>
        public void SelectSourceAETitle(string aeTitle)
        {
            string wanted = NormalizeDetailValue(aeTitle);
            if (wanted == null)
            {
                return;
            }

            ConnectionDashboardRow row = Connections.FirstOrDefault(item =>
                string.Equals(item?.SourceAETitle, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item?.Kind, wanted, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                SelectConnection(row);
            }
            else
            {
                mPendingSelectedSourceAETitle = wanted;
            }
        }

        /// <summary>Shows this connection in the detail pane (null clears it).</summary>
        public void SetSelectedDetail(ConnectionDashboardRow row)
        {
            SelectConnection(row);
        }

        /// <summary>Puts the selected connection's saved values back into the detail editor.</summary>
        public void ClearSelectedDetailDraft()
        {
            LoadSelectedDetail();
        }

        /// <summary>Drops the unsaved edits of the detail editor.</summary>
        public void CancelSelectedDetailEdit()
        {
            LoadSelectedDetail();
            ConnectionActionDetail = SelectedConnection == null ? null : "Changes to " + SelectedConnection.Name + " were not saved.";
        }

        /// <summary>Says on the detail pane's line what went wrong (or right) with the editor's values.</summary>
        public void ShowSelectedDetailEditorStatus(string detail, bool isError)
        {
            ConnectionActionDetail = detail;
            LoadError = isError ? detail : null;
        }

        /// <summary>Why the detail editor cannot be saved as it is, or null when it can.</summary>
        public string GetSelectedDetailValidationError()
        {
            if (SelectedConnection?.IsRemoteSource != true)
            {
                return "Choose a saved PACS, modality or peer connection first.";
            }

            if (NormalizeDetailValue(DetailAETitle) == null)
            {
                return "AE title is required.";
            }

            if (NormalizeDetailValue(DetailAETitle).Length > 16)
            {
                return "AE title can be at most 16 characters.";
            }

            if (NormalizeDetailValue(DetailHost) == null)
            {
                return "Host is required.";
            }

            if (!int.TryParse(DetailPort?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
            {
                return "Port must be between 1 and 65535.";
            }

            return null;
        }

        /// <summary>Fills the detail editor from the selected connection.</summary>
        private void LoadSelectedDetail()
        {
            ConnectionDashboardRow row = SelectedConnection;
            mDetailName = row?.Name;
            mDetailAETitle = row?.SourceAETitle;
            mDetailHost = row?.Host;
            mDetailPort = row != null && row.Port > 0 ? row.Port.ToString(CultureInfo.InvariantCulture) : null;
            mDetailRole = row?.RoleKind ?? row?.Role;
            mDetailDirection = row?.Direction;
            mDetailNotes = row?.Notes;
            mDetailAllowsRemoteQuery = row?.AllowsRemoteQuery ?? false;
            mDetailAllowsRemoteRetrieve = row?.AllowsRemoteRetrieve ?? false;
            mDetailAllowsRemoteModalityWorklist = row?.AllowsRemoteModalityWorklist ?? false;
            mDetailAllowsPatientRootQuery = row?.AllowsPatientRootQuery ?? false;
            mDetailAllowsMoveDestination = row?.AllowsMoveDestination ?? false;
            mDetailAllowsStorageCommitmentCallback = row?.AllowsStorageCommitmentCallback ?? false;
            mDetailConnectionEnabled = row?.IsConnectionEnabled ?? false;
            mDetailUseTls = row?.UseTls ?? false;
            mDetailRequireAeAllowlist = row?.RequireAeAllowlist ?? false;
            mDetailMarkedOffline = row?.IsMarkedOffline ?? false;
            mDetailVerificationResult = null;
            mDetailVerificationAt = null;
            RaiseSelectedConnectionPropertiesChanged();
        }

        /// <summary>Tells the view that everything shown about the selected connection may have changed.</summary>
        private void RaiseSelectedConnectionPropertiesChanged()
        {
            foreach (string name in new[]
            {
                nameof(SelectedDetail), nameof(DetailName), nameof(DetailAETitle), nameof(DetailHost), nameof(DetailPort),
                nameof(DetailRole), nameof(DetailDirection), nameof(DetailNotes), nameof(DetailUseTls), nameof(DetailRequireAeAllowlist),
                nameof(DetailFieldsReadOnly), nameof(CanSaveSelectedDetail), nameof(CanVerifySelected), nameof(CanVerifyAll),
                nameof(IsSelectedDicomWebEndpoint), nameof(DicomWebDetailVisibility), nameof(DimseDetailPolicyVisibility),
                nameof(DetailAETitleLabel), nameof(DetailHostLabel), nameof(DetailPortLabel), nameof(Hfa3HistoricalExportVisibility),
                nameof(CanWriteHfa3MigrationRunSummary), nameof(IsPullRuleSourceSelected), nameof(IsRecentPollSourceSelected),
                nameof(CanApplyPullRule), nameof(CanApplyRecentPollRule), nameof(RecentPollSetupVisibility), nameof(SelectedProfileDetail),
                nameof(ConnectionActionInProgress),
            })
            {
                OnPropertyChanged(name);
            }

            RaiseDetailPolicyPropertiesChanged();
        }

        /// <summary>Tells the view that the policy switches and the status they give may have changed.</summary>
        private void RaiseDetailPolicyPropertiesChanged()
        {
            foreach (string name in new[]
            {
                nameof(DetailConnectionEnabled), nameof(DetailMarkedOffline), nameof(CanMarkSelectedDetailOffline),
                nameof(DetailAllowsRemoteQuery), nameof(DetailAllowsRemoteRetrieve), nameof(DetailAllowsRemoteModalityWorklist),
                nameof(DetailAllowsPatientRootQuery), nameof(DetailAllowsMoveDestination), nameof(DetailAllowsStorageCommitmentCallback),
                nameof(SelectedDetailStatusKind), nameof(SelectedDetailStatusLabel), nameof(CanSaveSelectedDetail),
            })
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>True when a policy switch of the editor differs from the saved connection.</summary>
        private bool HasSelectedDetailPolicyDraftChanges()
        {
            ConnectionDashboardRow row = SelectedConnection;
            if (row?.IsRemoteSource != true)
            {
                return false;
            }

            return DetailConnectionEnabled != row.IsConnectionEnabled
                || DetailMarkedOffline != row.IsMarkedOffline
                || DetailAllowsRemoteQuery != row.AllowsRemoteQuery
                || DetailAllowsRemoteRetrieve != row.AllowsRemoteRetrieve
                || DetailAllowsRemoteModalityWorklist != row.AllowsRemoteModalityWorklist
                || DetailAllowsPatientRootQuery != row.AllowsPatientRootQuery
                || DetailAllowsMoveDestination != row.AllowsMoveDestination
                || DetailAllowsStorageCommitmentCallback != row.AllowsStorageCommitmentCallback
                || DetailUseTls != row.UseTls
                || DetailRequireAeAllowlist != row.RequireAeAllowlist;
        }

        /// <summary>True when the draft still points at the AE title, host and port the selected connection has saved.</summary>
        private bool IsDetailEndpointUnchanged(ConnectionDashboardConnectionDraft draft)
        {
            ConnectionDashboardRow row = SelectedConnection;
            return row != null
                && string.Equals(NormalizeDetailValue(draft?.AETitle), NormalizeDetailValue(row.SourceAETitle), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeDetailValue(draft?.Host), NormalizeDetailValue(row.Host), StringComparison.OrdinalIgnoreCase)
                && (draft?.Port ?? 0) == row.Port;
        }

        /// <summary>The detail editor's values as a connection draft (the saved AE title as the one it replaces).</summary>
        private ConnectionDashboardConnectionDraft BuildSelectedDetailDraft()
        {
            ConnectionDashboardRow row = SelectedConnection;
            int.TryParse(DetailPort?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port);
            var services = new List<string> { "verification" };
            if (DetailAllowsRemoteQuery || DetailAllowsPatientRootQuery)
            {
                services.Add("remote-query");
            }

            if (DetailAllowsRemoteRetrieve)
            {
                services.Add("remote-retrieve");
            }

            if (DetailAllowsRemoteModalityWorklist)
            {
                services.Add("remote-mwl");
            }

            if (DetailAllowsMoveDestination)
            {
                services.Add("move-destination");
            }

            if (DetailAllowsStorageCommitmentCallback)
            {
                services.Add("storage-commitment-callback");
            }

            var models = new List<string>();
            if (DetailAllowsRemoteQuery || DetailAllowsRemoteRetrieve)
            {
                models.Add("study-root");
            }

            if (DetailAllowsPatientRootQuery)
            {
                models.Add("patient-root");
            }

            if (DetailAllowsRemoteModalityWorklist)
            {
                models.Add("modality-worklist");
            }

            return new ConnectionDashboardConnectionDraft
            {
                RoleKind = NormalizeDetailValue(row?.RoleKind) ?? NormalizeDetailValue(DetailRole),
                PreviousAETitle = row?.SourceAETitle,
                ProfileId = row?.ProfileId,
                FriendlyName = NormalizeDetailValue(DetailName),
                AETitle = NormalizeDetailValue(DetailAETitle),
                Host = NormalizeDetailValue(DetailHost),
                Port = port,
                Direction = NormalizeDetailValue(DetailDirection),
                Notes = NormalizeDetailValue(DetailNotes),
                IsEnabled = DetailConnectionEnabled,
                UseTls = DetailUseTls,
                RequireAeAllowlist = DetailRequireAeAllowlist,
                IsMarkedOffline = DetailConnectionEnabled && DetailMarkedOffline,
                AllowedServices = services,
                PreferredQueryModels = models,
                AllowedCapabilities = new List<string>(row?.AllowedCapabilities ?? new List<string>()),
                ObservedCapabilities = new List<string>(row?.ObservedCapabilities ?? new List<string>()),
            };
        }

        /// <summary>Keeps the C-ECHO result of an edited (not yet saved) endpoint, so a save carries it.</summary>
        private void CaptureDetailVerification(ConnectionDashboardVerifyResult result, ConnectionDashboardConnectionDraft draft)
        {
            mDetailVerificationResult = result;
            mDetailVerificationAt = result == null ? null : DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>Puts the kept C-ECHO result into the draft when it was taken for the same endpoint.</summary>
        private void ApplyCurrentDetailVerificationToDraft(ConnectionDashboardConnectionDraft draft)
        {
            ConnectionDashboardVerifyResult result = mDetailVerificationResult;
            if (draft == null || result == null
                || !string.Equals(NormalizeDetailValue(result.SourceAETitle), NormalizeDetailValue(draft.AETitle), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            draft.LastVerificationStatus = result.Succeeded ? ConfigService.SOURCE_VERIFICATION_STATUS_PASSED : ConfigService.SOURCE_VERIFICATION_STATUS_FAILED;
            draft.LastVerificationDetail = result.Detail;
            draft.LastVerificationAt = mDetailVerificationAt;
            draft.ObservedCapabilitiesAt = result.Attempted ? mDetailVerificationAt : null;
            draft.ObservedServices = new List<string>(result.ObservedServices ?? new List<string>());
            draft.ObservedQueryModels = new List<string>(result.ObservedQueryModels ?? new List<string>());
            draft.ObservedCapabilities = new List<string>(result.ObservedCapabilities ?? new List<string>());
        }

        // The verify banner.
        public StatusKind VerifyBannerKind
        {
            get => mVerifyBannerKind;
            private set => SetProperty(ref mVerifyBannerKind, value);
        }

        public string VerifyActionDetail => mVerifyActionDetail;

        public string VerifyActionSourceAETitle => mVerifyActionSourceAETitle;

        public Visibility VerifyBannerVisibility =>
            !mIsVerifyBannerDismissed && !string.IsNullOrWhiteSpace(mVerifyActionDetail) ? Visibility.Visible : Visibility.Collapsed;

        public bool IsVerifyBannerDismissible => mVerifyBannerDismissible;

        /// <summary>Shows the verify banner with the current verify line, in the given state.</summary>
        private void SetVerifyBanner(StatusKind kind, bool dismissible)
        {
            mIsVerifyBannerDismissed = false;
            mVerifyBannerDismissible = dismissible;
            VerifyBannerKind = kind;
            OnPropertyChanged(nameof(VerifyActionDetail));
            OnPropertyChanged(nameof(VerifyActionSourceAETitle));
            OnPropertyChanged(nameof(VerifyBannerVisibility));
            OnPropertyChanged(nameof(IsVerifyBannerDismissible));
        }

        /// <summary>Shows the outcome of a set-up check on the verify banner: its caption, target, outcome and explanation.</summary>
        public void SetVerifyBanner(
            string caption,
            string targetName,
            bool succeeded,
            string statusText,
            string diagnosticSummary,
            string outcomeTitle,
            string userResult,
            string explanation)
        {
            mVerifyActionSourceAETitle = targetName;
            mVerifyActionDetail = JoinDisplayParts(" | ",
                JoinDisplayParts(": ", caption, targetName),
                outcomeTitle,
                statusText,
                userResult,
                explanation,
                diagnosticSummary);
            ConnectionActionDetail = JoinDisplayParts(" ", outcomeTitle, userResult);
            SetVerifyBanner(succeeded ? StatusKind.Ok : StatusKind.Err, true);
        }

        // The lines action results are told in.
        private static string BuildVerifyActionDetail(ConnectionDashboardVerifyResult result)
        {
            if (result == null)
            {
                return "C-ECHO finished without a result.";
            }

            return JoinDisplayParts(" | ",
                JoinDisplayParts(": ", result.SourceAETitle, result.Status ?? (result.Succeeded ? "Verification passed" : "Verification failed")),
                result.Detail,
                result.FollowUp,
                NormalizeDetailValue(result.AuditFolderPath) == null ? null : "Audit: " + result.AuditFolderPath.Trim());
        }

        private static string BuildConnectionActionDetail(ConnectionDashboardConnectionActionResult result)
        {
            return result == null
                ? "The connection was not saved."
                : JoinDisplayParts(": ", result.Status, result.Detail) ?? (result.Succeeded ? "Connection saved." : "The connection was not saved.");
        }

        private static string BuildPullRuleActionDetail(ConnectionDashboardPullRuleActionResult result)
        {
            return result == null
                ? "The pull rule was not applied."
                : JoinDisplayParts(": ", result.Status, result.Detail) ?? (result.Succeeded ? "Pull rule applied." : "The pull rule was not applied.");
        }

        private static string BuildRecentPollActionDetail(ConnectionDashboardRecentPollRuleActionResult result)
        {
            return result == null
                ? "The recent poll rule was not applied."
                : JoinDisplayParts(": ", result.Status, result.Detail) ?? (result.Succeeded ? "Recent poll rule applied." : "The recent poll rule was not applied.");
        }

        private static string BuildProfileActionDetail(ConnectionDashboardProfileActionResult result)
        {
            return NormalizeDetailValue(result?.Detail) ?? "Profile setup finished without a result.";
        }

        // The pull and recent-poll rule drafts.
        /// <summary>The text of a stable filter, or null when empty or a wildcard ("*", "?").</summary>
        private static string PullRuleStableFilterValue(string value)
        {
            string text = NormalizeDetailValue(value);
            return text == null || text.IndexOfAny(new[] { '*', '?' }) >= 0 ? null : text;
        }

        /// <summary>The modality filter, or null for "all" (no filter).</summary>
        private static string PullRuleBlankIfAll(string value)
        {
            string text = NormalizeDetailValue(value);
            return text == null || string.Equals(text, "all", StringComparison.OrdinalIgnoreCase) || text == "*" ? null : text;
        }

        /// <summary>True when the pull rule has a Patient ID, Accession or Study UID without wildcards.</summary>
        private bool HasStablePullRuleFilter()
        {
            return PullRuleStableFilterValue(PullRulePatientId) != null
                || PullRuleStableFilterValue(PullRuleAccessionNumber) != null
                || PullRuleStableFilterValue(PullRuleStudyInstanceUid) != null;
        }

        private ConnectionDashboardPullRuleDraft BuildSelectedPullRuleDraft()
        {
            ConnectionDashboardRow row = SelectedConnection;
            return new ConnectionDashboardPullRuleDraft
            {
                SourceAETitle = row?.SourceAETitle,
                SourceProfileId = row?.ProfileId,
                SourceDisplayName = row?.Name,
                IsPollRule = PullRuleIsPollRule,
                PollIntervalMinutes = PullRuleIsPollRule ? ParsePositiveInt(PullRulePollIntervalMinutes, 60) : 0,
                PatientId = PullRuleStableFilterValue(PullRulePatientId),
                AccessionNumber = PullRuleStableFilterValue(PullRuleAccessionNumber),
                StudyInstanceUid = PullRuleStableFilterValue(PullRuleStudyInstanceUid),
                StudyDate = NormalizeDetailValue(PullRuleStudyDate),
                Modality = PullRuleBlankIfAll(PullRuleModality),
                MaxQueryResults = ParsePositiveInt(PullRuleMaxQueryResults, 25),
            };
        }

        private ConnectionDashboardRecentPollRuleDraft BuildSelectedRecentPollRuleDraft()
        {
            ConnectionDashboardRow row = SelectedConnection;
            return new ConnectionDashboardRecentPollRuleDraft
            {
                SourceAETitle = row?.SourceAETitle,
                SourceDisplayName = row?.Name,
                Modality = PullRuleBlankIfAll(RecentPollModality),
                PollIntervalMinutes = ParsePositiveInt(RecentPollIntervalMinutes, 60),
                LookbackDays = ParsePositiveInt(RecentPollLookbackDays, 1),
                MaxQueryResults = ParsePositiveInt(RecentPollMaxQueryResults, 25),
                MaxRetrieveStudiesPerRun = ParsePositiveInt(RecentPollMaxStudiesPerRun, 1),
                MaxRetrieveInstancesPerRun = ParsePositiveInt(RecentPollMaxInstancesPerRun, 1),
            };
        }

        /// <summary>The non-empty parts, trimmed, joined with the separator (null when none is left).</summary>
        private static string JoinDisplayParts(string separator, params string[] parts)
        {
            List<string> kept = (parts ?? Array.Empty<string>()).Select(NormalizeDetailValue).Where(part => part != null).ToList();
            return kept.Count == 0 ? null : string.Join(separator ?? string.Empty, kept);
        }
    }
}
