using System.Collections.Generic;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>One structural JPEG 2000 frame prepared for output, with its
    /// size, spacing and the facts gathered while preparing it.</summary>
    public sealed class CirrusPreparedPhoto
    {
        public byte[] Codestream { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        public double RowSpacingMm { get; set; }
        public double ColumnSpacingMm { get; set; }
        public bool SpacingFromCube { get; set; }
        public bool RotatedUpright { get; set; }
        public CirrusLossyState Lossy { get; set; }
        public bool IsDark { get; set; }
        public int? DimWindowLow { get; set; }
        public int? DimWindowHigh { get; set; }
        public long SourceCodestreamBytes { get; set; }
        public long DecodeMs { get; set; }
        public long EncodeMs { get; set; }
    }

    /// <summary>
    /// Inputs for the Op builder: the classified source facts, the UIDs to use
    /// and the export options. The builder mints nothing; every UID arrives here.
    /// </summary>
    public sealed class CirrusOpRequest
    {
        public CirrusSourceFacts Facts { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
        /// <summary>Defaults to 2.</summary>
        public int SeriesNumber { get; set; } = 2;
        public string SeriesDescription { get; set; }
        public CirrusInstanceRef SourceOpt { get; set; }
        public List<CirrusInstanceRef> ReferencedOpts { get; } = new List<CirrusInstanceRef>();
        public CirrusExportOptions Options { get; set; }
    }
}
