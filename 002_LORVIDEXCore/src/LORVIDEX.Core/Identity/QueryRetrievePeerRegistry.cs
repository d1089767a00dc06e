namespace LORVIDEX.Core.Identity
{
    /// <summary>
    /// An application entity registered on the local Unified network, used to
    /// authorize inbound Query/Retrieve callers and to resolve C-MOVE destinations.
    /// Host may be empty when a registration has no resolvable host.
    /// </summary>
    public sealed class QueryRetrievePeer
    {
        public QueryRetrievePeer(string aeTitle, bool isEnabled, bool isMarkedOffline = false, string host = null)
        {
            AeTitle = aeTitle;
            IsEnabled = isEnabled;
            IsMarkedOffline = isMarkedOffline;
            Host = host;
        }

        public string AeTitle { get; }
        public string Host { get; }
        public bool IsEnabled { get; }
        public bool IsMarkedOffline { get; }
    }
}
