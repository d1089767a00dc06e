using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// One Topcon .fda/.faa file as <see cref="FdaReader"/> read it: the header, the chunk
    /// table, and each known chunk decoded; a chunk that is absent leaves its part null.
    /// </summary>
    public sealed class FdaFile
    {
        internal FdaFile() { }

        /// <summary>"FDA" or "FAA".</summary>
        public string FileType { get; internal set; }

        public int MajorVersion { get; internal set; }

        public int MinorVersion { get; internal set; }

        public IReadOnlyList<FdaChunkIndexEntry> ChunkIndex { get; internal set; }

        public FdaFileInfo FileInfo { get; internal set; }

        public FdaHardwareInfo Hardware { get; internal set; }

        public FdaPatientInfo Patient { get; internal set; }

        public FdaCaptureInfo Capture { get; internal set; }

        public FdaScanParams ScanParams { get; internal set; }

        /// <summary>@IMG_JPEG: the B-scans, one encoded image each.</summary>
        public FdaVolume Volume { get; internal set; }

        /// <summary>@IMG_MOT_COMP_03: the motion-compensated raw volume.</summary>
        public FdaRawVolume MotionCompensated { get; internal set; }

        /// <summary>@IMG_FUNDUS: the color fundus photograph.</summary>
        public FdaEncodedImage Fundus { get; internal set; }

        /// <summary>@IMG_TRC_02: the grayscale fundus image.</summary>
        public FdaEncodedImage Trc { get; internal set; }

        public FdaEncodedImage Projection { get; internal set; }

        public FdaEncodedImage Thumbnail { get; internal set; }

        public FdaRegistration Registration { get; internal set; }

        public FdaEffectiveScanRange EffectiveScanRange { get; internal set; }

        public FdaAlignInfo Align { get; internal set; }

        /// <summary>@FAST_Q2_INFO: six quality statistics, as stored.</summary>
        public float[] QualityStatistics { get; internal set; }

        public FdaParamObs ParamObs { get; internal set; }

        public FdaMainModuleInfo MainModule { get; internal set; }

        public IReadOnlyList<FdaContour> Contours { get; internal set; }

        public IReadOnlyList<FdaCorneaResult> CorneaResults { get; internal set; }

        public IReadOnlyList<FdaOpaqueChunk> OpaqueChunks { get; internal set; }

        /// <summary>
        /// A B-scan's pixel spacing in millimetres, in DICOM order: [0] between rows (axial,
        /// from the scan's Z resolution), [1] between columns (lateral, the scan width over the
        /// A-scans per B-scan). A part that cannot be worked out is 0.
        /// </summary>
        public double[] PixelSpacingMm
        {
            get
            {
                double axial = ScanParams != null && ScanParams.ZResolutionUm > 0 ? ScanParams.ZResolutionUm / 1000.0 : 0;
                double lateral = ScanParams != null && ScanParams.XDimensionMm > 0 && Volume != null && Volume.Width > 0
                    ? ScanParams.XDimensionMm / Volume.Width
                    : 0;
                return new[] { axial, lateral };
            }
        }

        /// <summary>
        /// The distance between neighbouring B-scans in millimetres: the scan height over the
        /// gaps between the B-scans; 0 for a single B-scan or an unknown height.
        /// </summary>
        public double SliceThicknessMm
        {
            get
            {
                int slices = Volume != null && Volume.EncodedSlices != null ? Volume.EncodedSlices.Count : 0;
                return ScanParams != null && ScanParams.YDimensionMm > 0 && slices > 1
                    ? ScanParams.YDimensionMm / (slices - 1)
                    : 0;
            }
        }
    }

    /// <summary>@FDA_FILE_INFO.</summary>
    public sealed class FdaFileInfo
    {
        internal FdaFileInfo() { }

        /// <summary>The writing software's version, e.g. "8.0.1.20198".</summary>
        public string Version { get; internal set; }
    }

    /// <summary>@HW_INFO_03, _02 or _01: the device.</summary>
    public sealed class FdaHardwareInfo
    {
        internal FdaHardwareInfo() { }

        /// <summary>Which chunk layout this came from: 1, 2 or 3.</summary>
        public int LayoutVersion { get; internal set; }

        public string ModelName { get; internal set; }

        public string SerialNumber { get; internal set; }

        public string RomVersion { get; internal set; }
    }

    /// <summary>@PATIENT_INFO_02, with @PATIENT_INFO_03 kept raw.</summary>
    public sealed class FdaPatientInfo
    {
        internal FdaPatientInfo() { }

        public string PatientId { get; internal set; }

        public string FirstName { get; internal set; }

        public string LastName { get; internal set; }

        /// <summary>"M", "F", "O", or null when not stated.</summary>
        public string Sex { get; internal set; }

        public DateTime? BirthDate { get; internal set; }

        /// <summary>The @PATIENT_INFO_03 payload, undecoded; null when the file has none.</summary>
        public byte[] OpaqueVersion03 { get; internal set; }
    }

    /// <summary>@CAPTURE_INFO_02 or @CAPTURE_INFO.</summary>
    public sealed class FdaCaptureInfo
    {
        internal FdaCaptureInfo() { }

        /// <summary>"R", "L", or null when not stated.</summary>
        public string Laterality { get; internal set; }

        public byte ScanMode { get; internal set; }

        public uint SessionId { get; internal set; }

        public string Label { get; internal set; }

        /// <summary>The capture time on the device's clock; null when not a valid date.</summary>
        public DateTime? CaptureLocal { get; internal set; }
    }

    /// <summary>@PARAM_SCAN_04 or @PARAM_SCAN_02: the scanned extent.</summary>
    public sealed class FdaScanParams
    {
        internal FdaScanParams() { }

        public double XDimensionMm { get; internal set; }

        public double YDimensionMm { get; internal set; }

        public double ZResolutionUm { get; internal set; }
    }

    /// <summary>@IMG_JPEG: a stack of separately encoded B-scans.</summary>
    public sealed class FdaVolume
    {
        internal FdaVolume() { }

        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public IReadOnlyList<byte[]> EncodedSlices { get; internal set; }

        /// <summary>How the slices are encoded, read from the first one.</summary>
        public FdaImageCodec Codec { get; internal set; }
    }

    /// <summary>
    /// An encoded image section: its geometry plus the raw codestream bytes.
    /// </summary>
    public sealed class FdaEncodedImage
    {
        internal FdaEncodedImage() { }

        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public int BitsPerPixel { get; internal set; }

        public int SliceCount { get; internal set; }

        public string FormatTag { get; internal set; }

        public byte[] Payload { get; internal set; }

        public FdaImageCodec Codec { get; internal set; }
    }

    /// <summary>
    /// A raw (uncompressed) volume section.
    /// </summary>
    public sealed class FdaRawVolume
    {
        internal FdaRawVolume() { }

        public byte ScanMode { get; internal set; }

        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public int SliceCount { get; internal set; }

        public int BitsPerPixel { get; internal set; }

        /// <summary>Layout revision byte.</summary>
        public byte Format { get; internal set; }

        /// <summary>Declared payload length — declaration only, see <see cref="PayloadCoversVolume"/>.</summary>
        public uint DeclaredSize { get; internal set; }

        public byte[] Payload { get; internal set; }

        /// <summary>
        /// True when the shipped payload covers the full SliceCount * Width * Height * bytes-per-pixel volume.
        /// </summary>
        public bool PayloadCoversVolume
        {
            get
            {
                long bytesPerSample = BitsPerPixel <= 8 ? 1 : 2;
                long required = (long)Width * Height * SliceCount * bytesPerSample;
                return Payload != null && required > 0 && Payload.Length >= required;
            }
        }
    }

    /// <summary>
    /// One @CONTOUR_INFO record. The values are stored bottom-referenced:
    /// top-referenced row = volume height - value.
    /// </summary>
    public sealed class FdaContour
    {
        public const ushort NoValueSentinel = 0xEFFF;

        internal FdaContour() { }

        /// <summary>Layer id, e.g. MULTILAYERS_1.</summary>
        public string Id { get; internal set; }

        public string LayerName { get; internal set; }

        public byte Method { get; internal set; }

        public byte Format { get; internal set; }

        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public uint DeclaredSize { get; internal set; }

        public ushort[] BottomReferenced { get; internal set; }

        public ushort[] TopReferenced(int volumeHeight)
        {
            ushort[] bottom = BottomReferenced ?? new ushort[0];
            ushort[] top = new ushort[bottom.Length];
            for (int i = 0; i < bottom.Length; i++)
            {
                if (bottom[i] == NoValueSentinel)
                {
                    top[i] = NoValueSentinel;
                    continue;
                }

                int v = volumeHeight - bottom[i];
                if (v < 0)
                {
                    v = 0;
                }
                else if (v > 0xFFFF)
                {
                    v = 0xFFFF;
                }

                top[i] = (ushort)v;
            }

            return top;
        }
    }

    /// <summary>
    /// @REGIST_INFO.
    /// </summary>
    public sealed class FdaRegistration
    {
        internal FdaRegistration() { }

        public byte Unknown0 { get; internal set; }

        public uint[] Unknown { get; internal set; }

        public int[] FundusBoundingBox { get; internal set; }

        public string Version { get; internal set; }

        public int[] TrcBoundingBox { get; internal set; }
    }

    /// <summary>
    /// @EFFECTIVE_SCAN_RANGE — fundus and TRC bounding boxes.
    /// </summary>
    public sealed class FdaEffectiveScanRange
    {
        internal FdaEffectiveScanRange() { }

        public int[] FundusBoundingBox { get; internal set; }

        public int[] TrcBoundingBox { get; internal set; }
    }

    /// <summary>
    /// @ALIGN_INFO.
    /// </summary>
    public sealed class FdaAlignInfo
    {
        internal FdaAlignInfo() { }

        public byte Unlabeled1 { get; internal set; }

        public byte Unlabeled2 { get; internal set; }

        public int Width { get; internal set; }

        public uint NSize { get; internal set; }

        public ushort[] AlignData { get; internal set; }

        public bool HasKeyframes { get; internal set; }

        public uint Keyframe1 { get; internal set; }

        public uint Keyframe2 { get; internal set; }

        public uint Unlabeled3 { get; internal set; }

        public uint Unlabeled4 { get; internal set; }
    }

    /// <summary>
    /// @PARAM_OBS_02.
    /// </summary>
    public sealed class FdaParamObs
    {
        internal FdaParamObs() { }

        public bool IsShort { get; internal set; }

        public ushort Lead { get; internal set; }

        public ushort[] Lead2 { get; internal set; }

        public string CameraModel { get; internal set; }

        public string ImageQuality { get; internal set; }

        public string ColorTemperature { get; internal set; }
    }

    /// <summary>
    /// @MAIN_MODULE_INFO — software name, file version and free-form text.
    /// </summary>
    public sealed class FdaMainModuleInfo
    {
        internal FdaMainModuleInfo() { }

        public string SoftwareName { get; internal set; }

        public ushort[] FileVersion { get; internal set; }

        public string Text { get; internal set; }
    }

    /// <summary>
    /// One @RESULT_CORNEA_CURVE or @RESULT_CORNEA_THICKNESS chunk. Metadata-only here;
    /// no image decode.
    /// </summary>
    public sealed class FdaCorneaResult
    {
        internal FdaCorneaResult() { }

        /// <summary>The chunk name as it appears in the file ("@RESULT_CORNEA_CURVE" or "@RESULT_CORNEA_THICKNESS").</summary>
        public string ChunkName { get; internal set; }

        public string Id { get; internal set; }

        public int Width { get; internal set; }

        public int Height { get; internal set; }

        public string Version { get; internal set; }

        public long PayloadOffset { get; internal set; }

        public long PayloadSize { get; internal set; }
    }

    /// <summary>A chunk recorded by name and location but not decoded.</summary>
    public sealed class FdaOpaqueChunk
    {
        internal FdaOpaqueChunk(string name, long offset, long size)
        {
            Name = name;
            Offset = offset;
            Size = size;
        }

        public string Name { get; private set; }

        public long Offset { get; private set; }

        public long Size { get; private set; }
    }

    /// <summary>One entry of the flat chunk table, in encounter order.</summary>
    public sealed class FdaChunkIndexEntry
    {
        internal FdaChunkIndexEntry(string name, long offset, long size)
        {
            Name = name;
            Offset = offset;
            Size = size;
        }

        public string Name { get; private set; }

        /// <summary>Payload offset (bytes from the start of the file).</summary>
        public long Offset { get; private set; }

        /// <summary>Payload length in bytes.</summary>
        public long Size { get; private set; }
    }

    /// <summary>
    /// Raised when a .fda/.faa file is malformed or truncated.
    /// </summary>
    public sealed class FdaFormatException : Exception
    {
        public FdaFormatException(string message)
            : base(message)
        {
        }

        public FdaFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>Builds the canonical "chunk &lt;name&gt; at offset &lt;offset&gt;: &lt;detail&gt;" message.</summary>
        public static FdaFormatException ForChunk(string chunkName, long offset, string detail)
        {
            return new FdaFormatException("chunk " + (chunkName ?? "?") + " at offset " + offset + ": " + detail);
        }
    }
}
