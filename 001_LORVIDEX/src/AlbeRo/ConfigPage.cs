/*
 * Handles three actions on the settings page: choosing the Watch Folder (the inbox), pulling
 * TrialKit study settings from Unified Imaging into the form, and running device-sharing setup.
 * Sharing setup writes setup files under the inbox, then either asks an agent to start them or
 * opens Explorer so the user runs Set-Up-Sharing.cmd, and afterwards waits for a result that
 * updates the device cards. Runs share state through the mSharingRunning flag, the pending new
 * password and pending run list kept by DeviceSharingService, and the static sSharingPage
 * reference that lets another page instance catch up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using Newtonsoft.Json.Linq;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// The text box and device configs change only when SetInboxRootFolder returns a folder; a
        /// null result leaves the form as it was.
        /// </summary>
        private async void UpdateWatchFolder_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                var inbox = await InUiSection("ConfigPage.Folders.PickInbox", () => ConfigService.SetInboxRootFolder("set-inbox"));

                if (inbox != null)
                {
                    txtSetWatchFolderText.Text = inbox.Path;

                    LoadDeviceConfigs();
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches the account's TrialKit study settings from Unified Imaging (the only study, or the
        /// one picked from a list) and applies them to the form.
        /// </summary>
        private async void BtnTrialKitFetchConfig_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole fetch so it cannot start twice; the finally
            // block turns it back on for every exit, including the early returns.
            btnTrialKitFetchConfig.IsEnabled = false;

            txtTrialKitFetchStatus.Text = "Asking Unified Imaging…";

            try
            {
                string payload;

                payload = await InUiSection("ConfigPage.TrialKit.FetchConfig", () => ApiService.Instance.GetTrialKitDeviceConfigJsonAsync());

                // A null payload is the only signal of a failed request here, so it gets the
                // connection and sign-in message.
                if (payload == null)
                {
                    txtTrialKitFetchStatus.Text = "Couldn't reach Unified Imaging — check your internet connection and that you're signed in, then try again.";
                    return;
                }

                // JObject.Parse throws on text that is not JSON, which lands in the catch below; a
                // missing or non-array "items" gives null through the as cast and is reported as
                // no saved settings.
                var items = JObject.Parse(payload)["items"] as JArray;

                if (items == null || items.Count == 0)
                {
                    txtTrialKitFetchStatus.Text = "No study settings are saved for this account yet. An account admin can add them in the web app under TrialKit Study Configuration.";
                    return;
                }

                JObject cfg;

                // One study is applied without asking; with two or more the user picks one, and a
                // null pick counts as a cancel that clears the status and changes nothing.
                if (items.Count == 1)
                    cfg = (JObject)items[0];
                else
                    cfg = await PickTrialKitStudyAsync(items);

                if (cfg == null) { txtTrialKitFetchStatus.Text = string.Empty; return; }

                // Only an explicit false blocks the apply: with "enabled" missing or null the
                // value is null, which does not equal false, so the study is applied.
                if (cfg.Value<bool?>("enabled") == false)
                {
                    txtTrialKitFetchStatus.Text = $"\"{cfg.Value<string>("studylabel")}\" is paused on the account. Resume it in the web app, or pick a different study.";
                    return;
                }

                using (App.EnterUiSection("ConfigPage.TrialKit.ApplyConfig"))
                {
                    ApplyTrialKitStudyConfig(cfg);
                }
            }
            catch (Exception ex)
            {
                // Besides network and parse errors this also catches a first item that is not a
                // JSON object, since the (JObject) cast then throws.
                App.LogTelemetry("TrialKit config-push apply failed", ex);

                txtTrialKitFetchStatus.Text = "Couldn't read the study settings. Try again, and tell us if it keeps happening.";
            }
            finally
            {
                btnTrialKitFetchConfig.IsEnabled = true;
            }
        }

        private async void RunDeviceSharingSetupAsync()
        {
            // Re-entry guard: a second call while a run is in progress only shows a notice, and
            // the flag is cleared in finally on every exit.
            if (mSharingRunning)
            {
                txtDeviceSharingStatus.Text = "Set up sharing is already running; its result shows here when it finishes.";
                return;
            }

            mSharingRunning = true;
            btnSetUpSharing.IsEnabled = false;

            var runRoute = "explorer";              // how the setup was asked for — used by the catch log too
            var agentOutcomeOfRun = "not-asked";    // what the agent said when asked — used by the catch log too
            // runId ties this run together: it is written into the setup files, added to the
            // pending runs, used as the agent request, and matched when waiting for the result.
            var runId = Guid.NewGuid().ToString("N");

            try
            {
                var inbox = await ConfigService.GetInboxRootFolder();

                if (inbox == null)
                {
                    txtDeviceSharingStatus.Text = "No Watch Folder (the inbox) is set on this PC. Set it under Watch Folder first.";
                    return;
                }

                // With no device list loaded, an empty sequence is passed, so only what
                // FoldersToShare derives from the inbox path is shared.
                var folders = DeviceSharing.FoldersToShare(inbox.Path, (mDevices ?? new ObservableCollection<Device>()).Select(d => d.ImportFolderPath));

                var drive = (txtDriveUser.Text ?? string.Empty).Trim();
                // The stored password is looked up by the trimmed drive user; a null result means
                // a new password has to be made.
                var existingPassword = DeviceSharingService.GetPassword(drive);

                bool generateNew = existingPassword == null;

                // Every folder gets the SAME password.
                var password = existingPassword;

                if (generateNew)
                {
                    // A pending password left by an earlier run is reused before a new one is
                    // generated, and this run id is recorded as pending alongside it.
                    password = DeviceSharingService.PeekPendingNewPassword() ?? DeviceSharing.GeneratePassword();

                    DeviceSharingService.SetPendingNewPassword(password);

                    var pendingRuns = PendingRuns();
                    pendingRuns.Add(runId);
                    SavePendingRuns(pendingRuns);
                }

                // This check runs after the pending password and run id are saved but before any
                // setup file is written, so a linked setup folder stops the run with nothing
                // written.
                var oldStub = DeviceSharingService.LinkedSetupFolder();

                if (oldStub != null)
                {
                    txtDeviceSharingStatus.Text = $"Set up sharing cannot run: {oldStub} is a link to another folder.";
                    return;
                }

                var writtenFiles = await DeviceSharingService.WriteSetupFilesAsync(inbox.Path, folders, generateNew, password, drive, runId);

                var writtenAt = DateTimeOffset.UtcNow;
                bool promptAppeared = false;

                // Agent route: the first wait is for any answer; a "prompt-shown" answer starts a
                // second wait for the final answer while the admin prompt is on screen.
                if (DeviceSharingService.AgentCanStartSetup())
                {
                    var request = runId;

                    await DeviceSharingService.WriteAgentRequestAsync(request);

                    txtDeviceSharingStatus.Text = "Waiting for the Windows admin prompt...";

                    var answer = await WaitForAgentAnswerAsync(request, AgentFirstAnswerWait, false);

                    if (answer != null && answer.Outcome == "prompt-shown")
                    {
                        // The Windows prompt is on the screen; keep waiting for the real answer.
                        promptAppeared = true;
                        txtDeviceSharingStatus.Text = "Approve the Windows admin prompt (if it is not in front, click the flashing shield in the taskbar).";
                        answer = await WaitForAgentAnswerAsync(request, AgentPromptAnswerWait, true);
                    }

                    if (answer == null)
                    {
                        // With no answer the request is removed, and the logged outcome records
                        // whether the prompt was ever seen.
                        DeviceSharingService.DeleteAgentRequest();

                        agentOutcomeOfRun = promptAppeared ? "prompt-shown" : "no-answer";
                    }
                    else
                    {
                        agentOutcomeOfRun = answer.Outcome;

                        // Only "started" switches the route to the agent. Any other answer except
                        // "cancelled" keeps "explorer", so without a shown prompt the user is sent
                        // to the setup folder instead.
                        if (answer.Outcome == "started")
                        {
                            runRoute = "agent";
                        }
                        else if (answer.Outcome == "cancelled")
                        {
                            // The admin said No at the Windows prompt. Nothing was changed.
                            DeviceSharingService.DeleteHandover();

                            txtDeviceSharingStatus.Text = "Cancelled at the Windows admin prompt. Nothing was changed.";

                            LogSharingStarted("cancelled", agentOutcomeOfRun, folders.Count, generateNew);

                            return;
                        }
                    }
                }

                // Three endings: the agent is running the setup, the admin prompt is still open,
                // or Explorer opens the setup folder with the written file selected.
                if (runRoute == "agent")
                {
                    txtDeviceSharingStatus.Text = $"Setting up sharing for {folders.Count} device folder(s)... (the setup window shows each step)";
                }
                else if (promptAppeared)
                {
                    // The prompt was there when we stopped waiting: the result lands here when it lands.
                    runRoute = "agent-prompt-waiting";

                    txtDeviceSharingStatus.Text = "The Windows admin prompt is still waiting on this PC's screen. The cards update when the setup finishes.";
                }
                else
                {
                    var launchOptions = new Windows.System.FolderLauncherOptions();
                    launchOptions.ItemsToSelect.Add(writtenFiles);

                    var setupFolder = await writtenFiles.GetParentAsync();

                    await Windows.System.Launcher.LaunchFolderAsync(setupFolder, launchOptions);

                    txtDeviceSharingStatus.Text = "Double-click Set-Up-Sharing.cmd in the window that opened, then approve the Windows admin prompt.";
                }

                LogSharingStarted(runRoute, agentOutcomeOfRun, folders.Count, generateNew);

                // The run id is passed as the agent request only when the agent was involved;
                // Item2 carries a refusal reason and Item1 the result.
                var ack = await WaitForShareResultAsync(runId, (promptAppeared || runRoute == "agent") ? runId : null, writtenFiles, writtenAt);
                var result = ack.Item1;

                // A refusal reason is checked before the result, so it wins even when a result
                // came back.
                if (ack.Item2 != null)
                {
                    txtDeviceSharingStatus.Text = $"Set up sharing did not run: {ack.Item2}. Nothing was changed.";

                    App.LogTelemetry("DeviceSharingSetupRefused", null, new Dictionary<string, string>
                    {
                        { "route", runRoute },
                        { "runId", runId },
                        { "reason", ack.Item2 },
                    });
                }
                else if (result == null)
                {
                    // With no result the handover is deleted and the user is told to check again
                    // later.
                    DeviceSharingService.DeleteHandover();

                    txtDeviceSharingStatus.Text = "No result from the setup yet. When it finishes, open Config again (or press Set up sharing).";
                }
                else
                {
                    // Passwords are taken over from the result before the share password is shown,
                    // then the panel is refreshed and the status and log describe the same result.
                    TakeOverPasswords(result);
                    ShowSharePassword();

                    await RefreshDevicesPanel(result);

                    txtDeviceSharingStatus.Text = DescribeSharingRun(result);

                    LogSharingResult(result, runRoute);
                }
            }
            catch (Exception ex)
            {
                // runRoute and agentOutcomeOfRun live outside the try, so this log shows how far
                // the run got before it failed.
                txtDeviceSharingStatus.Text = $"Set up sharing could not start: {ex.Message}";

                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(), ex.Message, "Set up sharing failed");

                App.LogTelemetry("DeviceSharingSetupFailed", null, new Dictionary<string, string>
                {
                    { "route", runRoute },
                    { "agentOutcome", agentOutcomeOfRun },
                    { "error", $"{ex.GetType().Name}: {ex.Message}" },
                });
            }
            finally
            {
                mSharingRunning = false;

                btnSetUpSharing.IsEnabled = true;

                // Another page instance gets what this run found out, through its own check.
                var other = sSharingPage;

                // Only a different page instance is told to refresh; this instance already shows
                // what the run found.
                if (other != null && !ReferenceEquals(other, this))
                {
                    other.RefreshDeviceSharingAsync();
                }
            }
        }
    }
}
