/*
 * Takes a cheap change snapshot of the library database so that polling can tell whether anything
 * moved. Read sends the single nine-column query in Sql and turns its first row into an immutable
 * stamp. NULL columns become 0, except the newest timestamp, which stays null. Two stamps are
 * compared with Equals field by field; only a difference there calls for a fresh walk. The
 * category value is embedded as invariant-culture text, so the query string is identical under
 * every thread culture.
 */
using System;
using System.Globalization;
using LORVIDEX.Core.EyeSuite;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The cheap change stamp of the library: counts and highest keys over the static-perimetry
    /// examinations, the perimetry rows and the patients, read in one query. Polling compares two of
    /// these; only a changed number calls for a fresh walk of the library.
    /// </summary>
    public sealed class EyeSuiteDatabaseStamp : IEquatable<EyeSuiteDatabaseStamp>
    {
        /// <summary>One query for the whole stamp: static-perimetry exams alive / deleted, highest
        /// examination key, newest static-perimetry timestamp, perimetry rows and highest key, and
        /// patients alive / deleted / highest key.</summary>
        public static readonly string Sql =
            "SELECT " +
            "(SELECT COUNT(*) FROM tbl_basic_examination WHERE category = " + Number(1000) + "), " +
            "(SELECT COUNT(*) FROM tbl_basic_examination WHERE category = " + Number(1000) + " AND deleteflag = '1'), " +
            "(SELECT MAX(pk_examination) FROM tbl_basic_examination), " +
            "(SELECT MAX(timestamp) FROM tbl_basic_examination WHERE category = " + Number(1000) + "), " +
            "(SELECT COUNT(*) FROM tbl_peri_examination), " +
            "(SELECT MAX(pk_id) FROM tbl_peri_examination), " +
            "(SELECT COUNT(*) FROM tbl_basic_patient), " +
            "(SELECT COUNT(*) FROM tbl_basic_patient WHERE deleteflag = '1'), " +
            "(SELECT MAX(pk_patient) FROM tbl_basic_patient)";

        public EyeSuiteDatabaseStamp(long staticExams, long deletedStaticExams, long maxExamKey,
            DateTime? newestStaticExam, long perimetryRows, long maxPeriKey,
            long patients, long deletedPatients, long maxPatientKey)
        {
            StaticExams = staticExams;
            DeletedStaticExams = deletedStaticExams;
            MaxExamKey = maxExamKey;
            NewestStaticExam = newestStaticExam;
            PerimetryRows = perimetryRows;
            MaxPeriKey = maxPeriKey;
            Patients = patients;
            DeletedPatients = deletedPatients;
            MaxPatientKey = maxPatientKey;
        }

        public long StaticExams { get; }
        public long DeletedStaticExams { get; }
        public long MaxExamKey { get; }
        public DateTime? NewestStaticExam { get; }
        public long PerimetryRows { get; }
        public long MaxPeriKey { get; }
        public long Patients { get; }
        public long DeletedPatients { get; }
        public long MaxPatientKey { get; }

        public static EyeSuiteDatabaseStamp Read(IMySqlQueryExecutor executor,
            System.Threading.CancellationToken cancellationToken)
        {
            if (executor == null) throw new ArgumentNullException(nameof(executor));
            // Only the first row is read; the query has no FROM clause, so it should yield exactly
            // one row, and an empty result is treated as a failure.
            var result = executor.Query(Sql, cancellationToken);
            if (result.Rows.Count == 0)
            {
                throw new MySqlException("EyeSuite's database returned no counts.");
            }

            var row = result.Rows[0];
            // Column order must match Sql position by position. MAX over an empty table returns
            // NULL, which becomes 0 here, so an empty and a never-filled table produce the same
            // stamp.
            return new EyeSuiteDatabaseStamp(
                row.GetInt64(0) ?? 0,
                row.GetInt64(1) ?? 0,
                row.GetInt64(2) ?? 0,
                row.GetDateTime(3),
                row.GetInt64(4) ?? 0,
                row.GetInt64(5) ?? 0,
                row.GetInt64(6) ?? 0,
                row.GetInt64(7) ?? 0,
                row.GetInt64(8) ?? 0);
        }

        public bool Equals(EyeSuiteDatabaseStamp other)
        {
            // All nine fields take part. The lifted == on DateTime? is true when both are null, or
            // when both hold the same tick value regardless of DateTimeKind.
            return other != null
                   && StaticExams == other.StaticExams
                   && DeletedStaticExams == other.DeletedStaticExams
                   && MaxExamKey == other.MaxExamKey
                   && NewestStaticExam == other.NewestStaticExam
                   && PerimetryRows == other.PerimetryRows
                   && MaxPeriKey == other.MaxPeriKey
                   && Patients == other.Patients
                   && DeletedPatients == other.DeletedPatients
                   && MaxPatientKey == other.MaxPatientKey;
        }

        public override bool Equals(object obj) => Equals(obj as EyeSuiteDatabaseStamp);

        public override int GetHashCode()
        {
            // Uses four of the nine fields. Equal stamps still hash alike, and stamps that differ
            // only in other fields merely collide. Overflow wraps because of unchecked; for
            // example, 2*31 + 10*17 + 3*7 + 5 gives 258.
            return unchecked((int)(StaticExams * 31 + MaxExamKey * 17 + PerimetryRows * 7 + Patients));
        }

        public override string ToString()
        {
            // Logs only the four counts and leaves out the keys and the timestamp, so two
            // different stamps can print the same text.
            return "staticExams=" + Number(StaticExams) + " deleted=" + Number(DeletedStaticExams)
                   + " perimetryRows=" + Number(PerimetryRows) + " patients=" + Number(Patients);
        }

        private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
