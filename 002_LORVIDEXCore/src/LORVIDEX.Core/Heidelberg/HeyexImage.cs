using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>One decoded .sdb image frame.</summary>
    public sealed class HeyexImage
    {
        /// <summary>ImageType 33620481.</summary>
        public const uint TypeGray8 = 33620481;

        /// <summary>ImageType 35652097.</summary>
        public const uint TypeUFloat16 = 35652097;

        /// <summary>ImageType 33620225, a JPEG.</summary>
        public const uint TypeJpeg = 33620225;

        public const uint TypeJpegAlt = 50397441;

        /// <summary>Fixed header of a frame: the bytes before the pixel data.</summary>
        public const int HeaderSize = 12;

        /// <summary>
        /// Chunk slice: the B-scan numbering is slice = 2k, -1 on frames that
        /// are not numbered within the series.
        /// </summary>
        public int SliceId { get; set; }

        /// <summary>0-based B-scan index k = slice / 2; -1 when the frame has no slice.</summary>
        public int BscanIndex
        {
            get { return SliceId < 0 ? -1 : SliceId / 2; }
        }

        /// <summary>Chunk ind. A B-scan is 1, the localizer is 0.</summary>
        public ushort Ind { get; set; }

        public HeyexImageKind Kind { get; set; }

        public uint ImageType { get; set; }

        /// <summary>The payload's own size claim.</summary>
        public uint DeclaredSize { get; set; }

        /// <summary>The payload's pixel count claim.</summary>
        public uint ValueCount { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }

        /// <summary>
        /// 8-bit intensities, row-major; set for
        /// <see cref="HeyexImageKind.Gray8"/> only.
        /// </summary>
        public byte[] Pixels8 { get; set; }

        /// <summary>
        /// Raw u16 sample codes, row-major; set for
        /// <see cref="HeyexImageKind.UFloat16"/> only. Decode with
        /// <see cref="UFloat16.Decode"/> or <see cref="DecodeFloat"/>.
        /// </summary>
        public ushort[] Codes16 { get; set; }

        /// <summary>The JPEG bytes; set for the two JPEG ImageType values.</summary>
        public byte[] Jpeg { get; set; }

        /// <summary>The whole chunk body, 12-byte header included.</summary>
        public byte[] Raw { get; set; }

        /// <summary>The localizer is the one frame of slice -1 at Ind 0.</summary>
        public bool IsLocalizer
        {
            get { return Ind == 0 && SliceId < 0; }
        }

        /// <summary>
        /// The uf16 codes decoded to floats, row-major. Throws when the frame
        /// is not a uf16 frame.
        /// </summary>
        public float[] DecodeFloat()
        {
            if (Kind != HeyexImageKind.UFloat16 || Codes16 == null)
                throw new InvalidOperationException("Not a uf16 B-scan image (kind " + Kind + ").");
            return UFloat16.Decode(Codes16, null);
        }

        public override string ToString()
        {
            return Kind + " " + Width + "x" + Height + " slice " + SliceId + " ind " + Ind
                + " type 0x" + ImageType.ToString("X8");
        }
    }
}
