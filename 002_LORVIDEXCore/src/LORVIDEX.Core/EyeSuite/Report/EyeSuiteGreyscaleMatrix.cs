using System;
using System.Collections.Generic;
using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The comparison greyscale: the field cut into a raster of square cells, each holding the
    /// defect in whole dB at its centre, taken from the test locations (the nearest location in HFA
    /// mode, otherwise the four nearest weighted by inverse square distance).
    /// </summary>
    internal sealed class EyeSuiteGreyscaleMatrix
    {
        private readonly int raster;
        private readonly List<int[]> points = new List<int[]>();

        public EyeSuiteGreyscaleMatrix(EyeSuiteIndices indices, int raster, bool skipBlindSpot)
        {
            this.raster = raster;
            foreach (EyeSuiteLocation l in indices.Locations)
            {
                if (!skipBlindSpot || !EyeSuiteIndices.WithinBlindSpot(indices.EyeCode, l.X, l.Y))
                {
                    points.Add(new[] { l.X, l.Y, EyeSuiteJavaMath.FcRound(indices.Normal(l.X, l.Y) - l.Mean, 10) });
                }
            }
        }

        /// <summary>
        /// The cells within <paramref name="ecc"/> tenths of a degree of the centre, on a square of
        /// <paramref name="size"/> points spanning 2 x (ecc + 1) tenths of a degree.
        /// </summary>
        public IEnumerable<EyeSuiteGreyscaleTile> Tiles(int size, int ecc, bool hfa)
        {
            if (points.Count == 0)
            {
                yield break;
            }
            double cell = 2.0 * (ecc + 1) / raster;
            for (int yi = 0; yi < raster; yi++)
            {
                for (int xi = 0; xi < raster; xi++)
                {
                    double x = (xi + 0.5) * cell - (ecc + 1);
                    double y = (ecc + 1) - (yi + 0.5) * cell;
                    if (x * x + y * y > (double)ecc * ecc)
                    {
                        continue;
                    }
                    int left = xi * size / raster;
                    int top = yi * size / raster;
                    yield return new EyeSuiteGreyscaleTile(xi, yi, left, top,
                        (xi + 1) * size / raster - left, (yi + 1) * size / raster - top, Value(x, y, hfa));
                }
            }
        }

        private int Value(double x, double y, bool nearest)
        {
            var byDistance = new List<KeyValuePair<double, int>>(points.Count);
            foreach (int[] p in points)
            {
                byDistance.Add(new KeyValuePair<double, int>(Math.Pow(p[0] - x, 2) + Math.Pow(p[1] - y, 2), p[2]));
            }
            byDistance.Sort((a, b) => a.Key.CompareTo(b.Key));
            if (nearest || byDistance[0].Key < 1e-9)
            {
                return byDistance[0].Value;
            }
            double weights = 0, sum = 0;
            for (int i = 0; i < Math.Min(4, byDistance.Count); i++)
            {
                weights += 1 / byDistance[i].Key;
                sum += byDistance[i].Value / byDistance[i].Key;
            }
            return (int)Math.Round(sum / weights, MidpointRounding.AwayFromZero);
        }

        /// <summary>The HFA tile pattern of a defect: one pattern step per 3 dB (a tenth of a 30 dB
        /// normal), 0 to 2 dB white (9) up to 27 dB or more black (0).</summary>
        public static int HfaPatternIndex(int defect)
        {
            return 9 - Math.Min(9, Math.Max(0, defect / 3));
        }

        /// <summary>The Octopus colour of a defect: nine grey bands of 5 dB, 20 dB or more black and
        /// below -15 dB white, as the legend samples them (plain grey ramp).</summary>
        public static int OctopusColour(int defect)
        {
            int band = Math.Min(8, Math.Max(0, (24 - defect) / 5));
            int grey = band * 255 / 8;
            return (grey << 16) | (grey << 8) | grey;
        }
    }
}
