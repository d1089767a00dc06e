using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Per-B-scan (BS) record of a cube volume, held in a 438-byte payload:
    /// sizes, start/end and center coordinates, scale, scan counters and
    /// pattern, acquisition time, averaging, quality, art mode, firmware
    /// bytes and focus.
    /// </summary>
    public sealed class HeyexBscanMeta
    {
        public const int PayloadSize = 0x1b6;

        public int SliceId { get; set; }
        public int BscanIndex { get { return SliceId >= 0 ? SliceId / 2 : -1; } }

        public uint SizeY { get; set; }
        public uint SizeX { get; set; }
        public float StartX { get; set; }
        public float StartY { get; set; }
        public float EndX { get; set; }
        public float EndY { get; set; }
        public float Unknown32 { get; set; }
        public float ScaleY { get; set; }
        public float Unknown40 { get; set; }
        public float Unknown48 { get; set; }
        public float Unknown52 { get; set; }
        public uint ImageSizeWidth { get; set; }

        public uint NumBscans { get; set; }
        public uint AktImage { get; set; }
        public uint ScanPattern { get; set; }
        public float CenterX { get; set; }
        public float CenterY { get; set; }
        public uint Unknown84 { get; set; }

        /// <summary>Acquisition time as stored.</summary>
        public ulong AcquisitionTimeRaw { get; set; }
        /// <summary>
        /// Decoded UTC acquisition time; null when the raw value does not
        /// decode.
        /// </summary>
        public DateTime? AcquisitionUtc { get; set; }

        public uint NumAve { get; set; }
        public float Quality { get; set; }
        public float Unknown104 { get; set; }
        public uint ArtMode { get; set; }
        public byte[] Firmware { get; set; }
        public float Focus { get; set; }
        public float QualityUi { get; set; }

        /// <summary>Length of the B-scan line from its start to its end point.</summary>
        public double WidthDegrees
        {
            get
            {
                double dx = (double)EndX - StartX;
                double dy = (double)EndY - StartY;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        public override string ToString()
        {
            return "bscan akt " + AktImage + " slice " + SliceId + " "
                + SizeX + "x" + SizeY
                + " (" + StartX + "," + StartY + ")->(" + EndX + "," + EndY + ")"
                + " scale_y " + ScaleY;
        }
    }

    /// <summary>
    /// LOCALIZER meta: the raw time, its decoded UTC time and the transform
    /// floats of a LOCALIZER storage.
    /// </summary>
    public sealed class HeyexLocalizerMeta
    {
        public const int PayloadSize = 100;

        public ulong TimeRaw { get; set; }
        public DateTime? TimeUtc { get; set; }
        public float[] Transform { get; set; }
    }
}
