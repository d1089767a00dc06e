/*
 * Builds a read-only health report for a parsed Vantage database snapshot without changing the
 * snapshot. From is the only way in. It derives the schema capabilities, counts the rows of the
 * three clinical tables, records any header drift, and reads the database and product versions.
 * Only when the schema is recognized does it walk the Patient, Session and Image rows to count
 * coherent joins and filename disagreements. Every step appends to shared error and warning lists,
 * and CanIngest reduces the result to a recognized schema with an empty error list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Non-mutating Vantage database summary for diagnostics. It reports both the
    /// configuration and effective capability outcomes. Missing optional
    /// columns or versions are not failures. Required-table or
    /// required-capability absence yields a failed diagnostic result.</summary>
    public sealed class VantageDatabaseDiagnostics
    {
        /// <summary>Primary diagnostic success requires capability recognition
        /// and no error.</summary>
        public bool CanIngest { get { return Capabilities.IsRecognized && Errors.Count == 0; } }

        public string JetVersionLabel { get; }
        public string DatabaseVersion { get; }
        public IReadOnlyList<string> ProductVersions { get; }
        /// <summary>
        /// Lowercase hex SHA-256 of the table and column layout, so it is always 64 characters; see
        /// ComputeSchemaFingerprint.
        /// </summary>
        public string SchemaFingerprint { get; }
        public VantageSchemaCapabilities Capabilities { get; }
        /// <summary>
        /// The sessionOptional part is six digits from CapabilityBits rather than a boolean, and
        /// bool concatenation prints True/False, e.g. "recognized=True; exportImage=True;
        /// patientMwlOtherPatId=False; sessionOptional=110001; configurationNameValue=True".
        /// </summary>
        public string CapabilitySummary
        {
            get
            {
                return "recognized=" + Capabilities.IsRecognized + "; exportImage=" +
                    Capabilities.HasExportImage + "; patientMwlOtherPatId=" +
                    Capabilities.HasPatientMwlOtherPatId + "; sessionOptional=" +
                    CapabilityBits(Capabilities) + "; configurationNameValue=" +
                    Capabilities.HasConfigurationNameValue;
            }
        }
        public int PatientRowCount { get; }
        public int SessionRowCount { get; }
        public int ImageRowCount { get; }
        /// <summary>
        /// Counts images whose patient and session each resolve to exactly one row, with that
        /// session naming the same patient; it stays 0 when the schema is not recognized.
        /// </summary>
        public int CoherentImageChainCount { get; }
        /// <summary>
        /// Counted only among coherent chains whose secondary filename parsed, so unparsed or
        /// broken images never add to it.
        /// </summary>
        public int EyeMismatchCount { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> Warnings { get; }
        /// <summary>
        /// Either "none" or the comma-joined "name:declared/found" entries that were also reported
        /// as a warning.
        /// </summary>
        public string HeaderRowCountDrift { get; }

        /// <summary>
        /// Reached only through From, which has already filled the error and warning lists in
        /// order.
        /// </summary>
        private VantageDatabaseDiagnostics(
            string jetVersionLabel,
            string databaseVersion,
            IEnumerable<string> productVersions,
            string schemaFingerprint,
            VantageSchemaCapabilities capabilities,
            int patientRowCount,
            int sessionRowCount,
            int imageRowCount,
            int coherentImageChainCount,
            int eyeMismatchCount,
            IEnumerable<string> errors,
            IEnumerable<string> warnings,
            string headerRowCountDrift)
        {
            HeaderRowCountDrift = headerRowCountDrift;
            JetVersionLabel = jetVersionLabel;
            DatabaseVersion = databaseVersion;
            // Copying each sequence into a new list means later changes to the caller's lists do
            // not reach this report.
            ProductVersions = new ReadOnlyCollection<string>(new List<string>(productVersions));
            SchemaFingerprint = schemaFingerprint;
            Capabilities = capabilities;
            PatientRowCount = patientRowCount;
            SessionRowCount = sessionRowCount;
            ImageRowCount = imageRowCount;
            CoherentImageChainCount = coherentImageChainCount;
            EyeMismatchCount = eyeMismatchCount;
            Errors = new ReadOnlyCollection<string>(new List<string>(errors));
            Warnings = new ReadOnlyCollection<string>(new List<string>(warnings));
        }

        /// <summary>
        /// Errors are reserved for an unrecognized schema, an empty or absent clinical table, and
        /// the absence of any coherent chain. Everything else, including missing versions and
        /// malformed rows, becomes a warning and leaves CanIngest true.
        /// </summary>
        public static VantageDatabaseDiagnostics From(JetMdbSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");

            VantageSchemaCapabilities capabilities = VantageSchemaCapabilities.From(snapshot);
            var errors = new List<string>();
            var warnings = new List<string>();
            JetTableData patients, sessions, images;
            // An absent table counts as 0 rows, the same as an empty one, so the empty-table
            // errors below cover both cases.
            int patientCount = snapshot.TryGetTable("Patient", out patients) ? patients.Rows.Count : 0;
            int sessionCount = snapshot.TryGetTable("Session", out sessions) ? sessions.Rows.Count : 0;
            int imageCount = snapshot.TryGetTable("Image", out images) ? images.Rows.Count : 0;
            // The capability Detail text becomes the error message verbatim.
            if (!capabilities.IsRecognized) errors.Add(capabilities.Detail);
            AddEmptyTableError("Patient", patientCount, errors);
            AddEmptyTableError("Session", sessionCount, errors);
            AddEmptyTableError("Image", imageCount, errors);

            // Drift and version reading run even for an unrecognized schema, so their warnings
            // appear regardless of recognition.
            string headerRowCountDrift = DescribeHeaderRowCountDrift(snapshot, warnings);
            string databaseVersion = ReadDatabaseVersion(snapshot, capabilities, warnings);
            IReadOnlyList<string> productVersions = ReadProductVersions(snapshot, capabilities, warnings);
            int coherentChains = 0;
            int eyeMismatches = 0;
            // A present but empty table still reaches the analysis. That table yields no chains,
            // so it ends up with both an empty-table error and the no-coherent-chain error.
            if (capabilities.IsRecognized)
            {
                AnalyzeClinicalHealth(
                    patients,
                    sessions,
                    images,
                    errors,
                    warnings,
                    out coherentChains,
                    out eyeMismatches);
            }

            return new VantageDatabaseDiagnostics(
                snapshot.JetVersionLabel,
                databaseVersion,
                productVersions,
                ComputeSchemaFingerprint(snapshot),
                capabilities,
                patientCount,
                sessionCount,
                imageCount,
                coherentChains,
                eyeMismatches,
                errors,
                warnings,
                headerRowCountDrift);
        }

        /// <summary>Report any table whose header row count and the row count
        /// its pages actually hold answer differently. The rows on the pages
        /// are used, so this is a warning, not an error. Returns the per-table
        /// drift, "none" when the counts answer alike; never null.</summary>
        private static string DescribeHeaderRowCountDrift(JetMdbSnapshot snapshot, ICollection<string> warnings)
        {
            // Entries are collected in the order TableNames yields them, not sorted.
            var drift = new List<string>();
            foreach (string name in snapshot.TableNames)
            {
                JetTableData data;
                // Only tables with parsed rows and a declared count are compared. For example,
                // declared 120 against 118 rows found gives the entry "Image:120/118".
                if (snapshot.TryGetTable(name, out data) &&
                    data.RowsParsed && data.DeclaredRowCount.HasValue &&
                    data.DeclaredRowCount.Value != data.Rows.Count)
                {
                    drift.Add(name + ":" + data.DeclaredRowCount.Value.ToString(CultureInfo.InvariantCulture) +
                        "/" + data.Rows.Count.ToString(CultureInfo.InvariantCulture));
                }
            }
            // The "none" return adds no warning.
            if (drift.Count == 0) return "none";

            string listed = string.Join(",", drift);
            warnings.Add("Table header row count differs from the rows on its pages (declared/found): " +
                listed + ". The rows on the pages are used.");
            return listed;
        }

        /// <summary>
        /// Parses the rows of each table into small typed records and counts malformed rows and
        /// duplicate keys. It then groups patients and sessions by ID so each image can be
        /// classified as coherent, linked to a patient only, or broken. Coherent images are further
        /// checked for RefCode and eye disagreements against their parsed secondary filename.
        /// </summary>
        private static void AnalyzeClinicalHealth(
            JetTableData patientTable,
            JetTableData sessionTable,
            JetTableData imageTable,
            ICollection<string> errors,
            ICollection<string> warnings,
            out int coherentChains,
            out int eyeMismatches)
        {
            var patients = new List<PatientHealthRow>();
            var sessions = new List<SessionHealthRow>();
            var images = new List<ImageHealthRow>();
            int malformedPatients = 0;
            int malformedSessions = 0;
            int malformedImages = 0;
            int invalidSecondaryNames = 0;

            // Read each required column through the type-guarded helper so a
            // row with an absent or wrongly typed required value is counted as
            // malformed instead of failing the whole file.
            foreach (IReadOnlyDictionary<string, object> row in patientTable.Rows)
            {
                Guid id;
                string name, gender, refCode;
                DateTime birth;
                // DateOfBirth is type-checked but not kept; a row lacking it is still malformed.
                if (!TryGet(row, "ID", out id) || !TryGet(row, "Name", out name) || string.IsNullOrEmpty(name) ||
                    !TryGet(row, "Gender", out gender) || string.IsNullOrEmpty(gender) ||
                    !TryGet(row, "DateOfBirth", out birth) ||
                    !TryGet(row, "RefCodes", out refCode) || string.IsNullOrEmpty(refCode))
                {
                    malformedPatients++;
                    continue;
                }
                patients.Add(new PatientHealthRow(id, refCode));
            }

            foreach (IReadOnlyDictionary<string, object> row in sessionTable.Rows)
            {
                Guid id, patientId;
                DateTime startTime;
                // StartTime is likewise only checked, not stored.
                if (!TryGet(row, "ID", out id) || !TryGet(row, "PatientID", out patientId) ||
                    !TryGet(row, "StartTime", out startTime))
                {
                    malformedSessions++;
                    continue;
                }
                sessions.Add(new SessionHealthRow(id, patientId));
            }

            foreach (IReadOnlyDictionary<string, object> row in imageTable.Rows)
            {
                Guid id, patientId, sessionId;
                DateTime captured;
                string primaryName;
                string secondaryName;
                int eye;
                // Eye must be exactly 1 or 2. Any other integer, e.g. 0 or 3, marks the row
                // malformed, as does a non-int value.
                if (!TryGet(row, "ID", out id) || !TryGet(row, "PatientID", out patientId) ||
                    !TryGet(row, "SessionID", out sessionId) || !TryGet(row, "Captured", out captured) ||
                    !TryGet(row, "PrimaryFilename", out primaryName) || string.IsNullOrEmpty(primaryName) ||
                    !TryGet(row, "SecondaryFilename", out secondaryName) || string.IsNullOrEmpty(secondaryName) ||
                    !TryGet(row, "Eye", out eye) || (eye != 1 && eye != 2))
                {
                    malformedImages++;
                    continue;
                }

                VantageParsedName parsed;
                // A filename that fails to parse still keeps its image row and still counts toward
                // the chains; only the later RefCode and eye checks skip it when ParsedName is
                // null.
                if (!VantageFileNames.TryParseSecondary(secondaryName, out parsed)) invalidSecondaryNames++;
                images.Add(new ImageHealthRow(id, patientId, sessionId, secondaryName, eye, parsed));
            }

            AddCountWarning("Patient has {0} malformed required row(s); those rows park individually.",
                malformedPatients, warnings);
            AddCountWarning("Session has {0} malformed required row(s); those rows park individually.",
                malformedSessions, warnings);
            AddCountWarning("Image has {0} malformed required row(s); those rows park individually.",
                malformedImages, warnings);
            // Duplicate checks see only well-formed rows, so a duplicated ID on a malformed row is
            // not reported here.
            AddDuplicateWarning("Patient.ID", patients.Select(row => row.Id), warnings);
            AddDuplicateWarning("Session.ID", sessions.Select(row => row.Id), warnings);
            AddDuplicateWarning("Image.ID", images.Select(row => row.Id), warnings);
            AddDuplicateWarning("Image.SecondaryFilename", images.Select(row => row.SecondaryName), warnings);

            // Group keeps every row under its key, so a duplicated ID shows up later as a list
            // with more than one entry.
            var patientsById = Group(patients, row => row.Id);
            var sessionsById = Group(sessions, row => row.Id);
            // A session whose PatientID matches no patient, or two or more patients, counts as
            // broken.
            int sessionsMissingParents = sessions.Count(session => !HasExactlyOne(patientsById, session.PatientId));
            AddCountWarning("Session has {0} broken PatientID join(s); affected files park individually.",
                sessionsMissingParents, warnings);

            coherentChains = 0;
            eyeMismatches = 0;
            int imagesWithBrokenJoins = 0;
            int imagesLinkedPatientOnly = 0;
            int refCodeMismatches = 0;
            foreach (ImageHealthRow image in images)
            {
                List<PatientHealthRow> linkedPatients;
                // An image whose patient resolves to exactly one row but whose SessionID matches
                // no session at all is counted as patient-only and skipped. A SessionID shared by
                // two sessions is not absent, so such an image falls through to the broken case
                // instead.
                if (patientsById.TryGetValue(image.PatientId, out linkedPatients) &&
                    linkedPatients.Count == 1 && !sessionsById.ContainsKey(image.SessionId))
                {
                    imagesLinkedPatientOnly++;
                    continue;
                }

                List<SessionHealthRow> session;
                // For example, an image naming patient P and session S, where S exists once but
                // names patient Q, is broken even though P exists.
                if (!patientsById.TryGetValue(image.PatientId, out linkedPatients) ||
                    linkedPatients.Count != 1 ||
                    !sessionsById.TryGetValue(image.SessionId, out session) || session.Count != 1 ||
                    session[0].PatientId != image.PatientId)
                {
                    imagesWithBrokenJoins++;
                    continue;
                }

                // A chain is coherent before any filename check, so a parse failure never reduces
                // this count.
                coherentChains++;
                if (image.ParsedName == null) continue;
                if (!string.Equals(linkedPatients[0].RefCode, image.ParsedName.PrefixRefCode, StringComparison.Ordinal))
                    refCodeMismatches++;
                // In the database, 1 means left; in the filename, 'L' means left. An image row
                // with Eye 2 and a filename eye of 'L' therefore counts one mismatch.
                bool databaseLeft = image.Eye == 1;
                bool filenameLeft = image.ParsedName.Eye == 'L';
                if (databaseLeft != filenameLeft) eyeMismatches++;
            }

            AddCountWarning("Image has {0} broken Patient/Session join(s); affected files park individually.",
                imagesWithBrokenJoins, warnings);
            AddCountWarning("Image has {0} photo(s) with no usable Session row; they resolve by the " +
                "patient their image row names.", imagesLinkedPatientOnly, warnings);
            // This is the only error this method adds; every other finding becomes a warning.
            if (coherentChains == 0) errors.Add("No coherent Patient <- Session <- Image chain exists.");
            AddCountWarning("Image has {0} Secondary filename(s) outside the recognized grammar.",
                invalidSecondaryNames, warnings);
            AddCountWarning("Image has {0} filename RefCode disagreement(s).", refCodeMismatches, warnings);
            AddCountWarning("Image has {0} database/filename eye disagreement(s); database eye remains authoritative.",
                eyeMismatches, warnings);

            // The comparison is ordinal and case-sensitive, so "AB1" and "ab1" fall in different
            // groups. The count is of groups, not rows.
            int duplicateRefCodes = patients.GroupBy(row => row.RefCode, StringComparer.Ordinal)
                .Count(group => group.Count() > 1);
            AddCountWarning("Patient.RefCodes has {0} duplicate value group(s).", duplicateRefCodes, warnings);
        }

        /// <summary>
        /// Returns a version only when exactly one well-formed "DatabaseVersion" row exists;
        /// otherwise it warns and returns null.
        /// </summary>
        private static string ReadDatabaseVersion(
            JetMdbSnapshot snapshot,
            VantageSchemaCapabilities capabilities,
            ICollection<string> warnings)
        {
            if (!capabilities.HasConfigurationNameValue)
            {
                warnings.Add("Configuration.Name/Value is unavailable; database version is unavailable.");
                return null;
            }

            JetTableData configuration;
            snapshot.TryGetTable("Configuration", out configuration);
            var values = new List<string>();
            int malformed = 0;
            foreach (IReadOnlyDictionary<string, object> row in configuration.Rows)
            {
                string name;
                // Rows with other names, or with a non-text Name, are skipped without being
                // counted as malformed.
                if (!TryGet(row, "Name", out name) || !string.Equals(name, "DatabaseVersion", StringComparison.Ordinal))
                    continue;
                string value;
                if (!TryGet(row, "Value", out value) || string.IsNullOrWhiteSpace(value))
                {
                    malformed++;
                    continue;
                }
                string bounded = NormalizeDiagnosticVersion(value);
                if (bounded.Length == 0) malformed++;
                else values.Add(bounded);
            }
            // Two rows both holding "1.0" give values.Count 2 and are reported as ambiguous,
            // because values is a list and not a set.
            if (values.Count == 1 && malformed == 0) return values[0];

            warnings.Add(values.Count + malformed == 0
                ? "Configuration.DatabaseVersion is absent."
                : "Configuration.DatabaseVersion is ambiguous or malformed.");
            return null;
        }

        /// <summary>
        /// Returns the distinct nonempty product versions in ordinal order, or an empty list with a
        /// warning when the column is unavailable or yields nothing.
        /// </summary>
        private static IReadOnlyList<string> ReadProductVersions(
            JetMdbSnapshot snapshot,
            VantageSchemaCapabilities capabilities,
            ICollection<string> warnings)
        {
            if (!capabilities.HasSessionProductVersions)
            {
                warnings.Add("Session.ProductVersions is unavailable; Vantage product version is unavailable.");
                return new ReadOnlyCollection<string>(new List<string>());
            }

            JetTableData sessions;
            snapshot.TryGetTable("Session", out sessions);
            var distinct = new HashSet<string>(StringComparer.Ordinal);
            int malformed = 0;
            foreach (IReadOnlyDictionary<string, object> row in sessions.Rows)
            {
                object raw;
                // An absent or null cell is skipped silently; whitespace-only text is also skipped
                // without counting.
                if (!VantageStoreSelection.TryGetValue(row, "ProductVersions", out raw) || raw == null) continue;
                string value = raw as string;
                // The malformed count also includes text that becomes empty after normalization,
                // e.g. a lone control character, which passes the whitespace check.
                if (value == null) malformed++;
                else if (!string.IsNullOrWhiteSpace(value))
                {
                    string bounded = NormalizeDiagnosticVersion(value);
                    if (bounded.Length == 0) malformed++;
                    else distinct.Add(bounded);
                }
            }
            if (malformed != 0)
                warnings.Add("Session.ProductVersions has " + malformed.ToString() + " non-text value(s).");
            if (distinct.Count == 0)
                warnings.Add("Session.ProductVersions contains no nonempty Vantage product version.");
            // " 7.1" and "7.1\r" both normalize to "7.1", so the set keeps a single entry.
            return new ReadOnlyCollection<string>(
                distinct.OrderBy(value => value, StringComparer.Ordinal).ToList());
        }

        /// <summary>
        /// Hashes the JET label, each table name and its column names. Tables and columns are
        /// sorted case-insensitively and uppercased, so neither ordering nor letter case changes
        /// the result, while column types and row data never enter it.
        /// </summary>
        private static string ComputeSchemaFingerprint(JetMdbSnapshot snapshot)
        {
            var encoded = new StringBuilder();
            // Each token is length-prefixed, so "AB" then "C" encodes as "2:AB|1:C|" and "A" then
            // "BC" as "1:A|2:BC|"; token boundaries cannot blur into the same text.
            AppendToken(encoded, snapshot.JetVersionLabel.ToUpperInvariant());
            encoded.Append(';');
            foreach (string name in snapshot.TableNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                JetTableData table;
                snapshot.TryGetTable(name, out table);
                AppendToken(encoded, name.ToUpperInvariant());
                foreach (string column in table.ColumnNames.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                    AppendToken(encoded, column.ToUpperInvariant());
                encoded.Append(';');
            }
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(encoded.ToString())))
                    .Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Replaces control characters with spaces, stops after 128 characters, then trims.
        /// "1.2\r\n" becomes "1.2  " and then "1.2". Because the cap applies before trimming, a
        /// result can be shorter than 128 even when the input was longer.
        /// </summary>
        private static string NormalizeDiagnosticVersion(string value)
        {
            const int MaximumReportedVersionLength = 128;
            var result = new StringBuilder(Math.Min(value.Length, MaximumReportedVersionLength));
            for (int i = 0; i < value.Length && result.Length < MaximumReportedVersionLength; i++)
            {
                char character = value[i];
                result.Append(char.IsControl(character) ? ' ' : character);
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Writes the value's length, a colon, the value and a bar.
        /// </summary>
        private static void AppendToken(StringBuilder target, string value)
        {
            target.Append(value.Length).Append(':').Append(value).Append('|');
        }

        /// <summary>
        /// Six digits in fixed order: study UID, accession number, referring physician, requested
        /// procedure, PAM version, product versions. All present except the last gives "111110".
        /// </summary>
        private static string CapabilityBits(VantageSchemaCapabilities capabilities)
        {
            return Bool(capabilities.HasSessionMwlStudyUid) +
                   Bool(capabilities.HasSessionMwlAccessionNum) +
                   Bool(capabilities.HasSessionMwlReferPhyName) +
                   Bool(capabilities.HasSessionMwlRequestedProcId) +
                   Bool(capabilities.HasSessionPamVersion) +
                   Bool(capabilities.HasSessionProductVersions);
        }
        private static string Bool(bool value) { return value ? "1" : "0"; }

        /// <summary>
        /// An absent table reaches here with count 0, so it gets the same message as an empty one.
        /// </summary>
        private static void AddEmptyTableError(string table, int count, ICollection<string> errors)
        {
            if (count == 0) errors.Add(table + " has no clinical rows.");
        }

        /// <summary>
        /// Like AddCountWarning but targets the error list; a zero count adds nothing.
        /// </summary>
        private static void AddCountError(string format, int count, ICollection<string> errors)
        {
            if (count != 0) errors.Add(string.Format(CultureInfo.InvariantCulture, format, count));
        }

        /// <summary>
        /// A zero count adds nothing, so a clean database produces no entry for that check.
        /// </summary>
        private static void AddCountWarning(string format, int count, ICollection<string> warnings)
        {
            if (count != 0) warnings.Add(string.Format(CultureInfo.InvariantCulture, format, count));
        }

        /// <summary>
        /// Counts groups, not rows, under default equality: three rows sharing one ID give 1.
        /// </summary>
        private static void AddDuplicateWarning<T>(string field, IEnumerable<T> values, ICollection<string> warnings)
        {
            int duplicates = values.GroupBy(value => value).Count(group => group.Count() > 1);
            if (duplicates != 0)
                warnings.Add(field + " has " + duplicates.ToString() + " duplicate value group(s); affected lookups park individually.");
        }

        /// <summary>
        /// Lists keep input order within each key, and every key maps to a nonempty list.
        /// </summary>
        private static Dictionary<TKey, List<TValue>> Group<TKey, TValue>(
            IEnumerable<TValue> values,
            Func<TValue, TKey> keySelector)
        {
            var result = new Dictionary<TKey, List<TValue>>();
            foreach (TValue value in values)
            {
                TKey key = keySelector(value);
                List<TValue> list;
                if (!result.TryGetValue(key, out list))
                {
                    list = new List<TValue>();
                    result.Add(key, list);
                }
                list.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Both an absent key and a duplicated key return false, which is how joins treat them
        /// alike.
        /// </summary>
        private static bool HasExactlyOne<TKey, TValue>(
            IDictionary<TKey, List<TValue>> values,
            TKey key)
        {
            List<TValue> list;
            return values.TryGetValue(key, out list) && list.Count == 1;
        }

        /// <summary>
        /// The boxed value must already be of type T. A null cell or a different boxed type, e.g. a
        /// short read as int, returns false with default(T).
        /// </summary>
        private static bool TryGet<T>(
            IReadOnlyDictionary<string, object> row,
            string column,
            out T value)
        {
            if (row == null) { value = default(T); return false; }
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
        /// Only the fields the join and RefCode checks need.
        /// </summary>
        private sealed class PatientHealthRow
        {
            internal PatientHealthRow(Guid id, string refCode)
            {
                Id = id;
                RefCode = refCode;
            }

            internal Guid Id { get; }
            internal string RefCode { get; }
        }

        /// <summary>
        /// Keeps the key and the parent link used for join checks.
        /// </summary>
        private sealed class SessionHealthRow
        {
            internal SessionHealthRow(Guid id, Guid patientId)
            {
                Id = id;
                PatientId = patientId;
            }

            internal Guid Id { get; }
            internal Guid PatientId { get; }
        }

        /// <summary>
        /// ParsedName is whatever TryParseSecondary produced, and later checks read it only when it
        /// is not null.
        /// </summary>
        private sealed class ImageHealthRow
        {
            internal ImageHealthRow(
                Guid id,
                Guid patientId,
                Guid sessionId,
                string secondaryName,
                int eye,
                VantageParsedName parsedName)
            {
                Id = id;
                PatientId = patientId;
                SessionId = sessionId;
                SecondaryName = secondaryName;
                Eye = eye;
                ParsedName = parsedName;
            }

            internal Guid Id { get; }
            internal Guid PatientId { get; }
            internal Guid SessionId { get; }
            internal string SecondaryName { get; }
            internal int Eye { get; }
            internal VantageParsedName ParsedName { get; }
        }
    }
}
