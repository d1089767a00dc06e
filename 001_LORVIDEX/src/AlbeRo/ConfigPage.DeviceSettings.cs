/*
 * Page event handlers for per-device reading profiles, structured DICOM quarantine recovery,
 * instrument share setup (folder paths, drive letters, setup scripts), a few DICOM switches,
 * action-bar navigation and filling the trial-mode panels. Profile edits go through
 * SaveDeviceProfileField, which looks up the selected device's profile under its source key, id or
 * name, changes it and upserts it. The mLoadingDeviceProfile and mTrialSettingsHydrating flags
 * mark the times when controls are being filled from code. Quarantine recovery must run as a dry
 * run first, because only a dry run can enable the Execute button. Watched-folder edits are
 * debounced and retried through the shared mFolderPathRetryToken.
 */
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Trial;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Security.Credentials;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.ViewManagement;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Combo index 0 means "use the site setting", 1 means send to unsaved, and 2 means hold
        /// for the open patient. Index 0 still stores SendToUnsaved but clears
        /// NoPatientBehaviorSetByUser, so the stored value is marked as not chosen by the user. For
        /// example, index 0 saves SendToUnsaved with SetByUser false and logs "site-setting", while
        /// index 2 saves HoldForOpenPatient with SetByUser true and logs "open-patient".
        /// </summary>
        private void cmbDeviceNoPatientBehavior_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = (sender as ComboBox)?.SelectedIndex ?? -1;
            // This skips the save while the profile is being loaded into the combo, and when the
            // selection is cleared or the sender is not a ComboBox (index -1).
            if (mLoadingDeviceProfile || index < 0) return;
            SaveDeviceProfileField(profile =>
            {
                profile.NoPatientBehavior = index == 2
                    ? NoPatientBehavior.HoldForOpenPatient
                    : NoPatientBehavior.SendToUnsaved;
                profile.NoPatientBehaviorSetByUser = index > 0;
            }, "noPatient", index == 0 ? "site-setting" : index == 2 ? "open-patient" : "unsaved");
        }

        private void cmbDeviceUnassignedWebPush_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = (sender as ComboBox)?.SelectedIndex ?? -1;
            if (mLoadingDeviceProfile || index < 0) return;
            SaveDeviceProfileField(profile =>
            {
                // The clamped index is cast straight to the enum, so the combo's item order must
                // match the enum's underlying values. Any index above 2 saves as value 2, but its
                // telemetry label falls through to "site-setting", because only 1 and 2 have
                // labels of their own.
                profile.UnassignedWebPush = (UnassignedWebPush)Math.Min(2, index);
            }, "webPush", index == 1 ? "always" : index == 2 ? "never" : "site-setting");
        }

        /// <summary>
        /// The profile is looked up under every alias of the selected device and then re-keyed to
        /// the current source key before the upsert. A profile first stored under the device id or
        /// name is therefore saved back under the source key. A blank source key saves nothing and
        /// shows no toast. Telemetry and the toast happen only after a successful upsert; any
        /// failure is only logged. Both callers log under the same event name and are told apart by
        /// the "field" entry.
        /// </summary>
        private void SaveDeviceProfileField(Action<DeviceInterpretationProfile> apply, string field, string value)
        {
            var sourceKey = GetSelectedDeviceProfileSourceKey();
            if (string.IsNullOrWhiteSpace(sourceKey)) return;
            try
            {
                using (App.EnterUiSection("ConfigPage.DeviceProfile.SaveField"))
                {
                    // When no interpretation device is selected, the second and third candidates
                    // are null, so the lookup rests on the source key alone.
                    var candidateKeys = new[] { sourceKey, mSelectedInterpretationDevice?.Id.ToString(), mSelectedInterpretationDevice?.Name };
                    var profile = DeviceInterpretationProfileService.TryGetProfile(candidateKeys) ?? new DeviceInterpretationProfile();
                    profile.SourceKey = sourceKey;
                    apply(profile);
                    DeviceInterpretationProfileService.UpsertProfile(profile);
                }
                App.LogTelemetry("NoPatientSettingChanged", null, new Dictionary<string, string>
                {
                    ["scope"] = sourceKey,
                    ["field"] = field,
                    ["value"] = value
                });
                ShowToast("Saved for " + (mSelectedInterpretationDevice?.Name ?? "this device") + ".");
            }
            catch (Exception ex) { App.LogTelemetry("Device profile field save failed", ex); }
        }

        /// <summary>
        /// The profile is removed under all three keys the save path may have used.
        /// </summary>
        private void btnRemoveDeviceProfile_Click(object sender, RoutedEventArgs e)
        {
            using var _ = App.EnterUiSection("ConfigPage.DeviceProfile.Remove");
            var removed = DeviceInterpretationProfileService.RemoveProfile(GetSelectedDeviceProfileSourceKey());
            // `|=` always runs the call on its right, so every key is tried even after an earlier
            // removal succeeds. The page reloads only if at least one removal reported success.
            removed |= DeviceInterpretationProfileService.RemoveProfile(mSelectedInterpretationDevice?.Id.ToString());
            removed |= DeviceInterpretationProfileService.RemoveProfile(mSelectedInterpretationDevice?.Name);
            if (removed)
            {
                LoadSelectedDeviceProfile();
                ShowToast("Reading profile removed; standard parsing is restored.");
            }
        }

        /// <summary>
        /// The swapped-name suggestion is accepted under the selected source key. If it was raised
        /// under a different key (compared case-insensitively), that key's suggestion is also
        /// dismissed. The profile is then reloaded so the page shows the new reading order.
        /// </summary>
        private void btnAcceptDeviceProfileSuggestion_Click(object sender, RoutedEventArgs e)
        {
            using var _ = App.EnterUiSection("ConfigPage.DeviceProfile.Suggestion");
            var sourceKey = GetSelectedDeviceProfileSourceKey();
            DeviceInterpretationProfileService.AcceptSwappedSuggestion(sourceKey);
            if (!string.IsNullOrWhiteSpace(mSelectedProfileSuggestionSourceKey) &&
                !string.Equals(sourceKey, mSelectedProfileSuggestionSourceKey, StringComparison.OrdinalIgnoreCase))
            {
                DeviceInterpretationProfileService.DismissSuggestion(mSelectedProfileSuggestionSourceKey);
            }
            LoadSelectedDeviceProfile();
            ShowToast("Names from this device will now be read in swapped order.");
        }

        /// <summary>
        /// The suggestion's own key is dismissed, or the selected source key when none was
        /// recorded. Unlike accepting, this hides the card directly without reloading the profile.
        /// </summary>
        private void btnDismissDeviceProfileSuggestion_Click(object sender, RoutedEventArgs e)
        {
            using var _ = App.EnterUiSection("ConfigPage.DeviceProfile.Suggestion");
            DeviceInterpretationProfileService.DismissSuggestion(
                string.IsNullOrWhiteSpace(mSelectedProfileSuggestionSourceKey)
                    ? GetSelectedDeviceProfileSourceKey()
                    : mSelectedProfileSuggestionSourceKey);
            DeviceProfileSuggestionCard.Visibility = Visibility.Collapsed;
        }

        private async void btnQuarantineDryRun_Click(object sender, RoutedEventArgs e)
        {
            await RunQuarantineRecoveryAsync(QuarantineRecoveryOperation.DryRun);
        }

        private async void btnQuarantineExecute_Click(object sender, RoutedEventArgs e)
        {
            await RunQuarantineRecoveryAsync(QuarantineRecoveryOperation.Execute);
        }

        /// <summary>
        /// Runs the recovery with the selected rule and the folder and custom find/replace texts. A
        /// dry run enables Execute only when its result says it can execute; an Execute run always
        /// disables the button again, so each real run needs a new dry run first.
        /// </summary>
        private async Task RunQuarantineRecoveryAsync(QuarantineRecoveryOperation operation)
        {
            using var _ = App.EnterUiSection("ConfigPage.QuarantineRecovery.Run");
            // The nullable-enum cast yields null when nothing is selected or the item is of
            // another type, and the rule then falls back to SwapWordNamesWithDot.
            var rule = cmbQuarantineRecoveryRule.SelectedItem as Classes.StructuredDicomQuarantineRecovery.RecoveryRule?
                ?? Classes.StructuredDicomQuarantineRecovery.RecoveryRule.SwapWordNamesWithDot;
            // The text boxes are read here on the UI thread, because the recovery itself runs on
            // the thread pool, where XAML controls cannot be touched.
            var recoveryFolder = txtQuarantineRecoveryFolder.Text;
            var recoveryCustomFrom = txtQuarantineRecoveryCustomFrom.Text;
            var recoveryCustomReplacement = txtQuarantineRecoveryCustomReplacement.Text;
            var result = await Task.Run(() =>
                Classes.StructuredDicomQuarantineRecovery.Recover(
                    recoveryFolder,
                    rule,
                    operation,
                    recoveryCustomFrom,
                    recoveryCustomReplacement));
            if (operation == QuarantineRecoveryOperation.DryRun)
            {
                // After a dry run its mode, rule and custom texts are kept in the
                // _lastQuarantineRecovery fields. The custom texts are read from the boxes again
                // after the await.
                _lastQuarantineRecoveryMode = result.Mode;
                _lastQuarantineRecoveryRule = rule;
                _lastQuarantineRecoveryCustomFrom = txtQuarantineRecoveryCustomFrom.Text;
                _lastQuarantineRecoveryCustomReplacement = txtQuarantineRecoveryCustomReplacement.Text;
            }
            lstQuarantineRecoveryPreview.ItemsSource = result.Notes;
            btnQuarantineExecute.IsEnabled =
                operation == QuarantineRecoveryOperation.DryRun && result.CanExecute;
            // The dry-run message adds a line saying no files were changed; the Execute run shows
            // the summary alone.
            await new MessageDialog(operation == QuarantineRecoveryOperation.DryRun
                ? result.Summary + "\nNo files were changed."
                : result.Summary,
                "Structured DICOM quarantine recovery").ShowAsync();
        }

        private async void listViewImportFolders_ItemClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Stores the chosen name in the static UserSettingsHelper.mLocalMachineName, then swaps
        /// the picker for a read-only label and hides the Set button.
        /// </summary>
        private async void btnSetDefaultDevice_Click(object sender, RoutedEventArgs e)
        {
            Classes.UserSettingsHelper.mLocalMachineName = cmbDevicesList.SelectedItem as string;
            cmbDevicesList.Visibility = Visibility.Collapsed;
            txtCurrentDevice.Text = Classes.UserSettingsHelper.mLocalMachineName;
            txtCurrentDevice.Visibility = Visibility.Visible;
            btnSetDefaultDevice.Visibility = Visibility.Collapsed;

            MessageDialog dummy = new MessageDialog("Device Name Set Success!");
            await dummy.ShowAsync();
        }

        private async void txtStarIcon_Tapped(object sender, RoutedEventArgs e)
        {
            MessageDialog popup = new MessageDialog(
                "Please quit and re-open the application to trigger re-initialization of the directory scanning service.",
                "IMPORTANT NOTE");
            await popup.ShowAsync();
        }

        /// <summary>
        /// Buttons and boxes inside a device item template carry their Device as DataContext. The
        /// result is null when the sender is not a FrameworkElement or its context is not a Device,
        /// and callers then do nothing.
        /// </summary>
        private static Device DeviceOf(object sender)
            => (sender as FrameworkElement)?.DataContext as Device;

        /// <summary>Copy text to the clipboard and flash "Copied!" on the control.</summary>
        private async Task CopyWithFlashAsync(object sender, string text, string what)
        {
            // A null text is put on the clipboard as an empty string. The clipboard is always set,
            // even when the sender gives no control for the flash.
            var dp = new DataPackage();
            dp.SetText(text ?? string.Empty);
            Clipboard.SetContent(dp);

            var fe = sender as FrameworkElement;
            if (fe == null) return;
            // The flash uses the page-wide txtGlobalLabel, not the sender. After one second the
            // label gets the sender's tooltip text if that tooltip is a plain string (otherwise
            // null) and is hidden again through Opacity 0. Any failure during the flash is
            // ignored, because the copy has already happened.
            string oldTip = ToolTipService.GetToolTip(fe) as string;
            try
            {
                var tb = (TextBlock)pageContent.FindName("txtGlobalLabel");
                if (tb != null) { tb.Text = "\uE8C8  Copied!"; tb.Opacity = 1; }
                await Task.Delay(TimeSpan.FromSeconds(1), System.Threading.CancellationToken.None);
                if (tb != null) { tb.Text = oldTip; tb.Opacity = 0; }
            }
            catch { /* best-effort feedback */ }
        }

        /// <summary>
        /// Copies the device's import folder path, creating the folder if needed. A failure shows
        /// no dialog; its message is only written to app settings.
        /// </summary>
        private async void btnCopyImportFolder_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceOf(sender);
            if (device == null) return;
            try
            {
                var folder = Classes.WatchedFolderRegistrar.GetOrCreateDeviceFolder(device.Id, device.Name);
                await CopyWithFlashAsync(sender, folder.Path, "device folder path");
            }
            catch (Exception ex)
            {
                mAppSettings.Values["last_error_occurred_after_pressing_the_export_dicoms_path_copy_button"] = ex.Message;
            }
        }

        /// <summary>
        /// The share path is built from the device's drive letter and name. No folder is looked up,
        /// so nothing here is wrapped in a try.
        /// </summary>
        private async void btnCopySharePath_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceOf(sender);
            if (device == null) return;
            await CopyWithFlashAsync(
                sender,
                DeviceShareSetupScript.FormatSharedPath(device.DriveLetter, device.Name),
                "network share path");
        }

        /// <summary>
        /// Opens the device's import folder in the system file browser, creating it first if
        /// needed; errors are shown in a dialog.
        /// </summary>
        private async void btnOpenImportFolder_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceOf(sender);
            if (device == null) return;
            try
            {
                var folder = Classes.WatchedFolderRegistrar.GetOrCreateDeviceFolder(device.Id, device.Name);
                await Launcher.LaunchFolderPathAsync(folder.Path);
            }
            catch (Exception ex)
            {
                var dummy = new MessageDialog("Error occured while trying to open device folder.\nException:" + ex.Message);
                await dummy.ShowAsync();
            }
        }

        private void txtDeviceDriveLetter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is TextBox box)) return;
            var device = DeviceOf(sender); if (device == null) return;
            // When the text already equals the saved letter, nothing is done. When this handler
            // sets box.Text itself, the TextChanged that follows finds the text equal to the
            // letter just saved (or both empty after clearing) and stops here, so it does not save
            // again.
            if (string.Equals(box.Text ?? string.Empty, device.DriveLetter ?? string.Empty, StringComparison.Ordinal)) return;
            var normalized = DeviceShareSetupScript.NormalizeDriveLetter(box.Text);
            // NormalizeDriveLetter returns null for text it does not accept.
            if (normalized == null)
            {
                // Not a valid letter: clear the box and the saved letter.
                if (box.Text.Length > 0) box.Text = string.Empty;
                device.DriveLetter = null;
                Classes.UserSettingsHelper.SetDeviceDriveLetter(device.Id, null);
                return;
            }
            // The box is rewritten only when normalizing changed the text, and the caret is moved
            // to the end so typing continues after the letter.
            if (box.Text != normalized)
            {
                box.Text = normalized;
                box.SelectionStart = normalized.Length;
            }
            device.DriveLetter = normalized;
            Classes.UserSettingsHelper.SetDeviceDriveLetter(device.Id, normalized);
        }

        private void txtDriveUser_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The share user is saved on every keystroke.
            Classes.UserSettingsHelper.SetDeviceShareUser(txtDriveUser.Text);
            // Programmatic Text sets also land here, while the XAML control is
            // still being constructed (before pwdDeviceShare is assigned).
            if (pwdDeviceShare != null)
                ShowSharePassword();
        }

        /// <summary>
        /// Builds the instrument setup .bat after a confirmation that warns it will contain the
        /// share password. The credential is read on its own first, so a vault failure gets its own
        /// message. The script is then built from the device folder's full path, this machine's
        /// name and the current time. After the file is written, the generation time is recorded
        /// and the device checklist is refreshed.
        /// </summary>
        private async void btnSaveDeviceSetupScript_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceOf(sender);
            if (device == null) return;

            var confirm = new MessageDialog(
                "The script connects this instrument to \\\\" + Environment.MachineName +
                "\\" + (device.Name ?? string.Empty) + " as drive (" +
                (Classes.UserSettingsHelper.GetDeviceShareUser() ?? "user") +
                "). A generated .bat containing the password is readable by anyone with "
                + "access to the instrument. Run it as Administrator once to set up the instrument. "
                + "Continue?",
                "Instrument setup script");
            confirm.Commands.Add(new UICommand("OK"));
            confirm.Commands.Add(new UICommand("Cancel"));
            // Enter picks OK and Escape maps to Cancel. Only the OK label lets the code continue,
            // so Cancel or a null answer stops without writing anything.
            confirm.DefaultCommandIndex = 0;
            confirm.CancelCommandIndex = 1;
            var answer = await confirm.ShowAsync();
            if (answer?.Label != "OK") return;

            DeviceShareSetupScript.Credential credential;
            try { credential = ReadPlaintextCredential(); }
            catch (Exception ex)
            {
                App.LogTelemetry("Share credential read failed before setup-script generation", ex);
                await new MessageDialog(
                    "The share password could not be read from the credential vault: " + ex.Message +
                    "\n\nRe-enter it above and try again.",
                    "Instrument setup script").ShowAsync();
                return;
            }

            try
            {
                var folder = Classes.WatchedFolderRegistrar.GetOrCreateDeviceFolder(device.Id, device.Name);
                string content = DeviceShareSetupScript.BuildSetupScript(
                    device.Name,
                    device.DriveLetter,
                    credential.User,
                    credential.Password,
                    System.IO.Path.GetFullPath(folder.Path),
                    Environment.MachineName,
                    DateTime.Now);
                var picker = new FileSavePicker();
                WinRtRuntimeShim.BindWindow(picker);
                picker.FileTypeChoices.Add("Batch script", new List<string> { ".bat" });
                picker.SuggestedFileName = DeviceShareSetupScript.SuggestedFileName(device.Name);
                var file = await picker.PickSaveFileAsync();
                // A null file means the save dialog was cancelled, so nothing is written or marked
                // as generated.
                if (file == null) return;                 // dialog cancelled
                // EncodeForWriting supplies the bytes, so the file's encoding comes from
                // DeviceShareSetupScript rather than from a FileIO text default.
                await FileIO.WriteBytesAsync(file, DeviceShareSetupScript.EncodeForWriting(content));
                Classes.UserSettingsHelper.MarkDeviceSetupScriptGenerated(device.Id, DateTime.Now);
                RefreshDeviceShareChecklist(device);
                await new MessageDialog(
                    "Copy " + file.Name + " to the instrument and run it as Administrator once. "
                    + "It verifies this computer, shares the Imports folder, maps drive "
                    + (DeviceShareSetupScript.NormalizeDriveLetter(device.DriveLetter) ?? "the selected letter")
                    + ", and protects the saved credential for that Windows account.",
                    "Setup script saved").ShowAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Unable to save instrument share setup script", ex);
                await new MessageDialog("Unable to save script: " + ex.Message,
                    "Instrument setup script").ShowAsync();
            }
        }

        private void ShowToast(string message)
        {
            // Sets the toast text, then starts the storyboard that shows it.
            ToastTextBlock.Text = message;
            ToastStoryboard.Begin();
        }

        /// <summary>Let a device's watch folder point at any path on this computer.</summary>
        private async void txtDriveFolderPath_TextChanged(object sender, RoutedEventArgs e)
        {
            // Each edit takes a new token, and only the invocation holding the latest token goes
            // on after the 650 ms pause. For example, typing "C:\Da" and then "C:\Data" within 650
            // ms gives tokens 1 and 2. The first call finds the token changed, never enters the
            // loop and logs nothing. The token is checked again after every await, so typing
            // during a lookup abandons that attempt.
            var device = DeviceOf(sender);
            if (device == null) return;
            int token = mFolderPathRetryToken.IncrementAndGet();
            await Task.Delay(TimeSpan.FromMilliseconds(650));
            // There are at most 10 attempts. An attempt repeats only when access to the folder
            // could not yet be decided, with a 10 second wait after each such attempt. That makes
            // about 100 seconds of waiting at most before the final log.
            for (int attempt = 0; attempt < 10 && mFolderPathRetryToken.Value == token; attempt++)
            {
                // The path is re-read on every attempt, so a retry uses the text as it is then.
                var folderPath = txtDriveFolderPath.Text;
                string localName = null;
                StorageFolder folder = null;
                bool accessRequestDeferred = false;
                try
                {
                    folder = await MakeRoomInFutureAccessListAsync(() => !string.IsNullOrWhiteSpace(folderPath)
                        ? StorageFolder.GetFolderFromPathAsync(folderPath).AsTask()
                        : Task.FromResult<StorageFolder>(null));
                    // A blank path resolves to a null folder and ends the handler with no changes.
                    if (folder == null) return;
                    localName = folder.Name;
                    var paths = Classes.UserSettingsHelper.GetWatchedFolderPaths();
                    var defaultPath = await WatchedFolderRegistrar.GetDefaultMachineFolder(localName);
                    if (mFolderPathRetryToken.Value != token) return;
                    // The per-device processed-folder entry is keyed by the resolved folder's
                    // name, so two picked folders with the same name share one entry.
                    paths["pathToPerDeviceProcessed_" + localName] = defaultPath.Path;
                    await MakeRoomInFutureAccessListAsync(() =>
                    {
                        // The folder is stored in FutureAccessList so the app can open it again
                        // later without asking the user to pick it.
                        StorageApplicationPermissions.FutureAccessList.AddOrReplace("listViewImportFoldersToken_" + localName, folder);
                        return Task.FromResult(true);
                    });
                }
                catch (Exception ex)
                {
                    // An undetermined access state counts as deferred and leads to a logged retry.
                    // Any other exception ends the handler after an error dialog.
                    accessRequestDeferred = IsAccessStateUndetermined(ex);
                    if (!accessRequestDeferred)
                    {
                        App.LogTelemetry("Drive folder path event failed: " + localName, ex);
                        var dd = new MessageDialog("There was an issue with updating the watched location path. Specific text in the final line is for the developers KB:"
                            + Environment.NewLine + ex.Message
                            + Environment.NewLine + "In the rare case that indexdicom crashes because of this issue, you can manually delete the KV in regedit."
                            , "Error");
                        await dd.ShowAsync();
                        return;
                    }
                    App.LogTelemetry("Deferred device folder access request: " + localName, ex);
                }
                if (mFolderPathRetryToken.Value != token) return;
                if (folder != null)
                    await RefreshDeviceSharedPath(device, folder.Path, folder.Name);
                if (mFolderPathRetryToken.Value != token) return;
                // Success ends the handler at once; only deferred attempts reach the 10 second
                // wait.
                if (!accessRequestDeferred) { global::System.Diagnostics.Debug.Write("Drive folder path updated for: " + localName); return; }
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
            // This is logged only when all attempts stayed deferred and no newer edit took over.
            if (mFolderPathRetryToken.Value == token)
                App.LogTelemetry("Device folder access request remained deferred: "
                    + (device.Name ?? device.Id.ToString()));
        }

        private async Task RefreshDeviceSharedPath(Device device, string localFolderPath, string localFolderName)
        {
            // If the shared-path lookup throws, the path is built from the device's drive letter
            // and the local folder's name.
            try { device.SharedPath = await GetDeviceSharedPath(localFolderPath, localFolderName); }
            catch { device.SharedPath = DeviceShareSetupScript.FormatSharedPath(device.DriveLetter, localFolderName); }
        }

        private void chkLimitDicoms_Checked(object sender, RoutedEventArgs e)
        {
            // The switch updates the live App flag and also saves the strings "true" or "false",
            // which ReadBoolSetting's Convert.ToBoolean can parse back.
            App.aLimitDicomTraffic = true;
            mAppSettings.Values["limitdicom"] = "true";
        }

        private void chkLimitDicoms_Unchecked(object sender, RoutedEventArgs e)
        {
            App.aLimitDicomTraffic = false;
            mAppSettings.Values["limitdicom"] = "false";
        }

        /// <summary>
        /// A missing key returns the default. A value that cannot be converted (for example "yes",
        /// which throws a FormatException) is caught and also returns the default.
        /// </summary>
        private bool ReadBoolSetting(string key, bool defaultValue)
        {
            try
            {
                var value = mAppSettings.Values[key];
                return value == null ? defaultValue : Convert.ToBoolean(value);
            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Unlike the traffic limit, these reconciliation switches change only the in-memory App
        /// flags; nothing is written to mAppSettings here.
        /// </summary>
        private void chkReconciliationAutoMatch_Checked(object sender, RoutedEventArgs e)
        {
            App.aDicomReconciliationAutoMatch = true;
        }

        private void chkReconciliationAutoMatch_Unchecked(object sender, RoutedEventArgs e)
        {
            App.aDicomReconciliationAutoMatch = false;
        }

        private void chkReconciliationEmrIgnoreLeadingZeros_Checked(object sender, RoutedEventArgs e)
        {
            App.aDicomReconciliationEmrIgnoreLeadingZeros = true;
        }

        private void chkReconciliationEmrIgnoreLeadingZeros_Unchecked(object sender, RoutedEventArgs e)
        {
            App.aDicomReconciliationEmrIgnoreLeadingZeros = false;
        }

        /// <summary>
        /// Action Bar
        ///     By Frame
        /// </summary>
        private void btnActionBarGlobalPatient_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalSearchButtonHandler(Frame);
        private void btnActionBarGlobalSearch_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalSearchButtonHandler(Frame);
        private void btnActionBarGlobalSettings_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalSettingsButtonHandler();
        /// <summary>
        /// Opens ManageImgsPage through the shared navigation helper, passing this page's Frame.
        /// </summary>
        private void btnActionBarGlobalUnsaved_Click(object sender, RoutedEventArgs e) => GlobalHandlers.NavToManageImgsPage(Frame, typeof(ManageImgsPage), false);

        /// <summary>
        /// Action More /  Hamburger
        /// </summary>
        private async void menuActionBarGlobalMoreAddImage_Click(object sender, RoutedEventArgs e) => await GlobalHandlers.ImportPickerButtonHandler();
        private async void menuActionBarGlobalMoreSnapPhoto_Click(object sender, RoutedEventArgs e) => await GlobalHandlers.CameraPickerButtonHandler();
        private void menuActionBarGlobalMoreLogout_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalLogoutButtonHandler(Frame);
        private void menuActionBarGlobalMoreSettings_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalSettingsButtonHandler();
        private void menuActionBarGlobalMoreHelp_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalSettingsButtonHandler();
        private void menuActionBarGlobalMoreconfig_Click(object sender, RoutedEventArgs e) => GlobalHandlers.GlobalConfigButtonHandler(Frame);

        private void TrialModeSection_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTrialModeSettings();
        }

        /// <summary>
        /// Fills the trial-mode controls from App.aTrialSubjectPreset, or from a default preset
        /// when none is set, turning null strings into empty text. mTrialSettingsHydrating is set
        /// while the controls are written and cleared before the preview is rebuilt.
        /// mPushedSubjectExamplesPending is reset on every load.
        /// </summary>
        private void LoadTrialModeSettings()
        {
            using var _ = App.EnterUiSection("ConfigPage.Trial.Load");
            var preset = App.aTrialSubjectPreset ?? TrialSubjectMappingPreset.CreateDefault();
            mTrialSettingsHydrating = true;
            toggleTrialMode.IsOn = preset.IsEnabled;
            chkTrialAnyOrder.IsChecked = preset.FlexibleExampleMatching;
            txtTrialCodeExamples.Text = preset.CodeExamples ?? string.Empty;
            txtTrialCodePattern.Text = preset.CodePattern ?? string.Empty;
            txtTrialFirstName.Text = preset.FirstNameTemplate ?? string.Empty;
            txtTrialLastName.Text = preset.LastNameTemplate ?? string.Empty;
            txtTrialEmrId.Text = preset.EmrIdTemplate ?? string.Empty;
            txtTrialDobSentinel.Text = preset.DateOfBirthSentinel ?? string.Empty;
            txtTrialLabel.Text = preset.DisplayLabelTemplate ?? string.Empty;
            txtTrialDeviceFilter.Text = preset.DeviceFilter ?? string.Empty;
            txtTrialExportTemplate.Text = App.aExportFileNameTemplate ?? string.Empty;
            mTrialSettingsHydrating = false;
            mPushedSubjectExamplesPending = false;
            UpdateTrialPreview();
            LoadTrialKitSettings();
        }

        /// <summary>
        /// Copies the trial-kit values held on App into the controls, then refreshes previews,
        /// hints, device routes, rail state, sync history and the stored check result. The
        /// out-of-window combo uses index 1 for "unscheduled" and 0 otherwise. The details panel is
        /// shown or hidden to match the sync toggle's loaded value.
        /// </summary>
        private void LoadTrialKitSettings()
        {
            toggleTrialKitSync.IsOn = App.aTrialKitEnabled;
            txtTrialKitEmail.Text = App.aTrialKitEmail ?? string.Empty;
            txtTrialKitHostId.Text = App.aTrialKitHostId ?? string.Empty;
            txtTrialKitStudyId.Text = App.aTrialKitStudyId ?? string.Empty;
            txtTrialKitSiteId.Text = App.aTrialKitSiteId ?? string.Empty;
            txtTrialKitFormId.Text = App.aTrialKitFormId ?? string.Empty;
            txtTrialKitFieldId.Text = App.aTrialKitFieldId ?? string.Empty;
            txtTrialKitIntervalId.Text = App.aTrialKitIntervalId ?? string.Empty;
            chkTrialKitCreateRecords.IsChecked = App.aTrialKitCreateRecords;
            chkTrialKitCompleteForms.IsChecked = App.aTrialKitCompleteForms;
            cmbTrialKitOutOfWindow.SelectedIndex = App.aTrialKitOutOfWindowUnscheduled ? 1 : 0;
            txtTrialKitIdScanned.Text = App.aTrialKitIdExampleScanned ?? string.Empty;
            txtTrialKitIdTrialKit.Text = App.aTrialKitIdExampleTrialKit ?? string.Empty;
            txtTrialKitWaitWindowDays.Text = App.aTrialKitWaitWindowDays ?? string.Empty;
            txtTrialKitWaitCheckSpacingMinutes.Text = App.aTrialKitWaitCheckSpacingMinutes ?? string.Empty;
            txtTrialKitWaitFirstCheckMinutes.Text = App.aTrialKitWaitFirstCheckMinutes ?? string.Empty;
            txtTrialKitWaitFastWindowHours.Text = App.aTrialKitWaitFastWindowHours ?? string.Empty;
            UpdateTrialKitWaitSchedulePreview();
            UpdateTrialKitIdPreview();
            UpdateTrialKitDiscoveredNameHints();
            LoadTrialKitDeviceRoutes();
            UpdateTrialKitSecretHints();
            panelTrialKitDetails.Visibility = toggleTrialKitSync.IsOn ? Visibility.Visible : Visibility.Collapsed;
            UpdateTrialRailState();
            LoadTrialKitSyncHistory();
            RenderPersistedTrialKitCheck();
        }

        /// <summary>
        /// Reloads the trial-kit sync history on request; nothing else on the panel is refreshed.
        /// </summary>
        private void btnTrialSyncRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTrialKitSyncHistory();
        }
    }
}
