using System.Text;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// Decides the single user-facing sentence for a TrialKit push run. The enrollment-wait
    /// row count decides whether the success wording may be used. Pure string logic, so it
    /// is unit-testable.
    /// </summary>
    /// <remarks>
    /// All confirmed with nothing waiting keeps the plain success sentence; a run with only
    /// confirmed and waiting images names the waiting ones; everything else reports every
    /// outcome of the run in one sentence, followed by the diagnosis or the first error.
    /// </remarks>
    public static class TrialKitPushSummaryText
    {
        /// <summary>Explanation appended for images held for enrollment.</summary>
        public const string WaitingTail = "they send themselves once the study team enrolls the participant in TrialKit; nothing to do here";

        public static string Describe(int verified, int unverified, int failed, int waitingForEnrollment, string diagnosisMessage, string firstError)
        {
            if (failed == 0 && unverified == 0 && waitingForEnrollment == 0)
            {
                return "TrialKit sync: " + verified + " image(s) sent and confirmed in TrialKit.";
            }
            if (failed == 0 && unverified == 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("TrialKit sync: ");
                if (verified > 0)
                {
                    sb.Append(verified).Append(" confirmed; ");
                }
                sb.Append(waitingForEnrollment).Append(waitingForEnrollment == 1 ? " photo is" : " photos are")
                    .Append(" waiting for enrollment — ").Append(WaitingTail).Append(".");
                return sb.ToString();
            }
            StringBuilder full = new StringBuilder();
            full.Append("TrialKit sync: ").Append(verified).Append(" confirmed, ")
                .Append(unverified).Append(" sent but not confirmed, ").Append(failed).Append(" failed");
            if (waitingForEnrollment > 0)
            {
                full.Append(", ").Append(waitingForEnrollment).Append(" waiting for enrollment");
            }
            full.Append(".");
            if (!string.IsNullOrEmpty(diagnosisMessage))
            {
                full.Append(" ").Append(diagnosisMessage);
            }
            else if (!string.IsNullOrEmpty(firstError))
            {
                full.Append(" First error: ").Append(firstError);
            }
            return full.ToString();
        }
    }
}
