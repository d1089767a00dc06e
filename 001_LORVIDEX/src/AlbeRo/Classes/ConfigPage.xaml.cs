/*
 * Holds the settings-page handlers for three connectors: the Keratograph file connector, ImageNet
 * 5's first setup, and the EyeSuite export. Keratograph toggles and folder pickers write `App`
 * fields, `mAppSettings` values and folder grants, then call `RefreshKeratographUi`, which
 * rebuilds every Keratograph label from that saved state and from the connector service if it
 * exists. The ImageNet 5 code box sends Enter, paste and click into the same
 * `UseImageNet5SetupCodeIfPresent` path, and the help button opens a mail draft with matching
 * files from Downloads attached. The EyeSuite section's Loaded handler fills its controls while
 * `mEyeSuiteHydrating` is true, so change handlers skip those writes. It then starts a one-second
 * timer that keeps the card fresh until Unloaded stops it.
 */
using CSJ2K;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.WindowsAzure.MobileServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation.Collections;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;


namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        // The Keratograph file-connector controls.
        private void KeratographConnectorToggle_Toggled(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.KeratographTab.Toggle"))
            {
                // The switch state becomes the saved setting first, so the refresh below reads the
                // new value. Start and stop are fire-and-forget, so the refresh shows "starting"
                // or the service's current health, not the final result.
                App.aKeratographConnectorEnabled = toggleKeratographConnector.IsOn;
                if (App.aKeratographConnectorEnabled)
                    _ = EnsureKeratographConnectorStartedAsync("Keratograph settings");
                else
                    _ = AlbeRo.Classes.KeratographConnectorService.StopAsync("Keratograph settings");
                RefreshKeratographUi();
            }
        }

        // Pick where Windows mounted the Keratograph's share.
        private async Task<StorageFolder> PickKeratographRootAsync(bool saveAsRoot = true)
        {
            // The picker starts at the computer's root so mounted network shares are easy to
            // reach.
            var picker = new Windows.Storage.Pickers.FolderPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder };
            // A FolderPicker throws when its FileTypeFilter is empty, so "*" is added even though
            // only folders are picked.
            picker.FileTypeFilter.Add("*");
            StorageFolder folder;
            using (App.EnterUiSection("ConfigPage.KeratographTab.PickFolder"))
                folder = await picker.PickSingleFolderAsync();
            // Only the root picker saves here. The print and export pickers pass false and save
            // the folder under their own grant keys, so they never overwrite the root grant.
            if (folder != null && saveAsRoot)
                using (App.EnterUiSection("ConfigPage.KeratographTab.PickedRead"))
                    AlbeRo.Classes.ConfigService.SaveFolderGrant(AlbeRo.Classes.ConfigService.DataModel.KeratographRootGrantKey, folder);
            return folder;
        }

        private async void ChooseKeratographFolder_Click(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.KeratographTab.ChooseClick"))
            {
                var folder = await PickKeratographRootAsync();
                // A cancelled picker returns null and leaves the connector as it was.
                if (folder == null)
                    return;
                // Turning the switch on raises Toggled, which enables and starts the connector. If
                // the switch was already on, no Toggled follows, and only the root grant changes.
                toggleKeratographConnector.IsOn = true;
            }
        }

        private void KeratographBackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While the tab is being filled, setting the combo's index must not trigger a refresh.
            if (mKeratographHydrating)
                return;
            RefreshKeratographUi();
        }

        private void SendKeratographOlder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The combo's index is turned into the stored window value. Once saved, the
                // refresh finds the combo and the setting equal, which disables the send button
                // and can show the progress bar.
                App.aKeratographBackfillWindow =
                    LORVIDEX.Core.Oculus.KeratographCard.WindowValueAt(cmbKeratographBackfillWindow.SelectedIndex);
                mAppSettings.Values["keratographbackfillwindow"] = App.aKeratographBackfillWindow;
            }
            catch (Exception ex) { App.LogTelemetry("Keratograph history window failed", ex, null, null); }
            RefreshKeratographUi();
        }

        // Where the Keratograph's own printouts go.
        private async void PickKeratographPrintFolder_Click(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.KeratographTab.PrintFolderClick"))
            {
                var folder = await PickKeratographRootAsync(false);
                if (folder == null)
                    return;
                App.aKeratographPrintoutFolder = folder.Path;
                AlbeRo.Classes.ConfigService.SaveFolderGrant(AlbeRo.Classes.ConfigService.DataModel.KeratographPrintoutsGrantKey, folder);
                mAppSettings.Values["keratographprintoutfolder"] = App.aKeratographPrintoutFolder;
                RefreshKeratographUi();
            }
        }

        // The folder the Keratograph exports into.
        private async void PickKeratographExportFolder_Click(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.KeratographTab.ExportFolderClick"))
            {
                var folder = await PickKeratographRootAsync(false);
                if (folder == null)
                    return;
                App.aKeratographExportFolder = folder.Path;
                AlbeRo.Classes.ConfigService.SaveFolderGrant(AlbeRo.Classes.ConfigService.DataModel.KeratographExportGrantKey, folder);
                mAppSettings.Values["keratographexportfolder"] = App.aKeratographExportFolder;
                RefreshKeratographUi();
            }
        }

        /// <summary>
        /// Changing controls during the refresh can raise events that call back here. This flag
        /// makes those nested calls return at once.
        /// </summary>
        private void RefreshKeratographUi()
        {
            if (mKeratographRefreshInFlight)
                return;
            mKeratographRefreshInFlight = true;
            try
            {
                bool enabled = App.aKeratographConnectorEnabled;
                var service = AlbeRo.Classes.KeratographConnectorService.IsCreated ? AlbeRo.Classes.KeratographConnectorService.Instance : null;
                // With no service yet, health is "starting" when enabled and "disabled" otherwise.
                // So "watching" only ever comes from a live service.
                string health = service == null ? (enabled ? "starting" : "disabled") : service.HealthState;
                string root = AlbeRo.Classes.ConfigService.GetKeratographRootGrantPath();
                string databaseShown = service == null ? null : service.DatabasePathShown;
                // The shown path prefers the service's own answer. Without a service it joins the
                // root grant, or C:\TOPO when there is none, with catalog.mdb.
                txtKeratographDatabase.Text = databaseShown ?? Path.Combine(root ?? "C:\\TOPO", "catalog.mdb");
                txtKeratographDatabaseNote.Text = enabled
                    ? LORVIDEX.Core.Oculus.KeratographCard.DatabaseNote(health, root, service == null ? 0 : service.OtherDatabasesInUse)
                    : "read only";
                txtKeratographState.Text = LORVIDEX.Core.Oculus.KeratographCard.StateWord(enabled, health);
                // A disabled connector shows no note. When watching, the service is non-null,
                // since health came from it, so LastExamLocal is safe to read. Any other health
                // gets the service's sentence.
                txtKeratographStateNote.Text = !enabled
                    ? string.Empty
                    : string.Equals(health, "watching", StringComparison.Ordinal)
                        ? LORVIDEX.Core.Oculus.KeratographCard.LastExamWords(service.LastExamLocal)
                        : AlbeRo.Classes.KeratographConnectorService.SentenceFor(health);

                // With nothing selected (index -1), the saved window's index is used, so the count
                // matches what is stored.
                string window = LORVIDEX.Core.Oculus.KeratographCard.WindowValueAt(cmbKeratographBackfillWindow.SelectedIndex < 0
                    ? LORVIDEX.Core.Oculus.KeratographCard.WindowIndexOf(App.aKeratographBackfillWindow)
                    : cmbKeratographBackfillWindow.SelectedIndex);
                var backfill = AlbeRo.Classes.KeratographConnectorService.ParseBackfillWindow(window);
                var older = service == null
                    ? null
                    : LORVIDEX.Core.Oculus.KeratographCard.CountOlder(service.LastEvaluations, backfill, DateTime.Now);
                txtKeratographOlderCount.Text = LORVIDEX.Core.Oculus.KeratographCard.OlderWords(older == null ? 0 : older.ToSend);
                // A null saved window counts as "today". The combo's value is compared with the
                // trimmed, lowercased saved one. For example, a saved " Today " matches a combo
                // value of "today".
                bool windowSaved = string.Equals(window, (App.aKeratographBackfillWindow ?? "today").Trim().ToLowerInvariant(), StringComparison.Ordinal);
                // The progress bar shows only when the connector is on, the shown window is the
                // saved one, and older exams remain to send. The send button is the opposite case:
                // enabled only when the combo differs from the saved window.
                bool showProgress = enabled && windowSaved && older != null && older.ToSend > 0;
                barKeratographOlder.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
                barKeratographOlder.Value = older == null ? 0d : older.Percent;
                btnKeratographSendOlder.IsEnabled = enabled && !windowSaved;

                // The folder grant path wins. The plain saved string is only a fallback, and blank
                // or whitespace counts as no folder.
                string printFolder = AlbeRo.Classes.ConfigService.GetKeratographPrintoutsGrantPath();
                if (string.IsNullOrWhiteSpace(printFolder))
                    printFolder = string.IsNullOrWhiteSpace(App.aKeratographPrintoutFolder) ? null : App.aKeratographPrintoutFolder.Trim();
                string printRefusal = service == null ? null : service.PrintoutRefusal;
                txtKeratographPrintFolder.Text = printFolder ?? "Off";
                // A refusal from the service replaces the normal note, so a problem with the
                // printout folder shows in place of the guidance.
                txtKeratographPrintNote.Text = printFolder != null
                    ? printRefusal ?? "Printouts and screen pictures here; each goes with its exam"
                    : "Pick the folder the Keratograph prints PDFs into";

                string exportFolder = AlbeRo.Classes.ConfigService.GetKeratographExportGrantPath();
                if (string.IsNullOrWhiteSpace(exportFolder))
                    exportFolder = string.IsNullOrWhiteSpace(App.aKeratographExportFolder) ? null : App.aKeratographExportFolder.Trim();
                string exportRefusal = service == null ? null : service.ExportRefusal;
                txtKeratographExportFolder.Text = exportFolder ?? "Off";
                // With no service, LastMapWords gets a null time, so the note still renders before
                // the connector has started.
                txtKeratographExportNote.Text = exportFolder != null
                    ? exportRefusal ?? LORVIDEX.Core.Oculus.KeratographCard.LastMapWords(service == null ? null : service.LastExportSentLocal, DateTime.Now)
                    : "Pick the folder the Keratograph exports into";
            }
            catch (Exception ex)
            {
                App.LogTelemetry("Keratograph tab refresh failed", ex, null, null);
            }
            finally
            {
                // Cleared in finally, so a failed refresh doesn't block all later ones.
                mKeratographRefreshInFlight = false;
            }
        }

        #region ImageNet 5's first setup

        private async void ImageNet5UseSetupCode_Click(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.ImageSetup.UseCodeClick"))
                await UseImageNet5SetupCodeIfPresent();
        }

        private async void ImageNet5SetupCode_KeyDown(object sender, Windows.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Only Enter submits. Other keys keep normal typing, and marking Enter handled stops
            // it going further.
            if (e.Key != Windows.System.VirtualKey.Enter)
                return;
            e.Handled = true;
            using (App.EnterUiSection("ConfigPage.ImageSetup.SubmitCode"))
                await UseImageNet5SetupCodeIfPresent();
        }

        private async void ImageNet5SetupCode_Paste(object sender, Windows.UI.Xaml.Controls.TextControlPasteEventArgs e)
        {
            // The Paste event fires before the pasted text reaches the box. The short wait lets
            // the box hold the code before the same path as the button reads it.
            using (App.EnterUiSection("ConfigPage.ImageSetup.PasteCode"))
                await Task.Delay(80);
            ImageNet5UseSetupCode_Click(sender, null);
        }

        private void ImageNet5SetupToggle_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the panel from its current visibility.
            SetImageNet5SetupExpanded(panelImageNet5Setup.Visibility == Visibility.Collapsed);
        }

        private void SetImageNet5SetupExpanded(bool open)
        {
            // A null check covers calls made before the named controls exist.
            if (panelImageNet5Setup == null)
                return;
            panelImageNet5Setup.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            iconImageNet5Setup.Text = open ? "\uE70D" : "\uE76C";
        }

        private void ShowImageNet5SetupHint(string text, bool problem)
        {
            if (txtImageNet5SetupHint == null)
                return;
            // A hint always opens the panel so it can be seen. Problems show in orange, other
            // hints in light gray.
            SetImageNet5SetupExpanded(true);
            txtImageNet5SetupHint.Text = text ?? string.Empty;
            txtImageNet5SetupHint.Foreground = new SolidColorBrush(problem ? Colors.Orange : Colors.LightGray);
        }

        private void ClearImageNet5SetupCodeBox()
        {
            if (txtImageNet5SetupCode != null)
                txtImageNet5SetupCode.Text = string.Empty;
        }

        private static string ThisComputerName()
        {
            // Any failure reading the device name gives an empty string rather than an exception.
            try
            {
                using (App.EnterUiSection("ConfigPage.ImageNet.ComputerName"))
                    return new EasClientDeviceInformation().FriendlyName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private async void ImageNet5GetSetupFile_Click(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.ImageSetup.GetFileClick"))
            {
                // The mailto URI is built but not used below; the draft goes through EmailManager.
                Uri uri;
                using (App.EnterUiSection("ConfigPage.ImageSetup.BuildSetupUri"))
                    uri = new Uri(LORVIDEX.Core.Reflections.ReflectionsImageService.SetupMailToUri());
                using (App.EnterUiSection("ConfigPage.ImageSetup.ShareLauncherWrite"))
                {
                    try
                    {
                        // Straight to the mail app: an Optos-addressed, named, attached draft.
                        var message = new Windows.ApplicationModel.Email.EmailMessage
                        {
                            To = { new Windows.ApplicationModel.Email.EmailRecipient(LORVIDEX.Core.Reflections.ReflectionsImageService.OptosSupportAddress) },
                            Subject = LORVIDEX.Core.Reflections.ReflectionsImageService.SetupMailSubject,
                        };
                        // This is the Downloads folder, not a file, and may be null. The draft is
                        // then sent with no attachments.
                        var file = await GetSupportDownloadsFolderAsync();
                        if (file != null)
                        {
                            foreach (var item in (await file.GetItemsAsync()).OfType<StorageFile>())
                            {
                                // Only files whose names SupportDownloadName accepts are attached;
                                // subfolders are skipped by OfType.
                                if (LORVIDEX.Core.Reflections.ReflectionsImageService.SupportDownloadName(item.Name))
                                    message.Attachments.Add(new Windows.ApplicationModel.Email.EmailAttachment(item.Name, item));
                            }
                        }
                        await Windows.ApplicationModel.Email.EmailManager.ShowComposeNewEmailAsync(message);
                    }
                    catch { }
                }
            }
        }

        // The user's Downloads folder, found quietly; a decline or a missing folder just means
        // no attachment.
        private static async Task<StorageFolder> GetSupportDownloadsFolderAsync()
        {
            try
            {
                var downloads = StorageFolder.GetFolderFromPathAsync(UserDataPaths.GetDefault().Downloads).AsTask();
                // The lookup is raced against five seconds. If it is slower, null is returned and
                // the lookup is left to finish unobserved.
                if (await Task.WhenAny(downloads, Task.Delay(5000)) != downloads)
                    return null;
                return await downloads;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region EyeSuite's export

        private void EyeSuiteConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.EyeSuiteTab.Hydrate"))
            {
                // Every assignment inside this try raises a change handler. Each handler checks
                // this flag, so filling the controls doesn't save them back. The finally clears
                // the flag even if filling fails.
                mEyeSuiteHydrating = true;
                try
                {
                toggleEyeSuiteConnector.IsOn = App.aEyeSuiteConnectorEnabled;
                cmbEyeSuiteBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aEyeSuiteBackfillWindow);

                var myHost = (App.aEyeSuiteHost ?? string.Empty).Trim();
                var myTypedSelf = string.Equals(myHost, "127.0.0.1", StringComparison.Ordinal);
                rbEyeSuiteThisPc.IsChecked = myTypedSelf;
                rbEyeSuiteOtherPc.IsChecked = myHost.Length > 0 && !myTypedSelf;
                txtEyeSuiteHost.Text = myTypedSelf ? string.Empty : myHost;
                txtEyeSuiteHost.IsEnabled = !myTypedSelf;
                txtEyeSuitePort.Text = App.aEyeSuitePort ?? string.Empty;
                txtEyeSuiteDatabase.Text = App.aEyeSuiteDatabase ?? string.Empty;
                txtEyeSuiteUser.Text = App.aEyeSuiteUser ?? string.Empty;
                chkEyeSuiteRecreateWhenOwnUnavailable.IsChecked = AlbeRo.Classes.EyeSuiteConnectorService.RecreateWhenOwnUnavailable;
                chkEyeSuiteAlsoSendEyePages.IsChecked = AlbeRo.Classes.EyeSuiteConnectorService.AlsoSendEyePages;
                chkEyeSuiteAlsoSendTrends.IsChecked = AlbeRo.Classes.EyeSuiteConnectorService.AlsoSendTrends;
                chkEyeSuiteAlsoSendClusterTrends.IsChecked = AlbeRo.Classes.EyeSuiteConnectorService.AlsoSendClusterTrends;
                chkEyeSuiteAlsoSendSeries.IsChecked = AlbeRo.Classes.EyeSuiteConnectorService.AlsoSendSeries;
                chkEyeSuiteSeriesLayoutConfirmed.IsChecked = AlbeRo.Classes.EyeSuiteConnectorService.SeriesLayoutConfirmed;
                    HydrateEyeSuiteImages();
                    EnsureEyeSuiteShareCodePanel();
                    ApplyEyeSuitePasswordPlaceholder();
                }
                finally
                {
                    mEyeSuiteHydrating = false;
                }
            }
            // The table is wired only after filling ends, so the filling writes don't reach it.
            WireEyeSuiteTable();

            // The timer is made once and reused. Repeated Loaded events only start it again and
            // add no second Tick handler.
            if (mEyeSuiteHealthTimer == null)
            {
                mEyeSuiteHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                mEyeSuiteHealthTimer.Tick += EyeSuiteHealthTimer_Tick;
            }
            mEyeSuiteHealthTimer.Start();
            // An immediate refresh avoids waiting one second for the first tick.
            _ = RefreshEyeSuiteNowAsync();
        }

        // Unloaded covers whatever path leaves the page.
        private void EyeSuiteConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            StopEyeSuiteHealthTimer();
        }

        private void StopEyeSuiteHealthTimer()
        {
            // Stopping the timer and unwiring the checks happen together, so a hidden page does no
            // more refreshes.
            if (mEyeSuiteHealthTimer != null)
                mEyeSuiteHealthTimer.Stop();
            UnwireEyeSuiteChecks();
        }

        private async void EyeSuiteHealthTimer_Tick(object sender, object e)
        {
            // Yielding first lets the Tick handler return before the refresh runs.
            await Task.Yield();
            await RefreshEyeSuiteNowAsync();
        }

        private Task RefreshEyeSuiteNowAsync()
        {
            // Without the card there is nothing to refresh, so a completed task is returned.
            if (cardEyeSuite == null)
                return Task.CompletedTask;

            return RunEyeSuiteTableGateSafelyAsync();
        }

        private void SetEyeSuiteCardNote(string text)
        {
            txtEyeSuiteTestResult.Text = text ?? string.Empty;
            // An empty note collapses the line, so it takes no space.
            txtEyeSuiteTestResult.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void EyeSuiteAdvanced_Click(object sender, RoutedEventArgs e)
        {
            ShowEyeSuiteAdvanced(panelEyeSuiteAdvanced.Visibility == Visibility.Collapsed);
        }

        private void ShowEyeSuiteAdvanced(bool open)
        {
            panelEyeSuiteAdvanced.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            iconEyeSuiteAdvanced.Text = open ? "\uE70D" : "\uE76C";
        }

        private void ApplyEyeSuitePasswordPlaceholder()
        {
            if (pwdEyeSuitePassword == null)
                return;
            string password;
            bool saved;
            using (App.EnterUiSection("ConfigPage.EyeSuite.VaultRead"))
                saved = AlbeRo.Classes.EyeSuiteCredentials.TryGet(EffectiveEyeSuiteUser(), out password);
            // Only whether one is saved matters here.
            password = null;
            // The forget button is enabled only when a password is saved.
            pwdEyeSuitePassword.PlaceholderText = saved ? "•••• (saved)" : EyeSuitePasswordEmptyPlaceholder;
            btnEyeSuiteForgetPassword.IsEnabled = saved;
        }

        private static string EffectiveEyeSuiteUser()
        {
            return AlbeRo.Classes.EyeSuiteConnectorService.CurrentSettings().User;
        }

        private void EyeSuiteBackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 would map to no window, so it is ignored along with filling-time
            // changes.
            if (mEyeSuiteHydrating || cmbEyeSuiteBackfillWindow.SelectedIndex < 0)
                return;
            App.aEyeSuiteBackfillWindow = BackfillWindowIndexToValue(cmbEyeSuiteBackfillWindow.SelectedIndex);
            mAppSettings.Values["eyesuitebackfillwindow"] = App.aEyeSuiteBackfillWindow;
        }

        private void EyeSuiteRecreateWhenOwnUnavailable_Changed(object sender, RoutedEventArgs e)
        {
            if (mEyeSuiteHydrating)
                return;
            // An indeterminate or null check counts as off.
            bool turnedOn = chkEyeSuiteRecreateWhenOwnUnavailable.IsChecked.GetValueOrDefault();
            using (App.EnterUiSection("ConfigPage.EyeSuite.RecreateSetting"))
                AlbeRo.Classes.EyeSuiteConnectorService.RecreateWhenOwnUnavailable = turnedOn;
            // The note repeats the new behaviour on the card, so the change is confirmed where it
            // was made.
            SetEyeSuiteCardNote(turnedOn
                ? "When EyeSuite's own printout can't be read, the recreated copy goes instead."
                : "When EyeSuite's own printout can't be read, the printout waits until it can be read.");
        }

        private void EyeSuiteAlsoSendEyePages_Changed(object sender, RoutedEventArgs e)
        {
            if (mEyeSuiteHydrating)
                return;
            bool turnedOn = chkEyeSuiteAlsoSendEyePages.IsChecked.GetValueOrDefault();
            using (App.EnterUiSection("ConfigPage.EyeSuite.EyePagesSetting"))
                AlbeRo.Classes.EyeSuiteConnectorService.AlsoSendEyePages = turnedOn;
            // The note states the page count that follows from the choice: three printouts when
            // on, one when off.
            SetEyeSuiteCardNote(turnedOn
                ? "A both-eyes visit now also sends each eye's full page (three printouts: both eyes, right, left)."
                : "A both-eyes visit sends only the Both eyes page.");
        }

        private void EyeSuiteAlsoSendTrends_Changed(object sender, RoutedEventArgs e)
        {
            if (mEyeSuiteHydrating)
                return;
            bool turnedOn = chkEyeSuiteAlsoSendTrends.IsChecked.GetValueOrDefault();
            using (App.EnterUiSection("ConfigPage.EyeSuite.TrendsSetting"))
                AlbeRo.Classes.EyeSuiteConnectorService.AlsoSendTrends = turnedOn;
            // The note restates the trend rule: one printout per patient and program, sent when an
            // eye has 3 or more exams.
            SetEyeSuiteCardNote(turnedOn
                ? "EyeSuite's trend printout now goes too: one per patient and program, at the newest exam, when an eye has 3 or more exams."
                : "EyeSuite's trend printout is not sent.");
        }

        #endregion
    }
}
