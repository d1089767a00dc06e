using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    /// <summary>The text helpers the dashboard service's pieces share when they read drafts and build rows.</summary>
    public sealed partial class ConnectionDashboardService
    {
        /// <summary>The text trimmed, or null when it is empty.</summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>The first of the values that is not empty, trimmed (null when all are).</summary>
        private static string Coalesce(params string[] values)
        {
            return (values ?? Array.Empty<string>()).Select(Normalize).FirstOrDefault(v => v != null);
        }

        /// <summary>The non-empty parts, trimmed, joined with the separator.</summary>
        private static string JoinDisplayParts(string separator, IEnumerable<string> parts)
        {
            return string.Join(separator ?? string.Empty, (parts ?? Enumerable.Empty<string>()).Select(Normalize).Where(p => p != null));
        }

        /// <summary>The non-empty parts, trimmed, joined with the separator.</summary>
        private static string JoinDisplayParts(string separator, params string[] parts)
        {
            return JoinDisplayParts(separator, (IEnumerable<string>)parts);
        }

        /// <summary>True when the token is among the tokens (trimmed, case ignored).</summary>
        private static bool Contains(IEnumerable<string> tokens, string token)
        {
            string wanted = Normalize(token);
            return wanted != null && (tokens ?? Enumerable.Empty<string>()).Any(t => string.Equals(Normalize(t), wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>How many calling-AE filters of the preset are switched on.</summary>
        private static int CountEnabledMwlCallingAeRules(DicomMwlPreset preset)
        {
            return preset?.CallingAeRules?.Count(rule => rule != null && rule.IsEnabled) ?? 0;
        }

        /// <summary>A remote worklist query that did not run, with why.</summary>
        private static ConnectionDashboardRemoteWorklistQueryResult BuildRemoteWorklistQueryFailure(string detail, string sourceAETitle)
        {
            return new ConnectionDashboardRemoteWorklistQueryResult
            {
                Operation = ConnectionDashboardRemoteWorklistQueryOperation.Cfind,
                SourceAETitle = sourceAETitle,
                Succeeded = false,
                Status = "Not run",
                Detail = detail,
                CandidateRows = new List<ConnectionDashboardWorklistRow>(),
            };
        }

        /// <summary>The patient's name as the worklist shows it ("the patient" when the chart has none).</summary>
        private static string BuildLeftOutPatientName(Patient patient)
        {
            string name = Normalize(patient?.FullName);
            return name ?? "the patient";
        }

        /// <summary>Service or capability tokens trimmed, in lower case, without empties or repeats.</summary>
        private static List<string> NormalizeTokens(IEnumerable<string> tokens)
        {
            return (tokens ?? Enumerable.Empty<string>())
                .Select(Normalize)
                .Where(t => t != null)
                .Select(t => t.ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
}
