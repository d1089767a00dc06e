/*
 * Defines the data types used to find and qualify an Optos Vantage Jet database: manifest entries
 * naming captured secondary files, a schema check, store candidates and their evaluation results.
 * VantageSchemaCapabilities.From inspects a snapshot's Patient, Session and Image tables, records
 * every missing required table or column, and separately flags optional tables and columns. A
 * VantageStoreCandidate carries either a parsed snapshot or the error from reading it, along with
 * a frozen sample of secondary file names found on disk. VantageStoreCandidateEvaluation bundles
 * such a candidate with its capabilities, row counts, matched-name count and qualification
 * verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Immutable manifest row; the three-argument constructor leaves PatientKey null.
    /// </summary>
    public sealed class VantageManifestEntry
    {
        public VantageManifestEntry(string secondaryFileName, DateTime capturedLocal, bool isResolvable)
            : this(secondaryFileName, capturedLocal, isResolvable, null)
        {
        }

        public VantageManifestEntry(string secondaryFileName, DateTime capturedLocal, bool isResolvable, string patientKey)
        {
            SecondaryFileName = secondaryFileName;
            CapturedLocal = capturedLocal;
            IsResolvable = isResolvable;
            PatientKey = patientKey;
        }

        public string SecondaryFileName { get; }
        public DateTime CapturedLocal { get; }
        public bool IsResolvable { get; }
        public string PatientKey { get; }
    }

    /// <summary>
    /// Detection result for the Optos Vantage schema in a Jet snapshot: a required piece missing
    /// means the schema is not recognized, and optional pieces are only detected.
    /// Required hinges: Patient(ID, Name, Gender, DateOfBirth, RefCodes), Session(ID, PatientID,
    /// StartTime), Image(ID, PatientID, SessionID, Captured, PrimaryFilename, SecondaryFilename,
    /// Eye). ExportImage, Patient.MWLOtherPatID, and Configuration(Name, Value) are optional.
    /// </summary>
    public sealed class VantageSchemaCapabilities
    {
        /// <summary>
        /// Each absent column listed here adds "Table.Column" to MissingRequired, and an absent
        /// table adds "Table (table)" in place of its columns.
        /// </summary>
        static readonly string[] PatientRequired = { "ID", "Name", "Gender", "DateOfBirth", "RefCodes" };
        static readonly string[] SessionRequired = { "ID", "PatientID", "StartTime" };
        static readonly string[] ImageRequired = { "ID", "PatientID", "SessionID", "Captured",
            "PrimaryFilename", "SecondaryFilename", "Eye" };

        /// <summary>
        /// Read-only wrapper over the four table names Patient, Session, Image and Configuration,
        /// so callers cannot replace entries.
        /// </summary>
        public static readonly IReadOnlyList<string> RowTables = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
            new[] { "Patient", "Session", "Image", "Configuration" });

        VantageSchemaCapabilities(bool isRecognized, IEnumerable<string> missingRequired,
            bool hasExportImage, bool hasPatientMwlOtherPatId, bool hasConfigurationNameValue,
            ISet<string> sessionColumns)
        {
            IsRecognized = isRecognized;
            // The missing names are copied, so later changes to the caller's list do not show
            // through.
            MissingRequired = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                missingRequired.ToList());
            // From passes missing.Count == 0 as isRecognized, so Detail lists pieces only when
            // some are missing.
            Detail = IsRecognized
                ? "Recognized Vantage Patient/Session/Image schema."
                : "Missing required Vantage schema pieces: " + string.Join(", ", MissingRequired) + ".";
            HasExportImage = hasExportImage;
            HasPatientMwlOtherPatId = hasPatientMwlOtherPatId;
            HasConfigurationNameValue = hasConfigurationNameValue;
            // Optional Session columns.
            HasSessionMwlStudyUid = sessionColumns.Contains("MWLStudyUID");
            HasSessionMwlAccessionNum = sessionColumns.Contains("MWLAccessionNum");
            HasSessionMwlReferPhyName = sessionColumns.Contains("MWLReferPhyName");
            HasSessionMwlRequestedProcId = sessionColumns.Contains("MWLRequestedProcID");
            HasSessionPamVersion = sessionColumns.Contains("PamVersion");
            HasSessionProductVersions = sessionColumns.Contains("ProductVersions");
        }

        public bool IsRecognized { get; }
        public bool NotRecognized => !IsRecognized;
        public string Detail { get; }
        public IReadOnlyList<string> MissingRequired { get; }
        // Optional surfaces: ExportImage, Patient.MWLOtherPatID, and Configuration Name/Value.
        public bool HasExportImage { get; }
        public bool HasPatientMwlOtherPatId { get; }
        public bool HasConfigurationNameValue { get; }
        // Optional Session columns.
        public bool HasSessionMwlStudyUid { get; }
        public bool HasSessionMwlAccessionNum { get; }
        public bool HasSessionMwlReferPhyName { get; }
        public bool HasSessionMwlRequestedProcId { get; }
        public bool HasSessionPamVersion { get; }
        public bool HasSessionProductVersions { get; }
        /// <summary>
        /// True only when all six optional Session columns were found; a missing Session table
        /// makes it false.
        /// </summary>
        public bool HasAllOptionalSessionColumns =>
            HasSessionMwlStudyUid && HasSessionMwlAccessionNum && HasSessionMwlReferPhyName
            && HasSessionMwlRequestedProcId && HasSessionPamVersion && HasSessionProductVersions;

        public static VantageSchemaCapabilities From(JetMdbSnapshot snapshot)
        {
            // A null snapshot throws rather than producing an unrecognized result.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Required tables are checked in the order Patient, Session, Image, and
            // MissingRequired lists problems in that order. Example: a snapshot with no Session
            // table, whose Image lacks Eye, gives "Session (table)" and "Image.Eye", IsRecognized
            // false, and every Session flag false because no Session columns were collected.
            // Optional checks never add to this list, so they cannot change IsRecognized.
            var missing = new List<string>();
            var patient = CheckRequired(snapshot, "Patient", PatientRequired, missing);
            var session = CheckRequired(snapshot, "Session", SessionRequired, missing);
            CheckRequired(snapshot, "Image", ImageRequired, missing);
            var exportImage = snapshot.TryGetTable("ExportImage", out _);
            // MWLOtherPatID is checked whenever a Patient table exists, even one missing required
            // columns, because CheckRequired still returns it.
            bool hasMwlOtherPatId = patient != null && HasColumn(patient, "MWLOtherPatID");
            // Configuration counts only when the table has both a Name and a Value column.
            bool hasConfiguration = snapshot.TryGetTable("Configuration", out var configuration)
                && HasColumn(configuration, "Name") && HasColumn(configuration, "Value");
            // A case-insensitive set, so the constructor's Contains calls match "mwlstudyuid" as
            // well as "MWLStudyUID".
            var sessionColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (session != null) sessionColumns.UnionWith(session.ColumnNames);
            return new VantageSchemaCapabilities(missing.Count == 0, missing, exportImage, hasMwlOtherPatId,
                hasConfiguration, sessionColumns);
        }

        /// <summary>
        /// Returns the table even when required columns are missing, so callers can still probe its
        /// optional columns; returns null only when the table itself is absent.
        /// </summary>
        static JetTableData CheckRequired(JetMdbSnapshot snapshot, string tableName,
            IEnumerable<string> requiredColumns, ICollection<string> missing)
        {
            JetTableData table;
            if (!snapshot.TryGetTable(tableName, out table))
            {
                missing.Add(tableName + " (table)");
                return null;
            }
            foreach (string column in requiredColumns)
                if (!HasColumn(table, column)) missing.Add(tableName + "." + column);
            return table;
        }

        static bool HasColumn(JetTableData table, string name)
        {
            // Column names match without case.
            return table.ColumnNames.Any(column =>
                string.Equals(column, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A candidate Jet store file: its snapshot or its read error, plus a sample of on-disk
    /// secondary file names.
    /// </summary>
    public sealed class VantageStoreCandidate
    {
        public VantageStoreCandidate(string fileName, JetMdbSnapshot snapshot,
            IEnumerable<string> sampleOfDiskSecondaryNames) : this(fileName, snapshot,
            sampleOfDiskSecondaryNames, 0L)
        {
        }

        /// <summary>
        /// A null name or snapshot throws, ReadError stays null, and the three-argument form passes
        /// a last-write time of 0.
        /// </summary>
        public VantageStoreCandidate(string fileName, JetMdbSnapshot snapshot,
            IEnumerable<string> sampleOfDiskSecondaryNames, long lastWriteUtcTicks)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            FileName = fileName;
            Snapshot = snapshot;
            SampleOfDiskSecondaryNames = Freeze(sampleOfDiskSecondaryNames);
            // Negative ticks are clamped to 0, the same value used when no time is given.
            LastWriteUtcTicks = lastWriteUtcTicks < 0 ? 0 : lastWriteUtcTicks;
        }

        public VantageStoreCandidate(string fileName, JetFormatException readError,
            IEnumerable<string> sampleOfDiskSecondaryNames) : this(fileName, readError,
            sampleOfDiskSecondaryNames, 0L)
        {
        }

        /// <summary>
        /// Mirrors the snapshot constructor but leaves Snapshot null, so each candidate carries
        /// exactly one of Snapshot and ReadError.
        /// </summary>
        public VantageStoreCandidate(string fileName, JetFormatException readError,
            IEnumerable<string> sampleOfDiskSecondaryNames, long lastWriteUtcTicks)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            if (readError == null) throw new ArgumentNullException(nameof(readError));
            FileName = fileName;
            ReadError = readError;
            SampleOfDiskSecondaryNames = Freeze(sampleOfDiskSecondaryNames);
            LastWriteUtcTicks = lastWriteUtcTicks < 0 ? 0 : lastWriteUtcTicks;
        }

        public string FileName { get; }
        public JetMdbSnapshot Snapshot { get; }
        public JetFormatException ReadError { get; }

        public IReadOnlyList<string> SampleOfDiskSecondaryNames { get; }

        public long LastWriteUtcTicks { get; }

        static IReadOnlyList<string> Freeze(IEnumerable<string> names)
        {
            // A null sequence becomes an empty list, and ToList takes a copy, so changes to the
            // caller's collection after construction do not reach the candidate.
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                (names ?? Enumerable.Empty<string>()).ToList());
        }
    }

    /// <summary>The read-only qualification result.</summary>
    public sealed class VantageStoreCandidateEvaluation
    {
        /// <summary>
        /// Only this assembly can build evaluations, and the values are stored as given, without
        /// checks.
        /// </summary>
        internal VantageStoreCandidateEvaluation(VantageStoreCandidate candidate,
            VantageSchemaCapabilities capabilities,
            VantageDatabaseDiagnostics diagnostics, int patientRowCount, int imageRowCount,
            int matchedDiskNameCount, bool qualifies, string reason)
        {
            Candidate = candidate;
            Capabilities = capabilities;
            Diagnostics = diagnostics;
            PatientRowCount = patientRowCount;
            ImageRowCount = imageRowCount;
            MatchedDiskNameCount = matchedDiskNameCount;
            Qualifies = qualifies;
            Reason = reason;
        }

        public VantageStoreCandidate Candidate { get; }
        public VantageSchemaCapabilities Capabilities { get; }
        public VantageDatabaseDiagnostics Diagnostics { get; }
        public int PatientRowCount { get; }
        public int ImageRowCount { get; }
        public int MatchedDiskNameCount { get; }
        /// <summary>
        /// Read through the candidate on each access; the sample was copied when the candidate was
        /// built, so this count does not change.
        /// </summary>
        public int DiskNameSampleCount => Candidate.SampleOfDiskSecondaryNames.Count;
        public bool Qualifies { get; }
        public string Reason { get; }
    }
}
