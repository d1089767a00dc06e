namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>What each pause lets through: history always waits; an office not confirmed stops today's exams too.</summary>
    public static class EyeSuiteSendLock
    {
        /// <summary>True when the pause holds today's exams as well as history.</summary>
        public static bool PausesToday(EyeSuitePauseReason pause)
        {
            return pause == EyeSuitePauseReason.AnotherOffice || pause == EyeSuitePauseReason.NotConfirmed;
        }

        /// <summary>A person's Send now goes through every pause except the office ones.</summary>
        public static bool AllowsManualSend(EyeSuitePauseReason pause)
        {
            return !PausesToday(pause);
        }

        /// <summary>What sending the history again skips, trends named when they are on.</summary>
        public static string SkippedWords(bool trendsOn)
        {
            return trendsOn
                ? "printouts and trends already in DradeZa are skipped"
                : "printouts already in DradeZa are skipped";
        }
    }
}
