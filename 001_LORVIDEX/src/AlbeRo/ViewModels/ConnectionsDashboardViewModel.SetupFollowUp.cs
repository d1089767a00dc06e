/*
 * Follows up on long-running dashboard actions by polling for their results and turning what comes
 * back into status text. Verifying the selected connection runs a C-ECHO, either against the
 * stored source or against an edited draft, and shows a pending banner while it runs. Automatic
 * sign-in setup is tracked by polling, under one request id, both the agent's response and the
 * setup result until one of them settles an outcome. The snapshot verdict is then re-read, and a
 * user message and a telemetry event are written. A partial verdict can start a background watch,
 * which static flags keep to one at a time and hand over to any newer setup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Does nothing unless CanVerifySelected holds. The pending banner and detail are set
        /// before the first await, so bindings show the pending state while the echo runs; the
        /// finally block clears IsVerifying on every path past that point.
        /// </summary>
        internal async Task VerifySelectedAsync()
        {
            if (!CanVerifySelected)
            {
                return;
            }

            // The AE title is read once from the draft, so every message below names the same
            // title.
            ConnectionDashboardConnectionDraft draft = BuildSelectedDetailDraft();
            string aeTitle = draft.AETitle;
            IsVerifying = true;
            LoadError = null;
            mVerifyActionSourceAETitle = aeTitle;
            mVerifyActionDetail = "Contacting " + aeTitle + " with C-ECHO.";
            SetVerifyBanner(StatusKind.Pending, dismissible: false);
            RaiseSelectedConnectionPropertiesChanged();

            ConnectionDashboardVerifyResult result;

            try
            {
                // An unchanged endpoint is verified by AE title through the service and then the
                // whole dashboard is refreshed. An edited draft is verified as given, and its
                // result is kept with the draft instead of refreshing.
                if (IsDetailEndpointUnchanged(draft))
                {
                    result = await mConnectionDashboardService.VerifyRemoteSourceAsync(aeTitle);
                    await RefreshAsync();
                }
                else
                {
                    result = await mConnectionDashboardService.VerifyConnectionDraftAsync(draft);
                    CaptureDetailVerification(result, draft);
                }

                mVerifyActionSourceAETitle = aeTitle;
                mVerifyActionDetail = BuildVerifyActionDetail(result);
                // A null result or Succeeded false gives a Warn banner, not Err; Err is used only
                // when the calls throw.
                SetVerifyBanner(result?.Succeeded == true ? StatusKind.Ok : StatusKind.Warn, dismissible: false);
            }
            catch (Exception ex)
            {
                // The exception message goes both to LoadError and into the banner detail.
                LoadError = ex.Message;
                mVerifyActionDetail = "C-ECHO failed before a result was recorded: " + ex.Message;
                SetVerifyBanner(StatusKind.Err, dismissible: false);
            }
            finally
            {
                IsVerifying = false;
                RaiseSelectedConnectionPropertiesChanged();
            }
        }

        /// <summary>
        /// Waits 500 ms before each read, so nothing is read at once. It returns the first response
        /// whose Outcome differs from skipOutcome, or any response when skipOutcome is null, and
        /// returns null after the deadline. A 3-second wait gives about six reads.
        /// </summary>
        private static async Task<AutoSignInSetupAgentResponse> WaitForAgentAnswerAsync(string requestId, TimeSpan wait, string skipOutcome)
        {
            DateTime deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(500);

                AutoSignInSetupAgentResponse response = AutoSignInSetupService.ReadAgentResponse(requestId);
                if (response != null && (skipOutcome == null || response.Outcome != skipOutcome))
                {
                    return response;
                }
            }

            return null;
        }

        /// <summary>
        /// Route "agent" starts in started mode. Other routes begin as "fetching" and give the
        /// agent five minutes to get the setup files before it counts as silent.
        /// </summary>
        private static async Task FollowAutoSignInSetupAsync(string route, string requestId, DateTimeOffset clickedAtUtc, string verdictBefore)
        {
            DateTime deadline = DateTime.UtcNow + AutoSignInResultWait;
            DateTime fetchDeadline = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            // Stays "no-answer" unless the loop breaks with another outcome or a dated result is
            // found afterwards.
            string outcome = "no-answer";
            string detail = string.Empty;
            string scriptsFolder = null;
            string lastOutcome = route == "agent" ? "started" : "fetching";
            bool started = route == "agent";
            AutoSignInSetupResult result = null;

            // Polls every 2 s, reading the result record and the agent response each time.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);

                result = AutoSignInSetupService.ReadResult(requestId);
                AutoSignInSetupAgentResponse response = AutoSignInSetupService.ReadAgentResponse(requestId);
                if (response != null)
                {
                    lastOutcome = response.Outcome;
                }

                // A dated result ends the wait early in two cases: the agent has answered
                // prompt-shown, or the agent still looks busy and the result is over 2 minutes
                // old. For example, a result generated 3 minutes ago with response "started" gives
                // result-without-agent-answer. A "failed" after start counts as busy.
                if (result != null && result.GeneratedAt.HasValue)
                {
                    bool agentStillWorking = response == null
                        || response.Outcome == "started"
                        || response.Outcome == "fetching"
                        || (started && response.Outcome == "failed");
                    bool resultIsOld = DateTime.UtcNow - result.GeneratedAt.Value.UtcDateTime > TimeSpan.FromMinutes(2);

                    if ((agentStillWorking && resultIsOld) || (response != null && response.Outcome == "prompt-shown"))
                    {
                        outcome = "result-without-agent-answer";
                        break;
                    }
                }

                // Prompt-shown always keeps waiting. Agent-silent is declared only when setup
                // never started, the fetch deadline has passed, and the response is null or still
                // fetching.
                if (response == null || response.Outcome == "prompt-shown" || response.Outcome == "fetching")
                {
                    if (started || DateTime.UtcNow <= fetchDeadline || (response != null && response.Outcome != "fetching"))
                    {
                        continue;
                    }

                    outcome = "agent-silent";
                    break;
                }

                // The first "started" switches to started mode and posts the password hint once;
                // later "started" answers change nothing.
                if (response.Outcome == "started")
                {
                    if (!started)
                    {
                        started = true;
                        SetAutoSignInStatus("Setting up automatic sign-in... The setup window may ask for this account's Windows password (it first tries the one Windows already holds); type it there. This line updates when it finishes.");
                    }
                }
                else if (!started || response.Outcome != "failed")
                {
                    // Any other outcome ends the loop, except "failed" after start, which is
                    // ignored so the wait for a result continues.
                    outcome = response.Outcome;
                    detail = response.Detail ?? string.Empty;
                    scriptsFolder = response.ScriptsFolder;
                    break;
                }
            }

            // Fills in the result if the last poll had none. A dated result found this late
            // upgrades no-answer.
            result = result ?? AutoSignInSetupService.ReadResult(requestId);
            if (outcome == "no-answer" && result != null && result.GeneratedAt.HasValue)
            {
                outcome = "result-without-agent-answer";
            }

            if (outcome == "finished" || outcome == "result-without-agent-answer")
            {
                // The result's description is preferred, then the agent's detail, then the
                // description for no result.
                string summary = result != null
                    ? AutoSignInSetupAgentChannel.DescribeResult(result)
                    : string.IsNullOrWhiteSpace(detail)
                        ? AutoSignInSetupAgentChannel.DescribeResult(null)
                        : detail;

                if (outcome == "finished")
                {
                    // Waits up to AutoSignInSnapshotWait, reading every 3 s, until the snapshot
                    // was read after the result time (or after the click when there is no result).
                    // It gives up silently at the deadline.
                    DateTimeOffset resultTime = result?.GeneratedAt ?? clickedAtUtc;
                    SetAutoSignInStatus(summary + " Checking what the agent reads now...");

                    DateTime snapshotDeadline = DateTime.UtcNow + AutoSignInSnapshotWait;
                    while (DateTime.UtcNow < snapshotDeadline)
                    {
                        DateTimeOffset? readAt = AutoSignInSetupService.SnapshotReadAtUtc();
                        if (readAt.HasValue && readAt.Value > resultTime)
                        {
                            break;
                        }

                        await Task.Delay(3000);
                    }
                }

                string verdict = AutoSignInSetupService.SnapshotVerdict();
                // A clean result (zero failures, auto sign-in on) that still reads partial is
                // re-polled every 3 s for 45 s. Polling stops once the verdict is on or the
                // snapshot is re-read; with no earlier read time, only "on" stops it early.
                if (result != null && result.Failures == 0 && result.AutoSignIn && verdict == "partial")
                {
                    DateTimeOffset? partialReadAt = AutoSignInSetupService.SnapshotReadAtUtc();
                    DateTime partialDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(45);
                    while (DateTime.UtcNow < partialDeadline)
                    {
                        await Task.Delay(3000);

                        verdict = AutoSignInSetupService.SnapshotVerdict();
                        DateTimeOffset? readAt = AutoSignInSetupService.SnapshotReadAtUtc();
                        if (verdict == "on" || (readAt.HasValue && partialReadAt.HasValue && readAt.Value > partialReadAt.Value))
                        {
                            break;
                        }
                    }

                    // If the verdict is still partial, the note is appended and the watch starts
                    // in the background without being awaited.
                    verdict = AutoSignInSetupService.SnapshotVerdict();
                    if (verdict == "partial")
                    {
                        summary += " The agent still reads partly set up: the guard task runs within 10 minutes and this card updates by itself after that.";
                        _ = WatchForAutoSignInOnAsync(summary);
                    }
                }
                else if (result != null && result.Failures == 0 && result.AutoSignIn && verdict == "off")
                {
                    // An off verdict after a clean result only adds advice to refresh by hand.
                    summary += " The agent still reads it as off: press Refresh agent in a minute.";
                }

                SetAutoSignInStatus(summary);
            }
            else if (outcome == "cancelled")
            {
                SetAutoSignInStatus("Cancelled at the Windows admin prompt. Nothing was changed.");
            }
            else if (outcome == "agent-silent")
            {
                SetAutoSignInStatus("The agent did not finish getting the setup files (it may have restarted). Press Set up automatic sign-in again.");
            }
            else if (outcome == "no-answer")
            {
                // If setup never started and the agent last reported prompt-shown, the admin
                // prompt went unanswered; otherwise, without a start, the files never arrived.
                // After a start, the message gives the wait in whole minutes.
                SetAutoSignInStatus(!started
                    ? (lastOutcome == "prompt-shown"
                        ? "The Windows admin prompt was not answered in time. Press Set up automatic sign-in again when someone is at this PC."
                        : "The agent did not finish getting the setup files. Press Set up automatic sign-in again.")
                    : "No result from the setup window in " + AutoSignInResultWait.TotalMinutes.ToString("0", CultureInfo.InvariantCulture)
                        + " minutes. If it finished, press Refresh agent; if it is still open, finish it there.");
            }
            else
            {
                // All other outcomes point to running the script by hand. The folder comes from
                // the agent response or, failing that, from the service. The note that the agent
                // opened the folder is added only when the folder came from the agent.
                string folder = scriptsFolder ?? await AutoSignInSetupService.FolderWithScriptsAsync();

                SetAutoSignInStatus("It did not run through the agent: " + AutoSignInSetupService.DescribeAgentOutcome(outcome, detail) + ". "
                    + (folder != null
                        ? "Double-click " + Path.Combine(folder, "ENABLE-AutoSignIn.cmd") + " as this Windows account instead"
                            + (scriptsFolder != null && AgentOpenedExplorer(detail) ? " (the agent opened that folder)." : ".")
                        : "If the field setup ran on this PC, double-click ENABLE-AutoSignIn.cmd in " + AutoSignInSetupService.InstallerSetupFolderPath
                            + "; otherwise download ENABLE-AutoSignIn.cmd and Enable-AutoSignIn.ps1 from https://get-ia.example/lorvidex/pilot/latest/support/ into one folder, then double-click the .cmd."));
            }

            // verdictAfter is read fresh here. failures and autoSignIn are empty when there is no
            // result, and waitedSeconds counts truncated seconds since the click.
            var properties = new Dictionary<string, string>
            {
                { "route", route },
                { "requestId", requestId },
                { "agentOutcome", outcome },
                { "agentDetail", detail },
                { "agentVersion", AutoSignInSetupService.AgentVersion() },
                { "verdictBefore", verdictBefore ?? "unknown" },
                { "verdictAfter", AutoSignInSetupService.SnapshotVerdict() },
                { "resultPresent", (result != null).ToString().ToLowerInvariant() },
                { "failures", result == null ? "" : result.Failures.ToString(CultureInfo.InvariantCulture) },
                { "autoSignIn", result == null ? "" : result.AutoSignIn.ToString().ToLowerInvariant() },
                { "waitedSeconds", ((int)(DateTimeOffset.UtcNow - clickedAtUtc).TotalSeconds).ToString(CultureInfo.InvariantCulture) }
            };
            App.LogTelemetry("AutoSignInSetupFinished", null, properties, null);
        }

        /// <summary>
        /// Unlike WaitForAgentAnswerAsync, this reads before delaying, so the first check is
        /// immediate. A null skipOutcome rejects only responses whose Outcome is null.
        /// </summary>
        private static async Task<CrashReportsSetupResponse> WaitForCrashReportsAgentAnswerAsync(string requestId, TimeSpan wait, string skipOutcome)
        {
            DateTime deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline)
            {
                CrashReportsSetupResponse response = CrashReportsSetupService.ReadAgentResponse(requestId);
                if (response != null && response.Outcome != skipOutcome)
                {
                    return response;
                }

                await Task.Delay(500);
            }

            return null;
        }

        /// <summary>
        /// The static flag makes a second call return at once while a watch runs; the finally block
        /// releases it.
        /// </summary>
        private static async Task WatchForAutoSignInOnAsync(string doneSummary)
        {
            if (sAutoSignInOnWatchActive)
            {
                return;
            }

            sAutoSignInOnWatchActive = true;

            try
            {
                // The guard task runs within 10 minutes and writes the verdict; the deadline keeps this from spinning forever.
                DateTime deadline = DateTime.UtcNow + TimeSpan.FromMinutes(13);
                while (DateTime.UtcNow < deadline)
                {
                    // Checks every 30 s, so at most about 26 times within the 13 minutes.
                    await Task.Delay(TimeSpan.FromSeconds(30));

                    if (sAutoSignInSetupRunning)
                    {
                        // A newer setup is rewriting the status line now; it owns the update from here.
                        return;
                    }

                    string observed = AutoSignInSetupService.SnapshotVerdict();

                    if (observed == "on")
                    {
                        // Replace needs the exact note text appended by
                        // FollowAutoSignInSetupAsync; if the text differs, the summary is posted
                        // unchanged before the refresh.
                        SetAutoSignInStatus(doneSummary.Replace(
                            " The agent still reads partly set up: the guard task runs within 10 minutes and this card updates by itself after that.",
                            " The agent now reads it as on."));
                        await RefreshAutoSignInStatusAfterCheckAsync();
                        return;
                    }

                    // Any verdict other than on or partial ends the watch with a status refresh
                    // and no summary rewrite.
                    if (observed != "partial")
                    {
                        await RefreshAutoSignInStatusAfterCheckAsync();
                        return;
                    }
                }
            }
            catch
            {
                // Best effort only.
            }
            finally
            {
                sAutoSignInOnWatchActive = false;
            }
        }
    }
}
