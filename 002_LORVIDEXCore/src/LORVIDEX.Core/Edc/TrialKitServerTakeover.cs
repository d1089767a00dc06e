/*
 * A plain data record holding an intent's takeover time, who took it over, the visit name and the
 * server intent id.
 */
using System;

namespace LORVIDEX.Core.Edc
{
    public sealed class TrialKitServerTakeover
    {
        public string IntentId { get; set; }
        public DateTime TakenOverUtc { get; set; }
        public string By { get; set; }
        public string VisitName { get; set; }
        public string ServerIntentId { get; set; }
    }
}
