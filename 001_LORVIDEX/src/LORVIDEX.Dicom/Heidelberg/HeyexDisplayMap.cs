/*
 * Turns a volume of Heidelberg B-scans, whose pixels are stored as 16-bit unsigned-float codes,
 * into display planes of 8 or 16 bits per pixel. Each code is decoded through UFloat16.Table. The
 * log path then looks up a 65536-entry table holding the log curve for every code, built on first
 * use and kept in a static field. The linear path makes two passes: it finds the smallest and
 * largest decoded value across all B-scans, then stretches each value over that range. Both volume
 * methods validate first, so every B-scan must be a uf16 raster with the first one's width and
 * height.
 */
using System;
using System.Runtime.CompilerServices;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// Display maps from a Heidelberg B-scan's stored uf16 codes to 8- and
    /// 16-bit grayscale: a log curve over the decoded values, or a linear
    /// stretch over the volume's decoded range.
    /// </summary>
    public static class HeyexDisplayMap
    {
        // Log curve: (ln(value + LogOffset) + LogShift) / LogScale, clamped to 0..1.
        public const double LogOffset = 0.000244;
        public const double LogShift = 8.3;
        public const double LogScale = 8.285;
        public const int MaxValue = 65535;
        public const int MaxValue8 = 255;

        // The log curve per stored code, computed once (65536 entries).
        private static ushort[] _logTable;
        private static byte[] _logTable8;

        /// <summary>
        /// Maps a decoded value through the log curve to 0..65535.
        /// </summary>
        public static ushort MapLog(double value)
        {
            // Worked example: value 0.01 gives ln(0.010244) ≈ -4.581, plus 8.3 is 3.719, divided
            // by 8.285 is about 0.4489, and times 65535 rounds to 29417. Value 0 gives about
            // -0.0022 and maps to 0, while any value from about 0.985 upward reaches 1.0 and
            // saturates.
            double logValue = (Math.Log(value + LogOffset) + LogShift) / LogScale;
            // A value below -LogOffset makes Math.Log return NaN, and exactly -LogOffset gives
            // negative infinity. Both land here and map to black.
            if (double.IsNaN(logValue) || logValue <= 0.0)
            {
                return 0;
            }
            if (logValue >= 1.0)
            {
                return MaxValue;
            }
            // The value is strictly inside 0..1 here, so the product fits a ushort. Math.Round
            // uses its default round-half-to-even rule.
            long scaled = (long)Math.Round(logValue * MaxValue);
            return (ushort)scaled;
        }

        /// <summary>The log curve over a stored uf16 code.</summary>
        public static ushort MapLog(ushort code)
        {
            // The table holds 65536 entries, so every ushort code is a valid index. The first call
            // pays for building the whole table.
            return LogTable[code];
        }

        /// <summary>
        /// MapLog over all 65536 decoded uf16 codes.
        /// </summary>
        public static ushort[] LogTable
        {
            get
            {
                // The field is read once into a local. It is assigned only after the loop has
                // filled every entry, so _logTable is either null or a complete table.
                ushort[] table = _logTable;
                if (table == null)
                {
                    table = new ushort[65536];
                    float[] euf16 = UFloat16.Table;
                    for (int code = 0; code < table.Length; code++)
                    {
                        // euf16 holds floats, so this call resolves to the MapLog(double) overload
                        // and computes the curve. It does not recurse into the ushort overload,
                        // which reads this table.
                        table[code] = MapLog(euf16[code]);
                    }
                    _logTable = table;
                }
                return table;
            }
        }

        /// <summary>
        /// MapLog8 over all 65536 decoded uf16 codes.
        /// </summary>
        public static byte[] LogTable8
        {
            get
            {
                byte[] table = _logTable8;
                if (table == null)
                {
                    table = new byte[65536];
                    float[] euf16 = UFloat16.Table;
                    for (int code = 0; code < table.Length; code++)
                    {
                        table[code] = MapLog8(euf16[code]);
                    }
                    _logTable8 = table;
                }
                return table;
            }
        }

        /// <summary>
        /// Maps a decoded value through the log curve to 0..255.
        /// </summary>
        public static byte MapLog8(double value)
        {
            double logValue = (Math.Log(value + LogOffset) + LogShift) / LogScale;
            if (double.IsNaN(logValue) || logValue <= 0.0)
            {
                return 0;
            }
            if (logValue >= 1.0)
            {
                return MaxValue8;
            }
            // The same 0.01 example gives 0.4489 × 255 ≈ 114.46, which rounds to 114.
            long scaled = (long)Math.Round(logValue * MaxValue8);
            return (byte)scaled;
        }

        /// <summary>
        /// 8-bit planes for a volume: the log curve, or for Linear a stretch
        /// over the volume's decoded min/max.
        /// </summary>
        public static byte[][] MapVolume8(System.Collections.Generic.IReadOnlyList<HeyexImage> bscans,
            HeyexDisplayMapKind kind)
        {
            // Validation runs before any output is allocated, so a bad B-scan throws without
            // returning a partial volume.
            ValidateVolume(bscans);
            var volume = new byte[bscans.Count][];
            if (kind == HeyexDisplayMapKind.Linear)
            {
                float[] euf16 = UFloat16.Table;
                // Volume-wide min/max of the decoded values.
                float floatMin = float.MaxValue;
                float floatMax = float.MinValue;
                for (int f = 0; f < bscans.Count; f++)
                {
                    ushort[] codes = bscans[f].Codes16;
                    for (int i = 0; i < codes.Length; i++)
                    {
                        float value = euf16[codes[i]];
                        if (value < floatMin)
                        {
                            floatMin = value;
                        }
                        if (value > floatMax)
                        {
                            floatMax = value;
                        }
                    }
                }
                // The span is taken in double. If every decoded value is equal, the span becomes
                // 1, and every pixel maps to 0 instead of dividing by zero.
                double span = (double)floatMax - floatMin;
                if (span <= 0.0)
                {
                    span = 1.0;
                }
                for (int f = 0; f < bscans.Count; f++)
                {
                    ushort[] codes = bscans[f].Codes16;
                    var plane = new byte[codes.Length];
                    for (int i = 0; i < codes.Length; i++)
                    {
                        // The stretch uses the volume-wide range, so one B-scan's brightness
                        // depends on the others. For example, with min 0 and max 2, a value of 0.5
                        // gives 127.5, which rounds to even as 128.
                        int s = (int)Math.Round((euf16[codes[i]] - floatMin) / span * MaxValue8);
                        if (s < 0)
                        {
                            s = 0;
                        }
                        if (s > MaxValue8)
                        {
                            s = MaxValue8;
                        }
                        plane[i] = (byte)s;
                    }
                    volume[f] = plane;
                }
                return volume;
            }
            // The log path needs no range pass. Each pixel depends only on its own code through
            // the cached 8-bit table.
            byte[] table = LogTable8;
            for (int f = 0; f < bscans.Count; f++)
            {
                ushort[] codes = bscans[f].Codes16;
                var plane = new byte[codes.Length];
                for (int i = 0; i < codes.Length; i++)
                {
                    plane[i] = table[codes[i]];
                }
                volume[f] = plane;
            }
            return volume;
        }

        /// <summary>
        /// 16-bit little-endian planes for a volume: the log curve, or for
        /// Linear a stretch over the volume's decoded min/max.
        /// </summary>
        public static byte[][] MapVolume(System.Collections.Generic.IReadOnlyList<HeyexImage> bscans,
            HeyexDisplayMapKind kind)
        {
            // This follows MapVolume8 step for step, except each pixel is written as two bytes
            // scaled to 0..65535.
            ValidateVolume(bscans);
            var volume = new byte[bscans.Count][];
            if (kind == HeyexDisplayMapKind.Linear)
            {
                float[] euf16 = UFloat16.Table;
                // Volume-wide min/max of the decoded values.
                float floatMin = float.MaxValue;
                float floatMax = float.MinValue;
                for (int f = 0; f < bscans.Count; f++)
                {
                    ushort[] codes = bscans[f].Codes16;
                    for (int i = 0; i < codes.Length; i++)
                    {
                        float value = euf16[codes[i]];
                        if (value < floatMin)
                        {
                            floatMin = value;
                        }
                        if (value > floatMax)
                        {
                            floatMax = value;
                        }
                    }
                }
                double span = (double)floatMax - floatMin;
                if (span <= 0.0)
                {
                    span = 1.0;
                }
                for (int f = 0; f < bscans.Count; f++)
                {
                    ushort[] codes = bscans[f].Codes16;
                    // Each plane holds twice as many bytes as the B-scan has codes, one low and
                    // one high byte per pixel.
                    var plane = new byte[codes.Length * 2];
                    for (int i = 0; i < codes.Length; i++)
                    {
                        // With the same min 0 and max 2, a value of 0.5 gives 16383.75, which
                        // rounds to 16384.
                        int s = (int)Math.Round((euf16[codes[i]] - floatMin) / span * MaxValue);
                        if (s < 0)
                        {
                            s = 0;
                        }
                        if (s > MaxValue)
                        {
                            s = MaxValue;
                        }
                        // Masking with 255 keeps the low byte, and the shift gives the high byte.
                        // For example, 16384 (0x4000) is stored as 0x00 and then 0x40.
                        plane[i * 2] = (byte)(s & MaxValue8); // little-endian
                        plane[i * 2 + 1] = (byte)(s >> 8);
                    }
                    volume[f] = plane;
                }
                return volume;
            }
            // The 16-bit log path uses the cached ushort table and splits each entry into bytes
            // the same way.
            ushort[] table = LogTable;
            for (int f = 0; f < bscans.Count; f++)
            {
                ushort[] codes = bscans[f].Codes16;
                var plane = new byte[codes.Length * 2];
                for (int i = 0; i < codes.Length; i++)
                {
                    ushort s = table[codes[i]];
                    plane[i * 2] = (byte)(s & MaxValue8); // little-endian (low byte first)
                    plane[i * 2 + 1] = (byte)(s >> 8);
                }
                volume[f] = plane;
            }
            return volume;
        }

        /// <summary>
        /// Rejects a null or empty list, and any B-scan that is null, not of kind UFloat16, or
        /// without a Codes16 array. The exception message names the B-scan's position in the list.
        /// </summary>
        private static void ValidateVolume(System.Collections.Generic.IReadOnlyList<HeyexImage> bscans)
        {
            if (bscans == null)
            {
                throw new ArgumentNullException("bscans");
            }
            if (bscans.Count == 0)
            {
                throw new ArgumentException("No B-scans to map.", "bscans");
            }
            // The first B-scan sets the reference size, and every later B-scan must match it
            // exactly. This lets the output planes stack as one volume.
            int width = bscans[0].Width;
            int height = bscans[0].Height;
            for (int f = 0; f < bscans.Count; f++)
            {
                HeyexImage image = bscans[f];
                if (image == null || image.Kind != HeyexImageKind.UFloat16 || image.Codes16 == null)
                {
                    throw new InvalidOperationException("B-scan " + f + " is not a uf16 raster.");
                }
                if (image.Width != width || image.Height != height)
                {
                    throw new InvalidOperationException("B-scan " + f + " is " + image.Width + "x" + image.Height
                        + " but B-scan 0 is " + width + "x" + height + ".");
                }
            }
        }
    }
}
