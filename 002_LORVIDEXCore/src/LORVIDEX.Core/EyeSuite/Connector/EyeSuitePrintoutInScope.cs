namespace LORVIDEX.Core.EyeSuite.Connector {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using LORVIDEX.Core.OptosLocal;

    /// <summary> One hold a clinician set on an exam. </summary>
    public sealed class EyeSuiteHeldInScopeRow {
        internal EyeSuiteHeldInScopeRow(string key, uint examKey, EyeSuiteHoldReason reason, long sinceUtcTicks) { Key = key; ExamKey = examKey; Reason = reason; SinceUtcTicks = sinceUtcTicks; }
        /// <summary> The ledger key this row sits under. </summary>
        public string Key { get; }
        /// <summary> The EyeSuite exam key it marks. </summary>
        public uint ExamKey { get; }
        /// <summary> Why, recovered from the row's stored slot. </summary>
        public EyeSuiteHoldReason Reason { get; }
        /// <summary> When the clinician set it, UTC ticks. </summary>
        public long SinceUtcTicks { get; }
    }

    /// <summary> Held-in-scope hold rows for the picker: how a clinician reverses one. </summary>
    public static class EyeSuitePrintoutHeldInScope {
        /// <summary> The ledger key prefix; the database id and exam key follow it joined by '|'. </summary>
        public const string Prefix = "eyesuite-exam-held|";

        /// <summary> Builds the key for one exam of one source database. </summary>
        public static string KeyFor(string databaseId, uint examKey) {
            EyeSuiteLedger.RequireDatabaseId(databaseId);
            return Prefix + databaseId + "|" + examKey.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary> True for a key this store wrote. </summary>
        public static bool IsHeldKey(string key) { return key != null && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase); }

        /// <summary> Reads the database id and exam key out of a key. </summary>
        public static bool TryParse(string key, out string databaseId, out uint examKey) {
            databaseId = null;
            examKey = 0;
            if (!IsHeldKey(key)) return false;
            string body = key.Substring(Prefix.Length);
            int bar = body.IndexOf('|');
            if (bar <= 0) return false;
            string database = body.Substring(0, bar).ToLowerInvariant();
            uint number;
            if (!EyeSuiteLedger.IsDatabaseId(database) || !uint.TryParse(body.Substring(bar + 1), NumberStyles.None, CultureInfo.InvariantCulture, out number)) return false;
            databaseId = database;
            examKey = number;
            return true;
        }

        /// <summary> Every hold row in the store for one source database, keyed by the exam key. </summary>
        public static Dictionary<uint, EyeSuiteHeldInScopeRow> Read(OptosLocalSeenLedger ledger, string databaseId) {
            Dictionary<uint, EyeSuiteHeldInScopeRow> rows = new Dictionary<uint, EyeSuiteHeldInScopeRow>();
            if (ledger == null || !EyeSuiteLedger.IsDatabaseId(databaseId)) return rows;
            foreach (OptosLocalSeenLedgerRow row in ledger.Rows) {
                string database; uint examKey;
                if (TryParse(row.FileName, out database, out examKey) && string.Equals(database, databaseId, StringComparison.Ordinal) && !rows.ContainsKey(examKey)) rows.Add(examKey, new EyeSuiteHeldInScopeRow(row.FileName, examKey, ReasonOf(row.LastWriteUtcTicks), row.IngestedUtcTicks));
            }
            return rows;
        }

        /// <summary> Records that the clinician holds <paramref name="examKey"/>. True when the key was not held already. </summary>
        /// <returns> True when this call created the hold; false when the key was already held. </returns>
        public static bool Remember(OptosLocalSeenLedger ledger, string databaseId, uint examKey, EyeSuiteHoldReason reason, long nowUtcTicks) {
            if (ledger == null) throw new ArgumentNullException("ledger");
            string key = KeyFor(databaseId, examKey);
            OptosLocalSeenLedgerRow ignored;
            if (ledger.TryGet(key, out ignored)) return false;
            ledger.Add(key, 0L, Math.Max(0, (int)reason), EyeSuiteLedger.PseudoShaOf(key), Math.Max(0L, nowUtcTicks));
            return true;
        }

        /// <summary> Clears a hold by exam key. </summary>
        public static bool Forget(OptosLocalSeenLedger ledger, string databaseId, uint examKey) {
            return ledger != null && EyeSuiteLedger.IsDatabaseId(databaseId) && ledger.Remove(KeyFor(databaseId, examKey));
        }

        /// <summary> The closed reason a stored LastWriteUtcTicks slot encodes; anything unknown reads as none. </summary>
        private static EyeSuiteHoldReason ReasonOf(long stored) {
            if (stored <= 0 || stored > int.MaxValue || !Enum.IsDefined(typeof(EyeSuiteHoldReason), (int)stored)) return EyeSuiteHoldReason.None;
            return (EyeSuiteHoldReason)(int)stored;
        }
    }

    /// <summary>One PDF to make: the selected exams of one visit, eye page or trend series in page order, with its
    /// seen-ledger key and what is known about its state.</summary>
    public sealed class EyeSuitePrintoutUnit {
        internal EyeSuitePrintoutUnit(string databaseId, string key, EyeSuitePrintoutKind kind, IList<EyeSuiteExamRecord> pageOrder, bool isClaimed, int examsNamedByKey, EyeSuiteLedgerConflict conflict) : this(databaseId, key, kind, pageOrder, isClaimed, examsNamedByKey, conflict, false, null) { }

        internal EyeSuitePrintoutUnit(string databaseId, string key, EyeSuitePrintoutKind kind, IList<EyeSuiteExamRecord> pageOrder, bool isClaimed, int examsNamedByKey, EyeSuiteLedgerConflict conflict, bool isEyePage, EyeSuitePrintoutUnit visit) {
            DatabaseId = databaseId;
            Key = key;
            Kind = kind;
            Exams = new System.Collections.ObjectModel.ReadOnlyCollection<EyeSuiteExamRecord>(pageOrder);
            IsClaimed = isClaimed;
            IsComplete = pageOrder.Count == examsNamedByKey;
            Conflict = conflict;
            ExamsInKeyOrder = new System.Collections.ObjectModel.ReadOnlyCollection<EyeSuiteExamRecord>(pageOrder.OrderBy(exam => exam.ExamKey).ToList());
            IsEyePage = isEyePage;
            Visit = isEyePage ? visit : null;
            VisitKey = Visit != null ? Visit.Key : null;
            DateTime? captured = null;
            foreach (EyeSuiteExamRecord exam in pageOrder) if (exam.Timestamp.HasValue && (!captured.HasValue || exam.Timestamp.Value < captured.Value)) captured = exam.Timestamp.Value;
            if (kind == EyeSuitePrintoutKind.Trend) {
                foreach (EyeSuiteExamRecord exam in pageOrder) if (exam.Timestamp.HasValue && (!captured.HasValue || exam.Timestamp.Value > captured.Value)) captured = exam.Timestamp.Value;
            }
            CapturedAt = captured;
            OrderTime = isEyePage && visit != null && visit.CapturedAt.HasValue ? visit.CapturedAt : captured;
        }

        internal static EyeSuitePrintoutUnit TrendOf(string databaseId, string key, IList<EyeSuiteExamRecord> exams, int program) { return TrendOf(databaseId, key, exams, program, false, EyeSuiteLedgerConflict.None); }
        internal static EyeSuitePrintoutUnit TrendOf(string databaseId, string key, IList<EyeSuiteExamRecord> exams, int program, bool isClaimed, EyeSuiteLedgerConflict conflict) { return TrendOf(EyeSuiteProgressionKind.GlobalTrend, databaseId, key, exams, program, isClaimed, conflict); }
        internal static EyeSuitePrintoutUnit TrendOf(EyeSuiteProgressionKind kind, string databaseId, string key, IList<EyeSuiteExamRecord> exams, int program, bool isClaimed, EyeSuiteLedgerConflict conflict) { return new EyeSuitePrintoutUnit(databaseId, key, EyeSuitePrintoutKind.Trend, exams, isClaimed, exams.Count, conflict) { TrendProgram = program, Progression = kind }; }

        /// <summary> True for a trend unit: one PDF over a series of exams. </summary>
        public bool IsTrend { get { return Kind == EyeSuitePrintoutKind.Trend; } }

        /// <summary> Which progression a trend unit is. </summary>
        public EyeSuiteProgressionKind Progression { get; private set; }

        /// <summary> The EyeSuite <c>tblPrograms</c> id a trend belongs to; zero for a unit that is no trend. </summary>
        public int TrendProgram { get; private set; }

        internal int OrderRank { get { return IsTrend ? 2 : IsEyePage ? 1 : 0; } }

        /// <summary>Whether this unit is a bare eye page of a visit.</summary>
        public bool IsEyePage { get; }

        /// <summary> The key of the visit an eye page belongs to; null otherwise. </summary>
        public string VisitKey { get; }

        internal EyeSuitePrintoutUnit Visit { get; }

        /// <summary> The time the unit sorts by: an eye page files by its visit's time, so the folder sorts by visit and the eyes side by side. </summary>
        public DateTime? OrderTime { get; }
        /// <summary>The stable per-group seen-ledger key, never empty.</summary>
        public string Key { get; }
        /// <summary>What was already found wrong with this unit's group.</summary>
        public EyeSuiteLedgerConflict Conflict { get; }

        /// <summary>The source database this unit's every exam came from.</summary>
        public string DatabaseId { get; }

        /// <summary>The PDF's shape.</summary>
        public EyeSuitePrintoutKind Kind { get; }

        /// <summary>The PDF's exams in the order the PDF prints them.</summary>
        public IReadOnlyList<EyeSuiteExamRecord> Exams { get; }

        /// <summary>The same exams in the persisted seen-ledger digest order (<see cref="EyeSuiteLedger.ContentShaOf"/>), which is not <see cref="Exams"/>' page order.</summary>
        public IReadOnlyList<EyeSuiteExamRecord> ExamsInKeyOrder { get; }

        /// <summary>Whether the group is already on the ledger.</summary>
        public bool IsClaimed { get; }

        /// <summary>Whether every exam the group's key names is present.</summary>
        public bool IsComplete { get; }

        /// <summary>The earliest clinic time across the group, for the patient's row date; for a trend, the newest.</summary>
        public DateTime? CapturedAt { get; }

        /// <summary>The patient's EyeSuite <c>tblPatients</c> key, shared by every exam of the unit.</summary>
        public uint PatientKey { get { return Exams[0].PatientKey; } }

        /// <summary>The patient's row, names and birth date together, for the progress label; nothing built on this unit writes a name or id into a log.</summary>
        public EyeSuitePatientRow Patient { get { return Exams[0].Patient; } }

        /// <summary>"OU" for both eyes or a trend, the first exam's eye otherwise.</summary>
        public string Eye {
            get { return Kind == EyeSuitePrintoutKind.BothEyes || Kind == EyeSuitePrintoutKind.Trend ? "OU" : Exams[0].Eye; }
        }

        /// <summary>The members' record sizes added; an unknown size counts as nothing.</summary>
        public long RecordBytes {
            get { return Exams.Sum(exam => Math.Max(0L, exam.Exam.ExamBinaryLength)); }
        }

        /// <summary>The stored seen-ledger digest: every member's record digest in key order, or null while any member is unknown.</summary>
        public string ContentSha256 {
            get {
                if (ExamsInKeyOrder.Any(exam => exam.RecordSha256 == null)) return null;
                return EyeSuiteLedger.ContentShaOf(ExamsInKeyOrder.Select(exam => exam.RecordSha256));
            }
        }

        /// <summary>A human phrase for logs and the picker row, e.g. "both eyes 111 OD+114 OS" or "standard 111 OD". Contains no name or identifier.</summary>
        public string LogText {
            get {
                return IsTrend
                    ? (Progression == EyeSuiteProgressionKind.ClusterTrend ? "cluster" : Progression == EyeSuiteProgressionKind.PolarTrend ? "polar" : Progression == EyeSuiteProgressionKind.Series ? "series" : "trend") + " g" + TrendProgram.ToString(CultureInfo.InvariantCulture) + " exams=" + Exams.Count.ToString(CultureInfo.InvariantCulture) + " newest " + Exams[Exams.Count - 1].ExamKey + " " + (Exams[Exams.Count - 1].Eye ?? "?")
                    : (Kind == EyeSuitePrintoutKind.BothEyes ? "both eyes " : IsEyePage ? "eye page " : "standard ") + string.Join("+", ExamsInKeyOrder.Select(exam => exam.ExamKey + " " + (exam.Eye ?? "?")));
            }
        }
    }
}
