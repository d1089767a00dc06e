/*
 * Supplies worklist entries, callers and today's scheduled patient ids from a local store, each
 * public path awaiting store initialization before reading. Entry building reads the sync state to
 * resolve the active location and returns empty when none resolves. Otherwise it merges a
 * scheduled layer with persisted entries under the active preset's entry limit, then sorts the
 * result. The fallback path returns the location's cached entries only when the preservation check
 * allows it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core.Scheduling;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        private async Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetFallbackEntriesAsync(
            string activeLocationId,
            LocalDicomModalityWorklistSyncState currentState)
        {
            // Cached entries are reloaded from the store only when the preservation rule passes;
            // otherwise an empty array is returned, never null.
            return ShouldPreserveCachedEntriesOnFailure(activeLocationId, currentState)
                ? await _store.GetEntriesAsync(activeLocationId)
                : Array.Empty<LocalDicomModalityWorklistEntry>();
        }

        public async Task<IReadOnlyList<LocalDicomModalityWorklistCaller>> GetCallersAsync()
        {
            // Initialization is awaited before the read, as in every method here that touches the
            // store.
            await _store.InitializeAsync();
            return await _store.GetCallersAsync();
        }

        internal async Task<HashSet<Guid>> GetScheduledPatientIdsAsync()
        {
            await _store.InitializeAsync();
            HashSet<Guid> ScheduledPatientIds = new();
            LocalDicomModalityWorklistSyncState CurrentState = await _store.GetSyncStateAsync();
            string ActiveLocationId = ResolveActiveLocationId(CurrentState);
            // Without an active location there is no schedule to query, so an empty set is
            // returned.
            if (string.IsNullOrWhiteSpace(ActiveLocationId))
            {
                return ScheduledPatientIds;
            }

            // The invariant culture keeps this eight-digit key's digits independent of the
            // machine's locale.
            string TodayKey = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            IReadOnlyList<WorklistScheduleEntry> ScheduleEntries = await _store
                .GetActiveScheduleEntriesAsync(ActiveLocationId, TodayKey);
            foreach (WorklistScheduleEntry Entry in ScheduleEntries)
            {
                // Null entries, unparseable ids and the empty GUID are skipped, and the set drops
                // duplicate patients.
                if (Guid.TryParse(Entry?.PatientSourceId, out Guid PatientId)
                    && PatientId != Guid.Empty)
                {
                    ScheduledPatientIds.Add(PatientId);
                }
            }

            return ScheduledPatientIds;
        }

        private async Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> BuildEntriesAsync()
        {
            await _store.InitializeAsync();
            LocalDicomModalityWorklistSyncState CurrentState = await _store.GetSyncStateAsync();
            string ActiveLocationId = ResolveActiveLocationId(CurrentState);

            if (string.IsNullOrWhiteSpace(ActiveLocationId))
            {
                return Array.Empty<LocalDicomModalityWorklistEntry>();
            }

            IReadOnlyList<LocalDicomModalityWorklistEntry> PersistedEntries = await _store
                .GetEntriesAsync(ActiveLocationId);
            // The scheduled layer is given the same persisted entries that are merged below, so
            // both use one store read.
            ScheduledLayerResult ScheduledLayer =
                await BuildScheduledEntriesAsync(ActiveLocationId, PersistedEntries);
            DicomMwlPreset Preset = ConfigService.GetActiveDicomMwlPreset();
            // The key selector matches entries by SourceItemId, and sorting runs on the merged
            // result.
            return SortWorklistEntries(WorklistScheduleRules.Merge(
                ScheduledLayer.Entries,
                PersistedEntries,
                SourceItemId => SourceItemId?.SourceItemId,
                ResolvePresetMaxEntries(Preset)));
        }
    }
}
