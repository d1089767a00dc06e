/*
 * Turns a failed API call into text for the user. HostLabel reduces the configured base address to
 * its scheme, host and any non-default port. Headline gives a short title for each failure kind.
 * Describe builds one sentence from the host, the name of what was loading, and an optional status
 * code and reason. Every free-text input passes through Tidy, so it arrives as a single line of
 * bounded length or as null when blank, and Noun puts "data" in place of a blank name. The methods
 * keep no state and can be called in any order.
 */
using System;

namespace LORVIDEX.Core.Diagnostics
{
    public static class ApiEndpointFailure
    {
        public const string ApiDisplayName = "DradeZa API";
        public const string MissingAddressLabel = "(no API address configured)";

        public static string HostLabel(string apiBaseAddress)
        {
            if (string.IsNullOrWhiteSpace(apiBaseAddress))
            {
                return MissingAddressLabel;
            }
            Uri uri;
            if (!Uri.TryCreate(apiBaseAddress.Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
            {
                return apiBaseAddress.Trim();
            }
            return uri.IsDefaultPort
                ? uri.Scheme + "://" + uri.Host
                : uri.Scheme + "://" + uri.Host + ":" + uri.Port;
        }

        /// <summary>
        /// Only EmptyResult and the default branch put the noun into the title; the other kinds
        /// name the failure without saying what was loading.
        /// </summary>
        public static string Headline(ApiEndpointFailureKind kind, string whatWasLoading)
        {
            var noun = Noun(whatWasLoading);
            switch (kind)
            {
                case ApiEndpointFailureKind.Unreachable:
                    return "Can't reach the DradeZa API";
                case ApiEndpointFailureKind.HttpError:
                    return "The DradeZa API refused the request";
                case ApiEndpointFailureKind.UnusableBody:
                    return "Unexpected reply from the DradeZa API";
                case ApiEndpointFailureKind.EmptyResult:
                    return "No " + noun + " set up for this account";
                default:
                    return "Couldn't load " + noun;
            }
        }

        /// <summary>
        /// statusCode matters only for HttpError. The tidied reason becomes a parenthesized tail
        /// for Unreachable and UnusableBody, becomes part of the status label for HttpError, and is
        /// dropped for EmptyResult and the default branch.
        /// </summary>
        public static string Describe(ApiEndpointFailureKind kind, string apiBaseAddress, string whatWasLoading,
            int statusCode = 0, string reason = null)
        {
            var host = HostLabel(apiBaseAddress);
            var noun = Noun(whatWasLoading);
            var detail = Tidy(reason);
            switch (kind)
            {
                case ApiEndpointFailureKind.Unreachable:
                    return "Couldn't reach the DradeZa API at " + host + " — " + noun + " unavailable."
                        + (detail == null ? string.Empty : " (" + detail + ")");
                case ApiEndpointFailureKind.HttpError:
                    return "The DradeZa API at " + host + " answered " + StatusLabel(statusCode, detail) + " — " + noun + " unavailable.";
                case ApiEndpointFailureKind.UnusableBody:
                    return "The DradeZa API at " + host + " sent back something we couldn't read — " + noun + " unavailable."
                        + (detail == null ? string.Empty : " (" + detail + ")");
                case ApiEndpointFailureKind.EmptyResult:
                    return "The DradeZa API at " + host + " has no " + noun + " set up for this account.";
                default:
                    return "Couldn't load " + noun + " from the DradeZa API at " + host + ".";
            }
        }

        /// <summary>
        /// The bounded, single-line form of a detail value, for a caller that keeps the plain label/value
        /// result next to the friendly explanation.
        /// </summary>
        public static string ShortDetail(string value)
        {
            return Tidy(value);
        }

        private static string StatusLabel(int statusCode, string reason)
        {
            // A zero or negative code means no HTTP status is known, so the text reads "an error"
            // or "an error (reason)"; with 503 and "Service Unavailable" the result is "503
            // Service Unavailable".
            if (statusCode <= 0)
            {
                return reason == null ? "an error" : "an error (" + reason + ")";
            }
            return reason == null ? statusCode.ToString() : statusCode + " " + reason;
        }

        private static string Noun(string whatWasLoading)
        {
            return Tidy(whatWasLoading) ?? "data";
        }

        /// <summary>Bounded single-line text for the detail tail.</summary>
        private static string Tidy(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // Line breaks become spaces first, so a multi-line exception message still fits into
            // one sentence; tabs are left as they are.
            var singleLine = value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // A single Replace pass turns three spaces into two, so the loop repeats until no
            // double space is left.
            while (singleLine.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                singleLine = singleLine.Replace("  ", " ");
            }
            if (singleLine.Length == 0)
            {
                return null;
            }
            // The text is cut at 160 characters, and trailing blanks are trimmed before the
            // ellipsis is added, so the result is at most 161 characters long.
            return singleLine.Length <= 160 ? singleLine : singleLine.Substring(0, 160).TrimEnd() + "…";
        }
    }
}
