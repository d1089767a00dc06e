/*
 * Handles the configuration page's folder-pick buttons for the HEYEX export and root folders, the
 * Optos Advance folder and the Keratograph database folder. Each HEYEX and Keratograph handler
 * checks a guard first, disables its button during the pick and re-enables it in a finally block.
 * It then refreshes the UI, so a tap cannot start an overlapping pick. After a HEYEX root or
 * Keratograph pick, the matching connector is started when its App flag is enabled, and a new
 * HEYEX root is probed.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

using AlbeRo.Classes;
using LORVIDEX.Core;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Set during a HEYEX export or root pick; both handlers check it, so only one HEYEX picker
        /// runs at a time.
        /// </summary>
        private bool mHeyexPickerActive;

        /// <summary>
        /// While set, ChooseHeyexRootAsync returns without picking.
        /// </summary>
        private bool mHeyexUseInFlight;

        /// <summary>
        /// If any of these is set, StorePath_Click returns without opening a picker.
        /// </summary>
        private bool mKeratographExportPickerActive;
        private bool mKeratographPickerActive;
        private bool mKeratographPrintPickerActive;

        private bool mOptosAdvanceFolderPickerActive;

        private async void btnChooseOptosAdvanceFolder_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // A null card view counts as not a first pick.
            bool firstPickFlow = mOptosAdvanceCardView != null && mOptosAdvanceCardView.IsFirstPick;
            await ChooseOptosAdvanceFolderAsync(firstPickFlow, "folder-button");
        }

        private async void btnChooseHeyexExport_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (mHeyexPickerActive)
                return;

            mHeyexPickerActive = true;
            btnChooseHeyexExport.IsEnabled = false;
            try
            {
                await InUiSection("ConfigPage.Heyex.PickExport",
                    () => ConfigService.SetHeyexExportFolder());
            }
            catch (Exception exe)
            {
                // An access-denied exception gets the permission message; any other exception gets
                // the generic one.
                ShowHeyexTestProblem(IsAccessDenied(exe)
                    ? "No permission to write to that export folder. Choose another."
                    : "That export folder could not be used. Choose another.");
            }
            finally
            {
                // Runs even after a failure; without it the button and guard would stay locked.
                btnChooseHeyexExport.IsEnabled = true;
                mHeyexPickerActive = false;
            }

            // Runs after the guard is cleared, whether the pick succeeded or failed.
            await RefreshHeyexUiAsync();
        }

        private async Task ChooseHeyexRootAsync(bool waitForTest)
        {
            if (mHeyexPickerActive || mHeyexUseInFlight)
                return;

            mHeyexPickerActive = true;
            btnChooseHeyexRoot.IsEnabled = false;
            var lFolderWasPicked = false;
            try
            {
                var folder = await InUiSection("ConfigPage.Heyex.PickRoot",
                    () => ConfigService.SetHeyexRootFolder());
                // A null result skips HeyexFolderChosen, the connector start and the probe below.
                lFolderWasPicked = folder != null;
                if (lFolderWasPicked)
                    HeyexFolderChosen();

                // An exception from the connector start is also caught below and shown as a folder
                // message in txtHeyexHealth.
                if (lFolderWasPicked && App.aHeyexConnectorEnabled)
                    await EnsureHeyexConnectorStartedAsync("ConfigPage.HeyexRootPicker");
            }
            catch (Exception exception)
            {
                txtHeyexHealth.Text = IsAccessDenied(exception)
                    ? "No permission to read the HEYEX folder. Choose HEYEX folder again."
                    : "HEYEX folder not found. Choose HEYEX folder again.";
            }
            finally
            {
                btnChooseHeyexRoot.IsEnabled = true;
                mHeyexPickerActive = false;
            }

            await RefreshHeyexUiAsync();

            // A newly picked folder is tested right away.
            if (lFolderWasPicked)
            {
                // The button path passes true and awaits the probe. With false, the probe is
                // started and its task discarded.
                if (waitForTest)
                    await RunHeyexProbeAsync();
                else
                    _ = RunHeyexProbeAsync();
            }
        }

        private async void btnChooseHeyexRoot_Tapped(object sender, TappedRoutedEventArgs e)
        {
            await ChooseHeyexRootAsync(true);
        }

        private async void StorePath_Click(object sender, RoutedEventArgs e)
        {
            // A disabled change button also counts as a pick in progress, because the button is
            // disabled for the length of the pick.
            if (mKeratographPickerActive || mKeratographPrintPickerActive || mKeratographExportPickerActive || !this.btnKeratographChangeFolder.IsEnabled)
                return;

            this.btnKeratographChangeFolder.IsEnabled = false;
            bool lStartAfterPick = false;
            try
            {
                StorageFolder folder = await this.PickKeratographRootAsync();
                // Start only when a folder came back, the connector is enabled and it is not
                // already running.
                lStartAfterPick = (folder != null) && App.aKeratographConnectorEnabled && !KeratographConnectorService.IsRunningIfCreated;
            }
            catch (Exception exception)
            {
                App.LogTelemetry("Keratograph folder choice failed", exception);
                this.txtKeratographDatabaseNote.Text = IsAccessDenied(exception)
                    ? "No permission to read that folder. Change the Database folder."
                    : "The folder could not be used. Change the Database folder.";
            }
            finally
            {
                this.btnKeratographChangeFolder.IsEnabled = true;
            }

            this.RefreshKeratographUi();
            if (lStartAfterPick)
            {
                // The start comes after the finally block, so the button is usable again first; a
                // failure here is only logged.
                try
                {
                    await EnsureKeratographConnectorStartedAsync("ConfigPage.KeratographFolderPicker");
                }
                catch (Exception exStart)
                {
                    App.LogTelemetry("Keratograph start after a folder pick failed", exStart);
                }
                // A second refresh shows the connector state after the start attempt.
                this.RefreshKeratographUi();
            }
        }
    }
}
