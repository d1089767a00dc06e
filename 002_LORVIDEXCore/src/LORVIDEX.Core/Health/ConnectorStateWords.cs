namespace LORVIDEX.Core.Health
{
    /// <summary>
    /// The spoken-words contract for one connector's state. Every evidence hop that
    /// carries a connector state must say it in exactly these five words, and the app
    /// adapter converts each to plain English before it is shown — states must not
    /// disappear as codes in transit.
    /// </summary>
    public static class ConnectorStateWords
    {
        /// <summary>Counting the images already on disk before fetching.</summary>
        public const string Counting = "counting";

        /// <summary>Actively fetching/downloading images right now.</summary>
        public const string Importing = "importing";

        /// <summary>Deliberately held off so live imaging keeps priority.</summary>
        public const string Paused = "paused";

        /// <summary>The connector has finished its finite backlog.</summary>
        public const string Done = "done";

        /// <summary>The connector cannot say what it is doing (e.g. the source
        /// drive or tool cannot answer).</summary>
        public const string CantTell = "can't tell";
    }
}
