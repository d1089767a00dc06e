using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>One page's outcome at the DEVICE LAYER - the import derivation owns the
    /// storage file name, the extraction stamps, the recomputed SOP UIDs and the
    /// history rows</summary>
    public sealed class CirrusDiscPageResult
    {
        /// <summary>NONE on success, else why the page wrote no OCT instance</summary>
        public CirrusDiscReadFailure Failure { get; set; }

        /// <summary>The stream write (or the instance shape / UIDs) threw - only with
        /// <see cref="Failure"/> == NONE, hence the separate flag</summary>
        public bool WriteFailed { get; set; }

        public string Detail { get; set; }

        // Written pages only (success implies non-null)
        public string FileName { get; set; }
        public string SopInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public long Bytes { get; set; }
        public long ElapsedMs { get; set; }
        // Never null on success
        public CirrusObject Analysis { get; set; }
        public CirrusDiscFacts Facts { get; set; }
        public CirrusDiscViews Views { get; set; }

        public bool IsOnh => Failure != CirrusDiscReadFailure.NotOnh;
        public bool Success => Failure == CirrusDiscReadFailure.None && !WriteFailed && FileName != null;
    }
}
