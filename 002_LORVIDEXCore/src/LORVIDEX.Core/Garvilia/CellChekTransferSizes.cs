using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Garvilia
{
    /// <summary>
    /// The CellChek transfer's end-of-run size counts. CellChek has no fixed
    /// engine source — the talker's TeleOptos.* files grow with every
    /// capture — so source rows stay UNCOUNTED by contract: the host's
    /// equal-rows byte pairing then renders no truthful pair.
    /// </summary>
    public sealed class CellChekTransferSizes
    {
        public const string CellPicturePattern = "N*.jpg";

        /// <summary>The "not counted" shape.</summary>
        public static readonly CellChekTransferSizes NotCounted =
            new CellChekTransferSizes(-1, -1, 0);

        private CellChekTransferSizes(long inUnifiedBytes, long uploadedBytes,
            int uploadedRows)
        {
            InUnifiedBytes = inUnifiedBytes;
            UploadedBytes = uploadedBytes;
            UploadedRows = uploadedRows;
        }

        /// <summary>Always uncounted (-1) — see the class comment.</summary>
        public long SourceBytes { get { return -1; } }

        /// <summary>The ledger's recorded sizes summed over this run's
        /// in-scope sent rows — "in the unified folder" — or -1 when a row
        /// sits there without a recorded size (honest unknown pairing).</summary>
        public long InUnifiedBytes { get; }

        /// <summary>The actual upload volume: recorded sizes summed over the
        /// in-scope sent pictures.</summary>
        public long UploadedBytes { get; }

        /// <summary>How many pictures have a recorded size at all — the
        /// host's byte line is honest about coverage.</summary>
        public int UploadedRows { get; }

        public static CellChekTransferSizes Count(CellChekTransferPlan plan,
            OptosLocalSeenLedger ledger, CellChekSizeNotes notes)
        {
            if (plan == null) return NotCounted;
            long inUnified = 0;
            long uploaded = 0;
            bool unifiedKnown = true;
            int uploadedRows = 0;
            foreach (var evaluation in plan.Evaluated)
            {
                if (!evaluation.InScope
                    || evaluation.Decision != CellChekPlanDecision.AlreadySent)
                    continue;
                OptosLocalSeenLedgerRow row = null;
                if (ledger == null || !ledger.TryGet(evaluation.Key, out row)) row = null;
                if (row != null && CellChekLedger.IsHandledWithoutSend(row.SizeBytes))
                {
                    // The DISTINCT note size is the physical file size. Identical-filed
                    // rows intentionally keep requested bytes in the ledger, so never
                    // use that row byte as an "in unified" inventory value.
                    long distinctSize;
                    if (notes != null && notes.TryGetFound(evaluation.Key, out distinctSize)
                        && distinctSize > 0) inUnified += distinctSize;
                    else unifiedKnown = false; // no known file/size: stay a "?" pair
                    continue;
                }
                if (row != null && row.SizeBytes > 0)
                {
                    inUnified += row.SizeBytes;
                    uploaded += row.SizeBytes;
                    uploadedRows++;
                    continue;
                }
                unifiedKnown = false; // a picture without a recorded size: honest "?" pairing
            }
            return new CellChekTransferSizes(unifiedKnown ? inUnified : -1, uploaded, uploadedRows);
        }
    }
}
