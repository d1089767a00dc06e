// The worklist service's base piece (instance, cache freshness, sync state, C-FIND answer, kept charts, instrument
// callers), carried from IAPalW11/Classes/Worklist/LocalDicomModalityWorklistService.cs, which is out of the build,
// but for GetCachedEntriesAsync, which nothing calls, with these changes: GetInstrumentsAsync reads the store's callers, OnPatientCacheChanged is rewritten,
// AttachPatientCacheSubscription also subscribes OnPatientCachePatientChanged, TryGetFullPatientRecordAsync passes
// GetPatientAsync(id, false), and QueryAsync passes (callingAETitle, requestDataset) in the order its other overload takes. That file's
// BuildScheduledWorklistEntriesAsync reads a microdosing schedule store that exists nowhere; its first-commit callers now
// call this version's scheduled layer, BuildScheduledEntriesAsync (DradeZa/Classes/LocalDicomModalityWorklistService.cs).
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
        private const string ScheduledRequestedProcedureDescription = "Scheduled today - DradeZa";
        private const string ImagedRequestedProcedureDescription = "Imaged today - DradeZa";
        private const int StaleRefreshDebounceSeconds = 10;
        private const int MaxHydrationFetchesPerSync = 50;
        private bool _stalePending;
        private string _staleReason;
        private int _lastSyncShallowDropCount;

        private const int SchedulePurgeAfterDays = 30;
        private const string ScheduledWorklistItemIdPrefix = "scheduled:";
        private const string ScheduledSourceKindPrefix = "scheduled-";

        /// <summary>Browse-only kept charts live this long.</summary>
        private const int ChartKeepMinutes = 20;

        /// <summary>Hydration fetches allowed while a page is waiting on the source.</summary>
        private const int PageHydrationFetchBudget = 100;

        private readonly LocalDicomModalityWorklistStore _store = LocalDicomModalityWorklistStore.Instance;

        public static LocalDicomModalityWorklistService Instance => sInstance.Value;
        public bool HasSyncedThisSession { get; private set; } = false;

        private readonly object _staleLock = new object();
        private DateTimeOffset _lastStaleRefreshUtc = DateTimeOffset.MinValue;

        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);

        private readonly object _leftOutLock = new object();
        private IReadOnlyList<Entities.Patient> _lastSyncLeftOut = Array.Empty<Entities.Patient>();
        private IReadOnlyList<Entities.Patient> _lastScheduledLeftOut = Array.Empty<Entities.Patient>();

        /// <summary>Patients left out of the most recent sync or scheduled refresh — the union.</summary>
        public IReadOnlyList<Entities.Patient> GetLeftOutPatients()
        {
            lock (_leftOutLock)
            {
                return _lastScheduledLeftOut.Concat(_lastSyncLeftOut)
                    .Where(patient => patient != null && patient.Id != Guid.Empty)
                    .GroupBy(patient => patient.Id)
                    .Select(group => group.First())
                    .ToList();
            }
        }

        private readonly object _chartLock = new object();
        private readonly Dictionary<Guid, KeptChart> _keptCharts = new Dictionary<Guid, KeptChart>();
        private int _lastSyncUnreadCount;
        private bool _patientCacheSubscriptionAttached;
        private HashSet<Guid> _lastHydrationChartsRead;
        private int _activeHydrationBudget = MaxHydrationFetchesPerSync;

        public const int RecentActivityWindowDays = 14;

        public int UnreadLeftOutCount => _lastSyncUnreadCount;

        /// <summary>
        /// Data-driven refresh for a page that is about to show the worklist: fetch now
        /// instead of guessing from an event which may not have fired.
        /// </summary>
        public Task<LocalDicomModalityWorklistSyncResult> RefreshFromUnifiedForPageAsync(string reason)
        {
            return EnsureFreshCacheAsync(reason, forceRefresh: true, hydrationBudget: PageHydrationFetchBudget);
        }

        /// <summary>The patient from a recent read, or null. Never opens the source.</summary>
        private Entities.Patient TryGetKeptChart(Guid patientId)
        {
            lock (_chartLock)
            {
                if (!_keptCharts.TryGetValue(patientId, out var kept))
                    return null;

                if (DateTimeOffset.UtcNow - kept.ReadUtc > TimeSpan.FromMinutes(ChartKeepMinutes))
                {
                    _keptCharts.Remove(patientId);
                    return null; // looked at earlier → gone
                }

                return DeserializePatientSnapshot(kept.Json); // a copy, never the live object
            }
        }

        /// <summary>Keep the chart just read: browse-only, not open. Never the source.</summary>
        private void KeepChart(Entities.Patient chart)
        {
            if (chart == null || chart.Id == Guid.Empty) return;

            string json;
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

                _keptCharts[chart.Id] = new KeptChart { Json = json, ReadUtc = now };
            }
        }

        /// <summary>A kept chart is served only while the same person appears in the live feed.</summary>
        private static bool KeptChartMatchesFeed(Entities.Patient feed, Entities.Patient kept)
        {
            var feedEmrId = NormalizeText(feed?.EMRId);
            if (LORVIDEX.Core.Scheduling.WorklistScheduleRules.IsServeableIdentity(feedEmrId))
            {
                if (!string.Equals(feedEmrId, NormalizeText(kept?.EMRId),
                    StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return SameNamePart(feed?.Lastname, kept?.Lastname)
                && SameNamePart(feed?.Firstname, kept?.Firstname);
        }

        /// <summary>An unknown name is not evidence against it; a known one must match.</summary>
        private static bool SameNamePart(string feedPart, string keptPart)
        {
            var feed = NormalizeText(feedPart);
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
                var location = await StorageMgr.Instance.GetLocationAsync(locationId).ConfigureAwait(false);
                if (location == null)
                {
                    throw new DicomMwlSourceException("Imaging information is not available on this computer right now. Please try again shortly.",
                        DicomMwlSourceFailureKind.SourceNotReady);
                }

                // The instruments are the callers the store recorded as they queried the worklist.
                var candidates = await _store.GetCallersAsync().ConfigureAwait(false);
                return candidates
                    .Where(candidate => candidate.HasAnyIdentity)
                    .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (DicomMwlSourceException ex)
            {
                App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=instruments-failed code=unavailable integrationAppTokenStatus={DiagnosticHash(App.Instance?.GetIntegrationAppToken())} reason={SanitizeDiagnosticDetail(ex.Message)}");
                throw;
            }
            catch (Exception ex)
            {
                App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=instruments-failed code=instrument_query_failed integrationAppTokenStatus={DiagnosticHash(App.Instance?.GetIntegrationAppToken())}", ex);
                throw new DicomMwlSourceException("Instruments could not be listed just now. Please try again shortly.",
                    DicomMwlSourceFailureKind.Unknown);
            }
        }

        /// <summary>Carry source activity fields onto a full patient fetched from the source.</summary>
        private static void CarryImagingActivity(Entities.Patient feedPatient, Entities.Patient fullPatient)
        {
            if (feedPatient == null || fullPatient == null) return;

            if (fullPatient.LastCreated <= DateTimeOffset.MinValue.AddYears(1)
                && feedPatient.LastCreated > DateTimeOffset.MinValue.AddYears(1))
            {
                fullPatient.LastCreated = feedPatient.LastCreated;
            }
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
                return _stalePending &&
                    DateTimeOffset.UtcNow - _lastStaleRefreshUtc >= TimeSpan.FromSeconds(StaleRefreshDebounceSeconds);
            }
        }

        private void ClearStaleFlagAfterRefresh()
        {
            lock (_staleLock)
            {
                _stalePending = false;
                _staleReason = null;
                _lastStaleRefreshUtc = DateTimeOffset.UtcNow;
            }
        }

        private void AttachPatientCacheSubscription()
        {
            if (_patientCacheSubscriptionAttached) return;
            try
            {
                StorageMgr.Instance.PatientCacheChanged += OnPatientCacheChanged;
                StorageMgr.Instance.PatientCacheChanged += OnPatientCachePatientChanged;
                _patientCacheSubscriptionAttached = true;
            }
            catch (Exception ex)
            {
                App.AppendSupportDiagnosticAsync("DicomMwl", "stage=schedule-patient-cache-subscribe-failed", ex);
            }
        }

        private async void OnPatientCacheChanged(object sender, StorageMgr.PatientCacheChangedEventArgs args)
        {
            switch (args?.AuthoritativePatient != null && !args.AuthoritativePatient.IsHidden)
            {
                case true:
                {
                    var state = await _store.GetSyncStateAsync().ConfigureAwait(false);
                    var locationId = NormalizeText(state?.ActiveLocationId);
                    if (locationId == null) return;

                    // A newly imaged person may join the worklist: refresh from the source.
                    MarkCacheStale("patient-created", immediate: true);
                    break;
                }
                case false:
                    MarkCacheStale("patient-removed", immediate: true);
                    break;
            }
        }

        public Task<LocalDicomModalityWorklistSyncState> GetSyncStateAsync()
        {
            return _store.GetSyncStateAsync();
        }

        public Task<LocalDicomModalityWorklistSyncResult> RefreshFromUnifiedAsync(string reason, bool forceRefresh = true)
        {
            return EnsureFreshCacheAsync(reason, forceRefresh);
        }

        public Task<LocalDicomModalityWorklistQueryResult> QueryAsync(DicomDataset requestDataset, string callingAETitle)
        {
            return QueryAsync(callingAETitle, requestDataset, remoteHost: null);
        }

        internal static bool IsScheduledWorklistEntry(LocalDicomModalityWorklistEntry entry)
        {
            return entry?.WorklistItemId != null
                   && entry.WorklistItemId.StartsWith(ScheduledWorklistItemIdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static int ResolvePresetMaxEntries(Entities.DicomMwlPreset activePreset)
        {
            if (!(activePreset?.MaxEntries > 0)) return PageHydrationFetchBudget;
            return Math.Min(activePreset.MaxEntries, 500);
        }

        private static IReadOnlyList<LocalDicomModalityWorklistEntry> SortWorklistEntries(IReadOnlyList<LocalDicomModalityWorklistEntry> entries)
        {
            return (entries ?? Array.Empty<LocalDicomModalityWorklistEntry>())
                .OrderBy(entry => entry.ScheduledStartDate ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.ScheduledStartTime ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.PatientName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.PatientId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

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

        private static LocalDicomModalityWorklistEntry BuildScheduledWorklistEntry(
            LORVIDEX.Core.Scheduling.WorklistScheduleEntry scheduleRow,
            Entities.Patient patient,
            string locationId,
            string stationName)
        {
            var sourceItemId = NormalizeText(scheduleRow.PatientSourceId);
            var scheduledDate = NormalizeText(scheduleRow.ScheduledDate);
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

        private static string BuildScheduledStartUtc(string scheduledDate, string scheduledTime)
        {
            if (!TryParseDicomDate(scheduledDate, out var parsedDate))
                return DateTimeOffset.UtcNow.ToString("O");

            if (!TryParseDicomTime(scheduledTime, out var timeOfDay))
                timeOfDay = TimeSpan.Zero;

            var local = DateTime.SpecifyKind(parsedDate.Date.Add(timeOfDay), DateTimeKind.Local);
            return new DateTimeOffset(local).ToUniversalTime().ToString("O");
        }

        private async Task RecordInstrumentAskedAsync(string callingAETitle, string remoteHost, LocalDicomModalityWorklistCriteria criteria, int resultCount)
        {
            try
            {
                await _store.TouchInstrumentLastSeenAsync(callingAETitle, remoteHost).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var crit = criteria ?? new LocalDicomModalityWorklistCriteria();
                App.AppendSupportDiagnosticAsync("DicomMwl",
                    $"stage=instrument-last-seen-unavailable aet={SanitizeDiagnosticDetail(callingAETitle)} ip={SanitizeDiagnosticDetail(remoteHost)} modality={SanitizeDiagnosticDetail(crit.Modality)} from={SanitizeDiagnosticDetail(crit.ScheduledDateFromIso ?? crit.ScheduledDateFrom)} to={SanitizeDiagnosticDetail(crit.ScheduledDateToIso ?? crit.ScheduledDateTo)} resultCount={resultCount} unavailable={SanitizeDiagnosticDetail(ex.Message)}");
            }
        }

        /// <summary>Reports a shallow-record drop once per patient, reason and layer in a session.</summary>
        private static void LogShallowWorklistDrop(string patientId, string dropReason, string layer)
        {
            var key = (layer ?? string.Empty) + "|" + (dropReason ?? string.Empty) + "|" + (patientId ?? string.Empty);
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

        private Task<LocalDicomModalityWorklistSyncResult> EnsureFreshCacheAsync(string reason, bool forceRefresh)
        {
            return EnsureFreshCacheAsync(reason, forceRefresh, MaxHydrationFetchesPerSync);
        }

        private static async Task<Entities.Patient> TryGetFullPatientRecordAsync(Guid patientId)
        {
            try
            {
                var stored = await StorageMgr.Instance.GetPatientAsync(patientId, false).ConfigureAwait(false);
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
