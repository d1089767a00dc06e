using System;
using System.Collections.Generic;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Turns what a walk saw into the three numbers every other lane records:
    /// Listed / Came / Note. Kept free of storage and network so that the arithmetic,
    /// which is the part that must not drift, is testable on its own.
    ///
    /// Each outcome was checked against "where do I look for this file next": a file
    /// that may yet turn up stays Waiting, a file that cannot is a Missing file, and
    /// a hole in the walk's own notes is Not listable. A NotInUnified answer is the
    /// one true skip and is named on its own line.
    /// </summary>
    public sealed class ImageNet5TransferCount
    {
        public const string PhotoLane = "photo";
        public const string OctLane = "oct";

        /// <summary>The oct skip with no root configured: nothing for the
        /// walk to look at, so it becomes a hole in the walk's own notes.</summary>
        public const string OctNoRootReason = "octNoRoot";

        private readonly Dictionary<string, int> mSkipped = new Dictionary<string, int>(StringComparer.Ordinal);
        private int mListed;
        private int mCame;
        private int mMissing;
        private int mOwedPending;
        private int mNotReached;

        private long mInUnifiedBytes;
        private bool mInUnifiedUnknown;

        private long mUploadedBytes;
        private int mUploadedRows;

        /// <summary>Earliest ingest stamp on this lane's unified ledger backing a
        /// counted row, or 0 when none is stamped.</summary>
        public long EarliestLedgerUtcTicks { get; private set; }

        public int Came { get { return mCame; } }

        /// <summary>
        /// Classifies one worklist item.
        ///
        /// seen is passed even when its folder stayed on disk: it always records that
        /// unified has the file, and that answer is what clears the owe entry the walk
        /// still writes for a folder it will never delete.
        ///
        /// owed is that classification. Unified holds nothing for the file, so whether
        /// the file is there to take is asked now rather than reusing the owe entry's
        /// reason, which could be days old; a Stored folder also names a drive that may
        /// have come back since.
        ///
        /// outcome alone is the one true skip, read off an attempt made this pass.
        /// </summary>
        public void Add(OptosLocalSeenLedgerRow seen, ConnectorOwedEntry owed,
            TransferOutcomeRow outcome, bool passed)
        {
            Add(seen, owed, outcome, passed, -1);
        }

        /// <summary>
        /// <paramref name="uploadedBytes"/> is the exact byte count the upload confirmation
        /// reported for this row, or negative when none was read. A unified answer with no
        /// count keeps the count it has — it is never rewritten to zero.
        /// </summary>
        public void Add(OptosLocalSeenLedgerRow seen, ConnectorOwedEntry owed,
            TransferOutcomeRow outcome, bool passed, long uploadedBytes)
        {
            mListed++;

            if (seen != null)
            {
                mCame++;
                if (seen.SizeBytes > 0) mInUnifiedBytes += seen.SizeBytes; else mInUnifiedUnknown = true;
                if (uploadedBytes >= 0) { mUploadedBytes += uploadedBytes; mUploadedRows++; }
                if (seen.IngestedUtcTicks > 0
                    && (EarliestLedgerUtcTicks == 0 || seen.IngestedUtcTicks < EarliestLedgerUtcTicks))
                    EarliestLedgerUtcTicks = seen.IngestedUtcTicks;
                return;
            }

            if (owed != null)
            {
                AddOwed(owed);
                return;
            }

            if (!passed)
            {
                mNotReached++;
                return;
            }

            if (outcome != null && outcome.Kind == TransferOutcomeKind.NotInUnified)
                AddSkip(outcome.Reason);
        }

        private void AddOwed(ConnectorOwedEntry owed)
        {
            if ((owed.Reason ?? string.Empty).EndsWith("-decode-failed", StringComparison.Ordinal))
            {
                AddSkip("decodeFailed");
                return;
            }

            if (HoldsTheEnd(owed))
                mOwedPending++;
            else
                mMissing++;
        }

        /// <summary>
        /// Whether an owe entry names a file that may yet appear, holding the End
        /// sentinel back. An undecodable file never does; a missing file or storage
        /// path does only until its first attempt; any other reason always does.
        /// </summary>
        public static bool HoldsTheEnd(ConnectorOwedEntry owed)
        {
            if (owed == null) return false;
            string reason = owed.Reason ?? string.Empty;
            if (reason.EndsWith("-decode-failed", StringComparison.Ordinal)) return false;

            bool mediaWaiting = reason.EndsWith("-file-missing", StringComparison.Ordinal)
                || reason.EndsWith("-no-storage-path", StringComparison.Ordinal);
            return !mediaWaiting || owed.Attempts < 1;
        }

        private void AddSkip(string reason)
        {
            if (string.Equals(reason, "fileMissing", StringComparison.Ordinal))
            {
                mMissing++;
                return;
            }

            int held;
            mSkipped.TryGetValue(reason ?? string.Empty, out held);
            mSkipped[reason ?? string.Empty] = held + 1;
        }

        public HistoryTransferRecord ToRecord(string lane, int sourceRows, int notListable)
        {
            HistoryTransferRecord record = new HistoryTransferRecord("ImageNet5", lane)
            {
                SourceRows   = sourceRows,
                NotListable  = notListable,
                Listed       = mListed,
                Came         = mCame,
                Pending      = mOwedPending + mNotReached,
                MissingFiles = mMissing,
                // Owe entries still waiting on a file also count as errors.
                Errors       = mOwedPending,

                // An unmeasured file makes the total unknown, not zero: an unknown size
                // is not an empty file, and summing around it would state a number the
                // scorecard has no way to show as partial.
                InUnifiedBytes = mInUnifiedUnknown ? -1 : mInUnifiedBytes,

                // Counted or unknown: zero only when nothing came, since rows with no
                // read count cannot confirm how much was uploaded.
                UploadedBytes = mCame == 0 ? 0 : (mUploadedRows > 0 ? mUploadedBytes : -1),
                UploadedBytesRows = mUploadedRows
            };

            foreach (KeyValuePair<string, int> held in mSkipped)
            {
                if (held.Key.Length > 0) record.SetSkipped(held.Key, held.Value);
            }
            return record;
        }

        /// <summary>
        /// Whether nothing is still waiting on this lane: the walk ended, no owe entry
        /// is pending and every item was reached.
        /// </summary>
        public bool IsSettled(bool walkEnded)
        {
            return walkEnded && mOwedPending == 0 && mNotReached == 0;
        }
    }
}
