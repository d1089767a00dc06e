using System;
using System.IO;
using LORVIDEX.Core.Zenlelio;

namespace LORVIDEX.Dicom.Zenlelio
{
    /// <summary>
    /// Retrieves the ZENLELIO numbers behind an Analysis card's picture, read from its own blobs.
    /// A value whose blob is absent or unreadable stays null.
    /// </summary>
    public sealed class CirrusAnalysisInput
    {
        public LORVIDEX.Core.Zenlelio.CirrusAnalysis Analysis { get; set; }
        public ushort[] RnflOuter { get; set; }                  // UInt16 values; null when absent
        public ushort[] RnflInner { get; set; }                  // UInt16 values; null when absent
        public double[] RnflProfile { get; set; }                // Doubles; null when absent
        public double[] Quadrants { get; set; }                  // Doubles; null when absent
        public double[] ClockHours { get; set; }                 // Doubles; null when absent
        public string ContentDateTime { get; set; }              // ContentDate + ContentTime of the measurement, when present

        /// <summary>Blob tag of <see cref="RnflOuter"/>.</summary>
        public const uint RnflOuterTag = 0x00731165u;
        /// <summary>Blob tag of <see cref="RnflInner"/>.</summary>
        public const uint RnflInnerTag = 0x00731190u;
        /// <summary>Blob tag of <see cref="RnflProfile"/>.</summary>
        public const uint RnflProfileTag = 0x00731235u;
        /// <summary>Blob tag of <see cref="ClockHours"/>.</summary>
        public const uint ClockHoursTag = 0x00731250u;
        /// <summary>Blob tag of <see cref="Quadrants"/>.</summary>
        public const uint QuadrantsTag = 0x00731265u;

        public static CirrusAnalysisInput Load(LORVIDEX.Core.Zenlelio.CirrusAnalysis analysis, Stream stream)
        {
            var input = new CirrusAnalysisInput { Analysis = analysis, ContentDateTime = string.Empty };
            if (analysis == null || analysis.Object == null) return input;

            var dataset = analysis.Object.Dataset;
            if (dataset != null) input.ContentDateTime = CirrusDicomCommon.Da(dataset.GetFirstValue(0x00080023)) + CirrusDicomCommon.Tm(dataset.GetFirstValue(0x00080033));

            var blobs = analysis.Blobs ?? new LORVIDEX.Core.Zenlelio.CirrusAnalysisBlob[0];
            foreach (var blob in blobs)
            {
                if (blob.Depth != 0 || blob.Length <= 0 || blob.Length > 16 * 1024 * 1024) continue;
                if (blob.Tag != RnflOuterTag && blob.Tag != RnflInnerTag && blob.Tag != RnflProfileTag && blob.Tag != QuadrantsTag && blob.Tag != ClockHoursTag) continue;
                var bytes = CirrusAnalysisReader.ReadBlob(stream, blob);
                if (bytes == null) continue;
                switch (blob.Tag)
                {
                    case RnflOuterTag: input.RnflOuter = CirrusAnalysisReader.DecodeUInt16(bytes); break;
                    case RnflInnerTag: input.RnflInner = CirrusAnalysisReader.DecodeUInt16(bytes); break;
                    case RnflProfileTag: input.RnflProfile = Doubles(bytes); break;
                    case QuadrantsTag: input.Quadrants = Doubles(bytes); break;
                    case ClockHoursTag: input.ClockHours = Doubles(bytes); break;
                }
            }
            return input;
        }

        /// <summary>ZENLELIO's doubles, as stored little-endian inside the blob.</summary>
        internal static double[] Doubles(byte[] bytes)
        {
            var values = new double[bytes.Length / 8];
            var scratch = new byte[8];
            for (var i = 0; i < values.Length; i++)
            {
                Buffer.BlockCopy(bytes, i * 8, scratch, 0, 8);
                if (!BitConverter.IsLittleEndian) Array.Reverse(scratch);
                values[i] = BitConverter.ToDouble(scratch, 0);
            }
            return values;
        }
    }
}
