using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Connectors
{
    /// <summary>Makes a connector's text fit for the support log: secrets of a connection string are blanked
    /// and the text is kept to one line.</summary>
    public static class ConnectorLogSafety
    {
        private static readonly Regex Secret = new Regex(
            @"\b(password|pwd|user\s*id|uid)\s*=\s*[^;]*",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The text with any password or login value blanked, on one line.</summary>
        public static string ApplyRedactions(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            string redacted = Secret.Replace(text, match => match.Groups[1].Value + "=***");
            return redacted.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
