using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LORVIDEX.Core.EyeSuite;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// One read of what EyeSuite's library holds: every patient and every static-perimetry exam,
    /// read in pages, with the database identity the rows name. An empty read is a successful read.
    /// </summary>
    public sealed class EyeSuiteExamListRead
    {
        internal EyeSuiteExamListRead(IReadOnlyList<EyeSuitePatientRow> patients,
            IReadOnlyList<EyeSuiteStaticExamRow> exams, string databaseId, bool databaseIdFromServer)
        {
            Patients = patients;
            Exams = exams;
            DatabaseId = databaseId;
            DatabaseIdFromServer = databaseIdFromServer;
        }

        public IReadOnlyList<EyeSuitePatientRow> Patients { get; }
        public IReadOnlyList<EyeSuiteStaticExamRow> Exams { get; }

        /// <summary>The database identity: taken from the uuid of the patient with the lowest key, or,
        /// when that gives none, derived from the server's host, port and database name.</summary>
        public string DatabaseId { get; }

        /// <summary>True when the identity had to be derived from the server's host, port and database
        /// name because no patient gave one.</summary>
        public bool DatabaseIdFromServer { get; }
    }

    /// <summary>Builds the library list from the reads.</summary>
    public static class EyeSuiteExamList
    {
        /// <summary>Rows per page of both reads.</summary>
        public const int PageSize = 5000;

        /// <summary>
        /// The read: after the table check, every patient page by page, then every static-perimetry
        /// exam page by page, then the database identity. <paramref name="progress"/> is called after
        /// every page.
        /// </summary>
        public static EyeSuiteExamListRead Read(EyeSuiteDatabase database, EyeSuiteConnectionSettings settings,
            CancellationToken cancellationToken, Action progress = null)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            RequireEyeSuiteTables(database, settings, cancellationToken);

            var patients = new List<EyeSuitePatientRow>();
            uint lastPatientKey = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = database.ReadPatients(lastPatientKey, PageSize, cancellationToken);
                patients.AddRange(page);
                progress?.Invoke();
                if (page.Count < PageSize || page[page.Count - 1].PatientKey <= lastPatientKey) break;
                lastPatientKey = page[page.Count - 1].PatientKey;
            }

            // The exam members, page by page in perimetry key order; the last member seen is the next
            // page's start.
            var exams = new List<EyeSuiteStaticExamRow>();
            uint lastExamKey = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var page = database.ReadStaticExams(
                    new EyeSuiteExamQuery { AfterPeriKey = lastExamKey, Limit = PageSize },
                    cancellationToken);
                exams.AddRange(page);
                progress?.Invoke();
                if (page.Count < PageSize || page[page.Count - 1].PeriKey <= lastExamKey) break;
                lastExamKey = page[page.Count - 1].PeriKey;
            }

            // Identity: the oldest patient record (the smallest patient key) gives it; without one, it
            // is derived from the server's host, port and database name.
            var oldest = patients.Count == 0
                ? null
                : patients.OrderBy(p => p.PatientKey).First();
            var databaseId = oldest == null
                ? null
                : EyeSuiteLedger.DatabaseIdFromPatientUuid(oldest.Uuid);
            var fromServer = databaseId == null;
            if (fromServer)
            {
                databaseId = EyeSuiteLedger.DatabaseIdFromServer(
                    settings.Host, settings.Port, settings.Database);
            }

            return new EyeSuiteExamListRead(patients, exams, databaseId, fromServer);
        }

        /// <summary>
        /// The check ahead of every read: a database that lacks EyeSuite's required tables is refused
        /// with <see cref="EyeSuiteDatabaseNotRecognizedException"/> naming the missing tables.
        /// </summary>
        public static void RequireEyeSuiteTables(EyeSuiteDatabase database, EyeSuiteConnectionSettings settings,
            CancellationToken cancellationToken)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));

            var missing = database.MissingRequiredTables(cancellationToken);
            if (missing.Count > 0)
            {
                throw new EyeSuiteDatabaseNotRecognizedException(
                    "The database " + (settings == null ? "" : "'" + settings.Database + "' ")
                    + "has no " + string.Join(", ", missing) + ".");
            }
        }

        /// <summary>The two reads joined: each exam to its patient through the patient key, with no
        /// patient where none came back. When a cache is given, what it knows of each exam is applied
        /// (stale entries are dropped by the cache).</summary>
        public static IReadOnlyList<EyeSuiteExamRecord> Records(IReadOnlyList<EyeSuiteStaticExamRow> exams,
            IReadOnlyList<EyeSuitePatientRow> patients, EyeSuiteRecordCache cache)
        {
            var byKey = new Dictionary<uint, EyeSuitePatientRow>();
            foreach (var patient in patients ?? new EyeSuitePatientRow[0])
            {
                if (patient != null && !byKey.ContainsKey(patient.PatientKey)) byKey.Add(patient.PatientKey, patient);
            }

            var list = new List<EyeSuiteExamRecord>(exams == null ? 0 : exams.Count);
            // If the same examination key comes back twice, keep the first line only.
            var seen = new HashSet<uint>();
            foreach (var exam in exams ?? new EyeSuiteStaticExamRow[0])
            {
                if (exam == null || !seen.Add(exam.ExaminationKey)) continue;
                byKey.TryGetValue(exam.PatientKey, out var patient);
                var built = new EyeSuiteExamRecord(exam, patient);
                list.Add(cache == null ? built : cache.Apply(built));
            }
            return list;
        }
    }

    /// <summary>What was read for each exam, remembered in memory together with the perimetry key and
    /// byte length it was read through, so the list can show its state without reading anything.
    /// Nothing here is persisted.</summary>
    public sealed class EyeSuiteRecordCache
    {
        private readonly Dictionary<uint, Entry> mEntries = new Dictionary<uint, Entry>();

        public int Count => mEntries.Count;

        /// <summary>Remembers a reading (and its sha256 when there was one) for the exam, tied to the
        /// perimetry key and the byte length. NotRead readings are forgotten instead.</summary>
        public void Remember(EyeSuiteStaticExamRow row, long readLength, EyeSuiteRecordState state, string recordSha256)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (state == EyeSuiteRecordState.NotRead)
            {
                mEntries.Remove(row.ExaminationKey);
                return;
            }
            if (recordSha256 != null && !EyeSuiteLedger.IsSha256Hex(recordSha256))
            {
                throw new ArgumentException("A record hash is 64 hexadecimal characters (SHA-256).",
                    nameof(recordSha256));
            }
            mEntries[row.ExaminationKey] = new Entry(row.PeriKey, readLength, state,
                recordSha256 == null ? null : recordSha256.ToLowerInvariant());
        }

        /// <summary>The exam's list line with what the cache knows for its current exam row: unchanged
        /// when nothing is known or the row has moved (stale entries are dropped, never shown).</summary>
        public EyeSuiteExamRecord Apply(EyeSuiteExamRecord record)
        {
            if (record == null) return null;
            if (!mEntries.TryGetValue(record.ExamKey, out var entry)) return record;
            if (entry.PeriKey != record.Exam.PeriKey || entry.Length != record.Exam.ExamBinaryLength)
            {
                mEntries.Remove(record.ExamKey);
                return record;
            }
            return record.WithRecord(entry.State, entry.Sha);
        }

        public void Clear() => mEntries.Clear();

        private sealed class Entry
        {
            internal Entry(uint periKey, long length, EyeSuiteRecordState state, string sha)
            {
                PeriKey = periKey;
                Length = length;
                State = state;
                Sha = sha;
            }

            internal uint PeriKey { get; }
            internal long Length { get; }
            internal EyeSuiteRecordState State { get; }
            internal string Sha { get; }
        }
    }
}
