/*
 * Holds the dashboard's save commands for MWL calling-AE rules, MWL presets and the selected
 * connection detail, plus the automatic sign-in setup flow. Each MWL save checks its Can... guard,
 * sets a busy flag, clears LoadError and calls the dashboard service. On success it refreshes the
 * dashboard and reselects the saved item by the id the service returns. Failures go to LoadError
 * and WorklistActionDetail, and the busy flag is cleared in finally. Sign-in setup asks an agent
 * through a request id, waits for its answers in stages, picks a route, records start and finish
 * events, and re-enables the setup command afterwards.
 */
using AlbeRo.Classes;
using AlbeRo.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using LORVIDEX.Core.Hosting;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A press while CanSaveMwlCallingAeRule is false returns without touching any state.
        /// </summary>
        public async Task SaveMwlCallingAeRuleAsync()
        {
            if (!CanSaveMwlCallingAeRule)
                return;

            IsSavingMwlCallingAeRule = true;
            LoadError = null;
            // The preset id is read before the await, so the draft names the preset that was
            // selected when the save began.
            string presetId = SelectedMwlPreset.PresetId;
            // Trim applies only to this status text; the draft below gets the untrimmed title.
            WorklistActionDetail = "Saving MWL calling-AE rule for " + MwlCallingAeRuleCallingAeTitle.Trim() + ".";
            try
            {
                // PreviousRuleId and RuleId both come from the same editing id, so the draft names
                // one rule as both the old and the new.
                ConnectionDashboardMwlPresetActionResult result = await mConnectionDashboardService.SaveMwlCallingAeRuleAsync(new ConnectionDashboardMwlCallingAeRuleDraft()
                {
                    PresetId = presetId,
                    PreviousRuleId = mEditingMwlCallingAeRuleId,
                    RuleId = mEditingMwlCallingAeRuleId,
                    CallingAETitle = MwlCallingAeRuleCallingAeTitle,
                    IsEnabled = MwlCallingAeRuleEnabled,
                    Modality = MwlCallingAeRuleModality,
                    ScheduledStationAETitle = MwlCallingAeRuleStationAeTitle,
                    ScheduledStationName = MwlCallingAeRuleStationName,
                    MaxResults = MwlCallingAeRuleMaxResults,
                    Notes = MwlCallingAeRuleNotes
                });
                // A null result still counts as success and shows a fixed message; the selection
                // below then receives a null id.
                WorklistActionDetail = result?.Detail ?? "MWL calling-AE rule save completed.";
                // Refresh runs before selection, so the saved rule is looked up in the reloaded
                // data rather than the old list.
                await RefreshAsync();
                SelectMwlCallingAeRule(result?.RuleId);
            }
            catch (Exception ex)
            {
                // The exception message fills both LoadError and the worklist detail line; nothing
                // is rethrown.
                LoadError = ex.Message;
                WorklistActionDetail = "MWL calling-AE rule save failed: " + ex.Message;
            }
            finally
            {
                // Cleared on both the success and failure paths, so the save command can be used
                // again.
                IsSavingMwlCallingAeRule = false;
            }
        }

        public async Task SaveMwlPresetAsync()
        {
            if (!CanSaveMwlPreset)
                return;

            IsSavingMwlPreset = true;
            LoadError = null;
            WorklistActionDetail = "Saving MWL preset " + MwlPresetDisplayName.Trim() + ".";
            try
            {
                // PresetId is the editing id, while SourcePresetId and SourceKind come from the
                // currently selected preset.
                ConnectionDashboardMwlPresetActionResult result = await mConnectionDashboardService.SaveCustomMwlPresetAsync(new ConnectionDashboardMwlPresetDraft()
                {
                    PresetId = mEditingMwlPresetId,
                    SourcePresetId = SelectedMwlPreset.PresetId,
                    DisplayName = MwlPresetDisplayName,
                    IsEnabled = MwlPresetEnabled,
                    SourceKind = SelectedMwlPreset.SourceKind,
                    MaxEntries = MwlPresetMaxEntries,
                    Notes = MwlPresetNotes
                });
                WorklistActionDetail = result?.Detail ?? "MWL preset save completed.";
                await RefreshAsync();
                // Same order as the rule save: reload first, then select by the returned PresetId.
                SelectMwlPreset(result?.PresetId);
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistActionDetail = "MWL preset save failed: " + ex.Message;
            }
            finally
            {
                IsSavingMwlPreset = false;
            }
        }

        public async Task SaveSelectedDetailAsync()
        {
            if (!CanSaveSelectedDetail)
                return;

            // The verification state is copied onto the draft before creation, so the created
            // connection carries it.
            ConnectionDashboardConnectionDraft connection = BuildSelectedDetailDraft();
            ApplyCurrentDetailVerificationToDraft(connection);
            await CreateConnectionAsync(connection);
        }

        public async Task SetUpAutoSignInAsync()
        {
            // A second press while a run is in progress only updates the status line and leaves
            // the running setup alone.
            if (sAutoSignInSetupRunning)
            {
                SetAutoSignInStatus("Set up automatic sign-in is already running; its result shows here when it finishes.");
                return;
            }

            sAutoSignInSetupRunning = true;
            // The setup command stays disabled until the finally block re-enables it.
            AgentAutoSignInSetupEnabled = false;
            // Format "N" gives 32 hex digits without hyphens. This one id ties together the agent
            // request, its answers, the change records and the telemetry.
            string requestId = Guid.NewGuid().ToString("N");
            // These defaults stay in place when the agent cannot start setup, so that case falls
            // through to the manual-steps branch.
            string route = "explorer";
            string agentOutcome = "not-asked";
            string agentDetail = string.Empty;
            string scriptsFolder = null;
            // Taken before anything changes, so every record and telemetry entry carries the state
            // from before setup.
            string verdictBefore = AutoSignInSetupService.SnapshotVerdict();
            DateTimeOffset startedAt = DateTimeOffset.UtcNow;
            try
            {
                try
                {
                    bool agentStillWorking = false;
                    if (AutoSignInSetupService.AgentCanStartSetup())
                    {
                        await AutoSignInSetupService.WriteAgentRequestAsync(requestId);
                        SetAutoSignInStatus("Waiting for the Windows admin prompt...");
                        // Waits happen in stages. If the first answer is "fetching", a longer wait
                        // follows. If an answer is "prompt-shown", another wait follows for the
                        // prompt. For example, fetching then prompt-shown then started ends with
                        // route "agent".
                        AutoSignInSetupAgentResponse answer = await WaitForAgentAnswerAsync(requestId, AutoSignInAgentFirstAnswerWait, null);
                        if (answer != null && answer.Outcome == "fetching")
                        {
                            agentStillWorking = true;
                            SetAutoSignInStatus("Getting the setup files from the update feed, then the Windows admin prompt...");
                            answer = await WaitForAgentAnswerAsync(requestId, AutoSignInAgentFetchWait, "fetching");
                        }
                        if (answer != null && answer.Outcome == "prompt-shown")
                        {
                            agentStillWorking = true;
                            SetAutoSignInStatus("Approve the Windows admin prompt (if it is not in front, click the flashing shield in the taskbar).");
                            answer = await WaitForAgentAnswerAsync(requestId, AutoSignInAgentPromptAnswerWait, "prompt-shown");
                        }
                        if (answer == null)
                        {
                            // With no answer, the request is withdrawn. If deletion fails, the
                            // agent may already hold it, so the run is treated as still working.
                            // For example, deleted false gives "agent-still-working" even after
                            // plain timeouts.
                            bool deleted = AutoSignInSetupService.DeleteAgentRequest();
                            agentStillWorking = agentStillWorking || !deleted;
                            agentOutcome = agentStillWorking ? "agent-still-working" : "no-answer";
                        }
                        else
                        {
                            agentOutcome = answer.Outcome;
                            agentDetail = answer.Detail ?? string.Empty;
                            scriptsFolder = answer.ScriptsFolder;
                            // Only "started" sends the run down the agent route. "cancelled" and
                            // "busy" record both events and return early, and the finally block
                            // still runs. Any other outcome falls to manual steps.
                            if (answer.Outcome == "started")
                            {
                                route = "agent";
                            }
                            else if (answer.Outcome == "cancelled")
                            {
                                SetAutoSignInStatus("Cancelled at the Windows admin prompt. Nothing was changed.");
                                await RecordAutoSignInChangeAsync("AutoSignInSetupStarted", "cancelled", agentOutcome, agentDetail, verdictBefore, requestId);
                                await RecordAutoSignInChangeAsync("AutoSignInSetupFinished", "cancelled", agentOutcome, agentDetail, verdictBefore, requestId);
                                return;
                            }
                            else if (answer.Outcome == "busy")
                            {
                                SetAutoSignInStatus("A setup window from an earlier press is still open on this PC: finish it there (or close it), then press Set up automatic sign-in again.");
                                await RecordAutoSignInChangeAsync("AutoSignInSetupStarted", "busy", agentOutcome, agentDetail, verdictBefore, requestId);
                                await RecordAutoSignInChangeAsync("AutoSignInSetupFinished", "busy", agentOutcome, agentDetail, verdictBefore, requestId);
                                return;
                            }
                        }
                    }

                    // "agent" comes only from a started answer. "agent-still-working" covers
                    // answers that showed progress or a request that could not be withdrawn.
                    if (route == "agent")
                    {
                        SetAutoSignInStatus("Setting up automatic sign-in... The setup window may ask for this account's Windows password (it first tries the one Windows already holds); type it there. This line updates when it finishes.");
                    }
                    else if (agentStillWorking)
                    {
                        route = "agent-still-working";
                        SetAutoSignInStatus("The agent is still working on it (getting the files, or the Windows admin prompt is waiting on this PC's screen). This line updates when the setup finishes.");
                    }
                    else
                    {
                        // The manual-steps helper returns the route name that the records below
                        // use.
                        route = await ShowAutoSignInManualStepsAsync(agentOutcome, agentDetail, scriptsFolder);
                    }

                    // The Started event is recorded once the route is known. The agent routes hand
                    // off to FollowAutoSignInSetupAsync, and the other routes record Finished
                    // right away.
                    await RecordAutoSignInChangeAsync("AutoSignInSetupStarted", route, agentOutcome, agentDetail, verdictBefore, requestId);
                    if (route == "agent" || route == "agent-still-working")
                        await FollowAutoSignInSetupAsync(route, requestId, startedAt, verdictBefore);
                    else
                        await RecordAutoSignInChangeAsync("AutoSignInSetupFinished", route, agentOutcome, agentDetail, verdictBefore, requestId);
                }
                catch (Exception ex)
                {
                    // The failure is shown in the status line and logged with the route reached so
                    // far, the request id, the agent version and the earlier verdict; it is not
                    // rethrown.
                    SetAutoSignInStatus("Set up automatic sign-in failed: " + ex.Message);
                    App.LogTelemetry("AutoSignInSetupFailed", ex, new Dictionary<string, string>()
                    {
                        { "route", route },
                        { "requestId", requestId },
                        { "agentVersion", AutoSignInSetupService.AgentVersion() },
                        { "verdictBefore", verdictBefore ?? "unknown" }
                    }, null);
                }
            }
            finally
            {
                // Clears the running flag, and clears the status text when a current instance is
                // registered. The command is re-enabled both here and on that registered instance
                // when it is a different one.
                sAutoSignInSetupRunning = false;
                if (sAutoSignInCurrent != null)
                    sAutoSignInStatusText = string.Empty;
                AgentAutoSignInSetupEnabled = true;
                ConnectionsDashboardViewModel current = sAutoSignInCurrent;
                if (current != null && current != this)
                    current.AgentAutoSignInSetupEnabled = true;
                // Errors from the status refresh are swallowed so they cannot escape the finally
                // block.
                try
                {
                    await RefreshAutoSignInStatusAfterCheckAsync();
                }
                catch
                {
                }
            }
        }
    }
}
