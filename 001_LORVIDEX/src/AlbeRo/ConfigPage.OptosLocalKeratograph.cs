/*
 * Handles the Optos connector settings and the Keratograph folder pickers on the config page. The
 * Optos toggle persists its state as a string and either stops the connector or starts it, asking
 * for a store folder first when none is stored. Hydration fills the Optos and Advance controls
 * from the App fields while a flag silences the toggle handler. It then starts a one-second timer
 * that refreshes status while the window is visible and refreshes previews at a limited rate. The
 * three Keratograph folder pickers share busy flags, so one picker does not open while another is
 * still open.
 */
using AlbeRo.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private async void OptosLocalConnectorToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // Hydration sets IsOn in code, which raises Toggled. This flag makes that event return
            // before it rewrites the App field and the stored setting.
            if (mOptosLocalSettingsHydrating)
            {
                return;
            }
            App.aOptosLocalConnectorEnabled = toggleOptosLocalConnector.IsOn;
            // Stored as the string "true" or "false", not as a bool.
            mAppSettings.Values["optoslocalconnectorenabled"] = App.aOptosLocalConnectorEnabled ? "true" : "false";

            if (!App.aOptosLocalConnectorEnabled)
            {
                await InUiSection("ConfigPage.OptosLocal.Stop", () =>
                    Classes.ClientRuntimeCoordinator.StopOptosLocalConnectorAsync("ConfigPage.OptosLocalToggle"));
                await RefreshOptosLocalUiAsync();
                return;
            }

            StorageFolder optosLocalRootFolder = null;
            bool optosLocalRootFolderInaccessible = false;
            try
            {
                // The folder lookup runs on a thread-pool thread. An exception marks the folder as
                // inaccessible, which is kept apart from having no stored folder at all.
                optosLocalRootFolder = await Task.Run(() => ConfigService.GetOptosLocalStoreFolder());
            }
            catch
            {
                optosLocalRootFolderInaccessible = true;
            }
            // No stored folder: let the user pick one before starting the connector.
            if (optosLocalRootFolder == null && !optosLocalRootFolderInaccessible)
            {
                // Returns without calling EnsureOptosLocalConnectorStartedAsync here. Only a null
                // result without an exception takes this path.
                await ChooseOptosLocalFolderAsync();
                return;
            }
            // Reached when a folder was found or when the lookup threw, so an unreadable folder
            // does not stop the start attempt.
            await EnsureOptosLocalConnectorStartedAsync("ConfigPage.OptosLocalToggle");
            await RefreshOptosLocalUiAsync();
        }

        // Hydrate the Optos Local store panel from the persisted settings and refresh it.
        private async void HydrateOptosLocalConnectorAsync()
        {
            using (App.EnterUiSection("ConfigPage.OptosTab.Hydrate"))
            {
                // Set before any control is assigned and cleared once all of them are filled, so
                // the IsOn assignment below is not taken as user input.
                mOptosLocalSettingsHydrating = true;
                toggleOptosLocalConnector.IsOn = App.aOptosLocalConnectorEnabled;
                cmbOptosLocalBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aOptosLocalBackfillWindow);
                // Advanced tab connector and backfill window.
                toggleOptosAdvanceConnector.IsOn = App.aOptosAdvanceConnectorEnabled;
                cmbOptosAdvanceBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aOptosAdvanceBackfillWindow);
                // Each Advance index control is null-checked, so hydration goes on when one is
                // absent.
                if (cmbOptosAdvanceIndexServer != null)
                {
                    cmbOptosAdvanceIndexServer.ItemsSource = mOptosAdvanceServers;
                    ApplyOptosAdvanceServerToCombo(App.aOptosAdvanceIndexServer);
                }
                if (txtOptosAdvanceIndexDatabase != null)
                {
                    txtOptosAdvanceIndexDatabase.Text = App.aOptosAdvanceIndexDatabase ?? string.Empty;
                }
                if (cmbOptosAdvanceIndexAuthMode != null)
                {
                    cmbOptosAdvanceIndexAuthMode.SelectedIndex = OptosAdvanceIndexAuthModeValueToIndex(App.aOptosAdvanceIndexAuthMode);
                }
                if (txtOptosAdvanceIndexLogin != null)
                {
                    txtOptosAdvanceIndexLogin.Text = App.aOptosAdvanceIndexLogin ?? string.Empty;
                }
                ApplyOptosAdvanceIndexPasswordPlaceholder();
                WireOptosAdvanceTable();
                EnsureOptosLocalShareCodePanel();
                mOptosLocalSettingsHydrating = false;
                // The look refresh and the preview refresh at the end are fire-and-forget. Their
                // results are discarded and not awaited.
                _ = RefreshOptosAdvanceLookAsync();

                // The timer is created once and reused. Later hydrations only call Start again, so
                // the Tick handler is attached a single time.
                if (mOptosLocalHealthTimer == null)
                {
                    mOptosLocalHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    mOptosLocalHealthTimer.Tick += OptosLocalHealthTimer_Tick;
                }
                mOptosLocalHealthTimer.Start();
            }

            // These awaits run after the UI section has been disposed, outside the hydrate
            // section.
            await RefreshOptosLocalUiAsync();
            await RefreshOptosAdvanceUiAsync();
            _ = RefreshOptosPreviewsAsync();
        }

        private async void OptosLocalHealthTimer_Tick(object sender, object e)
        {
            // While the window is hidden, the tick does nothing, but the timer keeps running.
            if (!IsAppWindowVisible())
            {
                return;
            }
            await RefreshOptosLocalUiAsync();
            await RefreshOptosAdvanceUiAsync();
            RefreshOptosAdvanceLookWhenDue();
            // Refresh the recent-capture previews while the Optos tab is open, so a newly captured image
            // appears without switching tabs. Rate-limited to once per OptosPreviewRefreshInterval to avoid
            // constant disk scans; the timer ticks every second.
            if (DateTimeOffset.UtcNow.UtcDateTime.Ticks - Volatile.Read(ref mOptosPreviewRefreshedUtcTicks) >= OptosPreviewRefreshInterval.Ticks)
            {
                _ = RefreshOptosPreviewsAsync();
            }
        }
    
        private async void BtnOptosVisitSource_Click(object sender, RoutedEventArgs e)
        {
            // Any sender other than the Vantage button selects OptosAdvance. This includes a
            // sender that is not a Button, which casts to null.
            OptosVisitSource chosen = (sender as Button) == btnOptosVisitSourceVantage
                ? OptosVisitSource.Vantage
                : OptosVisitSource.OptosAdvance;
            // Marked as chosen even when the click repeats the active source.
            mOptosVisitSourceChosen = true;
            // User clicked the already-active source - keep it, skip the reload + list refresh.
            if (chosen == mOptosVisitSource)
            {
                return;
            }
            mOptosVisitSource = chosen;
            ApplyOptosVisitSourceButtons();
            // Visit selections are cleared so none carry over to the other source. The list
            // reloads at the current page index instead of the first page.
            foreach (var v in mOptosAdvanceVisits)
            {
                v.IsSelected = false;
            }
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex);
        }

        private async void BtnKeratographPickExportFolder_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard. A second click during the flow returns at once, and the button is
            // also disabled until the finally block runs.
            if (mKeratographExportPickerActive)
            {
                return;
            }
            mKeratographExportPickerActive = true;
            btnKeratographPickExportFolder.IsEnabled = false;
            try
            {
                try
                {
                    // Wait up to ~10s for another Keratograph folder picker to close.
                    for (int waited = 0; (mKeratographPickerActive || mKeratographPrintPickerActive) && waited < 40; waited++)
                    {
                        await Task.Delay(250);
                    }
                    // After 40 waits of 250 ms, if another picker is still open, the method gives
                    // up silently. The finally block still clears the flag and re-enables the
                    // button.
                    if (mKeratographPickerActive || mKeratographPrintPickerActive)
                    {
                        return;
                    }
                    StorageFolder folder = await InUiSection("ConfigPage.Keratograph.PickExportFolder",
                        () => ConfigService.SetKeratographExportFolder());
                    // A null folder leaves the App field and the stored setting unchanged.
                    if (folder != null)
                    {
                        App.aKeratographExportFolder = folder.Path;
                        mAppSettings.Values["keratographexportfolder"] = folder.Path;
                        // The service is notified only if it already exists, so choosing a folder
                        // never creates it.
                        if (KeratographConnectorService.IsCreated)
                        {
                            KeratographConnectorService.Instance.ExportFolderChosen();
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("Keratograph export folder choice failed", ex, null, null);
                    // The note text depends on whether IsAccessDenied classifies the exception as
                    // a permission failure.
                    txtKeratographExportNote.Text = IsAccessDenied(ex)
                        ? "No permission to read that folder. Pick export folder again."
                        : "The folder could not be used. Pick export folder again.";
                }
            }
            finally
            {
                mKeratographExportPickerActive = false;
                btnKeratographPickExportFolder.IsEnabled = true;
            }
            // Runs after a pick attempt or a caught failure. The give-up return inside the try
            // skips it.
            RefreshKeratographUi();
        }

        private async void BtnKeratographPickPrintFolder_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the export picker, but it waits on the root and export flags and writes
            // the printout folder setting.
            if (mKeratographPrintPickerActive)
            {
                return;
            }
            mKeratographPrintPickerActive = true;
            btnKeratographPickPrintFolder.IsEnabled = false;
            try
            {
                try
                {
                    // Wait up to ~10s for another Keratograph folder picker to close.
                    for (int waited = 0; (mKeratographPickerActive || mKeratographExportPickerActive) && waited < 40; waited++)
                    {
                        await Task.Delay(250);
                    }
                    if (mKeratographPickerActive || mKeratographExportPickerActive)
                    {
                        // Gives up after about 10 seconds of waiting. Only the finally block runs,
                        // so RefreshKeratographUi is skipped.
                        return;
                    }
                    StorageFolder folder = await InUiSection("ConfigPage.Keratograph.PickPrintFolder",
                        () => ConfigService.SetKeratographPrintoutsFolder());
                    if (folder != null)
                    {
                        App.aKeratographPrintoutFolder = folder.Path;
                        mAppSettings.Values["keratographprintoutfolder"] = folder.Path;
                        if (KeratographConnectorService.IsCreated)
                        {
                            // As with the export folder, an uncreated service is not notified.
                            KeratographConnectorService.Instance.PrintoutFolderChosen();
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("Keratograph print folder choice failed", ex, null, null);
                    txtKeratographPrintNote.Text = IsAccessDenied(ex)
                        ? "No permission to read that folder. Pick print folder again."
                        : "The folder could not be used. Pick print folder again.";
                }
            }
            finally
            {
                mKeratographPrintPickerActive = false;
                btnKeratographPickPrintFolder.IsEnabled = true;
            }
            RefreshKeratographUi();
        }

        // Picks the Keratograph root folder unless another Keratograph folder picker is open.
        private async Task<StorageFolder> PickKeratographRootFolderAsync()
        {
            // Refuses instead of waiting. Callers get null both when a picker is busy and when
            // SetKeratographRootFolder returns null.
            if (mKeratographPickerActive || mKeratographPrintPickerActive || mKeratographExportPickerActive)
            {
                return null;
            }
            mKeratographPickerActive = true;
            try
            {
                return await InUiSection("ConfigPage.Keratograph.PickFolder",
                    () => ConfigService.SetKeratographRootFolder());
            }
            finally
            {
                // Cleared even if the picker throws, and the exception still reaches the caller.
                mKeratographPickerActive = false;
            }
        }
    }
}
