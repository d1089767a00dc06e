/*
 * Runs the dashboard's long-running actions: a test MWL query, a crash-report setup request handed
 * to an always-on agent, switching MWL presets, verifying every remote connection, and a C-ECHO
 * check of a connection draft. Each action sets its own busy flag before its first await and
 * clears it in a finally block, so a failure cannot leave the action disabled. Outcomes are
 * reported through detail, status and banner properties rather than thrown, and LoadError carries
 * exception messages. Every await uses ConfigureAwait(true), so the property updates after each
 * await run on the captured context that the bindings observe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Sends one MWL query built from an empty dataset and reports the outcome as text. Only an
        /// exception sets LoadError; a reported failure does not.
        /// </summary>
        internal async Task TestMwlQueryAsync()
        {
            // Re-entry guard: a call made while a query is in flight returns without doing
            // anything.
            if (IsWorklistBusy)
            {
                return;
            }

            IsWorklistBusy = true;
            LoadError = null;
            WorklistActionDetail = "Issuing a local no-filter MWL C-FIND service query.";
            try
            {
                var result = await LocalDicomModalityWorklistService.Instance.QueryAsync(
                    new FellowOakDicom.DicomDataset(),
                    "DASHBOARD").ConfigureAwait(true);
                // For example, a successful result with 3 response datasets gives "3 response
                // row(s)". A null ResponseDatasets counts as 0, and a null result is treated as a
                // failure with "query result unavailable".
                WorklistActionDetail = result?.Success == true
                    ? $"MWL query succeeded: {result.ResponseDatasets?.Count ?? 0} response row(s)."
                    : $"MWL query failed: {result?.FailureDetail ?? "query result unavailable"}";
                // The refresh runs after both success and reported failure, but an exception jumps
                // past it to the catch.
                await RefreshAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistActionDetail = "MWL query failed: " + ex.Message;
            }
            finally
            {
                IsWorklistBusy = false;
            }
        }

        /// <summary>
        /// Writes a setup request tagged with a new id, waits for the agent's answer, and shows it.
        /// When the agent reports the prompt as shown, it waits a second, separate time. The
        /// running flag is set before any await, so a second press only updates the status text.
        /// </summary>
        private async Task AgentCrashReportsSetupButtonOnClickAsync()
        {
            if (sCrashReportsSetupRunning)
            {
                AgentCrashReportsSetupStatus =
                    "Turn on crash reports is already waiting for the Windows admin prompt.";
                return;
            }
            sCrashReportsSetupRunning = true;
            AgentCrashReportsSetupEnabled = false;

            // The "N" format gives 32 hex digits without hyphens. This one id ties together the
            // written request, both waits and the telemetry record.
            var requestId = Guid.NewGuid().ToString("N");
            var outcome = "not-asked";
            var detail = string.Empty;
            var localDumpsAfter = string.Empty;

            try
            {
                try
                {
                    // This early return still runs the outer finally block, so the button is
                    // re-enabled and telemetry logs "agent-cannot".
                    if (!CrashReportsSetupService.AgentCanStartSetup())
                    {
                        outcome = "agent-cannot";
                        SetCrashReportsStatus(
                            "Not changed: the always-on agent on this PC cannot show the prompt " +
                            "(it is not running, is older than 2.0.8.7, or runs as administrator). " +
                            "Ask Unified support to turn crash reports on here.");
                        return;
                    }

                    await CrashReportsSetupService.WriteAgentRequestAsync(requestId)
                        .ConfigureAwait(true);
                    SetCrashReportsStatus("Waiting for the Windows admin prompt...");
                    // The first wait uses CrashReportsFirstAnswerWait. A "prompt-shown" answer is
                    // only an interim state, so it starts a second wait with
                    // CrashReportsPromptAnswerWait whose answer replaces the first.
                    var answer = await WaitForCrashReportsAgentAnswerAsync(
                        requestId,
                        CrashReportsFirstAnswerWait,
                        null)
                        .ConfigureAwait(true);
                    if (answer != null && answer.Outcome == "prompt-shown")
                    {
                        SetCrashReportsStatus(
                            CrashReportsSetupAgentChannel.DescribeOutcome("prompt-shown", null) +
                            " If it is not in front, click the flashing shield in the taskbar.");
                        answer = await WaitForCrashReportsAgentAnswerAsync(
                            requestId,
                            CrashReportsPromptAnswerWait,
                            "prompt-shown")
                            .ConfigureAwait(true);
                    }
                    // A null answer after either wait means no final answer arrived. If
                    // DeleteAgentRequest returns true, the request is withdrawn and logged as
                    // "no-answer". If it returns false, the request is reported as still with the
                    // agent.
                    if (answer == null)
                    {
                        var deleted = CrashReportsSetupService.DeleteAgentRequest();
                        outcome = deleted ? "no-answer" : "agent-still-working";
                        SetCrashReportsStatus(deleted
                            ? "Not changed: the agent did not answer. Check that the always-on " +
                              "agent is running (above), then press Turn on crash reports again."
                            : "The agent has the request but did not report back in time. " +
                              "Press Refresh agent in a minute to see whether crash reports are on.");
                    }
                    else
                    {
                        outcome = answer.Outcome;
                        detail = answer.Detail ?? string.Empty;
                        localDumpsAfter = answer.LocalDumps ?? string.Empty;
                        // Only a non-empty LocalDumps value is cached, together with the current
                        // UTC time. An empty value leaves any earlier cached value in place.
                        if (localDumpsAfter.Length > 0)
                        {
                            sCrashReportsAnswerLocalDumps = localDumpsAfter;
                            sCrashReportsAnswerAtUtc = DateTime.UtcNow;
                        }
                        SetCrashReportsStatus(
                            CrashReportsSetupAgentChannel.DescribeOutcome(answer.Outcome, answer.Detail));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including writing the request, is logged with the exception
                    // type, e.g. "TimeoutException: <message>".
                    outcome = "app-error";
                    detail = ex.GetType().Name + ": " + ex.Message;
                    SetCrashReportsStatus("Not done: " + ex.Message);
                }
            }
            finally
            {
                sCrashReportsSetupRunning = false;
                AgentCrashReportsSetupEnabled = true;
                // sAutoSignInCurrent is read once. When it is another instance, that instance's
                // button is re-enabled too, and the refresh below runs on it instead of on this
                // one.
                var current = sAutoSignInCurrent;
                if (current != null && !ReferenceEquals(current, this))
                {
                    current.AgentCrashReportsSetupEnabled = true;
                }

                // Telemetry is sent on every path, including the early return and the error case.
                App.LogTelemetry("CrashReportsSetupPress", null, new Dictionary<string, string>
                {
                    { "requestId", requestId },
                    { "outcome", outcome },
                    { "detail", detail },
                    { "localDumpsAfter", localDumpsAfter }
                });

                try
                {
                    // A failed refresh is ignored so that the outcome message already shown is not
                    // replaced.
                    await (current ?? this).RefreshAgentStatusAsync().ConfigureAwait(true);
                }
                catch
                {
                    // Best-effort refresh; the status message above stays.
                }
            }
        }

        /// <summary>
        /// Switches to the given MWL preset and pulls fresh rows from its source.
        /// </summary>
        private async Task SwitchMwlPresetAndRefreshAsync(string presetId)
        {
            // A blank id, or the id of the preset that is already active (compared
            // case-insensitively), is a no-op.
            if (string.IsNullOrWhiteSpace(presetId) ||
                string.Equals(mWorklistActivePresetId, presetId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var preset = MwlPresets?.FirstOrDefault(
                row => string.Equals(row?.PresetId, presetId, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
            {
                // The change notification makes bindings re-read WorklistListIndex, so the list
                // selector can show the active list again.
                WorklistActionDetail = "That list is not available on this PC.";
                OnPropertyChanged(nameof(WorklistListIndex));
                return;
            }

            // The preset is fully applied before the refresh, so the rows are pulled from the
            // newly selected source.
            SelectedMwlPreset = preset;
            await ApplySelectedMwlPresetAsync().ConfigureAwait(true);
            await RefreshLocalWorklistAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Verifies each verifiable remote row one after another, counts the successes, and updates
        /// the banner only for the row that was selected.
        /// </summary>
        internal async Task VerifyAllConnectionsAsync()
        {
            if (!CanVerifyAll)
            {
                return;
            }

            IsVerifyingAll = true;
            LoadError = null;
            // The selected AE title is captured before the loop. If several rows share that title
            // (compared case-insensitively), the last result wins.
            var selectedAeTitle = SelectedConnection?.SourceAETitle;
            ConnectionDashboardVerifyResult selectedResult = null;
            var attempted = 0;
            var succeeded = 0;
            try
            {
                var verifiableRemotes = Connections
                    .Where(IsVerifiableRemoteRow)
                    .ToArray();
                // Rows are checked one at a time. A null result counts as attempted but not
                // succeeded; for example, 4 rows with 3 successes give "3 of 4".
                foreach (var row in verifiableRemotes)
                {
                    attempted++;
                    var result = await mConnectionDashboardService
                        .VerifyRemoteSourceAsync(row.SourceAETitle)
                        .ConfigureAwait(true);
                    if (result?.Succeeded == true)
                    {
                        succeeded++;
                    }
                    if (string.Equals(row.SourceAETitle, selectedAeTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedResult = result;
                    }
                }

                // If no verified row matches the selection, the verify banner and detail are left
                // as they were.
                await RefreshAsync().ConfigureAwait(true);
                if (selectedResult != null)
                {
                    mVerifyActionSourceAETitle = selectedResult.SourceAETitle;
                    mVerifyActionDetail = BuildVerifyActionDetail(selectedResult);
                    SetVerifyBanner(selectedResult.Succeeded ? StatusKind.Ok : StatusKind.Err, false);
                }
                ConnectionActionDetail = $"Verify all finished: {succeeded} of {attempted} remote connection(s) verified.";
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                // An exception stops the loop, so the remaining rows are skipped and no refresh
                // runs.
                ConnectionActionDetail = "Verify all failed before all remotes completed: " + ex.Message;
            }
            finally
            {
                IsVerifyingAll = false;
            }
        }

        /// <summary>
        /// Checks one draft with C-ECHO. While another check is running, it returns a
        /// "verification-busy" result with Attempted false and leaves all state unchanged.
        /// </summary>
        private async Task<ConnectionDashboardVerifyResult> VerifyConnectionDraftAsync(ConnectionDashboardConnectionDraft draft)
        {
            if (IsVerifying)
            {
                return new ConnectionDashboardVerifyResult
                {
                    Attempted = false,
                    Succeeded = false,
                    Status = "verification-busy",
                    Detail = "Another C-ECHO check is already running."
                };
            }

            IsVerifying = true;
            LoadError = null;
            // A null or blank AE title is shown as "this connection"; otherwise the title is
            // trimmed.
            var sourceAeTitle = string.IsNullOrWhiteSpace(draft?.AETitle) ? "this connection" : draft.AETitle.Trim();
            mVerifyActionSourceAETitle = sourceAeTitle;
            mVerifyActionDetail = $"Contacting {sourceAeTitle} with C-ECHO.";
            // The pending banner is set and notifications are raised before the await, so the
            // selected-connection view shows the check as in progress.
            SetVerifyBanner(StatusKind.Pending, false);
            RaiseSelectedConnectionPropertiesChanged();
            try
            {
                var result = await mConnectionDashboardService
                    .VerifyConnectionDraftAsync(draft)
                    .ConfigureAwait(true);
                mVerifyActionDetail = BuildVerifyActionDetail(result);
                // A null result sets the banner to Err, the same as a reported failure.
                SetVerifyBanner(result?.Succeeded == true ? StatusKind.Ok : StatusKind.Err, false);
                return result;
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                mVerifyActionDetail = "C-ECHO failed before a result was recorded: " + ex.Message;
                SetVerifyBanner(StatusKind.Err, false);
                // Callers receive a failed result instead of the exception. SourceAETitle is the
                // raw draft title, not the trimmed display text.
                return new ConnectionDashboardVerifyResult
                {
                    Attempted = false,
                    Succeeded = false,
                    Status = "verify-failed",
                    Detail = ex.Message,
                    SourceAETitle = draft?.AETitle
                };
            }
            finally
            {
                // Notifying again after the reset lets the bound selected-connection view show the
                // final state.
                IsVerifying = false;
                RaiseSelectedConnectionPropertiesChanged();
            }
        }
    }
}
