using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    // Reads the EyeSuite Imaging viewer's INI file: key=value or
    // key:value lines, '#'/'!' comments, backslash continuations and escapes.
    public static class EyeSuiteImagingIni
    {
        public const string PathImageToSaveKey = "pathImageToSave";

        // The viewer's INI file, as a relative path
        public const string RelativePath =
            @"Haag-Streit\EyeSuite\HSEyeSuiteImagingViewer\HSEyeSuiteImagingViewer.ini";

        // The archive folder from the first pathImageToSave key; null when it
        // is not a drive or UNC path, or when it has '..' in it.
        public static string PathImageToSave(string text)
        {
            foreach (var pair in Parse(text))
            {
                if (!string.Equals(pair.Key, PathImageToSaveKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = (pair.Value ?? string.Empty).Trim();
                return (EyeSuiteImagePath.IsDrivePath(value) || EyeSuiteImagePath.IsUncPath(value)) &&
                       value.IndexOf("..", System.StringComparison.Ordinal) < 0
                    ? value
                    : null;
            }

            return null;
        }

        // Every key=value pair in file order (the caller wants the first one).
        public static IEnumerable<KeyValuePair<string, string>> Parse(string text)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(text))
            {
                return pairs;
            }

            foreach (var logical in LogicalLines(text))
            {
                var line = logical.TrimStart(' ', '\t', '\f');
                if (line.Length == 0 || line[0] == '#' || line[0] == '!')
                {
                    continue;
                }

                var i = 0;
                var key = new StringBuilder();
                var escaped = false;
                while (i < line.Length)
                {
                    var ch = line[i];
                    if (escaped) { escaped = false; }
                    else if (ch == '\\') { escaped = true; }
                    else if (ch == '=' || ch == ':' || ch == ' ' || ch == '\t' || ch == '\f') { break; }
                    i++;
                }

                var rawKey = line.Substring(0, i);
                while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f')) { i++; }
                if (i < line.Length && (line[i] == '=' || line[i] == ':')) { i++; }
                while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f')) { i++; }

                key.Append(Unescape(rawKey));
                pairs.Add(new KeyValuePair<string, string>(key.ToString(), Unescape(line.Substring(i))));
            }

            return pairs;
        }

        // Lines that end on an odd run of backslashes continue on the next
        // physical line (its leading whitespace dropped); a continuation still
        // open at the end of the text is returned as it stands.
        private static IEnumerable<string> LogicalLines(string text)
        {
            var physical = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var current = new StringBuilder();
            var continuing = false;
            foreach (var part in physical)
            {
                var fragment = continuing ? part.TrimStart(' ', '\t', '\f') : part;
                var slashes = 0;
                for (var i = fragment.Length - 1; i >= 0 && fragment[i] == '\\'; i--)
                {
                    slashes++;
                }

                if (slashes % 2 == 1)
                {
                    current.Append(fragment, 0, fragment.Length - 1);
                    continuing = true;
                }
                else
                {
                    current.Append(fragment);
                    yield return current.ToString();
                    current.Clear();
                    continuing = false;
                }
            }

            if (continuing)
            {
                yield return current.ToString();
            }
        }

        // \t, \n, \r, \f and \uXXXX; any other escaped character stands for
        // itself, and a \u without four hex digits after it keeps its 'u'.
        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (ch != '\\' || i == value.Length - 1)
                {
                    sb.Append(ch);
                    continue;
                }

                var next = value[++i];
                switch (next)
                {
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < value.Length &&
                            int.TryParse(value.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                        {
                            sb.Append((char)code);
                            i += 4;
                            break;
                        }

                        sb.Append('u');
                        break;
                    default: sb.Append(next); break;
                }
            }

            return sb.ToString();
        }
    }
}
