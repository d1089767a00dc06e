/*
 * Holds the connector's private wait, look and retry value types and outcome enums, two helpers
 * that change the seen ledger, and small carrier classes for browsing, report work and folder
 * lookup. WriteLedgerAsync runs a caller-supplied change to the ledger, then either saves the
 * ledger at once or only marks it dirty for a later flush. UpdateHeldInScopeAsync compares the
 * stored held-in-scope set with a transfer plan's evaluations, adds and forgets ledger rows,
 * re-reads the set, flushes, and only then sends owed, saved and gone telemetry.
 * CellChekExamEye.IndexOf builds an ordinal lookup from picture key to its exam and eye.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Garvilia;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        #region klass internal

        private struct CopyWait
        {
            internal long UntilUtcTicks;
            internal int Keeper;
            internal int Tries;
        }

        private struct FileLook
        {
            internal CellChekFileState State;
            internal long LookedUtcTicks;
        }

        private struct MeasurementsRetry
        {
            internal int Tries;
            internal long AtUtcTicks;
        }

        private struct PictureSha
        {
            internal ulong Size;
            internal DateTimeOffset Modified;
            internal string Sha;
        }

        private struct ReportFileRead
        {
            internal byte[] Bytes;
            internal bool Changed;
            internal bool TooLarge;
        }

        private enum MeasurementsOutcome
        {
            Posted,
            AlreadyThere,
            NothingToSend,
            NotYet,
            ServerNotReady,
            Failed
        }

        private enum SendOutcome
        {
            HandedOver,
            AlreadyInCloud,
            NotYet,
            Skipped,
            Failed,
            AlreadyWaiting
        }

        #endregion

        /// <summary>
        /// The write callback runs first and TouchSnapshot after it. When persistNow is false
        /// nothing reaches storage here: mLedgerDirty is set and true is still returned. A throw
        /// from the callback and a throw from the save both land in the catch, which returns false.
        /// </summary>
        private async Task<bool> WriteLedgerAsync(string key, string logText, bool persistNow, Action write)
        {
            try
            {
                write();
                TouchSnapshot();
                if (persistNow)
                {
                    // The parameterless overload is the one that saves the whole ledger.
                    await WriteLedgerAsync().ConfigureAwait(false);
                }
                else
                {
                    mLedgerDirty = true;
                }

                return true;
            }
            catch (Exception ex)
            {
                // HoldAfterFailure is called with CopyFailed for this key before the failure is
                // logged.
                HoldAfterFailure(key, CellChekPictureNoteKind.CopyFailed);
                // The HResult is written as eight uppercase hex digits in invariant culture, so a
                // negative value prints as its two's-complement form, e.g. -2147024891 becomes
                // 0x80070005.
                await RecordStageThrottledAsync("cellchek-ledger-write-failed",
                    "The CellChek seen ledger could not be written; it is looked at again later. " + logText
                    + " exceptionType=" + ex.GetType().Name
                    + " hresult=0x" + ex.HResult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Without a ledger, a state scope or a plan, nothing is written and no telemetry is sent.
        /// </summary>
        private async Task UpdateHeldInScopeAsync(CellChekTransferPlan plan)
        {
            if (mLedger == null || mStateScope == null || plan == null)
            {
                return;
            }

            // The rows are captured before any ledger change, so the saved and gone events below
            // can still report each key's old reason and since-ticks after Forget has removed its
            // row.
            Dictionary<string, CellChekHeldInScopeRow> before = HeldInScopeFor();
            HashSet<string> held = new HashSet<string>(before.Keys, StringComparer.Ordinal);
            List<CellChekPictureEvaluation> added = new List<CellChekPictureEvaluation>();
            List<string> saved = new List<string>();
            List<string> gone = new List<string>();
            // The planner fills added, saved and gone from the held keys and the plan's
            // evaluations. A false result ends the method with no write, no flush and no
            // telemetry.
            if (!CellChekTransferPlanner.UpdateHeldInScope(held, plan.Evaluated, added, saved, gone))
            {
                return;
            }

            // One timestamp is shared by every row added in this pass.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            try
            {
                foreach (CellChekPictureEvaluation evaluation in added)
                {
                    CellChekHeldInScope.Remember(mLedger, evaluation.Key, evaluation.ParkReason, nowTicks);
                }

                // Saved and gone keys both leave the ledger the same way; they differ only in the
                // telemetry sent later.
                foreach (string key in saved.Concat(gone))
                {
                    CellChekHeldInScope.Forget(mLedger, key);
                }
            }
            catch (Exception ex)
            {
                // The cached held set is dropped, and the method returns before flushing and
                // before any telemetry for this pass.
                mHeldInScope = null;
                await RecordStageThrottledAsync("cellchek-held-in-scope-write-failed",
                    "The pictures held in scope could not be noted in the ledger; the next pass tries again. exceptionType=" + ex.GetType().Name).ConfigureAwait(false);
                return;
            }

            // The cache is re-read from the ledger rather than built from the local set, so it
            // matches what Remember and Forget actually stored.
            mHeldInScope = CellChekHeldInScope.Read(mLedger);
            mLedgerDirty = true;
            TouchSnapshot();
            await FlushLedgerIfDirtyAsync().ConfigureAwait(false);

            // The count is taken once after the update, so every event in this pass reports the
            // same post-update total.
            int heldCount = mHeldInScope.Count;
            foreach (CellChekPictureEvaluation evaluation in added)
            {
                ConnectorOwedTelemetry.Owed("cellchek", OwedLane, evaluation.Key, evaluation.ParkReason.ToString(), evaluation.ExamDate, heldCount);
            }

            foreach (string key in saved)
            {
                before.TryGetValue(key, out CellChekHeldInScopeRow row);
                // When no route was recorded for the key, "ledger" is reported. The entry is then
                // removed so a recorded route is used at most once.
                if (!mOwedSentVia.TryGetValue(key, out string via))
                {
                    via = "ledger";
                }

                mOwedSentVia.Remove(key);
                // A key with no earlier row reports a null reason and 0 for its since-ticks.
                ConnectorOwedTelemetry.Saved("cellchek", OwedLane, key, row != null ? row.Reason.ToString() : null, row == null ? 0L : row.SinceUtcTicks, 0, via, heldCount);
            }

            foreach (string key in gone)
            {
                before.TryGetValue(key, out CellChekHeldInScopeRow row);
                mOwedSentVia.Remove(key);
                ConnectorOwedTelemetry.Gone("cellchek", OwedLane, key, row != null ? row.Reason.ToString() : null, row == null ? 0L : row.SinceUtcTicks, 0, heldCount);
            }
        }
    }

    /// <summary>
    /// Pairs one exam with one of its eye results. EmptyIndex is a single shared empty index built
    /// with the ordinal comparer.
    /// </summary>
    internal sealed class CellChekExamEye
    {
        internal static readonly IReadOnlyDictionary<string, CellChekExamEye> EmptyIndex = new Dictionary<string, CellChekExamEye>(StringComparer.Ordinal);

        private CellChekExamEye(CellChekExam exam, CellChekEyeResult eye)
        {
            Exam = exam;
            Eye = eye;
        }

        internal CellChekExam Exam { get; }

        internal CellChekEyeResult Eye { get; }

        /// <summary>
        /// A null list is treated as empty and null exams are skipped. Keys come from
        /// CellChekTransferItem.KeyOf and compare ordinally. When two pairs give the same key, the
        /// first one found is kept and later ones are ignored.
        /// </summary>
        internal static IReadOnlyDictionary<string, CellChekExamEye> IndexOf(IReadOnlyList<CellChekExam> exams)
        {
            Dictionary<string, CellChekExamEye> index = new Dictionary<string, CellChekExamEye>(StringComparer.Ordinal);
            foreach (CellChekExam exam in exams ?? new CellChekExam[0])
            {
                if (exam == null)
                {
                    continue;
                }

                foreach (CellChekEyeResult eye in exam.Eyes)
                {
                    string key = CellChekTransferItem.KeyOf(exam, eye);
                    if (!index.ContainsKey(key))
                    {
                        index.Add(key, new CellChekExamEye(exam, eye));
                    }
                }
            }

            return index;
        }
    }

    /// <summary>
    /// A plain field bag. It has no logic of its own, and no field is checked or filled here.
    /// </summary>
    internal sealed class CellChekBrowseSnapshot
    {
        internal IReadOnlyList<CellChekExam> Exams;
        internal IReadOnlyDictionary<string, CellChekExamEye> ExamIndex;
        internal IReadOnlyDictionary<string, CellChekLedgerFact> Ledger;
        internal IReadOnlyDictionary<string, CellChekExam> ReportIndex;
        internal IReadOnlyDictionary<string, long> ReportLedgerTicks;
        internal IReadOnlyDictionary<string, long> MeasurementsLedgerTicks;
        internal HashSet<string> MeasurementsCopyGone;
        internal HashSet<string> ReservedKeys;
        internal IReadOnlyDictionary<string, CellChekPictureNote> Notes;
        internal HashSet<string> HeldInScope;
        internal string DatabaseFingerprint;
        internal string DeviceName;
        internal StorageFolder ImageFolder;
        internal DateTimeOffset SnapshotUtc;
        internal int Version;
    }

    /// <summary>
    /// ReportsByPictureKey starts as an empty ordinal dictionary. Only the success constructor
    /// replaces it, and it can set it to null if null is passed.
    /// </summary>
    public sealed class CellChekBrowseResult
    {
        public IReadOnlyDictionary<string, CellChekReportLine> ReportsByPictureKey { get; } = new Dictionary<string, CellChekReportLine>(StringComparer.Ordinal);

        /// <summary>
        /// A failure result has Ok false, a null Page, and an empty ResultsByKey, so callers can
        /// read the dictionaries without a null check.
        /// </summary>
        internal CellChekBrowseResult(string failureSentence)
        {
            FailureSentence = failureSentence;
            ResultsByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        internal CellChekBrowseResult(CellChekBrowsePage page, int version, DateTimeOffset asOfUtc, string staleSentence, IReadOnlyDictionary<string, string> resultsByKey, IReadOnlyDictionary<string, CellChekReportLine> reportsByPictureKey)
        {
            this.Ok = true;
            this.Page = page;
            this.Version = version;
            this.AsOfUtc = asOfUtc;
            this.StaleSentence = staleSentence;
            this.ResultsByKey = resultsByKey;
            this.ReportsByPictureKey = reportsByPictureKey;
        }

        public bool Ok { get; }

        public string FailureSentence { get; }

        public CellChekBrowsePage Page { get; }

        public int Version { get; }

        public DateTimeOffset AsOfUtc { get; }

        public string StaleSentence { get; }

        public IReadOnlyDictionary<string, string> ResultsByKey { get; }
    }

    public sealed class CellChekReportLine
    {
        /// <summary>
        /// The exam's number and date are copied here, so exam must not be null. Later changes to
        /// the exam do not show in this line.
        /// </summary>
        internal CellChekReportLine(string key, CellChekExam exam, CellChekReportLineStatus status, string statusText, string reason, CellChekSendMode sendMode)
        {
            this.Key = key;
            this.ExamNumber = exam.Number;
            this.ExamDate = exam.ExamDate;
            this.Status = status;
            this.StatusText = statusText;
            this.Reason = reason;
            this.SendMode = sendMode;
        }

        public string Key { get; }

        public int ExamNumber { get; }

        public System.DateTime ExamDate { get; }

        public CellChekReportLineStatus Status { get; }

        public string StatusText { get; }

        public string Reason { get; }

        public CellChekSendMode SendMode { get; }

        public CellChekManualSend ManualSend { get; set; }

        /// <summary>
        /// A line can be sent when its mode is not None and no manual send is running. A null
        /// ManualSend counts as idle.
        /// </summary>
        public bool CanSend => this.SendMode != CellChekSendMode.None && (this.ManualSend == null || !this.ManualSend.IsBusy);

        /// <summary>
        /// Formatted in invariant culture, so exam number 42 gives "exam 42 report".
        /// </summary>
        public string LogText => "exam " + ExamNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + " report";

        /// <summary>
        /// Only Now and Again have fixed texts. For every other mode, including None, the tooltip
        /// shows Reason.
        /// </summary>
        public string SendTooltip =>
            this.SendMode == CellChekSendMode.Now ? "Send this exam's report now instead of waiting for its turn."
                : this.SendMode == CellChekSendMode.Again ? "Send this exam's report again. DradeZa then holds a second copy of the report."
                    : this.Reason;
    }

    public sealed class CellChekPersonCheck
    {
        public CellChekBrowsePatient Patient { get; }

        public CellChekPersonCloudFacts Facts { get; }

        internal CellChekPersonCheck(CellChekBrowsePatient patient, CellChekPersonCloudFacts facts)
        {
            this.Patient = patient;
            this.Facts = facts;
        }
    }

    /// <summary>
    /// A plain field bag for one report to handle; nothing here fills or checks its fields.
    /// </summary>
    internal sealed class CellChekReportWork
    {
        internal CellChekExam Exam;
        internal string Key;
        internal bool IsToday;
        internal DateTime ChangedAt;
        internal bool IsReanalysis;
        internal bool IsFilesRecheck;
        internal List<string> GoesWithoutPictures;
    }

    /// <summary>
    /// Folder names are matched case-insensitively. "Image" is preset only when an image folder is
    /// given. DataFolder is kept apart from the name map, so TryGet never returns it.
    /// </summary>
    internal sealed class CellChekReportFolders
    {
        private readonly Dictionary<string, StorageFolder> mFolders = new Dictionary<string, StorageFolder>(StringComparer.OrdinalIgnoreCase);

        internal CellChekReportFolders(StorageFolder dataFolder, StorageFolder imageFolder)
        {
            DataFolder = dataFolder;
            if (imageFolder != null)
            {
                mFolders["Image"] = imageFolder;
            }
        }

        internal StorageFolder DataFolder { get; }

        internal bool TryGet(string name, out StorageFolder folder)
        {
            return mFolders.TryGetValue(name, out folder);
        }

        /// <summary>
        /// Overwrites any folder already stored under the same name, including the preset "Image"
        /// entry.
        /// </summary>
        internal void Remember(string name, StorageFolder folder)
        {
            mFolders[name] = folder;
        }
    }
}
