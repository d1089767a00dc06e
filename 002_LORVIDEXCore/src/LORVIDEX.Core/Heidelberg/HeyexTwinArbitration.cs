namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The ledger's twin outcome in domain words.
    /// </summary>
    public enum HeyexTwinOutcome
    {
        /// <summary>No fingerprinted ledger row carries this series' StudyInstanceUID.</summary>
        NotTwin,
        /// <summary>First row to carry the UID; this series is the study this pass converts.</summary>
        First,
        /// <summary>Fingerprint-confirmed re-entry of this series' own catalogue row.</summary>
        SameSeries,
        /// <summary>A different catalogue series already owns the export.</summary>
        TwinOfConverted
    }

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
