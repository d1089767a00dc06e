using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Trial
{
    /// <summary>
    /// Pure parser for scanned patient-barcode payloads. Pilot sites print several
    /// incompatible shapes - a bare ID, an HL7 PID line, a query-string URL, and flat
    /// key/value text - so the shape is detected, then a set of field ALIASES is matched
    /// case-insensitively with normalization (pilot sites: first=, last=, dob=, mrn=...).
    /// HL7 PID detection happens FIRST and is trusted: a PID line never falls through to
    /// lossier parsing, so an HL7 line whose demographics are blank keeps its parsed
    /// identifier and does not degrade into an exact-code whole-scan fallback. JSON uses
    /// an injected flattener. Unknown shapes degrade to the original exact-code match -
    /// the WHOLE scan term as an identifier - preserving today's behavior exactly.
    /// </summary>
    public static class PatientBarcodeParser
    {
        private static readonly string[] FirstNameKeys =
        {
            "first", "firstname", "given", "givenname", "fname",
            "patientfirst", "patientfirstname"
        };

        private static readonly string[] LastNameKeys =
        {
            "last", "lastname", "family", "familyname", "surname", "lname",
            "patientlast", "patientlastname"
        };

        private static readonly string[] DobKeys =
        {
            "dob", "dateofbirth", "birthdate", "patientdob", "patientdateofbirth"
        };

        private static readonly string[] IdentifierKeys =
        {
            "id", "emr", "emrid", "mrn", "medicalrecordnumber", "patientid",
            "studyid", "subjectid", "participantid", "trialid"
        };

        private static readonly string[] DobFormats =
        {
            "yyyy-MM-dd", "yyyyMMdd", "MM/dd/yyyy", "M/d/yyyy", "MM-dd-yyyy", "M-d-yyyy", "yyyy/MM/dd"
        };

        /// <summary>
        /// Normalizes a raw scanned payload. <paramref name="jsonFlattener"/> (nullable),
        /// when supplied, converts a JSON payload into a key/value dictionary; it is
        /// consulted for every non-HL7 payload and any exception it throws is swallowed
        /// so parsing degrades instead of failing. Returns null for blank input.
        /// </summary>
        public static ParsedPatientFields Parse(string raw, Func<string, IDictionary<string, string>> jsonFlattener)
        {
            string text = (raw ?? string.Empty).Trim();
            if (text.Length == 0)
                return null;

            // HL7 PID FIRST, and trusted: a payload that IS an HL7 PID line must never
            // fall through to the lossier paths below, or a scan with a valid identifier
            // but blank demographics would degrade into an exact-code whole-scan fallback
            // match instead of the declared result.
            ParsedPatientFields structured = TryParseHl7Pid(text);
            if (structured != null)
                return structured;

            Dictionary<string, string> normalized = new Dictionary<string, string>();

            if (jsonFlattener != null)
            {
                try
                {
                    IDictionary<string, string> flattened = jsonFlattener(text);
                    MergeNormalized(normalized, flattened);
                }
                catch
                {
                    // Malformed JSON-looking input: degrade gracefully, never crash a scan lane.
                }
            }

            MergeNormalized(normalized, TryParseUrlQuery(text));
            MergeNormalized(normalized, TryParseKeyValueText(text));

            ParsedPatientFields parsed = new ParsedPatientFields
            {
                FirstName = FirstMatch(normalized, FirstNameKeys),
                LastName = FirstMatch(normalized, LastNameKeys),
                Identifier = FirstMatch(normalized, IdentifierKeys)
            };

            string dobText = FirstMatch(normalized, DobKeys);
            if (dobText != null)
                parsed.DateOfBirth = TryParseDob(dobText);

            // Unknown shape, or a shape that resolved to nothing usable: fall back to the
            // WHOLE scan term as the identifier - byte-for-byte today's exact-code behavior.
            if (!parsed.HasAnyDemographicField && string.IsNullOrEmpty(parsed.Identifier))
            {
                parsed.Identifier = text;
                parsed.IsFallbackIdentifierOnly = true;
            }

            return parsed;
        }

        private static ParsedPatientFields TryParseHl7Pid(string raw)
        {
            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string pidLine = null;
                if (line.StartsWith("PID|", StringComparison.OrdinalIgnoreCase))
                    pidLine = line;
                else
                {
                    // A PID segment may follow other segments on the same line.
                    int embedded = line.IndexOf("|PID|", StringComparison.OrdinalIgnoreCase);
                    if (embedded >= 0)
                        pidLine = line.Substring(embedded + 1);
                }
                if (pidLine == null)
                    continue;

                string[] fields = pidLine.Split('|');
                ParsedPatientFields result = new ParsedPatientFields();

                if (fields.Length > 3 && !string.IsNullOrWhiteSpace(fields[3]))
                    result.Identifier = fields[3].Split('^')[0].Trim();

                if (fields.Length > 5 && !string.IsNullOrWhiteSpace(fields[5]))
                {
                    string[] name = fields[5].Split('^');
                    if (name.Length > 0) result.LastName = name[0].Trim();
                    if (name.Length > 1) result.FirstName = name[1].Trim();
                }

                if (fields.Length > 7 && !string.IsNullOrWhiteSpace(fields[7]))
                    result.DateOfBirth = TryParseDob(fields[7].Trim());

                if (result.HasAnyDemographicField || !string.IsNullOrEmpty(result.Identifier))
                    return result;
            }

            return null;
        }

        private static IDictionary<string, string> TryParseUrlQuery(string raw)
        {
            string queryPart = null;
            if (Uri.TryCreate(raw, UriKind.Absolute, out Uri absolute) && !string.IsNullOrEmpty(absolute.Query))
                queryPart = absolute.Query.TrimStart('?');
            else if (Uri.TryCreate("https://scan.local?" + raw, UriKind.Absolute, out Uri schemeless) && !string.IsNullOrEmpty(schemeless.Query))
                queryPart = schemeless.Query.TrimStart('?');

            if (string.IsNullOrEmpty(queryPart))
                return null;

            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string pair in queryPart.Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals <= 0)
                    continue;
                string key = UnescapeQueryComponent(pair.Substring(0, equals));
                string value = UnescapeQueryComponent(pair.Substring(equals + 1));
                if (key.Length > 0 && value.Length > 0 && !result.ContainsKey(key))
                    result.Add(key, value);
            }

            return result.Count > 0 ? result : null;
        }

        private static string UnescapeQueryComponent(string value)
        {
            try { return Uri.UnescapeDataString(value.Replace('+', ' ')).Trim(); }
            catch { return value.Trim(); }
        }

        private static IDictionary<string, string> TryParseKeyValueText(string raw)
        {
            string[] segments = raw.Split(new[] { '\r', '\n', ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);

            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string segment in segments)
            {
                int separator = segment.IndexOf('=');
                if (separator < 0)
                    separator = segment.IndexOf(':');
                if (separator <= 0 || separator >= segment.Length - 1)
                    continue;

                string key = segment.Substring(0, separator).Trim();
                string value = segment.Substring(separator + 1).Trim();
                if (key.Length > 0 && value.Length > 0 && !result.ContainsKey(key))
                    result.Add(key, value);
            }

            return result.Count > 0 ? result : null;
        }

        private static void MergeNormalized(Dictionary<string, string> target, IDictionary<string, string> source)
        {
            if (source == null)
                return;

            foreach (KeyValuePair<string, string> pair in source)
            {
                string normalized = NormalizeKey(pair.Key);
                if (normalized.Length == 0 || string.IsNullOrWhiteSpace(pair.Value))
                    continue;
                if (!target.ContainsKey(normalized))
                    target.Add(normalized, pair.Value.Trim());
            }
        }

        private static string NormalizeKey(string key)
        {
            if (key == null)
                return string.Empty;

            StringBuilder builder = new StringBuilder(key.Length);
            foreach (char c in key)
            {
                if (char.IsLetterOrDigit(c))
                    builder.Append(char.ToLowerInvariant(c));
            }

            return builder.ToString();
        }

        private static string FirstMatch(Dictionary<string, string> values, string[] keys)
        {
            foreach (string key in keys)
            {
                if (values.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return null;
        }

        private static DateTime? TryParseDob(string value)
        {
            string trimmed = value.Trim();

            if (DateTimeOffset.TryParse(
                trimmed,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset roundTrip)
                && trimmed.Contains("T"))
            {
                return roundTrip.Date;
            }

            foreach (string format in DobFormats)
            {
                if (DateTime.TryParseExact(trimmed, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                    return parsed.Date;
            }

            return null;
        }
    }
}
