using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;
using Newtonsoft.Json;

namespace AlbeRo.ViewModels
{
    /// <summary>
    /// The dashboard's operations on a saved connection (the set-up check and how it is reported), the selected
    /// connection's set-up guidance, the import of a DICOM studies profile, the Import Center's destination and the
    /// lines the rule runs and folder imports are told in.
    /// </summary>
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>Saves a connection the add-connection wizard describes (and selects it when saved).</summary>
        internal Task<ConnectionDashboardConnectionActionResult> SaveConnectionDraftAsync(ConnectionDashboardConnectionDraft draft) => CreateConnectionAsync(draft);

        /// <summary>The set-up guidance for the selected connection (null for rows that are not saved remote AEs).</summary>
        public ConnectionProfileDetail SelectedProfileDetail =>
            ConnectorOnboardingProfileService.BuildDetail(SelectedConnection, WorklistSetupAeTitle, WorklistSetupAddress, WorklistSetupPort);

        /// <summary>How the add-connection wizard names a kind of connection.</summary>
        public ConnectionProfileDefinition GetConnectionProfile(ConnectionProfileType profileType) => ConnectionProfileDefinition.For(profileType);

        /// <summary>Runs an operation on a saved connection through the runtime and says how it went.</summary>
        public async Task<RemoteOperationExecutionResult> ExecuteConnectionOperationAsync(
            ConnectionRuntimeService runtime,
            DicomConnectionRecord record,
            DicomOperationKind kind,
            Task<RemoteOperationRequest> requestTask)
        {
            IsVerifying = true;
            LoadError = null;
            ConnectionActionDetail = "Checking " + (record?.Name ?? "the connection") + ".";
            try
            {
                RemoteOperationRequest request = await requestTask;
                RemoteOperationExecutionResult result = await (runtime ?? ConnectionRuntimeService.Instance).ExecuteAsync(request, CancellationToken.None);
                ConnectionActionDetail = DicomOperationOutcomeFormatter.BuildOutcomeTitle(result) + ": " + DicomOperationOutcomeFormatter.BuildUserResult(result);
                return result;
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                ConnectionActionDetail = "The check did not run: " + ex.Message;
                return new RemoteOperationExecutionResult
                {
                    Kind = kind,
                    Target = record,
                    Success = false,
                    Status = "Not run",
                    Detail = ex.Message,
                    StartedAt = DateTimeOffset.Now,
                    FinishedAt = DateTimeOffset.Now,
                };
            }
            finally
            {
                IsVerifying = false;
            }
        }

        /// <summary>The operation's facts in one line, for support.</summary>
        public string GetOperationDiagnosticSummary(RemoteOperationExecutionResult result)
        {
            if (result == null)
            {
                return null;
            }

            return JoinDisplayParts(" ",
                "operation=" + result.Kind,
                "target=" + (result.Target?.AETitle ?? result.Target?.Id ?? "(none)"),
                "endpoint=" + (result.Target == null ? "(none)" : (result.Target.Host ?? "?") + ":" + result.Target.Port.ToString(CultureInfo.InvariantCulture)),
                "success=" + result.Success.ToString().ToLowerInvariant(),
                "status=" + (result.Status ?? "(none)"),
                "source=" + (result.Source == null ? "(none)" : result.Source.Kind + "/" + result.Source.Reason + "/" + result.Source.Origin),
                "ms=" + ((int)(result.FinishedAt - result.StartedAt).TotalMilliseconds).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Writes the operation's outcome to the support log.</summary>
        public Task CaptureOperationOutcomeSupportLogAsync(DicomConnectionRecord record, RemoteOperationExecutionResult result)
        {
            return App.AppendSupportDiagnosticAsync(
                "ConnectionsDashboard",
                "stage=operation-outcome name=" + (record?.Name ?? "(none)") + " " + GetOperationDiagnosticSummary(result)
                    + (string.IsNullOrWhiteSpace(result?.Detail) ? string.Empty : " detail=" + result.Detail.Trim()),
                null);
        }

        /// <summary>
        /// The set-up guidance's confirmation: "already done" records the connection's set-up profile (made when missing)
        /// so the workflow shows as set up; the other actions are handled by the page.
        /// </summary>
        public async Task RunProfileActionAsync(string actionId)
        {
            ConnectionProfileDetail detail = SelectedProfileDetail;
            if (detail == null || !string.Equals(actionId, ConnectorOnboardingProfileService.AlreadyDoneActionId, StringComparison.Ordinal))
            {
                return;
            }

            await CreateConnectionProfileAsync(detail.TemplateId);
        }

        /// <summary>
        /// The advanced DICOM actions the dashboard offers by id: "verify-all", "setup-summary", "migration-summary",
        /// "run-due-rules", "run-manual-rules", "refresh-worklist", "reload".
        /// </summary>
        public Task RunAdvancedDiagnosticActionAsync(string actionId)
        {
            switch ((actionId ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "verify-all":
                    return VerifyAllConnectionsAsync();
                case "setup-summary":
                    return WriteWorklistSetupReadinessSummaryAsync();
                case "migration-summary":
                    return WriteHfa3MigrationRunSummaryAsync();
                case "run-due-rules":
                    return RunDuePollRulesAsync();
                case "run-manual-rules":
                    return RunManualRulesAsync();
                case "refresh-worklist":
                    return RefreshLocalWorklistAsync();
                case "reload":
                    return RefreshAsync();
                default:
                    ConnectionActionDetail = "That action is not available here.";
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Imports a DICOM studies profile file: a recent-poll rule for a saved remote source (its AE title, window and
        /// caps as JSON). The template's set-up profile is made first, then the rule is applied.
        /// </summary>
        private async Task EnsureProfileAndImportRecentPollAsync(string templateId, string fileName, Func<Task<Stream>> openStream)
        {
            IsUpdatingProfile = true;
            LoadError = null;
            ProfileActionDetail = "Importing " + fileName + ".";
            try
            {
                ConnectionDashboardRecentPollRuleDraft draft;
                using (Stream stream = await openStream())
                using (var reader = new StreamReader(stream))
                {
                    draft = JsonConvert.DeserializeObject<ConnectionDashboardRecentPollRuleDraft>(await reader.ReadToEndAsync());
                }

                if (string.IsNullOrWhiteSpace(draft?.SourceAETitle))
                {
                    ProfileActionDetail = fileName + " does not name a remote source (SourceAETitle); nothing was imported.";
                    return;
                }

                ConnectionDashboardProfileActionResult profile = await mConnectionDashboardService.EnsureProfileAsync(templateId ?? "generic-remote-pacs-pull");
                ConnectionDashboardRecentPollRuleActionResult rule = await mConnectionDashboardService.ApplyRecentSourcePollingRuleAsync(draft);
                ProfileActionDetail = JoinDisplayParts(" ", BuildProfileActionDetail(profile), BuildRecentPollActionDetail(rule));
                if (rule?.Succeeded == true)
                {
                    mPendingSelectedSourceAETitle = rule.SourceAETitle;
                    mPendingSelectedAutomationRuleId = rule.RuleId;
                    await RefreshAsync();
                }
            }
            catch (JsonException ex)
            {
                ProfileActionDetail = fileName + " is not a DICOM studies profile: " + ex.Message;
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                ProfileActionDetail = "The profile import failed: " + ex.Message;
            }
            finally
            {
                IsUpdatingProfile = false;
            }
        }

        /// <summary>Where a folder import lands: the local DICOM receiver, when it is set up.</summary>
        private Task<LocalDestinationSelection> ChooseOrCreateLocalDestinationAsync()
        {
            ConnectionDashboardRow listener = Connections.FirstOrDefault(row => string.Equals(row?.Kind, "local-listener", StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(listener == null
                ? new LocalDestinationSelection
                {
                    IsReady = false,
                    Detail = "Set up this workstation's DICOM receiver in Settings first: imported studies are kept in its local store.",
                }
                : new LocalDestinationSelection
                {
                    IsReady = true,
                    Destination = new LocalDestination { Connection = new ConnectionDashboardConnectionSummary { Name = listener.Name } },
                    Detail = "Importing into " + listener.Name + ".",
                });
        }

        /// <summary>The destination named after the folder, when no receiver row names one.</summary>
        private static ConnectionDashboardConnectionSummary BuildFallbackDestinationConnection(string folderName)
        {
            return new ConnectionDashboardConnectionSummary
            {
                Name = string.IsNullOrWhiteSpace(folderName) ? "Local DICOM store" : "Local DICOM store (" + folderName.Trim() + ")",
            };
        }

        private static string BuildFilesystemImportModeLabel(LocalDicomFilesystemImportMode mode)
        {
            switch (mode)
            {
                case LocalDicomFilesystemImportMode.DicomdirMediaOnly:
                    return "the files its DICOMDIR names";
                case LocalDicomFilesystemImportMode.StudySeriesFolder:
                    return "the study/series folders";
                default:
                    return "every DICOM file";
            }
        }

        /// <summary>What a folder import (or its dry run) found and did, in one line.</summary>
        private static string BuildFilesystemImportActionDetail(LocalDicomFilesystemImportResult result)
        {
            if (result == null)
            {
                return "The folder import finished without a result.";
            }

            if (!result.Succeeded)
            {
                return "The folder import did not finish: " + (result.FailureDetail ?? "no reason was given") + ".";
            }

            string found = result.ValidDicomFileCount.ToString(CultureInfo.CurrentCulture) + " DICOM file(s) among "
                + result.ScannedFileCount.ToString(CultureInfo.CurrentCulture) + " looked at in " + (result.SourceLabel ?? result.SourceFolderPath ?? "the folder");
            string done = result.DryRun
                ? "; " + result.WouldImportCount.ToString(CultureInfo.CurrentCulture) + " would be imported (dry run, nothing changed)"
                : "; " + result.ImportedInstanceCount.ToString(CultureInfo.CurrentCulture) + " imported, "
                    + result.AlreadyRetainedInstanceCount.ToString(CultureInfo.CurrentCulture) + " already kept, "
                    + result.RegistrationFailureCount.ToString(CultureInfo.CurrentCulture) + " failed";
            string limits = result.CandidateLimitReached || result.RegistrationLimitReached ? " The import stopped at its limit; run it again for the rest." : string.Empty;
            return found + done + "." + limits;
        }

        /// <summary>What one rule run did, in one line.</summary>
        private static string BuildAutomationRuleRunDetail(string label, DicomAutomationRuleRunResult result)
        {
            if (result == null)
            {
                return label + ": no result.";
            }

            return label + " " + (result.RuleId ?? string.Empty) + ": " + (result.Status ?? "finished")
                + " (" + result.QueryResultCount.ToString(CultureInfo.CurrentCulture) + " found, "
                + result.RetrieveAttemptCount.ToString(CultureInfo.CurrentCulture) + " retrieved, "
                + result.RegisteredInstanceCount.ToString(CultureInfo.CurrentCulture) + " kept)"
                + (string.IsNullOrWhiteSpace(result.Detail) ? "." : ": " + result.Detail.Trim());
        }

        /// <summary>What a batch of rule runs did, in one line.</summary>
        private static string BuildAutomationBatchDetail(string label, DicomAutomationRunnerBatchResult result)
        {
            if (result == null)
            {
                return label + ": no result.";
            }

            if (result.CandidateRuleCount == 0)
            {
                return label + ": no rule was due.";
            }

            return label + ": " + result.ExecutedRuleCount.ToString(CultureInfo.CurrentCulture) + " of "
                + result.CandidateRuleCount.ToString(CultureInfo.CurrentCulture) + " ran, "
                + result.SucceededRuleCount.ToString(CultureInfo.CurrentCulture) + " succeeded, "
                + result.FailedRuleCount.ToString(CultureInfo.CurrentCulture) + " failed, "
                + result.SkippedRuleCount.ToString(CultureInfo.CurrentCulture) + " skipped.";
        }

        /// <summary>Whether a folder import has somewhere to land, and where.</summary>
        private sealed class LocalDestinationSelection
        {
            public bool IsReady { get; set; }
            public LocalDestination Destination { get; set; }
            public string Detail { get; set; }
        }

        private sealed class LocalDestination
        {
            public ConnectionDashboardConnectionSummary Connection { get; set; }
        }
    }
}
