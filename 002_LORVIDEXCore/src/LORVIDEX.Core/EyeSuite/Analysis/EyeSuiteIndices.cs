using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// One exam's age-corrected normal values and visual-field indices. Positions are in tenths of
    /// a degree, values and defects (normal minus measured) in tenths of a dB, loss variances in
    /// tenths of a dB², reliability factors in tenths of a percent; -999 where an index cannot be
    /// formed. The MD/LV pair is taken from the mean values, MD1/LV1 from the first phase; the
    /// indices leave out the blind spot, the ranked defects (<see cref="SortDef"/>) do not.
    /// </summary>
    public sealed class EyeSuiteIndices
    {
        private const int Missing = -999;

        /// <summary>The zoom rings' eccentricities (plain steps up to EyeSuite's 90-degree field).</summary>
        private static readonly int[] Rings = { 100, 150, 200, 250, 300, 450, 600, 900 };

        /// <summary>The centres of the ten clusters in the right eye's field, in degrees: where the
        /// cluster trend page prints each cluster's value.</summary>
        private static readonly double[] ClusterX = { 23.5, 17, -5, -16, 4.5, 4.5, -16, -5, 18, 23.5 };
        private static readonly double[] ClusterY = { 5.5, 14, 18, 5.5, 2.5, -2.5, -5.5, -18, -16, -5.5 };

        private static short[,] allocation;

        private readonly int age;
        private readonly EyeSuiteNormalModelKind? model;

        public EyeSuiteIndices(EyeSuiteExamInput input, int age)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            Exam = input;
            EyeCode = input.EyeCode;
            Locations = input.UsedLocations();
            this.age = age;
            model = input.MethodStimulus == 1 ? EyeSuiteNormalModelKind.Flicker300
                : input.MethodColor == 1 ? EyeSuiteNormalModelKind.BlueYellow300
                : input.MethodColor == 0 || input.MethodColor == 5 ? EyeSuiteNormalModelKind.WhiteWhite300
                : null;
            LowerLimit = 0;
            UpperLimit = 510; // the highest threshold a perimeter reports (51 dB)

            RFP = Percent(input.PositiveCatchTrialAnswers, input.PositiveCatchTrials);
            RFN = Percent(input.NegativeCatchTrialAnswers, input.NegativeCatchTrials);
            RF = Percent(input.PositiveCatchTrialAnswers + input.NegativeCatchTrialAnswers,
                input.PositiveCatchTrials + input.NegativeCatchTrials);

            double maxEccentricity = 0;
            bool comparison = model != null && Locations.Count > 0;
            var sensitivities = new List<EyeSuiteLocation>();
            foreach (EyeSuiteLocation l in Locations)
            {
                Absolute2Lt += l.Mean == 1000 ? 1 : 0;
                Relative2Lt += l.Mean == 1010 ? 1 : 0;
                Normal2Lt += l.Mean == 1020 ? 1 : 0;
                Fovea |= l.X == 0 && l.Y == 0;
                maxEccentricity = Math.Max(maxEccentricity, Math.Sqrt((double)l.X * l.X + (double)l.Y * l.Y));
                comparison &= Measured(l.Mean);
                if (Measured(l.Mean) && !WithinBlindSpot(EyeCode, l.X, l.Y))
                {
                    sensitivities.Add(l);
                }
            }
            Comparison = comparison;

            ZoomMax = Rings.Length - 1;
            for (int z = Rings.Length - 1; z >= 0; z--)
            {
                ZoomMax = Rings[z] >= maxEccentricity ? z : ZoomMax;
            }
            SorZoom = new int[Rings.Length][];
            for (int z = 0; z < Rings.Length; z++)
            {
                int inside = 0;
                foreach (EyeSuiteLocation l in Locations)
                {
                    inside += (double)l.X * l.X + (double)l.Y * l.Y <= (double)Rings[z] * Rings[z] ? 1 : 0;
                }
                SorZoom[z] = new[] { z, inside, z <= ZoomMax ? Rings[z] : 0 };
            }

            MSq = Quadrants(sensitivities, l => l.Mean);
            MS = MSq[0];

            MD = MD1 = LV = LV1 = CLV = SF = MDHfa = Missing;
            PsdHfa = Missing;
            MDq = new[] { Missing, Missing, Missing, Missing, Missing };
            ClusterMean = new int[12];
            ClusterCorrected = new int[12];
            SortDef = new int[0];
            if (!Comparison)
            {
                return;
            }

            ValidNormValues = true;
            SortDef = new int[Locations.Count];
            for (int i = 0; i < Locations.Count; i++)
            {
                int normal = Normal(Locations[i].X, Locations[i].Y);
                ValidNormValues &= normal > LowerLimit;
                SortDef[i] = normal - Locations[i].Mean;
            }
            Array.Sort(SortDef);
            NrDefects = SortDef.Length;
            DiffuseDefect = SortDef[(NrDefects - 1) / 4]; // the defect ranked at 25%, best first

            MDq = Quadrants(sensitivities, l => Normal(l.X, l.Y) - l.Mean);
            MD = MDq[0];
            MD1 = Mean(sensitivities, l => Normal(l.X, l.Y) - Phase1(l));
            LV = LossVariance(sensitivities, l => Normal(l.X, l.Y) - l.Mean, MD);
            LV1 = LossVariance(sensitivities, l => Normal(l.X, l.Y) - Phase1(l), MD1);
            LDc = MD == Missing ? 0 : Math.Max(0, MD - DiffuseDefect) / 10.0;

            double squares = 0;
            int pairs = 0;
            foreach (EyeSuiteLocation l in sensitivities)
            {
                if (Measured(l.Phase1) && Measured(l.Phase2))
                {
                    squares += Math.Pow(l.Phase1 - l.Phase2, 2);
                    pairs++;
                }
            }
            if (pairs > 0)
            {
                SF = Round(Math.Sqrt(squares / (2 * pairs)));
                CLV = LV == Missing ? Missing : Math.Max(0, LV - Round(SF * SF / 10.0));
            }

            var clusterSums = new int[12];
            var clusterCounts = new int[12];
            foreach (EyeSuiteLocation l in sensitivities)
            {
                if (Math.Abs(l.X) <= 300 && Math.Abs(l.Y) <= 300)
                {
                    int cluster = Cluster((EyeCode == 1 ? -l.X : l.X) / 10.0, l.Y / 10.0);
                    clusterSums[cluster] += Normal(l.X, l.Y) - l.Mean;
                    clusterCounts[cluster]++;
                }
            }
            for (int c = 1; c < 12; c++)
            {
                if (clusterCounts[c] > 0)
                {
                    ClusterMean[c] = Round((double)clusterSums[c] / clusterCounts[c]);
                    ClusterCorrected[c] = ClusterMean[c] - DiffuseDefect;
                }
            }

            if (input.ExamProgram >= 10000 && sensitivities.Count > 1)
            {
                HfaIndices(sensitivities);
            }
        }

        public EyeSuiteExamInput Exam { get; }
        public int EyeCode { get; }
        public IReadOnlyList<EyeSuiteLocation> Locations { get; }

        /// <summary>True when the exam has a normal model and every used location a measured value.</summary>
        public bool Comparison { get; }
        public bool ValidNormValues { get; }
        public bool ClusterPossible => Comparison && AllocationTable(Exam.ExamProgram) != null;
        public bool Fovea { get; }

        public int LowerLimit { get; }
        public int UpperLimit { get; }

        public int MS { get; }
        public int MD { get; }
        public int MD1 { get; }
        public int LV { get; }
        public int LV1 { get; }
        public int CLV { get; }
        public int SF { get; }
        public int RF { get; }
        public int RFP { get; }
        public int RFN { get; }

        /// <summary>HFA's weighted mean defect (tenths, positive for a loss) and pattern standard
        /// deviation (dB), for HFA programs only.</summary>
        public int MDHfa { get; private set; }
        public double PsdHfa { get; private set; }

        public int DiffuseDefect { get; }

        /// <summary>The local defect: the mean defect beyond the diffuse defect, in dB.</summary>
        public double LDc { get; }

        /// <summary>Quadrant means, [1] upper right to [4] lower right; [0] is the whole field.</summary>
        public int[] MSq { get; }
        public int[] MDq { get; }

        public int NrDefects { get; }

        /// <summary>Every used location's defect, best first.</summary>
        public int[] SortDef { get; }

        /// <summary>The mean defect and the mean defect less the diffuse defect of clusters 1 to 10.</summary>
        public int[] ClusterMean { get; }
        public int[] ClusterCorrected { get; }

        public int Absolute2Lt { get; }
        public int Relative2Lt { get; }
        public int Normal2Lt { get; }

        /// <summary>The smallest zoom ring that holds every used location.</summary>
        public int ZoomMax { get; }

        /// <summary>Per zoom ring: the ring, the locations inside it and its eccentricity (0 beyond <see cref="ZoomMax"/>).</summary>
        public int[][] SorZoom { get; }

        /// <summary>
        /// The age-corrected normal value at a location. The white model is the Octopus 201 normal
        /// (31.2 - 0.064 x age dB over the central field, -0.30 dB a degree; Calixto et al. 2006)
        /// taken at a mean eccentricity of 13 degrees; blue-yellow 10 dB lower and flicker (tenths
        /// of a Hz, -0.2 Hz a degree) are plain guesses. -999 without a normal model.
        /// </summary>
        public int Normal(int x, int y)
        {
            if (model == null)
            {
                return Missing;
            }
            double eccentricity = Math.Sqrt((double)x * x + (double)y * y) / 10.0;
            double value = model == EyeSuiteNormalModelKind.Flicker300 ? 350 - 2 * eccentricity
                : model == EyeSuiteNormalModelKind.BlueYellow300 ? 251 - 3 * eccentricity
                : 351 - 3 * eccentricity;
            return Math.Max(0, Round(value - 0.64 * age));
        }

        /// <summary>The mean defect in dB as the mode prints it: HFA's (negative for a loss) in HFA mode.</summary>
        public double MdDisplay(EyeSuiteRepresentationMode mode, bool od)
        {
            int md = od ? MD : MD1;
            if (mode == EyeSuiteRepresentationMode.Hfa)
            {
                return -(MDHfa == Missing ? md : MDHfa) / 10.0;
            }
            return md / 10.0;
        }

        /// <summary>The square root of the loss variance in dB; HFA's PSD in HFA mode where it exists.</summary>
        public double PsdDisplay(EyeSuiteRepresentationMode mode, bool od)
        {
            if (mode == EyeSuiteRepresentationMode.Hfa && PsdHfa != Missing)
            {
                return PsdHfa;
            }
            return Math.Sqrt((od ? LV : LV1) / 10.0);
        }

        public string ZoomLabel(int zoom)
        {
            return "0\u00B0 - " + (RingEccentricity(zoom) / 10).ToString(CultureInfo.InvariantCulture) + "\u00B0";
        }

        public static int RingEccentricity(int zoom)
        {
            return Rings[Math.Max(0, Math.Min(zoom, Rings.Length - 1))];
        }

        /// <summary>
        /// True inside the blind spot: the 7 x 9 degree ellipse 15 degrees temporal and 1 degree
        /// below the fixation the printouts draw. No eye but 0 (OD) and 1 (OS) has one.
        /// </summary>
        public static bool WithinBlindSpot(int eye, int x, int y)
        {
            if (eye != 0 && eye != 1)
            {
                return false;
            }
            double dx = (x - (eye == 1 ? -150 : 150)) / 35.0;
            double dy = (y + 10) / 45.0;
            return dx * dx + dy * dy <= 1;
        }

        /// <summary>
        /// The right eye's location table of the cluster and polar trends, one row per whole degree
        /// within 30 degrees: cluster (nearest cluster centre), x, y and the fibre's angle at the
        /// disc (180 temporal, 270 superior). The angle is the straight direction from the disc to
        /// the location, a plain stand-in for EyeSuite's nerve-fibre map. Null for other programs.
        /// </summary>
        public static short[,] AllocationTable(int program)
        {
            if (program != 14 && program != 20 && program != 10002 && program != 10025)
            {
                return null;
            }
            if (allocation == null)
            {
                var table = new short[61 * 61, 4];
                int row = 0;
                for (int y = 30; y >= -30; y--)
                {
                    for (int x = -30; x <= 30; x++, row++)
                    {
                        table[row, 0] = (short)Cluster(x, y);
                        table[row, 1] = (short)x;
                        table[row, 2] = (short)y;
                        table[row, 3] = (short)(Round(Math.Atan2(-y - 1.5, 15 - x) * 180 / Math.PI + 360) % 360);
                    }
                }
                allocation = table;
            }
            return allocation;
        }

        private void HfaIndices(List<EyeSuiteLocation> sensitivities)
        {
            double weights = 0, weighted = 0, variances = 0;
            foreach (EyeSuiteLocation l in sensitivities)
            {
                double sigma = Sigma(l);
                weights += 1 / (sigma * sigma);
                weighted += (Normal(l.X, l.Y) - l.Mean) / (sigma * sigma);
                variances += sigma * sigma;
            }
            double md = weighted / weights;
            double spread = 0;
            foreach (EyeSuiteLocation l in sensitivities)
            {
                double sigma = Sigma(l);
                spread += Math.Pow(Normal(l.X, l.Y) - l.Mean - md, 2) / (sigma * sigma);
            }
            MDHfa = Round(md);
            PsdHfa = Math.Sqrt(variances / sensitivities.Count * spread / (sensitivities.Count - 1)) / 10.0;
        }

        private static double Sigma(EyeSuiteLocation l)
        {
            return 10 * EyeSuiteReferenceTables.Spread(Math.Sqrt((double)l.X * l.X + (double)l.Y * l.Y) / 10.0);
        }

        private int Phase1(EyeSuiteLocation l)
        {
            return l.Phase1 < 0 ? l.Mean : Math.Max(LowerLimit, Math.Min(UpperLimit, l.Phase1));
        }

        private static int Cluster(double x, double y)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int c = 0; c < ClusterX.Length; c++)
            {
                double distance = Math.Pow(x - ClusterX[c], 2) + Math.Pow(y - ClusterY[c], 2);
                if (distance < bestDistance)
                {
                    best = c;
                    bestDistance = distance;
                }
            }
            return best + 1;
        }

        private static int[] Quadrants(List<EyeSuiteLocation> locations, Func<EyeSuiteLocation, int> value)
        {
            var result = new int[5];
            result[0] = Mean(locations, value);
            for (int q = 1; q <= 4; q++)
            {
                int quadrant = q;
                result[q] = Mean(locations.FindAll(l => Quadrant(l) == quadrant), value);
            }
            return result;
        }

        private static int Quadrant(EyeSuiteLocation l)
        {
            if (l.X == 0 || l.Y == 0)
            {
                return 0;
            }
            return l.Y > 0 ? (l.X > 0 ? 1 : 2) : (l.X < 0 ? 3 : 4);
        }

        private static int Mean(List<EyeSuiteLocation> locations, Func<EyeSuiteLocation, int> value)
        {
            if (locations.Count == 0)
            {
                return Missing;
            }
            double sum = 0;
            foreach (EyeSuiteLocation l in locations)
            {
                sum += value(l);
            }
            return Round(sum / locations.Count);
        }

        private static int LossVariance(List<EyeSuiteLocation> locations, Func<EyeSuiteLocation, int> defect, int mean)
        {
            if (locations.Count < 2)
            {
                return Missing;
            }
            double sum = 0;
            foreach (EyeSuiteLocation l in locations)
            {
                sum += Math.Pow(defect(l) - mean, 2);
            }
            return Round(sum / (locations.Count - 1) / 10.0);
        }

        private static int Percent(int answers, int trials)
        {
            return trials > 0 ? Round(1000.0 * answers / trials) : 0;
        }

        /// <summary>A measured value, not a missing value (-1) or a 2LT symbol (1000, 1010, 1020).</summary>
        private static bool Measured(int value)
        {
            return value >= 0 && value < 1000;
        }

        private static int Round(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }
    }
}
