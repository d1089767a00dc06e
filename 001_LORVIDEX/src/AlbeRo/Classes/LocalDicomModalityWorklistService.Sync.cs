using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    /// <summary>The rows the app's own schedule adds to the worklist, and the patients that layer set aside.</summary>
    internal sealed class ScheduledLayerResult
    {
        public IReadOnlyList<LocalDicomModalityWorklistEntry> Entries { get; set; } = Array.Empty<LocalDicomModalityWorklistEntry>();
        public int DroppedShallowCount { get; set; }
        public List<string> RescheduledAwayPatients { get; } = new List<string>();
        public List<string> SameDayPurgedPatients { get; } = new List<string>();
        public List<ExceededDay1QueueEntry> ExceededDay1Patients { get; } = new List<ExceededDay1QueueEntry>();
    }

    /// <summary>A scheduled patient held back because the day-1 window passed.</summary>
    internal sealed class ExceededDay1QueueEntry
    {
        public Guid? PatientId { get; set; }
        public string PatientName { get; set; }
        public string ReasonCode { get; set; }
        public DateTimeOffset QueuedUtc { get; set; }
    }

    /// <summary>The pieces of the worklist refresh: its source, whether it is due, and how a failure is kept.</summary>
    internal sealed partial class LocalDicomModalityWorklistService
    {
        private const string DefaultSourceMode = "unified-authoritative-hub";
        private const int MaxServingEntriesTotal = 500;
        private const int MaxServingEntriesPerModality = 200;
        private const string UnspecifiedEntryGroupKey = "(unspecified)";

        /// <summary>A row's identity when it has no source item id: patient, accession and scheduled start.</summary>
        private static string GetIdentityKey(LocalDicomModalityWorklistEntry entry)
        {
            return string.Join("|", NormalizeText(entry?.PatientId) ?? string.Empty, NormalizeText(entry?.AccessionNumber) ?? string.Empty,
                NormalizeText(entry?.ScheduledStartDate) ?? string.Empty, NormalizeText(entry?.ScheduledStartTime) ?? string.Empty);
        }

        /// <summary>Where the rows come from: the active preset's source kind, else the unified hub.</summary>
        private static string ResolvePresetSourceMode(DicomMwlPreset preset)
        {
            return NormalizeText(preset?.SourceKind) ?? DefaultSourceMode;
        }

        private static string ResolvePresetSourceKind(DicomMwlPreset preset)
        {
            return ResolvePresetSourceMode(preset);
        }

        private static string BuildSourceDetail(DicomMwlPreset preset)
        {
            return "preset=" + (NormalizeText(preset?.PresetId) ?? "(none)")
                + " source=" + ResolvePresetSourceMode(preset)
                + " maxEntries=" + ResolvePresetMaxEntries(preset).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A refresh is due when forced, when the cache was built for another location or source, when the last one did
        /// not succeed, or when it is older than the freshness window.
        /// </summary>
        private static bool ShouldRefresh(string locationId, LocalDicomModalityWorklistSyncState state, bool forceRefresh, string sourceMode, string sourceDetail)
        {
            if (forceRefresh || state == null)
            {
                return true;
            }

            if (!string.Equals(NormalizeText(state.ActiveLocationId), NormalizeText(locationId), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(NormalizeText(state.SourceMode), NormalizeText(sourceMode), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(NormalizeText(state.SourceDetail), NormalizeText(sourceDetail), StringComparison.Ordinal)
                || !string.Equals(state.LastResultStatus, "success", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !DateTimeOffset.TryParse(state.LastSuccessUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastSuccess)
                || DateTimeOffset.UtcNow - lastSuccess >= TimeSpan.FromMinutes(CacheFreshnessMinutes);
        }

        /// <summary>After a failed refresh the rows of the same location are kept (they were valid), other rows are not.</summary>
        private static bool ShouldPreserveCachedEntriesOnFailure(string activeLocationId, LocalDicomModalityWorklistSyncState currentState)
        {
            return currentState != null
                && !string.IsNullOrWhiteSpace(activeLocationId)
                && string.Equals(NormalizeText(currentState.ActiveLocationId), NormalizeText(activeLocationId), StringComparison.OrdinalIgnoreCase)
                && NormalizeText(currentState.LastSuccessUtc) != null;
        }

        private Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetFailurePreservedEntriesAsync(string activeLocationId, LocalDicomModalityWorklistSyncState currentState)
        {
            return GetFallbackEntriesAsync(activeLocationId, currentState);
        }

        private Task<LocalDicomModalityWorklistSyncResult> PersistFailureStateAsync(
            string locationId,
            string sourceMode,
            string sourceDetail,
            string lastAttemptUtc,
            LocalDicomModalityWorklistSyncState previousState,
            string failureDetail,
            Exception exception = null)
        {
            return PersistFailurePreservingExistingCacheAsync(locationId, previousState, sourceMode, sourceDetail, lastAttemptUtc, failureDetail, exception);
        }

        private static string BuildFailureDetail(string code, string message)
        {
            return code + (string.IsNullOrWhiteSpace(message) ? string.Empty : ":" + SanitizeDiagnosticDetail(message));
        }

        /// <summary>An answer built from the cache without asking the source.</summary>
        private static LocalDicomModalityWorklistSyncResult CachedResult(string status, string lastAttemptUtc, string activeLocationId, DicomMwlPreset preset, string detail)
        {
            return new LocalDicomModalityWorklistSyncResult
            {
                Attempted = false,
                Succeeded = true,
                FailureDetail = null,
                SyncState = new LocalDicomModalityWorklistSyncState
                {
                    ActiveLocationId = activeLocationId,
                    SourceMode = ResolvePresetSourceMode(preset),
                    SourceDetail = BuildSourceDetail(preset) + " detail=" + SanitizeDiagnosticDetail(detail),
                    LastAttemptUtc = lastAttemptUtc,
                    LastResultStatus = status
                }
            };
        }

        private Task ExpireDueScheduleEntriesAsync(string activeLocationId, string localToday)
        {
            return PurgeExpiredScheduleEntriesAsync(activeLocationId, localToday);
        }

        private Task<IReadOnlyList<Patient>> LoadPatientsForPresetAsync(DicomMwlPreset preset)
        {
            return LoadWorklistPatients(preset);
        }

        /// <summary>The patients a worklist row can be made for (known, with an id).</summary>
        private static IReadOnlyList<Patient> FilterPatientsForPresetSource(string sourceKind, IEnumerable<Patient> patients)
        {
            return (patients ?? Array.Empty<Patient>()).Where(patient => patient != null && patient.Id != Guid.Empty).ToList();
        }

        private static string SerializeSourcePayload(object payload)
        {
            return payload == null ? null : JsonConvert.SerializeObject(payload);
        }

        /// <summary>A value cut to a DICOM element's maximum length (trimmed first unless asked not to).</summary>
        private static string LimitValue(string value, int maxLength, bool trim = true)
        {
            if (value == null)
            {
                return null;
            }

            string text = trim ? value.Trim() : value;
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }
    }

    /// <summary>The patient a worklist row stands for (its id and EMR id), for the identity checks of the feed.</summary>
    internal static class DicomTargetProvider
    {
        public static Patient ToFhirPatient(LocalDicomModalityWorklistEntry entry)
        {
            return new Patient
            {
                Id = Guid.TryParse(entry?.SourceItemId, out Guid id) ? id : Guid.Empty,
                EMRId = string.IsNullOrWhiteSpace(entry?.PatientId) ? null : entry.PatientId.Trim()
            };
        }
    }
}
