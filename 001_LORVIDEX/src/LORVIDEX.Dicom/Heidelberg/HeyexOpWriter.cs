/*
 * Builds a single-frame 8-bit ophthalmic photograph DICOM file from a series' localizer bitmap,
 * using the options for time zone and scale and the study context for the shared UIDs. Write
 * checks its inputs and returns null before building anything when the localizer is unusable. It
 * then fills patient, study, series, equipment, frame of reference and timing through shared
 * helpers. After that come the pixel attributes, the spacing from PixelSpacingMm, the device codes
 * and finally the pixel frame. The pixel attributes must be set before the pixel data object is
 * created from the dataset.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// The carrier OP: the localizer bitmap as a single 8-bit MONOCHROME2 frame carrying the pixel
    /// geometry the OCT frames link to. The study dates convert to the clinic's zone and the
    /// content timing carries the matching offset.
    ///
    /// Returns <c>null</c> when the series carries no 8-bit localizer.
    /// </summary>
    public static class HeyexOpWriter
    {
        /// <summary>Ophthalmic Photography 8 Bit Image Storage.</summary>
        public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.1";

        public const string SeriesDescription = "IR localizer";

        public const string DeviceTypeCodeValue = "A-00E8A";

        public const string DeviceTypeCodeMeaning = "Scanning Laser Ophthalmoscope";

        public static DicomFile Write(HeyexSeries series, HeyexExportOptions options, HeyexStudyContext ctx)
        {
            if (series == null) throw new System.ArgumentNullException("series");
            // A null options falls back to defaults, while a null series or context throws.
            if (options == null) options = HeyexExportOptions.Default;
            if (ctx == null) throw new System.ArgumentNullException("ctx");
            // Both validations run before the localizer is checked, so bad settings throw even
            // when the result would be null.
            options.Validate();
            ctx.Validate();

            var localizer = series.Localizer;
            if (localizer == null || localizer.Kind != HeyexImageKind.Gray8
                || localizer.Pixels8 == null || localizer.Width <= 0 || localizer.Height <= 0)
                return null;

            var dataset = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
            var exam = series.ExamUtc;
            // exam stays in UTC for the offset below, while clinicExam is the converted time used
            // for the study, series and content dates.
            var clinicExam = HeyexDicomCommon.ToClinicTime(exam, options);

            dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            dataset.AddOrUpdate(DicomTag.ImageType, "ORIGINAL", "PRIMARY");
            dataset.AddOrUpdate(DicomTag.SOPClassUID, SopClassUid);
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, HeyexDicomUids.NewSopInstanceUid());

            HeyexDicomCommon.AddPatient(dataset, series.Patient);
            HeyexDicomCommon.AddStudy(dataset, ctx, series, clinicExam);
            HeyexDicomCommon.AddSeries(dataset, ctx, "OP", 2, series.Eye, SeriesDescription, clinicExam);
            HeyexDicomCommon.AddEquipment(dataset, series, options);
            // The frame-of-reference helper takes its own context type, so one is built carrying
            // only the frame-of-reference UID from ctx.
            TopconDicomCommon.AddFrameOfReference(dataset, new TopconStudyContext { FrameOfReferenceUid = ctx.FrameOfReferenceUid });
            TopconDicomCommon.AddSynchronization(dataset);

            // The offset is derived from the UTC exam time, not from the already converted one.
            var clinicOffset = HeyexDicomCommon.OffsetTag(exam, options);
            HeyexDicomCommon.AddContentTiming(dataset, clinicExam, clinicOffset);

            dataset.AddOrUpdate(DicomTag.InstanceNumber, "1");
            dataset.AddOrUpdate(DicomTag.AcquisitionNumber, "1");
            dataset.AddOrUpdate(DicomTag.PatientOrientation, string.Empty);
            if (series.Eye != null) dataset.AddOrUpdate(DicomTag.ImageLaterality, series.Eye);

            // ---- pixels ----
            dataset.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1);
            dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            dataset.AddOrUpdate(DicomTag.Rows, (ushort)localizer.Height);
            dataset.AddOrUpdate(DicomTag.Columns, (ushort)localizer.Width);
            dataset.AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
            dataset.AddOrUpdate(DicomTag.BitsStored, (ushort)8);
            dataset.AddOrUpdate(DicomTag.HighBit, (ushort)7);
            dataset.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0);
            dataset.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");
            dataset.AddOrUpdate(DicomTag.LossyImageCompression, "00");

            // ---- geometry: the IR field over the bitmap width ----
            var pixelSpacingMm = PixelSpacingMm(localizer.Width, options);
            // Row and column spacing are both taken from the width, so the height never affects
            // the geometry.
            dataset.AddOrUpdate(DicomTag.PixelSpacing,
                TopconDicomCommon.Ds(pixelSpacingMm), TopconDicomCommon.Ds(pixelSpacingMm));

            // ---- device and acquisition context ----
            TopconDicomCommon.AddCode(dataset, DicomTag.AcquisitionDeviceTypeCodeSequence,
                DeviceTypeCodeValue, "SRT", DeviceTypeCodeMeaning);
            dataset.AddOrUpdate(new DicomSequence(DicomTag.IlluminationTypeCodeSequence));
            dataset.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence));
            dataset.AddOrUpdate(new DicomSequence(DicomTag.ImagePathFilterTypeStackCodeSequence));
            dataset.AddOrUpdate(new DicomSequence(DicomTag.LensesCodeSequence));
            dataset.AddOrUpdate(DicomTag.DetectorType, string.Empty);
            TopconDicomCommon.AddCode(dataset, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");

            // Create reads the bit depth and photometric attributes set above, so those must come
            // first; true asks for new pixel data rather than reading existing data.
            var pixelData = DicomPixelData.Create(dataset, true);
            // The localizer bytes are added as they are, as the only frame.
            pixelData.AddFrame(new MemoryByteBuffer(localizer.Pixels8));
            dataset.AddOrUpdate(DicomTag.NumberOfFrames, "1");

            return new DicomFile(dataset);
        }

        /// <summary>
        /// The IR field in millimetres over the localizer's pixel width; 0 for a non-positive width.
        /// </summary>
        public static double PixelSpacingMm(int width, HeyexExportOptions options)
        {
            if (options == null) options = HeyexExportOptions.Default;
            // Returning 0 here avoids a division by zero; Write never reaches this case, since it
            // already returned null for such widths.
            if (width <= 0) return 0;
            // Example: with the defaults, 30 degrees times 0.2896 gives 8.688 mm, so a
            // 768-pixel-wide localizer yields 0.0113125 mm per pixel.
            return options.IrFovDegrees * options.DegreesToMm / width;
        }
    }
}
