using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Scheduling;

namespace AlbeRo.Classes
{
    /// <summary>The worklist refresh's row building: the feed's patients made into worklist rows.</summary>
    internal sealed partial class LocalDicomModalityWorklistService
    {
        private const string FeedSourceKind = "unified-feed";

        /// <summary>Shallow drops already reported this session (layer|reason|patient).</summary>
        private static readonly HashSet<string> sShallowDropsLoggedThisSession = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>A chart read recently, kept as JSON so a served copy is never the live object.</summary>
        private sealed class KeptChart
        {
            public string Json { get; set; }
            public DateTimeOffset ReadUtc { get; set; }
        }

        /// <summary>The patients on today's schedule of the active location (the patient list marks them).</summary>
        public Task<HashSet<Guid>> GetScheduledPatientIdsForTodayAsync()
        {
            return GetScheduledPatientIdsAsync();
        }

        /// <summary>A value's presence for the support log without the value: "(none)" or the start of its SHA-256.</summary>
        private static string DiagnosticHash(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "(none)";
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return "sha256:" + string.Concat(hash.Take(4).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>The catalogue's modality types by id and by name (case-insensitive), each to its name.</summary>
        private static Dictionary<string, string> BuildModalityLookup(IReadOnlyList<ModalityType> modalities)
        {
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModalityType modality in modalities ?? Array.Empty<ModalityType>())
            {
                string name = NormalizeText(modality?.Name);
                if (name == null)
                {
                    continue;
                }

                if (modality.Id != Guid.Empty)
                {
                    lookup[modality.Id.ToString("D")] = name;
                }

                lookup[name] = name;
            }

            return lookup;
        }

        /// <summary>Reads the full chart of the feed's incomplete patients (within this sync's budget).</summary>
        private Task<IReadOnlyList<Patient>> HydratePatientsForSyncAsync(string locationId, IReadOnlyList<Patient> patients)
        {
            return HydrateIncompleteSchedulePatientRecordsAsync(patients ?? Array.Empty<Patient>(), locationId);
        }

        /// <summary>
        /// One worklist row per served patient of the feed, up to the preset's maximum. A patient without a serveable
        /// identity (MRN) or a real birth date is dropped as shallow; those whose chart was not read this sync are handed
        /// back as unread (the next sync may read them).
        /// </summary>
        private IReadOnlyList<LocalDicomModalityWorklistEntry> BuildEntries(
            string locationId,
            IReadOnlyList<Patient> patients,
            IReadOnlyDictionary<string, string> modalityLookup,
            DicomMwlPreset activePreset,
            out int droppedShallowCount,
            out List<Patient> unreadPatients,
            HashSet<Guid> chartsReadThisSync)
        {
            droppedShallowCount = 0;
            unreadPatients = new List<Patient>();
            var entries = new List<LocalDicomModalityWorklistEntry>();
            var seen = new HashSet<Guid>();
            string today = DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string syncedUtc = DateTimeOffset.UtcNow.ToString("O");
            int maxEntries = ResolvePresetMaxEntries(activePreset);

            foreach (Patient patient in FilterPatientsForPresetSource(ResolvePresetSourceKind(activePreset), patients))
            {
                if (entries.Count >= maxEntries)
                {
                    break;
                }

                if (patient.IsHidden || !seen.Add(patient.Id))
                {
                    continue;
                }

                string patientKey = patient.Id.ToString("N");
                string dropReason = !WorklistScheduleRules.IsServeableIdentity(patient.EMRId) ? "missing-mrn"
                    : !WorklistScheduleRules.IsRealDob(patient.DOB) ? "missing-dob"
                    : null;
                if (dropReason != null)
                {
                    droppedShallowCount++;
                    if (chartsReadThisSync == null || !chartsReadThisSync.Contains(patient.Id))
                    {
                        dropReason += "-chart-unread";
                    }

                    unreadPatients.Add(patient);
                    LogShallowWorklistDrop(patientKey, dropReason, "feed");
                    continue;
                }

                string modalityName = NormalizeText(patient.ModalityName);
                if (modalityName != null && modalityLookup != null && modalityLookup.TryGetValue(modalityName, out string catalogueName))
                {
                    modalityName = catalogueName;
                }

                string description = LimitValue(WorklistScheduleRules.DescribeRequestedProcedure(DescribeWhyFor(patient)), 64);
                entries.Add(new LocalDicomModalityWorklistEntry
                {
                    WorklistItemId = patientKey,
                    LocationId = locationId,
                    SourceItemId = patientKey,
                    SourceKind = FeedSourceKind,
                    SourcePayloadJson = SerializeSourcePayload(patient),
                    PatientId = BuildPatientId(patient),
                    PatientName = BuildDicomPersonName(patient),
                    PatientBirthDate = BuildPatientBirthDate(patient),
                    PatientSex = BuildPatientSex(patient),
                    AccessionNumber = LimitValue(NormalizeText(patient.EMRId), 16, trim: false),
                    RequestedProcedureId = BuildWorklistIdentifier("RP", patientKey),
                    RequestedProcedureDescription = description,
                    ScheduledProcedureStepId = BuildWorklistIdentifier("SPS", patientKey),
                    ScheduledProcedureStepDescription = description,
                    Modality = ResolveModalityCode(patient, modalityName),
                    ScheduledStartUtc = BuildScheduledStartUtc(today, "000000"),
                    ScheduledStartDate = today,
                    ScheduledStartTime = "000000",
                    LastSyncedUtc = syncedUtc
                });
            }

            return SortWorklistEntries(entries);
        }

        /// <summary>
        /// A stable identifier of at most 16 characters (SH) for a row: the prefix and the start of the SHA-1 of the
        /// row's source id, so the same patient keeps the same procedure ids from sync to sync.
        /// </summary>
        private static string BuildWorklistIdentifier(string prefix, string sourceItemId)
        {
            string head = NormalizeText(prefix) ?? string.Empty;
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(NormalizeText(sourceItemId) ?? string.Empty));
                string hex = string.Concat(hash.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
                return head + hex.Substring(0, Math.Max(0, 16 - head.Length));
            }
        }

        /// <summary>
        /// The DICOM Modality (CS) of a row: OPT for any tomography name, else the name itself when it is a valid code
        /// string; null otherwise (the calling AE's rule supplies it when the row is served).
        /// </summary>
        private static string ResolveModalityCode(Patient patient, string modalityName)
        {
            string name = NormalizeText(modalityName) ?? NormalizeText(patient?.ModalityName);
            if (name == null)
            {
                return null;
            }

            if (ImageNet5CloudMatch.IsOctModality(name))
            {
                return "OPT";
            }

            string code = name.ToUpperInvariant();
            return code.Length <= 16 && code.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == ' ')
                ? code
                : null;
        }

        /// <summary>A DICOM DA value (yyyyMMdd).</summary>
        private static bool TryParseDicomDate(string value, out DateTime date)
        {
            return DateTime.TryParseExact(NormalizeText(value), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>A DICOM TM value (HH, HHmm, HHmmss, with optional fraction).</summary>
        private static bool TryParseDicomTime(string value, out TimeSpan timeOfDay)
        {
            timeOfDay = TimeSpan.Zero;
            string text = NormalizeText(value);
            if (text == null)
            {
                return false;
            }

            int dot = text.IndexOf('.');
            string whole = dot >= 0 ? text.Substring(0, dot) : text;
            if ((whole.Length != 2 && whole.Length != 4 && whole.Length != 6) || !whole.All(char.IsDigit))
            {
                return false;
            }

            int hours = int.Parse(whole.Substring(0, 2), CultureInfo.InvariantCulture);
            int minutes = whole.Length >= 4 ? int.Parse(whole.Substring(2, 2), CultureInfo.InvariantCulture) : 0;
            int seconds = whole.Length == 6 ? int.Parse(whole.Substring(4, 2), CultureInfo.InvariantCulture) : 0;
            if (hours > 23 || minutes > 59 || seconds > 60)
            {
                return false;
            }

            timeOfDay = new TimeSpan(hours, minutes, Math.Min(seconds, 59));
            return true;
        }
    }

    /// <summary>Why the worklist source could not answer.</summary>
    internal enum DicomMwlSourceFailureKind
    {
        Unknown,
        SourceNotReady,
        InstrumentsUnavailable
    }

    /// <summary>The worklist source could not answer; the message is fit to show the operator.</summary>
    internal sealed class DicomMwlSourceException : Exception
    {
        public DicomMwlSourceException(string message, DicomMwlSourceFailureKind kind)
            : base(message)
        {
            Kind = kind;
        }

        public DicomMwlSourceFailureKind Kind { get; }
    }
}
