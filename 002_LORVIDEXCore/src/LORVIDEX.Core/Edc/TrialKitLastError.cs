namespace LORVIDEX.Core.Edc
{
    using System;
    using System.Globalization;

    /// Reads the JSON envelope on lastError.
    ///
    /// A deliberately small reader: the shape is a fixed, flat envelope of string and integer
    /// members that this codebase writes itself. What it must not be is a substring search
    /// over the whole text.
    public static class TrialKitLastError
    {
        /// The human sentence of an envelope row, or the raw text when it is not one.
        public static string Message(string lastError) => Field(lastError, "message") ?? lastError;

        public static string Field(string lastError, string name)
        {
            if (string.IsNullOrEmpty(lastError) || string.IsNullOrEmpty(name)) return null;

            // Envelopes start with `{` after any leading whitespace.
            var json = lastError.TrimStart(Array.Empty<char>());
            if (json.Length == 0 || json[0] != '{') return null;

            // "name":" — no space either side of the colon, which is how the writer emits it.
            var marker = "\"" + name + "\":\"";
            var start = json.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) return null;
            start += marker.Length;

            var value = new System.Text.StringBuilder();
            for (var i = start; i < json.Length; i++)
            {
                var ch = json[i];
                if (ch == '\\' && i + 1 < json.Length)
                {
                    switch (json[i + 1])
                    {
                        case '"': value.Append('"'); i++; break;
                        case '\\': value.Append('\\'); i++; break;
                        case 'n': value.Append('\n'); i++; break;
                        case 'r': value.Append('\r'); i++; break;
                        case 't': value.Append('\t'); i++; break;
                        case 'u' when i + 5 < json.Length
                            && int.TryParse(json.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code):
                            value.Append((char)code);
                            i += 5;
                            break;
                        default: value.Append(ch); break;
                    }
                    continue;
                }
                if (ch == '"') return value.ToString();
                value.Append(ch);
            }
            return null;
        }

        /// Whether this row is waiting because the student is not enrolled.
        public static bool IsEnrollmentWait(string lastError)
            => !string.IsNullOrEmpty(lastError)
            && lastError.TrimStart(Array.Empty<char>()).StartsWith("{", StringComparison.Ordinal)
            && lastError.IndexOf("\"reason\":\"subject-not-found\"", StringComparison.Ordinal) >= 0;
    }
}
