/*
 * Removes worklist data for the active location, which is resolved from the store's sync state.
 * One path deletes cached entries by id and reports counts, and the other marks a patient's
 * schedule entry for today as removed. Both public methods initialize the store first and do
 * nothing when no active location resolves. A helper fetches a patient for notifications and
 * returns null on any failure.
 */
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.UI.Notifications;
using Windows.UI.StartScreen;
using LORVIDEX.Core.Scheduling;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        /// <summary>
        /// Deletes the given ids under the active location and returns how many were removed and
        /// how many remain. With no active location nothing is deleted, and the remaining count
        /// comes from the current sync state, or 0 if that state is null.
        /// </summary>
        public async Task<LocalDicomModalityWorklistCacheMutationResult> RemoveEntriesAsync(
            IReadOnlyList<string> worklistItemIds,
            string reason = null)
        {
            await _store.InitializeAsync();

            LocalDicomModalityWorklistSyncState syncState = await _store.GetSyncStateAsync();
            string locationId = ResolveActiveLocationId(syncState);
            if (string.IsNullOrWhiteSpace(locationId))
            {
                return new LocalDicomModalityWorklistCacheMutationResult
                {
                    RemovedCount = 0,
                    RemainingCount = syncState?.CachedEntryCount ?? 0,
                    SyncState = syncState
                };
            }

            int removedCount = await _store.DeleteEntriesAsync(locationId, worklistItemIds);
            // The sync state is read again so the remaining count reflects the deletion and not
            // the count read before it.
            syncState = await _store.GetSyncStateAsync();

            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                $"stage=cache-entry-removed removedCount={removedCount} remainingCount={syncState?.CachedEntryCount ?? 0} detail=reason:{SanitizeDiagnosticDetail(reason)}");

            return new LocalDicomModalityWorklistCacheMutationResult
            {
                RemovedCount = removedCount,
                RemainingCount = syncState?.CachedEntryCount ?? 0,
                SyncState = syncState
            };
        }

        public async Task<bool> RemoveScheduledEntryAsync(Guid patientId, string reason = null)
        {
            // An empty id is rejected before the store is touched.
            if (patientId == Guid.Empty)
            {
                return false;
            }

            await _store.InitializeAsync();
            LocalDicomModalityWorklistSyncState syncState = await _store.GetSyncStateAsync();
            string locationId = ResolveActiveLocationId(syncState);
            if (string.IsNullOrWhiteSpace(locationId))
            {
                return false;
            }

            // The "N" format is 32 hex digits without hyphens; this one form is used for the store
            // lookup, telemetry and diagnostics.
            string normalizedPatientId = patientId.ToString("N");
            // Only today's entry, by local date, is targeted: eight digits for year, month and
            // day, formatted with the invariant culture.
            string scheduledDateStamp = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            WorklistScheduleEntry removedEntry = await _store.MarkScheduleEntryRemovedAsync(
                locationId,
                normalizedPatientId,
                scheduledDateStamp);
            // Null means the store marked nothing, so no telemetry or diagnostic is written and
            // the cache is not marked stale.
            if (removedEntry == null)
            {
                return false;
            }

            App.LogTelemetry(
                "MwlScheduleEntryRemoved",
                properties: new Dictionary<string, string>
                {
                    ["source"] = removedEntry.Source ?? "(unknown)",
                    ["locationId"] = locationId,
                    ["patientId"] = normalizedPatientId,
                    ["entryId"] = removedEntry.EntryId ?? "(unknown)"
                });
            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                $"stage=schedule-entry-removed patientId={normalizedPatientId} detail=reason:{SanitizeDiagnosticDetail(reason)}");
            MarkCacheStale("schedule-remove");
            return true;
        }

        /// <summary>
        /// Returns the first patient from the API, or null when the list is null or empty or the
        /// call throws, so callers must handle null.
        /// </summary>
        private async Task<Patient> GetPatientForNotificationAsync(Guid patientId)
        {
            try
            {
                IList<Patient> patients = await ApiService.Instance.GetPatientAsync(patientId);
                return patients?.FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }
    }
}
