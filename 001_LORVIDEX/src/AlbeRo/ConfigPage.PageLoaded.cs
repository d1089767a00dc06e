/*
 * Drives the config page's load and several of its settings actions. On load it fills the header
 * controls, starts the connector checks without awaiting them, then loads each settings panel in a
 * fixed order under a "Loading settings..." tower message. If a panel fails, the error is logged,
 * an error message stays on the tower, and the rest of the load is skipped. A successful load ends
 * with a quiet tools-folder refresh, the local data folder row and a timer that rechecks it. The
 * file also holds the EyeSuite send confirmation, the handler shared by the connector switches, a
 * clipboard helper and the lookup of a device's sharing target, all coordinated through page
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Ingest;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.Load.Header"))
            {
                App.aCurrentView = typeof(ConfigPage);
                txtActionBarUsername.Text = App.aAuth0User.Profile["name"].ToString();
                chkLimitDicom.IsChecked = App.aLimitDicomTraffic;
                chkReconciliationAutoMatch.IsChecked = ReadBoolSetting("dicomReconciliationAutoMatch", true);
                chkReconciliationEmrIgnoreLeadingZeros.IsChecked = ReadBoolSetting("dicomReconciliationEmrIgnoreLeadingZeros", false);
                StatusMark.AttachTo(canvasLiveTower);
                ShowNetworkFactsOnUi();
                // The returned task is discarded, so the connector checks run alongside the
                // settings loads instead of holding them up.
                _ = LoadConnectorFoundChecksAsync();
            }
            await App.UpdateLiveTower(true, "Loading settings...", false);
            try
            {
                // Each loader is awaited in turn, so a later panel starts only after the earlier
                // one has finished. The first throw skips every loader after it.
                await WatchFolderLoad();
                await LoadAppSettings();
                await LoadImportFoldersAsync();
                await LoadDicomSettingsAsync();
                await LoadModalityWorklistAsync();
                await LoadRemoteQueryRetrievePanelAsync(false);
                await LoadDicomWebEndpointsAsync(false);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Config page load failed", ex, new Dictionary<string, string>
                {
                    ["stage"] = "ConfigPage_Loaded",
                });
                await App.UpdateLiveTower(false, "Some settings couldn't load — check the connection and reopen Config", false);
                // Returning here leaves the error message on the tower and skips the tools-folder
                // refresh, the local data row and the timer.
                return;
            }
            await App.UpdateLiveTower(false, string.Empty, false);
            await InUiSection("ConfigPage.Load.ToolsFolder", () => ConfigService.RefreshToolsFolderQuietlyAsync());

            ConfigService.InvalidateLocalDataRootFolder();
            // Called without awaiting, so the load goes on while the row fills in.
            RefreshLocalDataFolderRowAsync();
            // The move runs on a thread-pool thread, and its task is discarded.
            _ = Task.Run(() => ConfigService.MoveLeftoversAsync());
            // The flag covers the case where the user leaves the page during the awaits above, so
            // no timer is started after that.
            if (mLocalDataNavigatedAway)
                return;
            // The local data folder row rechecks its drive every 60s while shown.
            if (mLocalDataTimer == null)
            {
                mLocalDataTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                mLocalDataTimer.Tick += (timer, args) => RefreshLocalDataFolderRowAsync();
            }
            mLocalDataTimer.Start();
        }


        #region EyeSuite (connector config page)

        /// <summary>
        /// Shows the office-confirm dialog before the settings write. The controls disable
        /// while the dialog is up so nothing double-fires. Cancel backs out; only an explicit
        /// Send writes.
        /// </summary>
        async Task<bool> ConfirmEyeSuitePauseResumeAsync()
        {
            // The guard makes a second call while the dialog is open return false without showing
            // a second dialog.
            if (mEyeSuitePauseConfirmOpen)
                return false;
            var svc = AlbeRo.Classes.EyeSuiteConnectorService.Instance;
            var prompt = svc.ConfirmPrompt;
            // With no prompt there is nothing to confirm, so the method returns true without
            // writing anything itself.
            if (prompt == null)
                return true;
            // From here on, the finally block resets the flag and re-enables both controls on
            // every exit path.
            mEyeSuitePauseConfirmOpen = true;
            btnEyeSuiteSendFromThisOffice.IsEnabled = false;
            lnkEyeSuiteSendFromThisOffice.IsEnabled = false;
            bool written = false;
            try
            {
                ContentDialog dialog;
                using (App.EnterUiSection("ConfigPage.EyeSuite.ConfirmOffice"))
                {
                    // DefaultButton is Close, so pressing Enter cancels instead of sending.
                    dialog = new ContentDialog
                    {
                        Title = new TextBlock()
                        {
                            Text = prompt.Title,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 460
                        },
                        Content = new TextBlock()
                        {
                            Text = prompt.Detail,
                            TextWrapping = TextWrapping.Wrap,
                            IsTextSelectionEnabled = true
                        },
                        PrimaryButtonText = "Send",
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close
                    };
                }
                var choice = await dialog.ShowAsync();
                // Any result other than Primary, including dismissing the dialog, counts as not
                // confirmed.
                if (choice != ContentDialogResult.Primary)
                {
                    SetEyeSuiteCardNote(EyeSuiteNotConfirmedNote);
                    return false;
                }
                string note;
                using (App.EnterUiSection("ConfigPage.EyeSuite.ConfirmOffice"))
                    note = svc.ConfirmSendFromThisOffice(prompt);
                // The method reports a write only if the service shows no pause reason after
                // confirming. Otherwise the note is still shown, but the method returns false.
                written = svc.PauseReason == EyeSuitePauseReason.None;
                SetEyeSuiteCardNote(note);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite confirm office failed", ex);
                SetEyeSuiteCardNote("Another window is open in DradeZa. Close it, then press Send from this office again.");
                return false;
            }
            finally
            {
                mEyeSuitePauseConfirmOpen = false;
                btnEyeSuiteSendFromThisOffice.IsEnabled = true;
                lnkEyeSuiteSendFromThisOffice.IsEnabled = true;
                try
                {
                    // Refreshing in finally keeps the card current after a cancel or an error too.
                    // A refresh error is logged and dropped so it cannot replace the result.
                    await RefreshEyeSuiteUiAsync();
                }
                catch (Exception refreshError)
                {
                    App.LogTelemetry("EyeSuite card refresh failed", refreshError);
                }
            }
            return written;
        }

        /// <summary>
        /// Every connector switch. Switching one off asks first where the connector needs it.
        /// </summary>
        async void Connector_Toggled(object sender, RoutedEventArgs e)
        {
            // One handler serves every connector switch. A sender that is not a ToggleSwitch, or
            // not in the map, is ignored.
            var toggle = sender as ToggleSwitch;
            if (toggle == null
                || mConnectorSwitchesByToggle == null
                || !mConnectorSwitchesByToggle.TryGetValue(toggle, out var sw))
                return;
            // Changes made by code, while quiet or while the switch is hydrating, never reach
            // Apply.
            if (mConnectorSwitchQuiet || sw.IsHydrating?.Invoke() == true)
                return;
            var entry = LORVIDEX.Core.Connectors.ConnectorCatalog.Find(sw.Id);
            var wasFromList = mConnectorFromList; // captured before Apply repopulates the list
            var pulledOff = !toggle.IsOn;
            try
            {
                // The switch is put back on quietly before the question, so it stays on if the
                // user declines. Setting IsOn to false after a yes raises Toggled again. That
                // nested call sees mConnectorOffConfirmed set, skips the question and runs Apply.
                if (pulledOff && !mConnectorOffConfirmed && LORVIDEX.Core.Connectors.ConnectorList.AsksBeforeOff(entry, LastFactsOrNow(entry)))
                {
                    SetTitleSwitchQuietly(toggle, true);
                    if (!await AskBeforeConnectorOffAsync(entry))
                        return;
                    mConnectorOffConfirmed = true;
                    try { toggle.IsOn = false; }
                    finally { mConnectorOffConfirmed = false; }
                    // This outer call then runs the after-off step itself and returns, which skips
                    // the tail below.
                    AfterConnectorOffFromItsTab(entry);
                    return;
                }
                sw.Apply?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                // Telemetry-first: an uncaught throw in this async-void event aborts the app.
                App.LogTelemetry("Connector switch failed", ex, new Dictionary<string, string>
                {
                    ["connector"] = sw.Id,
                });
            }
            // For a change that did not come from the list, switching off runs the after-off step
            // and switching on schedules a refresh. The flag check makes the nested confirmed call
            // only refresh.
            if (!wasFromList && !mConnectorOffConfirmed && pulledOff)
                AfterConnectorOffFromItsTab(entry);
            else if (!wasFromList)
                RefreshConnectorsSoon();
        }

        /// <summary>
        /// Copies when the text carries something, otherwise toasts that there is nothing to
        /// copy — never a Copy that silently does nothing. Paints the button's own FontIcon
        /// copy→check for a moment.
        /// </summary>
        async Task CopyToClipboardAsync(string text, string what, object sender)
        {
            // Null, empty and whitespace-only text all get the "nothing to copy" toast.
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowToast("Nothing to copy: " + what + " is empty");
                return;
            }
            var copy = new DataPackage();
            copy.SetText(text);
            Clipboard.SetContent(copy);
            ShowToast("Copied " + text);

            // The icon flash only happens when the sender is a Button whose Content is a FontIcon.
            // The old glyph comes back after 1500 ms.
            if ((sender as Button)?.Content is FontIcon glyph)
            {
                var was = glyph.Glyph;
                glyph.Glyph = "\uE73E"; // check mark
                await Task.Delay(1500);
                glyph.Glyph = was;
            }
        }

        /// <summary>
        /// The sharing setup target for a device's import folder, or null with the device's
        /// setup note saying why.
        /// </summary>
        static async Task<DeviceSetupTarget> GetDeviceSetupTargetAsync(Device device)
        {
            // If no inbox root folder is returned, a null path is passed on to the sharing
            // helpers.
            var inboxRoot = (await ConfigService.GetInboxRootFolder())?.Path;
            var folderName = DeviceSharing.FolderNameUnderInbox(inboxRoot, device.ImportFolderPath);
            var sharing = DeviceSharingService.ReadResult();
            var target = DeviceSharing.DeviceSetupTargetFor(sharing, inboxRoot, folderName, ConfigService.GetComputerName(), DeviceSharingService.CurrentIPv4Addresses());
            // Null means no target could be derived, so the note describes the device's current
            // sharing state and tells the user how to retry.
            if (target == null)
            {
                var line = DeviceSharing.DescribeDevice(sharing, inboxRoot, device.ImportFolderPath, null);
                device.SetupNote = line.Text + ". Press Set up sharing at the top, then try again.";
                return null;
            }
            // A target can exist and still be blocked. In both failure cases the caller gets null,
            // so null always comes with an updated SetupNote.
            if (target.BlockedReason != null)
            {
                device.SetupNote = target.BlockedReason + ".";
                return null;
            }
            return target;
        }
    }
}
#endregion
