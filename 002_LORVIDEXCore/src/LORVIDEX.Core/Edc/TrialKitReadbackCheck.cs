/*
 * Looks for the attached file's name in the record text read back after an upload. It tries three
 * ways in order: a plain match ignoring case, the name with JSON escapes, and the name without its
 * extension. In every case it sets a readable reason in evidence, and it returns false on a blank
 * name or an empty body.
 */
using System;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// Pure decision rule for the fail-closed readback: after a file is attached, the record
    /// read back must show the file landed. This class is the assertion; the connector
    /// supplies the read-back body.
    /// </summary>
    public static class TrialKitReadbackCheck
    {
        public static bool TryFindFileEvidence(string readBackBody, string fileName, out string evidence)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                evidence = "no file name to look for";
                return false;
            }
            if (string.IsNullOrWhiteSpace(readBackBody))
            {
                evidence = "record read back empty";
                return false;
            }

            if (ContainsIgnoreCase(readBackBody, fileName))
            {
                evidence = "file name '" + fileName + "' present in the record";
                return true;
            }
            // Escaping is only tried when it changes the name. For example, a"b.png becomes
            // a\"b.png, which is how it would appear inside a JSON string.
            string escaped = JsonEscape(fileName);
            if (!string.Equals(escaped, fileName, StringComparison.Ordinal) && ContainsIgnoreCase(readBackBody, escaped))
            {
                evidence = "file name '" + fileName + "' present in the record (escaped)";
                return true;
            }

            // A dot at position 0 gives no stem, so ".png" skips this step. "scan.v2.jpg" is cut
            // at its last dot, giving the stem "scan.v2".
            int dot = fileName.LastIndexOf('.');
            if (dot > 0)
            {
                string stem = fileName.Substring(0, dot);
                if (ContainsIgnoreCase(readBackBody, stem))
                {
                    evidence = "file name '" + stem + "' (without extension) present in the record";
                    return true;
                }
            }

            evidence = "record read back OK but file name '" + fileName + "' is not in it";
            return false;
        }

        private static bool ContainsIgnoreCase(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string JsonEscape(string value)
        {
            if (value.IndexOf('\\') < 0 && value.IndexOf('"') < 0)
            {
                return value;
            }
            // Backslashes are doubled first so that the backslashes added before quotes are not
            // doubled again.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
