/*
 * Holds the fixed set of small images that the probability charts draw at each location and in
 * their legend. Each image is built once, when the static field is initialised, by
 * EsRgbImage.FromRows from rows of '#' and '.' characters. Probabilities picks an image by index
 * through its class-to-index switch, and LegendHfaProbability uses the same indices, so reordering
 * this array changes how every class is drawn on the chart and in the legend alike.
 */
namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The nine tile patterns used by the probability charts and legend.
    /// </summary>
    internal static class EyeSuiteTilePatterns
    {
        /// <summary>
        /// There are nine images: the first is 8 characters wide and the others 6, all 8 rows tall,
        /// and callers draw each at its own size.
        /// </summary>
        internal static readonly EsRgbImage[] Patterns =
        {
            EsRgbImage.FromRows(new[] { "########",
                    "########",
                    "########",
                    "########",
                    "########",
                    "########",
                    "########",
                    "########" }),
            EsRgbImage.FromRows(new[] { "######",
                    "######",
                    "##.###",
                    "#.##.#",
                    "###.##",
                    "######",
                    "######",
                    "######" }),
            EsRgbImage.FromRows(new[] { ".#..#.",
                    "###.#.",
                    ".#####",
                    "##.##.",
                    ".##.#.",
                    ".#####",
                    "##.#.#",
                    "#.###." }),
            EsRgbImage.FromRows(new[] { "#.#.#.",
                    ".#.#.#",
                    "#.#.#.",
                    ".#.#.#",
                    "#.#.#.",
                    ".#.#.#",
                    "#.#.#.",
                    ".#.#.#" }),
            EsRgbImage.FromRows(new[] { "....#.",
                    "...#.#",
                    "#.#.#.",
                    ".#...#",
                    "#...#.",
                    ".#.#..",
                    "#.#...",
                    ".#.#.#" }),
            EsRgbImage.FromRows(new[] { "......",
                    ".#....",
                    "......",
                    "...#..",
                    "......",
                    "......",
                    ".#..#.",
                    "......" }),
            EsRgbImage.FromRows(new[] { "......",
                    ".#..#.",
                    "......",
                    "......",
                    "......",
                    "......",
                    ".#..#.",
                    "......" }),
            EsRgbImage.FromRows(new[] { "......",
                    ".#....",
                    "......",
                    "......",
                    "......",
                    "......",
                    "....#.",
                    "......" }),
            EsRgbImage.FromRows(new[] { "......",
                    ".#....",
                    "......",
                    "......",
                    "......",
                    "......",
                    "......",
                    "......" })
        };

        internal static EsRgbImage Texture(int patternIndex, int width, int height)
        {
            // An index outside 0..8 yields a plain white image of the requested size; for a valid
            // index, width and height are ignored and the stored array element is returned.
            if (patternIndex < 0 || patternIndex >= Patterns.Length)
            {
                return EsRgbImage.White(width, height);
            }
            return Patterns[patternIndex];
        }
    }
}
