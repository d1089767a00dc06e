using System.Collections.Generic;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    public sealed class CirrusPachymetryMapOutput
    {
        public string Kind { get; set; }
        public string FileName { get; set; }
        public string SopInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public long Bytes { get; set; }
    }
    public sealed class CirrusPachymetryMapResult
    {
        public CirrusPachymetryMapResult() { Outputs = new List<CirrusPachymetryMapOutput>(); }

        // ---- detection
        /// <summary>The read failure; every value except NotPachymetry still counts as a pachymetry object.</summary>
        public CirrusPachymetryReadFailure Failure { get; set; }
        public bool IsPachymetry { get { return Failure != CirrusPachymetryReadFailure.NotPachymetry; } }

        // ---- success requires a clean read, no write failure and both outputs present.
        public bool Success { get { return Failure == CirrusPachymetryReadFailure.None && !WriteFailed && Outputs.Count == 2; } }
        public bool WriteFailed { get; set; }
        public string Detail { get; set; }
        public List<CirrusPachymetryMapOutput> Outputs { get; }

        public long ElapsedMs { get; set; }
        /// <summary>The recognised analysis.</summary>
        public CirrusObject Analysis { get; set; }
        public CirrusPachymetryFacts Facts { get; set; }
    }
}
