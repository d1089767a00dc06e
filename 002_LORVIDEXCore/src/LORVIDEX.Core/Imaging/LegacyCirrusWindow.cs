using System;

namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// Display-only state for the legacy native Cirrus B-scan path: the Zenlelio
    /// window coefficients and their 256-entry lookup curve.
    /// </summary>
    public static class LegacyCirrusWindow
    {
        public const string CirrusSopInstanceUidPrefix =
            "1.2.826.0.1.3680043.10.1523.35.";
        public const double ZenlelioWindowCenter = 83.0;
        public const double ZenlelioWindowWidth = 158.0;

        private static readonly int[] AngioCubeFrameCounts = { 245, 350, 490 };

        public static bool Applies(string? sopClassUid, string? sopInstanceUid,
            bool hasTopLevelPixelSpacing, int? numberOfFrames)
        {
            if (!DisplayProportions.IsTomogram(sopClassUid))
            {
                return false;
            }

            /* The native Cirrus signature is the SOP instance UID prefix,
             * checked case-sensitively and without culture-dependent behaviour.
             * Null/empty and partial matches are negative cases. */
            var instanceUid = (sopInstanceUid ?? string.Empty)
                .Trim().TrimEnd('\0');
            if (!instanceUid.StartsWith(CirrusSopInstanceUidPrefix,
                StringComparison.Ordinal))
            {
                return false;
            }

            /* A top-level PixelSpacing excludes the legacy path. */
            if (hasTopLevelPixelSpacing)
            {
                return false;
            }

            return !numberOfFrames.HasValue ||
                   Array.IndexOf(AngioCubeFrameCounts, numberOfFrames.Value) < 0;
        }

        /// <summary>
        /// Deterministic Zenlelio lookup. Rounding half away from zero and clamping
        /// yields the exact repeated-255 saturation plateau.
        /// </summary>
        public static byte[] Lookup()
        {
            var table = new byte[256];
            var offset = ZenlelioWindowCenter;
            var slope = ZenlelioWindowWidth;
            var first = offset - 0.5 - (slope - 1.0) / 2.0;
            var last = offset - 0.5 + (slope - 1.0) / 2.0;
            for (var index = 0; index < 256; index++)
            {
                double value;
                if (index <= first)
                {
                    value = 0.0;
                }
                else if (index > last)
                {
                    value = 255.0;
                }
                else
                {
                    value = ((index - (offset - 0.5)) / (slope - 1.0) + 0.5)
                        * 255.0;
                }
                var rounded = Math.Round(value, MidpointRounding.AwayFromZero);
                table[index] = (byte)Math.Max(0.0, Math.Min(255.0, rounded));
            }
            return table;
        }

        /// <summary>
        /// Remaps B, G and R while preserving alpha and the bytes of a partial
        /// final pixel.
        /// </summary>
        public static void ApplyToBgra(byte[] bgra, byte[] table)
        {
            if (bgra == null)
            {
                throw new ArgumentNullException(nameof(bgra));
            }
            if (table == null || table.Length != 256)
            {
                throw new ArgumentException("A 256-entry table is required.", nameof(table));
            }
            for (var index = 0; index + 3 < bgra.Length; index += 4)
            {
                bgra[index] = table[bgra[index]];
                bgra[index + 1] = table[bgra[index + 1]];
                bgra[index + 2] = table[bgra[index + 2]];
            }
        }
    }
}
