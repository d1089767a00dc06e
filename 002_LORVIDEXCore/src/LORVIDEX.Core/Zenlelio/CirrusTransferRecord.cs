using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Folds one Cirrus progress reading into the cross-lane record (<see cref="HistoryTransferRecord"/>).
    /// </summary>
    public static class CirrusTransferRecord
    {
        /// <summary>The lane this record describes.</summary>
        public const string Lane = "oct";

        /// <summary>
        /// The record for one progress reading.
        /// </summary>
        public static HistoryTransferRecord Build(CirrusProgress progress)
        {
            if (progress == null)
            {
                throw new System.ArgumentNullException("progress");
            }

            var record = new HistoryTransferRecord("Cirrus", Lane)
            {
                SourceRows = progress.CatalogComplete
                    ? progress.AcquisitionsTotal + progress.FilesParked : -1,
                NotListable = progress.CatalogComplete ? progress.FilesParked : 0,
                Listed = progress.TransferListed,
                Came = progress.TransferCame,
                AlreadyThere = progress.TransferInCloud,
                Pending = progress.TransferPending,
                MissingFiles = progress.TransferGone,
                Errors = progress.RetryWaiting + progress.TransferFailedEveryRung,
                // Unknown (-1) until the catalog is complete.
                SourceBytes = progress.CatalogComplete ? progress.FilesKnownBytes : -1,
                InUnifiedBytes = progress.TransferInUnifiedBytes,
                // -1 says the uploaded size is unknown when files came but no sized rows back them.
                UploadedBytes = progress.TransferCame == 0
                    ? 0
                    : (progress.TransferUploadedRows > 0 ? progress.TransferUploadedBytes : -1),
                UploadedBytesRows = progress.TransferUploadedRows,
            };

            // The reasons a file was not uploaded.
            record.SetSkipped("notAnImage", progress.TransferNothingToUpload);
            record.SetSkipped("noPatientIdentity", progress.TransferNoIdentity);
            record.SetSkipped("decodeFailed", progress.TransferUnreadable);
            return record;
        }

        /// <summary>
        /// True when the catalog and the history are both settled, something was listed, and
        /// nothing is pending, retrying, waiting, in flight or recovering.
        /// </summary>
        public static bool IsSettled(CirrusProgress progress)
        {
            return progress != null
                && progress.CatalogComplete
                && progress.HistoryEnabled
                && progress.HeadersPending == 0
                && progress.HeadersRetrying == 0
                && progress.TransferListed > 0
                && progress.TransferPending == 0
                && progress.LiveWaiting == 0
                && progress.InFlight == 0
                && progress.Recovering == 0
                && progress.FollowUpsWaiting == 0;
        }
    }
}
