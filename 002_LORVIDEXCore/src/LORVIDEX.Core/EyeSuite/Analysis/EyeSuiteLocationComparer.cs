/*
 * Holds one tested location of an examination as an immutable value. The constructor sets six
 * integers (X, Y, Mean, Phase1, Phase2, Stage), which are then read back through get-only
 * properties.
 */
namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// One tested location of an examination.
    /// </summary>
    public struct EyeSuiteLocation
    {
        public EyeSuiteLocation(int x, int y, int mean, int phase1, int phase2, int stage)
        {
            X = x;
            Y = y;
            Mean = mean;
            Phase1 = phase1;
            Phase2 = phase2;
            Stage = stage;
        }

        public int X { get; }

        public int Y { get; }

        public int Mean { get; }

        public int Phase1 { get; }

        public int Phase2 { get; }

        public int Stage { get; }
    }
}
