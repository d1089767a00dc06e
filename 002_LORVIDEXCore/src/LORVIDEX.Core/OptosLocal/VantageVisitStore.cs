using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// One Vantage row promoted to an immutable identity — the LA_WORKSTATION patient's own name / MRN / DOB
    /// / GUID rather than whatever the photo was taken under.
    /// </summary>
    public sealed class VantageResolvedIdentity : VantageIdentityResult
    {
        internal VantageResolvedIdentity(
            string refCode,
            string lastName,
            string firstName,
            string middleName,
            string namePrefix,
            string nameSuffix,
            string gender,
            DateTime dateOfBirth,
            Guid patientGuid,
            Guid? sessionGuid,
            DateTime? capturedUtcish,
            string databaseEye,
            string filenameEye,
            DateTime? filenameSessionDateTime,
            bool eyeDisagreesWithFilename,
            bool matchedIgnoringCase)
        {
            RefCode = refCode;
            LastName = lastName;
            FirstName = firstName;
            MiddleName = middleName;
            NamePrefix = namePrefix;
            NameSuffix = nameSuffix;
            Gender = gender;
            DateOfBirth = dateOfBirth.Date;
            PatientGuid = patientGuid;
            SessionGuid = sessionGuid;
            CapturedUtcish = capturedUtcish;
            DatabaseEye = databaseEye;
            FilenameEye = filenameEye;
            FilenameSessionDateTime = filenameSessionDateTime;
            EyeDisagreesWithFilename = eyeDisagreesWithFilename;
            MatchedIgnoringCase = matchedIgnoringCase;
        }

        public override bool IsResolved => true;

        public string RefCode { get; }

        public string LastName { get; }

        public string FirstName { get; }

        public string MiddleName { get; }

        public string NamePrefix { get; }

        public string NameSuffix { get; }

        public string Gender { get; }

        /// <summary>The date of birth as a pure calendar date.</summary>
        public DateTime DateOfBirth { get; }

        public Guid PatientGuid { get; }

        public Guid? SessionGuid { get; }

        /// <summary>Vantage's session date time when readable.</summary>
        public DateTime? CapturedUtcish { get; }

        public string DatabaseEye { get; }

        public string FilenameEye { get; }

        public DateTime? FilenameSessionDateTime { get; }

        public bool EyeDisagreesWithFilename { get; }

        public bool MatchedIgnoringCase { get; }

        /// <summary>The eye to report — the database's ruling, filename only as fallback.</summary>
        public string Eye => DatabaseEye ?? FilenameEye;

        public override Dictionary<string, string> ToExtractedData()
        {
            // device leads, emrid rides empty.
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["device"] = "Optos",
                ["emrid"] = string.Empty
            };
            AddIfPresent(values, "firstname", FirstName);
            AddIfPresent(values, "lastname", LastName);
            AddIfPresent(values, "sex", Gender);
            values["dob"] = Ingest.IngestDateParsing.ConvertDOBToMillis(DateOfBirth)
                .ToString(CultureInfo.InvariantCulture);
            AddIfPresent(values, "eye", Eye);
            DateTime? when = CapturedUtcish ?? FilenameSessionDateTime;
            if (when.HasValue)
            {
                values["capturedate"] = Ingest.IngestDateParsing.ConvertDateTimeToMillis(when.Value)
                    .ToString(CultureInfo.InvariantCulture);
            }

            return values;
        }

        private static void AddIfPresent(Dictionary<string, string> values, string key, string value)
        {
            if (value != null)
            {
                values[key] = value;
            }
        }
    }

    /// <summary>
    /// One captured photo inside a Vantage visit — its on-disk name, and when and which eye it was taken.
    /// </summary>
    public sealed class VantageVisitPhoto
    {
        public VantageVisitPhoto(string secondaryFileName, DateTime capturedLocal, string eye)
        {
            SecondaryFileName = secondaryFileName ?? string.Empty;
            CapturedLocal = capturedLocal;
            Eye = string.IsNullOrWhiteSpace(eye) ? null : eye.Trim().ToUpperInvariant();
        }

        /// <summary>The on-disk file name — what the ledger keys on.</summary>
        public string SecondaryFileName { get; }

        /// <summary>Local capture time.</summary>
        public DateTime CapturedLocal { get; }

        /// <summary>The eye in upper case, or null when the row records no eye.</summary>
        public string Eye { get; }
    }

    /// <summary>
    /// One immutable Vantage visit with its patient and its on-disk secondary images. A visit is one shoot.
    /// </summary>
    public sealed class VantageVisit
    {
        /// <summary>The origin this store files a visit under — Vantage's own name.</summary>
        public const string OriginName = "VANTAGE";

        public VantageVisit(
            string key,
            Guid patientGuid,
            string refCode,
            string familyName,
            string givenName,
            string sex,
            DateTime? dateOfBirth,
            DateTime visitLocal,
            IEnumerable<string> secondaryFileNames)
            : this(key, patientGuid, refCode, familyName, givenName, sex, dateOfBirth, visitLocal,
                (secondaryFileNames ?? Enumerable.Empty<string>())
                    .Select(name => new VantageVisitPhoto(name, visitLocal, null)))
        {
        }

        public VantageVisit(
            string key,
            Guid patientGuid,
            string refCode,
            string familyName,
            string givenName,
            string sex,
            DateTime? dateOfBirth,
            DateTime visitLocal,
            IEnumerable<VantageVisitPhoto> photos)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            Key = key;
            PatientGuid = patientGuid;
            RefCode = (refCode ?? string.Empty).Trim();
            FamilyName = (familyName ?? string.Empty).Trim();
            GivenName = (givenName ?? string.Empty).Trim();
            Sex = (sex ?? string.Empty).Trim();
            DateOfBirth = dateOfBirth;
            VisitLocal = visitLocal;
            Photos = new ReadOnlyCollection<VantageVisitPhoto>(
                new List<VantageVisitPhoto>((photos ?? Enumerable.Empty<VantageVisitPhoto>())
                    .Where(photo => photo != null)));
            SecondaryFileNames = new ReadOnlyCollection<string>(
                Photos.Select(photo => photo.SecondaryFileName).ToList());
        }

        /// <summary>The visit's photos, in the order they were given.</summary>
        public IReadOnlyList<VantageVisitPhoto> Photos { get; }

        /// <summary>The stable visit key, such as <c>"s:"</c> plus a session GUID as 32 hex.</summary>
        public string Key { get; }

        public Guid PatientGuid { get; }

        public string RefCode { get; }

        public string FamilyName { get; }

        public string GivenName { get; }

        public string Sex { get; }

        /// <summary>Null when the row records no date of birth.</summary>
        public DateTime? DateOfBirth { get; }

        /// <summary>Local time the visit was captured.</summary>
        public DateTime VisitLocal { get; }

        /// <summary>The on-disk file names of the visit's secondaries, for the ledger stamp and its count.</summary>
        public IReadOnlyList<string> SecondaryFileNames { get; }

        public int PhotoCount => SecondaryFileNames.Count;

        /// <summary>The stable key for a Vantage session GUID.</summary>
        public static string KeyForSession(Guid sessionId)
        {
            return "s:" + sessionId.ToString("N");
        }

        /// <summary>This visit as a browse row. The id is <c>0</c> because Vantage has no local row identity.</summary>
        public OptosAdvanceVisitRow ToVisitRow()
        {
            return new OptosAdvanceVisitRow(
                0,
                Key,
                FamilyName,
                GivenName,
                RefCode,
                DateOfBirth,
                Sex,
                VisitLocal,
                PhotoCount,
                OriginName);
        }
    }

    /// <summary>
    /// How full one visit index is.
    /// </summary>
    public sealed class VantageVisitIndexStats
    {
        public VantageVisitIndexStats(int visits, int photos, int skippedRows)
        {
            Visits = visits;
            Photos = photos;
            SkippedRows = skippedRows;
        }

        public int Visits { get; }

        public int Photos { get; }

        /// <summary>Rows skipped while building the index.</summary>
        public int SkippedRows { get; }
    }
}
