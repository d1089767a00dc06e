/*
 * Decides whether an image needs its stored pixel grid stretched before a thumbnail is made, and
 * computes the stretched size and the thumbnail size. Applies first requires a width stretch that
 * differs from 1. It then accepts tomograms as DisplayProportions judges them, or 8-bit ophthalmic
 * photographs whose instance UID starts with a fixed prefix. ShapedSize gives the corrected size,
 * capped at 2048 on the long side. ThumbnailSize scales any size so its long side is 320.
 */
using System;

namespace LORVIDEX.Core.Imaging
{
    public static class ShapedThumbnail
    {
        public const int LongSide = 320;
        public const string OphthalmicPhotography8BitSopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.1";
        public const int MaximumShapedLongSide = 2048;

        public static bool Applies(
            string? sopClassUid,
            string? sopInstanceUid,
            double widthStretch)
        {
            if (!IsShaped(widthStretch)) return false;
            if (DisplayProportions.IsTomogram(sopClassUid)) return true;

            // DICOM UID values may be padded with a trailing NUL, so both UIDs are trimmed before
            // the exact ordinal comparison.
            var sopClass = (sopClassUid ?? string.Empty).Trim().TrimEnd('\0');
            var instance = (sopInstanceUid ?? string.Empty).Trim().TrimEnd('\0');
            return string.Equals(sopClass, OphthalmicPhotography8BitSopClassUid, StringComparison.Ordinal)
                && instance.StartsWith(
                    "1.2.826.0.1.3680043.10.1523.35.",
                    StringComparison.Ordinal);
        }

        public static void ShapedSize(
            int width,
            int height,
            double widthStretch,
            out int shapedWidth,
            out int shapedHeight)
        {
            // A stretch of 1 or more widens the image, and a smaller stretch lengthens the height,
            // so the image only grows. 400x300 gives 600x300 at a stretch of 1.5, and 400x600 at
            // 0.5.
            double round = widthStretch >= 1.0 ? width * widthStretch : width;
            double vertical = widthStretch >= 1.0 ? height : height / widthStretch;
            double longSide = Math.Max(round, vertical);
            // Both sides are scaled by the same factor, which keeps the shape. For example,
            // 3000x1000 becomes 2048x683.
            if (longSide > MaximumShapedLongSide)
            {
                round *= MaximumShapedLongSide / longSide;
                vertical *= MaximumShapedLongSide / longSide;
            }
            // Math.Max(1, ...) stops very thin images from rounding a side down to zero.
            shapedWidth = Math.Max(1, (int)Math.Round(round));
            shapedHeight = Math.Max(1, (int)Math.Round(vertical));
        }

        public static void ThumbnailSize(
            int width,
            int height,
            out int thumbnailWidth,
            out int thumbnailHeight)
        {
            // Landscape images get a width of 320. Square and portrait images get a height of 320.
            // For example, 600x300 gives 320x160, and small images are scaled up as well.
            if (width > height)
            {
                thumbnailWidth = LongSide;
                thumbnailHeight = Math.Max(1, (int)Math.Round(height * (double)LongSide / width));
                return;
            }
            thumbnailWidth = Math.Max(1, (int)Math.Round(width * (double)LongSide / height));
            thumbnailHeight = LongSide;
        }

        private static bool IsShaped(double widthStretch)
        {
            // Rejects zero, negative, infinite and NaN stretches, and treats anything within
            // 0.000001 of 1 as unstretched.
            return widthStretch > 0
                && !double.IsInfinity(widthStretch)
                && !double.IsNaN(widthStretch)
                && Math.Abs(widthStretch - 1.0) > 0.000001;
        }
    }
}
