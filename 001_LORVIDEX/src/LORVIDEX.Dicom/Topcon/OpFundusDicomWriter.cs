/*
 * Turns the fundus image carried in an FdaFile into a single-frame DICOM dataset wrapped in a
 * DicomFile, or returns null when the export has no fundus payload. Write decodes the payload
 * through the supplied IFrameDecoder and rearranges it into a three-bytes-per-pixel buffer. It
 * then fills the patient, study, series, equipment and frame-of-reference attributes through
 * TopconDicomCommon from the shared TopconStudyContext, so the result joins the same study, series
 * and frame of reference as any other instance built from that context. PixelSpacingMm derives the
 * scale from the fundus bounding box and the scan dimensions. The pixel attributes must be set
 * before the pixel data element is created from them.
 */
using System;
using System.Globalization;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>
    /// .OP (Topcon) → Ophthalmic Photography 8-bit Image
    /// (1.2.840.10008.5.1.4.1.1.77.1.5.1).
    /// </summary>
    public static class OpFundusDicomWriter
    {
        public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.1";

        /// <summary>
        /// Written into AcquisitionDeviceTypeCodeSequence under the scheme "SRT", together with the
        /// meaning below.
        /// </summary>
        public const string DeviceTypeCodeValue   = "R-1021A";
        public const string DeviceTypeCodeMeaning = "Fundus Camera";

        /// <summary>Used only when the export gives no real geometry.</summary>
        public const double FallbackPixelSpacingMm = 0.007;

        /// <summary>
        /// Swap the first and third byte of every interleaved three-byte pixel.
        /// </summary>
        public static byte[] SwapRedBlue(byte[] interleaved)
        {
            if (interleaved == null) throw new ArgumentNullException("interleaved");
            // A length that is not a multiple of three would leave a partial pixel at the end, so
            // it is rejected; an empty buffer passes and yields an empty result.
            if (interleaved.Length % 3 != 0)
                throw new ArgumentException("Interleaved RGB buffer length must be a multiple of 3.", "interleaved");

            // The result goes into a new array and the input is left as it was; e.g.
            // 10,20,30,40,50,60 becomes 30,20,10,60,50,40.
            var bgr = new byte[interleaved.Length];
            for (int i = 0; i < interleaved.Length; i += 3)
            {
                bgr[i]     = interleaved[i + 2];
                bgr[i + 1] = interleaved[i + 1];
                bgr[i + 2] = interleaved[i];
            }
            return bgr;
        }

        /// <summary>
        /// Build the OP instance, or null if the export carries no fundus.
        /// </summary>
        public static FellowOakDicom.DicomFile Write(FdaFile fda, TopconPatientIdentity identity,
                                                     IFrameDecoder decoder, TopconStudyContext ctx)
        {
            if (fda == null) throw new ArgumentNullException("fda");
            if (identity == null) throw new ArgumentNullException("identity");
            if (decoder == null) throw new ArgumentNullException("decoder");
            if (ctx == null) throw new ArgumentNullException("ctx");
            // Validate throws ArgumentException when the study, frame-of-reference or series UID
            // is blank, so an incomplete context fails before any decoding.
            ctx.Validate();

            var fundus = fda.Fundus;
            // A missing fundus record, a null payload or an empty payload all give null rather
            // than an exception.
            if (fundus == null || fundus.Payload == null || fundus.Payload.Length == 0)
                return null;

            var frame = decoder.Decode(fundus.Payload);
            // Only 8-bit samples match the BitsAllocated and BitsStored of 8 written below; any
            // other depth throws instead of being rescaled.
            if (frame.BitsPerSample != 8)
                throw new NotSupportedException(
                    "Fundus decoded to " + frame.BitsPerSample +
                    " bits per sample; the OP 8-bit SOP class needs 8.");

            byte[] bgr;
            // Any channel count other than three is read as one byte per pixel; e.g. a 2×2
            // grayscale frame of 4 bytes becomes 12 bytes, each value written three times.
            if (frame.Channels == 3) bgr = SwapRedBlue(frame.Pixels);
            else
            {
                // A grayscale fundus: replicate so the 8-bit color SOP class holds.
                bgr = new byte[frame.Pixels.Length * 3];
                for (int i = 0, o = 0; i < frame.Pixels.Length; i++)
                {
                    var v = frame.Pixels[i];
                    bgr[o++] = v; bgr[o++] = v; bgr[o++] = v;
                }
            }

            var ds = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);

            var laterality = fda.Capture == null ? null : fda.Capture.Laterality;

            // The capture's local time for the series; the study uses the caller's instant when
            // given, else the capture time. No offset is embedded.
            DateTime? seriesTime = fda.Capture != null ? fda.Capture.CaptureLocal : null;
            // When neither the caller's instant nor a capture time exists, AddStudy writes
            // StudyDate and StudyTime as empty values.
            var studyTime = ctx.StudyDateTime ?? seriesTime;

            ds.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            ds.AddOrUpdate(DicomTag.ImageType, "DERIVED", "SECONDARY");
            ds.AddOrUpdate(DicomTag.SOPClassUID, SopClassUid);
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, TopconDicomUids.NewSopInstanceUid());

            TopconDicomCommon.AddPatient(ds, identity);
            TopconDicomCommon.AddStudy(ds, ctx, studyTime, TopconDicomCommon.StudyDescription(fda));
            // Series number 2 and modality OP; the SeriesInstanceUID is taken from ctx, so it is
            // the same one the OPT receives.
            TopconDicomCommon.AddSeries(ds, ctx, "OP", 2,
                laterality, "Fundus Photo", seriesTime);
            TopconDicomCommon.AddEquipment(ds, fda, ctx);
            TopconDicomCommon.AddFrameOfReference(ds, ctx);
            TopconDicomCommon.AddSynchronization(ds);
            // Content timing prefers the capture time over the study time; if both are null,
            // ContentDate and ContentTime are written empty and AcquisitionDateTime is not
            // written.
            TopconDicomCommon.AddContentTiming(ds, seriesTime ?? studyTime);
            ds.AddOrUpdate(DicomTag.InstanceNumber, "1");
            ds.AddOrUpdate(DicomTag.AcquisitionNumber, "1");
            ds.AddOrUpdate(DicomTag.PatientOrientation, "");

            // With no capture record or a null laterality, both ImageLaterality here and
            // Laterality in AddSeries are left out entirely.
            if (laterality != null) ds.AddOrUpdate(DicomTag.ImageLaterality, laterality);

            // ---- pixel module ----
            ds.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)3);
            ds.AddOrUpdate(DicomTag.PhotometricInterpretation, "RGB");
            // PlanarConfiguration 0 declares the samples interleaved per pixel, which is the
            // layout of the buffer built above.
            ds.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
            ds.AddOrUpdate(DicomTag.Rows,           (ushort)frame.Height);
            ds.AddOrUpdate(DicomTag.Columns,        (ushort)frame.Width);
            ds.AddOrUpdate(DicomTag.BitsAllocated,  (ushort)8);
            ds.AddOrUpdate(DicomTag.BitsStored,     (ushort)8);
            ds.AddOrUpdate(DicomTag.HighBit,        (ushort)7);
            ds.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0);

            ds.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");
            ds.AddOrUpdate(DicomTag.LossyImageCompression, "00");

            // One averaged figure from PixelSpacingMm is written for both axes.
            double spacing = PixelSpacingMm(fda);
            ds.AddOrUpdate(DicomTag.PixelSpacing,
                TopconDicomCommon.Ds(spacing), TopconDicomCommon.Ds(spacing));

            // ---- attributes a viewer keys on ----
            TopconDicomCommon.AddCode(ds, DicomTag.AcquisitionDeviceTypeCodeSequence,
                DeviceTypeCodeValue, "SRT", DeviceTypeCodeMeaning);

            // No capture parameter in the FDA: the sequences are present but empty.
            ds.AddOrUpdate(new DicomSequence(DicomTag.IlluminationTypeCodeSequence));
            ds.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence));
            ds.AddOrUpdate(new DicomSequence(DicomTag.ImagePathFilterTypeStackCodeSequence));
            ds.AddOrUpdate(new DicomSequence(DicomTag.LensesCodeSequence));

            // Detector type — present and empty.
            ds.AddOrUpdate(DicomTag.DetectorType, "");

            TopconDicomCommon.AddCode(ds, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");

            // The scan area the fundus was cropped from.
            if (fda.ScanParams != null && fda.ScanParams.XDimensionMm > 0 && fda.ScanParams.YDimensionMm > 0)
                ds.AddOrUpdate(DicomTag.ImageComments,
                    "OCT scan area: " +
                    fda.ScanParams.XDimensionMm.ToString("0.00", CultureInfo.InvariantCulture) + "mm x " +
                    fda.ScanParams.YDimensionMm.ToString("0.00", CultureInfo.InvariantCulture) + "mm");

            // ---- pixel data ----
            var pixelData = DicomPixelData.Create(ds, true);
            // The buffer holds Rows × Columns × 3 bytes. DicomPixelData.Create with true builds a
            // new pixel data element from the pixel attributes already in the dataset, which is
            // why they are set first.
            pixelData.AddFrame(new MemoryByteBuffer(bgr));
            ds.AddOrUpdate(DicomTag.NumberOfFrames, "1");

            return new FellowOakDicom.DicomFile(ds);
        }

        /// <summary>
        /// Millimetres per pixel from the fundus bounding box and the scan dimensions; falls back
        /// to <see cref="FallbackPixelSpacingMm"/> when either is missing.
        /// </summary>
        public static double PixelSpacingMm(FdaFile fda)
        {
            var box = TopconDicomCommon.FundusBoundingBox(fda);
            // Falls back when there is no usable box (FundusBoundingBox skips missing,
            // wrong-length or zero-span boxes) or when either scan dimension is not positive.
            if (box == null || fda.ScanParams == null ||
                fda.ScanParams.XDimensionMm <= 0 || fda.ScanParams.YDimensionMm <= 0)
                return FallbackPixelSpacingMm;

            // Example: XDimensionMm 6 over a span of 600 between entries 0 and 2 gives 0.01, and
            // YDimensionMm 6 over 500 between entries 1 and 3 gives 0.012, so the result is 0.011
            // mm per pixel.
            var widthPx = Math.Abs(box[2] - box[0]);
            var heightPx = Math.Abs(box[3] - box[1]);
            if (widthPx <= 0 || heightPx <= 0) return FallbackPixelSpacingMm;

            // Average the two axes rather than trusting either alone.
            return (fda.ScanParams.XDimensionMm / widthPx +
                    fda.ScanParams.YDimensionMm / heightPx) / 2.0;
        }
    }
}
