/*
 * Handles the configuration page's button clicks: refreshing, clearing, reloading and pruning the
 * local modality worklist cache, plus opening a device's import folder, showing the device pane,
 * opening export settings and retrying quarantine recovery. The worklist handlers share one
 * pattern: disable the worklist buttons, write progress into txtMwlOperationStatus, run the
 * service call through InUiSection under a section label, then report the result by status text
 * and a toast or dialog. Every handler except the removal's early return re-enables the buttons in
 * a finally block, and refresh and clear also reload the visible list there. Awaits use
 * ConfigureAwait(true) so continuations resume on the UI context before touching controls.
 */
using AlbeRo.Entities;
using AlbeRo.Classes;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private async void btnModalityWorklistRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the buttons before the first await stops a second click from starting an
            // overlapping operation while this one is pending.
            SetModalityWorklistButtonsEnabled(false);
            txtMwlOperationStatus.Text = "Refreshing MWL cache...";
            try
            {
                LocalDicomModalityWorklistSyncResult result = await InUiSection(
                    "ConfigPage.Mwl.Refresh",
                    () => LocalDicomModalityWorklistService.Instance.RefreshFromUnifiedAsync("ConfigPage.manual-refresh", true))
                    .ConfigureAwait(true);
                // The sync status is applied whether the refresh succeeded or not; a null result
                // passes a null state through.
                ApplyModalityWorklistStatus(result?.SyncState);
                if (result?.Succeeded == true)
                {
                    txtMwlOperationStatus.Text = $"Refresh completed. Cached rows: {result.EntryCount}.";
                    ShowToast($"MWL refresh completed: {result.EntryCount} rows");
                }
                else
                {
                    // Takes the first non-null detail: the result's own failure, then the sync
                    // state's last failure, then a fixed text; a null result therefore yields the
                    // fixed text.
                    string failure = result?.FailureDetail ?? result?.SyncState?.LastFailureDetail ?? "Unknown MWL refresh failure.";
                    txtMwlOperationStatus.Text = $"Refresh failed: {failure}";
                    await Utils.ShowSimpleDialogAsync(failure, "MWL Refresh Failed").ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                txtMwlOperationStatus.Text = $"Refresh failed: {ex.Message}";
                await Utils.ShowSimpleDialogAsync(ex.Message, "MWL Refresh Failed").ConfigureAwait(true);
            }
            finally
            {
                SetModalityWorklistButtonsEnabled(true);
                // Runs after success, failure or exception, so the list is re-read from the cache
                // whatever happened above.
                await LoadModalityWorklistAsync().ConfigureAwait(true);
            }
        }

        private async void btnModalityWorklistClear_Click(object sender, RoutedEventArgs e)
        {
            SetModalityWorklistButtonsEnabled(false);
            txtMwlOperationStatus.Text = "Clearing MWL cache...";
            try
            {
                await InUiSection(
                    "ConfigPage.Mwl.ClearCache",
                    () => LocalDicomModalityWorklistService.Instance.ClearCacheAsync("ConfigPage.manual-clear")).ConfigureAwait(true);
                txtMwlOperationStatus.Text = "MWL cache cleared.";
                ShowToast("MWL cache cleared.");
            }
            catch (Exception ex)
            {
                txtMwlOperationStatus.Text = $"Clear failed: {ex.Message}";
                await Utils.ShowSimpleDialogAsync(ex.Message, "MWL Clear Failed").ConfigureAwait(true);
            }
            finally
            {
                SetModalityWorklistButtonsEnabled(true);
                // Reloading even after a failed clear shows whatever rows the cache still holds.
                await LoadModalityWorklistAsync().ConfigureAwait(true);
            }
        }

        private async void btnModalityWorklistReload_Click(object sender, RoutedEventArgs e)
        {
            SetModalityWorklistButtonsEnabled(false);
            txtMwlOperationStatus.Text = "Reloading cached MWL rows...";
            try
            {
                // Reload only re-reads the cache; a false result sets the failure text without a
                // dialog, which appears only when an exception is thrown.
                bool ok = await LoadModalityWorklistAsync().ConfigureAwait(true);
                txtMwlOperationStatus.Text = ok ? "Reloaded cached MWL rows." : "Reload failed while loading cached MWL rows.";
            }
            catch (Exception ex)
            {
                txtMwlOperationStatus.Text = $"Reload failed: {ex.Message}";
                await Utils.ShowSimpleDialogAsync(ex.Message, "MWL Reload Failed").ConfigureAwait(true);
            }
            finally
            {
                SetModalityWorklistButtonsEnabled(true);
            }
        }

        private async void btnModalityWorklistRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // The as cast gives null both when nothing is selected and when the item is not a
            // cache entry, and the early return happens before the buttons are disabled, so
            // nothing needs re-enabling.
            var selectedEntry = listViewMwlEntries.SelectedItem as LocalDicomModalityWorklistEntry;
            if (selectedEntry == null)
            {
                txtMwlOperationStatus.Text = "Select a cached MWL row first.";
                return;
            }

            SetModalityWorklistButtonsEnabled(false);
            txtMwlOperationStatus.Text = "Removing selected MWL row...";
            try
            {
                // A scheduled entry leaves the schedule only when its SourceItemId parses as a
                // Guid; a scheduled entry with an unparsable id falls through to the plain cache
                // removal below.
                if (LocalDicomModalityWorklistService.IsScheduledWorklistEntry(selectedEntry) &&
                    Guid.TryParse(selectedEntry.SourceItemId, out Guid scheduledPatientId))
                {
                    bool removedFromSchedule = await InUiSection(
                        "ConfigPage.Mwl.RemoveSchedule",
                        () => RemoveScheduleEntry(scheduledPatientId)).ConfigureAwait(true);
                    // The list is reloaded before the status is written, so the message appears
                    // next to the refreshed rows.
                    await LoadModalityWorklistAsync().ConfigureAwait(true);
                    if (removedFromSchedule)
                    {
                        txtMwlOperationStatus.Text = "Removed from today's worklist. This removal survives the feed refresh.";
                        ShowToast("Removed from today's worklist.");
                    }
                    else
                    {
                        txtMwlOperationStatus.Text = "The selected scheduled row was no longer on today's worklist.";
                    }
                }
                else
                {
                    LocalDicomModalityWorklistCacheMutationResult removalResult = await InUiSection(
                        "ConfigPage.Mwl.RemoveCached",
                        () => LocalDicomModalityWorklistService.Instance.RemoveCachedEntryAsync(selectedEntry, "ConfigPage.remove-selected")).ConfigureAwait(true);
                    await LoadModalityWorklistAsync().ConfigureAwait(true);
                    // A null result makes the lifted comparison null > 0 false, so it is reported
                    // as the row being already gone.
                    if (removalResult?.RemovedCount > 0)
                    {
                        txtMwlOperationStatus.Text = $"Removed selected cached row. Remaining rows: {removalResult.RemainingCount}. Cached rows can return on the next feed refresh.";
                        ShowToast("MWL cached row removed.");
                    }
                    else
                    {
                        txtMwlOperationStatus.Text = "The selected row was no longer present in the local cache.";
                    }
                }
            }
            catch (Exception ex)
            {
                txtMwlOperationStatus.Text = $"Remove failed: {ex.Message}";
                await Utils.ShowSimpleDialogAsync(ex.Message, "MWL Remove Failed").ConfigureAwait(true);
            }
            finally
            {
                SetModalityWorklistButtonsEnabled(true);
            }
        }

        private async void importButton_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceOf(sender);
            // A null device or a blank path makes the click do nothing, with no message.
            if (device != null && !string.IsNullOrWhiteSpace(device.ImportFolderPath))
            {
                try
                {
                    StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(device.ImportFolderPath);
                    await Windows.System.Launcher.LaunchFolderAsync(folder);
                }
                catch (Exception ex)
                {
                    // Any failure to resolve or launch the folder shows only the path and the
                    // exception type name in a toast.
                    ShowToast($"Could not open {device.ImportFolderPath} ({ex.GetType().Name})");
                }
            }
        }

        private async void btnCloseDevicePane_Click(object sender, RoutedEventArgs e)
        {
            DevicePane.Visibility = Visibility.Visible;
            btnCloseDevicePane.Visibility = Visibility.Visible;
            btnOpenDevicePane.Visibility = Visibility.Collapsed;
            // The null-conditional chain yields null for a missing grid or column list, which
            // compares false, so the width is only set when a first column exists.
            if (gridDevicesWorkspace?.ColumnDefinitions?.Count > 0)
            {
                gridDevicesWorkspace.ColumnDefinitions[0].Width = visibleWidth;
            }
        }

        private async void ShowExportSettings()
        {
            try
            {
                GlobalHandlers.ShowAppSettingsOptions();
            }
            catch (Exception ex)
            {
                // Failures are logged as telemetry and not shown to the user.
                App.LogTelemetry("Unable to open export settings", ex, null, null);
            }
        }

        private async void btnRunQuarantineRetry_Click(object sender, RoutedEventArgs e)
        {
            // Passes the Retry operation to the shared recovery routine used for quarantine
            // handling.
            await RunQuarantineRecoveryAsync(LORVIDEX.Core.Ingest.QuarantineRecoveryOperation.Retry).ConfigureAwait(true);
        }
    }
}
