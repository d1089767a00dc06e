using System;
using CSJ2K;
using FellowOakDicom;
using FellowOakDicom.Imaging;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Checks the JPEG 2000 codestream of a retained DICOM file before it is kept: the first frame must start with the
    /// SOC and SIZ markers, end with EOC and decode (CSJ2K). A structurally broken codestream is "codestream-invalid"
    /// (the retained file is discarded); a decoder fault on a well-formed codestream is "decoder-exception" (kept).
    /// </summary>
    internal static class CsJ2kTransferStreamPrecheck
    {
        public const string DetectorId = "csj2k-transfer-stream-precheck";
        public const string OutcomeValid = "valid";
        public const string OutcomeNotApplicable = "not-jpeg2000";
        public const string OutcomeCodestreamInvalid = "codestream-invalid";
        public const string OutcomeDecoderException = "decoder-exception";

        public static string Validate(string dicomFilePath)
        {
            DicomFile file;
            byte[] codestream;
            try
            {
                file = DicomFile.Open(dicomFilePath);
                DicomTransferSyntax syntax = file.Dataset.InternalTransferSyntax ?? file.FileMetaInfo?.TransferSyntax;
                if (syntax == null
                    || !(syntax.Equals(DicomTransferSyntax.JPEG2000Lossless) || syntax.Equals(DicomTransferSyntax.JPEG2000Lossy)))
                {
                    return OutcomeNotApplicable;
                }

                DicomPixelData pixelData = DicomPixelData.Create(file.Dataset);
                codestream = pixelData.NumberOfFrames > 0 ? pixelData.GetFrame(0)?.Data : null;
            }
            catch (Exception)
            {
                return OutcomeCodestreamInvalid;
            }

            if (!HasCodestreamMarkers(codestream))
            {
                return OutcomeCodestreamInvalid;
            }

            try
            {
                var image = J2kImage.FromBytes(codestream, null);
                return image == null ? OutcomeDecoderException : OutcomeValid;
            }
            catch (Exception)
            {
                return OutcomeDecoderException;
            }
        }

        /// <summary>SOC (FF4F) then SIZ (FF51) at the start, EOC (FFD9) at the end (trailing padding allowed).</summary>
        private static bool HasCodestreamMarkers(byte[] data)
        {
            if (data == null || data.Length < 6 || data[0] != 0xFF || data[1] != 0x4F || data[2] != 0xFF || data[3] != 0x51)
            {
                return false;
            }

            int end = data.Length - 1;
            while (end > 4 && data[end] == 0x00)
            {
                end--;
            }

            return data[end - 1] == 0xFF && data[end] == 0xD9;
        }
    }
}
