/*
 * Holds the settings for exporting a volume: the encoding, a frame-averaging count and a JPEG
 * quality, which default to baseline JPEG, 0 and 90. The setters store any value, so out-of-range
 * settings surface only when Validate runs, which throws on the first bad field.
 */
using System;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>How the OPT volume is encoded and averaged on export.</summary>
    public sealed class OptExportOptions
    {
        public const int DefaultJpegQuality = 90;

        public OptExportOptions()
        {
            Encoding = OptEncoding.JpegBaseline;
            FrameAveraging = 0;
            JpegQuality = DefaultJpegQuality;
        }

        /// <summary>A new instance with the default settings.</summary>
        public static OptExportOptions Default
        {
            // Builds a fresh object on every call, so changing the returned instance does not
            // alter later defaults.
            get { return new OptExportOptions(); }
        }

        public OptEncoding Encoding { get; set; }

        public int FrameAveraging { get; set; }

        public int JpegQuality { get; set; }

        public void Validate()
        {
            if (Encoding != OptEncoding.JpegBaseline && Encoding != OptEncoding.Lossless && Encoding != OptEncoding.Raw)
                throw new ArgumentOutOfRangeException("Encoding", Encoding, "Unknown OPT encoding.");
            if (!LORVIDEX.Core.Topcon.FrameAveraging.IsAllowed(FrameAveraging))
                throw new ArgumentOutOfRangeException("FrameAveraging", FrameAveraging, "FrameAveraging must be 0, 2 or 3.");
            // Checked whatever the encoding is, so Raw and Lossless exports also need a quality in
            // 1..100.
            if (JpegQuality < 1 || JpegQuality > 100)
                throw new ArgumentOutOfRangeException("JpegQuality", JpegQuality, "JpegQuality must be 1..100.");
        }
    }
}
