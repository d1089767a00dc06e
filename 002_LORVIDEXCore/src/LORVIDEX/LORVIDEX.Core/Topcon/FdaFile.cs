using System;

namespace LORVIDEX.Core.Topcon
{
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
