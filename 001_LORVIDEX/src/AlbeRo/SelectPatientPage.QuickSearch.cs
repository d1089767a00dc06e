/*
 * Runs the patient-selection page's background work: the live refresh timer, quick patient search,
 * connecting a trial subject, cache housekeeping after paint, and device folder checks. The timer
 * tick skips itself while a refresh is running, the user is not authenticated, or the add button
 * reads UPDATE; otherwise it reloads the feed, the device stats and the list for the active scope.
 * Quick search uses mQuickSearchGeneration as a counter: each run increments it, and scheduled or
 * wider searches drop out if their captured generation is no longer current. Results are bound
 * only while IsCurrentQuickSearch still accepts the generation, page, tenant and location captured
 * at the start, and are then saved in sQuickSearchMemory.
 */
using CSJ2K;
using LORVIDEX.Core.Trial;
using AlbeRo;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>
        /// The button text is upper-cased before comparing, so "Update" or "update" also pauses
        /// refresh while details are being edited.
        /// </summary>
        private async Task LiveTimer_Tick(object sender, object e)
        {
            if (mLiveRefreshInProgress
                || (!StorageMgr.CheckIfAuthenticated())
                || (btnAdd != null
                    && btnAdd.Content != null
                    && btnAdd.Content.ToString().ToUpper() == "UPDATE"))
                return;

            // Set before the first await, so a tick that arrives while this one is awaiting sees
            // the flag and returns at once.
            mLiveRefreshInProgress = true;

            try
            {
                // Background polling must never leave the page in a permanent
                // busy state or show modal failure dialogs over a technologist
                // who is keying details or choosing an upload.
                await LoadActivityFeed();
                await LoadDeviceStats(true);

                // The active scope decides which list is reloaded; any other scope only refreshes
                // the today counters.
                if (mActiveScope == ScopeRecent)
                    await SearchForTodaysPatients();
                else if (mActiveScope == ScopeToday)
                    await ShowTodayActivityPatients();
                else
                    UpdateTodayStats();
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally because the empty catch swallows errors, and a flag left set
                // would stop every later tick.
                mLiveRefreshInProgress = false;
            }
        }

        /// <summary>
        /// The generation passed in is captured when the refresh is scheduled; if any search has
        /// started since then, this call does nothing, so only the latest keystroke triggers a
        /// search.
        /// </summary>
        private async Task QueueQuickSearchRefreshAsync(int searchGeneration)
        {
            try
            {
                if (searchGeneration != mQuickSearchGeneration)
                    return;

                // A minimum length of 1 lets any non-empty text run, but empty or null text is
                // still ignored by RunQuickSearchAsync.
                await RunQuickSearchAsync(QuickSearchText(), 1);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.QuickSearch refresh failed", ex);
            }
        }

        private async Task LoadScheduledTodayIdsAsync()
        {
            try
            {
                // A null result becomes an empty set; if the call throws, the previous
                // mScheduledTodayIds is left as it was.
                mScheduledTodayIds = await LocalDicomModalityWorklistService.Instance
                    .GetScheduledPatientIdsForTodayAsync()
                    ?? new HashSet<Guid>();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the same stale-generation check as the queued refresh, but searches the given query
        /// instead of the current box text.
        /// </summary>
        private async Task RunWiderQuickSearchAsync(string query,
            int searchGeneration)
        {
            if (searchGeneration != mQuickSearchGeneration)
                return;

            try { await RunQuickSearchAsync(query, 1); }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.QuickSearch wider failed",
                    ex);
            }
        }

        /// <summary>
        /// The draft is queued locally before any network step, so it persists whether the app is
        /// offline, resolution fails or it succeeds; only full success changes the current patient
        /// and navigates.
        /// </summary>
        private async Task ConnectTrialSubjectAsync(TrialSubjectDraft draft)
        {
            try
            {
                var queued = StorageMgr.Instance.QueuePendingTrialSubject(draft);
                // A null return means the queue did not accept the draft, so nothing further is
                // tried.
                if (queued == null)
                {
                    await ShowScanMessageAsync(
                        "The trial queue needs attention, so new trial work is paused. Existing images are retained on this computer.");
                    return;
                }

                // When offline the draft stays queued and no resolution is attempted.
                if (!App.IsConnectedToInternet())
                {
                    await ShowScanMessageAsync(draft.DisplayLabel +
                        " is safely queued on this computer. It will be matched or created by Patient ID / EMR ID when internet returns. You can continue taking NW500 images now.");
                    return;
                }

                var result = await
                    StorageMgr.Instance.ResolveTrialSubjectByExactEmrIdAsync(queued);
                if (result.Succeeded)
                {
                    // The current patient is set and the page navigates only after the local queue
                    // entry is finalized; otherwise the entry stays for retry.
                    if (!StorageMgr.Instance.CompletePendingTrialSubject(queued))
                    {
                        await ShowScanMessageAsync(
                            "The trial subject was resolved, but local queue finalization will retry. Existing work is retained on this computer.");
                        return;
                    }

                    StorageMgr.Instance.CurrentPatient = result.Patient;
                    await App.UpdateLiveTower(false,
                        "Uploads will attach to trial subject " + draft.SubjectCode,
                        true);
                    GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage));
                    // Runs without being awaited, after navigation has begun, so queued trial work
                    // retries in the background.
                    _ = StorageMgr.Instance.RetryPendingTrialWorkAsync();
                }
                else
                {
                    // NeedsReview selects between the review message and the automatic-retry
                    // message; both keep the draft queued.
                    await ShowScanMessageAsync(result.NeedsReview
                        ? "The trial subject is safely queued but needs review: " +
                          result.Message
                        : "The trial subject is safely queued and will retry automatically: " +
                          result.Message);
                }
            }
            catch (Exception ex)
            {
                await ShowScanMessageAsync(
                    "The trial subject could not be resolved: " + ex.Message);
            }
        }

        private async Task RunCacheHousekeepingAfterPaintAsync()
        {
            // Cache pruning is deferred until after the visible page has
            // painted; unsaved items are left in place.
            try
            {
                await StorageCacheMgr.Instance.ClearTotalCacheNoUnsaved();
                // Clearing non-saved cache always runs; pruning saved images only happens when
                // caching is enabled.
                if (App.aCacheEnabled)
                {
                    await StorageCacheMgr.Instance.PruneCachedSavedImgsAsync("patient-list");
                }
            }
            catch (Exception ex)
            {
                // The log write is not awaited, so a logging failure cannot raise out of this
                // method.
                _ = Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(),
                    ex.Message, "RunCacheHousekeepingAfterPaintAsync: cache housekeeping after dashboard paint");
            }
        }

        private async Task RunQuickSearchAsync(string query, int minLength)
        {
            // For example, with minLength 1 an empty string returns at once, and the current list
            // and spinner stay unchanged.
            if (query == null || query.Length < minLength)
                return;

            // Incrementing here makes every earlier in-flight search stale, so its results are
            // dropped when it returns.
            int searchGeneration = ++mQuickSearchGeneration;
            mLastQuickSearchQuery = query;
            // The first search clears the scope pill selection and takes over the list until a
            // scope is chosen again.
            if (!mQuickSearchOwnsList)
            {
                ApplyScopePillState(null);
                mQuickSearchOwnsList = true;
            }

            // Page, tenant and location are captured before the await so the results can be
            // checked against the context they were requested for; a missing tenant becomes 0.
            int pageGeneration = mPageGeneration;
            int tenantId = App.aTenantId.GetValueOrDefault();
            string locationId = App.aLocationId;
            bool allLocations = App.aSearchAllLocations;

            resultsHeaderIcon.Visibility = Visibility.Collapsed;
            UpdateListViewProgressRing(true, "Searching...");

            ObservableCollection<Patient> results;
            try
            {
                // When all locations are searched, an empty string is passed instead of the
                // location id.
                results = await ApiService.Instance.LoadPatientsFromFuzzyQueryAsync(query,
                    allLocations ? string.Empty : locationId);
            }
            catch (Exception ex)
            {
                // Errors from a stale search are dropped silently so they cannot overwrite a newer
                // search's state.
                if (IsCurrentQuickSearch(searchGeneration, pageGeneration, tenantId, locationId))
                {
                    App.LogTelemetry("SelectPatientPage.QuickSearch failed", ex);
                    mLastQuickSearchQuery = null;
                    ReenableAddAfterRecentLoad();
                    UpdateListViewProgressRing(false, "Search didn't finish — try again");
                }
                return;
            }

            if (!IsCurrentQuickSearch(searchGeneration, pageGeneration, tenantId, locationId))
            {
                // The generations still match but the check failed, so this search was not
                // overtaken by a newer one; the user is asked to search again.
                if (searchGeneration == mQuickSearchGeneration && pageGeneration == mPageGeneration)
                {
                    mLastQuickSearchQuery = null;
                    UpdateListViewProgressRing(false, "Search again");
                }
                return;
            }

            try
            {
                BindQuickSearchResults(results, searchGeneration, pageGeneration, tenantId, locationId);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.QuickSearch bind failed", ex);
                mLastQuickSearchQuery = null;
                UpdateListViewProgressRing(false, "Search didn't finish — try again");
                return;
            }

            // Saved only after a successful bind; ToList copies mPatients, so later list changes
            // do not alter the saved results.
            sQuickSearchMemory = new QuickSearchMemory
            {
                Query = query,
                UserName = CurrentUserName(),
                TenantId = tenantId,
                LocationId = locationId,
                AllLocations = allLocations,
                Results = mPatients.ToList()
            };
        }

        private async Task RunDeviceFolderHealthCheckAsync(
            IReadOnlyList<Device> devices,
            string locationId)
        {
            // The in-progress flag and location are set before resolving; the completion time is
            // recorded only on success, and the flag is cleared in finally even when resolution
            // throws.
            sDeviceFolderResolutionInProgress = true;
            sDeviceFolderResolutionLocationId = locationId;
            try
            {
                await StorageMgr.ResolveDeviceFoldersAsync(devices);
                sDeviceFolderResolutionCompletedAt = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Config.ToString(),
                    ex.Message, "Select Patient background device folder verification failed");
            }
            finally
            {
                sDeviceFolderResolutionInProgress = false;
            }
        }
    }
}
