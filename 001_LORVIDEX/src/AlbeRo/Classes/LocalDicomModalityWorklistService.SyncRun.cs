/*
 * Runs a worklist sync that refreshes the locally stored entries, reads those entries back for the
 * active location, and purges expired schedule entries. SyncAsync serializes runs with _syncLock.
 * A non-forced call that finds the lock busy may return the cached state instead of waiting. When
 * a run goes ahead, it loads the preset's patients, maps modalities, hydrates the patients, builds
 * entries and replaces the store contents in one call. The left-out and unread counters it leaves
 * behind are shared with other readers under _leftOutLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Scheduling;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        /// <summary>
        /// A hydrationBudget below MaxHydrationFetchesPerSync, including the default 0, has no
        /// effect, because the larger of the two values is used.
        /// </summary>
        public async Task<LocalDicomModalityWorklistSyncResult> SyncAsync(bool forceRefresh, string reason, int hydrationBudget = 0)
        {
            await _store.InitializeAsync();

            // WaitAsync(0) takes the lock only if it is free at that moment. If it succeeds, this
            // run already holds the lock and skips the whole block. A forced call instead falls
            // through to the blocking wait below.
            if (!forceRefresh && !await _syncLock.WaitAsync(0))
            {
                LocalDicomModalityWorklistSyncState cachedStateForGuard = await _store.GetSyncStateAsync();
                AlbeRo.Entities.DicomMwlPreset presetForGuard = ConfigService.GetActiveDicomMwlPreset();
                // The busy caller gets the cache only if the last run succeeded, it produced at
                // least one entry, and neither the location/source check nor the stale check asks
                // for a refresh.
                if (string.Equals(cachedStateForGuard?.LastResultStatus, "success", System.StringComparison.OrdinalIgnoreCase)
                    && (cachedStateForGuard?.CachedEntryCount ?? 0) > 0
                    && !ShouldRefresh(
                        ResolveActiveLocationId(cachedStateForGuard),
                        cachedStateForGuard,
                        forceRefresh: false,
                        sourceMode: ResolvePresetSourceMode(presetForGuard),
                        sourceDetail: BuildSourceDetail(presetForGuard))
                    && !IsStaleRefreshDue(out _))
                {
                    await App.AppendSupportDiagnosticAsync(
                        "DicomMwl",
                        $"stage=sync-busy-served-cache reason={SanitizeDiagnosticDetail(reason)} cachedEntries={cachedStateForGuard.CachedEntryCount.ToString(CultureInfo.InvariantCulture)}");
                    // This return comes before the try block, so it never releases a lock it did
                    // not take.
                    return new LocalDicomModalityWorklistSyncResult
                    {
                        Attempted = false,
                        Succeeded = true,
                        EntryCount = cachedStateForGuard.CachedEntryCount,
                        SyncState = cachedStateForGuard
                    };
                }

                // When the cache cannot be served, the caller waits for the running sync to finish
                // and then makes its own attempt.
                await _syncLock.WaitAsync();
                cachedStateForGuard = null;
            }
            else if (forceRefresh)
            {
                await _syncLock.WaitAsync();
            }

            // Example: if MaxHydrationFetchesPerSync were 20, a budget of 50 gives 50 and a budget
            // of 5 gives 20.
            _activeHydrationBudget = Math.Max(MaxHydrationFetchesPerSync, hydrationBudget);

            try
            {
                // The state is read again after the lock is held, since a sync that finished while
                // this caller waited may already have made a refresh unnecessary.
                LocalDicomModalityWorklistSyncState previousState = await _store.GetSyncStateAsync();
                string locationId = ResolveActiveLocationId(previousState);
                AlbeRo.Entities.DicomMwlPreset activePreset = ConfigService.GetActiveDicomMwlPreset();
                string sourceDetail = BuildSourceDetail(activePreset);
                string sourceMode = ResolvePresetSourceMode(activePreset);
                bool staleRefreshDue = IsStaleRefreshDue(out string staleReason);

                // A skipped run reports success only if the previous run succeeded. With no
                // previous state it reports 0 entries and no success.
                if (!ShouldRefresh(locationId, previousState, forceRefresh, sourceMode, sourceDetail) && !staleRefreshDue)
                {
                    return new LocalDicomModalityWorklistSyncResult
                    {
                        Attempted = false,
                        Succeeded = string.Equals(previousState?.LastResultStatus, "success", System.StringComparison.OrdinalIgnoreCase),
                        EntryCount = previousState?.CachedEntryCount ?? 0,
                        SyncState = previousState
                    };
                }

                // "O" gives the round-trip ISO 8601 form. The same attempt time is stored whether
                // the run fails or succeeds.
                string lastAttemptUtc = DateTimeOffset.UtcNow.ToString("O");
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    $"stage=sync-start reason={SanitizeDiagnosticDetail(reason)} locationId={SanitizeDiagnosticDetail(locationId)} preset={SanitizeDiagnosticDetail(activePreset?.PresetId)} forceRefresh={forceRefresh} staleReason={(staleRefreshDue ? SanitizeDiagnosticDetail(staleReason) : "(none)")} priorStatus={SanitizeDiagnosticDetail(previousState?.LastResultStatus)}");

                // A missing location or a missing API token ends the run before any network call.
                // Each case is persisted as a failure with its own detail text.
                if (string.IsNullOrWhiteSpace(locationId))
                {
                    return await PersistFailureStateAsync(
                        locationId,
                        sourceMode,
                        sourceDetail,
                        lastAttemptUtc,
                        previousState,
                        failureDetail: "missing-active-location");
                }

                if (string.IsNullOrWhiteSpace(App.aApiToken))
                {
                    return await PersistFailureStateAsync(
                        locationId,
                        sourceMode,
                        sourceDetail,
                        lastAttemptUtc,
                        previousState,
                        failureDetail: "missing-api-token");
                }

                Dictionary<string, string> modalityLookup = new(System.StringComparer.OrdinalIgnoreCase);
                IReadOnlyList<Patient> patients;
                try
                {
                    // Failing to load patients is fatal to the run, and the exception is passed
                    // along so it is recorded with the failure state.
                    patients = await LoadPatientsForPresetAsync(activePreset);
                }
                catch (Exception exception)
                {
                    string failureDetail = BuildFailureDetail("load-mwl-preset-patients-failed", exception.Message);
                    return await PersistFailureStateAsync(
                        locationId,
                        sourceMode,
                        sourceDetail,
                        lastAttemptUtc,
                        previousState,
                        failureDetail,
                        exception);
                }

                // Non-critical: failure leaves modalityLookup empty.
                try
                {
                    IReadOnlyList<Entities.ModalityType> modalities = await ApiService.Instance.GetDicomModalityTypesAsync();
                    modalityLookup = BuildModalityLookup(modalities);
                }
                catch (Exception exception)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "DicomMwl",
                        "stage=sync-modality-map-warning detail=load-dicom-modality-types-failed",
                        exception);
                }

                // Null patient lists are replaced with an empty array, both here and before
                // building entries.
                patients = await HydratePatientsForSyncAsync(locationId, patients ?? Array.Empty<Patient>());

                // Charts read by the hydration step are used to split the unread patients. If
                // hydration recorded none, an empty set makes every unread patient count as unread
                // rather than left out.
                HashSet<Guid> chartsReadThisSync = _lastHydrationChartsRead ?? new HashSet<Guid>();
                IReadOnlyList<LocalDicomModalityWorklistEntry> entries = BuildEntries(locationId, patients ?? Array.Empty<Patient>(), modalityLookup, activePreset, out int droppedShallowCount, out List<Patient> unreadPatients, chartsReadThisSync);
                _lastSyncShallowDropCount = droppedShallowCount;
                lock (_leftOutLock)
                {
                    // Example: 5 unread patients, 2 of them with charts read this sync, gives a
                    // left-out list of 2 and an unread count of 3.
                    _lastSyncLeftOut = unreadPatients.Where(p => chartsReadThisSync.Contains(p.Id)).ToList();
                    _lastSyncUnreadCount = unreadPatients.Count - _lastSyncLeftOut.Count;
                }
                // This flag is set before the store write, so it stays true even if
                // ReplaceEntriesAsync throws.
                HasSyncedThisSession = true;

                string lastSuccessfulUtc = DateTimeOffset.UtcNow.ToString("O");
                // The previous LastClearedUtc is passed through so that a successful sync does not
                // overwrite the time of the last clear.
                await _store.ReplaceEntriesAsync(
                    locationId,
                    sourceMode,
                    sourceDetail,
                    entries,
                    lastAttemptUtc,
                    lastSuccessfulUtc,
                    failureDetail: null,
                    resultStatus: "success",
                    previousState?.LastClearedUtc);
                // The stale flag is cleared only after the new entries are stored. A run that
                // failed earlier leaves it set for the next call.
                ClearStaleFlagAfterRefresh();

                // The returned state is read back from the store rather than assembled here, so it
                // shows what was actually persisted.
                LocalDicomModalityWorklistSyncState nextState = await _store.GetSyncStateAsync();
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    $"stage=sync-succeeded entryCount={entries.Count} droppedShallowCount={droppedShallowCount} locationId={SanitizeDiagnosticDetail(locationId)} sourceDetail={SanitizeDiagnosticDetail(sourceDetail)}");
                return new LocalDicomModalityWorklistSyncResult
                {
                    Attempted = true,
                    Succeeded = true,
                    EntryCount = entries.Count,
                    SyncState = nextState
                };
            }
            finally
            {
                // Every path into the try block holds the lock, whether from the immediate
                // WaitAsync(0) or from a blocking wait, so the release always pairs with an
                // acquisition.
                _syncLock.Release();
            }
        }

        public async Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetStoredEntriesAsync()
        {
            await _store.InitializeAsync();
            LocalDicomModalityWorklistSyncState syncState = await _store.GetSyncStateAsync();
            // The location comes from the stored sync state, so the entries returned belong to the
            // location that state resolves to.
            return await _store.GetEntriesAsync(ResolveActiveLocationId(syncState));
        }

        public async Task PurgeExpiredScheduleEntriesAsync(string activeLocationId, string localToday)
        {
            // The store decides which entries are expired, using localToday and
            // SchedulePurgeAfterDays, and returns them. Each one is then logged separately.
            foreach (WorklistScheduleEntry expired in await _store.ExpireScheduleEntriesAsync(activeLocationId, localToday, SchedulePurgeAfterDays))
            {
                // Null entries or fields are logged as "(unknown)" so that one incomplete entry
                // does not stop the loop.
                App.LogTelemetry("MwlScheduleEntryExpired", null, new Dictionary<string, string>
                {
                    ["source"] = expired?.Source ?? "(unknown)",
                    ["locationId"] = activeLocationId,
                    ["patientId"] = expired?.PatientSourceId ?? "(unknown)",
                    ["entryId"] = expired?.EntryId ?? "(unknown)"
                });
            }
        }
    }
}
