using System;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// The reference tables of the normal population, in tenths (of a dB, or of a Hz for flicker).
    /// EyeSuite's own tables are not public: these are built from a plain model in which a normal
    /// threshold spreads by <see cref="Spread"/> around its mean.
    /// </summary>
    public static class EyeSuiteReferenceTables
    {
        /// <summary>The defect limits a white-on-white defect must exceed at p &lt; 5%, 2%, 1% and 0.5%,
        /// on a 17x17 grid of 4-degree steps from (-32, 32) at [0, 0]: the one-sided normal z of the level
        /// times the spread at the grid point.</summary>
        public static readonly short[,] ProbabilityWhiteWhite300P50 = Probability(1.645);
        public static readonly short[,] ProbabilityWhiteWhite300P20 = Probability(2.054);
        public static readonly short[,] ProbabilityWhiteWhite300P10 = Probability(2.326);
        public static readonly short[,] ProbabilityWhiteWhite300P05 = Probability(2.576);

        /// <summary>The 5%, 50% and 95% curves of the normal ranked defects (Bebie curve), 59 ranks,
        /// best first: a median rising from -2 to 3 dB with a spread growing from 1 to 2 dB (plain guess),
        /// doubled for blue-yellow and tripled for flicker.</summary>
        public static readonly short[] PercentileWhiteWhite05 = Percentile(1, -1.645);
        public static readonly short[] PercentileWhiteWhite50 = Percentile(1, 0);
        public static readonly short[] PercentileWhiteWhite95 = Percentile(1, 1.645);
        public static readonly short[] PercentileBlueYellow10105 = Percentile(2, -1.645);
        public static readonly short[] PercentileBlueYellow10150 = Percentile(2, 0);
        public static readonly short[] PercentileBlueYellow10195 = Percentile(2, 1.645);
        public static readonly short[] PercentileFlicker05 = Percentile(3, -1.645);
        public static readonly short[] PercentileFlicker50 = Percentile(3, 0);
        public static readonly short[] PercentileFlicker95 = Percentile(3, 1.645);

        /// <summary>The standard deviation of a normal threshold, in dB, at an eccentricity in degrees:
        /// 1.5 dB plus 0.05 dB a degree (plain guess).</summary>
        internal static double Spread(double eccentricityDegrees)
        {
            return 1.5 + 0.05 * eccentricityDegrees;
        }

        private static short[,] Probability(double z)
        {
            var table = new short[17, 17];
            for (int row = 0; row < 17; row++)
            {
                for (int column = 0; column < 17; column++)
                {
                    double x = column * 4 - 32;
                    double y = 32 - row * 4;
                    table[row, column] = (short)Math.Round(10 * z * Spread(Math.Sqrt(x * x + y * y)));
                }
            }
            return table;
        }

        private static short[] Percentile(int scale, double z)
        {
            var curve = new short[59];
            for (int rank = 0; rank < curve.Length; rank++)
            {
                curve[rank] = (short)Math.Round(scale * (-20 + 50.0 * rank / 58 + z * (10 + 10.0 * rank / 58)));
            }
            return curve;
        }
    }
}
