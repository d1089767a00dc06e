/*
 * Fills the select-patient results list under one scope at a time: recent patients, all patients
 * at the current location, today's activity, or a remembered quick search. It also offers a dialog
 * for entering a patient code by scanner or keyboard. Each scope loader marks its scope pill and
 * shows the progress ring with a loading message. It then loads through StorageMgr, binds
 * mPatients to listViewResults, and clears the ring with a result message in its finally block.
 * RestoreQuickSearchAsync falls back to the recents loader whenever the remembered search cannot
 * be reused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using AlbeRo.Classes;
using Windows.UI.Xaml.Media.Animation;
using AlbeRo.Entities;
using Windows.Graphics.Display;
using Windows.System;
using Windows.UI.Xaml.Navigation;
using System.Diagnostics;
using LORVIDEX.Core;
using Windows.Storage;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        async Task SearchForTodaysPatients()
        {
            ForgetQuickSearch();
            ApplyScopePillState(ScopeRecent);
            // These values are captured before any await. IsCurrentPageRequest compares them
            // afterwards, so a load that finishes after a navigation or a tenant or location
            // change leaves the page untouched.
            int selectPatientGeneration = mPageGeneration;
            int selectPatientTenant = App.aTenantId.GetValueOrDefault();
            string selectPatientLocation = App.aLocationId;
            resultsHeaderIcon.Visibility = Visibility.Collapsed;
            string loadMessage = "Loading Recent Patients...";
            UpdateListViewProgressRing(true, loadMessage);
            // The Add button stays off during the load, and the flag records why. Both are
            // restored only in the finally block, and only if this request is still current.
            btnAdd.IsEnabled = false;
            mAddOffForRecentLoad = true;
            try
            {
                Task recentsTask = StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadTodaysPatientsAsync, new DataStoreMethodArgs());
                // WhenAny returns whichever task finishes first and cancels neither, so a
                // timed-out load keeps running and recentsTask can still be awaited later.
                Task completed = await Task.WhenAny(recentsTask, Task.Delay(RecentPatientsLoadTimeout));
                if (!IsCurrentPageRequest(selectPatientGeneration, selectPatientTenant, selectPatientLocation)) return;

                if (completed != recentsTask)
                {
                    // A slow or offline server must not leave the panel frozen:
                    // show the last list and let the late load finish in the background.
                    App.LogTelemetry("SelectPatientRecentsLoadTimedOut", null, new Dictionary<string, string>
                    {
                        { "timeoutSeconds", RecentPatientsLoadTimeout.TotalSeconds.ToString() }
                    }, null);
                    // The fallback binder returns the header text, which the finally block shows
                    // once the ring is hidden.
                    loadMessage = BindRecentPatientsFallback("Recent Patients (the server is slow — showing the last list)");
                    // The late continuation awaits the original task and rebinds only if the
                    // Recents scope is still active and the request is current. It hides the ring
                    // itself, because this method's finally has already run by then.
                    _ = LoadRecentPatientsWithTimeoutAsync(((Func<Task>)(async () => { await recentsTask; if (mActiveScope == ScopeRecent && IsCurrentPageRequest(selectPatientGeneration, selectPatientTenant, selectPatientLocation)) UpdateListViewProgressRing(false, await BindRecentPatientsAsync()); }))());
                }
                else
                {
                    // The task has already completed, so this await only rethrows a load failure
                    // into the catch below.
                    await recentsTask;
                    loadMessage = await BindRecentPatientsAsync();
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.SearchForTodaysPatients failed", ex, null);
                if (!IsCurrentPageRequest(selectPatientGeneration, selectPatientTenant, selectPatientLocation)) return;
                // A list that is already showing is kept on failure. An empty list is rebuilt from
                // the cached roster in the current sort, or replaced by an empty collection when
                // there is no roster, so ItemsSource is never null.
                if (mPatients == null || mPatients.Count == 0)
                    mPatients = mRecentPatientRoster != null ? SortPatientsByCurrentSort(mRecentPatientRoster) : new ObservableCollection<Patient>();
                listViewResults.ItemsSource = mPatients;
                UpdateTodayStats();
                loadMessage = mPatients.Count > 0 ? "Recent Patients" : "No Recent Patients";
            }
            finally
            {
                // A stale request leaves the ring, the Add button and the flag alone, since a
                // newer request now owns them.
                if (IsCurrentPageRequest(selectPatientGeneration, selectPatientTenant, selectPatientLocation))
                {
                    UpdateListViewProgressRing(false, loadMessage);
                    btnAdd.IsEnabled = true;
                    mAddOffForRecentLoad = false;
                }
            }
        }

        async Task ShowAllPatients()
        {
            ApplyScopePillState(ScopeAll);
            resultsHeaderIcon.Visibility = Visibility.Collapsed;
            string loadMessage = "Loading All Patients...";
            UpdateListViewProgressRing(true, loadMessage);
            try
            {
                // The load fills StorageMgr.Instance.Patients for the current location. The page
                // then takes its own snapshot of that list.
                await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadAllPatientsAsync, new DataStoreMethodArgs { LocationId = App.aLocationId });
                if (mPatients != null) mPatients.Clear();
                mPatients = SnapshotVisiblePatients(StorageMgr.Instance.Patients);
                await EnsureRecentActivityLoaded();
                // Activity metadata is merged into the snapshot before the sort runs, so the sort
                // sees rows that already carry it.
                ApplyRecentActivityMetadata(mPatients);
                mPatients = SortPatientsByCurrentSort(mPatients);
                listViewResults.ItemsSource = mPatients;
                searchAllLocationsMessage.Visibility = Visibility.Collapsed;
                loadMessage = mPatients.Count > 0 ? "All Patients" : "No Patients Found";
                UpdateTodayStats();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.ShowAllPatients failed", ex, null);
                // Only the header message changes here. listViewResults keeps its earlier
                // ItemsSource unless the failure happened after the new binding.
                loadMessage = "Couldn't load patients — try again";
            }
            finally
            {
                UpdateListViewProgressRing(false, loadMessage);
            }
        }

        // Restore the remembered quick search when it belongs to the current user,
        // tenant and location; otherwise fall back to the Recents scope.
        async Task RestoreQuickSearchAsync()
        {
            QuickSearchMemory memory = sQuickSearchMemory;
            bool restored = false;
            int quickSearchGeneration = 0;
            // Every field must match exactly, with ordinal string comparison. Any mismatch or an
            // empty query discards the memory, so results from another user, tenant or location
            // are never shown.
            if (memory != null
                && !string.IsNullOrEmpty(memory.Query)
                && memory.TenantId == App.aTenantId.GetValueOrDefault()
                && string.Equals(memory.LocationId, App.aLocationId, StringComparison.Ordinal)
                && memory.AllLocations == App.aSearchAllLocations
                && string.Equals(memory.UserName, CurrentUserName(), StringComparison.Ordinal))
            {
                try
                {
                    // Show the remembered query and its cached results right away.
                    SetQuickSearchTextQuietly(memory.Query);
                    // Incrementing the generation makes any earlier in-flight quick search stale.
                    // The new value tags both the bound results and the background refresh.
                    quickSearchGeneration = ++mQuickSearchGeneration;
                    mLastQuickSearchQuery = memory.Query;
                    ApplyScopePillState(null);
                    mQuickSearchOwnsList = true;
                    BindQuickSearchResults(memory.Results, quickSearchGeneration, mPageGeneration, App.aTenantId.GetValueOrDefault(), App.aLocationId);

                    App.LogTelemetry("SelectPatientSearchRestored", null, new Dictionary<string, string>
                    {
                        { "queryLength", memory.Query.Length.ToString() },
                        { "rows", (memory.Results == null ? 0 : memory.Results.Count).ToString() }
                    }, null);
                    restored = true;
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("SelectPatientPage.QuickSearch restore failed", ex, null);
                    // A failed restore drops the memory so it is not retried. restored stays
                    // false, so the Recents scope loads instead.
                    sQuickSearchMemory = null;
                }
            }
            else
                sQuickSearchMemory = null;

            // The recents fallback is awaited. The refresh of a restored search is started without
            // waiting for it.
            if (!restored)
                await SearchForTodaysPatients();
            else
                // Then refresh the restored search in the background.
                _ = QueueQuickSearchRefreshAsync(quickSearchGeneration);
        }

        async Task ShowTodayActivityPatients()
        {
            ApplyScopePillState(ScopeToday);
            resultsHeaderIcon.Visibility = Visibility.Collapsed;
            string loadMessage = "Loading Activity Today...";
            UpdateListViewProgressRing(true, loadMessage);
            try
            {
                // The feed is fetched only when the cache is empty. A non-empty cached feed is
                // reused as it is.
                if (mRecentActivity == null || mRecentActivity.Count == 0)
                    await LoadActivityFeed();

                mPatients = SortPatientsByCurrentSort(BuildTodayActivityPatients());
                listViewResults.ItemsSource = mPatients;
                // Hydration runs without being awaited, after binding. Rows appear at once and
                // fill in later, and any hydration failure never reaches this catch.
                _ = HydrateActivityRowsAsync(mPatients);
                searchAllLocationsMessage.Visibility = Visibility.Collapsed;
                loadMessage = mPatients.Count > 0 ? "Activity Today" : "No Activity Today";
                UpdateTodayStats();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.ShowTodayActivityPatients failed", ex, null);
                loadMessage = "Couldn't load today's activity — try again";
            }
            finally
            {
                UpdateListViewProgressRing(false, loadMessage);
            }
        }

        /// <summary>
        /// Returns the typed or scanned text, the camera prompt's result, or null on Cancel. The
        /// text may be empty if Use Code is pressed with nothing entered.
        /// </summary>
        public async System.Threading.Tasks.Task<string> ScanPatientCodeAsync()
        {
            // A barcode scanner in keyboard mode "types" the code into the focused
            // box, ending with Enter, which closes the dialog.
            var scanBox = new TextBox
            {
                PlaceholderText = "Scan a code now, or type it here",
                IsTextPredictionEnabled = false,
                AcceptsReturn = false,
                Margin = new Thickness(0, 8, 0, 0)
            };
            var dialog = new ContentDialog
            {
                Title = "Scan Patient Code",
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Point the barcode scanner at the patient code. Any USB or wireless scanner in keyboard mode works — no setup needed.",
                            TextWrapping = TextWrapping.Wrap
                        },
                        scanBox
                    }
                },
                PrimaryButtonText = "Use Code",
                SecondaryButtonText = "Use Camera",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            // Hide() makes ShowAsync return None, the same result as Cancel. This flag is the only
            // way to tell an Enter submission apart from a cancel.
            bool submittedByScanner = false;

            scanBox.KeyDown += (s, e) =>
            {
                if (e.Key == VirtualKey.Enter)
                {
                    e.Handled = true;
                    submittedByScanner = true;
                    dialog.Hide();
                }
            };
            // Focus is set once the dialog is open, so the scanner's keystrokes land in the box
            // and not elsewhere.
            dialog.Opened += (s, e) => scanBox.Focus(FocusState.Programmatic);

            ContentDialogResult result = await dialog.ShowAsync();

            // "Use Camera" hands off to the device's camera.
            if (result == ContentDialogResult.Secondary) return await PromptForBarcodeTextAsync();

            // Example: a scanner types a code and then Enter. The result is None but the flag is
            // true, so the typed code is returned.
            if (result == ContentDialogResult.Primary | submittedByScanner)
                return scanBox.Text;

            return null; // cancelled
        }

        /// <summary>
        /// A plain informational dialog that uses no page state. It completes when the user closes
        /// it with OK.
        /// </summary>
        static async Task ShowScanMessageAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "Scan Patient Code",
                Content = message,
                CloseButtonText = "OK"
            };
            await dialog.ShowAsync();
        }
    }
}
