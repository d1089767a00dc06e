/*
 * Classifies a location's deviation by comparing it with probability limits interpolated from one
 * of four integer 17x17 tables. Value maps a location onto a 40-unit grid running from -320 to
 * 320, mirrors x for eye code 1, and interpolates the four surrounding table entries. Classify
 * asks Value for the 5, 10, 20 and 50 tables in that order and stops at the first limit the
 * deviation exceeds. ForLocation builds that deviation from EyeSuiteIndices.
 */
namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// EyeSuite's probability lookup. Bilinear interpolation of an integer
    /// 17x17 table over a 40-unit grid, then a strict greater-than probability
    /// band.
    /// </summary>
    public sealed class EyeSuiteProbability
    {
        private readonly int eye;

        public EyeSuiteProbability(int eye)
        {
            this.eye = eye;
        }

        /// <summary>
        /// The interpolated probability limit at a location, or -999 where the
        /// grid collapses.
        /// </summary>
        public int Value(int table, int x, int y)
        {
            short[,] t =
                table == 20 ? EyeSuiteReferenceTables.ProbabilityWhiteWhite300P20 :
                table == 10 ? EyeSuiteReferenceTables.ProbabilityWhiteWhite300P10 :
                table == 5 ? EyeSuiteReferenceTables.ProbabilityWhiteWhite300P05 :
                EyeSuiteReferenceTables.ProbabilityWhiteWhite300P50;
            // The same tables serve either eye; eye code 1 only flips the sign of x.
            if (eye == 1) x = -x;

            // Example: x = 50 gives 370, cell 9, remainder 10, next cell 10; y = 100 gives 220,
            // row 5, remainder 20, next row 6. A point exactly on a grid line has remainder 0, so
            // both indices are the same cell.
            int xFromLeft = x + 320;
            int xNorm = xFromLeft / 40;
            int xRest = xFromLeft % 40;
            int xNorm1 = xRest != 0 ? xNorm + 1 : xNorm;
            int yFromTop = -y + 320;
            int yNorm = yFromTop / 40;
            int yRest = yFromTop % 40;
            int yNorm1 = yRest != 0 ? yNorm + 1 : yNorm;

            // The next cell or row must still lie within the 17 entries.
            if (xNorm < 0 || xNorm1 >= 17 || yNorm < 0 || yNorm1 >= 17)
            {
                return -999;
            }

            int bottomLeft = t[yNorm, xNorm];
            int bottomRight = t[yNorm, xNorm1];
            int topLeft = t[yNorm1, xNorm];
            int topRight = t[yNorm1, xNorm1];
            // A zero in any of the four corners also gives -999.
            if (bottomLeft == 0 || bottomRight == 0 || topLeft == 0 || topRight == 0)
            {
                return -999;
            }

            // Interpolates along x within each row using truncating integer division, e.g. 100 and
            // 140 with remainder 10 give 110. The two row results are then blended along y with
            // FcRound.
            int left = bottomLeft + (bottomRight - bottomLeft) * xRest / 40;
            int right = topLeft + (topRight - topLeft) * xRest / 40;
            return left + EyeSuiteJavaMath.FcRound((right - left) * yRest, 40);
        }

        /// <summary>EyeSuiteProbability.getProb.</summary>
        public EyeSuiteProbabilityClass Classify(int d, int x, int y)
        {
            int[] tables = new int[] { 5, 10, 20, 50 };
            EyeSuiteProbabilityClass[] classes = new EyeSuiteProbabilityClass[]
            {
                EyeSuiteProbabilityClass.P05,
                EyeSuiteProbabilityClass.P1,
                EyeSuiteProbabilityClass.P2,
                EyeSuiteProbabilityClass.P5,
            };
            for (int i = 0; i < tables.Length; i++)
            {
                int v = Value(tables[i], x, y);
                // A location returning -999 yields None at the first table rather than a band.
                if (d > v)
                {
                    return v == -999
                        ? EyeSuiteProbabilityClass.None
                        : classes[i];
                }
            }

            // Normal means the deviation exceeded none of the four limits.
            return EyeSuiteProbabilityClass.Normal;
        }

        /// <summary>EyeSuiteSingle.getP: normal minus the measured value, or
        /// minus the measured value plus the diffuse defect (clamped to the
        /// limits) for the corrected classification.</summary>
        public static EyeSuiteProbabilityClass ForLocation(EyeSuiteIndices ix, EyeSuiteLocation l, bool corrected)
        {
            int d = ix.Normal(l.X, l.Y);
            int b = l.Mean;
            if (corrected)
            {
                // The corrected value adds the diffuse defect and keeps the sum within the index
                // limits.
                b = Clamp(l.Mean + ix.DiffuseDefect, ix.LowerLimit, ix.UpperLimit);
            }

            return new EyeSuiteProbability(ix.EyeCode).Classify(d - b, l.X, l.Y);
        }

        private static int Clamp(int v, int lo, int hi)
        {
            if (v < lo)
            {
                return lo;
            }

            return v > hi ? hi : v;
        }
    }
}
