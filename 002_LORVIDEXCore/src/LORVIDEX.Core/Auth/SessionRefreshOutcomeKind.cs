namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// Why one shared silent-refresh attempt ended, detailed enough that a caller can
    /// tell "nothing was stored" from "the sign-in was rejected".
    /// </summary>
    public enum SessionRefreshOutcomeKind
    {
        /// <summary>A brokered refresh succeeded and an authenticated session is configured.</summary>
        Succeeded,

        /// <summary>No refresh token was stored; nothing was contacted.</summary>
        NoRefreshToken,

        /// <summary>The brokered exchange rejected the refresh token; the stored one was cleared.</summary>
        Rejected,

        /// <summary>
        /// The broker or authorization server failed for another reason or threw. The stored
        /// refresh token is kept; the next automatic cycle retries.
        /// </summary>
        TransientError,

        /// <summary>The refresh returned an access token but the resulting state is not a complete session.</summary>
        IncompleteState,

        /// <summary>
        /// The stored refresh token could not be read at all. No session was determined and
        /// nothing was rejected, so the caller must not clear the remembered sign-in.
        /// </summary>
        VaultUnavailable
    }
}
