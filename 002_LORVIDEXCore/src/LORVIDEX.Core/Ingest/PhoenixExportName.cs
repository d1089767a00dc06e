using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The name the Phoenix software gives an exported image: the patient's names (and Phoenix's own patient
    /// number, when present) joined by '^', then the exam clock as "_yyyyMMdd_HHmmss". The shape is taken from how
    /// the ingest rules use it (a '^' delimiter, a trailing two-segment stamp); no vendor specification was at hand.
    /// </summary>
    public static class PhoenixExportName
    {
        /// <summary>Phoenix numbers its patients itself: a positive whole number of at most nine digits.</summary>
        public static bool IsPhoenixPatientNumber(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || text.Length > 9) return false;
            foreach (char c in text)
                if (c < '0' || c > '9') return false;
            return text.TrimStart('0').Length > 0;
        }

        /// <summary>Reads the exam clock from a name (without extension) ending in "_yyyyMMdd_HHmmss".</summary>
        public static bool TryReadExamTime(string fileNameWithoutExtension, out DateTime examTime)
        {
            examTime = default(DateTime);
            string[] parts = (fileNameWithoutExtension ?? string.Empty).Split('_');
            return parts.Length >= 3
                && parts[parts.Length - 2].Length == 8 && parts[parts.Length - 1].Length == 6
                && DateTime.TryParseExact(parts[parts.Length - 2] + parts[parts.Length - 1], "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out examTime);
        }

        /// <summary>
        /// Parses "Last^First[^Number]_yyyyMMdd_HHmmss" into the ingest fields: both names, the capture time, no eye
        /// (OU), and the Phoenix number as the device patient id. False for any other name.
        /// </summary>
        public static bool TryParse(string fileNameWithoutExtension, out Dictionary<string, string> data)
        {
            data = null;
            DateTime examTime;
            if (!TryReadExamTime(fileNameWithoutExtension, out examTime)) return false;
            string head = fileNameWithoutExtension.Substring(0, fileNameWithoutExtension.Length - "_yyyyMMdd_HHmmss".Length);
            string[] fields = head.Split('^');
            if (fields.Length < 2 || fields.Length > 3) return false;
            string last = fields[0].Trim();
            string first = fields[1].Trim();
            if (last.Length == 0 || first.Length == 0) return false;
            if (fields.Length == 3 && !IsPhoenixPatientNumber(fields[2])) return false;

            data = new Dictionary<string, string>
            {
                { "lastname", last },
                { "firstname", first },
                { "emrid", string.Empty },
                { "eye", "OU" },
                { "capturedate", IngestDateParsing.ConvertDateTimeToMillis(examTime).ToString(CultureInfo.InvariantCulture) },
            };
            if (fields.Length == 3) data["devicepatientid"] = fields[2].Trim();
            return true;
        }
    }
}
