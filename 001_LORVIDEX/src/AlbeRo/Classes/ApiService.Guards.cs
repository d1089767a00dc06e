using System;
using System.Linq;
using System.Text;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Guards of what goes out: the patient fields sent to the Unified patient routes (the length Unified holds), and the values written to
    /// the support log (one key=value line, no response body, so no URL, token or patient data reaches it).
    /// </summary>
    public partial class ApiService
    {
        private const int DiagnosticValueMaxLength = 120;

        /// <summary>
        /// Refuses, before any request is sent, a patient field longer than Unified holds (Core's PatientFieldLimits:
        /// 50 characters after trimming); the message names the field and says to shorten it.
        /// </summary>
        private static void RefusePatientFieldsUnifiedCannotHold(string firstName, string lastName, string emrId, string context)
        {
            LORVIDEX.Core.Patients.PatientFieldLimits.ThrowIfTooLong(firstName, lastName, emrId);
        }

        /// <summary>A value for one key=value field of a support-log line: no spaces or line breaks, cut to a safe length.</summary>
        private static string SanitizeApiDiagnosticValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(none)";
            }
            var builder = new StringBuilder(value.Length);
            foreach (char c in value.Trim())
            {
                builder.Append(char.IsWhiteSpace(c) || char.IsControl(c) ? '_' : c);
            }
            string sanitized = builder.ToString();
            return sanitized.Length > DiagnosticValueMaxLength ? sanitized.Substring(0, DiagnosticValueMaxLength) + "..." : sanitized;
        }

        /// <summary>What a response body was (its length and kind), never its text.</summary>
        private static string SummarizeResponseContentForDiagnostics(string responseContent)
        {
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return "(empty)";
            }
            string trimmed = responseContent.TrimStart();
            string kind = trimmed.StartsWith("{") ? "json-object" : trimmed.StartsWith("[") ? "json-array" : trimmed.StartsWith("<") ? "markup" : "text";
            return $"length={responseContent.Length}_kind={kind}";
        }

        /// <summary>The reason the server gave in a failure body (message, reason, error, title or detail of a JSON body, or a short plain-text body), else the fallback.</summary>
        private static string ExtractServerFailureReason(string responseText, string fallback)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return fallback;
            }
            string trimmed = responseText.Trim();
            if (trimmed.StartsWith("{"))
            {
                try
                {
                    string reason = GetAuditItemString(Newtonsoft.Json.Linq.JObject.Parse(trimmed), "message", "reason", "error", "title", "detail");
                    return string.IsNullOrWhiteSpace(reason) ? fallback : reason;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    return fallback;
                }
            }
            return trimmed.Length <= 200 && !trimmed.StartsWith("<") ? trimmed.Trim('"') : fallback;
        }
    }
}
