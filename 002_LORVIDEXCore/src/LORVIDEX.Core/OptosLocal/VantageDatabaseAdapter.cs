/*
 * Indexes the Patient, Session and Image tables of a recognized JET database snapshot once, during
 * construction, and answers every later lookup from those in-memory indexes. Image rows are keyed
 * by secondary file name without regard to letter case. Patient and session rows are keyed by
 * GUID, and each key maps to a list, so duplicate rows stay visible and do not overwrite each
 * other. ResolveSecondary turns one file name into either a resolved identity or a parked result
 * with a reason. The manifest and visit lists are built on first request and published through
 * volatile writes, so later calls reuse them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace LORVIDEX.Core.OptosLocal
{
    public sealed partial class VantageDatabaseAdapter
    {
        /// <summary>
        /// Multimap from Patient.ID. More than one entry under a key makes that patient unusable
        /// for resolution and visits.
        /// </summary>
        private readonly Dictionary<Guid, List<PatientRecord>> patientsById;
        /// <summary>
        /// Keys ignore letter case, so names that differ only in case share one list and count as
        /// multiple matches.
        /// </summary>
        private readonly Dictionary<string, List<ImageRecord>> imagesBySecondaryName;
        private readonly Dictionary<Guid, List<SessionRecord>> sessionsById;
        /// <summary>
        /// Null until the first ListSecondaryManifest call, and accessed only through Volatile.
        /// </summary>
        private IReadOnlyList<VantageManifestEntry> secondaryManifest;
        private IReadOnlyList<VantageVisit> visits;
        /// <summary>
        /// BuildVisitIndex writes this before visits, so any caller that sees visits as non-null
        /// also sees this map.
        /// </summary>
        private Dictionary<string, VantageVisit> visitsByKey;
        /// <summary>
        /// Image rows left out of the last visit build: every row of a duplicated name, plus each
        /// single row that VisitPatientFor rejects.
        /// </summary>
        private int visitSkippedRows;
        /// <summary>
        /// Incremented only during construction, for Image rows whose SecondaryFilename is absent
        /// or not a string. Such rows are never indexed.
        /// </summary>
        private int notListableImageRows;

        public VantageDatabaseAdapter(JetMdbSnapshot selectedSnapshot)
        {
            if (selectedSnapshot == null)
                throw new ArgumentNullException("selectedSnapshot");

            // An unrecognized schema fails at once, with the capability detail as the message, so
            // no adapter is created over tables it cannot read.
            Capabilities = VantageSchemaCapabilities.From(selectedSnapshot);
            if (!Capabilities.IsRecognized)
                throw new ArgumentException(Capabilities.Detail, "selectedSnapshot");

            patientsById = new Dictionary<Guid, List<PatientRecord>>();
            imagesBySecondaryName = new Dictionary<string, List<ImageRecord>>(StringComparer.OrdinalIgnoreCase);
            sessionsById = new Dictionary<Guid, List<SessionRecord>>();

            // Each builder fills one index from its own table and reads no other index. All later
            // lookups rely on all three indexes being complete.
            BuildPatientIndexes(selectedSnapshot);
            BuildSessionIndex(selectedSnapshot);
            BuildImageIndex(selectedSnapshot);
        }

        public VantageSchemaCapabilities Capabilities { get; private set; }
        public int NotListableImageRows { get { return notListableImageRows; } }

        public IReadOnlyList<VantageManifestEntry> ListSecondaryManifest()
        {
            var cache = Volatile.Read(ref secondaryManifest);
            if (cache != null)
                return cache;

            var rows = new List<VantageManifestEntry>();
            foreach (var pair in imagesBySecondaryName)
            {
                // Only a name with exactly one image row is resolved. Shared names get no
                // identity, so every row under them is marked not resolvable.
                VantageIdentityResult aggregate = pair.Value.Count == 1
                    ? ResolveSecondary(pair.Key)
                    : null;
                // True when that single image resolves to an identity rather than a parked result.
                // The key is the stored name itself, so this resolution never reports a
                // case-insensitive match.
                bool ignoredCaseMatch = pair.Value.Count == 1
                    && aggregate is VantageResolvedIdentity;
                foreach (var image in pair.Value)
                {
                    // Invalid rows are still listed. Their capture time falls back to
                    // default(DateTime) when unreadable, and their patient id is null because
                    // their records carry none. Valid ids use the 32-digit "N" format without
                    // hyphens.
                    rows.Add(new VantageManifestEntry(
                        image.SecondaryName,
                        image.Captured.GetValueOrDefault(),
                        image.InvalidDetail == null && ignoredCaseMatch,
                        image.PatientId.HasValue ? image.PatientId.Value.ToString("N") : null));
                }
            }

            cache = new ReadOnlyCollection<VantageManifestEntry>(rows);
            Volatile.Write(ref secondaryManifest, cache);
            return cache;
        }

        public IReadOnlyList<VantageVisit> ListVisits()
        {
            var cache = Volatile.Read(ref visits);
            if (cache != null)
                return cache;

            // BuildVisitIndex writes visits last, so the re-read returns the newly built list.
            // Concurrent first calls may each build, and each publishes an equivalent result from
            // the same unchanging indexes.
            BuildVisitIndex();
            return Volatile.Read(ref visits);
        }

        public bool TryGetVisit(string key, out VantageVisit visit)
        {
            // Called only to force the lazy build; the key map is then read on its own.
            ListVisits();
            var byKey = Volatile.Read(ref visitsByKey);
            if (key == null || byKey == null)
            {
                visit = null;
                return false;
            }
            return byKey.TryGetValue(key, out visit);
        }

        public VantageVisitIndexStats VisitStats
        {
            get
            {
                // Recomputed on every read; only the visit list itself is cached.
                var projected = ListVisits();
                int photoCount = 0;
                foreach (var visit in projected)
                    photoCount += visit.PhotoCount;
                return new VantageVisitIndexStats(
                    projected.Count,
                    photoCount,
                    Volatile.Read(ref visitSkippedRows));
            }
        }

        private void BuildVisitIndex()
        {
            var builders = new Dictionary<Guid, VisitBuilder>();
            int skipped = 0;

            foreach (var pair in imagesBySecondaryName)
            {
                // A name shared by several rows is ambiguous, so every row under it counts as
                // skipped. For example, two rows under one name add 2.
                if (pair.Value.Count != 1)
                {
                    skipped += pair.Value.Count;
                    continue;
                }

                var image = pair.Value[0];
                var patient = VisitPatientFor(image);
                if (patient == null)
                {
                    skipped++;
                    continue;
                }

                // Value cannot throw here, because VisitPatientFor returns non-null only when
                // SessionId and Captured both have values.
                Guid sessionId = image.SessionId.Value;
                VisitBuilder builder;
                if (!builders.TryGetValue(sessionId, out builder))
                {
                    // The first image's capture time seeds the builder. Add below then records
                    // that same image and lowers the earliest time for any later ones.
                    builder = new VisitBuilder(sessionId, patient, image.Captured.Value);
                    builders.Add(sessionId, builder);
                }
                builder.Add(image);
            }

            // Newest visit first. Ties on VisitLocal are broken by key with ordinal comparison, so
            // the order does not depend on dictionary order.
            var projected = builders.Values
                .Select(builder => builder.Build())
                .OrderByDescending(visit => visit.VisitLocal)
                .ThenBy(visit => visit.Key, StringComparer.Ordinal)
                .ToList();
            var byKey = new Dictionary<string, VantageVisit>(
                projected.Count,
                StringComparer.Ordinal);
            foreach (var visit in projected)
                byKey[visit.Key] = visit;

            // Visits is written last because readers test it for non-null. The two earlier writes
            // must already be visible by the time they do.
            Volatile.Write(ref visitSkippedRows, skipped);
            Volatile.Write(ref visitsByKey, byKey);
            Volatile.Write(
                ref visits,
                new ReadOnlyCollection<VantageVisit>(projected));
        }

        /// <summary>
        /// Applies the acceptance rules that ResolveSecondary uses but returns only the patient, or
        /// null for any row that ResolveSecondary would park. No reason is kept.
        /// </summary>
        private PatientRecord VisitPatientFor(ImageRecord image)
        {
            if (image.InvalidDetail != null
                || !image.PatientId.HasValue
                || !image.SessionId.HasValue
                || !image.Captured.HasValue)
            {
                return null;
            }
            if (image.Eye != 1 && image.Eye != 2)
                return null;

            List<PatientRecord> patients;
            if (!patientsById.TryGetValue(image.PatientId.Value, out patients)
                || patients.Count != 1
                || patients[0].InvalidDetail != null)
            {
                return null;
            }

            // A missing session does not disqualify the image; only a duplicated session, or one
            // that names another patient, does.
            List<SessionRecord> sessions;
            if (sessionsById.TryGetValue(image.SessionId.Value, out sessions)
                && sessions.Count > 0)
            {
                if (sessions.Count != 1 || sessions[0].PatientId != image.PatientId.Value)
                    return null;
            }
            return patients[0];
        }

        public VantageIdentityResult ResolveSecondary(string fileName)
        {
            // A null name is reported as unparseable and never reaches the dictionary.
            if (fileName == null)
                return Park(VantageParkReason.UnparseableFileName);

            List<ImageRecord> matches;
            // On a miss, the name is parsed only to tell a well-formed but unknown name (NoMatch)
            // apart from one that does not fit the expected pattern.
            if (!imagesBySecondaryName.TryGetValue(fileName, out matches))
            {
                VantageParsedName ignored;
                return Park(VantageFileNames.TryParseSecondary(fileName, out ignored)
                    ? VantageParkReason.NoMatch
                    : VantageParkReason.UnparseableFileName);
            }
            if (matches.Count != 1)
                return Park(VantageParkReason.MultipleMatches, matches.Count);

            var image = matches[0];
            // The lookup ignored case, so this flags a caller spelling that differs from the
            // stored one. For example, stored "A.jpg" requested as "a.JPG" gives true.
            bool ignoredCaseMatch = !string.Equals(
                image.SecondaryName,
                fileName,
                StringComparison.Ordinal);
            if (image.InvalidDetail != null)
                return ParkInconsistent(image.InvalidDetail);
            if (image.Eye != 1 && image.Eye != 2)
                return ParkInconsistent("Image.Eye is outside the recognized values 1 (OS) and 2 (OD)");

            List<PatientRecord> patients;
            // PatientId is always set on records without InvalidDetail, so Value is safe to read
            // at this point.
            if (!patientsById.TryGetValue(image.PatientId.Value, out patients) || patients.Count == 0)
                return ParkInconsistent("Image.PatientID has no Patient.ID match");
            if (patients.Count != 1)
                return ParkInconsistent("Image.PatientID has " + patients.Count.ToString(CultureInfo.InvariantCulture) + " Patient.ID matches");
            if (patients[0].InvalidDetail != null)
                return ParkInconsistent(patients[0].InvalidDetail);

            List<SessionRecord> sessions;
            // An image whose session row is absent still resolves. Resolve accepts a null parse
            // and then leaves the filename eye and session time null.
            if (!sessionsById.TryGetValue(image.SessionId.Value, out sessions) || sessions.Count == 0)
            {
                VantageParsedName parsed;
                VantageFileNames.TryParseSecondary(fileName, out parsed);
                return Resolve(
                    patients[0],
                    image,
                    parsed,
                    ignoredCaseMatch);
            }
            if (sessions.Count != 1)
                return ParkInconsistent("Image.SessionID has " + sessions.Count.ToString(CultureInfo.InvariantCulture) + " Session.ID matches");
            if (sessions[0].PatientId != image.PatientId.Value)
                return ParkInconsistent("Image.PatientID disagrees with Session.PatientID");

            VantageParsedName parsedName;
            VantageFileNames.TryParseSecondary(fileName, out parsedName);
            return Resolve(
                patients[0],
                image,
                parsedName,
                ignoredCaseMatch);
        }

        private void BuildPatientIndexes(JetMdbSnapshot snapshot)
        {
            JetTableData table;
            snapshot.TryGetTable("Patient", out table);
            foreach (var row in table.Rows)
            {
                Guid id;
                // Rows without a GUID ID cannot be indexed and are dropped without being counted.
                if (!TryGet(row, "ID", out id))
                    continue;

                string refCode = null;
                string name = null;
                string gender = null;
                DateTime dateOfBirth = default(DateTime);
                string invalid = null;
                // Checks stop at the first failing column, so InvalidDetail names only that
                // column. RefCode is kept on invalid rows when it was read.
                if (!TryGet(row, "RefCodes", out refCode) || string.IsNullOrEmpty(refCode))
                    invalid = "Patient.RefCodes is missing, empty, or not text";
                else if (!TryGet(row, "Name", out name) || string.IsNullOrEmpty(name))
                    invalid = "Patient.Name is missing, empty, or not text";
                else if (!TryGet(row, "Gender", out gender) || string.IsNullOrEmpty(gender))
                    invalid = "Patient.Gender is missing, empty, or not text";
                else if (!TryGet(row, "DateOfBirth", out dateOfBirth))
                    invalid = "Patient.DateOfBirth is missing or not a DateTime";

                // Only the date part of DateOfBirth is kept.
                var patient = invalid == null
                    ? new PatientRecord(id, refCode, name, gender, dateOfBirth.Date)
                    : new PatientRecord(id, refCode, invalid);
                // Duplicates accumulate under one ID and later park as multiple Patient.ID
                // matches.
                Add(patientsById, id, patient);
            }
        }

        private void BuildSessionIndex(JetMdbSnapshot snapshot)
        {
            JetTableData table;
            snapshot.TryGetTable("Session", out table);
            foreach (var row in table.Rows)
            {
                Guid id;
                Guid patientId;
                DateTime startTime;
                // A session missing any of these three columns is dropped. Later lookups then
                // treat it as a missing session, which still resolves, rather than as an
                // inconsistency.
                if (!TryGet(row, "ID", out id)
                    || !TryGet(row, "PatientID", out patientId)
                    || !TryGet(row, "StartTime", out startTime))
                {
                    continue;
                }
                Add(sessionsById, id, new SessionRecord(patientId, startTime));
            }
        }

        private void BuildImageIndex(JetMdbSnapshot snapshot)
        {
            JetTableData table;
            snapshot.TryGetTable("Image", out table);
            foreach (var row in table.Rows)
            {
                string secondaryName;
                // TryGet fails for a null or non-string value, so such rows land in the
                // not-listable count.
                if (!TryGet(row, "SecondaryFilename", out secondaryName)
                    || secondaryName == null)
                {
                    notListableImageRows++;
                    continue;
                }

                Guid imageId = default(Guid);
                Guid patientId = default(Guid);
                Guid sessionId = default(Guid);
                DateTime captured = default(DateTime);
                // Captured is read before validation, so an invalid row can still carry its
                // capture time into the manifest.
                bool capturedOk = TryGet(row, "Captured", out captured);
                int eye = 0;
                string primary = null;
                string invalid = null;

                // An empty name is still indexed, under the empty key, as an invalid record.
                if (secondaryName.Length == 0)
                    invalid = "Image.SecondaryFilename is empty";
                else if (!TryGet(row, "ID", out imageId))
                    invalid = "Image.ID is missing or not a GUID";
                else if (!TryGet(row, "PatientID", out patientId))
                    invalid = "Image.PatientID is missing or not a GUID";
                else if (!TryGet(row, "SessionID", out sessionId))
                    invalid = "Image.SessionID is missing or not a GUID";
                else if (!capturedOk)
                    invalid = "Image.Captured is missing or not a DateTime";
                else if (!TryGet(row, "Eye", out eye))
                    invalid = "Image.Eye is missing or not an integer";
                else if (!TryGet(row, "PrimaryFilename", out primary)
                    || string.IsNullOrEmpty(primary))
                {
                    invalid = "Image.PrimaryFilename is missing, empty, or not text";
                }

                // An invalid record keeps only the name, the capture time if it was readable, and
                // the detail. Its patient and session ids stay null and Eye stays 0.
                var image = invalid == null
                    ? new ImageRecord(secondaryName, patientId, sessionId, captured, eye)
                    : new ImageRecord(
                        secondaryName,
                        capturedOk ? captured : null,
                        invalid);
                Add(imagesBySecondaryName, secondaryName, image);
            }
        }

        private static VantageIdentityResult Resolve(
            PatientRecord patient,
            ImageRecord image,
            VantageParsedName parsed,
            bool matchedIgnoringCase)
        {
            var name = NameParts.Parse(patient.Name);
            var databaseEye = MapDatabaseEye(image.Eye);
            string filenameEye = parsed == null ? null : MapFilenameEye(parsed.Eye);
            // A mismatch is flagged only when both sides name an eye and they differ. For example,
            // database Eye 1 gives "OS" while filename 'R' gives "OD", so the flag is true; an
            // unknown side never counts.
            bool eyeMismatch = databaseEye != null
                && filenameEye != null
                && !string.Equals(databaseEye, filenameEye, StringComparison.Ordinal);
            return new VantageResolvedIdentity(
                patient.RefCode,
                name.Last,
                name.First,
                name.Middle,
                name.Prefix,
                name.Suffix,
                patient.Gender,
                patient.DateOfBirth,
                patient.Id,
                image.SessionId.Value,
                image.Captured.Value,
                databaseEye,
                filenameEye,
                parsed == null ? null : parsed.SessionDateTime,
                eyeMismatch,
                matchedIgnoringCase);
        }

        private static VantageParkedIdentity Park(
            VantageParkReason reason,
            int matchCount = 0)
        {
            // A parked result with a non-database reason carries no detail text. The count is used
            // only for MultipleMatches.
            return new VantageParkedIdentity(reason, matchCount, null);
        }

        private static VantageParkedIdentity ParkInconsistent(string detail)
        {
            return new VantageParkedIdentity(
                VantageParkReason.InconsistentDatabase,
                0,
                detail);
        }

        /// <summary>
        /// Maps 1 to "OS" and 2 to "OD"; any other value gives null. Resolution and visit building
        /// reject other values before calling this.
        /// </summary>
        private static string MapDatabaseEye(int eye)
        {
            if (eye == 1)
                return "OS";
            if (eye == 2)
                return "OD";
            return null;
        }

        /// <summary>
        /// Maps the filename's 'L' to "OS" and 'R' to "OD"; any other character gives null, which
        /// disables the mismatch check.
        /// </summary>
        private static string MapFilenameEye(char eye)
        {
            if (eye == 'L')
                return "OS";
            if (eye == 'R')
                return "OD";
            return null;
        }

        /// <summary>
        /// Succeeds only when the stored value is of type T. A null or DBNull value fails, and a
        /// boxed Int16 does not pass as an int.
        /// </summary>
        private static bool TryGet<T>(
            IReadOnlyDictionary<string, object> row,
            string column,
            out T value)
        {
            object raw;
            if (VantageStoreSelection.TryGetValue(row, column, out raw) && raw is T)
            {
                value = (T)raw;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Appends to the list under the key, creating the list on first use, so every duplicate is
        /// kept in arrival order.
        /// </summary>
        private static void Add<TKey, TValue>(
            IDictionary<TKey, List<TValue>> index,
            TKey key,
            TValue value)
        {
            List<TValue> list;
            if (!index.TryGetValue(key, out list))
            {
                list = new List<TValue>();
                index.Add(key, list);
            }
            list.Add(value);
        }

        /// <summary>
        /// Collects the photos of one session and tracks their earliest capture time, which becomes
        /// the visit time.
        /// </summary>
        private sealed class VisitBuilder
        {
            private readonly Guid sessionId;
            private readonly PatientRecord patient;
            private readonly List<VantageVisitPhoto> photos =
                new List<VantageVisitPhoto>();
            private DateTime earliest;

            internal VisitBuilder(
                Guid sessionId,
                PatientRecord patient,
                DateTime earliest)
            {
                this.sessionId = sessionId;
                this.patient = patient;
                this.earliest = earliest;
            }

            internal void Add(ImageRecord image)
            {
                DateTime captured = image.Captured.Value;
                if (captured < earliest)
                    earliest = captured;
                photos.Add(new VantageVisitPhoto(
                    image.SecondaryName,
                    captured,
                    MapDatabaseEye(image.Eye)));
            }

            /// <summary>
            /// Photos are ordered by capture time, then by file name ignoring case. Only the last
            /// and first name parts reach the visit.
            /// </summary>
            internal VantageVisit Build()
            {
                var name = NameParts.Parse(patient.Name);
                return new VantageVisit(
                    VantageVisit.KeyForSession(sessionId),
                    patient.Id,
                    patient.RefCode,
                    name.Last,
                    name.First,
                    patient.Gender,
                    patient.DateOfBirth,
                    earliest,
                    photos
                        .OrderBy(photo => photo.CapturedLocal)
                        .ThenBy(
                            photo => photo.SecondaryFileName,
                            StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The second constructor marks an invalid row: InvalidDetail is set, and name, gender and
        /// birth date keep their defaults.
        /// </summary>
        private sealed class PatientRecord
        {
            internal PatientRecord(
                Guid id,
                string refCode,
                string name,
                string gender,
                DateTime dateOfBirth)
            {
                Id = id;
                RefCode = refCode;
                Name = name;
                Gender = gender;
                DateOfBirth = dateOfBirth;
            }

            internal PatientRecord(Guid id, string refCode, string invalidDetail)
            {
                Id = id;
                RefCode = refCode;
                InvalidDetail = invalidDetail;
            }

            internal Guid Id { get; private set; }
            internal string RefCode { get; private set; }
            internal string Name { get; private set; }
            internal string Gender { get; private set; }
            internal DateTime DateOfBirth { get; private set; }
            internal string InvalidDetail { get; private set; }
        }

        private sealed class ImageRecord
        {
            internal ImageRecord(
                string secondaryName,
                Guid patientId,
                Guid sessionId,
                DateTime captured,
                int eye)
            {
                SecondaryName = secondaryName;
                PatientId = patientId;
                SessionId = sessionId;
                Captured = captured;
                Eye = eye;
            }

            /// <summary>
            /// This form is used for invalid rows, so PatientId and SessionId stay null and Eye
            /// stays 0.
            /// </summary>
            internal ImageRecord(
                string secondaryName,
                DateTime? captured,
                string invalidDetail)
            {
                SecondaryName = secondaryName;
                Captured = captured;
                InvalidDetail = invalidDetail;
            }

            internal string SecondaryName { get; private set; }
            internal Guid? PatientId { get; private set; }
            internal Guid? SessionId { get; private set; }
            internal DateTime? Captured { get; private set; }
            internal int Eye { get; private set; }
            internal string InvalidDetail { get; private set; }
        }

        private sealed class SessionRecord
        {
            internal SessionRecord(Guid patientId, DateTime startTime)
            {
                PatientId = patientId;
                StartTime = startTime;
            }

            internal Guid PatientId { get; private set; }
            internal DateTime StartTime { get; private set; }
        }

        private sealed class NameParts
        {
            private NameParts(
                string last,
                string first,
                string middle,
                string prefix,
                string suffix)
            {
                Last = last;
                First = first;
                Middle = middle;
                Prefix = prefix;
                Suffix = suffix;
            }

            internal string Last { get; private set; }
            internal string First { get; private set; }
            internal string Middle { get; private set; }
            internal string Prefix { get; private set; }
            internal string Suffix { get; private set; }

            /// <summary>
            /// Splits on '^' into last, first, middle, prefix and suffix, trimming each part and
            /// turning blanks into null. For example, "Doe^Jane^^Dr" gives Last Doe, First Jane,
            /// Middle null, Prefix Dr. A value without '^' becomes Last alone, and parts after the
            /// fifth are ignored.
            /// </summary>
            internal static NameParts Parse(string value)
            {
                if (value == null)
                    return new NameParts(null, null, null, null, null);
                if (value.IndexOf('^') < 0)
                    return new NameParts(EmptyToNull(value), null, null, null, null);

                var parts = value.Split('^');
                return new NameParts(
                    Part(parts, 0),
                    Part(parts, 1),
                    Part(parts, 2),
                    Part(parts, 3),
                    Part(parts, 4));
            }

            private static string Part(
                IReadOnlyList<string> parts,
                int index)
            {
                // An index beyond the split result gives null, so short values such as "Doe^Jane"
                // leave the middle, prefix and suffix null.
                return index < parts.Count ? EmptyToNull(parts[index]) : null;
            }

            private static string EmptyToNull(string value)
            {
                // A whitespace-only value trims to empty and becomes null.
                string trimmed = value == null ? null : value.Trim();
                return string.IsNullOrEmpty(trimmed) ? null : trimmed;
            }
        }
    }
}
