/*
 * Handles the actions a user can trigger from the connections dashboard: creating a setup profile,
 * opening the local worklist, importing a DICOM folder, loading the patient review queue, guiding
 * manual auto sign-in and pairing the local agent. Most actions follow one pattern: set a busy
 * flag or a status line, await a singleton service or store, write the outcome into status text,
 * then refresh the dashboard. The busy flags IsUpdatingProfile and IsImportingFolder block a
 * second run while one is in flight. They are reset in finally blocks so that a thrown error never
 * leaves an action locked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Passes templateId unchanged to the dashboard service. The service result becomes the
        /// profile status line, and the whole dashboard is then reloaded.
        /// </summary>
        public async Task CreateConnectionProfileAsync(string templateId)
        {
            // A call made while another is running returns at once and is not queued, so a double
            // click sends only one profile request.
            if (IsUpdatingProfile)
            {
                return;
            }

            IsUpdatingProfile = true;
            // Clears any error left by an earlier action so it is not shown next to this attempt's
            // status.
            LoadError = null;
            ProfileActionDetail = "Creating setup profile.";

            try
            {
                var result = await mConnectionDashboardService.EnsureProfileAsync(templateId);
                ProfileActionDetail = BuildProfileActionDetail(result);
                // Reached only when EnsureProfileAsync succeeds. On failure the catch skips the
                // refresh and the dashboard keeps its previous data.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                ProfileActionDetail = "Profile setup failed before it could be saved: " + ex.Message;
            }
            finally
            {
                // Runs even after an exception, so profile creation can be started again.
                IsUpdatingProfile = false;
            }

        }

        /// <summary>
        /// Refreshes the worklist at most once per view model. A refresh is also skipped when the
        /// service has already synced this session and has no unread left-out items.
        /// </summary>
        public async Task LoadWorklistOnViewOpenAsync()
        {
            if (mWorklistOpenedThisSession)
            {
                return;
            }

            // Set before the early return and before the await. A second open, whether during the
            // refresh or after a skipped one, therefore returns without trying again.
            mWorklistOpenedThisSession = true;
            // For example, a session that has synced with UnreadLeftOutCount 0 returns here, while
            // a count of 3 falls through to a refresh.
            if (LocalDicomModalityWorklistService.Instance.HasSyncedThisSession &&
                LocalDicomModalityWorklistService.Instance.UnreadLeftOutCount <= 0)
            {
                return;
            }

            await RefreshLocalWorklistAsync();
        }

        /// <summary>
        /// Imports the retained DICOM instances found under the picked folder, or only takes an
        /// inventory of them on a dry run. An unpicked folder is reported, not traversed.
        /// </summary>
        internal async Task<LocalDicomFilesystemImportResult> ImportDicomFolderAsync(
            Windows.Storage.StorageFolder folder,
            LocalDicomFilesystemImportMode importMode,
            bool dryRun)
        {
            // A missing folder returns Attempted false without touching the busy flag, the status
            // text or LoadError.
            if (folder == null)
            {
                return new LocalDicomFilesystemImportResult
                {
                    Attempted = false,
                    Succeeded = false,
                    FailureDetail = "folder-not-selected"
                };
            }

            // A concurrent import is rejected with a result rather than awaited, so the caller can
            // tell it apart from a failure.
            if (IsImportingFolder)
            {
                return new LocalDicomFilesystemImportResult
                {
                    Attempted = false,
                    Succeeded = false,
                    FailureDetail = "import-already-running"
                };
            }

            IsImportingFolder = true;
            LoadError = null;
            // NormalizeDetailValue may yield null, and the generic label is then used in both the
            // status text and the request.
            string folderLabel = NormalizeDetailValue(folder.Name) ?? "selected folder";
            string modeLabel = BuildFilesystemImportModeLabel(importMode);
            ConnectionActionDetail = dryRun
                ? "Dry-run inventory of " + modeLabel + " in " + folderLabel + " (nothing will be imported)."
                : "Importing retained DICOM instances from " + modeLabel + " in " + folderLabel + ".";

            try
            {
                // This one flag switches three request options together. DicomdirMediaOnly
                // requires a DICOMDIR and imports only the files it references. Every other mode
                // drops that requirement and takes loose DICOM candidates instead.
                bool mediaOnly = importMode == LocalDicomFilesystemImportMode.DicomdirMediaOnly;
                // Recursion and the limits of 1000 candidates, 500 registered instances and 100
                // item results are fixed here and cannot be set by the caller.
                var result = await LocalDicomFilesystemImportService.Instance.ImportLooseFolderAsync(
                    new LocalDicomFilesystemImportRequest
                    {
                        SourceFolder = folder,
                        SourceLabel = folderLabel,
                        ImportMode = importMode,
                        Recursive = true,
                        DryRun = dryRun,
                        ImportDicomdirReferencedFiles = mediaOnly,
                        IncludeLooseDicomCandidates = !mediaOnly,
                        RequireDicomdir = mediaOnly,
                        ProbeFilesWithoutDicomExtension = true,
                        ProbeUnknownFileTypes = false,
                        MaxFileCandidates = 1000,
                        MaxRegisteredInstances = 500,
                        MaxItemResults = 100
                    });
                ConnectionActionDetail = BuildFilesystemImportActionDetail(result);
                // A dry run registers nothing, so reloading the dashboard would show no change.
                if (!dryRun)
                {
                    await RefreshAsync();
                }

                return result;
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                ConnectionActionDetail = "DICOM folder import failed: " + ex.Message;
                // Attempted is true here, which separates a thrown failure from the two rejections
                // above. The folder path is added so the failure can be traced.
                return new LocalDicomFilesystemImportResult
                {
                    Attempted = true,
                    Succeeded = false,
                    SourceFolderPath = folder.Path,
                    SourceLabel = folderLabel,
                    FailureDetail = ex.Message
                };
            }
            finally
            {
                IsImportingFolder = false;
            }
        }

        /// <summary>
        /// Loads up to 2000 reconciliation records in the needs-review state, turns them into rows
        /// and collapses the rows to one decision per patient.
        /// </summary>
        public async Task LoadPatientReviewAsync()
        {
            try
            {
                var records = await LocalDicomIndexStore.Instance.QueryPatientReconciliationsAsync(
                    "needs-review",
                    2000);
                var allRows = new List<PatientReviewQueueRow>();
                foreach (var record in records)
                {
                    var row = BuildPatientReviewRow(record);
                    // Records that BuildPatientReviewRow turns into null are dropped, so they
                    // count toward neither patients nor studies.
                    if (row != null)
                    {
                        allRows.Add(row);
                    }
                }

                // Keeps the uncollapsed rows alongside the collapsed view.
                mPatientReviewAllRows = allRows;
                var collapsed = new ObservableCollection<PatientReviewQueueRow>();
                // A collision is per patient, not per received study: the same conflict can arrive
                // once per study, so staff face one represented decision per patient.
                foreach (var group in (allRows ?? new List<PatientReviewQueueRow>()).GroupBy(r =>
                             (string.IsNullOrWhiteSpace(r.DevicePatientKey) ? "study:" + r.StudyInstanceUid : r.DevicePatientKey)
                             + "|" + (r.CandidatePatientId ?? string.Empty)))
                {
                    // Rows group on the device patient key and the candidate patient ID. For
                    // example, three rows with key K and candidate P share the key "K|P", so the
                    // first row stands for all three, with StudyCount 3 and "×3" added to its
                    // device line. A row without a device key uses its study UID instead, so such
                    // rows never merge across studies.
                    var representative = group.First();
                    int occurrences = group.Count();
                    // Set for single rows as well, where it is 1.
                    representative.StudyCount = occurrences;
                    if (occurrences > 1)
                    {
                        representative.DeviceLine = representative.DeviceLine +
                            "  ×" + occurrences.ToString(CultureInfo.InvariantCulture) +
                            " received studies (one decision covers all)";
                    }

                    collapsed.Add(representative);
                }

                PatientReviewRows = collapsed;
                // Patients are counted from the collapsed groups and studies from all rows. For
                // example, 5 rows in 2 groups give "2 patients, 5 studies waiting for a decision."
                PatientReviewSummaryText = collapsed.Count == 0
                    ? "No patient collisions need review."
                    : (collapsed.Count == 1 ? "1 patient" : collapsed.Count + " patients") +
                      ", " + (allRows.Count == 1 ? "1 study" : allRows.Count + " studies") + " waiting for a decision. The images are kept either way.";
                ApplyQueueRows();
            }
            catch (Exception ex)
            {
                // A failure is only logged. The rows and summary keep their previous values, and
                // ApplyQueueRows is not called.
                await App.AppendSupportDiagnosticAsync("ConnectionsDashboard", "Failed to load the patient review queue.", ex);
            }
        }

        /// <summary>
        /// Records one auto sign-in setup event with the route taken, the agent's answer and the
        /// folder that holds the setup scripts.
        /// </summary>
        private static async Task RecordAutoSignInChangeAsync(string eventName, string route, string agentOutcome, string agentDetail, string verdictBefore, string requestId)
        {
            // The scripts folder is looked up on every call. Null values are recorded as "none",
            // an empty string or "unknown", while route and requestId are passed as given.
            string scriptsPath = await AutoSignInSetupService.FolderWithScriptsAsync();
            App.LogTelemetry(
                eventName,
                null,
                new Dictionary<string,string>
                {
                    { "route", route },
                    { "agentOutcome", agentOutcome ?? string.Empty },
                    { "agentDetail", agentDetail ?? string.Empty },
                    { "agentVersion", AutoSignInSetupService.AgentVersion() },
                    { "verdictBefore", verdictBefore ?? "unknown" },
                    { "requestId", requestId },
                    { "scriptsFolder", scriptsPath ?? "none" }
                },
                null
            );
        }

        /// <summary>
        /// Tells the operator how to finish auto sign-in by hand and returns the route that was shown.
        /// </summary>
        private static async Task<string> ShowAutoSignInManualStepsAsync(string agentOutcome, string agentDetail, string agentScriptsFolder)
        {
            // When the agent was not asked or gave no answer, the reason is the general
            // explanation of why the agent cannot help. Any other outcome is described from the
            // agent's own result.
            string reason = agentOutcome == "not-asked" || agentOutcome == "no-answer"
                ? AutoSignInSetupService.DescribeWhyAgentCannot()
                : "It did not run through the agent: " + AutoSignInSetupService.DescribeAgentOutcome(agentOutcome, agentDetail) + ".";

            // The returned route names the instruction shown. It is "agent-explorer" when the
            // agent supplied a folder, "download-by-hand" when no local scripts exist, and
            // otherwise "explorer" or "by-hand" depending on whether the folder opened.
            if (agentScriptsFolder != null)
            {
                SetAutoSignInStatus(
                    reason + " Double-click ENABLE-AutoSignIn.cmd in " + agentScriptsFolder +
                    (AgentOpenedExplorer(agentDetail) ? " (the agent opened that folder)" : string.Empty) +
                    ", approve the Windows admin prompt and type this account's Windows password if it asks. The agent reads the result within 30 minutes; press Refresh agent to see it.");
                return "agent-explorer";
            }

            string scriptsPath = await AutoSignInSetupService.FolderWithScriptsAsync();
            if (scriptsPath == null)
            {
                SetAutoSignInStatus(
                    reason + " If the field setup ran on this PC, double-click ENABLE-AutoSignIn.cmd in " +
                    AutoSignInSetupService.InstallerSetupFolderPath +
                    " as this Windows account; otherwise download ENABLE-AutoSignIn.cmd and Enable-AutoSignIn.ps1 from https://get-ia.downloads.example/lorvidex/pilot/latest/support/ into one folder and double-click the .cmd there.");
                return "download-by-hand";
            }

            // When the folder cannot be opened, the status shows the full path to the command file
            // instead.
            bool opened = await AutoSignInSetupService.OpenFolderAsync(scriptsPath);
            SetAutoSignInStatus(
                reason + (opened
                    ? " Double-click ENABLE-AutoSignIn.cmd in the window that opened, approve the Windows admin prompt and type this account's Windows password if it asks. The agent reads the result within 30 minutes; press Refresh agent to see it."
                    : " Double-click " + Path.Combine(scriptsPath, "ENABLE-AutoSignIn.cmd") +
                      " as this Windows account, approve the admin prompt and type the account's Windows password if it asks."));
            return opened ? "explorer" : "by-hand";
        }

        /// <summary>
        /// Has no try block, so an exception from the pairing service or the status refresh reaches
        /// the caller.
        /// </summary>
        public async Task PairLocalAgentAsync()
        {
            ConnectionActionDetail = "Writing always-on agent pairing handoff...";

            var ok =
                await AlbeRo.Classes.AgentPairingService.WritePairingHandoffAsync(
                    "ConnectionsDashboard.PairAgent");
            ConnectionActionDetail = ok
                ? "Agent pairing handoff written. A running up-to-date agent imports it within seconds; older agents pick it up on their next heartbeat (default 5 minutes) or start. Pairing does not install the agent - if it is not installed on this machine, run the DradeZa field setup (INSTALL-DradeZa.cmd) first."
                : "Agent pairing failed - sign in first, then retry (see auth-session.log).";
            // The agent status is refreshed whether or not the handoff was written.
            await RefreshAgentStatusAsync();
            // Only when the handoff actually landed: after a failure there is nothing to pick up.
            if (ok)
            {
                await WatchPairingPickupAsync();
            }
        }
    }
}
