namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>How long the Optos cards wait before showing that a read is still running.</summary>
    public static class OptosLocalCodingRules
    {
        /// <summary>A read that answers within this many milliseconds never shows the busy line.</summary>
        public const int BusyShowAfterMs = 400;

        /// <summary>A card that already shows figures keeps them at most this many milliseconds before the busy line.</summary>
        public const int BusyCardMaxMs = 1500;
    }
}
