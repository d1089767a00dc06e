namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>The arbitration's answer, expressed without ledger rows or catalogue series.</summary>
    public sealed class HeyexTwinDecision
    {
        /// <summary>Builds one decision.</summary>
        public HeyexTwinDecision(HeyexTwinOutcome outcome, int twinOfSid, string why)
        {
            Outcome = outcome;
            TwinOfSid = twinOfSid;
            Why = why ?? string.Empty;
        }

        /// <summary>The decision.</summary>
        public HeyexTwinOutcome Outcome { get; private set; }

        /// <summary>The owning catalogue sid for TwinOfConverted; 0 otherwise.</summary>
        public int TwinOfSid { get; private set; }

        /// <summary>The recorded reason; never null.</summary>
        public string Why { get; private set; }
    }
}
