using System;
using System.Globalization;
using System.Text;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>
    /// Composes a Topcon <c>.fda</c> B-scan stack into an <b>Ophthalmic
    /// Tomography (OPT)</b> DICOM object.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Frame layout.</b> Each B-scan becomes one frame, so NumberOfFrames
    /// counts the slices of the stack.
    /// </para>
    /// <para>
    /// <b>Dimensions.</b> The volume is organised as one Stack: the index
    /// pointers are (0020,9056) Stack ID and (0020,9057) In-Stack Position
    /// Number, and each frame's DimensionIndexValues are (1, n+1).
    /// </para>
    /// <para>
    /// <b>Encoding.</b> Frames are written uncompressed (Explicit VR Little
    /// Endian), re-encoded as JPEG Baseline when the caller asks, or carried
    /// as the <c>.fda</c>'s own JPEG 2000 codestreams (lossless or lossy
    /// transfer syntax, depending on the codestream's transformation).
    /// </para>
    /// </remarks>
    public static class OptDicomWriter
    {
        /// <summary>Ophthalmic Tomography Image Storage.</summary>
        public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.4";

        /// <summary>SNOMED "Optical Coherence Tomography Scanner" — the device-type
        /// code the OPT IOD uses.</summary>
        public const string DeviceTypeCodeValue = "A-00FBE";
        public const string DeviceTypeCodeMeaning = "Optical Coherence Tomography Scanner";

        /// <summary>Encodes <paramref name="fda"/>'s B-scan stack as an OPT object.</summary>
        public static DicomFile Write(
            FdaFile fda,
            TopconPatientIdentity identity,
            OptExportOptions options,
            IFrameDecoder decoder,
            IFrameEncoder encoder,
            TopconStudyContext ctx)
            => Write(fda, identity, options, decoder, encoder, ctx, out _);

        /// <summary>
        /// Encodes <paramref name="fda"/>'s B-scan stack as an OPT object, also
        /// reporting what was written.
        /// </summary>
        /// <param name="fda">A <c>.fda</c> carrying an <c>@IMG_JPEG</c> B-scan
        /// stack — <see cref="FdaFile.Volume"/> must be non-null.</param>
        /// <param name="identity">The patient to embed.</param>
        /// <param name="options">Encoding policy; <c>null</c> means
        /// <see cref="OptExportOptions.Default"/>.</param>
        /// <param name="decoder">Decodes each B-scan.</param>
        /// <param name="encoder">Re-encodes frames as JPEG Baseline when the
        /// caller asks; may be <c>null</c>.</param>
        /// <param name="ctx">The shared study/frame-of-reference/equipment context.</param>
        /// <param name="stats">What was written: frame count, the chosen transfer syntax, and the encoded pixel bytes.</param>
        /// <exception cref="ArgumentNullException">A required argument is null.</exception>
        /// <exception cref="InvalidOperationException">The .fda has no B-scan stack,
        /// or the JPEG encoder returned no data.</exception>
        /// <exception cref="NotSupportedException">A B-scan is not single-channel
        /// or differs in size or depth from the first.</exception>
        public static DicomFile Write(
            FdaFile fda,
            TopconPatientIdentity identity,
            OptExportOptions options,
            IFrameDecoder decoder,
            IFrameEncoder encoder,
            TopconStudyContext ctx,
            out WriteStats stats)
        {
            if (fda == null) throw new ArgumentNullException(nameof(fda));
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            if (options == null) options = OptExportOptions.Default;
            if (decoder == null) throw new ArgumentNullException(nameof(decoder));
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            options.Validate();
            ctx.Validate();

            FdaVolume v = fda.Volume;
            if (v == null || v.EncodedSlices == null || v.EncodedSlices.Count == 0)
                throw new InvalidOperationException(
                    "The .fda carries no @IMG_JPEG B-scan stack; nothing to write as OPT.");

            int n = v.EncodedSlices.Count;
            var decodedSlices = new DecodedFrame[n];
            for (int i = 0; i < n; i++)
            {
                DecodedFrame d = decoder.Decode(v.EncodedSlices[i]);
                if (d.Channels != 1)
                    throw new NotSupportedException(
                        "B-scan " + i + " decoded to " + d.Channels + " channels; OPT frames must be single-sample gray.");
                if (i > 0 && (d.Width != decodedSlices[0].Width
                               || d.Height != decodedSlices[0].Height
                               || d.BitsPerSample != decodedSlices[0].BitsPerSample))
                    throw new NotSupportedException(
                        "B-scan " + i + " is " + d.Width + "x" + d.Height + "@" + d.BitsPerSample
                        + " but B-scan 0 is " + decodedSlices[0].Width + "x" + decodedSlices[0].Height
                        + "@" + decodedSlices[0].BitsPerSample + ".");
                decodedSlices[i] = d;
            }

            // Frame averaging: fold consecutive repeats into one, before any
            // encoding so the codec choice sees the output frames.
            DecodedFrame[] slices = options.FrameAveraging > 1
                ? FrameAveraging.Average(decodedSlices, options.FrameAveraging)
                : decodedSlices;

            int columns = slices[0].Width;
            int rows    = slices[0].Height;
            int bits    = slices[0].BitsPerSample;

            bool rawSource = v.Codec == FdaImageCodec.Raw8 || v.Codec == FdaImageCodec.Raw16;

            OptEncoding encoding = options.Encoding;
            if (encoding == OptEncoding.Lossless && (rawSource || options.FrameAveraging > 1))
                encoding = OptEncoding.Raw;
            if (encoding == OptEncoding.JpegBaseline && (encoder == null || bits != 8))
                encoding = OptEncoding.Raw;

            // The per-frame PixelData payloads, whatever their encoding.
            DicomTransferSyntax ts;
            var frames = new byte[n][];
            bool isLossy = false;
            string method = null;
            bool lossless = false;

            switch (encoding)
            {
                case OptEncoding.JpegBaseline:
                    ts = DicomTransferSyntax.JPEGProcess1;
                    isLossy = true;
                    method = "ISO_10918_1";
                    for (int i = 0; i < n; i++)
                    {
                        frames[i] = encoder.EncodeJpegBaseline(slices[i], options.JpegQuality);
                        if (frames[i] == null || frames[i].Length < 4)
                            throw new InvalidOperationException(
                                "JPEG encoder returned no data for frame " + i + ".");
                    }
                    break;

                case OptEncoding.Lossless:
                    lossless = true;
                    // The first frame's codestream decides the transfer syntax
                    // for every frame.
                    for (int i = 0; i < n; i++)
                        frames[i] = Jpeg2000Codestream.Extract(v.EncodedSlices[i]);
                    if (Jpeg2000Codestream.IsReversible(frames[0]))
                    {
                        ts = DicomTransferSyntax.JPEG2000Lossless;
                    }
                    else
                    {
                        ts = DicomTransferSyntax.JPEG2000Lossy;
                        isLossy = true;
                        method = "ISO_15444_1";
                    }
                    break;

                default:
                    ts = DicomTransferSyntax.ExplicitVRLittleEndian;
                    for (int i = 0; i < n; i++)
                        frames[i] = slices[i].Pixels;
                    break;
            }

            var ds = new DicomDataset(ts);
            string sopInstanceUid = TopconDicomUids.NewSopInstanceUid();
            string laterality = fda.Capture?.Laterality;
            DateTime? seriesDateTime     = fda.Capture?.CaptureLocal;
            DateTime? referenceDateTime  = ctx.StudyDateTime ?? seriesDateTime;

            // ---------------------------------------------------------- SOP Common
            ds.AddOrUpdate(DicomTag.SpecificCharacterSet, "ISO_IR 100");
            ds.AddOrUpdate(DicomTag.ImageType, "DERIVED", "SECONDARY");
            ds.AddOrUpdate(DicomTag.SOPClassUID, SopClassUid);
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, sopInstanceUid);

            // ------------------------------------------------- Patient / Study / Series
            TopconDicomCommon.AddPatient(ds, identity);
            TopconDicomCommon.AddStudy(ds, ctx, referenceDateTime, TopconDicomCommon.StudyDescription(fda));
            TopconDicomCommon.AddSeries(
                ds, ctx, modality: "OPT", seriesNumber: 1,
                laterality, TopconDicomCommon.SeriesDescription(fda, fallback: "OCT"), seriesDateTime);
            TopconDicomCommon.AddEquipment(ds, fda, ctx);
            TopconDicomCommon.AddFrameOfReference(ds, ctx);
            TopconDicomCommon.AddSynchronization(ds);
            TopconDicomCommon.AddContentTiming(ds, seriesDateTime ?? referenceDateTime);

            // -------------------------------------------------------------- Image
            ds.AddOrUpdate(DicomTag.InstanceNumber, "1");
            ds.AddOrUpdate(DicomTag.AcquisitionNumber, "1");
            if (laterality != null)
                ds.AddOrUpdate(DicomTag.ImageLaterality, laterality);

            ds.AddOrUpdate<ushort>(DicomTag.SamplesPerPixel, 1);
            ds.AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2");
            ds.AddOrUpdate<ushort>(DicomTag.Rows, (ushort)rows);
            ds.AddOrUpdate<ushort>(DicomTag.Columns, (ushort)columns);
            ds.AddOrUpdate<ushort>(DicomTag.BitsAllocated, (ushort)bits);
            ds.AddOrUpdate<ushort>(DicomTag.BitsStored, (ushort)bits);
            ds.AddOrUpdate<ushort>(DicomTag.HighBit, (ushort)(bits - 1));
            ds.AddOrUpdate<ushort>(DicomTag.PixelRepresentation, 0);
            ds.AddOrUpdate(DicomTag.BurnedInAnnotation, "NO");
            ds.AddOrUpdate(DicomTag.PresentationLUTShape, "IDENTITY");

            Percentiles(slices, bits, out int p1, out int p99);
            double wl = Math.Max(1, p99 - p1);
            ds.AddOrUpdate(DicomTag.WindowCenter, TopconDicomCommon.Ds((p1 + p99) / 2.0));
            ds.AddOrUpdate(DicomTag.WindowWidth, TopconDicomCommon.Ds(wl));

            // LossyImageCompression method and ratio only when the pixel data
            // is lossy-compressed.
            long encodedBytes = 0;
            for (int i = 0; i < n; i++) encodedBytes += frames[i].Length;
            long rawBytes = (long)columns * rows * (bits / 8) * n;
            if (isLossy)
            {
                ds.AddOrUpdate(DicomTag.LossyImageCompression, "01");
                ds.AddOrUpdate(DicomTag.LossyImageCompressionMethod, method);
                double ratio = encodedBytes > 0 ? (double)rawBytes / encodedBytes : 0.0;
                ds.AddOrUpdate(DicomTag.LossyImageCompressionRatio, TopconDicomCommon.Ds(Math.Round(ratio, 2)));
            }
            else
            {
                ds.AddOrUpdate(DicomTag.LossyImageCompression, "00");
            }

            // ------------------------------------------------------ OCT Image
            TopconDicomCommon.AddCode(ds, DicomTag.AcquisitionDeviceTypeCodeSequence,
                DeviceTypeCodeValue, "SRT", DeviceTypeCodeMeaning);
            // The .fda names no light-path filter or detector, so the filter
            // sequence has no items and the detector type is empty.
            ds.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence));
            ds.AddOrUpdate(DicomTag.DetectorType, string.Empty);

            string dimensionOrganizationUid = TopconDicomUids.NewSopInstanceUid();

            // Dimension organization: one Stack, indexed by Stack ID and
            // In-Stack Position Number.
            var organization = new DicomDataset();
            organization.AddOrUpdate(DicomTag.DimensionOrganizationUID, dimensionOrganizationUid);
            ds.AddOrUpdate(new DicomSequence(DicomTag.DimensionOrganizationSequence, organization));

            var nSlices = new DicomDataset();
            nSlices.AddOrUpdate(DicomTag.DimensionOrganizationUID, dimensionOrganizationUid);
            nSlices.AddOrUpdate(DicomTag.DimensionIndexPointer, DicomTag.StackID);
            nSlices.AddOrUpdate(DicomTag.FunctionalGroupPointer, DicomTag.FrameContentSequence);

            var zPositions = new DicomDataset();
            zPositions.AddOrUpdate(DicomTag.DimensionOrganizationUID, dimensionOrganizationUid);
            zPositions.AddOrUpdate(DicomTag.DimensionIndexPointer, DicomTag.InStackPositionNumber);
            zPositions.AddOrUpdate(DicomTag.FunctionalGroupPointer, DicomTag.FrameContentSequence);

            ds.AddOrUpdate(new DicomSequence(DicomTag.DimensionIndexSequence, nSlices, zPositions));

            // ------------------------------------- Frame geometry, anatomy, time
            double[] mm = fda.PixelSpacingMm;          // [x, y]
            double zMm = fda.SliceThicknessMm;
            var pixelMeasures = new DicomDataset();
            if (mm[0] > 0 && mm[1] > 0)
                pixelMeasures.AddOrUpdate(DicomTag.PixelSpacing, TopconDicomCommon.Ds(mm[0]), TopconDicomCommon.Ds(mm[1]));
            if (zMm > 0)
                pixelMeasures.AddOrUpdate(DicomTag.SliceThickness, TopconDicomCommon.Ds(zMm));

            var anatomy = new DicomDataset();
            anatomy.AddOrUpdate(DicomTag.FrameLaterality, laterality ?? "U");
            TopconDicomCommon.AddCode(anatomy, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");

            var orientation = new DicomDataset();
            orientation.AddOrUpdate(DicomTag.ImageOrientationPatient,
                "1", "0", "0", "0", "1", "0");

            var sharedGroup = new DicomDataset();
            sharedGroup.AddOrUpdate(new DicomSequence(DicomTag.PixelMeasuresSequence, pixelMeasures));
            sharedGroup.AddOrUpdate(new DicomSequence(DicomTag.FrameAnatomySequence, anatomy));
            sharedGroup.AddOrUpdate(new DicomSequence(DicomTag.PlaneOrientationSequence, orientation));
            ds.AddOrUpdate(new DicomSequence(DicomTag.SharedFunctionalGroupsSequence, sharedGroup));

            // Pixel spacing is also written at the dataset root, taken from the
            // same pixel-measures item so root and item agree.
            TopconDicomCommon.AddTopLevelPixelSpacing(ds, pixelMeasures);

            // Remaining modules the OPT IOD requires.
            TopconDicomCommon.AddOptRequiredModules(ds);

            var perFrame = new DicomDataset[n];
            for (int i = 0; i < n; i++)
            {
                var frameContent = new DicomDataset();
                frameContent.AddOrUpdate(DicomTag.StackID, "1");
                frameContent.AddOrUpdate<uint>(DicomTag.InStackPositionNumber, (uint)(i + 1));
                frameContent.AddOrUpdate<uint>(DicomTag.DimensionIndexValues, 1, (uint)(i + 1));
                if (seriesDateTime.HasValue)
                {
                    frameContent.AddOrUpdate(DicomTag.FrameAcquisitionDateTime, TopconDicomCommon.Dt(seriesDateTime.Value));
                    frameContent.AddOrUpdate(DicomTag.FrameReferenceDateTime, TopconDicomCommon.Dt(seriesDateTime.Value));
                }

                var position = new DicomDataset();
                position.AddOrUpdate(DicomTag.ImagePositionPatient,
                    "0", "0", TopconDicomCommon.Ds(i * zMm));    // (0, 0, slice * slice spacing)

                var item = new DicomDataset();
                item.AddOrUpdate(new DicomSequence(DicomTag.FrameContentSequence, frameContent));
                item.AddOrUpdate(new DicomSequence(DicomTag.PlanePositionSequence, position));
                perFrame[i] = item;
            }
            ds.AddOrUpdate(new DicomSequence(DicomTag.PerFrameFunctionalGroupsSequence, perFrame));

            // ------------------------------------------------------- Pixel data
            var pixelData = DicomPixelData.Create(ds, newPixelData: true);
            for (int i = 0; i < n; i++)
            {
                pixelData.AddFrame(new MemoryByteBuffer(frames[i]));
            }

            // Set AFTER the frames are added — Create may stamp a default first.
            ds.AddOrUpdate(DicomTag.NumberOfFrames, n.ToString(CultureInfo.InvariantCulture));

            stats = new WriteStats
            {
                FrameCount       = n,
                TransferSyntax   = ts,
                EncodedBytes     = encodedBytes,
                LosslessPassthrough = lossless,
                BitsAllocated    = bits,
            };

            return new DicomFile(ds);
        }

        /// <summary>
        /// 1% / 99% intensity points over the whole volume, for the window
        /// center and width <c>(0028,1050)/(0028,1051)</c>.
        /// </summary>
        internal static void Percentiles(
            System.Collections.Generic.IReadOnlyList<DecodedFrame> frames, int bits, out int p1, out int p99)
        {
            int range = bits == 16 ? 65536 : 256;
            var hist = new long[range];
            long total = 0;
            for (int fi = 0; fi < frames.Count; fi++)
            {
                byte[] px = frames[fi].Pixels;
                if (bits == 16)
                {
                    for (int k = 0; k + 1 < px.Length; k += 2)
                    {
                        hist[px[k] | (px[k + 1] << 8)]++;
                    }
                    total += px.Length / 2;
                }
                else
                {
                    for (int k = 0; k < px.Length; k++) hist[px[k]]++;
                    total += px.Length;
                }
            }

            p1 = 0; p99 = range - 1;
            if (total == 0) return;

            long t1  = (long)Math.Ceiling(total * 0.01);
            long t99 = (long)Math.Ceiling(total * 0.99);
            if (t1 < 1) t1 = 1;
            if (t99 < 1) t99 = 1;
            long cum = 0;
            bool foundLow = false;
            for (int v = 0; v < range; v++)
            {
                cum += hist[v];
                if (!foundLow && cum >= t1) { p1 = v; foundLow = true; }
                if (cum >= t99) { p99 = v; break; }
            }
        }

        /// <summary>What was written — surfaced for progress UI and tests.</summary>
        public struct WriteStats
        {
            public int FrameCount;
            public DicomTransferSyntax TransferSyntax;
            /// <summary>Total encoded PixelData bytes (excluding Part 10 headers).</summary>
            public long EncodedBytes;
            /// <summary>True when the .fda's own JPEG 2000 codestreams were carried
            /// intact rather than re-decoded and re-encoded.</summary>
            public bool LosslessPassthrough;
            /// <summary>8 or 16 — the decoded sample width in the output.</summary>
            public int BitsAllocated;
        }

        /// <summary>
        /// Turns a SOC-led JPEG 2000 codestream or a <c>.jp2</c> container into
        /// a bare codestream, and tells whether that codestream uses the
        /// reversible transformation.
        /// </summary>
        public static class Jpeg2000Codestream
        {
            /// <summary>Returns the input unchanged when already SOC-led,
            /// otherwise the <c>jp2c</c> box content; throws on neither.</summary>
            public static byte[] Extract(byte[] payload)
            {
                if (payload == null) throw new ArgumentNullException(nameof(payload));

                if (payload.Length >= 4 && payload[0] == 0xff && payload[1] == 0x4f
                    && payload[2] == 0xff && payload[3] == 0x51)
                {
                    return payload;
                }

                // JP2 file format: a sequence of boxes, each `uint32 LBox` +
                // `uint32 TBox` + data. Only `jp2c` carries the codestream.
                long cursor = 0;
                while (cursor + 8 <= payload.Length)
                {
                    long lbox = ReadUInt32BE(payload, (int)cursor);
                    string tbox = System.Text.Encoding.ASCII.GetString(payload, (int)cursor + 4, 4);
                    int headerSize = 8;
                    if (lbox == 1)
                    {
                        if (cursor + 16 > payload.Length) break;
                        lbox = ReadInt64BE(payload, (int)cursor + 8);
                        headerSize = 16;
                    }
                    else if (lbox == 0)
                    {
                        lbox = payload.Length - cursor;
                    }
                    if (lbox < headerSize || cursor + lbox > payload.Length) break;
                    if (tbox == "jp2c")
                    {
                        int start = (int)(cursor + headerSize);
                        int count = (int)(lbox - headerSize);
                        var codestream = new byte[count];
                        Buffer.BlockCopy(payload, start, codestream, 0, count);
                        return codestream;
                    }
                    cursor += lbox;
                }

                throw new NotSupportedException(
                    "Payload is neither a JPEG 2000 codestream nor a JP2 file with a jp2c box ("
                    + payload.Length + " bytes).");
            }

            /// <summary>
            /// Whether a codestream's wavelet transformation is the reversible
            /// 5/3 one (the <c>COD</c> transformation byte = 1).
            /// </summary>
            /// <remarks>
            /// Only the main header is scanned: the scan stops at SOT / EOC.
            /// Anything this cannot read returns false, the lossy mapping.
            /// </remarks>
            public static bool IsReversible(byte[] codestream)
            {
                if (codestream == null || codestream.Length < 4) return false;
                int position = 2;   // past SOC
                while (position + 4 <= codestream.Length)
                {
                    if (codestream[position] != 0xff) return false;   // lost marker sync
                    int marker = codestream[position + 1];
                    if (marker == 0x90 || marker == 0xd9) return false;   // SOT / EOC
                    int segmentLength = (codestream[position + 2] << 8) | codestream[position + 3];
                    if (segmentLength < 2 || position + 2 + segmentLength > codestream.Length) return false;
                    if (marker == 0x52)
                    {
                        // Marker(2) + Lcod(2) + Scod(1) + progression(1) + layers(2) +
                        // multiple-component transform(1), then decomposition levels,
                        // code-block width, height and style (4) before the transformation byte.
                        int sgcod = position + 2 + 2 + 1 + 1 + 2 + 1 + 4;
                        if (sgcod >= codestream.Length) return false;
                        return codestream[sgcod] == 1;
                    }
                    position += 2 + segmentLength;
                }
                return false;
            }

            // ----------------------------------------------------------- internals
            private static uint ReadUInt32BE(byte[] b, int o)
                => ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

            private static long ReadInt64BE(byte[] b, int o)
                => ((long)ReadUInt32BE(b, o) << 32) | ReadUInt32BE(b, o + 4);
        }

    }
}
