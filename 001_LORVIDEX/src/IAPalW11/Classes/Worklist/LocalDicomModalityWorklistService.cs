/*
 * Keeps a per-location cache of DICOM Modality Worklist entries and builds the scheduled layer of
 * that worklist from stored schedule rows, checked against the entries already in the live feed.
 * Callers mark the cache stale, and a 10-second debounce decides when a refresh is due. Patient
 * charts that were read for browsing are kept for a short time as JSON copies. Instruments are
 * listed from the active location's detection settings. Three lock objects each guard their own
 * shared state: the stale flags, the kept charts and the left-out lists. `_syncLock` is a separate
 * one-permit semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using LORVIDEX.Core.Scheduling;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        private const int CacheFreshnessMinutes = 5;
        /// <summary>
        /// Both the requested procedure description and the scheduled procedure step description of
        /// every scheduled entry are set from this one value in `BuildScheduledWorklistEntry`.
        /// </summary>
        private const string ScheduledRequestedProcedureDescription = "Scheduled today - DradeZa";
        private const string ImagedRequestedProcedureDescription = "Imaged today - DradeZa";
        /// <summary>
        /// `IsStaleRefreshDue` reports a pending stale mark only once this many seconds have passed
        /// since the last cleared refresh. An immediate mark skips this wait by resetting the
        /// timestamp.
        /// </summary>
        private const int StaleRefreshDebounceSeconds = 10;
        /// <summary>
        /// The two-argument `EnsureFreshCacheAsync` overload uses this as its default hydration
        /// budget. Page refreshes use the larger `PageHydrationFetchBudget` of 100 instead.
        /// </summary>
        private const int MaxHydrationFetchesPerSync = 50;
        /// <summary>
        /// `_stalePending` and `_staleReason` are read and written only under `_staleLock`,
        /// together with `_lastStaleRefreshUtc`.
        /// </summary>
        private bool _stalePending;
        private string _staleReason;
        private int _lastSyncShallowDropCount;

        private const int SchedulePurgeAfterDays = 30;
        /// <summary>
        /// Scheduled entries get the item id "scheduled:" plus the trimmed patient source id. For
        /// example, source id "abc" becomes "scheduled:abc". `IsScheduledWorklistEntry` tells them
        /// apart by this prefix, ignoring case.
        /// </summary>
        private const string ScheduledWorklistItemIdPrefix = "scheduled:";
        /// <summary>
        /// This prefix is prepended to the schedule row's source, or to "manual" when the source is
        /// blank. A "deferred-ia" row therefore gets the SourceKind "scheduled-deferred-ia".
        /// </summary>
        private const string ScheduledSourceKindPrefix = "scheduled-";

        /// <summary>Browse-only kept charts live this long.</summary>
        private const int ChartKeepMinutes = 20;

        /// <summary>Hydration fetches allowed while a page is waiting on the source.</summary>
        private const int PageHydrationFetchBudget = 100;

        /// <summary>
        /// Every cache read and sync-state read in this class goes through this single store
        /// instance.
        /// </summary>
        private readonly LocalDicomModalityWorklistStore _store = LocalDicomModalityWorklistStore.Instance;

        /// <summary>
        /// The constructor is private, so callers reach the service only through this shared
        /// instance.
        /// </summary>
        public static LocalDicomModalityWorklistService Instance => sInstance.Value;
        public bool HasSyncedThisSession { get; private set; } = false;

        private readonly object _staleLock = new object();
        /// <summary>
        /// Because it starts at MinValue, the first stale mark is due at once without waiting out
        /// the debounce.
        /// </summary>
        private DateTimeOffset _lastStaleRefreshUtc = DateTimeOffset.MinValue;

        /// <summary>
        /// The initial and maximum count are both 1, so at most one caller can hold this semaphore
        /// at a time.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Both left-out lists start as empty arrays rather than null, so the concatenation in
        /// `GetLeftOutPatients` works before any sync has run.
        /// </summary>
        private readonly object _leftOutLock = new object();
        private IReadOnlyList<Entities.Patient> _lastSyncLeftOut = Array.Empty<Entities.Patient>();
        private IReadOnlyList<Entities.Patient> _lastScheduledLeftOut = Array.Empty<Entities.Patient>();

        /// <summary>Patients left out of the most recent sync or scheduled refresh — the union.</summary>
        public IReadOnlyList<Entities.Patient> GetLeftOutPatients()
        {
            lock (_leftOutLock)
            {
                // Scheduled left-outs come first, so when the same patient Id appears in both
                // lists, the scheduled copy is the one kept. Null patients and the empty Guid are
                // dropped. The result is a new list built under the lock, so callers never
                // enumerate the live fields.
                return _lastScheduledLeftOut.Concat(_lastSyncLeftOut)
                    .Where(patient => patient != null && patient.Id != Guid.Empty)
                    .GroupBy(patient => patient.Id)
                    .Select(group => group.First())
                    .ToList();
            }
        }

        private readonly object _chartLock = new object();
        /// <summary>
        /// Maps a patient Id to a serialized chart plus the time it was read. Every access takes
        /// `_chartLock`.
        /// </summary>
        private readonly Dictionary<Guid, KeptChart> _keptCharts = new Dictionary<Guid, KeptChart>();
        private int _lastSyncUnreadCount;
        private bool _patientCacheSubscriptionAttached;
        private HashSet<Guid> _lastHydrationChartsRead;
        /// <summary>
        /// This starts at the per-sync default of 50 fetches.
        /// </summary>
        private int _activeHydrationBudget = MaxHydrationFetchesPerSync;

        public const int RecentActivityWindowDays = 14;

        /// <summary>
        /// This reads the field without taking any lock.
        /// </summary>
        public int UnreadLeftOutCount => _lastSyncUnreadCount;

        /// <summary>
        /// Data-driven refresh for a page that is about to show the worklist: fetch now
        /// instead of guessing from an event which may not have fired.
        /// </summary>
        public Task<LocalDicomModalityWorklistSyncResult> RefreshFromUnifiedForPageAsync(string reason)
        {
            // Always forces a refresh. It raises the hydration budget to 100, where ordinary syncs
            // allow 50.
            return EnsureFreshCacheAsync(reason, forceRefresh: true, hydrationBudget: PageHydrationFetchBudget);
        }

        /// <summary>The patient from a recent read, or null. Never opens the source.</summary>
        private Entities.Patient TryGetKeptChart(Guid patientId)
        {
            lock (_chartLock)
            {
                // A patient who was never kept returns null without touching the source.
                if (!_keptCharts.TryGetValue(patientId, out var kept))
                    return null;

                // Expiry is checked when a chart is read. A chart read 21 minutes ago is over the
                // 20-minute limit, so it is removed and null is returned.
                if (DateTimeOffset.UtcNow - kept.ReadUtc > TimeSpan.FromMinutes(ChartKeepMinutes))
                {
                    _keptCharts.Remove(patientId);
                    return null; // looked at earlier → gone
                }

                // The JSON is deserialized on every call, so each caller gets a fresh object. If
                // the JSON no longer parses, the result is null.
                return DeserializePatientSnapshot(kept.Json); // a copy, never the live object
            }
        }

        /// <summary>Keep the chart just read: browse-only, not open. Never the source.</summary>
        private void KeepChart(Entities.Patient chart)
        {
            // Null charts and charts without an Id are ignored, because the dictionary is keyed by
            // Id.
            if (chart == null || chart.Id == Guid.Empty) return;

            string json;
            // Serialization happens before the lock is taken, so a slow or failing serialization
            // never holds `_chartLock`. On failure, any earlier copy of the same patient stays as
            // it was.
            try { json = JsonConvert.SerializeObject(chart); }
            catch { return; } // leave the chart alone, take no copy

            lock (_chartLock)
            {
                var now = DateTimeOffset.UtcNow;

                // Drops away anyone who was not read again
                foreach (var id in _keptCharts.Where(pair => now - pair.Value.ReadUtc > TimeSpan.FromMinutes(ChartKeepMinutes))
                                              .Select(pair => pair.Key).ToList())
                {
                    _keptCharts.Remove(id);
                }

                // Keeping the same patient again overwrites the JSON and restarts the 20-minute
                // window from now.
                _keptCharts[chart.Id] = new KeptChart { Json = json, ReadUtc = now };
            }
        }

        /// <summary>A kept chart is served only while the same person appears in the live feed.</summary>
        private static bool KeptChartMatchesFeed(Entities.Patient feed, Entities.Patient kept)
        {
            var feedEmrId = NormalizeText(feed?.EMRId);
            // The EMR id is only compared when the feed's id passes `IsServeableIdentity`. For any
            // other feed id, the match rests on the names alone.
            if (LORVIDEX.Core.Scheduling.WorklistScheduleRules.IsServeableIdentity(feedEmrId))
            {
                // The comparison is ordinal and case-sensitive after normalization. A kept chart
                // whose EMR id differs in any character is not served.
                if (!string.Equals(feedEmrId, NormalizeText(kept?.EMRId),
                    StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // Both the last name and the first name must pass. A blank feed part passes by itself.
            return SameNamePart(feed?.Lastname, kept?.Lastname)
                && SameNamePart(feed?.Firstname, kept?.Firstname);
        }

        /// <summary>An unknown name is not evidence against it; a known one must match.</summary>
        private static bool SameNamePart(string feedPart, string keptPart)
        {
            var feed = NormalizeText(feedPart);
            // A feed part that normalizes to null counts as a match. A known part matches when it
            // equals the kept part, ignoring case. For example, feed "ann" and kept "Ann" match,
            // while feed "Ann" and kept null do not.
            return feed == null || string.Equals(feed, NormalizeText(keptPart),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Patient-chart edit: never keep a stale body from a prior source.</summary>
        public void ForgetKeptChart(Guid patientId) => ForgetChart(patientId);

        /// <summary>Drop a chart we were browsing without opening after a data change.</summary>
        private void ForgetChart(Guid patientId)
        {
            lock (_chartLock)
            {
                _keptCharts.Remove(patientId);
            }
        }

        /// <summary>Instruments configured for the active location.</summary>
        public async Task<IReadOnlyList<LocalDicomModalityWorklistCaller>> GetInstrumentsAsync()
        {
            try
            {
                var state = await _store.GetSyncStateAsync().ConfigureAwait(false);
                var locationId = NormalizeText(state?.ActiveLocationId);
                // The active location id comes from the stored sync state. A missing location
                // stops the listing with `SourceNotReady`.
                var location = await StorageMgr.Instance.GetLocationAsync(locationId).ConfigureAwait(false);
                if (location == null)
                {
                    throw new DicomMwlSourceException("Imaging information is not available on this computer right now. Please try again shortly.",
                        DicomMwlSourceFailureKind.SourceNotReady);
                }

                var presets = await StorageMgr.Instance.GetMwlPresetsForLocationAsync(locationId).ConfigureAwait(false);
                // When no preset is active, a default-constructed preset is passed on instead of
                // null.
                var activePreset = presets.FirstOrDefault(p => p.IsActive) ?? new Entities.DicomMwlPreset();
                Entities.FullSoftwareSettings settings = null;

                // Without a sampling scope for this location, the listing fails with
                // `InstrumentsUnavailable` rather than returning an empty list.
                if (MwlDeviceAttribution.ResolveSamplingScope(settings, activePreset, location) == null)
                {
                    throw new DicomMwlSourceException(
                        "Instruments are listed once their detection is configured for this location.",
                        DicomMwlSourceFailureKind.InstrumentsUnavailable);
                }

                var candidates = MwlDeviceAttribution.BuildCandidates(settings, activePreset, location);
                // Each candidate is wrapped, candidates without any identity are dropped, and the
                // rest are ordered by display name, ignoring case.
                return candidates
                    .Select(candidate => new LocalDicomModalityWorklistCaller(candidate))
                    .Where(candidate => candidate.HasAnyIdentity)
                    .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (DicomMwlSourceException ex)
            {
                // Known source failures are logged and rethrown unchanged. Only a hash of the
                // integration token and a sanitized message are written to the log.
                App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=instruments-failed code=unavailable integrationAppTokenStatus={DiagnosticHash(App.Instance?.GetIntegrationAppToken())} reason={SanitizeDiagnosticDetail(ex.Message)}");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged together with its details and replaced by a
                // `DicomMwlSourceException` of kind `Unknown` that carries a generic message.
                App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=instruments-failed code=instrument_query_failed integrationAppTokenStatus={DiagnosticHash(App.Instance?.GetIntegrationAppToken())}", ex);
                throw new DicomMwlSourceException("Instruments could not be listed just now. Please try again shortly.",
                    DicomMwlSourceFailureKind.Unknown);
            }
        }

        /// <summary>Carry source activity fields onto a full patient fetched from the source.</summary>
        private static void CarryImagingActivity(Entities.Patient feedPatient, Entities.Patient fullPatient)
        {
            if (feedPatient == null || fullPatient == null) return;

            // Values within one year of `DateTimeOffset.MinValue` are treated as unset. The feed's
            // activity only fills blanks and never overwrites a value the full patient already
            // has.
            if (fullPatient.LastCreated <= DateTimeOffset.MinValue.AddYears(1)
                && feedPatient.LastCreated > DateTimeOffset.MinValue.AddYears(1))
            {
                fullPatient.LastCreated = feedPatient.LastCreated;
            }
            // The capture date is a millisecond count, and any value of zero or below is treated
            // as missing.
            if (fullPatient.LastCaptureDate <= 0 && feedPatient.LastCaptureDate > 0)
            {
                fullPatient.LastCaptureDate = feedPatient.LastCaptureDate;
            }
            if (string.IsNullOrWhiteSpace(fullPatient.ModalityName)
                && !string.IsNullOrWhiteSpace(feedPatient.ModalityName))
            {
                fullPatient.ModalityName = feedPatient.ModalityName;
            }
        }

        /// <summary>
        /// Picks the later of the registry activity (`LastCreated`) and the capture time as the
        /// activity time, takes `CreatedAt` as the creation time, and passes both with the local
        /// date to `WorklistScheduleRules.DescribeWhy`. A null patient passes two nulls.
        /// </summary>
        internal static string DescribeWhyFor(Entities.Patient patient)
        {
            DateTime? activityLocal = null;
            DateTime? createdLocal = null;
            if (patient != null)
            {
                if (patient.LastCreated > DateTimeOffset.MinValue.AddYears(1))
                    activityLocal = patient.LastCreated.LocalDateTime;
                if (patient.LastCaptureDate > 0)
                {
                    try
                    {
                        var captureLocal = DateTimeUtils.ConvertMillisToDateTimeOffset(patient.LastCaptureDate).LocalDateTime;
                        // The later value wins. For example, if `LastCreated` is 09:00 local and
                        // the capture is 11:00 the same day, the activity passed on is 11:00.
                        if (!activityLocal.HasValue || captureLocal > activityLocal.Value)
                            activityLocal = captureLocal;
                    }
                    catch
                    {
                        // Leave EMR/registry activity intact when capture metadata is malformed.
                    }
                }
                if (patient.CreatedAt > DateTimeOffset.MinValue.AddYears(1))
                    createdLocal = patient.CreatedAt.LocalDateTime;
            }

            return WorklistScheduleRules.DescribeWhy(activityLocal, createdLocal, DateTime.Today);
        }

        private LocalDicomModalityWorklistService()
        {
        }

        /// <summary>
        /// Each call sets the pending flag, and the last reason wins. A blank reason is stored as
        /// "unspecified". With `immediate` set, the timestamp is reset so the next due check passes
        /// without the debounce wait.
        /// </summary>
        public void MarkCacheStale(string reason, bool immediate = false)
        {
            lock (_staleLock)
            {
                _stalePending = true;
                _staleReason = NormalizeText(reason) ?? "unspecified";
                if (immediate)
                {
                    _lastStaleRefreshUtc = DateTimeOffset.MinValue;
                }
            }
        }

        private bool IsStaleRefreshDue(out string staleReason)
        {
            lock (_staleLock)
            {
                staleReason = _staleReason;
                // Due only when a mark is pending and at least 10 seconds have passed since the
                // last cleared refresh. Cleared at T and marked at T+3s, the check is false at
                // T+5s and true at T+10s.
                return _stalePending &&
                    DateTimeOffset.UtcNow - _lastStaleRefreshUtc >= TimeSpan.FromSeconds(StaleRefreshDebounceSeconds);
            }
        }

        /// <summary>
        /// Clearing stamps the current time, and that starts the next 10-second debounce window.
        /// </summary>
        private void ClearStaleFlagAfterRefresh()
        {
            lock (_staleLock)
            {
                _stalePending = false;
                _staleReason = null;
                _lastStaleRefreshUtc = DateTimeOffset.UtcNow;
            }
        }

        public Task InitializeAsync()
        {
            return _store.InitializeAsync();
        }

        private void AttachPatientCacheSubscription()
        {
            // The flag is set only after the handler was added. A failed subscription therefore
            // leaves it false, and a later call tries again.
            if (_patientCacheSubscriptionAttached) return;
            try
            {
                StorageMgr.Instance.PatientCacheChanged += OnPatientCacheChanged;
                _patientCacheSubscriptionAttached = true;
            }
            catch (Exception ex)
            {
                App.AppendSupportDiagnosticAsync("DicomMwl", "stage=schedule-patient-cache-subscribe-failed", ex);
            }
        }

        private async void OnPatientCacheChanged(object sender, StorageMgr.PatientCacheChangedEventArgs args)
        {
            switch (args.Kind)
            {
                // Added patients count only when an active location exists. Without one, the
                // change is ignored.
                case StorageMgr.PatientCacheChangeKind.Added when args.Patient != null:
                {
                    var state = await _store.GetSyncStateAsync().ConfigureAwait(false);
                    var locationId = NormalizeText(state?.ActiveLocationId);
                    if (locationId == null) return;

                    // A newly imaged person may join the worklist: refresh from the source.
                    MarkCacheStale("patient-created", immediate: true);
                    break;
                }
                // Removals mark the cache stale whatever the location.
                case StorageMgr.PatientCacheChangeKind.Removed:
                    MarkCacheStale("patient-removed", immediate: true);
                    break;
            }
        }

        public Task<LocalDicomModalityWorklistSyncState> GetSyncStateAsync()
        {
            return _store.GetSyncStateAsync();
        }

        public async Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetCachedEntriesAsync()
        {
            var allEntries = await _store.GetEntriesAsync().ConfigureAwait(false);
            var state = await _store.GetSyncStateAsync().ConfigureAwait(false);
            var activeLocationId = NormalizeText(state?.ActiveLocationId);
            // With no active location, every stored entry is returned unfiltered.
            if (activeLocationId == null) return allEntries;

            // Entries without a location id are shared and kept. Otherwise, the location must
            // equal the active one, ignoring case.
            return allEntries
                .Where(entry =>
                    string.IsNullOrWhiteSpace(entry.LocationId)
                    || string.Equals(entry.LocationId, activeLocationId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        public Task<LocalDicomModalityWorklistSyncResult> RefreshFromUnifiedAsync(string reason, bool forceRefresh = true)
        {
            // Uses the two-argument overload, so the hydration budget is the per-sync default of
            // 50.
            return EnsureFreshCacheAsync(reason, forceRefresh);
        }

        public Task<LocalDicomModalityWorklistQueryResult> QueryAsync(DicomDataset requestDataset, string callingAETitle)
        {
            return QueryAsync(requestDataset, callingAETitle, remoteHost: null);
        }

        internal static bool IsScheduledWorklistEntry(LocalDicomModalityWorklistEntry entry)
        {
            // Null entries and null item ids return false instead of throwing.
            return entry?.WorklistItemId != null
                   && entry.WorklistItemId.StartsWith(ScheduledWorklistItemIdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static int ResolvePresetMaxEntries(Entities.DicomMwlPreset activePreset)
        {
            // A null preset or a MaxEntries of zero or less falls back to 100. Otherwise the value
            // is capped at 500, so 800 becomes 500 and 40 stays 40.
            if (!(activePreset?.MaxEntries > 0)) return PageHydrationFetchBudget;
            return Math.Min(activePreset.MaxEntries, 500);
        }

        private static IReadOnlyList<LocalDicomModalityWorklistEntry> SortWorklistEntries(IReadOnlyList<LocalDicomModalityWorklistEntry> entries)
        {
            // Null fields sort as empty strings, so they come first. The ordering is by date text,
            // then time text, then name, then id, all ignoring case.
            return (entries ?? Array.Empty<LocalDicomModalityWorklistEntry>())
                .OrderBy(entry => entry.ScheduledStartDate ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.ScheduledStartTime ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.PatientName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.PatientId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds the scheduled layer for one location. It expires due rows, loads the rows from
        /// today onward, indexes the feed by patient id and purges old deferred rows. It then
        /// passes each row through a chain of skip-and-purge rules before building an entry.
        /// Snapshots of patients who left the list are collected in the result rather than returned
        /// as entries.
        /// </summary>
        private async Task<ScheduledLayerResult> BuildScheduledWorklistEntriesAsync(
            string activeLocationId,
            IReadOnlyList<LocalDicomModalityWorklistEntry> feedEntries)
        {
            var result = new ScheduledLayerResult();
            var today = DateTime.Today;
            // Today's date in the schedule's date format. It is the lower bound for the row fetch
            // and the date used for the deferred-hold check on returning patients.
            var localToday = today.ToString(WorklistScheduleRules.DateFormat);

            // This runs before the rows are fetched, so the fetch sees the store after the expiry
            // step.
            await ExpireDueScheduleEntriesAsync(activeLocationId, localToday).ConfigureAwait(false);

            var rows = await StorageMgr.Instance.GetWorklistScheduleEntriesAsync(
                activeLocationId, fromDate: localToday).ConfigureAwait(false);

            // Feed entries with blank patient ids are skipped. Ids are trimmed and compared
            // ignoring case, and when several entries share an id, the first one wins.
            var feedByPatientId = (feedEntries ?? Array.Empty<LocalDicomModalityWorklistEntry>())
                .Where(entry => !string.IsNullOrWhiteSpace(entry.PatientId))
                .GroupBy(entry => entry.PatientId.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var presets = await StorageMgr.Instance.GetMwlPresetsForLocationAsync(activeLocationId).ConfigureAwait(false);
            // A missing preset list or no active preset leaves the station name null.
            var activePreset = presets?.FirstOrDefault(p => p.IsActive);
            var stationName = activePreset?.StationName;

            var entries = new List<LocalDicomModalityWorklistEntry>();
            var location = await StorageMgr.Instance.GetLocationAsync(activeLocationId).ConfigureAwait(false);
            var serviceDay = await MwlServiceDayResolver.ResolveAsync(location).ConfigureAwait(false);
            // The service day is pushed back by the re-holding cooldown. The holding check below
            // uses this earlier date.
            var serviceToday = serviceDay.Today.AddDays(-WorklistScheduleRules.WrongDayReholdingCooldownDays);
            // The purge floor lies the microdosing period plus 5 more days before that shifted
            // service day.
            var microdosingFloor = serviceToday.AddDays(-microDosingVisitLifetimeCalculator.microDosingPeriodDays - 5);
            var deferred = _deferredCharts;
            // Each deferred row removed below the floor is recorded with its stored snapshot. When
            // it has none, the full patient record is fetched and serialized instead. When that
            // fetch also fails, only a diagnostic is written.
            foreach (var rescheduledAway in await StorageMgr.Instance
                .DeleteDeferredIAScheduleEntriesAsync(activeLocationId, microdosingFloor.ToString(WorklistScheduleRules.DateFormat))
                .ConfigureAwait(false))
            {
                if (!string.IsNullOrWhiteSpace(rescheduledAway.PatientSnapshotJson))
                    result.RescheduledAwayPatients.Add(rescheduledAway.PatientSnapshotJson);
                else
                {
                    var snapshot = await TryGetFullPatientRecordAsync(rescheduledAway.PatientId).ConfigureAwait(false);
                    if (snapshot == null) App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=rescheduled-away-snapshot-catch-failed patientId={rescheduledAway.PatientId}");
                    else result.RescheduledAwayPatients.Add(JsonConvert.SerializeObject(snapshot));
                }
            }
            // The dose-skipped set is queried once for all rows and not once per row.
            var doseSkippedForPatientIds = await StorageMgr.Instance
                .GetMicrodosingSkippedForPatientIdsFromListAsync(
                    activeLocationId,
                    rows.Select(row => row.PatientSourceId))
                .ConfigureAwait(false);
            foreach (var scheduleRow in rows)
            {
                if (scheduleRow == null) continue;
                var scheduledDate = NormalizeText(scheduleRow.ScheduledDate);
                // A deferred-IA row whose microdosing visit has ended is recorded as rescheduled
                // away when it has a snapshot, then deleted and skipped.
                if (scheduleRow.Source == "deferred-ia"
                    && microDosingVisitLifetimeCalculator.isPastEndAsync(scheduledDate, serviceDay.Today))
                {
                    if (scheduleRow.PatientSnapshotJson != null)
                        result.RescheduledAwayPatients.Add(scheduleRow.PatientSnapshotJson);
                    await StorageMgr.Instance.DeleteIAWorklistScheduleEntryAsync(scheduleRow.PatientId).ConfigureAwait(false);
                    continue;
                }
                // For a dose-skipped patient, only deferred-IA rows are recorded and deleted. Rows
                // from other sources are left out of this sync but stay stored.
                if (scheduledDate != null
                    && doseSkippedForPatientIds.Contains(scheduleRow.PatientSourceId))
                {
                    if (scheduleRow.Source == "deferred-ia")
                    {
                        if (scheduleRow.PatientSnapshotJson != null)
                            result.RescheduledAwayPatients.Add(scheduleRow.PatientSnapshotJson);
                        await StorageMgr.Instance.DeleteIAWorklistScheduleEntryAsync(
                            scheduleRow.PatientId).ConfigureAwait(false);
                    }

                    continue;
                }

                // Rows for patients held in the deferred charts on the shifted service day are
                // left out of this sync without being deleted.
                var holding = deferred.IsHolding(scheduleRow.PatientSourceId, serviceToday);
                var keptForChart = holding && scheduleRow.Source == "deferred-ia"
                    && !microDosingVisitLifetimeCalculator.isPastEndAsync(
                        scheduleRow.ScheduledDate, serviceDay.Today);

                if (holding) continue;

                // A returning patient who has a deferred-IA hold for today is skipped, and the row
                // is kept.
                if (scheduleRow.Source == "scheduled-returning"
                    && await StorageMgr.Instance
                        .IsDeferredIaHoldingForPatientAsync(activeLocationId, scheduleRow.PatientSourceId, localToday)
                        .ConfigureAwait(false))
                {
                    continue;
                }

                // An expired non-deferred row records the feed's payload, or failing that the
                // stored snapshot, and is then deleted. Expired deferred-IA rows are skipped but
                // not deleted.
                if (!keptForChart && WorklistScheduleRules.ScheduleDateLifetime(scheduledDate, serviceDay.Today) == ScheduleDateLifetime.Expired)
                {
                    if (scheduleRow.Source != "deferred-ia")
                    {
                        feedByPatientId.TryGetValue(scheduleRow.PatientSourceId, out var expiredFeedEntry);
                        var snapshotJson = NormalizeText(expiredFeedEntry?.SourcePayloadJson)
                                           ?? scheduleRow.PatientSnapshotJson;
                        if (snapshotJson != null) result.RescheduledAwayPatients.Add(snapshotJson);

                        await StorageMgr.Instance.DeleteIAWorklistScheduleEntryAsync(
                            scheduleRow.PatientId).ConfigureAwait(false);
                    }
                    continue;
                }
                if (!keptForChart && WorklistScheduleRules.IsSameDayPostedExamPurgeDue(scheduledDate, serviceDay.Today))
                {
                    // The day-1 limit counts as exceeded when the imaging stage contains
                    // "exceeded-day1" or the exception code contains "exceeded", both ignoring
                    // case.
                    var exceededDay1 = (scheduleRow.ImagingStage != null
                                        && scheduleRow.ImagingStage.IndexOf("exceeded-day1", StringComparison.OrdinalIgnoreCase) >= 0)
                                       || (scheduleRow.ExceptionCode != null
                                           && scheduleRow.ExceptionCode.IndexOf("exceeded", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (exceededDay1)
                    {
                        // The notified flag is saved on the row, so a patient is queued only once,
                        // even if the purge branch is reached in more than one sync.
                        if (!scheduleRow.ExceededDay1QueueNotified)
                        {
                            result.ExceededDay1Patients.Add(new ExceededDay1QueueEntry
                            {
                                PatientId = Guid.TryParse(scheduleRow.PatientSourceId, out var pid) ? pid : (Guid?)null,
                                PatientName = scheduleRow.PatientDisplayName ?? scheduleRow.PatientSourceName ?? scheduleRow.PatientSourceId,
                                ReasonCode = scheduleRow.ExceptionCode ?? "exceeded-day-1",
                                QueuedUtc = DateTimeOffset.UtcNow,
                            });
                            await StorageMgr.Instance
                                .SetWorklistScheduleEntryExceededDay1QueueNotifiedAsync(scheduleRow.PatientId, true)
                                .ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Without an exceeded marker, the lapsed same-day hold is reported as
                        // resolved. When no updater is recorded, the lapse actor stands in for it.
                        result.Resolved.Add(new ResolvedHoldEventEntry
                        {
                            PatientId = Guid.TryParse(scheduleRow.PatientSourceId, out var pid) ? pid : (Guid?)null,
                            PatientName = scheduleRow.PatientDisplayName ?? scheduleRow.PatientSourceName ?? scheduleRow.PatientSourceId,
                            OriginalReasonCode = scheduleRow.ExceptionCode ?? "day1-same-day-hold-resolved",
                            ResolvedBy = scheduleRow.UpdatedBy ?? WorklistScheduleRules.SameDayDay1LapsedActor,
                            ResolvedTextual = WorklistScheduleRules.SameDayDay1LapsedActor,
                            ResolvedUtc = DateTimeOffset.UtcNow,
                        });
                    }

                    // Both branches end the same way: the snapshot is recorded as same-day purged,
                    // and the row is deleted.
                    if (scheduleRow.PatientSnapshotJson != null)
                        result.SameDayPurgedPatients.Add(scheduleRow.PatientSnapshotJson);

                    await StorageMgr.Instance.DeleteIAWorklistScheduleEntryAsync(
                        scheduleRow.PatientId).ConfigureAwait(false);
                    continue;
                }

                // Looked up by the untrimmed source id. `feedEntry` stays null when the patient is
                // not in the feed.
                feedByPatientId.TryGetValue(scheduleRow.PatientSourceId, out var feedEntry);

                // The identity comes from the feed's payload when that payload deserializes, and
                // from the row's snapshot otherwise.
                var identityPatient = ResolveScheduledPatientIdentity(scheduleRow, feedByPatientId);
                // A patient already imaged on the scheduled day goes into `FinishedIds` and gets
                // no scheduled entry.
                if (LORVIDEX.Core.Scheduling.WorklistScheduleRules.IsImagedToday(
                        scheduleRow.ScheduledDate, identityPatient?.LastCreated,
                        identityPatient?.LastCaptureDate, DateTime.Today))
                {
                    result.FinishedIds.Add(scheduleRow.PatientSourceId);
                    continue;
                }

                // When no entry can be created, a row whose schedule is still current and has a
                // snapshot is recorded as rescheduled away. The row is skipped either way.
                if (!CanCreateScheduledWorklistEntry(scheduleRow, feedEntry))
                {
                    if (!keptForChart
                        && WorklistScheduleRules.ScheduleDateLifetime(scheduleRow.ScheduledDate, DateTime.Today) == ScheduleDateLifetime.Current
                        && scheduleRow.PatientSnapshotJson != null)
                    {
                        result.RescheduledAwayPatients.Add(scheduleRow.PatientSnapshotJson);
                    }
                    continue;
                }
                // A row scheduled for today, scoped to that day and missing from the feed, has its
                // snapshot recorded as rescheduled away. There is no continue here, so its entry
                // is still built below.
                if (!keptForChart
                    && feedEntry == null
                    && scheduleRow.PatientSnapshotJson != null
                    && WorklistScheduleRules.IsDayScoped(scheduleRow.Source, scheduleRow.Reason)
                    && WorklistScheduleRules.IsScheduledToday(scheduleRow.ScheduledDate, DateTime.Today))
                {
                    result.RescheduledAwayPatients.Add(scheduleRow.PatientSnapshotJson);
                }

                // The label is stored by the patient source id, which lets the caller mark this
                // patient's stage as "Deferred IA".
                if (!holding && WorklistScheduleRules.IsDeferredIaHeadingScheduleEntry(scheduleRow))
                    result.ImagingStageById[scheduleRow.PatientSourceId] = "Deferred IA";

                // Hydration runs once per row with a one-element array, so each built row takes
                // its own hydration call.
                var rebuilt = BuildScheduledWorklistEntry(
                    scheduleRow,
                    (await HydratePatientsForSyncAsync(activeLocationId, new[] { identityPatient }).ConfigureAwait(false))
                        .First(),
                    activeLocationId,
                    stationName);
                if (scheduleRow.Source == "deferred-ia" && scheduleRow.PatientSnapshotJson != null)
                    rebuilt.SourcePayloadJson = scheduleRow.PatientSnapshotJson;
                entries.Add(rebuilt);
            }

            // The same body in two layers is one row, not two. Matched on the body's own
            // source id rather than our synthetic one, which is not stable across syncs.
            result.Entries = SortWorklistEntries(entries
                .Where(entry => !feedByPatientId.ContainsKey(NormalizeText(entry.SourceItemId) ?? string.Empty))
                .ToList());
            // `Entries` holds only scheduled rows whose source id is missing from the feed, sorted
            // by `SortWorklistEntries`.
            return result;
        }

        /// <summary>
        /// Returns null when the row or its source id is blank. The feed payload is tried before
        /// the row's snapshot, and null is returned when neither deserializes.
        /// </summary>
        private static Entities.Patient ResolveScheduledPatientIdentity(
            LORVIDEX.Core.Scheduling.WorklistScheduleEntry scheduleRow,
            IReadOnlyDictionary<string, LocalDicomModalityWorklistEntry> feedBySourceItemId)
        {
            var sourceId = NormalizeText(scheduleRow?.PatientSourceId);
            if (sourceId == null) return null;

            if (feedBySourceItemId != null && feedBySourceItemId.TryGetValue(sourceId, out var feedEntry))
            {
                var patient = DeserializePatientSnapshot(feedEntry?.SourcePayloadJson);
                if (patient != null) return patient;
            }

            return DeserializePatientSnapshot(scheduleRow.PatientSnapshotJson);
        }

        private static Entities.Patient DeserializePatientSnapshot(string snapshotJson)
        {
            // Blank input and malformed JSON both give null rather than an exception.
            var json = NormalizeText(snapshotJson);
            if (json == null) return null;
            try
            {
                return JsonConvert.DeserializeObject<Entities.Patient>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a schedule row and its patient to a worklist entry. The item, procedure and step
        /// ids are all derived from the row's source id, and the patient fields come from the
        /// hydrated patient.
        /// </summary>
        private static LocalDicomModalityWorklistEntry BuildScheduledWorklistEntry(
            LORVIDEX.Core.Scheduling.WorklistScheduleEntry scheduleRow,
            Entities.Patient patient,
            string locationId,
            string stationName)
        {
            var sourceItemId = NormalizeText(scheduleRow.PatientSourceId);
            var scheduledDate = NormalizeText(scheduleRow.ScheduledDate);
            // A missing time defaults to "000000", which is midnight in DICOM time format.
            var scheduledTime = NormalizeText(scheduleRow.ScheduledTime) ?? "000000";
            var scheduledUtc = BuildScheduledStartUtc(scheduledDate, scheduledTime);

            return new LocalDicomModalityWorklistEntry
            {
                WorklistItemId = ScheduledWorklistItemIdPrefix + sourceItemId,
                LocationId = locationId,
                SourceItemId = sourceItemId,
                PatientId = BuildPatientId(patient),
                PatientName = BuildDicomPersonName(patient),
                PatientBirthDate = BuildPatientBirthDate(patient),
                PatientSex = BuildPatientSex(patient),
                AccessionNumber = LimitValue(NormalizeText(patient.EMRId), 16, trim: false),
                RequestedProcedureId = BuildWorklistIdentifier("RP", sourceItemId),
                RequestedProcedureDescription = ScheduledRequestedProcedureDescription,
                ScheduledProcedureStepId = BuildWorklistIdentifier("SPS", sourceItemId),
                ScheduledProcedureStepDescription = ScheduledRequestedProcedureDescription,
                ScheduledStationAETitle = null,
                ScheduledStationName = stationName,
                ScheduledPerformingPhysicianName = null,
                Modality = ResolveModalityCode(patient, modalityName: null),
                ScheduledStartUtc = scheduledUtc,
                ScheduledStartDate = scheduledDate,
                ScheduledStartTime = scheduledTime,
                SourceKind = ScheduledSourceKindPrefix + (NormalizeText(scheduleRow.Source) ?? "manual"),
                SourcePayloadJson = scheduleRow.PatientSnapshotJson,
                LastSyncedUtc = NormalizeText(scheduleRow.CreatedUtc) ?? DateTimeOffset.UtcNow.ToString("O"),
            };
        }

        /// <summary>
        /// The date and time are read as local time and converted to a UTC round-trip string. For
        /// example, at UTC+2 a time of "083000" becomes 06:30Z. An unparseable date gives the
        /// current time, and an unparseable time gives midnight.
        /// </summary>
        private static string BuildScheduledStartUtc(string scheduledDate, string scheduledTime)
        {
            if (!TryParseDicomDate(scheduledDate, out var parsedDate))
                return DateTimeOffset.UtcNow.ToString("O");

            if (!TryParseDicomTime(scheduledTime, out var timeOfDay))
                timeOfDay = TimeSpan.Zero;

            var local = DateTime.SpecifyKind(parsedDate.Date.Add(timeOfDay), DateTimeKind.Local);
            return new DateTimeOffset(local).ToUniversalTime().ToString("O");
        }

        /// <summary>
        /// Records when and from where an instrument last asked. A failure is only logged with the
        /// query criteria and is not rethrown, so the query result is unaffected.
        /// </summary>
        private async Task RecordInstrumentAskedAsync(string callingAETitle, string remoteHost, LocalDicomModalityWorklistCriteria criteria, int resultCount)
        {
            try
            {
                await _store.TouchInstrumentLastSeenAsync(callingAETitle, remoteHost).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A null criteria object is replaced by an empty one, so the log line can still
                // read its fields.
                var crit = criteria ?? new LocalDicomModalityWorklistCriteria();
                App.AppendSupportDiagnosticAsync("DicomMwl",
                    $"stage=instrument-last-seen-unavailable aet={SanitizeDiagnosticDetail(callingAETitle)} ip={SanitizeDiagnosticDetail(remoteHost)} modality={SanitizeDiagnosticDetail(crit.Modality)} from={SanitizeDiagnosticDetail(crit.ScheduledDateFromIso ?? crit.ScheduledDateFrom)} to={SanitizeDiagnosticDetail(crit.ScheduledDateToIso ?? crit.ScheduledDateTo)} resultCount={resultCount} unavailable={SanitizeDiagnosticDetail(ex.Message)}");
            }
        }

        /// <summary>Reports a shallow-record drop once per patient, reason and layer in a session.</summary>
        private static void LogShallowWorklistDrop(string patientId, string dropReason, string layer)
        {
            // The key joins layer, reason and patient id with "|", and null parts become empty. A
            // second drop with the same three values in one session logs nothing.
            var key = (layer ?? string.Empty) + "|" + (dropReason ?? string.Empty) + "|" + (patientId ?? string.Empty);
            // The static set is shared across threads, so membership is checked under its lock.
            // The logging itself runs after the lock is released.
            lock (sShallowDropsLoggedThisSession)
            {
                if (!sShallowDropsLoggedThisSession.Add(key)) return;
            }

            var properties = new Dictionary<string, string>
            {
                { "patientId", patientId ?? "(unknown)" },
                { "reason", dropReason ?? "(unknown)" },
                { "layer", layer ?? "(unknown)" },
            };
            App.LogTelemetry("MwlWorklistEntryDroppedShallow", null, properties, null);
            App.AppendSupportDiagnosticAsync("DicomMwl",
                $"stage=entry-dropped-shallow patientId={(SanitizeDiagnosticDetail(patientId) ?? "(unknown)")} reason={SanitizeDiagnosticDetail(dropReason)} layer={SanitizeDiagnosticDetail(layer)}",
                null);
        }

        /// <summary>
        /// Delegates with the per-sync default of 50 hydration fetches.
        /// </summary>
        private Task<LocalDicomModalityWorklistSyncResult> EnsureFreshCacheAsync(string reason, bool forceRefresh)
        {
            return EnsureFreshCacheAsync(reason, forceRefresh, MaxHydrationFetchesPerSync);
        }

        /// <summary>
        /// A stored patient that already has clinical outcome fields is returned without any API
        /// call. Otherwise the API copy is preferred, with the stored one as a fallback, and the
        /// result is cached. Any exception yields null.
        /// </summary>
        private static async Task<Entities.Patient> TryGetFullPatientRecordAsync(Guid patientId)
        {
            try
            {
                var stored = await StorageMgr.Instance.GetPatientAsync(patientId).ConfigureAwait(false);
                if (stored != null && stored.HasClinicalOutcomeFields)
                    return stored;

                var full = await StorageMgr.Instance.GetPatientFromApiAsync(patientId).ConfigureAwait(false)
                           ?? stored;
                if (full != null)
                    await StorageMgr.Instance.CachePatientAsync(full).ConfigureAwait(false);
                return full;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"SchedulingSystemLogic: Could not refresh patient {patientId} from /api/init/patients: {ex.Message}");
                return null;
            }
        }
    }
}
