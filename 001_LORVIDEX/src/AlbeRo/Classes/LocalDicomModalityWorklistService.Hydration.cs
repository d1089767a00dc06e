/*
 * Fills in incomplete worklist rows with full patient records, refreshes today's stored schedule
 * rows, keeps those rows in step with patient-cache changes, and loads the worklist feed a preset
 * names. Every fetch in one hydration pass draws on a single budget shared by three phases: the
 * first pass over the feed rows, the re-read of held charts whose identifier is shared, and the
 * refresh of stored rows. Held charts live in a cache that TryGetKeptChart, KeepChart and
 * ForgetChart work on; a patient-cache change drops that patient's chart. InitializeAsync readies
 * the store before subscribing to patient-cache changes.
 */
using LORVIDEX.Core.Scheduling;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        /// <summary>
        /// Returns the filtered feed list with rows replaced in place by full records; rows at or
        /// beyond the examined count come back as they arrived.
        /// </summary>
        private async Task<IReadOnlyList<Patient>> HydrateIncompleteSchedulePatientRecordsAsync(
            IReadOnlyList<Patient> patients,
            string activeLocationId)
        {
            // A null list counts as empty and null rows are dropped, so every index below refers
            // to this filtered list.
            var list = (patients ?? Array.Empty<Patient>()).Where(patient => patient != null).ToList();
            // For example, with MaxHydrationFetchesPerSync at 5 and _activeHydrationBudget at 8,
            // this pass may make 8 fetches in total across all three phases.
            var hydrationBudget = Math.Max(MaxHydrationFetchesPerSync, _activeHydrationBudget);
            var chartsRead = new HashSet<Guid>();
            // Holds the rows as the feed gave them, so the re-read phase can still reach a row's
            // feed patient after list[index] has been replaced.
            var feedPatients = new List<Patient>(list);
            var keptChartSwitchRows = new HashSet<int>();
            // The preset's entry limit caps how many rows are examined, and no row past it is
            // hydrated.
            var examined = Math.Min(list.Count, ResolvePresetMaxEntries(ConfigService.GetActiveDicomMwlPreset()));
            for (var index = 0; index < examined; index++)
            {
                var patient = list[index];
                // The Id keys the fetch and the chart cache, so a row without one cannot be
                // hydrated.
                if (patient.Id == Guid.Empty)
                {
                    continue;
                }

                if (WorklistScheduleRules.IsServeableIdentity(patient.EMRId) &&
                    WorklistScheduleRules.IsRealDob(patient.DOB))
                {
                    // A live, settled chart: gathering it again here would overwrite what the service resolved with whatever the worklist feed still happens to carry.
                    continue;
                }

                var keptChart = TryGetKeptChart(patient.Id);
                if (keptChart != null && !KeptChartMatchesFeed(patient, keptChart))
                {
                    // The held chart no longer matches the feed: drop it and fetch fresh instead.
                    ForgetChart(patient.Id);
                    keptChart = null;
                }

                var servedFromKeptChart = keptChart != null;
                var hydrated = keptChart;
                if (!servedFromKeptChart)
                {
                    // Once the budget is spent, this row keeps its feed data, but later rows may
                    // still be served from held charts, which cost no fetch.
                    if (hydrationBudget <= 0)
                    {
                        continue;
                    }

                    hydrationBudget--;
                    hydrated = await TryGetFullPatientRecordAsync(patient.Id);
                    // The result goes to KeepChart so a later sync can take it from
                    // TryGetKeptChart without spending a fetch.
                    KeepChart(hydrated);
                }

                if (hydrated != null)
                {
                    // Records each patient whose row now carries a full record; a failed re-read
                    // below takes its entry out again.
                    chartsRead.Add(patient.Id);
                    CarryImagingActivity(patient, hydrated);
                    list[index] = hydrated;
                    if (servedFromKeptChart)
                    {
                        // Only rows served from a held chart are checked below for a shared
                        // identifier.
                        keptChartSwitchRows.Add(index);
                    }
                }
            }

            // For example, if two examined rows with different Ids both carry EMRId "A", the set
            // for "A" holds two Ids, and any held-chart row among them is read again.
            if (keptChartSwitchRows.Count > 0)
            {
                // A held chart whose identifier is shared with another patient in the examined rows is read again.
                var emrIdToPatientIds = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
                foreach (var patient in list.Take(examined))
                {
                    var emrId = NormalizeText(patient?.EMRId);
                    if (emrId == null || patient.Id == Guid.Empty)
                    {
                        continue;
                    }

                    if (!emrIdToPatientIds.TryGetValue(emrId, out var ids))
                    {
                        ids = new HashSet<Guid>();
                        emrIdToPatientIds[emrId] = ids;
                    }
                    ids.Add(patient.Id);
                }

                foreach (var index in keptChartSwitchRows)
                {
                    // The identifier is taken from the row as it now stands, which for these rows
                    // is the held chart.
                    var emrId = NormalizeText(list[index]?.EMRId);
                    if (emrId == null || !emrIdToPatientIds.TryGetValue(emrId, out var sharingIds) || sharingIds.Count < 2)
                    {
                        continue;
                    }

                    // Drop the held chart first, so the fetch below goes to the service, then read the feed's own chart.
                    var slot = feedPatients[index];
                    ForgetChart(slot.Id);
                    Patient reread = null;
                    // With no budget left, the row falls back to its feed data and is reported as
                    // left out until the next sync.
                    if (hydrationBudget > 0)
                    {
                        hydrationBudget--;
                        reread = await TryGetFullPatientRecordAsync(slot.Id);
                        KeepChart(reread);
                    }

                    if (reread != null)
                    {
                        CarryImagingActivity(slot, reread);
                        list[index] = reread;
                    }
                    else
                    {
                        // The row now holds feed data, not a full record, so it must not be
                        // counted as a chart read.
                        chartsRead.Remove(slot.Id);
                        list[index] = slot;
                    }

                    await App.AppendSupportDiagnosticAsync(
                        "DicomMwl",
                        "stage=kept-chart-id-shared patientId=" + slot.Id.ToString("N") + (reread != null
                            ? " detail=read again, served as Unified says now"
                            : " detail=no read left this sync, left out until the next"));
                }
            }

            // Replaces the previous pass's set and does not add to it.
            _lastHydrationChartsRead = chartsRead;

            // A failure here is logged and the hydrated list is still returned.
            try
            {
                // Stored schedule rows whose patient is no longer among the gathered rows are refreshed from the full record, or removed when that record is hidden.
                var storedSchedule = await _store.GetActiveScheduleEntriesAsync(activeLocationId, DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                // Ids are written in "N" form, with no hyphens, and compared ignoring case, so
                // they can be matched against the stored PatientSourceId text.
                var survivingPatientIds = new HashSet<string>(
                    list.Where(patient => patient.Id != Guid.Empty).Select(patient => patient.Id.ToString("N")),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var entry in storedSchedule)
                {
                    var rawRowId = entry?.PatientSourceId;
                    var rowId = NormalizeText(rawRowId);
                    if (rowId == null || survivingPatientIds.Contains(rowId))
                    {
                        continue;
                    }
                    // Rows whose id is not a Guid are skipped, as is every remaining row once the
                    // budget is spent.
                    if (!Guid.TryParse(rowId, out var patientId) || hydrationBudget <= 0)
                    {
                        continue;
                    }
                    hydrationBudget--;
                    var stored = await TryGetFullPatientRecordAsync(patientId);
                    // If no record came back, the stored row is left as it is.
                    if (stored == null)
                    {
                        continue;
                    }
                    if (stored.IsHidden)
                    {
                        await _store.MarkScheduleEntriesRemovedForPatientAsync(rowId);
                        continue;
                    }
                    await _store.UpdateScheduleSnapshotForPatientAsync(rowId, SerializeSourcePayload(stored));
                }
            }
            catch (Exception refreshException)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    "stage=sync-schedule-hydration-warning detail=scheduled-patient-refresh-failed",
                    refreshException);
            }

            return list;
        }

        /// <summary>
        /// The store is initialized before the subscription is attached, so no change event reaches
        /// the handler before that first initialization.
        /// </summary>
        public async Task InitializeAsync()
        {
            await _store.InitializeAsync();
            AttachPatientCacheSubscription();
        }

        /// <summary>
        /// The chart is dropped before the try block, so it is dropped even when the store update
        /// below fails; errors inside the try are logged and not rethrown.
        /// </summary>
        private async void OnPatientCachePatientChanged(object sender, StorageMgr.PatientCacheChangedEventArgs args)
        {
            if (args == null || args.PatientId == Guid.Empty)
            {
                return;
            }

            // The next TryGetKeptChart must not read the chart the host just superseded.
            ForgetChart(args.PatientId);

            try
            {
                await _store.InitializeAsync();
                var patientId = args.PatientId.ToString("N");
                var stagedAuthoritative = args.AuthoritativePatient;
                // A visible authoritative patient replaces the stored snapshot; a missing or
                // hidden one marks the patient's rows removed, and a diagnostic is written only if
                // at least one row was marked.
                if (stagedAuthoritative != null && !stagedAuthoritative.IsHidden)
                {
                    await _store.UpdateScheduleSnapshotForPatientAsync(patientId, SerializeSourcePayload(stagedAuthoritative));
                }
                else
                {
                    var storedRemove = await _store.MarkScheduleEntriesRemovedForPatientAsync(patientId);
                    if (storedRemove > 0)
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "DicomMwl",
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "stage=schedule-entry-removed detail=patient-cache-invalidated patientId={0} removedCount={1}",
                                patientId,
                                storedRemove));
                    }
                }
                MarkCacheStale("patient-cache-changed", false);
            }
            catch (Exception refreshException)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    "stage=schedule-patient-cache-propagation-failed",
                    refreshException);
            }
        }

        /// <summary>
        /// The source kind "unified-patient-recent", matched ignoring case, reads recent activity
        /// and treats a null result as empty; any other kind reads today's patients, and both pass
        /// through the same preset filter.
        /// </summary>
        private async Task<IReadOnlyList<Patient>> LoadWorklistPatients(DicomMwlPreset preset)
        {
            var sourceKind = ResolvePresetSourceKind(preset);
            if (string.Equals(sourceKind, "unified-patient-recent", StringComparison.OrdinalIgnoreCase))
            {
                var recent = await ApiService.Instance.LoadRecentActivity();
                return FilterPatientsForPresetSource(sourceKind, recent == null ? new List<Patient>() : recent.ToList());
            }

            var patients = await ApiService.Instance.LoadTodaysPatientsAsync();
            return FilterPatientsForPresetSource(sourceKind, patients);
        }
    }
}
