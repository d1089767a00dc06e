using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    /// <summary>What the Storage Commitment journal holds for one requestor AE (its recent transactions in counts).</summary>
    internal sealed class StorageCommitmentJournalSummary
    {
        public string RequestorAETitle { get; set; }
        public int RecentCount { get; set; }
        public int SucceededCount { get; set; }
        public int FailedCount { get; set; }
        public int PendingCount { get; set; }
        public string LatestState { get; set; }
        public string LatestReceivedUtc { get; set; }
        public string LatestCompletedUtc { get; set; }
        public string LatestDestination { get; set; }
        public string LatestFailureDetail { get; set; }
        public string LatestDurabilityPolicy { get; set; }
    }

    /// <summary>
    /// The dashboard's reading of the support log's DICOM traffic for the HFA3 inbound proof: which events count as a
    /// receive, an accept or a commitment, counted once per instance (or transaction), and the retained-record cache.
    /// </summary>
    public sealed partial class ConnectionDashboardService
    {
        /// <summary>The SOP classes an HFA3 historical export sends: visual field, encapsulated PDF report, raw data, photo.</summary>
        private static readonly string[] Hfa3HistoricalExportSopClassUids =
        {
            "1.2.840.10008.5.1.4.1.1.80.1",
            "1.2.840.10008.5.1.4.1.1.104.1",
            "1.2.840.10008.5.1.4.1.1.66",
            "1.2.840.10008.5.1.4.1.1.77.1.5.1",
        };

        /// <summary>Retained records found for traffic rows, by row key, with when they were found.</summary>
        private static readonly Dictionary<string, KeyValuePair<DateTimeOffset, LocalDicomIndexRecord>> sRetainedCache =
            new Dictionary<string, KeyValuePair<DateTimeOffset, LocalDicomIndexRecord>>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan RetainedCacheKeep = TimeSpan.FromMinutes(10);

        /// <summary>The key a traffic row's retained record is cached under: its instance (and content hash), else its study; null when it names neither.</summary>
        private static string RetainedCacheKey(DicomTrafficEventRow row)
        {
            string text = JoinDisplayParts(" ", row?.Detail, row?.Summary);
            string sop = Coalesce(ExtractTokenValue(text, "sopInstanceUid"), ExtractTokenValue(text, "preflightSopInstanceUid"));
            if (sop != null)
            {
                return "sop:" + sop + "|" + (Coalesce(ExtractTokenValue(text, "incomingHash"), ExtractTokenValue(text, "contentSha256")) ?? string.Empty);
            }

            string study = ExtractTokenValue(text, "studyInstanceUid");
            return study == null ? null : "study:" + study;
        }

        /// <summary>The traffic rows of one peer AE (all rows when no AE is given; rows naming no peer are kept).</summary>
        private static IList<DicomTrafficEventRow> ScopeHfa3TrafficEvents(IEnumerable<DicomTrafficEventRow> rows, string sourceAETitle)
        {
            return (rows ?? Enumerable.Empty<DicomTrafficEventRow>())
                .Where(row => row != null
                    && (sourceAETitle == null
                        || Normalize(row.PeerAETitle) == null
                        || string.Equals(Normalize(row.PeerAETitle), sourceAETitle, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>How many different values of the token the matching rows carry (rows without it count once each).</summary>
        private static int CountUniqueTrafficEvents(IEnumerable<DicomTrafficEventRow> rows, Func<DicomTrafficEventRow, bool> matches, string token)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int unnamed = 0;
            foreach (DicomTrafficEventRow row in rows ?? Enumerable.Empty<DicomTrafficEventRow>())
            {
                if (row == null || !matches(row))
                {
                    continue;
                }

                string value = ExtractTokenValue(row.Detail ?? string.Empty, token);
                if (value == null)
                {
                    unnamed++;
                }
                else
                {
                    seen.Add(value);
                }
            }

            return seen.Count + unnamed;
        }

        private static bool IsRecentCStoreReceivedEvent(DicomTrafficEventRow row)
        {
            return string.Equals(row?.Category, "DicomReceive", StringComparison.OrdinalIgnoreCase)
                && ContainsAny(row.Detail ?? string.Empty, "c-store-accepted", "C-STORE received", "received sopInstanceUid");
        }

        private static bool IsRecentDradeZaAcceptedEvent(DicomTrafficEventRow row)
        {
            return ContainsAny(row?.Detail ?? string.Empty, "retained-dicom-accepted", "dradeza-accepted", "accepted into DradeZa");
        }

        private static bool IsRecentSucceededCommitmentEvent(DicomTrafficEventRow row)
        {
            return string.Equals(row?.Category, "DicomStorageCommitment", StringComparison.OrdinalIgnoreCase)
                && ContainsAny(row.Detail ?? string.Empty, "event-report-succeeded", "event-report-sent");
        }

        private static bool IsRecentFailedCommitmentEvent(DicomTrafficEventRow row)
        {
            return string.Equals(row?.Category, "DicomStorageCommitment", StringComparison.OrdinalIgnoreCase)
                && (ContainsAny(row.Detail ?? string.Empty, "event-report-failed", "commitment-rejected") || row.StatusKind == StatusKind.Err);
        }

        /// <summary>A commitment still waiting for its event report (neither reported nor failed).</summary>
        private static bool IsPendingCommitmentTransaction(LocalDicomStorageCommitmentTransactionRecord transaction)
        {
            string state = Normalize(transaction?.ReportDeliveryState);
            return transaction != null
                && !string.Equals(state, "event-report-succeeded", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(state, "event-report-failed", StringComparison.OrdinalIgnoreCase);
        }
    }
}
