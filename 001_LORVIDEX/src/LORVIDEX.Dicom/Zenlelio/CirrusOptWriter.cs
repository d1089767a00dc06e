/*
 * Converts one Cirrus source object into a multi-frame DICOM image, streaming it to the output as
 * encapsulated JPEG 2000 fragments. Write checks the request and the source header, then fetches
 * frame 0 to probe its wavelet. With the source flags, that probe settles the lossy state and
 * transfer syntax before BuildHeader assembles the complete dataset. The dataset goes to the
 * encapsulated writer before any fragment, so nothing in it can depend on frames after the first.
 * Frames are then handled in batches of MaxParallelFrames: fetched one at a time, processed in
 * parallel by ProcessFrame, and written in slot order. ProcessFrame either passes each codestream
 * through or decodes, transposes, re-encodes and optionally verifies it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Writes a Cirrus OCT volume or line pair as a multi-frame Ophthalmic
    /// Tomography image <p/>
    /// Two modes (<see cref="CirrusOctPixelMode"/>):
    /// TransposeLossless decodes every frame, transposes it so rows run along the
    /// depth, and re-encodes it under the lossless JPEG 2000 transfer syntax <p/>
    /// CopyDeviceJ2K carries each device codestream in its fragment untouched
    /// (frames stay on their side); frames are only decoded to check them.
    ///
    /// Source frames are requested one at a time from a <see cref="CirrusFrameSource"/>;
    /// the writer never holds the source open.
    /// </summary>
    public static class CirrusOptWriter
    {
        /// <summary>
        /// SOP Class UID that BuildHeader writes into every header it builds.
        /// </summary>
        public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.4";

        /// <summary>
        /// Fixed device description written by BuildHeader; none of these values are read from the
        /// source object, and the three distortion attributes all take the same zero.
        /// </summary>
        public const string DetectorType = "CCD";
        public const float IlluminationWaveLengthNm = 840f;
        public const float IlluminationPowerMicrowatts = 600f;
        public const float IlluminationBandwidthNm = 32f;
        public const float DepthSpatialResolutionMicrons = 5f;
        public const float LateralSpatialResolutionMicrons = 20f;
        public const float MaximumDistortionPercent = 0f;
        /// <summary>
        /// Window for every role except AngioCube, kept as strings so the header carries the text
        /// exactly as written here.
        /// </summary>
        public const string ZenlelioWindowCenter = "83";
        public const string ZenlelioWindowWidth = "158";
        public const string ZenlelioWindowExplanation = "ZENLELIO CIRRUS display range, set by Unified";
        /// <summary>
        /// Full 8-bit window: a width of 256 centred at 127.5 spans the whole 0..255 sample range.
        /// </summary>
        public const string FullRangeWindowCenter = "127.5";
        public const string FullRangeWindowWidth = "256";

        /// <summary>
        /// Window for the file's role: angio pages carry the full 8-bit range with no
        /// explanation, every other role carries the Cirrus display range.
        /// </summary>
        public static void DisplayWindow(CirrusRole role,
            out string center, out string width, out string explanation)
        {
            // Only AngioCube takes the full range, so line pairs and other cubes get the Cirrus
            // range; a null explanation makes BuildHeader leave the explanation attribute out.
            if (role == CirrusRole.AngioCube)
            {
                center = FullRangeWindowCenter; width = FullRangeWindowWidth;
                explanation = null;
            }
            else { center = ZenlelioWindowCenter; width = ZenlelioWindowWidth; explanation = ZenlelioWindowExplanation; }
        }

        /// <summary>
        /// BuildHeader gives line pairs no slice spacing, so all their frames share the origin
        /// position.
        /// </summary>
        public static bool IsLinePair(CirrusRole role) =>
            role == CirrusRole.HdLinePair || role == CirrusRole.RawLinePair;

        /// <summary>
        /// Write the page and return the counters for the history. <paramref name="frames"/>
        /// is asked for each stored frame once; frame 0 is fetched first for the probe
        /// and reused. Slot numbering and locations follow the request's stored index
        /// order <p/>
        /// Aborting mid-write (cancellation, a failed frame) leaves a truncated file; the
        /// caller deletes it.
        /// </summary>
        public static CirrusWriteStats Write(Stream output, CirrusOptRequest request, CirrusFrameSource frames,
            CancellationToken cancellationToken)
        {
            // Nothing is fetched or written until every argument check below has passed.
            if (output == null) throw new ArgumentNullException(nameof(output));
            // A request without Facts or Facts.Object is refused as a whole, since the header and
            // geometry are read from that object.
            if (request == null || request.Facts == null || request.Facts.Object == null)
                throw new ArgumentNullException(nameof(request));
            if (frames == null) throw new ArgumentNullException(nameof(frames));
            // Missing options fall back to the defaults, and Validate runs before any frame is
            // fetched, so bad options fail with the output still untouched.
            CirrusExportOptions options = request.Options ?? CirrusExportOptions.Default;
            options.Validate();

            CirrusObject o = request.Facts.Object;
            // Refuses 16-bit or colour sources before frame 0 is fetched.
            RequireGray8Header(o);
            int n = o.Frames;   // 1 for a line pair's single frame
            // Any zero dimension is refused, for example with the message "header says 0x512x128"
            // (rows x columns x frames).
            if (n < 1 || o.Rows < 1 || o.Columns < 1)
                throw new CirrusConvertException(CirrusConvertReason.FrameGeometryMismatch,
                    "header says " + o.Rows + "x" + o.Columns + "x" + n);

            // Only TransposeLossless swaps the geometry: stored 512 wide by 1024 high gives 1024
            // output rows and 512 output columns, while copy mode keeps the stored shape.
            bool transpose = options.OctPixelMode == CirrusOctPixelMode.TransposeLossless;
            int storedWidth = o.Columns, storedHeight = o.Rows;
            int rows = transpose ? storedWidth : storedHeight;
            int columns = transpose ? storedHeight : storedWidth;

            // Frame 0 is probed before the header is sealed: its wavelet, together with
            // the source flags, decides whether the page is declared lossy.
            byte[] first = frames(request.StoredIndex(0, n));
            // The probe uses the stored width and height because source codestreams are always in
            // stored orientation.
            CirrusJp2Info probe = CirrusJ2kCodec.CheckGray8(first, storedWidth, storedHeight, request.StoredIndex(0, n));
            // The value is raw 8-bit samples per source encoded byte, which is the compression
            // ratio: 512x1024x128 = 67,108,864 samples over 6,710,886 bytes gives about 10.0. It
            // stays 0 when the source size is unknown.
            double encodedBytesPerFrame = request.SourceEncodedBytes > 0
                ? (double)storedWidth * storedHeight * n / request.SourceEncodedBytes : 0;
            CirrusLossyState lossy = CirrusLossyState.Evaluate(o.TransferSyntaxUid,
                request.Facts.LossyFlag, probe.Reversible, request.Facts.LossyRatio, request.Facts.LossyMethod, encodedBytesPerFrame);

            // Transpose mode re-encodes losslessly, so it always declares the lossless syntax;
            // copy mode carries device codestreams and so follows the evaluated lossy state.
            DicomTransferSyntax transfer = transpose || !lossy.IsLossy
                ? DicomTransferSyntax.JPEG2000Lossless : DicomTransferSyntax.JPEG2000Lossy;
            // Frame locations need the option, a fundus reference and one line per frame; a line
            // count that differs from n drops them without failing, and the stats record the
            // outcome.
            bool writeLines = options.WriteFrameLocations && request.Fundus != null
                && request.FrameLocations != null && request.FrameLocations.HasLines
                && request.FrameLocations.StoredFrameLines.Length == n;

            // The header receives the output geometry, which is already swapped in transpose mode.
            DicomDataset dataset = BuildHeader(request, options, transfer, lossy, n, rows, columns, transpose, writeLines);

            var stats = new CirrusWriteStats
            {
                Frames = n,
                Rows = rows,
                Columns = columns,
                TransferSyntaxUid = transfer.UID.UID,
                Lossy = lossy.IsLossy,
                FrameLocationsWritten = writeLines,
            };

            var enc = CirrusEncapsulatedWriter.Begin(output, dataset);
            // The batch size bounds memory: at most that many raw and encoded frames are held at
            // once, and the slot arrays are reused for every batch.
            int batch = options.MaxParallelFrames;
            byte[][] raw = new byte[batch][];
            byte[][] encoded = new byte[batch][];
            var decodeTicks = new long[batch];
            var encodeTicks = new long[batch];

            for (int start = 0; start < n; start += batch)
            {
                // Cancellation is checked once per batch, so a batch already being processed
                // finishes before the abort takes effect.
                cancellationToken.ThrowIfCancellationRequested();
                // With n = 10 and batch = 4, the batches start at 0, 4 and 8, and the last holds 2
                // frames.
                int count = Math.Min(batch, n - start);

                // Frames are fetched one after another; only the CPU work (decode,
                // transpose, encode, verify) runs in parallel.
                for (int i = 0; i < count; i++)
                {
                    int storedIndex = start + i;
                    raw[i] = storedIndex == 0 ? first : frames(request.StoredIndex(storedIndex, n));   // index 0 is the probe frame already in hand
                    // Frame 0 is counted only here, so its bytes are not counted twice despite the
                    // earlier probe fetch.
                    stats.SourceCodestreamBytes += raw[i].Length;
                }

                // A single frame runs inline without Parallel.For, so its exception reaches the
                // caller directly.
                if (count == 1)
                {
                    encoded[0] = ProcessFrame(raw[0], request.StoredIndex(start, n), storedWidth, storedHeight, transpose, lossy.IsLossy,
                        options.VerifyLosslessRoundTrip, out decodeTicks[0], out encodeTicks[0]);
                }
                else
                {
                    CirrusConvertException firstFailure = null;
                    // Leaves one processor for the caller but never drops below one worker.
                    ParallelOptions po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
                    // Each iteration writes only its own slot i in the encoded and tick arrays, so
                    // no locking is needed.
                    Parallel.For(0, count, po, i =>
                    {
                        try
                        {
                            encoded[i] = ProcessFrame(raw[i], request.StoredIndex(start + i, n), storedWidth, storedHeight, transpose, lossy.IsLossy,
                                options.VerifyLosslessRoundTrip, out decodeTicks[i], out encodeTicks[i]);
                        }
                        catch (CirrusConvertException ex)
                        {
                            // The first failure recorded is what the caller sees; the typed
                            // exception is rethrown outside the parallel loop intact.
                            Interlocked.CompareExchange(ref firstFailure, ex, null);
                        }
                    });
                    // Only CirrusConvertException is collected; any other exception type leaves
                    // Parallel.For wrapped in an AggregateException.
                    if (firstFailure != null) throw firstFailure;
                }

                // Fragments are written in slot order whatever order the workers finished in, so
                // fragment k is always slot k.
                for (int i = 0; i < count; i++)
                {
                    enc.WriteFragment(encoded[i]);
                    // Integer division truncates per frame: a frame of 9,999 ticks adds 0 ms. In
                    // copy mode both tick counts are 0.
                    stats.DecodeMs += decodeTicks[i] / TimeSpan.TicksPerMillisecond;
                    stats.EncodeMs += encodeTicks[i] / TimeSpan.TicksPerMillisecond;
                    raw[i] = null;
                    encoded[i] = null;   // bounded memory over large OCT volumes
                    // The callback receives the slot index, not the stored index, after that
                    // slot's fragment has been written.
                    options.FrameWritten?.Invoke(start + i);
                }
            }
            // Drops the last reference to the probe frame before the writer is closed.
            first = null;
            enc.End();
            // BytesWritten is read after End, once all writing has finished.
            stats.BytesWritten = enc.BytesWritten;
            return stats;
        }

        // ---- refusals -----------------------------------------------------

        internal static void RequireGray8Header(CirrusObject o)
        {
            // A 16-bit or color source must fail loudly - downconversion would lose data
            bool singleSample = o.SamplesPerPixel == 1 || o.SamplesPerPixel == 0;
            // A zero for any of these header fields is taken as absent and accepted, as is a
            // missing photometric interpretation.
            bool eightBit = (o.BitsAllocated == 8 || o.BitsAllocated == 0) && (o.BitsStored == 8 || o.BitsStored == 0);
            // Null becomes empty, and case and padding are ignored, so " monochrome2 " passes
            // while MONOCHROME1 is refused.
            string photo = (o.PhotometricInterpretation ?? string.Empty).Trim().ToUpperInvariant();
            bool mono = photo.Length == 0 || photo == "MONOCHROME2";
            if (!singleSample || !eightBit || !mono)
                throw new CirrusConvertException(CirrusConvertReason.NotGray8,
                    "header: SamplesPerPixel " + o.SamplesPerPixel + ", BitsAllocated " + o.BitsAllocated
                    + ", BitsStored " + o.BitsStored + ", " + (photo.Length == 0 ? "no photometric" : photo)
                    + "; only 8-bit single-sample MONOCHROME2 is accepted");
        }

        // ---- the per-frame job --------------------------------------------

        static byte[] ProcessFrame(byte[] codestream, int storedIndex, int width, int height,
            bool transpose, bool headerSaysLossy, bool verify,
            out long decodeTicks, out long encodeTicks)
        {
            // Both timings stay 0 when the codestream is passed through untouched.
            decodeTicks = 0; encodeTicks = 0;
            // Every frame is checked against the stored geometry, including frame 0 a second time.
            CirrusJp2Info probe = CirrusJ2kCodec.CheckGray8(codestream, width, height, storedIndex);

            // A frame using the irreversible wavelet is refused when the header
            // declared the page lossless.
            if (!headerSaysLossy && probe.Reversible == false)
                throw new CirrusConvertException(CirrusConvertReason.SourceLossyStateInconsistent,
                    "frame " + storedIndex + " uses the irreversible 9/7 wavelet but frame 0 and the flags said lossless");

            // When the header is lossy, irreversible frames are allowed through; in transpose mode
            // their decoded values are then re-encoded losslessly.
            if (!transpose) return codestream;   // copy-device mode carries it untouched

            // The decode interval also includes the transpose, and the encode interval ends before
            // verification.
            long t0 = Stopwatch.GetTimestamp();
            byte[] storedFrame = CirrusJ2kCodec.DecodeGray8(codestream, width, height, storedIndex);
            byte[] transposed = CirrusJ2kCodec.Transpose(storedFrame, width, height);
            long t1 = Stopwatch.GetTimestamp();
            // Width and height are swapped because each transposed frame is as wide as the stored
            // frame is high.
            byte[] encoded = CirrusJ2kCodec.EncodeLossless(transposed, height, width, storedIndex);
            long t2 = Stopwatch.GetTimestamp();

            if (verify)
            {
                // The verify step decodes with the same swapped dimensions and compares sample by
                // sample against the transposed buffer.
                byte[] back = CirrusJ2kCodec.DecodeGray8(encoded, height, width, storedIndex);
                for (int i = 0; i < back.Length; i++)
                    if (back[i] != transposed[i])
                        throw new CirrusConvertException(CirrusConvertReason.LosslessRoundTripMismatch,
                            "frame " + storedIndex + " differs at sample " + i);
            }

            // Converts Stopwatch ticks to TimeSpan ticks, multiplying first to keep precision:
            // 300,000 elapsed at a frequency of 3,000,000 gives 1,000,000 ticks, which is 100 ms.
            decodeTicks = (t1 - t0) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
            encodeTicks = (t2 - t1) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
            return encoded;
        }

        // ---- the presentation header --------------------------------------

        static DicomDataset BuildHeader(CirrusOptRequest request, CirrusExportOptions options,
            DicomTransferSyntax ts, CirrusLossyState lossy, int n, int rows, int columns, bool transpose, bool writeLines)
        {
            CirrusSourceFacts facts = request.Facts;
            CirrusObject o = facts.Object;
            // The dataset is created under the transfer syntax chosen in Write.
            var d = new DicomDataset(ts);

            // ISO_IR 100 declares the Latin-1 character set for text values.
            d.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            d.AddOrUpdate(DicomTag.ImageType, "DERIVED", "SECONDARY");
            d.AddOrUpdate(DicomTag.SOPClassUID, SopClassUid);
            d.AddOrUpdate(DicomTag.SOPInstanceUID, request.SopInstanceUid);

            CirrusDicomCommon.AddPatient(d, o);
            CirrusDicomCommon.AddStudy(d, o, facts, request.StudyInstanceUid);
            CirrusDicomCommon.AddSeries(d, o, facts, request.SeriesInstanceUid, "OPT", request.SeriesNumber, request.SeriesDescription);
            CirrusDicomCommon.AddEquipment(d, o, options);
            d.AddOrUpdate(DicomTag.FrameOfReferenceUID, request.FrameOfReferenceUid);
            // Position Reference Indicator is present but empty.
            d.AddOrUpdate(DicomTag.PositionReferenceIndicator, string.Empty);

            TopconDicomCommon.AddSynchronization(d);
            CirrusDicomCommon.AddContentTiming(d, o, facts);
            // The derivation text follows the pixel mode, and in transpose mode it also records
            // whether the stored frame order was reversed.
            CirrusDicomCommon.AddSourceDerivation(d, o, transpose
                ? "frames transposed to rows = depth (top = vitreous), columns = A-scans; "
                  + (request.ReverseStoredOrder ? "frame order reversed to superior-first (en-face order)" : "stored frame order")
                  + "; lossless JPEG 2000 re-encode; pixel values unchanged"
                : "device JPEG 2000 codestreams copied untouched (frames stored on their side: rows = A-scans, columns = depth)");

            d.AddOrUpdate(DicomTag.InstanceNumber, "1");
            d.AddOrUpdate(DicomTag.AcquisitionNumber, "1");

            // An unknown laterality omits ImageLaterality, and the frame anatomy later falls back
            // to "U".
            string laterality = CirrusDicomCommon.Laterality(o.Laterality);
            if (laterality != null) d.AddOrUpdate(DicomTag.ImageLaterality, laterality);
            // Always present, always empty
            d.AddOrUpdate(new DicomSequence(DicomTag.AcquisitionContextSequence));

            d.AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1);
            d.AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            d.AddOrUpdate(DicomTag.NumberOfFrames, n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            d.AddOrUpdate(DicomTag.Rows, (ushort)rows);
            d.AddOrUpdate(DicomTag.Columns, (ushort)columns);
            d.AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
            d.AddOrUpdate(DicomTag.BitsStored, (ushort)8);
            d.AddOrUpdate(DicomTag.HighBit, (ushort)7);
            d.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0);
            d.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");
            d.AddOrUpdate(DicomTag.PresentationLUTShape, "IDENTITY");
            DisplayWindow(facts.Role, out string center, out string width, out string explanation);
            d.AddOrUpdate(DicomTag.WindowCenter, center);
            d.AddOrUpdate(DicomTag.WindowWidth, width);
            if (explanation != null) d.AddOrUpdate(DicomTag.WindowCenterWidthExplanation, explanation);

            // Explicit lossy-compression state, as evaluated from the source
            lossy.Apply(d);

            TopconDicomCommon.AddCode(d, DicomTag.AcquisitionDeviceTypeCodeSequence, "A-00FBE", "SRT", "Optical Coherence Tomography Scanner");
            // Light Path Filter Type Stack Code Sequence is written as an empty sequence.
            d.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence));

            d.AddOrUpdate(DicomTag.DetectorType, DetectorType);
            d.AddOrUpdate(DicomTag.IlluminationWaveLength, IlluminationWaveLengthNm);
            d.AddOrUpdate(DicomTag.IlluminationPower, IlluminationPowerMicrowatts);
            d.AddOrUpdate(DicomTag.IlluminationBandwidth, IlluminationBandwidthNm);
            d.AddOrUpdate(DicomTag.DepthSpatialResolution, DepthSpatialResolutionMicrons);
            d.AddOrUpdate<float>(DicomTag.MaximumDepthDistortion, MaximumDistortionPercent);
            d.AddOrUpdate(DicomTag.AlongScanSpatialResolution, LateralSpatialResolutionMicrons);
            d.AddOrUpdate<float>(DicomTag.MaximumAlongScanDistortion, MaximumDistortionPercent);
            d.AddOrUpdate(DicomTag.AcrossScanSpatialResolution, LateralSpatialResolutionMicrons);
            d.AddOrUpdate<float>(DicomTag.MaximumAcrossScanDistortion, MaximumDistortionPercent);
            TopconDicomCommon.AddOptRequiredModules(d);

            // Dimension-index scheme: one organization UID shared with the references
            string organizationUid = CirrusDicomUids.DimensionOrganizationUid(request.SopInstanceUid);
            d.AddOrUpdate(new DicomSequence(DicomTag.DimensionOrganizationSequence,
                new DicomDataset().AddOrUpdate(DicomTag.DimensionOrganizationUID, organizationUid)));
            d.AddOrUpdate(new DicomSequence(DicomTag.DimensionIndexSequence,
                new DicomDataset()
                    .AddOrUpdate(DicomTag.DimensionOrganizationUID, organizationUid)
                    .AddOrUpdate(DicomTag.DimensionIndexPointer, DicomTag.StackID)
                    .AddOrUpdate(DicomTag.FunctionalGroupPointer, DicomTag.FrameContentSequence),
                new DicomDataset()
                    .AddOrUpdate(DicomTag.DimensionOrganizationUID, organizationUid)
                    .AddOrUpdate(DicomTag.DimensionIndexPointer, DicomTag.InStackPositionNumber)
                    .AddOrUpdate(DicomTag.FunctionalGroupPointer, DicomTag.FrameContentSequence)));

            // A missing spacing becomes 0, and PixelSpacing is then left out unless both spacings
            // are positive.
            double rowSpacing = facts.PixelSpacingRowMm ?? 0;
            double colSpacing = facts.PixelSpacingColumnMm ?? 0;
            // Line pairs have no slice spacing; otherwise the request's spacing wins
            // over the source header's.
            double sliceSourceSpacing = IsLinePair(facts.Role) ? 0
                : request.SliceSpacingMm > 0 ? request.SliceSpacingMm
                : o.SpacingBetweenSlicesMm.HasValue ? Math.Abs(o.SpacingBetweenSlicesMm.Value) : 0;

            var pixelMeasures = new DicomDataset();
            if (rowSpacing > 0 && colSpacing > 0)
            {
                // Transposed frames swap the two in-plane spacings
                if (transpose) pixelMeasures.AddOrUpdate(DicomTag.PixelSpacing, TopconDicomCommon.Ds(colSpacing), TopconDicomCommon.Ds(rowSpacing));
                else pixelMeasures.AddOrUpdate(DicomTag.PixelSpacing, TopconDicomCommon.Ds(rowSpacing), TopconDicomCommon.Ds(colSpacing));
            }
            // Slice thickness is set equal to the slice spacing, and both are left out when the
            // spacing is zero, including for every line pair.
            if (sliceSourceSpacing > 0)
            {
                pixelMeasures.AddOrUpdate(DicomTag.SliceThickness, TopconDicomCommon.Ds(sliceSourceSpacing));
                pixelMeasures.AddOrUpdate(DicomTag.SpacingBetweenSlices, TopconDicomCommon.Ds(sliceSourceSpacing));
            }

            var frameType = new DicomDataset();
            frameType.AddOrUpdate(DicomTag.FrameLaterality, laterality ?? "U");
            TopconDicomCommon.AddCode(frameType, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");

            var plane = new DicomDataset();
            // Orientation is fixed, with rows along x and columns along y, whatever the laterality
            // or mode.
            plane.AddOrUpdate<string>(DicomTag.ImageOrientationPatient, "1", "0", "0", "0", "1", "0");

            var shared = new DicomDataset();
            shared.AddOrUpdate(new DicomSequence(DicomTag.PixelMeasuresSequence, pixelMeasures));
            shared.AddOrUpdate(new DicomSequence(DicomTag.FrameAnatomySequence, frameType));
            shared.AddOrUpdate(new DicomSequence(DicomTag.PlaneOrientationSequence, plane));
            // The same fundus reference is built fresh for each place it appears; only the
            // shared-group and source-image copies carry a purpose.
            if (request.Fundus != null)
            {
                // The scan's localiser: the fundus instance its locations refer to,
                // referenced from the shared groups, the referenced series and the
                // source images
                shared.AddOrUpdate(new DicomSequence(DicomTag.ReferencedImageSequence,
                    FrameLocationLinker.Reference(request.Fundus.SopClassUid, request.Fundus.SopInstanceUid,
                        withPurpose: true)));

                var referencedSeries = new DicomDataset();
                referencedSeries.AddOrUpdate(DicomTag.SeriesInstanceUID, request.Fundus.SeriesInstanceUid);
                referencedSeries.AddOrUpdate(new DicomSequence(DicomTag.ReferencedInstanceSequence,
                    FrameLocationLinker.Reference(request.Fundus.SopClassUid, request.Fundus.SopInstanceUid,
                        withPurpose: false)));
                d.AddOrUpdate(new DicomSequence(DicomTag.ReferencedSeriesSequence, referencedSeries));
                d.AddOrUpdate(new DicomSequence(DicomTag.SourceImageSequence,
                    FrameLocationLinker.Reference(request.Fundus.SopClassUid, request.Fundus.SopInstanceUid,
                        withPurpose: true)));
            }
            d.AddOrUpdate(new DicomSequence(DicomTag.SharedFunctionalGroupsSequence, shared));

            // Called after pixelMeasures is complete so the top-level spacing sees the final
            // values.
            TopconDicomCommon.AddTopLevelPixelSpacing(d, pixelMeasures);

            // An empty acquisition time leaves out both frame date-times.
            string contentTime = CirrusDicomCommon.AcquisitionDateTime(o, facts);
            var perFrame = new DicomDataset[n];
            // Per-frame items are indexed by output slot and numbered from 1: slot 0 gets
            // InStackPositionNumber 1 and index values (1, 1).
            for (int i = 0; i < n; i++)
            {
                var frameContent = new DicomDataset();
                frameContent.AddOrUpdate(DicomTag.StackID, "1");
                frameContent.AddOrUpdate(DicomTag.InStackPositionNumber, (uint)(i + 1));
                frameContent.AddOrUpdate(DicomTag.DimensionIndexValues, 1u, (uint)(i + 1));
                if (contentTime.Length > 0)
                {
                    frameContent.AddOrUpdate(DicomTag.FrameAcquisitionDateTime, contentTime);
                    frameContent.AddOrUpdate(DicomTag.FrameReferenceDateTime, contentTime);
                }

                var planePosition = new DicomDataset();
                // Frames step along z from the origin by the slice spacing; a line
                // pair's frames all sit at the origin
                planePosition.AddOrUpdate<string>(DicomTag.ImagePositionPatient, "0", "0", TopconDicomCommon.Ds(i * sliceSourceSpacing));

                var item = new DicomDataset();
                item.AddOrUpdate(new DicomSequence(DicomTag.FrameContentSequence, frameContent));
                item.AddOrUpdate(new DicomSequence(DicomTag.PlanePositionSequence, planePosition));
                if (writeLines)
                {
                    // The stored frame's scan line on the referenced fundus image
                    float[] line = request.FrameLocations.StoredFrameLines[request.StoredIndex(i, n)];
                    var location = new DicomDataset();
                    location.AddOrUpdate(DicomTag.ReferencedSOPClassUID, request.Fundus.SopClassUid);
                    location.AddOrUpdate(DicomTag.ReferencedSOPInstanceUID, request.Fundus.SopInstanceUid);
                    location.AddOrUpdate(DicomTag.ReferenceCoordinates, line[0], line[1], line[2], line[3]);
                    location.AddOrUpdate(DicomTag.OphthalmicImageOrientation, "LINEAR");
                    item.AddOrUpdate(new DicomSequence(DicomTag.OphthalmicFrameLocationSequence, location));
                }
                perFrame[i] = item;
            }
            // One item per frame, in slot order, matching the order of the pixel fragments.
            d.AddOrUpdate(new DicomSequence(DicomTag.PerFrameFunctionalGroupsSequence, perFrame));
            return d;
        }
    }
}
