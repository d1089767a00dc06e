using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Parses exports produced by a lensmeter (Topcon SoLoS and compatible devices): a JOIA-format
    /// PDF report next to a JOIA-format XML record that carries the patient's identity (ID, name and DOB).
    /// </summary>
    public static class SolosLensmeterExport
    {
        /// <summary>Literal token every export file name carries.</summary>
        public const string FileNameMarker = "_TOPCON_SOLOS";

        /// <summary>Namespace declared by every JOIA export and used by its Patient block.</summary>
        public static readonly XNamespace JoiaCommon = "http://www.joia.or.jp/standardized/namespaces/Common";

        private static readonly Regex FileNamePattern = new Regex(
            @"^(?<id>.+?)_(?<date>\d{8})_(?<time>\d{6})_TOPCON_SOLOS",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>True when a file display name carries the SoLoS export marker.</summary>
        public static bool IsSolosExportName(string displayName)
        {
            return !string.IsNullOrWhiteSpace(displayName) && displayName.IndexOf(FileNameMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>True for the PDF report half of the export (file type arrives with its leading dot).</summary>
        public static bool IsPdf(string fileTypeWithDot)
        {
            return string.Equals(fileTypeWithDot, ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for the companion XML record half of the export.</summary>
        public static bool IsXml(string fileTypeWithDot)
        {
            return string.Equals(fileTypeWithDot, ".xml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the patient identity carried by the export file name, shaped
        /// {PatientID}_{yyyyMMdd}_{HHmmss}_TOPCON_SOLOS_{device}_{file}. Returns null when the name does not match.
        /// </summary>
        public static SolosExportIdentity ParseFileName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            Match match = FileNamePattern.Match(displayName);
            if (!match.Success)
            {
                return null;
            }

            SolosExportIdentity identity = new SolosExportIdentity
            {
                PatientId = CleanText(match.Groups["id"].Value),
                Source = "filename"
            };

            DateTime exam;
            if (DateTime.TryParseExact(match.Groups["date"].Value + match.Groups["time"].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out exam))
            {
                identity.CaptureMillis = IngestDateParsing.ConvertDateTimeToMillis(exam);
            }

            return identity;
        }

        /// <summary>Reads the patient identity from the companion XML record; null when the document cannot be parsed or carries no patient block.</summary>
        public static SolosExportIdentity ParseJoiaXml(Stream xmlStream)
        {
            if (xmlStream == null)
            {
                return null;
            }
            XDocument document;
            try
            {
                document = XDocument.Load(xmlStream);
            }
            catch
            {
                return null;
            }
            return ParseJoiaXml(document);
        }

        /// <summary>Reads the patient identity from an already loaded JOIA record; null when the document carries no patient block.</summary>
        public static SolosExportIdentity ParseJoiaXml(XDocument document)
        {
            XElement common = document?.Root?.Element(JoiaCommon + "Common");
            XElement patient = common?.Element(JoiaCommon + "Patient");
            if (patient == null)
            {
                return null;
            }
            SolosExportIdentity identity = new SolosExportIdentity
            {
                PatientId = CleanText((string)patient.Element(JoiaCommon + "ID")),
                FirstName = CleanText((string)patient.Element(JoiaCommon + "FirstName")),
                LastName = CleanText((string)patient.Element(JoiaCommon + "LastName")),
                Source = "xml"
            };

            DateTime dob;
            string dobText = ((string)patient.Element(JoiaCommon + "DOB") ?? string.Empty).Trim();
            if (dobText.Length > 0 && DateTime.TryParseExact(dobText, new[] { "yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dob))
            {
                identity.DobMillis = IngestDateParsing.ConvertDOBToMillis(dob);
            }

            string date = ((string)common.Element(JoiaCommon + "Date") ?? string.Empty).Trim();
            string time = ((string)common.Element(JoiaCommon + "Time") ?? string.Empty).Trim();
            if (date.Length > 0)
            {
                DateTime exam;
                if (DateTime.TryParseExact(date + " " + (time.Length > 0 ? time : "00:00:00"), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd H:mm:ss", "yyyy/MM/dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out exam))
                {
                    identity.CaptureMillis = IngestDateParsing.ConvertDateTimeToMillis(exam);
                }
            }
            return identity;
        }

        /// <summary>Merges the XML record (authoritative identity) with the file-name parse (fallback identity and exam time).</summary>
        public static SolosExportIdentity Merge(SolosExportIdentity xml, SolosExportIdentity fileName)
        {
            if (xml == null)
            {
                return fileName;
            }
            if (fileName == null)
            {
                return xml;
            }
            SolosExportIdentity merged = new SolosExportIdentity
            {
                PatientId = xml.HasPatientId ? xml.PatientId : fileName.PatientId,
                FirstName = xml.FirstName,
                LastName = xml.LastName,
                DobMillis = xml.DobMillis,
                CaptureMillis = xml.CaptureMillis ?? fileName.CaptureMillis,
                Source = "xml+filename"
            };
            return merged;
        }

        /// <summary>
        /// True when a PatientID reads like an EMR-assigned identifier: non-blank, at most 64 characters
        /// and containing at least one digit.
        /// </summary>
        public static bool LooksLikeEmrId(string patientId)
        {
            if (string.IsNullOrWhiteSpace(patientId) || patientId.Trim().Length > 64)
            {
                return false;
            }
            return patientId.Any(char.IsDigit);
        }

        /// <summary>Normalises an EMR id: trimmed and upper-cased so the same patient always carries one spelling.</summary>
        public static string NormalizeEmrId(string patientId)
        {
            return (patientId ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Builds the extracted-data map attached to the ingest request. Names are attached only when a non-blank name pair was
        /// resolved; the export's EMR ID, DOB, exam time and binocular eye marker are carried regardless.
        /// </summary>
        public static Dictionary<string, string> BuildExtractedData(SolosExportIdentity identity, string resolvedFirstName, string resolvedLastName, long? resolvedDobMillis)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal);
            if (identity == null)
            {
                return data;
            }

            string firstName = FirstNonBlank(resolvedFirstName, identity.FirstName);
            string lastName = FirstNonBlank(resolvedLastName, identity.LastName);
            if (!string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName))
            {
                data["firstname"] = firstName;
                data["lastname"] = lastName;
            }
            if (identity.HasPatientId)
            {
                data["emrid"] = identity.PatientId;
            }
            long? dob = resolvedDobMillis.HasValue && resolvedDobMillis.Value != 0L ? resolvedDobMillis : identity.DobMillis;
            if (dob.HasValue)
            {
                data["dob"] = dob.Value.ToString(CultureInfo.InvariantCulture);
            }
            data["eye"] = "OU";
            if (identity.CaptureMillis.HasValue)
            {
                data["capturedate"] = identity.CaptureMillis.Value.ToString(CultureInfo.InvariantCulture);
            }
            return data;
        }

        private static string FirstNonBlank(string preferred, string fallback)
        {
            if (string.IsNullOrWhiteSpace(preferred))
            {
                return (fallback ?? string.Empty).Trim();
            }
            return preferred.Trim();
        }

        /// <summary>
        /// Trims a value and routes it through the ingest text validation. Null for blank input.
        /// </summary>
        private static string CleanText(string value)
        {
            string trimmed = IngestText.ValidateString((value ?? string.Empty).Trim());
            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed.Trim();
        }
    }
}
