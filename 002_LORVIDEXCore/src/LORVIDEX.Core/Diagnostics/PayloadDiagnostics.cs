using System;
using System.Globalization;
using System.IO;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// How the capture diagnostics name a file without writing its name: captured file names carry patient names and
    /// dates of birth, so a file is shown by its extension, the length of its name and stable hashes of the name and
    /// of its folder. The same file always gives the same fingerprint, so lines about one file can be matched.
    /// </summary>
    public static class PayloadDiagnostics
    {
        /// <summary>"file#1a2b3c4d ext=.dcm nameLength=42 folder#5e6f7a8b".</summary>
        public static string Fingerprint(string fileName, string path)
        {
            string name = fileName ?? string.Empty;
            string folder = string.IsNullOrEmpty(path) ? string.Empty : (Path.GetDirectoryName(path) ?? path);
            return string.Format(CultureInfo.InvariantCulture, "file#{0} ext={1} nameLength={2} folder#{3}",
                Hash(name.ToUpperInvariant()),
                string.IsNullOrEmpty(Path.GetExtension(name)) ? "(none)" : Path.GetExtension(name).ToLowerInvariant(),
                name.Length,
                Hash(folder.TrimEnd('\\', '/').ToUpperInvariant()));
        }

        /// <summary>The type, HRESULT and message of an exception; an absent exception gives "(none)", 0 and an empty message.</summary>
        public static void DescribeException(Exception exception, out string exceptionType, out int hResult, out string message)
        {
            exceptionType = exception == null ? "(none)" : exception.GetType().Name;
            hResult = exception == null ? 0 : exception.HResult;
            message = exception == null ? string.Empty : (exception.Message ?? string.Empty);
        }

        /// <summary>The text cut to <paramref name="maxLength"/> characters, with "..." when it was cut.</summary>
        public static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || maxLength <= 0 || text.Length <= maxLength)
            {
                return text ?? string.Empty;
            }
            return maxLength <= 3 ? text.Substring(0, maxLength) : text.Substring(0, maxLength - 3) + "...";
        }

        private static string Hash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char ch in value)
                {
                    hash = (hash ^ ch) * 16777619;
                }
                return hash.ToString("x8", CultureInfo.InvariantCulture);
            }
        }
    }
}
