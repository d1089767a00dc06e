using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Support
{
    /// <summary>
    /// Pure support-bundle policy: deterministic file naming and the tenant
    /// ownership checks used before evidence enters a ZIP.
    /// </summary>
    public static class SupportBundlePolicy
    {
        private static readonly Regex TenantIdElement = new Regex(
            @"<TenantId(?:\s[^>]*)?>\s*([^<]*)\s*</TenantId>",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly string[] DicomLogSignals =
        {
            "category=DicomReceive",
            "category=DicomServer",
            "category=DicomAssociation",
            "category=DicomQuery",
            "category=DicomRetrieve",
            "category=DicomMove",
            "category=DicomStorageCommitment",
            "category=DicomMwl",
            "category=LocalDicomRepository",
            "category=RemoteDicom",
            "DicomAssociationRejected",
            "retained-conflict-quarantined",
            "same-sop-different-hash",
            "retained-duplicate-skipped",
            "preflight",
            "quarantine",
            "worklist",
            "c-echo",
            "echo"
        };

        /// <summary>Uses the support machine's local wall clock, including seconds.</summary>
        public static string CreateSuggestedFileName(string machineName, DateTimeOffset localTime)
        {
            return "DradeZa-support-" + SanitizeMachineName(machineName) + "-"
                + localTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps a name readable while being valid as one Windows file-name
        /// segment. Edge and blank cases fall back to "machine".
        /// </summary>
        public static string SanitizeMachineName(string machineName)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string trimmed = string.IsNullOrWhiteSpace(machineName) ? "machine" : machineName.Trim();
            StringBuilder builder = new StringBuilder(trimmed.Length);
            foreach (char ch in trimmed)
            {
                if (char.IsWhiteSpace(ch) || Array.IndexOf(invalid, ch) >= 0)
                {
                    if (builder.Length > 0 && builder[builder.Length - 1] != '-')
                    {
                        builder.Append('-');
                    }
                }
                else
                {
                    builder.Append(ch);
                }
            }

            string candidate = builder.ToString().Trim('-');
            return string.IsNullOrWhiteSpace(candidate) ? "machine" : candidate;
        }

        /// <summary>
        /// Parses the serialized TenantId element and classifies whether a
        /// syncqueue source row belongs to the bundle.
        /// </summary>
        public static SupportBundleTenantStampState ClassifyTenantStamp(
            string serializedQueueRecord,
            int currentTenantId,
            out int? stampedTenantId)
        {
            stampedTenantId = null;
            if (serializedQueueRecord == null)
            {
                return SupportBundleTenantStampState.NotApplicable;
            }

            Match match = TenantIdElement.Match(serializedQueueRecord);
            if (!match.Success
                || !int.TryParse(match.Groups[1].Value.Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int tenant)
                || tenant <= 0)
            {
                return SupportBundleTenantStampState.Missing;
            }

            stampedTenantId = tenant;
            return currentTenantId <= 0 || tenant == currentTenantId
                ? SupportBundleTenantStampState.Owned
                : SupportBundleTenantStampState.Foreign;
        }

        /// <summary>
        /// Keeps a log line only when its bracketed timestamp is at or after
        /// the UTC cutoff and the line carries a DICOM signal.
        /// </summary>
        public static bool ShouldIncludeDicomLogLine(string line, DateTimeOffset cutoffUtc)
        {
            if (string.IsNullOrWhiteSpace(line) || line[0] != '[')
            {
                return false;
            }

            int close = line.IndexOf(']');
            if (close <= 1
                || !DateTimeOffset.TryParse(line.Substring(1, close - 1),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset timestamp)
                || timestamp.ToUniversalTime() < cutoffUtc.ToUniversalTime())
            {
                return false;
            }

            foreach (string signal in DicomLogSignals)
            {
                if (line.IndexOf(signal, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
