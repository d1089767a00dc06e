/*
 * Lets the user pick the folders that the CellChek, CIRRUS and EyeSuite connectors read, and ask
 * for a manual send of one CellChek line, confirming with a dialog first when it would be a
 * resend. Each picker follows the same shape: a per-picker active flag and a disabled button block
 * a second picker, and the pick usually runs inside a named UI section. On success it resets a
 * cached timestamp and then restarts or notifies the matching connector. A failure becomes a card
 * message chosen by IsAccessDenied, and a card refresh runs afterwards whose own failure is only
 * logged.
 */
using LORVIDEX.Core;
using Windows.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using LORVIDEX.Core.Garvilia;
using AlbeRo.Classes;
using Windows.Storage;
using LORVIDEX.Core.OptosAdvance;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Xaml;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// The send mode comes from the report when the line is a report (None if the report cannot
        /// send) and from the picture otherwise. For example, a report line whose CanSend is false
        /// gets None and returns here with no message.
        /// </summary>
        private async void btnCellChekSend_Click(object sender, RoutedEventArgs e)
        {
            CellChekLineVm line = (sender as FrameworkElement)?.DataContext as CellChekLineVm;
            // The flag stops a second click from opening another confirmation while one is
            // showing. A sender that is not a FrameworkElement or has no CellChekLineVm as
            // DataContext also ends here.
            if (line == null || this.mCellChekConfirmOpen)
            {
                return;
            }

            CellChekBrowsePicture picture = line.Picture;
            CellChekSendMode mode = line.IsReport
                ? (line.Report.CanSend ? line.Report.SendMode : CellChekSendMode.None)
                : picture.SendMode;
            if (mode == CellChekSendMode.None)
            {
                return;
            }

            // Only Again asks for confirmation; any other mode other than None goes straight to
            // the send request below.
            if (mode == CellChekSendMode.Again)
            {
                this.mCellChekConfirmOpen = true;
                try
                {
                    ContentDialog dialog;
                    // The dialog is built inside the UI section but shown after the section is
                    // disposed, so the await on ShowAsync is outside the using block.
                    using (App.EnterUiSection("ConfigPage.CellChek.Send"))
                    {
                        // "Send again" is preselected only for a picture line whose picture is
                        // Absent from the cloud yet marked Sent. In every other case Cancel is the
                        // default button.
                        bool sendIsDefault = !line.IsReport
                            && picture.Cloud == OptosAdvanceCloudPresence.Absent
                            && picture.Status == CellChekPictureStatus.Sent;
                        dialog = new ContentDialog
                        {
                            Title = line.IsReport ? "Send this exam's report again?" : "Send this picture again?",
                            Content = new TextBlock
                            {
                                TextWrapping = TextWrapping.Wrap,
                                Text = line.IsReport
                                    ? "DradeZa then holds a second copy of this exam's report. " + line.Report.Reason
                                    : CellChekBrowse.ConfirmSendAgainText(picture),
                            },
                            PrimaryButtonText = "Send again",
                            CloseButtonText = "Cancel",
                            DefaultButton = sendIsDefault ? ContentDialogButton.Primary : ContentDialogButton.Close,
                        };
                    }

                    // Any result other than Primary, including closing the dialog without pressing
                    // a button, counts as a refusal and writes a status line.
                    if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                    {
                        this.txtCellChekSendStatus.Text = "Not sent again (" + line.LogText + ").";
                        return;
                    }
                }
                catch (Exception)
                {
                    // ShowAsync throws when another ContentDialog is already open. Any exception
                    // here gets this message, and no send is requested.
                    this.txtCellChekSendStatus.Text = "Another window is open in DradeZa. Close it, then press Send again.";
                    return;
                }
                finally
                {
                    // Clearing the flag on every path (confirm, cancel or exception) lets the next
                    // click open a dialog again.
                    this.mCellChekConfirmOpen = false;
                }
            }

            using (App.EnterUiSection("ConfigPage.CellChek.Send"))
            {
                // RequestSend returns null when the request is accepted and refusal text
                // otherwise. Refusal text is shown as it is, and the line is left unchanged.
                string refusal = CellChekConnectorService.Instance.RequestSend(line.Key, mode);
                if (refusal != null)
                {
                    this.txtCellChekSendStatus.Text = refusal;
                    return;
                }

                // Only the line's local state is set to Queued and redrawn here. The send itself
                // happens later in the connector service.
                line.ManualSend = new CellChekManualSend(
                    CellChekManualSendState.Queued,
                    "Waiting for its turn (after today's pictures)");
                line.Refresh();
                this.txtCellChekSendStatus.Text =
                    (mode == CellChekSendMode.Again ? "Send again" : "Send now")
                    + " asked for " + line.LogText
                    + ". It goes after today's pictures, usually within a minute.";
            }
        }

        /// <summary>
        /// Resets the folder cache timestamp and restarts the connector after a new CellChek root
        /// is chosen. The status card is refreshed whatever the outcome.
        /// </summary>
        private async Task ChooseCellChekFolderAsync()
        {
            if (this.mCellChekPickerActive)
            {
                return;
            }

            this.mCellChekPickerActive = true;
            this.btnChooseCellChekFolder.IsEnabled = false;
            try
            {
                // A null folder means the pick was cancelled. Then the connector is left as it
                // was, but the refresh below still runs.
                StorageFolder folder = await InUiSection<StorageFolder>(
                    "ConfigPage.CellChek.PickFolder",
                    () => ConfigService.SetCellChekRootFolder());
                if (folder != null)
                {
                    // Zeroing the cached timestamp keeps the folder value cached before the pick
                    // from being reused.
                    this.mCellChekFolderCacheUtcTicks = 0;
                    // The connector is always stopped after a successful pick. It is started again
                    // only when it is enabled, so a disabled connector stays stopped with the new
                    // root saved.
                    await InUiSection(
                        "ConfigPage.CellChek.Stop",
                        () => ClientRuntimeCoordinator.StopCellChekConnectorAsync("ConfigPage.CellChekFolderPicker"));
                    if (App.aCellChekConnectorEnabled)
                    {
                        await EnsureCellChekConnectorStartedAsync("ConfigPage.CellChekFolderPicker");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the pick, the stop and the restart all end here, so a failed
                // restart also shows as a folder problem.
                this.txtCellChekHealth.Text = IsAccessDenied(ex)
                    ? "No permission to read that folder. Choose CellChek folder again."
                    : "The folder could not be linked. Choose CellChek folder again.";
            }
            finally
            {
                // The button is re-enabled before the refresh, so a slow refresh does not hold the
                // picker locked.
                this.mCellChekPickerActive = false;
                this.btnChooseCellChekFolder.IsEnabled = true;
            }

            try
            {
                // This runs after success, cancel and failure alike. A refresh error is logged and
                // not shown on the card.
                await this.RefreshCellChekStatus();
            }
            catch (Exception ex)
            {
                App.LogTelemetry(
                    "CellChek card refresh failed",
                    ex,
                    null,
                    null);
            }
        }

        private async void btnChooseCellChekFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Anything ChooseCellChekFolderAsync lets escape is logged and shown here, so it
                // does not leave the async void handler.
                await this.ChooseCellChekFolderAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry(
                    "CellChek folder choice failed",
                    ex,
                    null,
                    null);
                this.txtCellChekHealth.Text = "The folder could not be linked. Choose CellChek folder again.";
            }
        }

        private async void btnCellChekWindow_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null)
            {
                return;
            }

            // Each window button carries its window name in Tag. After switching windows the list
            // reloads from page 0.
            this.mCellChekWindow = OptosAdvanceBrowse.WindowFromTag(button.Tag as string);
            this.ApplyCellChekWindowButtons();
            await this.LoadCellChekPageAsync(0);
        }

        /// <summary>
        /// Unlike the other pickers, the CIRRUS pick is not wrapped in a UI section and no card
        /// refresh follows here.
        /// </summary>
        private async Task ChooseCirrusFolderAsync()
        {
            if (this.mCirrusPickerActive)
            {
                return;
            }

            this.mCirrusPickerActive = true;
            this.btnChooseCirrusFolder.IsEnabled = false;
            try
            {
                // The ok flag keeps AfterCirrusFolderChosenAsync outside the inner try, so its
                // exceptions are not reported as folder-access problems.
                bool ok = false;
                try
                {
                    StorageFolder folder = await ConfigService.SetCirrusArchiveFolder();
                    if (folder == null)
                    {
                        // Cancelling returns from inside the outer try, so the finally below still
                        // re-enables the button and clears the flag.
                        return;
                    }

                    ok = true;
                }
                catch (Exception accessEx)
                {
                    this.ShowCirrusProblem(IsAccessDenied(accessEx)
                        ? "DradeZa is not allowed to read the CIRRUS folder. Press 'Choose CIRRUS folder' and pick it again."
                        : "That folder could not be used. Press 'Choose CIRRUS folder' and pick the DATAFILES folder again.");
                }

                if (ok)
                {
                    await this.AfterCirrusFolderChosenAsync("ConfigPage.CirrusFolderPicker");
                }
            }
            finally
            {
                this.btnChooseCirrusFolder.IsEnabled = true;
                this.mCirrusPickerActive = false;
            }
        }

        private async void btnChooseCirrusFolder_Click(object sender, RoutedEventArgs e)
        {
            // This handler has no catch; exceptions from AfterCirrusFolderChosenAsync pass out of
            // ChooseCirrusFolderAsync after its finally has run.
            await this.ChooseCirrusFolderAsync();
        }

        /// <summary>
        /// Same shape as the CellChek picker, except that the running connector is only notified of
        /// the new printouts folder instead of being stopped and restarted.
        /// </summary>
        private async void btnChooseEyeSuitePrintouts_Click(object sender, RoutedEventArgs e)
        {
            if (this.mEyeSuitePickerActive)
            {
                return;
            }

            this.mEyeSuitePickerActive = true;
            this.btnChooseEyeSuitePrintouts.IsEnabled = false;
            try
            {
                StorageFolder folder = await InUiSection<StorageFolder>(
                    "ConfigPage.EyeSuite.PickPrintouts",
                    () => ConfigService.SetEyeSuitePrintoutsFolder());
                if (folder != null)
                {
                    this.mEyeSuiteFolderCacheUtcTicks = 0;
                    // The cache reset and the notification happen only when a folder was actually
                    // chosen; a cancelled pick leaves the card note unchanged.
                    EyeSuiteConnectorService.Instance.NotePrintoutsFolderChanged();
                    this.SetEyeSuiteCardNote(
                        "EyeSuite's own printouts in that folder go instead of recreated copies.");
                }
            }
            catch (Exception ex)
            {
                this.SetEyeSuiteCardNote(IsAccessDenied(ex)
                    ? "No permission to read that folder. Press Printouts folder > Choose... again."
                    : "The folder could not be linked. Press Printouts folder > Choose... again.");
            }
            finally
            {
                this.mEyeSuitePickerActive = false;
                this.btnChooseEyeSuitePrintouts.IsEnabled = true;
            }

            try
            {
                // The EyeSuite card refreshes after success, cancel or error. A refresh failure
                // only reaches telemetry.
                await this.RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry(
                    "EyeSuite card refresh failed",
                    ex,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Works like the printouts picker but for the photos folder. It resets its own cache
        /// timestamp and calls NoteImagesFolderChanged, and it shares the card note with the
        /// printouts picker.
        /// </summary>
        private async Task ChooseEyeSuiteImagesAsync()
        {
            if (this.mEyeSuiteImagesPickerActive)
            {
                return;
            }

            this.mEyeSuiteImagesPickerActive = true;
            this.btnChooseEyeSuiteImages.IsEnabled = false;
            try
            {
                StorageFolder folder = await InUiSection<StorageFolder>(
                    "ConfigPage.EyeSuite.PickImages",
                    () => ConfigService.SetEyeSuiteImagesFolder());
                if (folder != null)
                {
                    this.mEyeSuiteImagesPathCacheUtcTicks = 0;
                    EyeSuiteConnectorService.Instance.NoteImagesFolderChanged();
                    this.SetEyeSuiteCardNote(
                        "Photos are looked for in that folder too. Press Test photos to check it.");
                }
            }
            catch (Exception ex)
            {
                this.SetEyeSuiteCardNote(IsAccessDenied(ex)
                    ? "No permission to read that folder. Press Photos folder > Choose... again."
                    : "The folder could not be linked. Press Photos folder > Choose... again.");
            }
            finally
            {
                this.mEyeSuiteImagesPickerActive = false;
                this.btnChooseEyeSuiteImages.IsEnabled = true;
            }

            try
            {
                // Because the refresh follows the note, a refresh that writes the note itself may
                // replace the text just set.
                await this.RefreshEyeSuiteUiAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry(
                    "EyeSuite card refresh failed",
                    ex,
                    null,
                    null);
            }
        }

        private async void btnChooseEyeSuiteImages_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the CellChek handler there is no catch here. The inner method already catches
            // pick and refresh failures; only the finally steps could throw past it.
            await this.ChooseEyeSuiteImagesAsync();
        }
    }
}
