using System.IO;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Export
{
    /// <summary>
    /// Renders an exported image's filename from a filename-pattern template, so
    /// archived output can be organized without renaming anything by hand. Field
    /// tokens are written in braces (e.g. <c>{SiteID}</c>); the caller supplies
    /// values for whichever tokens apply to the image being exported.
    /// </summary>
    public static class ExportFileNameTemplate
    {
        /// <summary>
        /// Substitutes each <c>{token}</c> in <paramref name="template"/> with the
        /// matching value from <paramref name="tokenValues"/> (case-insensitive key
        /// match), then removes any token that had no value. Returns <c>null</c> if
        /// the result is blank, so the caller can fall back to a standard filename.
        /// Characters that are invalid in a filename, including path separators, are
        /// stripped from the rendered name.
        /// </summary>
        public static string Render(string template, System.Collections.Generic.IDictionary<string, string> tokenValues)
        {
            if (string.IsNullOrWhiteSpace(template)) return null;

            string text = template;

            if (tokenValues != null)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, string> pair in tokenValues)
                {
                    text = Regex.Replace(text, "\\{" + Regex.Escape(pair.Key) + "\\}",
                        pair.Value ?? string.Empty, RegexOptions.IgnoreCase);
                }
            }

            // Drop any token that had no value, then sanitize and tidy the result.
            text = Regex.Replace(text, @"\{[A-Za-z0-9]+\}", string.Empty);
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                text = text.Replace(invalid.ToString(), string.Empty);
            }

            // Collapse the doubled separators that removed tokens can leave behind,
            // then trim separator leftovers at either end (e.g. an empty leading token).
            text = Regex.Replace(text, "_{2,}", "_");
            text = Regex.Replace(text, "-{2,}", "-");
            text = text.Trim('_', '-', ' ', '.');
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
