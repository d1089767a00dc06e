namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// What a lookup of the remembered sign-in found. A read that could not happen is kept
    /// apart from one that found nothing, because the two are answered differently.
    /// </summary>
    public enum RefreshTokenReadStatus
    {
        /// <summary>The keyed store answered with a sign-in to continue with.</summary>
        Found,

        /// <summary>The store answered, and there is no sign-in in it.</summary>
        NothingStored,

        /// <summary>
        /// The store could not be read at all. The sign-in may still be there; this is not
        /// treated as a rejected refresh or as nothing to sign in with.
        /// </summary>
        Unavailable
    }
}
