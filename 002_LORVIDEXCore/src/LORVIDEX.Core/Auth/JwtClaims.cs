/*
 * Extracts the exp claim from a JWT by base64url-decoding the payload segment and scanning its
 * text for a numeric property.
 */
using System;
using System.Text;

namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// Reads a small set of claims from a JWT WITHOUT verifying the signature.
    /// </summary>
    public static class JwtClaims
    {
        /// <summary>
        /// Unix epoch in UTC; exp is read as whole seconds after this instant.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the exp claim of a JSON Web Token as a UTC <see cref="DateTime"/>. Returns <c>false</c> if it cannot be determined.
        /// </summary>
        /// <param name="jwt">A JSON Web Token.</param>
        public static bool TryGetExpirationUtc(string jwt, out DateTime expirationUtc)
        {
            expirationUtc = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(jwt))
                return false;
            // Any exception here, such as a payload that is not valid base64 or an exp too large
            // for AddSeconds, is caught and reported as false.
            try
            {
                // Only the second dot-separated segment, the payload, is read; the header and
                // signature are never examined.
                string[] parts = jwt.Split('.');
                if (parts.Length < 2)
                    return false;
                long expSeconds;
                if (!TryReadNumberProperty(DecodeBase64Url(parts[1]), "exp", out expSeconds))
                    return false;
                expirationUtc = Epoch.AddSeconds(expSeconds);
                return true;
            }
            catch
            {
                return false;
            }
        }

        static string DecodeBase64Url(string value)
        {
            // Maps base64url to standard base64 and pads to a multiple of four. A 6-character
            // segment becomes (6+3)/4*4 = 8 characters with two '=' added; a 5-character segment
            // also pads to 8 but is not valid base64, so it throws.
            byte[] raw = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight(4 * ((value.Length + 3) / 4), '='));
            return Encoding.UTF8.GetString(raw, 0, raw.Length);
        }

        /// <summary>
        /// Plain text search rather than a JSON parser: it takes the first occurrence of the quoted
        /// name anywhere in the text. After the colon it reads only digits and dots, so a value of
        /// 1700.9 gives 1700, while a negative or quoted value yields nothing and returns false.
        /// </summary>
        static bool TryReadNumberProperty(string json, string propertyName, out long value)
        {
            value = 0;
            string quoted = "\"" + propertyName + "\"";
            int keyIndex = json.IndexOf(quoted, StringComparison.Ordinal);
            if (keyIndex < 0)
                return false;
            int colonIndex = json.IndexOf(':', keyIndex + quoted.Length);
            if (colonIndex < 0)
                return false;
            int start = colonIndex + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start]))
                start++;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '.'))
                end++;
            if (end == start)
                return false;
            string text = json.Substring(start, end - start);
            int decimalIndex = text.IndexOf('.');
            if (decimalIndex >= 0)
                text = text.Substring(0, decimalIndex);
            return long.TryParse(text, out value);
        }
    }
}
