/*
 * Holds the counters of one stage of an exam, such as its phase and stage numbers and its
 * catch-trial tallies.
 */
namespace LORVIDEX.Core.EyeSuite
{
    public sealed class EyeSuiteStage
    {
        internal EyeSuiteStage()
        {
        }

        public int PhaseNumber { get; private set; }

        public int StageNumber { get; private set; }

        public int PositiveCatchTrials { get; private set; }

        public int PositiveCatchTrialAnswers { get; private set; }

        public int NegativeCatchTrials { get; private set; }

        public int NegativeCatchTrialAnswers { get; private set; }

        /// <summary>
        /// All six fields are required. A missing or non-integer field throws
        /// EyeSuiteFormatException, which makes the whole exam decode fail.
        /// </summary>
        internal static EyeSuiteStage From(JavaObject o)
        {
            return new EyeSuiteStage
            {
                NegativeCatchTrialAnswers = EyeSuiteFields.Int(o, "nrNegAnswer"),
                NegativeCatchTrials = EyeSuiteFields.Int(o, "nrNegCt"),
                PositiveCatchTrialAnswers = EyeSuiteFields.Int(o, "nrPosAnswer"),
                PositiveCatchTrials = EyeSuiteFields.Int(o, "nrPosCt"),
                PhaseNumber = EyeSuiteFields.Int(o, "phaseNr"),
                StageNumber = EyeSuiteFields.Int(o, "stageNr")
            };
        }
    }
}
