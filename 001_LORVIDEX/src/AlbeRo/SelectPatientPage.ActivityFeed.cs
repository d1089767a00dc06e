/*
 * Keeps the patient-selection list and its unsaved-image stat in step with locally cached capture
 * data. Each method records page generation, tenant and location before it awaits, then checks
 * IsCurrentPageRequest afterwards so results that arrive after navigation or a tenant or location
 * switch are dropped. FetchImageActivityMapAsync restores cached images per patient with bounded
 * concurrency. BuildRecentActivityPatientsAsync turns those images into one dated row per patient.
 * Enrichment runs on cloned rows off the UI thread and binds only if the bound list is still the
 * same one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Presentation;
using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        /// <summary>
        /// Shows the cached counts first, then refreshes them and shows them again only if the
        /// request is still current; failures are logged and not rethrown, so any earlier counts
        /// stay on screen.
        /// </summary>
        internal async Task CountUnsavedImgs()
        {
            // These values are taken before any await so that IsCurrentPageRequest can later spot
            // a stale request.
            int pageGeneration = mPageGeneration;
            int tenantId = App.aTenantId ?? 0;
            string locationId = App.aLocationId;

            // Show cached counts immediately so the stat doesn't blank out while the probe runs.
            var cached = StorageMgr.Instance.GetLocalQueueCountsSnapshot();
            if (cached.IsAvailable)
            {
                ApplyUnsavedCount(cached.UnsavedCount, cached.CapturedTodayCount);
            }

            try
            {
                Task refreshTask;
                // Only the start of the refresh runs inside the UI section; the await happens
                // after the section is disposed.
                using (App.EnterUiSection("SelectPatient.CountUnsavedImgs.StartCount"))
                {
                    refreshTask = StorageMgr.Instance.RefreshLocalQueueCountsForDisplayAsync();
                }

                await refreshTask;

                if (!IsCurrentPageRequest(pageGeneration, tenantId, locationId))
                {
                    return;
                }

                // The snapshot is read again after the refresh; if it is unavailable, the counts
                // already shown are left in place.
                var snapshot = StorageMgr.Instance.GetLocalQueueCountsSnapshot();
                if (snapshot.IsAvailable)
                {
                    ApplyUnsavedCount(snapshot.UnsavedCount, snapshot.CapturedTodayCount);
                }
            }
            catch (Exception error)
            {
                App.LogTelemetry("SelectPatient unsaved count refresh failed", error);
            }
        }

        private async Task DateQuickSearchRowsAsync(int pageGeneration, int tenantId, string locationId)
        {
            try
            {
                await LoadActivityFeed();
                // Clearing mQuickSearchDatingStarted on this early exit lets a later quick search
                // start dating again.
                if (!IsCurrentPageRequest(pageGeneration, tenantId, locationId) || !mQuickSearchRowsShown || mPatients == null)
                {
                    mQuickSearchDatingStarted = false;
                    return;
                }

                // Signatures are compared before and after the metadata is applied; if they are
                // equal, nothing visible changed and the list is not rebound.
                string sig = DatesSignature(mPatients);
                ApplyRecentActivityMetadata(mPatients);
                if (string.Equals(sig, DatesSignature(mPatients), StringComparison.Ordinal))
                {
                    return;
                }

                // The same patients are copied into a new collection and assigned as ItemsSource,
                // so the list view gets a new source after the rows changed.
                mPatients = new ObservableCollection<Patient>(mPatients);
                listViewResults.ItemsSource = mPatients;
            }
            catch (Exception err)
            {
                mQuickSearchDatingStarted = false;
                App.LogTelemetry("SelectPatientPage.QuickSearch dating failed", err);
            }
        }

        /// <summary>
        /// Returns only patients whose cached image lookup returned a collection; a null result
        /// leaves the patient out of the map.
        /// </summary>
        private static async Task<Dictionary<Guid, ObservableCollection<Img>>> FetchImageActivityMapAsync(IEnumerable<Guid> patientIds)
        {
            int tenantId = App.aTenantId ?? 0;
            string locationId = App.aLocationId;
            // Empty and duplicate ids are removed first, so [A, A, Empty, B] queries only A and B.
            var ids = patientIds
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToList();

            // Results are matched back to ids by position, so restored must line up with ids.
            // ConfigureAwait(false) is used because the rest of the method touches no UI.
            var restored = await BackgroundBatch
                .PrepareAsync(ids, id => CachedImgRepository.Get(id, tenantId, locationId), maxConcurrency: 8)
                .ConfigureAwait(false);

            var result = new Dictionary<Guid, ObservableCollection<Img>>();
            for (int offset = 0; offset < ids.Count; offset++)
            {
                if (restored[offset] != null)
                {
                    result[ids[offset]] = restored[offset];
                }
            }

            return result;
        }

        private async Task<ObservableCollection<Patient>> BuildRecentActivityPatientsAsync(ObservableCollection<Patient> candidatePatients, Device selectedDevice)
        {
            var result = new ObservableCollection<Patient>();
            if (candidatePatients == null || candidatePatients.Count == 0 || selectedDevice == null)
            {
                return result;
            }

            var visiblePatients = candidatePatients
                .Where(x => IsVisiblePatient(x) && x.Id != Guid.Empty && !IsPatientSuppressed(x.Id))
                .ToList();
            var imageActivity = await FetchImageActivityMapAsync(visiblePatients.Select(x => x.Id));
            var seen = new HashSet<Guid>();
            foreach (var patient in visiblePatients)
            {
                // The seen set keeps a duplicated patient id in candidatePatients from producing
                // two rows.
                if (seen.Contains(patient.Id) || !imageActivity.TryGetValue(patient.Id, out var images) || images == null || images.Count == 0)
                {
                    continue;
                }

                var imagesInCaptureWindow = images
                    .Where(x => IsDuringCapture(x, selectedDevice))
                    .ToList();
                if (imagesInCaptureWindow.Count == 0)
                {
                    continue;
                }

                // Picks the image with the newest CreatedAt, using CaptureDate to break ties.
                var imageMatch = imagesInCaptureWindow
                    .OrderByDescending(x => x.CreatedAt)
                    .ThenByDescending(x => x.CaptureDate)
                    .FirstOrDefault();
                if (imageMatch == null)
                {
                    continue;
                }

                var copy = BuildActivityPatientRow(patient, null);
                if (copy == null)
                {
                    continue;
                }

                copy.LastCaptureDate = imageMatch.CaptureDate;
                // A CreatedAt of DateTimeOffset.MinValue is treated as unset, so the patient's own
                // LastCreated is kept.
                copy.LastCreated = imageMatch.CreatedAt != DateTimeOffset.MinValue ? imageMatch.CreatedAt : patient.LastCreated;
                copy.ModalityName = !string.IsNullOrWhiteSpace(imageMatch.ModalityName) ? imageMatch.ModalityName : selectedDevice.ModalityName;
                // Counts only images inside the capture window: 3 cached images with 2 in the
                // window gives 2.
                copy.ModalityCount = imagesInCaptureWindow.Count;
                result.Add(copy);
                seen.Add(patient.Id);
            }

            return SortPatientsByRecentActivity(result);
        }

        private async Task EnsureActivityFeedLoadedAsync()
        {
            // The feed is loaded only when it is null or empty; a non-empty feed is not refreshed
            // here.
            if (mRecentActivity == null || mRecentActivity.Count == 0)
            {
                await LoadActivityFeed();
            }
        }

        /// <summary>
        /// Rebinds the recent-patients list with activity metadata. The work is done on clones, and
        /// the result is bound only if the page, revision, scope and bound collection are all
        /// unchanged.
        /// </summary>
        private async Task EnrichQuickSearchWithMetadataAsync(ObservableCollection<Patient> boundRows)
        {
            int pageGeneration = mPageGeneration;
            int patientRevision = mPatientRevision;
            int tenantId = App.aTenantId ?? 0;
            string locationId = App.aLocationId;
            string activeSort = mActiveSort;
            bool activeSortAscending = mSortAscending;
            // Clones are taken up front so the background task never mutates rows that are still
            // bound.
            var roster = boundRows.Select(ClonePatient).ToList();

            try
            {
                await LoadActivityFeed();
                // Reference inequality with boundRows means another list has been bound since
                // then, so this result is discarded.
                if (!IsCurrentPageRequest(pageGeneration, tenantId, locationId) || patientRevision != mPatientRevision || mPatients != boundRows)
                {
                    return;
                }

                // The activity feed is also cloned, so the background task holds no shared
                // objects.
                var activity = new ObservableCollection<Patient>((mRecentActivity ?? new ObservableCollection<Patient>()).Select(ClonePatient));
                var metadata = await Task.Run(() =>
                {
                    ApplyRecentActivityMetadataToSnapshot(roster, activity);
                    // Rows are ordered by SortDate descending and then passed to SortPatients;
                    // activeSort and activeSortAscending are captured above but are not used here.
                    return new ObservableCollection<Patient>(SortPatients(new ObservableCollection<Patient>(roster.OrderByDescending(x => x.SortDate))));
                });

                // State is checked again after the background work, which also requires the scope
                // to still be ScopeRecent.
                if (!IsCurrentPageRequest(pageGeneration, tenantId, locationId) || patientRevision != mPatientRevision || mActiveScope != ScopeRecent || mPatients != boundRows)
                {
                    return;
                }

                using (App.EnterUiSection("SelectPatient.BindRecentPatients.Bind"))
                {
                    mPatients = metadata;
                    listViewResults.ItemsSource = mPatients;
                    UpdateListViewProgressRing(false, mPatients.Count > 0 ? "Patients Seen Recently" : "No Recent Patients");
                    UpdateTodayStats();
                }
            }
            catch (Exception err)
            {
                App.LogTelemetry("SelectPatient background enrichment failed", err);
            }
        }

        /// <summary>
        /// Waits for a recents load that may still be running after a timeout. If the load fails,
        /// it is logged and nothing is rebound.
        /// </summary>
        private async Task LoadRecentPatientsWithTimeoutAsync(Task recentsLoad)
        {
            int generation = mPageGeneration;
            int tenantId = App.aTenantId ?? 0;
            string locationId = App.aLocationId;

            try
            {
                await recentsLoad;
            }
            catch (Exception timeoutFollowUpError)
            {
                App.LogTelemetry("SelectPatientPage.SlowRecentsLoad failed after timeout", timeoutFollowUpError);
                return;
            }

            // The rebind is marshalled to the UI thread and uses whatever mPatients holds when it
            // runs there.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (IsCurrentPageRequest(generation, tenantId, locationId))
                {
                    listViewResults.ItemsSource = mPatients;
                }
            });
        }
    }
}
