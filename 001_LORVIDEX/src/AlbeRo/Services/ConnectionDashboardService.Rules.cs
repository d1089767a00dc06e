using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    /// <summary>How the dashboard words automation-rule runs, worklist rows and endpoints.</summary>
    public sealed partial class ConnectionDashboardService
    {
        /// <summary>The status of a rule's last run: "No run" when it never ran, else its recorded status.</summary>
        private static (StatusKind Kind, string Label) EvaluateRuleRun(DicomAutomationRule rule)
        {
            if (rule == null || Normalize(rule.LastRunAt) == null)
            {
                return (StatusKind.Idle, "No run");
            }

            switch ((Normalize(rule.LastRunStatus) ?? string.Empty).ToLowerInvariant())
            {
                case "succeeded":
                    return (StatusKind.Ok, "Succeeded");
                case "failed":
                    return (StatusKind.Err, "Failed");
                case "skipped":
                    return (StatusKind.Warn, "Skipped");
                case "":
                    return (StatusKind.Unknown, "Ran");
                default:
                    return (StatusKind.Info, Normalize(rule.LastRunStatus));
            }
        }

        /// <summary>When the rule last ran, how it went and what it said.</summary>
        private static string BuildRuleRunDetail(DicomAutomationRule rule)
        {
            if (rule == null || Normalize(rule.LastRunAt) == null)
            {
                return "No run recorded.";
            }

            return JoinDisplayParts(" | ", FormatTimestamp(rule.LastRunAt), Normalize(rule.LastRunStatus), Normalize(rule.LastRunDetail));
        }

        /// <summary>The latest run among the rules, named by its rule.</summary>
        private static string BuildLatestRuleRunDetail(IEnumerable<DicomAutomationRule> rules)
        {
            DicomAutomationRule latest = (rules ?? Enumerable.Empty<DicomAutomationRule>())
                .Where(rule => rule != null && Normalize(rule.LastRunAt) != null)
                .OrderByDescending(rule => ParseTimestamp(rule.LastRunAt) ?? DateTimeOffset.MinValue)
                .FirstOrDefault();
            return latest == null
                ? "No automation rule has run yet."
                : JoinDisplayParts(": ", Coalesce(latest.FriendlyName, latest.RuleId), BuildRuleRunDetail(latest));
        }

        /// <summary>A stored timestamp (round-trip text) in local time, or the text as stored when it cannot be read; null when empty.</summary>
        private static string FormatTimestamp(string stored)
        {
            DateTimeOffset? parsed = ParseTimestamp(stored);
            return parsed.HasValue ? parsed.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : Normalize(stored);
        }

        private static DateTimeOffset? ParseTimestamp(string stored)
        {
            return DateTimeOffset.TryParse(Normalize(stored), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
                ? value
                : null;
        }

        /// <summary>Why the patient is on the worklist: the requested procedure.</summary>
        private static string BuildWorklistWhyText(string requestedProcedureDescription)
        {
            return Normalize(requestedProcedureDescription) ?? "No procedure given";
        }

        /// <summary>A DICOM person name (Last^First^Middle^Prefix^Suffix) as "Last, First Middle".</summary>
        private static string BuildWorklistDisplayName(string dicomPersonName)
        {
            string name = Normalize(dicomPersonName);
            if (name == null)
            {
                return "Unknown patient";
            }

            string[] parts = name.Split('=')[0].Split('^').Select(p => p.Trim()).ToArray();
            string last = parts.Length > 0 ? parts[0] : string.Empty;
            string given = JoinDisplayParts(" ", parts.Skip(1).Take(2));
            return string.IsNullOrEmpty(given) ? last : (string.IsNullOrEmpty(last) ? given : last + ", " + given);
        }

        /// <summary>A DICOM date of birth (YYYYMMDD) as "born" plus the local short date; the stored text when it is not a date.</summary>
        private static string FormatWorklistBornDate(string dicomDate)
        {
            string text = Normalize(dicomDate);
            if (text == null)
            {
                return null;
            }

            return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime born)
                ? "born " + born.ToString("d", CultureInfo.CurrentCulture)
                : "born " + text;
        }

        /// <summary>host:port, or what of them is known.</summary>
        private static string BuildEndpoint(string host, int? port)
        {
            return JoinDisplayParts(":", Normalize(host), port > 0 ? port.Value.ToString(CultureInfo.InvariantCulture) : null);
        }

        /// <summary>This workstation's IPv4 addresses as a device is told to send to; null when none is known.</summary>
        private static string BuildLocalAddressText()
        {
            List<string> addresses = ConfigService.GetLocalIpAddresses() ?? new List<string>();
            return Normalize(string.Join(", ", addresses.Where(a => a != null && a.Contains('.') && !a.StartsWith("127.", StringComparison.Ordinal))));
        }

        /// <summary>True for a remote source set up from the HFA3 profile (its profile id starts "hfa3").</summary>
        private static bool IsHfa3Profile(string profileId)
        {
            string id = Normalize(profileId);
            return id != null && id.StartsWith("hfa3", StringComparison.OrdinalIgnoreCase);
        }
    }
}
