using System;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Turns the outcome of one HEYEX walk into a transfer-history record.
    /// </summary>
    public static class HeyexTransferRecord
    {
        /// <summary>
        /// The lane told apart from static JPEG and live ring sequences: OCT decoded from
        /// HEYEX's database.
        /// </summary>
        public const string Lane = "oct";

        public static LORVIDEX.Core.Transfers.HistoryTransferRecord Build(HeyexWalkProgress walk, int indexedSeries, int objectsGivenUp) { return Build(walk, indexedSeries, objectsGivenUp, null); }
        public static LORVIDEX.Core.Transfers.HistoryTransferRecord Build(HeyexWalkProgress walk, int indexedSeries, int objectsGivenUp, HeyexTransferSizes sizes)
        {
            if (walk == null)
            {
                throw new ArgumentNullException("walk");
            }
            HistoryTransferRecord record = new HistoryTransferRecord("Heyex", Lane)
            {
                SourceRows = indexedSeries + objectsGivenUp,
                NotListable = objectsGivenUp,
                Listed = walk.Total,
                Came = walk.Converted,
                AlreadyThere = walk.Skipped,
                Errors = walk.OwedRetrying,
                Pending = walk.Left - walk.OwedSettled,
                MissingFiles = walk.OwedFileMissing,
            };
            record.SetSkipped("notSupported", walk.OwedNotSupported);
            record.SetSkipped("decodeFailed", walk.OwedUnreadable);
            if (sizes != null)
            {
                record.SourceBytes = sizes.SourceBytes;
                record.InUnifiedBytes = sizes.InUnifiedBytes;
                record.UploadedBytes = sizes.UploadedBytes > 0 ? sizes.UploadedBytes : (record.Came == 0 ? 0L : -1L);
                record.UploadedBytesRows = sizes.UploadedRows;
            }
            return record;
        }

        /// <summary>True when the history was listed, the walk found something, and nothing it
        /// saw is left unlanded.</summary>
        public static bool IsSettled(HeyexWalkProgress walk, bool historyListed)
        {
            return walk != null && historyListed && walk.Total > 0 && walk.Left - walk.OwedSettled == 0 && walk.IrPhotosLeft - walk.IrPhotosSettled == 0;
        }
    }
}
