/*
 * Builds the banner text for the local DICOM listener. When it is listening, the text is a fixed
 * description. Otherwise the message and details are merged into deduplicated sentences, with a
 * fallback when both are blank. A hint to change or free the port is appended when either raw text
 * contains a known port-in-use phrase.
 */
using System;

namespace LORVIDEX.Core.Connections
{
    public static class LocalListenerBannerText
    {
        /// <summary>
        /// Returned unchanged whenever isListening is true; message, details and port are ignored
        /// in that case.
        /// </summary>
        public const string HealthyDescription = "This workstation is the DradeZa local DICOM server (SCP). It accepts inbound C-STORE from trusted modalities.";

        public const string NoReasonReported = "The DradeZa DICOM server is not running. No reason has been reported yet.";

        public static string Build(bool isListening, string message, string details, int port)
        {
            if (isListening)
                return HealthyDescription;
            var reason = JoinSentences(message, details);
            if (string.IsNullOrWhiteSpace(reason))
                reason = NoReasonReported;
            // The check looks at the raw message and details, not the merged reason. When both are
            // blank, no signal can match, so the fallback text never gets the hint.
            if (IsPortInUse(message, details))
                reason += " " + PortInUseHint(port);
            return reason;
        }

        public static bool IsPortInUse(string message, string details)
        {
            return ContainsAnySignal(message) || ContainsAnySignal(details);
        }

        public static string PortInUseHint(int port)
        {
            // A port of zero or below is treated as unknown, and the hint then says "This port".
            var label = port > 0
                ? "Port " + port.ToString()
                : "This port";
            return label
                + " is being used by another program on this PC. Pick a different port under Config > DICOM > Port, or close the other program, then press Restart.";
        }

        private static bool ContainsAnySignal(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            foreach (var signal in PortInUseSignals)
            {
                // The match is a case-insensitive substring search, so a signal anywhere inside a
                // longer error text counts. The numeric entry matches any text that contains those
                // digits.
                if (text.IndexOf(signal, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static readonly string[] PortInUseSignals = new[]
        {
            "already in use",
            "Only one usage of each socket address",
            "AddressAlreadyInUse",
            "EADDRINUSE",
            "10048"
        };

        private static string JoinSentences(string first, string second)
        {
            var firstText = Sentence(first);
            var secondText = Sentence(second);
            // A blank part is dropped, so a single non-blank part is returned on its own.
            if (firstText == null)
                return secondText;
            if (secondText == null)
                return firstText;
            if (string.Equals(firstText, secondText, StringComparison.OrdinalIgnoreCase))
                return firstText;
            // If the details, without their trailing period, already appear in the message, only
            // the message is kept. Example: the message "Bind failed: address already in use" and
            // the details "address already in use." give just "Bind failed: address already in
            // use.".
            if (firstText.IndexOf(secondText.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) >= 0)
                return firstText;
            return firstText + " " + secondText;
        }

        /// <summary>
        /// Returns null for blank text so that JoinSentences can tell a missing part apart.
        /// Otherwise it trims the text and adds a period unless it already ends in '.', '!' or '?'.
        /// </summary>
        private static string Sentence(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var trimmed = text.Trim();
            var last = trimmed[trimmed.Length - 1];
            if (last != '.' && last != '!' && last != '?')
                return trimmed + ".";
            return trimmed;
        }
    }
}
