namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>What a search for the HEYEX server came to, as its outcome is classified.</summary>
    public interface IHeyexServerFindOutcome
    {
        bool Cancelled { get; }
        bool NoPrivateNetwork { get; }
        bool SweepSkipped { get; }
        bool NoFileSystemAccess { get; }
        bool Swept { get; }
        int RankedCount { get; }
    }

    public static partial class HeyexServerDiscovery
    {
        /// <summary>
        /// One word for a search's outcome, for the records: "cancelled", "no-network", "too-large", "no-file-access",
        /// "found", "none-swept" (the network was searched and nothing found) or "none-by-name".
        /// </summary>
        public static string ClassifyOutcome(IHeyexServerFindOutcome result)
        {
            if (result == null) return "none-by-name";
            if (result.Cancelled) return "cancelled";
            if (result.NoPrivateNetwork) return "no-network";
            if (result.RankedCount > 0) return "found";
            if (result.NoFileSystemAccess) return "no-file-access";
            if (result.SweepSkipped) return "too-large";
            return result.Swept ? "none-swept" : "none-by-name";
        }
    }
}
