using FellowOakDicom;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>Result of converting one FDA to DICOM.</summary>
    public sealed class TopconConversionResult
    {
        internal TopconConversionResult() { }

        public FellowOakDicom.DicomFile Opt { get; internal set; }

        /// <summary>Null when the export carried no fundus.</summary>
        public FellowOakDicom.DicomFile OpFundus { get; internal set; }

        public string StudyInstanceUid { get; internal set; }
        public string FrameOfReferenceUid { get; internal set; }
        public int FrameCount { get; internal set; }
        public string OptTransferSyntaxUid { get; internal set; }
        public long OptEncodedBytes { get; internal set; }
    }
}
