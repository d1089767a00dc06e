using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// One row of tbl_basic_patient, as EyeSuite stores it.
    /// </summary>
    public sealed class EyeSuitePatientRow
    {
        public uint PatientKey { get; internal set; }

        /// <summary>EyeSuite's free-text patient ID.</summary>
        public string PatientId { get; internal set; }

        public string LastName { get; internal set; }
        public string FirstName { get; internal set; }

        /// <summary>Null where it is absent.</summary>
        public DateTime? BirthDate { get; internal set; }

        public int GenderCode { get; internal set; }

        /// <summary>Null where the code is NULL, not where it is 0.</summary>
        public int? EthnicityCode { get; internal set; }

        /// <summary>When EyeSuite last had this patient open. Null where the
        /// column holds no date.</summary>
        public DateTime? LastCall { get; internal set; }

        public bool Deleted { get; internal set; }
        public string Uuid { get; internal set; }
    }

    /// <summary>
    /// One examination joined to its perimetry row: the exam header plus the
    /// peri metadata that identifies it, without the BLOB.
    /// </summary>
    public sealed class EyeSuiteStaticExamRow
    {
        public uint ExaminationKey { get; internal set; }
        public uint PatientKey { get; internal set; }

        /// <summary>tbl_basic_examination.category, which says what kind of
        /// exam this is; EyeSuiteDatabase.StaticPerimetryCategory is the one that
        /// means static perimetry.</summary>
        public int Category { get; internal set; }

        public int Method { get; internal set; }
        public bool Deleted { get; internal set; }

        /// <summary>0 when EyeSuite filed the exam with no archive folder.</summary>
        public uint ArchiveKey { get; internal set; }

        /// <summary>EyeSuite's own record of when the exam ran. Null where the
        /// database holds no time.</summary>
        public DateTime? Timestamp { get; internal set; }

        /// <summary>Primary key of tbl_peri_examination, the key exam reads
        /// page by.</summary>
        public uint PeriKey { get; internal set; }

        /// <summary>The eye column; -1 where it is NULL.</summary>
        public int EyeCode { get; internal set; }

        public int DeviceId { get; internal set; }
        public string Program { get; internal set; }
        public string Status { get; internal set; }
        public int Strategy { get; internal set; }

        /// <summary>The examduration column; null where it holds no time.</summary>
        public TimeSpan? Duration { get; internal set; }

        public int Stimulus { get; internal set; }
        public bool Duplicate { get; internal set; }

        /// <summary>The exambin BLOB length, read without transferring the
        /// blob to find out.</summary>
        public long ExamBinaryLength { get; internal set; }
    }

    /// <summary>
    /// One tbl_peri_examination row's exambin BLOB. Not every peri row holds
    /// one, so Length matters.
    /// </summary>
    public sealed class EyeSuiteExamBinaryRow
    {
        private readonly byte[] data;

        internal EyeSuiteExamBinaryRow(uint periKey, uint examinationKey, byte[] data)
        {
            PeriKey = periKey;
            ExaminationKey = examinationKey;
            this.data = data ?? new byte[0];
        }

        public uint PeriKey { get; }
        public uint ExaminationKey { get; }
        public int Length => data.Length;

        /// <summary>A copy, so the caller cannot change the bytes this row
        /// holds.</summary>
        public byte[] ToArray() => (byte[])data.Clone();
    }

    public sealed class EyeSuiteVersionRow
    {
        internal EyeSuiteVersionRow(int module, string databaseVersion)
        {
            Module = module;
            DatabaseVersion = databaseVersion;
        }

        public int Module { get; }
        public string DatabaseVersion { get; }
    }

    /// <summary>
    /// Which exams a read wants, and how many: the cursor and page size.
    /// </summary>
    public sealed class EyeSuiteExamQuery
    {
        /// <summary>
        /// The most rows one read returns. A caller that wants more pages
        /// through AfterPeriKey.
        /// </summary>
        public const int MaxLimit = 10000;

        /// <summary>Only exams after this perimetry key: the cursor. 0 takes
        /// them all.</summary>
        public uint AfterPeriKey { get; set; }

        /// <summary>Only exams timestamped at or after this; null for no bound.</summary>
        public DateTime? Since { get; set; }

        /// <summary>Only one patient's exams, by key; null for all.</summary>
        public uint? PatientKey { get; set; }

        public int Limit { get; set; } = 500;
    }

    /// <summary>
    /// Read access to EyeSuite's own MySQL database. SELECT only; no schema
    /// change, no write. Selected columns are named rather than SELECT *.
    /// </summary>
    public sealed class EyeSuiteDatabase
    {
        public const string DefaultDatabaseName = "octosoft";
        public const string PatientTable = "tbl_basic_patient";
        public const string ExaminationTable = "tbl_basic_examination";
        public const string PerimetryTable = "tbl_peri_examination";
        public const string VersionTable = "tbl_basic_version";

        /// <summary>tbl_basic_examination.category of a static perimetry exam;
        /// ReadStaticExams reads only these.</summary>
        public const int StaticPerimetryCategory = 1000;

        /// <summary>The tables a read needs; a database missing any of them is
        /// not one this can read.</summary>
        public static readonly IReadOnlyList<string> RequiredTables = new ReadOnlyCollection<string>(
            new[] { PatientTable, ExaminationTable, PerimetryTable });

        private static readonly Regex SafeName = new Regex(@"\A[A-Za-z0-9_]{1,64}\z", RegexOptions.CultureInvariant);
        private const string PatientSelect =
            "SELECT pk_patient, patientid, name, firstname, birthdate, gender, ethnicity, lastcall, deleteflag, uuid"
            + " FROM tbl_basic_patient";
        private readonly IMySqlQueryExecutor executor;

        public EyeSuiteDatabase(IMySqlQueryExecutor executor)
        {
            if (executor == null)
            {
                throw new ArgumentNullException(nameof(executor));
            }
            this.executor = executor;
        }

        public string ReadServerVersion(CancellationToken cancellationToken)
        {
            var result = this.executor.Query("SELECT VERSION()", cancellationToken);
            return result.Rows.Count == 0 ? null : result.Rows[0].GetString(0);
        }

        public IReadOnlyList<EyeSuiteVersionRow> ReadVersionRows(CancellationToken cancellationToken)
        {
            var result = this.executor.Query(
                "SELECT modul, dbversion FROM tbl_basic_version ORDER BY modul",
                cancellationToken);
            var rows = new List<EyeSuiteVersionRow>(result.Rows.Count);
            foreach (var source in result.Rows)
            {
                rows.Add(new EyeSuiteVersionRow(source.GetInt32(0) ?? 0, source.GetString(1)));
            }
            return rows;
        }

        public bool TableExists(string table, CancellationToken cancellationToken)
        {
            RequireSafeName(table);
            var result = this.executor.Query(
                $"SHOW TABLES LIKE '{table}'", cancellationToken);
            foreach (var source in result.Rows)
            {
                if (string.Equals(source.GetString(0), table, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Which of RequiredTables are absent: a database that answers but is
        /// not an EyeSuite install says so here, before any read over it.
        /// </summary>
        public IReadOnlyList<string> MissingRequiredTables(CancellationToken cancellationToken)
        {
            var missing = new List<string>();
            foreach (var table in RequiredTables)
            {
                if (!this.TableExists(table, cancellationToken))
                {
                    missing.Add(table);
                }
            }
            return missing;
        }

        public long CountRows(string table, CancellationToken cancellationToken)
        {
            RequireSafeName(table);
            var result = this.executor.Query($"SELECT COUNT(*) FROM {table}", cancellationToken);
            return result.Rows.Count == 0 ? 0 : result.Rows[0].GetInt64(0) ?? 0;
        }

        /// <summary>Patients after the given key, in key order, one page at a
        /// time.</summary>
        public IReadOnlyList<EyeSuitePatientRow> ReadPatients(
            uint afterPatientKey,
            int limit,
            CancellationToken cancellationToken)
        {
            RequireLimit(limit);
            var sql = PatientSelect
                + $" WHERE pk_patient > {Number(afterPatientKey)} ORDER BY pk_patient LIMIT {Number(limit)}";
            return Patients(this.executor.Query(sql, cancellationToken));
        }

        public EyeSuitePatientRow ReadPatient(uint patientKey, CancellationToken cancellationToken)
        {
            var result = this.executor.Query(
                PatientSelect + $" WHERE pk_patient = {Number(patientKey)}",
                cancellationToken);
            var patients = Patients(result);
            return patients.Count == 0 ? null : patients[0];
        }

        /// <summary>
        /// Static perimetry exams with their perimetry metadata, one joined
        /// row each. The BLOB is not in this join, only its length.
        /// </summary>
        public IReadOnlyList<EyeSuiteStaticExamRow> ReadStaticExams(
            EyeSuiteExamQuery query,
            CancellationToken cancellationToken)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            RequireLimit(query.Limit);

            var sql = new StringBuilder(
                "SELECT e.pk_examination, e.fk_patid, e.category, e.method, e.deleteflag, e.fk_archive,"
                + " e.timestamp, p.pk_id, p.eye, p.device_id, p.program, p.status,"
                + " p.strategy, p.examduration, p.stimulus, p.duplicate_flag, LENGTH(p.exambin)"
                + $" FROM {ExaminationTable} e JOIN {PerimetryTable} p ON p.fk_examid = e.pk_examination"
                + $" WHERE e.category = {Number(StaticPerimetryCategory)} AND p.pk_id > {Number(query.AfterPeriKey)}");
            if (query.Since.HasValue)
            {
                sql.Append(" AND e.timestamp >= '")
                    .Append(query.Since.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    .Append('\'');
            }
            if (query.PatientKey.HasValue)
            {
                sql.Append($" AND e.fk_patid = {Number(query.PatientKey.Value)}");
            }
            sql.Append($" ORDER BY p.pk_id LIMIT {Number(query.Limit)}");

            var result = this.executor.Query(sql.ToString(), cancellationToken);
            var exams = new List<EyeSuiteStaticExamRow>(result.Rows.Count);
            foreach (var source in result.Rows)
            {
                exams.Add(new EyeSuiteStaticExamRow
                {
                    ExaminationKey = source.GetUInt32(0) ?? 0,
                    PatientKey = source.GetUInt32(1) ?? 0,
                    Category = source.GetInt32(2) ?? 0,
                    Method = source.GetInt32(3) ?? 0,
                    Deleted = source.GetString(4) == "1",
                    ArchiveKey = source.GetUInt32(5) ?? 0,
                    Timestamp = source.GetDateTime(6),
                    PeriKey = source.GetUInt32(7) ?? 0,
                    EyeCode = source.GetInt32(8) ?? -1,
                    DeviceId = source.GetInt32(9) ?? 0,
                    Program = source.GetString(10),
                    Status = source.GetString(11),
                    Strategy = source.GetInt32(12) ?? 0,
                    Duration = source.GetTimeSpan(13),
                    Stimulus = source.GetInt32(14) ?? 0,
                    Duplicate = source.GetString(15) == "1",
                    ExamBinaryLength = source.GetInt64(16) ?? 0,
                });
            }
            return exams;
        }

        /// <summary>One peri row's BLOB, by key. Null when the row does not
        /// exist; a row that exists with no data returns a wrapper of
        /// length 0.</summary>
        public EyeSuiteExamBinaryRow ReadExamBinaryByPeriKey(uint periKey, CancellationToken cancellationToken)
        {
            var result = this.executor.Query(
                $"SELECT pk_id, fk_examid, exambin FROM {PerimetryTable} WHERE pk_id = {Number(periKey)}",
                cancellationToken);
            if (result.Rows.Count == 0)
            {
                return null;
            }
            var row = result.Rows[0];
            return new EyeSuiteExamBinaryRow(
                row.GetUInt32(0) ?? 0,
                row.GetUInt32(1) ?? 0,
                row.GetBytes(2));
        }

        /// <summary>Every peri row's BLOB for one examination, in key order.</summary>
        public IReadOnlyList<EyeSuiteExamBinaryRow> ReadExamBinaries(
            uint examinationKey,
            CancellationToken cancellationToken)
        {
            var result = this.executor.Query(
                $"SELECT pk_id, fk_examid, exambin FROM {PerimetryTable} WHERE fk_examid = {Number(examinationKey)} ORDER BY pk_id",
                cancellationToken);
            var rows = new List<EyeSuiteExamBinaryRow>(result.Rows.Count);
            foreach (var source in result.Rows)
            {
                rows.Add(new EyeSuiteExamBinaryRow(
                    source.GetUInt32(0) ?? 0,
                    source.GetUInt32(1) ?? 0,
                    source.GetBytes(2)));
            }
            return rows;
        }

        private static IReadOnlyList<EyeSuitePatientRow> Patients(MySqlResultSet result)
        {
            var patients = new List<EyeSuitePatientRow>(result.Rows.Count);
            foreach (var source in result.Rows)
            {
                patients.Add(new EyeSuitePatientRow
                {
                    PatientKey = source.GetUInt32(0) ?? 0,
                    PatientId = source.GetString(1),
                    LastName = source.GetString(2),
                    FirstName = source.GetString(3),
                    BirthDate = source.GetDateTime(4),
                    GenderCode = source.GetInt32(5) ?? 0,
                    EthnicityCode = source.GetInt32(6),
                    LastCall = source.GetDateTime(7),
                    Deleted = source.GetString(8) == "1",
                    Uuid = source.GetString(9),
                });
            }
            return patients;
        }

        private static void RequireSafeName(string table)
        {
            if (table == null || !SafeName.IsMatch(table))
            {
                throw new ArgumentException(
                    "Table names are letters, digits and '_' only.", nameof(table));
            }
        }

        private static void RequireLimit(int limit)
        {
            if (limit < 1 || limit > EyeSuiteExamQuery.MaxLimit)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(limit), "Page size must be 1-" + EyeSuiteExamQuery.MaxLimit + ".");
            }
        }

        private static string Number(long value) =>
            value.ToString(CultureInfo.InvariantCulture);
    }
}
