using System;

namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// Pure rules for session-token configuration so no platform re-derives or silently substitutes them.
    /// </summary>
    public static class SessionConfigurationRules
    {
        /// <summary>
        /// The audit-log text that marks a delegation request the client does not send.
        /// </summary>
        public const string DelegationRemovedBreadcrumb = "Auth delegation skipped (LEG-33)";

        public const string MissingIdentityTokenMessage = "Auth0 did not return an identity token.";

        /// <summary>
        /// The token sent as <c>mobileServiceAuthenticationToken</c>: the identity token itself.
        /// Throws when the identity token is null or blank.
        /// </summary>
        public static string ResolveMobileServiceToken(string identityToken)
        {
            if (string.IsNullOrWhiteSpace(identityToken))
                throw new InvalidOperationException(MissingIdentityTokenMessage);
            return identityToken;
        }
    }
}
