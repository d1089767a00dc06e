using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Telling EyeSuite's printouts apart in the seen ledger: keys, the per-exam row
    /// fingerprint, the "is this my same database?" check, and the send record.
    /// </summary>
    public static class EyeSuiteLedger
    {
        public const string Header = "# eyesuite-ledger v2";

        public const string HeaderV1 = "# eyesuite-ledger v1";

        public const string KeyPrefix = "eyesuite|";

        public const string EyePageKeyPrefix = "eyesuite-page|";

        public const string TrendKeyPrefix = "eyesuite-trend|";

        /// <summary>The cluster and polar trend keys live under their own prefixes, apart from the global trend's.</summary>
        public const string ClusterTrendKeyPrefix = "eyesuite-cluster|";

        public const string PolarTrendKeyPrefix = "eyesuite-polar|";

        public const string SeriesKeyPrefix = "eyesuite-series|";

        /// <summary>The printout key's database segment: 64 bits as 16 hexadecimal digits.</summary>
        public const int DatabaseIdLength = 16;

        /// <summary>How many carried-over keys verifying one database reads.</summary>
        public const int DefaultVerifySample = 24;

        private const string TimestampFormat = "yyyyMMddHHmmss";

        private const ulong FnvOffset = 14695981039346656037UL;

        private const ulong FnvPrime = 1099511628211UL;

        public static OptosLocalSeenLedger NewLedger()
        {
            return new OptosLocalSeenLedger(Header);
        }

        /// <summary>
        /// Reads a ledger file of either header: a v1 file holds the same records minus
        /// their last-write fact, so its rows are carried over with that fact as zero.
        /// </summary>
        public static bool TryDeserialize(string serialized, out OptosLocalSeenLedger ledger)
        {
            if (OptosLocalSeenLedger.TryDeserialize(serialized, Header, out ledger))
            {
                return true;
            }

            OptosLocalSeenLedger old;
            if (!OptosLocalSeenLedger.TryDeserialize(serialized, HeaderV1, out old))
            {
                ledger = null;
                return false;
            }

            ledger = NewLedger();
            foreach (OptosLocalSeenLedgerRow row in old.Rows)
            {
                ledger.Add(row.FileName, row.SizeBytes, 0L, row.ContentSha256, row.IngestedUtcTicks);
            }

            return true;
        }

        /// <summary>
        /// The identity of the database: <c>SHA-256</c> of its first patient's uuid, as
        /// 16 hex digits. Null when there are no patients at all — an empty database has
        /// no identity yet, and every printout key needs one.
        /// </summary>
        public static string DatabaseIdFromPatientUuid(string firstPatientUuid)
        {
            if (string.IsNullOrWhiteSpace(firstPatientUuid))
            {
                return null;
            }

            return ShortHash("eyesuite-database|" + firstPatientUuid.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// A different identity for a database with no patient rows yet. Its scope is the
        /// server, port and database name.
        /// </summary>
        public static string DatabaseIdFromServer(string host, int port, string database)
        {
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(database))
            {
                throw new ArgumentException("A server and a database name are required.");
            }

            return ShortHash("eyesuite-server|" + host.Trim().ToLowerInvariant() + ":"
                + port.ToString(CultureInfo.InvariantCulture) + "/" + database.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// The key of a printout covering these exams (one per eye, or both of one
        /// patient), in key order. The timestamps are rounded down to whole seconds, so
        /// reading the database again names the same printout it wrote.
        /// </summary>
        public static string UnitKey(string databaseId, IEnumerable<EyeSuiteExamRecord> exams)
        {
            RequireDatabaseId(databaseId);
            List<EyeSuiteExamRecord> worklist = (exams ?? Enumerable.Empty<EyeSuiteExamRecord>())
                .Where(delegate(EyeSuiteExamRecord exam) { return exam != null; })
                .ToList();
            if (worklist.Count == 0)
            {
                throw new ArgumentException("A printout has at least one exam.", "exams");
            }

            return KeyFor(databaseId, worklist
                .OrderBy(delegate(EyeSuiteExamRecord exam) { return exam.ExamKey; })
                .Select(delegate(EyeSuiteExamRecord exam)
                {
                    return new EyeSuiteUnitExamRef(exam.ExamKey, EyeToken(exam.Exam.EyeCode),
                        WholeSeconds(exam.Timestamp), exam.PatientKey);
                }));
        }

        /// <summary>
        /// One exam's own page key, per eye, under its own prefix. The exam's time and
        /// patient are part of the key, so a later exam that takes the same exam number
        /// names a different page.
        /// </summary>
        public static string EyePageKey(string databaseId, EyeSuiteExamRecord exam)
        {
            RequireDatabaseId(databaseId);
            if (exam == null)
            {
                throw new ArgumentNullException("exam");
            }

            return EyePageKeyFor(databaseId, new EyeSuiteUnitExamRef(exam.ExamKey, EyeToken(exam.Exam.EyeCode),
                WholeSeconds(exam.Timestamp), exam.PatientKey));
        }

        /// <summary>The exact eye-page key for one exact exam reference.</summary>
        public static string EyePageKeyFor(string databaseId, EyeSuiteUnitExamRef reference)
        {
            RequireDatabaseId(databaseId);
            if (reference == null || !reference.HasFacts)
            {
                throw new ArgumentException(
                    "An eye-page key names one exam with its time and patient row.", "reference");
            }

            return EyePageKeyPrefix + databaseId + "|" + PartOf(reference);
        }

        public static bool IsEyePageKey(string key)
        {
            return key != null && key.StartsWith(EyePageKeyPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryParseEyePageKey(string key, out string databaseId, out EyeSuiteUnitExamRef exam)
        {
            databaseId = null;
            exam = null;
            if (!IsEyePageKey(key))
            {
                return false;
            }

            string rest = key.Substring(EyePageKeyPrefix.Length);
            int bar = rest.IndexOf('|');
            EyeSuiteUnitExamRef parsed;
            if (bar <= 0
                || !IsDatabaseId(rest.Substring(0, bar).ToLowerInvariant())
                || !TryParsePart(rest.Substring(bar + 1), out parsed)
                || !parsed.HasFacts)
            {
                return false;
            }

            databaseId = rest.Substring(0, bar).ToLowerInvariant();
            exam = parsed;
            return true;
        }

        /// <summary>
        /// Trend key for one (patient, program) on exactly the newest of its exams, so a
        /// newer exam makes the trend a different printout. Prefixed for the global trend.
        /// </summary>
        public static string TrendKey(string databaseId, uint patientKey, int program, EyeSuiteExamRecord newestExam)
        {
            RequireDatabaseId(databaseId);
            if (newestExam == null)
            {
                throw new ArgumentNullException("newestExam");
            }

            return TrendKeyFor(databaseId, patientKey, program, newestExam.ExamKey, newestExam.Timestamp);
        }

        /// <summary>
        /// The trend key for one progression kind.
        /// </summary>
        public static string TrendKey(EyeSuiteProgressionKind kind, string databaseId, uint patientKey,
            int program, EyeSuiteExamRecord newestExam)
        {
            RequireDatabaseId(databaseId);
            if (newestExam == null)
            {
                throw new ArgumentNullException("newestExam");
            }

            return TrendKeyFor(kind, databaseId, patientKey, program, newestExam.ExamKey, newestExam.Timestamp);
        }

        public static string TrendKeyFor(string databaseId, uint patientKey, int program, uint newestExamKey,
            DateTime? newestTimestamp)
        {
            return TrendKeyFor(EyeSuiteProgressionKind.GlobalTrend, databaseId, patientKey, program,
                newestExamKey, newestTimestamp);
        }

        /// <summary>The ledger-key prefix for one kind.</summary>
        public static string ProgressionKeyPrefix(EyeSuiteProgressionKind kind)
        {
            switch (kind)
            {
                case EyeSuiteProgressionKind.ClusterTrend:
                    return ClusterTrendKeyPrefix;
                case EyeSuiteProgressionKind.PolarTrend:
                    return PolarTrendKeyPrefix;
                case EyeSuiteProgressionKind.Series:
                    return SeriesKeyPrefix;
                default:
                    return TrendKeyPrefix;
            }
        }

        /// <summary>Classifies a trend ledger key by its prefix.</summary>
        public static bool TryProgressionKindOf(string key, out EyeSuiteProgressionKind kind)
        {
            kind = EyeSuiteProgressionKind.GlobalTrend;
            if (key == null)
            {
                return false;
            }

            EyeSuiteProgressionKind[] candidates =
            {
                EyeSuiteProgressionKind.GlobalTrend,
                EyeSuiteProgressionKind.ClusterTrend,
                EyeSuiteProgressionKind.PolarTrend,
                EyeSuiteProgressionKind.Series,
            };
            foreach (EyeSuiteProgressionKind candidate in candidates)
            {
                if (key.StartsWith(ProgressionKeyPrefix(candidate), StringComparison.OrdinalIgnoreCase))
                {
                    kind = candidate;
                    return true;
                }
            }

            return false;
        }

        public static bool IsProgressionKey(string key, EyeSuiteProgressionKind kind)
        {
            EyeSuiteProgressionKind actual;
            return TryProgressionKindOf(key, out actual) && actual == kind;
        }

        public static string TrendKeyFor(EyeSuiteProgressionKind kind, string databaseId, uint patientKey, int program,
            uint newestExamKey, DateTime? newestTimestamp)
        {
            RequireDatabaseId(databaseId);
            DateTime? stamp = WholeSeconds(newestTimestamp);
            return ProgressionKeyPrefix(kind) + databaseId
                + "|p" + patientKey.ToString(CultureInfo.InvariantCulture)
                + "|g" + program.ToString(CultureInfo.InvariantCulture)
                + "|" + newestExamKey.ToString(CultureInfo.InvariantCulture)
                + "@" + (stamp.HasValue ? stamp.Value.ToString(TimestampFormat, CultureInfo.InvariantCulture) : "0");
        }

        public static bool IsTrendKey(string key)
        {
            EyeSuiteProgressionKind kind;
            return TryProgressionKindOf(key, out kind);
        }

        public static bool TryParseTrendKey(string key, out string databaseId, out uint patientKey, out int program,
            out uint newestExamKey, out DateTime? newestTimestamp)
        {
            EyeSuiteProgressionKind kind;
            return TryParseTrendKey(key, out kind, out databaseId, out patientKey, out program, out newestExamKey, out newestTimestamp);
        }

        /// <summary>
        /// Parses any prefixed trend key and returns its concrete kind.
        /// </summary>
        public static bool TryParseTrendKey(string key, out EyeSuiteProgressionKind kind, out string databaseId,
            out uint patientKey, out int program, out uint newestExamKey, out DateTime? newestTimestamp)
        {
            databaseId = null;
            patientKey = 0;
            program = 0;
            newestExamKey = 0;
            newestTimestamp = null;
            if (!TryProgressionKindOf(key, out kind))
            {
                return false;
            }

            string[] parts = key.Substring(ProgressionKeyPrefix(kind).Length).Split('|');
            if (parts.Length != 4
                || !IsDatabaseId(parts[0].ToLowerInvariant())
                || parts[1].Length < 2 || (parts[1][0] != 'p' && parts[1][0] != 'P')
                || !uint.TryParse(parts[1].Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out patientKey)
                || parts[2].Length < 2 || (parts[2][0] != 'g' && parts[2][0] != 'G')
                || !int.TryParse(parts[2].Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out program))
            {
                patientKey = 0;
                program = 0;
                return false;
            }

            int locator = parts[3].IndexOf('@');
            if (locator <= 0
                || !uint.TryParse(parts[3].Substring(0, locator), NumberStyles.None,
                    CultureInfo.InvariantCulture, out newestExamKey))
            {
                patientKey = 0;
                program = 0;
                newestExamKey = 0;
                return false;
            }

            DateTime stamp;
            string timestampText = parts[3].Substring(locator + 1);
            if (timestampText != "0")
            {
                if (!DateTime.TryParseExact(
                    timestampText,
                    TimestampFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out stamp))
                {
                    patientKey = 0;
                    program = 0;
                    newestExamKey = 0;
                    return false;
                }

                newestTimestamp = DateTime.SpecifyKind(stamp, DateTimeKind.Unspecified);
            }

            databaseId = parts[0].ToLowerInvariant();
            return true;
        }

        /// <summary>
        /// The printout key naming these exam references straight, with no reading back
        /// out of the database.
        /// </summary>
        public static string KeyFor(string databaseId, IEnumerable<EyeSuiteUnitExamRef> references)
        {
            RequireDatabaseId(databaseId);
            return KeyPrefix + databaseId + "|" + string.Join(
                "+", (references ?? Enumerable.Empty<EyeSuiteUnitExamRef>()).Select(PartOf));
        }

        /// <summary>
        /// Reads a printout key back into its database and exams. False for any other key.
        /// </summary>
        public static bool TryParseUnitKey(string key, out string databaseId,
            out IReadOnlyList<EyeSuiteUnitExamRef> exams)
        {
            databaseId = null;
            exams = null;
            if (key == null || !key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string rest = key.Substring(KeyPrefix.Length);
            int bar = rest.IndexOf('|');
            if (bar <= 0 || !IsDatabaseId(rest.Substring(0, bar).ToLowerInvariant()))
            {
                return false;
            }

            string[] parts = rest.Substring(bar + 1).Split('+');
            if (parts.Length < 1 || parts.Length > 2)
            {
                return false;
            }

            var parsed = new List<EyeSuiteUnitExamRef>(parts.Length);
            foreach (string part in parts)
            {
                EyeSuiteUnitExamRef reference;
                if (!TryParsePart(part, out reference)
                    || parsed.Any(delegate(EyeSuiteUnitExamRef other) { return other.ExamKey == reference.ExamKey; }))
                {
                    return false;
                }

                parsed.Add(reference);
            }

            databaseId = rest.Substring(0, bar).ToLowerInvariant();
            exams = new ReadOnlyCollection<EyeSuiteUnitExamRef>(parsed);
            return true;
        }

        /// <summary>
        /// Whether a printout key belongs to literally this database.
        /// </summary>
        public static bool BelongsTo(string key, string databaseId)
        {
            string segment;
            IReadOnlyList<EyeSuiteUnitExamRef> exams;
            return databaseId != null
                && TryParseUnitKey(key, out segment, out exams)
                && string.Equals(segment, databaseId, StringComparison.Ordinal);
        }

        /// <summary>
        /// How one exam compares with its reference: the same exam, a different exam under
        /// the same key (another eye or timestamp), the same exam moved to another patient,
        /// or missing.
        /// </summary>
        public static EyeSuiteExamMatch Compare(EyeSuiteUnitExamRef reference, EyeSuiteExamRecord exam)
        {
            if (reference == null || exam == null || exam.ExamKey != reference.ExamKey)
            {
                return EyeSuiteExamMatch.Missing;
            }

            if (!string.Equals(reference.Eye,
                EyeToken(exam.Exam.EyeCode), StringComparison.OrdinalIgnoreCase))
            {
                return EyeSuiteExamMatch.DifferentExam;
            }

            if (!reference.HasFacts)
            {
                return EyeSuiteExamMatch.Same;
            }

            if (reference.Timestamp != WholeSeconds(exam.Timestamp))
            {
                return EyeSuiteExamMatch.DifferentExam;
            }

            if (reference.PatientKey.Value != exam.PatientKey)
            {
                return EyeSuiteExamMatch.MovedToAnotherPatient;
            }

            return EyeSuiteExamMatch.Same;
        }

        /// <summary>SHA-256 of one exam record's bytes, hex.</summary>
        public static string RecordShaOf(byte[] exambin)
        {
            if (exambin == null)
            {
                throw new ArgumentNullException("exambin");
            }

            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(exambin));
            }
        }

        /// <summary>
        /// SHA-256 of a printout's exam hashes, hex, in key order. One exam keeps its
        /// record's own hash.
        /// </summary>
        public static string ContentShaOf(IEnumerable<string> recordShasInKeyOrder)
        {
            List<string> hashes = (recordShasInKeyOrder ?? Enumerable.Empty<string>()).ToList();
            if (hashes.Count == 0 || hashes.Any(delegate(string sha) { return !IsSha256Hex(sha); }))
            {
                throw new ArgumentException("Each exam needs its record's SHA-256.", "recordShasInKeyOrder");
            }

            if (hashes.Count == 1)
            {
                return hashes[0].ToLowerInvariant();
            }

            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    string.Join("\n", hashes.Select(delegate(string h) { return h.ToLowerInvariant(); })))));
            }
        }

        /// <summary>
        /// The fingerprint of one exam's row: its key, its whole-second timestamp, its
        /// record length, its patient, its eye and its deleted flag.
        /// </summary>
        public static long RowFingerprintOf(EyeSuiteExamRecord exam)
        {
            if (exam == null)
            {
                throw new ArgumentNullException("exam");
            }

            return NonZero(Mix(Mix(Mix(Mix(Mix(Mix(FnvOffset, exam.ExamKey),
                (ulong)(exam.Timestamp.HasValue ? WholeSeconds(exam.Timestamp).Value.Ticks : 0L)),
                (ulong)exam.Exam.ExamBinaryLength),
                exam.PatientKey),
                (ulong)exam.Exam.EyeCode),
                exam.Exam.Deleted != false ? 1UL : 0UL));
        }

        /// <summary>
        /// One printout's fingerprint, in key order.
        /// </summary>
        public static long RowFingerprintOf(EyeSuitePrintoutUnit unit)
        {
            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            ulong hash = FnvOffset;
            foreach (EyeSuiteExamRecord exam in unit.ExamsInKeyOrder)
            {
                hash = Mix(hash, (ulong)RowFingerprintOf(exam));
            }

            return NonZero(hash);
        }

        /// <summary>
        /// Whether this printout's records must be read and compared: no while the
        /// ledger's fingerprint is still this row's; yes when the row changed or the
        /// entry carries no fingerprint. An entry handled without sending needs no read.
        /// </summary>
        public static bool NeedsRecordRead(EyeSuitePrintoutUnit unit, EyeSuiteLedgerFact fact)
        {
            if (unit == null || fact == null || fact.HandledWithoutSend)
            {
                return false;
            }

            return fact.RowFingerprint == 0L || fact.RowFingerprint != RowFingerprintOf(unit);
        }

        /// <summary>
        /// A stable stand-in hash for an entry with no content: SHA-256 of the key, hex at
        /// the full 64 digits the ledger's sha column expects.
        /// </summary>
        public static string PseudoShaOf(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty)));
            }
        }

        /// <summary>
        /// Whether a seen-ledger row was handled without being sent: such rows carry the
        /// placeholder byte size 0, which a real printout never has.
        /// </summary>
        public static bool IsHandledWithoutSend(long sizeBytes)
        {
            return sizeBytes == 0L;
        }

        /// <summary>
        /// Record that a printout was handled without being sent: size 0, no capture fact,
        /// and the pseudo-hash of its key. Does nothing when the key is already there.
        /// </summary>
        public static bool RememberHandledWithoutSend(OptosLocalSeenLedger ledger, string key, long nowUtcTicks)
        {
            OptosLocalSeenLedgerRow existing;
            if (ledger == null || string.IsNullOrWhiteSpace(key) || ledger.TryGet(key, out existing))
            {
                return false;
            }

            ledger.Add(key, 0L, 0L, PseudoShaOf(key), Math.Max(0L, nowUtcTicks));
            return true;
        }

        /// <summary>
        /// Record that this unit was sent, with its exam records' bytes and the content
        /// hash over its exams' record hashes.
        /// </summary>
        public static void RecordSend(OptosLocalSeenLedger ledger, EyeSuitePrintoutUnit unit, long nowUtcTicks)
        {
            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            string sha = unit.ContentSha256;
            if (sha == null)
            {
                throw new ArgumentException(
                    "A sent printout's exams carry their record hashes (the host read them to print).", "unit");
            }

            RecordSend(ledger, unit, unit.RecordBytes, sha, nowUtcTicks);
        }

        public static void RecordSend(OptosLocalSeenLedger ledger, EyeSuitePrintoutUnit unit,
            long recordBytes, string contentSha256, long nowUtcTicks)
        {
            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            RecordSend(ledger, unit.Key, recordBytes, RowFingerprintOf(unit), contentSha256, nowUtcTicks);
        }

        /// <summary>
        /// Record a sent printout by its key: an existing entry is revised in place,
        /// otherwise a new one is added.
        /// </summary>
        public static void RecordSend(OptosLocalSeenLedger ledger, string key,
            long recordBytes, long capturedTicks, string contentSha256, long nowUtcTicks)
        {
            if (ledger == null)
            {
                throw new ArgumentNullException("ledger");
            }

            if (recordBytes <= 0L)
            {
                throw new ArgumentOutOfRangeException(
                    "recordBytes", "A sent printout has its exam records' bytes.");
            }

            if (!IsSha256Hex(contentSha256))
            {
                throw new ArgumentException("The content hash is a SHA-256 (64 hex digits).", "contentSha256");
            }

            string sha = contentSha256.ToLowerInvariant();
            long now = Math.Max(0L, nowUtcTicks);
            if (!ledger.MarkRevision(key, recordBytes, Math.Max(0L, capturedTicks), sha, now))
            {
                ledger.Add(key, recordBytes, Math.Max(0L, capturedTicks), sha, now);
            }
        }

        /// <summary>
        /// The ledger's facts, keyed by ledger key. The last-write fact is only trusted
        /// under the current header and for rows that were actually sent.
        /// </summary>
        public static Dictionary<string, EyeSuiteLedgerFact> Snapshot(OptosLocalSeenLedger ledger)
        {
            var seen = new Dictionary<string, EyeSuiteLedgerFact>(StringComparer.OrdinalIgnoreCase);
            if (ledger == null)
            {
                return seen;
            }

            bool provenHeader = string.Equals(ledger.Header, Header, StringComparison.Ordinal);
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows)
            {
                bool handled = IsHandledWithoutSend(row.SizeBytes);
                seen[row.FileName] = new EyeSuiteLedgerFact(row.IngestedUtcTicks, handled,
                    handled ? null : row.ContentSha256, row.SizeBytes,
                    provenHeader && !handled ? row.LastWriteUtcTicks : 0L);
            }

            return seen;
        }

        /// <summary>
        /// True when something was sent before but the ledger holds no key of this database.
        /// </summary>
        public static bool IsLedgerMissing(IEnumerable<string> ledgerKeys, string databaseId, bool hasSentBefore)
        {
            if (hasSentBefore)
            {
                return !(ledgerKeys ?? Enumerable.Empty<string>()).Any(delegate(string key)
                {
                    return BelongsTo(key, databaseId) || EyeSuiteImageKeys.BelongsTo(key, databaseId);
                });
            }

            return false;
        }

        /// <summary>
        /// Checks a sample of the ledger's printout keys for this database against the exams
        /// actually found, to tell whether it is still the same database.
        /// </summary>
        public static EyeSuiteDatabaseCheck VerifyDatabase(IEnumerable<string> ledgerKeys, string anchorDatabaseId,
            IEnumerable<EyeSuiteExamRecord> exams, int sampleSize)
        {
            var examsByKey = new Dictionary<uint, EyeSuiteExamRecord>();
            foreach (EyeSuiteExamRecord exam in exams ?? Enumerable.Empty<EyeSuiteExamRecord>())
            {
                if (exam != null && !examsByKey.ContainsKey(exam.ExamKey))
                {
                    examsByKey.Add(exam.ExamKey, exam);
                }
            }

            var units = new List<IReadOnlyList<EyeSuiteUnitExamRef>>();
            IEnumerable<string> orderedKeys = (ledgerKeys ?? Enumerable.Empty<string>())
                .Where(delegate(string key) { return key != null; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(delegate(string key) { return key; }, StringComparer.Ordinal);
            foreach (string key in orderedKeys)
            {
                string segment;
                IReadOnlyList<EyeSuiteUnitExamRef> references;
                if (TryParseUnitKey(key, out segment, out references)
                    && string.Equals(segment, anchorDatabaseId, StringComparison.Ordinal)
                    && references.All(delegate(EyeSuiteUnitExamRef reference) { return reference.HasFacts; }))
                {
                    units.Add(references);
                }
            }

            int checkedCount = Math.Min(Math.Max(1, sampleSize), units.Count);
            int sameCount = 0;
            int differentCount = 0;
            int missingCount = 0;
            for (int i = 0; i < checkedCount; i++)
            {
                IReadOnlyList<EyeSuiteUnitExamRef> unit = units[(int)((long)i * units.Count / checkedCount)];
                bool matched = false;
                bool differed = false;
                foreach (EyeSuiteUnitExamRef reference in unit)
                {
                    EyeSuiteExamRecord found;
                    EyeSuiteExamMatch match = examsByKey.TryGetValue(reference.ExamKey, out found)
                        ? Compare(reference, found)
                        : EyeSuiteExamMatch.Missing;
                    matched |= match == EyeSuiteExamMatch.Same || match == EyeSuiteExamMatch.MovedToAnotherPatient;
                    differed |= match == EyeSuiteExamMatch.DifferentExam;
                }

                if (differed)
                {
                    differentCount++;
                }
                else if (matched)
                {
                    sameCount++;
                }
                else
                {
                    missingCount++;
                }
            }

            EyeSuiteDatabaseVerdict verdict;
            if (checkedCount == 0)
            {
                verdict = EyeSuiteDatabaseVerdict.NothingToCheck;
            }
            else if (sameCount > 0 && sameCount * 10 >= checkedCount * 8)
            {
                verdict = EyeSuiteDatabaseVerdict.SameDatabase;
            }
            else if (sameCount == 0)
            {
                verdict = EyeSuiteDatabaseVerdict.DifferentDatabase;
            }
            else
            {
                verdict = EyeSuiteDatabaseVerdict.Unsure;
            }

            return new EyeSuiteDatabaseCheck(verdict, checkedCount, sameCount, differentCount, missingCount);
        }

        public static bool IsSha256Hex(string value)
        {
            return value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
        }

        internal static bool IsDatabaseId(string value)
        {
            if (!string.IsNullOrEmpty(value) && value.Length <= 64)
            {
                return value.All(delegate(char c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z'); });
            }

            return false;
        }

        internal static void RequireDatabaseId(string databaseId)
        {
            if (!IsDatabaseId(databaseId))
            {
                throw new ArgumentException(
                    "The database identity is 1-64 lowercase letters or digits (DatabaseIdFromPatientUuid).",
                    "databaseId");
            }
        }

        internal static string EyeToken(int eyeCode)
        {
            return EyeSuiteExamRecord.EyeOf(eyeCode) ?? "X" + eyeCode.ToString(CultureInfo.InvariantCulture);
        }

        private static DateTime? WholeSeconds(DateTime? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            return new DateTime(value.Value.Ticks - value.Value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
        }

        private static string PartOf(EyeSuiteUnitExamRef reference)
        {
            string head = reference.ExamKey.ToString(CultureInfo.InvariantCulture) + "-"
                + (reference.Eye ?? "X").ToUpperInvariant();
            if (!reference.HasFacts)
            {
                return head;
            }

            return head + "@"
                + (reference.Timestamp.HasValue
                    ? reference.Timestamp.Value.ToString(TimestampFormat, CultureInfo.InvariantCulture)
                    : "0")
                + "p" + reference.PatientKey.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static bool TryParsePart(string part, out EyeSuiteUnitExamRef reference)
        {
            reference = null;
            int at = part.IndexOf('@');
            string head = at < 0 ? part : part.Substring(0, at);
            int dash = head.IndexOf('-');
            uint examKey;
            if (dash <= 0 || dash == head.Length - 1
                || !uint.TryParse(head.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out examKey)
                || head.Substring(dash + 1).IndexOf('|') >= 0)
            {
                return false;
            }

            string eye = head.Substring(dash + 1).ToUpperInvariant();
            if (at < 0)
            {
                reference = new EyeSuiteUnitExamRef(examKey, eye);
                return true;
            }

            string facts = part.Substring(at + 1);
            int marker = facts.IndexOfAny(new[] { 'p', 'P' });
            uint patientKey;
            if (marker <= 0
                || !uint.TryParse(facts.Substring(marker + 1), NumberStyles.None, CultureInfo.InvariantCulture, out patientKey))
            {
                return false;
            }

            string timestampText = facts.Substring(0, marker);
            if (timestampText == "0")
            {
                reference = new EyeSuiteUnitExamRef(examKey, eye, null, patientKey);
                return true;
            }

            DateTime stamp;
            if (!DateTime.TryParseExact(timestampText, TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out stamp))
            {
                return false;
            }

            reference = new EyeSuiteUnitExamRef(examKey, eye,
                DateTime.SpecifyKind(stamp, DateTimeKind.Unspecified), patientKey);
            return true;
        }

        private static ulong Mix(ulong hash, ulong value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= FnvPrime;
            }

            return hash;
        }

        private static long NonZero(ulong hash)
        {
            long value = (long)hash & 0x3FFFFFFFFFFFFFFFL;
            return value != 0L ? value : 1L;
        }

        private static string ShortHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Substring(0, DatabaseIdLength);
            }
        }

        private static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }
    }
}
