using System;
using System.Text;
using LORVIDEX.Core.Auth;
using Xunit;

namespace LORVIDEX.Tests.Core
{
    public class AuthTests
    {
        static readonly DateTime Now = new DateTime(2026, 3, 10, 9, 0, 0, DateTimeKind.Utc);

        static string Part(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string Jwt(string payloadJson) { return Part("{\"alg\":\"RS256\"}") + "." + Part(payloadJson) + ".c2ln"; }

        static long Unix(DateTime utc) { return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // The agent reads the access token's expiry from the JWT; the refresh is planned five minutes before it.
        [Fact]
        public void RefreshIsPlannedAheadOfTheTokensOwnExpiry()
        {
            string token = Jwt("{\"sub\":\"auth0|x\",\"exp\":" + Unix(Now.AddHours(1)) + ".0,\"scope\":\"openid\"}");

            DateTime expires;
            Assert.True(JwtClaims.TryGetExpirationUtc(token, out expires));
            Assert.Equal(Now.AddHours(1), expires);
            Assert.Equal(TimeSpan.FromMinutes(55), TokenRefreshPlanner.GetDelayUntilRefresh(expires, Now));
            Assert.False(AuthExpiryRules.JwtHasExpired(token, Now));
            Assert.Equal(TimeSpan.FromMinutes(15), TokenRefreshPlanner.GetTransientRetryDelay(7));
        }

        // An expired token counts as expired and is refreshed at the floor delay, a far-off expiry is re-checked
        // at the ceiling, and a token whose expiry cannot be read (damaged, or no exp) yields none.
        [Theory]
        [InlineData("expired")]
        [InlineData("far")]
        [InlineData("damaged")]
        [InlineData("no-exp")]
        public void ExpiredFarOrUnreadableTokens(string kind)
        {
            string token = kind == "expired" ? Jwt("{\"exp\":" + Unix(Now.AddMinutes(-1)) + "}")
                : kind == "far" ? Jwt("{\"exp\":" + Unix(Now.AddDays(30)) + "}")
                : kind == "damaged" ? "eyJhbGciOi.%%%.x"
                : Jwt("{\"sub\":\"x\",\"typ\":\"expiry\"}");

            DateTime expires;
            bool read = JwtClaims.TryGetExpirationUtc(token, out expires);

            Assert.Equal(kind == "expired" || kind == "far", read);
            if (kind == "expired")
            {
                Assert.True(AuthExpiryRules.JwtHasExpired(token, Now));
                Assert.Equal(TokenRefreshPlanner.MinimumDelay, TokenRefreshPlanner.GetDelayUntilRefresh(expires, Now));
            }
            if (kind == "far")
                Assert.Equal(TokenRefreshPlanner.MaximumDelay, TokenRefreshPlanner.GetDelayUntilRefresh(expires, Now));
        }
    }
}
