using System;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The 16 x 16 trend icons: a down arrowhead for worsening, an up arrowhead for improvement and
    /// a diamond for fluctuation, strong for p &lt; 1% and pale for p &lt; 5%, on white.
    /// </summary>
    internal static class EsTrendIcons
    {
        private const int Size = 16;

        /// <summary>The icon's image; null for no icon (and for "stable", which is not drawn as an image).</summary>
        internal static EsRgbImage Image(EyeSuiteTrendIcon icon)
        {
            switch (icon)
            {
                case EyeSuiteTrendIcon.Worsening1: return Draw(-1, 0xD00000);
                case EyeSuiteTrendIcon.Worsening5: return Draw(-1, 0xF08080);
                case EyeSuiteTrendIcon.Improvement1: return Draw(1, 0x008000);
                case EyeSuiteTrendIcon.Improvement5: return Draw(1, 0x80C080);
                case EyeSuiteTrendIcon.Fluctuation1: return Draw(0, 0x0000C0);
                case EyeSuiteTrendIcon.Fluctuation5: return Draw(0, 0x8080E0);
                default: return null;
            }
        }

        /// <summary>Direction -1 points down, 1 up, 0 draws a diamond.</summary>
        private static EsRgbImage Draw(int direction, int colour)
        {
            var rgb = new byte[Size * Size * 3];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    double dx = Math.Abs(x - 7.5);
                    int row = direction > 0 ? Size - 1 - y : y;
                    bool ink = direction == 0
                        ? dx + Math.Abs(y - 7.5) <= 6
                        : row >= 3 && dx <= (12.5 - row) * 0.7;
                    int o = (y * Size + x) * 3;
                    rgb[o] = ink ? (byte)(colour >> 16) : (byte)255;
                    rgb[o + 1] = ink ? (byte)(colour >> 8) : (byte)255;
                    rgb[o + 2] = ink ? (byte)colour : (byte)255;
                }
            }
            return new EsRgbImage(Size, Size, rgb);
        }
    }
}
