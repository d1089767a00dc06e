/*
 * Verdicts while waiting on enrollment: not waiting, check now, skip, or expired.
 */
namespace LORVIDEX.Core.Edc
{
    public enum TrialKitEnrollmentWaitVerdict
    {
        NotWaiting,

        CheckNow,

        Skip,

        Expired
    }
}
