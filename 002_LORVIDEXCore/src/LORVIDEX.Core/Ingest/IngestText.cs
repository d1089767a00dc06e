using System;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Patient-name normalization for ingest filename and imageinfo fields.
    /// </summary>
    public static class IngestText
    {
        /// <summary>
        /// Keeps letters, digits, whitespace, and hyphens only (legacy ValidateString).
        /// </summary>
        public static string ValidateString(string value)
        {
            if (value == null) return null;
            return new string(value.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '-').ToArray());
        }

        /// <summary>
        /// Trims surrounding whitespace; apostrophes are kept as part of the name.
        /// </summary>
        public static string NamePart(string value)
        {
            if (value == null) return null;
            return value.Trim();
        }
    }
}
