namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// The published authentication state.
    /// </summary>
    public enum SessionAuthState
    {
        /// <summary>A silent refresh is underway.</summary>
        Restoring,

        /// <summary>A usable session exists; authentication UI may unlock.</summary>
        Authenticated,

        /// <summary>No session and an interactive sign-in is required.</summary>
        SignInRequired,

        /// <summary>No usable session yet, but the stored sign-in is kept and a later cycle retries.</summary>
        WaitingForNetwork
    }
}
