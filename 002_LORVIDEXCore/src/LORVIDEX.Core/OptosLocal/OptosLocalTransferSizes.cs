/*
 * Computes the byte totals for one Optos Local transfer from the manifest, the seen ledger and the
 * recorded upload sizes, then copies them onto a history record. Count walks the manifest entries
 * inside the backfill window, sums ledger sizes into InUnifiedBytes, and sums recorded upload
 * sizes for entries not already present. NotCounted, returned when an input is missing, makes
 * ApplyTo do nothing.
 */
using System;
using System.Collections.Generic;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.OptosLocal
{
    public sealed class OptosLocalTransferSizes
    {
        public static readonly OptosLocalTransferSizes NotCounted = new OptosLocalTransferSizes(false, -1, -1, 0);

        readonly bool mCounted;

        OptosLocalTransferSizes(bool counted, long inUnifiedBytes, long uploadedBytes, int uploadedRows)
        {
            mCounted = counted;
            InUnifiedBytes = inUnifiedBytes;
            UploadedBytes = uploadedBytes;
            UploadedRows = uploadedRows;
        }

        public long SourceBytes => -1;
        public long InUnifiedBytes { get; }
        public long UploadedBytes { get; }
        public int UploadedRows { get; }

        public static OptosLocalTransferSizes Count(IEnumerable<VantageManifestEntry> manifest,
            OptosLocalSeenLedger ledger, OptosLocalBackfillWindow window, long nowLocalTicks,
            Func<string, bool> isAlreadyThere, OptosUploadSizes uploads)
        {
            if (manifest == null || ledger == null || window == null) return NotCounted;
            long inCorpus = 0;
            long delivered = 0;
            bool allKnown = true;
            int rows = 0;
            foreach (var entry in manifest)
            {
                if (entry == null || !window.Includes(entry.CapturedLocal, nowLocalTicks)) continue;
                OptosLocalSeenLedgerRow row;
                if (!ledger.TryGet(entry.SecondaryFileName, out row)) continue;
                // 0 is unknown.
                if (row.SizeBytes > 0) inCorpus += row.SizeBytes; else allKnown = false;
                if (isAlreadyThere == null || !isAlreadyThere(entry.SecondaryFileName))
                {
                    long sent;
                    // Upload sizes are looked up by the ledger row's stored name, and only entries
                    // with a recorded size add to the row count.
                    if (uploads != null && uploads.TryGet(row.FileName, out sent))
                    {
                        delivered += sent;
                        rows++;
                    }
                }
            }
            return new OptosLocalTransferSizes(true, allKnown ? inCorpus : -1, delivered, rows);
        }

        public void ApplyTo(HistoryTransferRecord record)
        {
            if (record == null || !mCounted) return;
            record.SourceBytes = SourceBytes;
            record.InUnifiedBytes = InUnifiedBytes;
            // Zero when record.Came is zero or less; otherwise the summed bytes when at least one
            // upload size was found, and -1 when none was.
            record.UploadedBytes = record.Came <= 0 ? 0 : UploadedRows > 0 ? UploadedBytes : -1;
            record.UploadedBytesRows = UploadedRows;
        }
    }
}
