using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using FellowOakDicom;
using LORVIDEX.Dicom.QueryRetrieve;
using LORVIDEX.Dicom.Worklist;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The worklist service's one instance and the pieces of its C-FIND answer: the request's matching keys, the
    /// per-calling-AE rules of the active preset, the matching of cached rows and the reply datasets.
    /// </summary>
    internal sealed partial class LocalDicomModalityWorklistService
    {
        private static readonly Lazy<LocalDicomModalityWorklistService> sInstance = new Lazy<LocalDicomModalityWorklistService>(() => new LocalDicomModalityWorklistService());

        /// <summary>Rows that failed to be completed while a reply was built.</summary>
        private sealed class ReplyCompletionFailures
        {
            public int Count { get; private set; }
            public string FirstWorklistItemId { get; private set; }
            public Exception FirstException { get; private set; }

            public void Add(string worklistItemId, Exception exception)
            {
                if (Count == 0)
                {
                    FirstWorklistItemId = worklistItemId ?? "(none)";
                    FirstException = exception;
                }

                Count++;
            }
        }

        private Task<LocalDicomModalityWorklistSyncResult> EnsureFreshCacheAsync(string reason, bool forceRefresh, int hydrationBudget)
        {
            return SyncAsync(forceRefresh, reason, hydrationBudget);
        }

        /// <summary>
        /// The rows a worklist C-FIND is answered from: the active location's feed rows with the schedule layer merged over
        /// them, as QueryAsync serves them (settings page list and dashboard).
        /// </summary>
        public Task<IReadOnlyList<LocalDicomModalityWorklistEntry>> GetServedEntriesAsync()
        {
            return BuildEntriesAsync();
        }

        public Task ClearCacheAsync(string reason)
        {
            return ClearCachedEntriesAsync(reason);
        }

        public Task<LocalDicomModalityWorklistCacheMutationResult> RemoveCachedEntriesAsync(string reason, IReadOnlyList<string> worklistItemIds)
        {
            return RemoveEntriesAsync(worklistItemIds, reason);
        }

        public Task<LocalDicomModalityWorklistCacheMutationResult> RemoveCachedEntryAsync(LocalDicomModalityWorklistEntry entry, string reason)
        {
            return RemoveEntriesAsync(entry?.WorklistItemId == null ? Array.Empty<string>() : new[] { entry.WorklistItemId }, reason);
        }

        public Task<bool> RemoveScheduleEntryAsync(Guid patientId, string reason)
        {
            return RemoveScheduledEntryAsync(patientId, reason);
        }

        /// <summary>Patient ID of a worklist row: the EMR id, else the patient's id.</summary>
        internal static string BuildPatientId(Patient patient)
        {
            return DicomPatientMetadata.BuildPatientId(patient, null, null);
        }

        internal static string BuildDicomPersonName(Patient patient)
        {
            return DicomPatientMetadata.BuildPersonName(patient, null, true);
        }

        internal static string BuildPatientBirthDate(Patient patient)
        {
            return DicomPatientMetadata.BuildPatientBirthDate(patient, null);
        }

        internal static string BuildPatientSex(Patient patient)
        {
            return DicomPatientMetadata.BuildPatientSex(patient, null);
        }

        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>A value fit for one support-log token: trimmed, spaces and controls replaced, at most 200 characters.</summary>
        private static string SanitizeDiagnosticDetail(string value)
        {
            string text = NormalizeText(value);
            if (text == null)
            {
                return "(none)";
            }

            var builder = new StringBuilder(Math.Min(text.Length, 200));
            foreach (char c in text)
            {
                if (builder.Length >= 200)
                {
                    break;
                }

                builder.Append(char.IsWhiteSpace(c) || char.IsControl(c) ? '_' : c);
            }

            return builder.ToString();
        }

        private static string ResolveActiveLocationId(LocalDicomModalityWorklistSyncState state)
        {
            return NormalizeText(state?.ActiveLocationId) ?? NormalizeText(App.aLocationId);
        }

        /// <summary>An empty cache is an answer only when the last refresh succeeded.</summary>
        private static bool IsAuthoritativeEmpty(LocalDicomModalityWorklistSyncState state)
        {
            return string.Equals(GetEffectiveStateCode(state), "success", StringComparison.OrdinalIgnoreCase)
                || string.Equals(GetEffectiveStateCode(state), "cleared", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetEffectiveStateCode(LocalDicomModalityWorklistSyncState state)
        {
            return NormalizeText(state?.LastResultStatus)
                ?? (NormalizeText(state?.LastSuccessUtc) != null ? "success" : "never-synced");
        }

        /// <summary>Reads the matching keys of a worklist C-FIND identifier (PS3.4 K.6.1.2).</summary>
        private static bool TryBuildCriteria(DicomDataset request, out LocalDicomModalityWorklistCriteria criteria, out string failureDetail)
        {
            criteria = null;
            failureDetail = null;
            if (request == null)
            {
                failureDetail = "missing-identifier";
                return false;
            }

            string Value(DicomDataset dataset, DicomTag tag)
            {
                string text = NormalizeText(dataset?.GetSingleValueOrDefault<string>(tag, null));
                return text == "*" ? null : text;
            }

            criteria = new LocalDicomModalityWorklistCriteria
            {
                PatientId = Value(request, DicomTag.PatientID),
                PatientName = Value(request, DicomTag.PatientName),
                AccessionNumber = Value(request, DicomTag.AccessionNumber)
            };

            if (request.TryGetSequence(DicomTag.ScheduledProcedureStepSequence, out var steps) && steps.Items.Count > 0)
            {
                var step = steps.Items[0];
                criteria.Modality = Value(step, DicomTag.Modality);
                criteria.ScheduledStationAETitle = Value(step, DicomTag.ScheduledStationAETitle);
                criteria.ScheduledStationName = Value(step, DicomTag.ScheduledStationName);
                string range = Value(step, DicomTag.ScheduledProcedureStepStartDate);
                if (range != null)
                {
                    int dash = range.IndexOf('-');
                    string from = dash < 0 ? range : NormalizeText(range.Substring(0, dash));
                    string to = dash < 0 ? range : NormalizeText(range.Substring(dash + 1));
                    if ((from != null && !IsDicomDate(from)) || (to != null && !IsDicomDate(to)))
                    {
                        failureDetail = "invalid-scheduled-date-range";
                        criteria = null;
                        return false;
                    }

                    criteria.ScheduledDateFrom = from;
                    criteria.ScheduledDateTo = to;
                    criteria.ScheduledDateFromIso = ToIsoDate(from);
                    criteria.ScheduledDateToIso = ToIsoDate(to);
                }
            }

            return true;
        }

        private static bool IsDicomDate(string value)
        {
            return DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        private static string ToIsoDate(string dicomDate)
        {
            return dicomDate != null && DateTime.TryParseExact(dicomDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : null;
        }

        private static string BuildRequestedKeyList(LocalDicomModalityWorklistCriteria criteria)
        {
            var keys = new List<string>();
            void Add(string name, string value)
            {
                if (value != null) keys.Add(name + "=" + SanitizeDiagnosticDetail(value));
            }

            Add("PatientID", criteria?.PatientId);
            Add("PatientName", criteria?.PatientName);
            Add("AccessionNumber", criteria?.AccessionNumber);
            Add("Modality", criteria?.Modality);
            Add("ScheduledStationAETitle", criteria?.ScheduledStationAETitle);
            Add("ScheduledStationName", criteria?.ScheduledStationName);
            Add("From", criteria?.ScheduledDateFrom);
            Add("To", criteria?.ScheduledDateTo);
            return keys.Count == 0 ? "(none)" : string.Join(",", keys);
        }

        private static IEnumerable<DicomMwlCallingAeRule> EnabledCallingAeRules(DicomMwlPreset preset)
        {
            return (preset?.CallingAeRules ?? new List<DicomMwlCallingAeRule>())
                .Where(rule => rule != null && rule.IsEnabled && !string.IsNullOrWhiteSpace(rule.CallingAETitle));
        }

        private static bool HasConfiguredCallingAeRules(DicomMwlPreset preset) => EnabledCallingAeRules(preset).Any();

        private static int CountConfiguredCallingAeRules(DicomMwlPreset preset) => EnabledCallingAeRules(preset).Count();

        private static DicomMwlCallingAeRule ResolveCallingAeRule(DicomMwlPreset preset, string callingAETitle)
        {
            return EnabledCallingAeRules(preset)
                .FirstOrDefault(rule => LORVIDEX.Core.Identity.AeTitle.Equals(rule.CallingAETitle, callingAETitle));
        }

        /// <summary>A caller's rule narrows its query: its modality, its station and its row limit.</summary>
        private static void ApplyCallingAeRuleLimits(LocalDicomModalityWorklistCriteria criteria, DicomMwlCallingAeRule rule)
        {
            if (criteria == null || rule == null)
            {
                return;
            }

            criteria.Modality = NormalizeText(rule.Modality) ?? criteria.Modality;
            criteria.ScheduledStationAETitle = NormalizeText(rule.ScheduledStationAETitle) ?? criteria.ScheduledStationAETitle;
            criteria.ScheduledStationName = NormalizeText(rule.ScheduledStationName) ?? criteria.ScheduledStationName;
            if (rule.MaxResults > 0)
            {
                criteria.MaxResults = criteria.MaxResults > 0 ? Math.Min(criteria.MaxResults, rule.MaxResults) : rule.MaxResults;
            }
        }

        /// <summary>A caller with a rule sees that rule's modality; without rules (or without a match) the whole feed.</summary>
        private static IReadOnlyList<LocalDicomModalityWorklistEntry> ResolveCallingAeVisibleEntries(
            IReadOnlyList<LocalDicomModalityWorklistEntry> entries,
            DicomMwlCallingAeRule rule,
            bool hasCallingAeRules)
        {
            var all = entries ?? Array.Empty<LocalDicomModalityWorklistEntry>();
            string modality = NormalizeText(rule?.Modality);
            if (!hasCallingAeRules || rule == null || modality == null)
            {
                return all;
            }

            return all.Where(entry => string.IsNullOrWhiteSpace(entry?.Modality)
                || string.Equals(entry.Modality.Trim(), modality, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static bool Matches(string pattern, string value)
        {
            return pattern == null || PatientSearchKeys.MatchesValue(pattern, value ?? string.Empty);
        }

        /// <summary>The cached rows that match the request's keys (DICOM wildcard matching, date range), up to the row limit.</summary>
        private static IReadOnlyList<LocalDicomModalityWorklistEntry> ApplyCriteria(IReadOnlyList<LocalDicomModalityWorklistEntry> entries, LocalDicomModalityWorklistCriteria criteria)
        {
            var matched = (entries ?? Array.Empty<LocalDicomModalityWorklistEntry>()).Where(entry => entry != null
                && Matches(criteria?.PatientId, entry.PatientId)
                && Matches(criteria?.PatientName, entry.PatientName)
                && Matches(criteria?.AccessionNumber, entry.AccessionNumber)
                && (criteria?.Modality == null || string.IsNullOrWhiteSpace(entry.Modality) || Matches(criteria.Modality, entry.Modality))
                && (criteria?.ScheduledStationAETitle == null || string.IsNullOrWhiteSpace(entry.ScheduledStationAETitle) || Matches(criteria.ScheduledStationAETitle, entry.ScheduledStationAETitle))
                && (criteria?.ScheduledStationName == null || string.IsNullOrWhiteSpace(entry.ScheduledStationName) || Matches(criteria.ScheduledStationName, entry.ScheduledStationName))
                && (criteria?.ScheduledDateFrom == null || string.CompareOrdinal(entry.ScheduledStartDate ?? string.Empty, criteria.ScheduledDateFrom) >= 0)
                && (criteria?.ScheduledDateTo == null || string.CompareOrdinal(entry.ScheduledStartDate ?? string.Empty, criteria.ScheduledDateTo) <= 0));
            return (criteria?.MaxResults > 0 ? matched.Take(criteria.MaxResults) : matched).ToList();
        }

        /// <summary>One pending reply: the row's patient, request and scheduled step, completed against the request.</summary>
        private static DicomDataset BuildWorklistDataset(
            LocalDicomModalityWorklistEntry entry,
            LocalDicomModalityWorklistCriteria criteria,
            string callingAETitle,
            DicomMwlCallingAeRule callingAeRule,
            DicomDataset request,
            ReplyCompletionFailures replyFailures,
            string deviceIssuer)
        {
            string characterSet = ModalityWorklistReply.ChooseCharacterSet(request, entry.PatientName, entry.RequestedProcedureDescription, entry.ScheduledProcedureStepDescription, entry.ScheduledPerformingPhysicianName);
            DicomDataset item = ModalityWorklistReply.NewItem(characterSet);
            void Put(DicomDataset dataset, DicomTag tag, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) dataset.AddOrUpdate(tag, value.Trim());
            }

            Put(item, DicomTag.PatientName, entry.PatientName);
            Put(item, DicomTag.PatientID, entry.PatientId);
            Put(item, DicomTag.PatientBirthDate, entry.PatientBirthDate);
            Put(item, DicomTag.PatientSex, entry.PatientSex);
            Put(item, DicomTag.AccessionNumber, entry.AccessionNumber);
            Put(item, DicomTag.StudyInstanceUID, entry.StudyInstanceUid);
            Put(item, DicomTag.RequestedProcedureID, entry.RequestedProcedureId);
            Put(item, DicomTag.RequestedProcedureDescription, entry.RequestedProcedureDescription);

            var step = new DicomDataset();
            Put(step, DicomTag.Modality, NormalizeText(entry.Modality) ?? NormalizeText(callingAeRule?.Modality));
            Put(step, DicomTag.ScheduledStationAETitle, NormalizeText(entry.ScheduledStationAETitle) ?? NormalizeText(callingAeRule?.ScheduledStationAETitle) ?? NormalizeText(callingAETitle));
            Put(step, DicomTag.ScheduledStationName, NormalizeText(entry.ScheduledStationName) ?? NormalizeText(callingAeRule?.ScheduledStationName));
            Put(step, DicomTag.ScheduledProcedureStepStartDate, entry.ScheduledStartDate);
            Put(step, DicomTag.ScheduledProcedureStepStartTime, entry.ScheduledStartTime);
            Put(step, DicomTag.ScheduledProcedureStepID, entry.ScheduledProcedureStepId);
            Put(step, DicomTag.ScheduledProcedureStepDescription, entry.ScheduledProcedureStepDescription);
            Put(step, DicomTag.ScheduledPerformingPhysicianName, entry.ScheduledPerformingPhysicianName);
            item.AddOrUpdate(new DicomSequence(DicomTag.ScheduledProcedureStepSequence, step));

            try
            {
                string studyInstanceUid = NormalizeText(entry.StudyInstanceUid)
                    ?? ModalityWorklistReply.StudyInstanceUidFor(entry.LocationId, entry.SourceItemId ?? entry.PatientId, entry.ScheduledStartDate, callingAETitle);
                ModalityWorklistReply.Complete(request, item, studyInstanceUid, entry.Modality ?? criteria?.Modality);
                ModalityWorklistReply.ApplyIssuerOfPatientId(request, item, deviceIssuer);
            }
            catch (Exception ex)
            {
                replyFailures?.Add(entry.WorklistItemId, ex);
            }

            return item;
        }
    }
}
