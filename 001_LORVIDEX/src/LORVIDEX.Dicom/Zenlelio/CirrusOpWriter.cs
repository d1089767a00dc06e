/*
 * Turns one Cirrus fundus or en-face photo into a single-frame DICOM Ophthalmic Photography
 * instance carrying an encapsulated JPEG 2000 codestream. Prepare runs first: it checks the header
 * and codestream, works out the lossy state, and returns a CirrusPreparedPhoto. For an upright
 * role that photo holds the device bytes unchanged; for a stored-rotated role it is decoded,
 * turned clockwise and losslessly re-encoded with rows, columns and spacing swapped. Write then
 * builds the dataset from the request and that photo, adds display windows and references to
 * source cubes, and streams the header and the single fragment. The brightness helpers work from a
 * 256-bin histogram and decide whether a rotated photo is dark or dim and what display window it
 * gets.
 */
using System;
using System.Collections.Generic;
using FellowOakDicom;
using FellowOakDicom.Imaging.Codec;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>Writes a Cirrus fundus photograph (modality OP) as encapsulated JPEG 2000.</summary>
    /// <remarks>
    /// One frame. An upright photo keeps the device codestream as it is; a photo stored a quarter turn
    /// off upright is decoded, rotated and re-encoded losslessly.
    /// </remarks>
    public static class CirrusOpWriter
    {
        /// <summary>Ophthalmic Photography 16 Bit Image Storage, PS3.6 table B5-1.</summary>
        public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.1";

        /// <summary>
        /// The SLO acquisition-device code, written for every role except en-face, which gets the
        /// OCT scanner code instead.
        /// </summary>
        public const string SloCodeValue = "A-00E8A";
        public const string SloCodeMeaning = "Scanning Laser Ophthalmoscope";
        /// <summary>
        /// Purpose-of-reference code attached to the source image item only when a single SourceOpt
        /// is referenced, not when ReferencedOpts is used.
        /// </summary>
        public const string SourceForProcessingCodeValue = "121322";
        public const string SourceForProcessingCodeMeaning = "Source image for image processing operation";

        /// <summary>
        /// Written as Pixel Spacing Calibration Description only when the photo is flagged
        /// SpacingFromCube and both spacings are positive.
        /// </summary>
        public const string SpacingFromCubeLabel = "Computed by Unified from its cube - not a device measurement";
        public const string EnFaceWindowExplanation = "Full range as ZENLELIO shows it, set by Unified";
        public const string DimWindowExplanation = "Dim photo brightened for display by Unified; pixels unchanged";

        // How a dark card is told from a real fundus photo.
        public const int DarkP99Max = 11;
        /// <summary>
        /// Minimum gap in gray levels between the 0.5th and 99.5th percentiles. A narrower spread
        /// marks the photo dark in IsDark and rejects the window in TryDimWindow.
        /// </summary>
        public const int DarkSpreadMin = 6;

        /// <summary>
        /// Whether the stored image is one quarter-turn off upright.
        /// </summary>
        public static bool IsStoredRotated(CirrusRole role) => role == CirrusRole.FundusImageExternal
            || role == CirrusRole.FundusImageExternalAlt;

        /// <summary>
        /// Must run before Write, whose transfer syntax, dimensions, spacing and window all come
        /// from the returned photo. The rotated path decodes, analyses and re-encodes the whole
        /// frame, so only that path fills DecodeMs, EncodeMs, IsDark and the dim window.
        /// </summary>
        public static CirrusPreparedPhoto Prepare(CirrusSourceFacts facts, byte[] codestream)
        {
            if (facts == null || facts.Object == null)
                throw new ArgumentNullException(nameof(facts));
            var obj = facts.Object;
            // The header checks run before the codestream is examined, so a mismatched header
            // fails without decoding.
            CirrusOptWriter.RequireGray8Header(obj);
            if (obj.Frames > 1)
                throw new CirrusConvertException(CirrusConvertReason.FrameCountMismatch,
                    "photo header says " + obj.Frames + " frames");
            // The check result supplies the Reversible flag that feeds the lossy evaluation below.
            var info = CirrusJ2kCodec.CheckGray8(codestream, obj.Columns, obj.Rows, 0);
            // Pixels per codestream byte. For 8-bit gray this equals the compression ratio, e.g.
            // 1000 × 1000 pixels in 250,000 bytes gives 4. An empty codestream gives 0 instead of
            // dividing by zero.
            double ratio = codestream.Length == 0
                ? 0
                : (double)obj.Rows * obj.Columns / codestream.Length;
            var lossy = CirrusLossyState.Evaluate(obj.TransferSyntaxUid, facts.LossyFlag, info.Reversible, facts.LossyRatio, facts.LossyMethod, ratio);
            var photo = new CirrusPreparedPhoto
            {
                Lossy = lossy,
                SourceCodestreamBytes = codestream.Length,
            };
            // A missing spacing becomes 0, which Write treats as unknown and leaves Pixel Spacing
            // out.
            double rowMm = facts.PixelSpacingRowMm ?? 0;
            double columnMm = facts.PixelSpacingColumnMm ?? 0;
            if (!IsStoredRotated(facts.Role))
            {
                // Upright already: the codestream is copied byte for byte.
                photo.Codestream = codestream;
                photo.Rows = obj.Rows;
                photo.Columns = obj.Columns;
                photo.RowSpacingMm = rowMm;
                photo.ColumnSpacingMm = columnMm;
                return photo;
            }
            // The start mark is taken before decoding, so DecodeMs also covers the dark/dim
            // analysis and the rotation, not only the decode.
            var stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
            byte[] pixels = CirrusJ2kCodec.DecodeGray8(codestream, obj.Columns, obj.Rows, 0);
            // A dark photo never gets a dim window, since brightening a card with almost no signal
            // would only stretch noise.
            photo.IsDark = IsDark(pixels);
            // Display intent, not image bytes.
            if (!photo.IsDark && IsDim(pixels) && TryDimWindow(pixels, out int dimLow, out int dimHigh))
            {
                photo.DimWindowLow = dimLow;
                photo.DimWindowHigh = dimHigh;
            }
            // Rotation uses the stored width and height; the result is obj.Rows wide and
            // obj.Columns tall, which is why the encode passes them in that order.
            byte[] upright = CirrusJ2kCodec.RotateClockwise(pixels, obj.Columns, obj.Rows);
            long afterDecode = System.Diagnostics.Stopwatch.GetTimestamp();
            photo.Codestream = CirrusJ2kCodec.EncodeLossless(upright, obj.Rows, obj.Columns, 0);
            long afterEncode = System.Diagnostics.Stopwatch.GetTimestamp();
            // Dimensions swap with the quarter turn. A stored 800 columns × 600 rows becomes 800
            // rows × 600 columns.
            photo.Rows = obj.Columns;
            photo.Columns = obj.Rows;
            // Spacing swaps along with the dimensions, so each value stays attached to the same
            // physical axis of the image.
            photo.RowSpacingMm = columnMm;
            photo.ColumnSpacingMm = rowMm;
            photo.RotatedUpright = true;
            // Timestamps are converted to milliseconds by integer division, so sub-millisecond
            // parts are truncated.
            photo.DecodeMs = (afterDecode - stopwatch) * 1000 / System.Diagnostics.Stopwatch.Frequency;
            photo.EncodeMs = (afterEncode - afterDecode) * 1000 / System.Diagnostics.Stopwatch.Frequency;
            return photo;
        }

        /// <summary>
        /// The en-face header carries no spacing, so it comes from the cube of the same acquisition:
        /// its rows are the cube's frames and its columns the cube's rows. Returns false rather than a
        /// guess when the counts do not line up or no spacing can be found.
        /// </summary>
        public static bool TryEnFaceSpacingFromCube(CirrusObject enFace, CirrusSourceFacts cube,
            out double rowMm, out double columnMm)
        {
            // The outs are zeroed first, so every false return leaves both at 0.
            rowMm = columnMm = 0;
            if (enFace == null || cube == null || cube.Object == null)
                return false;
            var source = cube.Object;
            // At least two frames and two rows are needed because the fallbacks below divide by
            // Frames - 1 and Rows - 1.
            if (source.Frames < 2 || source.Rows < 2)
                return false;
            // The en-face image must be exactly frames × cube rows. For example, a 128-frame cube
            // with 512 rows needs a 128-row, 512-column en-face.
            if (enFace.Rows != source.Frames || enFace.Columns != source.Rows)
                return false;
            var placement = CirrusScanPlacement.FromFacts(cube, null, true);
            // A recorded nonzero slice spacing wins, taken as its absolute value. Otherwise the
            // placement height is spread over the frame gaps, e.g. 6 mm over 128 frames gives 6 /
            // 127 ≈ 0.0472 mm. When the placement height is not derived from width, the value is 0
            // and the method returns false.
            double sliceMm = source.SpacingBetweenSlicesMm is { } s && Math.Abs(s) > 0
                ? Math.Abs(s)
                : (placement.HeightFromWidth ? placement.HeightMm / (source.Frames - 1) : 0);
            // The cube's own row spacing is preferred; without it the placement width is divided
            // over the row gaps.
            double widthMm = cube.PixelSpacingRowMm ?? placement.WidthMm / (source.Rows - 1);
            // The negated comparison also rejects NaN, since NaN is not greater than zero;
            // infinite results are rejected explicitly.
            if (!(sliceMm > 0 && widthMm > 0) || double.IsInfinity(sliceMm) || double.IsInfinity(widthMm))
                return false;
            rowMm = sliceMm;
            columnMm = widthMm;
            return true;
        }

        /// <summary>
        /// A card too dark to interpret: the 99th percentile is near black, or the spread between the
        /// 0.5th and 99.5th percentiles is too narrow. An empty image counts as dark.
        /// </summary>
        public static bool IsDark(byte[] pixels)
        {
            if (pixels == null || pixels.Length == 0)
                return true;
            // Percentile reads the counts from this histogram, so the three percentile lookups
            // cost one pass over the pixels.
            var histogram = Histogram(pixels);
            // Either test suffices. For example, a photo with 99 percent of its pixels at level 11
            // or below is dark however bright its last 1 percent is.
            return Percentile(histogram, pixels.Length, 0.99) <= DarkP99Max
                || Percentile(histogram, pixels.Length, 0.995) - Percentile(histogram, pixels.Length, 0.005) < DarkSpreadMin;
        }

        /// <summary>
        /// A dim photo: mean below 5, or fewer than 5 percent of the pixels above level 20.
        /// An empty image counts as dim.
        /// </summary>
        public static bool IsDim(byte[] pixels)
        {
            if (pixels == null || pixels.Length == 0)
                return true;
            // One pass gathers both the level sum for the mean and the count of pixels above level
            // 20.
            long sum = 0, support = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                sum += pixels[i];
                if (pixels[i] > 20)
                    support++;
            }
            double mean = pixels.Length == 0 ? 0 : (double)sum / pixels.Length;
            double coverage = pixels.Length == 0 ? 0 : (double)support / pixels.Length;
            // For example, 1,000,000 pixels with 40,000 above level 20 give 4 percent coverage and
            // count as dim, even with a mean well above 5.
            return mean < 5.0 || coverage < 0.05;
        }

        /// <summary>
        /// A <b>display</b> window for a dim photo, stored bytes untouched.
        /// <para>
        /// Span is <c>P0.005</c> to <c>P0.995</c>; the window is accepted only when that span is at least
        /// <see cref="DarkSpreadMin"/> levels.
        /// </para>
        /// </summary>
        public static bool TryDimWindow(byte[] pixels, out int low, out int high)
        {
            // The outs start as the full 0..255 range, which is what a caller sees on an empty or
            // null input.
            low = 0;
            high = 255;
            if (pixels == null || pixels.Length == 0)
                return false;
            var histogram = Histogram(pixels);
            low = Percentile(histogram, pixels.Length, 0.005);
            high = Percentile(histogram, pixels.Length, 0.995);
            // The percentiles are returned in the outs even when the span is too narrow, but the
            // false result tells the caller not to use them.
            return high - low >= DarkSpreadMin;
        }

        /// <summary>
        /// Center/width for a <c>low</c>..<c>high</c> display window: width is <c>high - low + 1</c>,
        /// center the midpoint plus half a level.
        /// </summary>
        public static void WindowFor(int low, int high, out double center, out double width)
        {
            // For example, low 3 and high 40 give width 38 and center 21.5 + 0.5 = 22.
            width = high - low + 1;
            center = (low + high) / 2.0 + 0.5;
        }

        private static long[] Histogram(byte[] pixels)
        {
            // One bin per possible byte value, so indexing by a pixel byte can never fall outside
            // the array.
            var histogram = new long[256];
            for (int i = 0; i < pixels.Length; i++)
                histogram[pixels[i]]++;
            return histogram;
        }

        /// <summary>
        /// Returns the lowest level whose running count reaches fraction × count. For 1000 pixels
        /// and 0.99 the target is 990, so the first level at which 990 pixels have been seen is
        /// returned.
        /// </summary>
        private static int Percentile(long[] histogram, long count, double fraction)
        {
            double target = fraction * count;
            long seen = 0;
            for (int level = 0; level < histogram.Length; level++)
            {
                seen += histogram[level];
                if (seen >= target)
                    return level;
            }
            // Reached only if the running total never meets the target, which cannot happen for a
            // fraction of at most 1 when count matches the histogram total; 255 is the fallback.
            return 255;
        }

        /// <summary>
        /// Expects a photo from Prepare. The dataset is built in full before anything goes to the
        /// stream, then the single fragment is written between Begin and End.
        /// </summary>
        public static CirrusWriteStats Write(System.IO.Stream output, CirrusOpRequest request, CirrusPreparedPhoto photo)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (request == null || request.Facts == null || request.Facts.Object == null)
                throw new ArgumentNullException(nameof(request));
            if (photo == null || photo.Codestream == null) throw new ArgumentNullException(nameof(photo));
            var options = request.Options ?? CirrusExportOptions.Default;
            var facts = request.Facts;
            var obj = facts.Object;
            // A rotated photo was re-encoded losslessly, so it is labelled lossless even when the
            // device source was lossy. Only an untouched lossy codestream keeps the lossy syntax.
            var transferSyntax = photo.RotatedUpright || !photo.Lossy.IsLossy
                ? DicomTransferSyntax.JPEG2000Lossless
                : DicomTransferSyntax.JPEG2000Lossy;

            var dataset = new DicomDataset(transferSyntax);
            dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            dataset.AddOrUpdate(DicomTag.ImageType, "DERIVED", "SECONDARY");
            dataset.AddOrUpdate(DicomTag.SOPClassUID, SopClassUid);
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, request.SopInstanceUid);
            CirrusDicomCommon.AddPatient(dataset, obj);
            CirrusDicomCommon.AddStudy(dataset, obj, facts, request.StudyInstanceUid);
            CirrusDicomCommon.AddSeries(dataset, obj, facts, request.SeriesInstanceUid, "OP", request.SeriesNumber, request.SeriesDescription);
            CirrusDicomCommon.AddEquipment(dataset, obj, options);
            TopconDicomCommon.AddSynchronization(dataset);
            CirrusDicomCommon.AddContentTiming(dataset, obj, facts);
            // The derivation text states which of the two Prepare paths produced the pixels. The
            // cube-spacing note is added only on the untouched path.
            CirrusDicomCommon.AddSourceDerivation(dataset, obj,
                photo.RotatedUpright
                    ? "stored image rotated 90 degrees clockwise into the normal fundus view (no mirror); lossless JPEG 2000 re-encode; pixel values unchanged"
                    : "device JPEG 2000 codestream copied untouched" +
                      (photo.SpacingFromCube ? "; Pixel Spacing from its cube (the device wrote 0,0)" : string.Empty));
            dataset.AddOrUpdate(DicomTag.InstanceNumber, "1");
            dataset.AddOrUpdate(DicomTag.AcquisitionNumber, "1");
            dataset.AddOrUpdate(DicomTag.PatientOrientation, string.Empty);
            string laterality = CirrusDicomCommon.Laterality(obj.Laterality);
            if (laterality != null)
                dataset.AddOrUpdate(DicomTag.ImageLaterality, laterality);
            dataset.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1);
            dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            dataset.AddOrUpdate(DicomTag.NumberOfFrames, "1");
            // Set even though the instance has a single frame.
            dataset.AddOrUpdate(DicomTag.FrameIncrementPointer, DicomTag.FrameTime);

            // These come from the prepared photo, not the source header, so a rotated photo
            // carries its swapped dimensions.
            dataset.AddOrUpdate(DicomTag.Rows, (ushort)photo.Rows);
            dataset.AddOrUpdate(DicomTag.Columns, (ushort)photo.Columns);
            dataset.AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
            dataset.AddOrUpdate(DicomTag.BitsStored, (ushort)8);
            dataset.AddOrUpdate(DicomTag.HighBit, (ushort)7);
            dataset.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0);
            dataset.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");
            dataset.AddOrUpdate(DicomTag.PresentationLUTShape, "IDENTITY");
            // The lossy attributes come from the state computed in Prepare. They describe the
            // source's compression history, independent of the transfer syntax chosen above.
            photo.Lossy.Apply(dataset);
            // Both spacings must be positive; a zero, standing for missing or unknown spacing from
            // Prepare, leaves Pixel Spacing out rather than writing a wrong value.
            if (photo.RowSpacingMm > 0 && photo.ColumnSpacingMm > 0)
            {
                dataset.AddOrUpdate(DicomTag.PixelSpacing,
                    TopconDicomCommon.Ds(photo.RowSpacingMm), TopconDicomCommon.Ds(photo.ColumnSpacingMm));
                // The derivation is written down rather than left to be rediscovered.
                if (photo.SpacingFromCube)
                    dataset.AddOrUpdate(DicomTag.PixelSpacingCalibrationDescription, SpacingFromCubeLabel);
            }

            // En-face always gets the fixed full-range window, 127.5/256, which spans levels
            // 0..255. Other roles get a window only when Prepare stored a dim window.
            bool isEnFace = facts.Role == CirrusRole.EnFace;
            if (isEnFace)
            {
                dataset.AddOrUpdate(DicomTag.WindowCenter, "127.5");
                dataset.AddOrUpdate(DicomTag.WindowWidth, "256");
                dataset.AddOrUpdate(DicomTag.WindowCenterWidthExplanation, EnFaceWindowExplanation);
            }
            else if (photo.DimWindowLow is int dimLow && photo.DimWindowHigh is int dimHigh)
            {
                // The stored dim percentiles become center and width here, so the pixel data
                // itself stays as decoded.
                WindowFor(dimLow, dimHigh, out double center, out double width);
                dataset.AddOrUpdate(DicomTag.WindowCenter, TopconDicomCommon.Ds(center));
                dataset.AddOrUpdate(DicomTag.WindowWidth, TopconDicomCommon.Ds(width));
                dataset.AddOrUpdate(DicomTag.WindowCenterWidthExplanation, DimWindowExplanation);
            }

            // The en-face card carries the OCT scanner code, every other photo the SLO code.
            if (isEnFace)
                TopconDicomCommon.AddCode(dataset, DicomTag.AcquisitionDeviceTypeCodeSequence, "A-00FBE", "SRT", "Optical Coherence Tomography Scanner");
            else
                TopconDicomCommon.AddCode(dataset, DicomTag.AcquisitionDeviceTypeCodeSequence, SloCodeValue, "SRT", SloCodeMeaning);
            // Present and empty.
            dataset.AddOrUpdate(new DicomSequence(DicomTag.IlluminationTypeCodeSequence, Array.Empty<DicomDataset>()));
            // These attributes are written present but empty, like the sequence above.
            dataset.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence, Array.Empty<DicomDataset>()));
            dataset.AddOrUpdate(new DicomSequence(DicomTag.ImagePathFilterTypeStackCodeSequence, Array.Empty<DicomDataset>()));
            dataset.AddOrUpdate(new DicomSequence(DicomTag.LensesCodeSequence, Array.Empty<DicomDataset>()));
            dataset.AddOrUpdate(DicomTag.DetectorType, string.Empty);
            dataset.AddOrUpdate(DicomTag.PatientEyeMovementCommanded, string.Empty);
            dataset.AddOrUpdate(new DicomSequence(DicomTag.RefractiveStateSequence, Array.Empty<DicomDataset>()));
            dataset.AddOrUpdate(DicomTag.EmmetropicMagnification, string.Empty);
            dataset.AddOrUpdate(DicomTag.IntraOcularPressure, string.Empty);
            dataset.AddOrUpdate(DicomTag.HorizontalFieldOfView, string.Empty);
            dataset.AddOrUpdate(DicomTag.PupilDilated, string.Empty);
            TopconDicomCommon.AddCode(dataset, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");

            // A list of referenced cubes takes precedence over a single SourceOpt; when both are
            // given, SourceOpt is ignored.
            if (request.ReferencedOpts.Count > 0)
            {
                var referenced = new List<DicomDataset>();
                var sourceImages = new List<DicomDataset>();
                // Each cube contributes one Referenced Series item and one Source Image item, so
                // both sequences end up in the same order as ReferencedOpts.
                foreach (var cube in request.ReferencedOpts)
                {
                    referenced.Add(new DicomDataset
                    {
                        { DicomTag.SeriesInstanceUID, cube.SeriesInstanceUid },
                        { DicomTag.ReferencedInstanceSequence, FrameLocationLinker.Reference(cube.SopClassUid, cube.SopInstanceUid, false) },
                    });
                    sourceImages.Add(FrameLocationLinker.Reference(cube.SopClassUid, cube.SopInstanceUid, true));
                }
                dataset.AddOrUpdate(new DicomSequence(DicomTag.ReferencedSeriesSequence, referenced.ToArray()));
                dataset.AddOrUpdate(new DicomSequence(DicomTag.SourceImageSequence, sourceImages.ToArray()));
            }
            else if (request.SourceOpt != null)
            {
                var referencedSeries = new DicomDataset
                {
                    { DicomTag.SeriesInstanceUID, request.SourceOpt.SeriesInstanceUid },
                    { DicomTag.ReferencedInstanceSequence, FrameLocationLinker.Reference(request.SourceOpt.SopClassUid, request.SourceOpt.SopInstanceUid, false) },
                };
                dataset.AddOrUpdate(new DicomSequence(DicomTag.ReferencedSeriesSequence, referencedSeries));
                // This single source item also carries the processing purpose code, which the list
                // path above does not add.
                var source = FrameLocationLinker.Reference(request.SourceOpt.SopClassUid, request.SourceOpt.SopInstanceUid, false);
                TopconDicomCommon.AddCode(source, DicomTag.PurposeOfReferenceCodeSequence, SourceForProcessingCodeValue, "DCM", SourceForProcessingCodeMeaning);
                dataset.AddOrUpdate(new DicomSequence(DicomTag.SourceImageSequence, source));
            }

            // Begin writes the dataset, so every attribute must be set before this call.
            var writer = CirrusEncapsulatedWriter.Begin(output, dataset);
            writer.WriteFragment(photo.Codestream);
            // BytesWritten is read after End, so the stats include everything the writer emitted.
            writer.End();
            return new CirrusWriteStats
            {
                Frames = 1,
                Rows = photo.Rows,
                Columns = photo.Columns,
                TransferSyntaxUid = transferSyntax.UID.UID,
                Lossy = photo.Lossy.IsLossy,
                BytesWritten = writer.BytesWritten,
                SourceCodestreamBytes = photo.SourceCodestreamBytes,
                DecodeMs = photo.DecodeMs,
                EncodeMs = photo.EncodeMs,
            };
        }

        /// <summary>
        /// Formats with the invariant culture, so the digits and sign do not depend on the
        /// machine's locale.
        /// </summary>
        internal static string Number(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A reference to one written instance: its SOP class, SOP instance and series UIDs.</summary>
    public sealed class CirrusInstanceRef
    {
        /// <summary>
        /// Holds the three UIDs a later instance needs to reference this one.
        /// </summary>
        public CirrusInstanceRef(string sopClassUid, string sopInstanceUid, string seriesInstanceUid)
        {
            SopClassUid = sopClassUid;
            SopInstanceUid = sopInstanceUid;
            SeriesInstanceUid = seriesInstanceUid;
        }
        public string SopClassUid { get; }
        public string SopInstanceUid { get; }
        public string SeriesInstanceUid { get; }
    }

    /// <summary>
    /// Per-cube request: the UIDs to write, frame order, the paired fundus reference and per-frame
    /// locations.
    /// </summary>
    public sealed class CirrusOptRequest
    {
        public CirrusSourceFacts Facts { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string FrameOfReferenceUid { get; set; }
        public string SopInstanceUid { get; set; }
        public string SeriesDescription { get; set; }
        /// <summary>Stored frame <c>i</c> of <c>N</c> is written as output frame <c>N-1-i</c> when set.</summary>
        public bool ReverseStoredOrder { get; set; }
        /// <summary>The fundus photograph paired with this cube, referenced if the caller found one.</summary>
        public CirrusInstanceRef Fundus { get; set; }
        /// <summary>One location per frame in output order.</summary>
        public CirrusFrameLocationPlan FrameLocations { get; set; }
        /// <summary>The count of the source cube's encoded frame bytes.</summary>
        public long SourceEncodedBytes { get; set; }
        /// <summary>
        /// Defaults to 1 when the caller sets no series number.
        /// </summary>
        public int SeriesNumber { get; set; } = 1;
        /// <summary>Recorded spacing between consecutive stored slices.</summary>
        public double SliceSpacingMm { get; set; }
        public CirrusExportOptions Options { get; set; }
        /// <summary>The stored frame index for output frame <c>outputIndex</c>.</summary>
        public int StoredIndex(int outputIndex, int frameCount) =>
            ReverseStoredOrder ? frameCount - 1 - outputIndex : outputIndex;
    }

    /// <summary>
    /// Result of a write: the frame count, dimensions and transfer syntax that were written, plus
    /// the source and output sizes and the decode and encode time.
    /// </summary>
    public sealed class CirrusWriteStats
    {
        public int Frames { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        public string TransferSyntaxUid { get; set; }
        public bool Lossy { get; set; }
        public long BytesWritten { get; set; }
        public long SourceCodestreamBytes { get; set; }
        public long DecodeMs { get; set; }
        public long EncodeMs { get; set; }
        /// <summary>
        /// Write here returns this with its default value.
        /// </summary>
        public bool FrameLocationsWritten { get; set; }
    }
}
