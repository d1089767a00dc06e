namespace LORVIDEX.Core.Heidelberg
{
    public static partial class HeyexSettlePolicy
    {
        /// <summary>True when the settle state says HEYEX is still writing the scan (not ready, and not given up on).</summary>
        public static bool IsReportedDynamic(HeyexSettleState state)
        {
            return state != HeyexSettleState.Ready && state != HeyexSettleState.Expired;
        }
    }
}
