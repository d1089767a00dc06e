/*
 * Reads the exp claim from a JWT payload to tell whether a token has expired or expires within a
 * margin; TryGetExpirationUtc does the decoding and both checks build on it. A blank token counts
 * as expired, while a token whose expiry can't be read counts as not expiring.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace Auth0.SDK
{
    public class TokenValidator
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static bool HasExpired(string jwt)
        {
            if (string.IsNullOrWhiteSpace(jwt))
            {
                return true;
            }
            return TryGetExpirationUtc(jwt, out DateTime expirationUtc) && expirationUtc <= DateTime.UtcNow;
        }

        public static bool ExpiresWithin(string jwt, TimeSpan buffer)
        {
            if (string.IsNullOrWhiteSpace(jwt))
            {
                return true;
            }
            if (TryGetExpirationUtc(jwt, out DateTime expirationUtc))
            {
                return expirationUtc <= DateTime.UtcNow.Add(buffer);
            }
            return false;
        }

        public static bool TryGetExpirationUtc(string jwt, out DateTime expirationUtc)
        {
            expirationUtc = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(jwt))
            {
                return false;
            }
            try
            {
                // Empty segments are dropped, so a token with an empty third segment fails the
                // three-part check and is logged as a parse failure.
                string[] jwtEnc = jwt.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                if (jwtEnc.Length != 3)
                {
                    throw new ArgumentException("jwt is not well formed. Check http://jwt.io");
                }
                string token = jwtEnc[1];
                // Converts base64url to standard Base64 and pads to a multiple of four, so a
                // 10-character segment becomes 12 with two '=' added.
                token = token.Replace('-', '+')
                             .Replace('_', '/')
                             .PadRight(4 * ((token.Length + 3) / 4), '=');
                byte[] jwtData = Convert.FromBase64String(token);
                string jwtPayload = Encoding.UTF8.GetString(jwtData, 0, jwtData.Length);
                var payloadJson = JObject.Parse(jwtPayload);
                // exp is taken as seconds after the Unix epoch in UTC. A missing exp returns false
                // without logging, while a non-numeric one throws here and is logged.
                if (payloadJson.TryGetValue("exp", out JToken exp))
                {
                    double seconds = exp.Value<double>();
                    expirationUtc = Epoch.AddSeconds(seconds);
                    return true;
                }
            }
            catch (Exception ex)
            {
                AlbeRo.App.LogSlack("Failed to parse JWT", exception: ex, emojiCode: ":bangbang:");
                AlbeRo.App.LogTelemetry("Failed to parse JWT", ex);
            }
            return false;
        }
    }
}
