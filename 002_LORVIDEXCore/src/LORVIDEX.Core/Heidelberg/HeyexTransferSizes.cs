using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Byte totals for one HEYEX walk: the source, what is in the unified store, and what was
    /// uploaded. A total that could not be counted is -1.
    /// </summary>
    public sealed class HeyexTransferSizes
    {
        private HeyexTransferSizes(long sourceBytes, long inUnifiedBytes, long uploadedBytes, int uploadedRows)
        {
            SourceBytes = sourceBytes;
            InUnifiedBytes = inUnifiedBytes;
            UploadedBytes = uploadedBytes;
            UploadedRows = uploadedRows;
        }

        /// <summary>Bytes of all .sdb files in the index; -1 when unknown.</summary>
        public long SourceBytes { get; private set; }

        /// <summary>Bytes of the series the ledger holds as converted or skipped; -1 when unknown.</summary>
        public long InUnifiedBytes { get; private set; }

        /// <summary>Bytes uploaded for converted series.</summary>
        public long UploadedBytes { get; private set; }

        /// <summary>Convertible series counted in UploadedBytes.</summary>
        public int UploadedRows { get; private set; }

        /// <summary>Counts the totals over the index, the ledger and the upload sizes.</summary>
        public static HeyexTransferSizes Count(HeyexIndex index, HeyexLedger ledger, HeyexUploadSizes uploads, bool historyListed)
        {
            if (index == null)
            {
                return NotCounted;
            }
            long sourceBytes = 0L;
            long inUnifiedBytes = 0L;
            long uploadedBytes = 0L;
            bool sourceKnown = historyListed;
            bool inUnifiedKnown = true;
            int uploadedRows = 0;
            foreach (HeyexSeriesIndexEntry entry in index.Entries)
            {
                if (entry.HasSdb)
                {
                    if (entry.SdbSizeBytes > 0L)
                    {
                        sourceBytes += entry.SdbSizeBytes;
                    }
                    else
                    {
                        sourceKnown = false;
                    }
                }
                HeyexLedgerRow row;
                if (ledger == null || !ledger.TryGet(entry.Sid, out row) || row.StampChanged(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks) || HeyexOwedPolicy.IsOwed(row))
                {
                    continue;
                }
                bool converted = row.Outcome == HeyexLedgerOutcome.Converted;
                if (!converted && row.Outcome != HeyexLedgerOutcome.Skipped)
                {
                    continue;
                }
                long landedBytes = row.SdbSizeBytes > 0L ? row.SdbSizeBytes : entry.SdbSizeBytes;
                if (landedBytes > 0L)
                {
                    inUnifiedBytes += landedBytes;
                }
                else
                {
                    inUnifiedKnown = false;
                }
                long uploaded;
                if (converted && uploads != null && uploads.TryGet(entry.Sid, out uploaded))
                {
                    uploadedBytes += uploaded;
                    if (entry.IsConvertible)
                    {
                        uploadedRows++;
                    }
                }
            }
            return new HeyexTransferSizes(sourceKnown ? sourceBytes : -1L, inUnifiedKnown ? inUnifiedBytes : -1L, uploadedBytes, uploadedRows);
        }

        /// <summary>The totals when nothing could be counted.</summary>
        public static readonly HeyexTransferSizes NotCounted = new HeyexTransferSizes(-1L, -1L, -1L, 0);
    }
}
