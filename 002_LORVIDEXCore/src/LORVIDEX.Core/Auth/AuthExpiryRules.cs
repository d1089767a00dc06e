/*
 * Decides whether a set of session tokens counts as expired, taking the per-token expiry test as a
 * delegate; JwtHasExpired is one such test, built on JwtClaims.
 */
using System;

namespace LORVIDEX.Core.Auth
{
    public sealed class AuthSessionTokens
    {
        public AuthSessionTokens(string apiToken, string mobileServiceToken, string identityToken)
        {
            ApiToken = apiToken;
            MobileServiceToken = mobileServiceToken;
            IdentityToken = identityToken;
        }

        public string ApiToken { get; private set; }
        public string MobileServiceToken { get; private set; }
        public string IdentityToken { get; private set; }
    }

    public static class AuthExpiryRules
    {
        public static bool HasAuthenticationExpired(AuthSessionTokens tokens, Func<string, bool> tokenHasExpired)
        {
            if (tokenHasExpired == null)
                throw new ArgumentNullException("tokenHasExpired");
            // The delegate is checked first, so a null delegate throws even when tokens is null;
            // null tokens count as expired.
            if (tokens == null)
                return true;
            // This short-circuits on the first expired token, and the delegate is never called for
            // a blank token.
            return HasExpiredToken(tokens.ApiToken, tokenHasExpired) ||
                HasExpiredToken(tokens.MobileServiceToken, tokenHasExpired) ||
                HasExpiredToken(tokens.IdentityToken, tokenHasExpired);
        }

        public static bool HasExpiredToken(string token, Func<string, bool> tokenHasExpired)
        {
            if (tokenHasExpired == null)
                throw new ArgumentNullException("tokenHasExpired");
            return string.IsNullOrWhiteSpace(token) || tokenHasExpired(token);
        }

        public static bool JwtHasExpired(string jwt, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(jwt))
                return true;
            DateTime expirationUtc;
            // When exp cannot be read this returns false, so the token is reported as not expired;
            // an expiry exactly equal to nowUtc counts as expired.
            return JwtClaims.TryGetExpirationUtc(jwt, out expirationUtc) && expirationUtc <= nowUtc;
        }
    }
}
