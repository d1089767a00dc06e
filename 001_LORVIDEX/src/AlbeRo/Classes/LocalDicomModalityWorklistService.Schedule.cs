/*
 * Keeps a local schedule layer for the modality worklist. AddScheduleEntryAsync writes a patient
 * entry through _store for the active location and marks the cache stale at once.
 * BuildScheduledEntriesAsync then turns today's active entries into worklist entries, matching
 * them against feed entries by patient id, and records the patients it left out under
 * _leftOutLock. ClearCachedEntriesAsync empties the stored entries, RefreshInternalAsync only
 * reports the cached state without querying, and LimitServingEntriesForFeed dedupes and caps feed
 * entries; each store-using method initializes _store before its first read.
 */
using LORVIDEX.Core.Scheduling;
using AlbeRo.Entities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        /// <summary>
        /// Returns false for a null patient, an empty Guid id or an unresolved active location.
        /// Otherwise it returns true once the upsert completes, even when the store reports the
        /// entry as not activated.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> AddScheduleEntryAsync(Patient patient, string reason, string source, string createdBy)
        {
            if (patient is null || patient.Id == Guid.Empty)
            {
                return false;
            }

            // The store is initialized before the sync state is read.
            await _store.InitializeAsync().ConfigureAwait(false);
            AttachPatientCacheSubscription();

            var state = await _store.GetSyncStateAsync().ConfigureAwait(false);
            // With no usable location the entry cannot be tied to a site, so it is rejected and
            // only a diagnostic is written.
            var localId = ResolveActiveLocationId(state);
            if (string.IsNullOrWhiteSpace(localId))
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "stage=schedule-add-rejected detail=missing-active-location reason={0}",
                            SanitizeDiagnosticDetail(reason)));
                return false;
            }

            // ScheduledDate and ScheduledTime come from the local clock, while CreatedUtc uses
            // UTC. A local time of 14:05:09 gives ScheduledTime "140509", and Source falls back to
            // "manual" when it normalizes to null.
            var now = DateTime.Now;
            var entry = new WorklistScheduleEntry
            {
                EntryId = Guid.NewGuid().ToString("N"),
                LocationId = localId,
                PatientSourceId = patient.Id.ToString("N"),
                ScheduledDate = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                ScheduledTime = now.ToString("HHmmss", CultureInfo.InvariantCulture),
                Source = NormalizeText(source) ?? "manual",
                CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
                CreatedBy = NormalizeText(createdBy),
                PatientSnapshotJson = SerializeSourcePayload(patient),
            };

            var result = await _store.UpsertScheduleEntryAsync(entry).ConfigureAwait(false);
            // Telemetry is sent only for activated entries, but the diagnostic below is written
            // either way. The telemetry entry id prefers the id the store reports over the newly
            // generated one.
            if (result.Activated)
            {
                App.LogTelemetry(
                    "MwlScheduleEntryAdded",
                    properties: new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["source"] = entry.Source,
                        ["locationId"] = entry.LocationId,
                        ["patientId"] = entry.PatientSourceId,
                        ["entryId"] = result.EntryId ?? entry.EntryId,
                    });
            }

            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "stage=schedule-entry-added source={0} patientId={1} activated={2} detail=reason:{3}",
                        SanitizeDiagnosticDetail(entry.Source),
                        entry.PatientSourceId,
                        result.Activated,
                        SanitizeDiagnosticDetail(reason)));
            // Marking the cache stale immediately lets the next build pick up the new entry.
            MarkCacheStale("schedule-add", immediate: true);
            return true;
        }

        /// <summary>
        /// Returns an empty result with zero drops when the location is blank. If anything inside
        /// the try throws, the diagnostic is logged and the result stays empty, because Entries is
        /// assigned only after the loop. In that case _lastScheduledLeftOut keeps its previous
        /// value.
        /// </summary>
        private async System.Threading.Tasks.Task<ScheduledLayerResult> BuildScheduledEntriesAsync(
            string? activeLocationId,
            IReadOnlyList<LocalDicomModalityWorklistEntry>? feedEntries)
        {
            var result = new ScheduledLayerResult
            {
                Entries = Array.Empty<LocalDicomModalityWorklistEntry>(),
                DroppedShallowCount = 0,
            };

            if (string.IsNullOrWhiteSpace(activeLocationId))
            {
                return result;
            }

            // A local calendar date in yyyyMMdd form is passed to both the expiry step and the
            // active-entry query.
            var localDate = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            try
            {
                // Due entries are expired in the store before the active ones are read, so they
                // should not come back.
                await ExpireDueScheduleEntriesAsync(activeLocationId, localDate).ConfigureAwait(false);
                var scheduledEntries = await _store.GetActiveScheduleEntriesAsync(activeLocationId, localDate).ConfigureAwait(false);
                if (scheduledEntries.Count == 0)
                {
                    // With nothing scheduled, the left-out list is reset so callers do not see
                    // patients from an earlier build.
                    lock (_leftOutLock)
                    {
                        _lastScheduledLeftOut = Array.Empty<Patient>();
                    }

                    return result;
                }

                // The first feed entry for each normalized SourceItemId is kept, compared
                // case-insensitively. Later duplicates are ignored.
                var servingByPatientId = new Dictionary<string, LocalDicomModalityWorklistEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var servingEntry in feedEntries ?? Array.Empty<LocalDicomModalityWorklistEntry>())
                {
                    var patientId = NormalizeText(servingEntry?.SourceItemId);
                    if (patientId is not null && !servingByPatientId.ContainsKey(patientId))
                    {
                        servingByPatientId.Add(patientId, servingEntry);
                    }
                }

                // The host name serves as station AE title, with a fixed fallback. It is cut to 16
                // characters, the DICOM limit for AE titles.
                var stationAeTitle = LimitValue(NormalizeText(ConfigService.GetHostName()) ?? "DradeZa", 16);
                var entries = new List<LocalDicomModalityWorklistEntry>();
                var leftOut = new List<Patient>();
                var dropped = 0;

                foreach (var scheduled in scheduledEntries)
                {
                    // Expiry is checked again per entry against the same local date.
                    if (WorklistScheduleRules.IsExpired(scheduled, localDate))
                    {
                        continue;
                    }

                    // A patient who cannot be resolved counts as dropped but is not added to
                    // leftOut, since there is no Patient to record.
                    var patient = ResolveScheduledPatientIdentity(scheduled, servingByPatientId);
                    if (patient is null)
                    {
                        dropped++;
                        LogShallowWorklistDrop(scheduled.PatientSourceId, "no-identity", "scheduled");
                        continue;
                    }

                    // Hidden patients are skipped silently: they are neither counted as dropped
                    // nor left out.
                    if (patient.IsHidden)
                    {
                        continue;
                    }

                    // A resolved patient whose EMRId fails the serveable check is both counted as
                    // dropped and added to leftOut.
                    if (!WorklistScheduleRules.IsServeableIdentity(patient.EMRId))
                    {
                        dropped++;
                        leftOut.Add(patient);
                        LogShallowWorklistDrop(scheduled.PatientSourceId, "missing-mrn", "scheduled");
                        continue;
                    }

                    entries.Add(BuildScheduledWorklistEntry(scheduled, patient, activeLocationId, stationAeTitle));
                }

                result.Entries = entries;
                result.DroppedShallowCount = dropped;

                // The left-out list is replaced under the lock so that readers see either the
                // whole old list or the whole new one.
                lock (_leftOutLock)
                {
                    _lastScheduledLeftOut = leftOut;
                }
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    "stage=schedule-layer-failed detail=serving-feed-only",
                    ex);
            }

            return result;
        }

        /// <summary>
        /// Replaces the stored entries for the resolved location with an empty set under status
        /// "cleared". LastAttemptUtc is kept from the sync state, and the current UTC time is
        /// passed alongside it.
        /// </summary>
        public async System.Threading.Tasks.Task ClearCachedEntriesAsync(string reason)
        {
            await _store.InitializeAsync();
            var preset = ConfigService.GetActiveDicomMwlPreset();
            var state = await _store.GetSyncStateAsync();
            var now = DateTimeOffset.UtcNow.ToString("O");
            await _store.ReplaceEntriesAsync(
                    NormalizeText(state?.ActiveLocationId) ?? NormalizeText(App.aLocationId),
                    ResolvePresetSourceMode(preset),
                    BuildSourceDetail(preset),
                    Array.Empty<LocalDicomModalityWorklistEntry>(),
                    state?.LastAttemptUtc,
                    null,
                    null,
                    "cleared",
                    now);
            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "stage=cache-cleared detail=reason:{0}",
                    SanitizeDiagnosticDetail(reason)));
        }

        /// <summary>
        /// Does not query anything. It reads the preset and sync state and returns a cached result
        /// labelled "legacy-mwl-removed" for the location from the sync state, falling back to
        /// App.aLocationId.
        /// </summary>
        private async System.Threading.Tasks.Task<LocalDicomModalityWorklistSyncResult> RefreshInternalAsync(bool forceRefresh, string reason, int hydrationBudget)
        {
            await _store.InitializeAsync().ConfigureAwait(false);

            var preset = ConfigService.GetActiveDicomMwlPreset();
            var state = await _store.GetSyncStateAsync().ConfigureAwait(false);
            var activeLocationId = NormalizeText(state?.ActiveLocationId) ?? NormalizeText(App.aLocationId);
            return CachedResult(
                "legacy-mwl-removed",
                state?.LastAttemptUtc,
                activeLocationId,
                preset,
                "Legacy query:retrieve MWL querying is no longer used. Schedule entries from clinical orders and manual arrivals are read from the database.");
        }

        /// <summary>
        /// Walks the entries in order and keeps each one that passes every check. The checks are a
        /// first sighting of its source id, room under the total cap and the per-modality cap, an
        /// accession number not seen before, and a serveable identity. Returns an empty list for
        /// null input.
        /// </summary>
        private static List<LocalDicomModalityWorklistEntry> LimitServingEntriesForFeed(IEnumerable<LocalDicomModalityWorklistEntry>? entries)
        {
            var items = new List<LocalDicomModalityWorklistEntry>();
            if (entries is null)
            {
                return items;
            }

            var total = 0;
            var perModalityAccessions = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var seenAccessionNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenSourceItemIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // Entries without a SourceItemId are deduped by GetIdentityKey instead. The key is
                // recorded before the cap checks, so a repeat of a rejected entry is skipped too.
                var sourceId = NormalizeText(entry?.SourceItemId) ?? GetIdentityKey(entry);
                if (!seenSourceItemIds.Add(sourceId))
                {
                    continue;
                }

                if (total >= MaxServingEntriesTotal)
                {
                    continue;
                }

                // Modality is upper-cased, so "ct" and "CT" share one group. Entries without a
                // modality share the UnspecifiedEntryGroupKey group.
                var modality = NormalizeText(entry.Modality)?.ToUpperInvariant() ?? UnspecifiedEntryGroupKey;
                if (!perModalityAccessions.TryGetValue(modality, out var accessions))
                {
                    accessions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    perModalityAccessions.Add(modality, accessions);
                }

                // The per-modality cap counts accession numbers, so entries without one never fill
                // their modality's quota. They still count toward the total.
                if (accessions.Count >= MaxServingEntriesPerModality)
                {
                    continue;
                }

                var accessionNumber = NormalizeText(entry.AccessionNumber);
                // The accession number is marked as seen before the identity check, so a later
                // entry with the same accession is skipped even if this one is rejected.
                if (accessionNumber is not null && !seenAccessionNumbers.Add(accessionNumber))
                {
                    continue;
                }

                var patient = DicomTargetProvider.ToFhirPatient(entry);
                // When EMRId is null, the patient Id in "N" format is tested as the identity.
                if (WorklistScheduleRules.IsServeableIdentity(patient.EMRId ?? patient.Id.ToString("N")))
                {
                    items.Add(entry);
                    if (accessionNumber is not null)
                    {
                        accessions.Add(accessionNumber);
                    }
                    total++;
                }
            }

            return items;
        }

    }

    /// <summary>
    /// Holds whether an upsert activated the schedule entry and an entry id that may be null, in
    /// which case AddScheduleEntryAsync falls back to its own generated id.
    /// </summary>
    internal sealed record LocalDicomScheduleUpsertResult(bool Activated, string? EntryId);
}
