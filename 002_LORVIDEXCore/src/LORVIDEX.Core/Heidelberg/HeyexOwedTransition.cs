namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// A decision transition note the ledger recorded, to be handed to a call site (TB-ING.8).
    /// <para>
    /// No wall clock here: the timestamp is the ledger's own UTC ticks, as handed to `Record`.
    /// </para>
    /// </summary>
    public sealed class HeyexOwedTransition
    {
        public HeyexOwedTransition(int sid, HeyexOwedChange change, string reason, int attempts,
                                   long owedSinceUtcTicks, long utcTicks)
        {
            Sid = sid;
            Change = change;
            Reason = reason ?? string.Empty;
            Attempts = attempts;
            OwedSinceUtcTicks = owedSinceUtcTicks;
            UtcTicks = utcTicks;
        }

        /// <summary>The SID whose decision transition this is.</summary>
        public int Sid { get; }

        /// <summary>What happened to it.</summary>
        public HeyexOwedChange Change { get; }

        /// <summary>The owed reason, as of the transition.</summary>
        public string Reason { get; }

        /// <summary>Unsuccessful attempts recorded on the owed row (TB-ING.18).</summary>
        public int Attempts { get; }

        /// <summary>UTC tick of the SID's first owed decision in this owed spell.</summary>
        public long OwedSinceUtcTicks { get; }

        /// <summary>UTC tick the transition was recorded at.</summary>
        public long UtcTicks { get; }
    }
}
