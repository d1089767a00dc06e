/*
 * Assembles dashboard evidence about recent DICOM traffic, retained local copies and storage
 * commitment journals for one partial slice of the connection dashboard service. The Hfa3 evidence
 * method narrows traffic rows to a source AE and counts them by event kind. It then reads the
 * retained index through the per-SOP-class query helper and reads the commitment journal, flagging
 * each source unavailable if its read throws. The callback summary method builds one journal
 * summary per eligible remote AE. The hydration method decorates traffic rows with retained-record
 * text, using a static time-limited cache shared across calls under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;
using Newtonsoft.Json;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        private static async Task<Hfa3HistoricalExportEvidence> GetHfa3HistoricalExportEvidenceAsync(
            string sourceAETitle,
            IList<DicomTrafficEventRow> trafficEvents)
        {
            var evidence = new Hfa3HistoricalExportEvidence();
            var sourceAe = Normalize(sourceAETitle);
            // A null event list is treated as empty, so every traffic count ends at zero instead
            // of throwing.
            var rows = trafficEvents ?? Array.Empty<DicomTrafficEventRow>();
            // Every count below is taken from these scoped rows, never from the full list.
            var scopedRows = ScopeHfa3TrafficEvents(rows, sourceAe);

            evidence.SourceAETitle = sourceAe;
            evidence.SupportLogParsedEventCount = scopedRows.Count;
            // A blank source AE means the rows were not narrowed, and the scope text says so.
            evidence.SupportLogScopeText = string.IsNullOrWhiteSpace(sourceAe)
                ? "Recent support-log tail was not scoped to a single source AE."
                : $"Recent support-log tail filtered to peer AE {sourceAe} when peer identity was present.";
            // Instance-level events are keyed by "sopInstanceUid", while the two commitment counts
            // further down are keyed by "transactionUid".
            evidence.RecentReceivedCount = CountUniqueTrafficEvents(
                scopedRows,
                IsRecentCStoreReceivedEvent,
                "sopInstanceUid");
            evidence.RecentAcceptedCount = CountUniqueTrafficEvents(
                scopedRows,
                IsRecentDradeZaAcceptedEvent,
                "sopInstanceUid");
            // Duplicates and conflicts are recognised only by marker text in the row detail, and a
            // null detail is matched as empty.
            evidence.RecentDuplicateCount = CountUniqueTrafficEvents(
                scopedRows,
                row => ContainsAny(row.Detail ?? string.Empty, "retained-duplicate-skipped"),
                "sopInstanceUid");
            evidence.RecentConflictCount = CountUniqueTrafficEvents(
                scopedRows,
                row => ContainsAny(row.Detail ?? string.Empty, "retained-conflict-quarantined", "conflict quarantined"),
                "sopInstanceUid");
            evidence.RecentSucceededCommitmentCount = CountUniqueTrafficEvents(
                scopedRows,
                IsRecentSucceededCommitmentEvent,
                "transactionUid");
            evidence.RecentFailedCommitmentCount = CountUniqueTrafficEvents(
                scopedRows,
                IsRecentFailedCommitmentEvent,
                "transactionUid");

            try
            {
                // The retained index and the commitment journal are read independently, so a
                // failure in one still lets the other fill in its fields.
                var records = await TryGetHfa3RetainedIndexRecordsAsync(sourceAe).ConfigureAwait(false);
                evidence.RetainedIndexAvailable = true;
                evidence.RetainedIndexRows = records;
                // The index rows count as source-scoped only when a non-blank AE was passed to the
                // query.
                evidence.RetainedIndexSourceScoped = !string.IsNullOrWhiteSpace(sourceAe);
                evidence.RetainedIndexCount = records.Count;
                evidence.CloudConfirmedIndexCount = records.Count(LocalDicomRepositoryService.IsCloudOriginalDurable);
                // Each SOP class query returns at most the per-class limit, so reaching classes
                // times limit marks the list as possibly truncated; for example, 2 classes with a
                // limit of 500 flag capped at 1000 records.
                evidence.RetainedIndexCapped = records.Count >= Hfa3HistoricalExportSopClassUids.Length * Hfa3RetainedIndexPerSopClassLimit;
            }
            catch
            {
                // Any exception leaves the retained index fields at their defaults, with only the
                // availability flag set.
                evidence.RetainedIndexAvailable = false;
            }

            try
            {
                // The journal read is limited to the 20 most recent transactions for the Hfa3 SOP
                // classes.
                var snapshots = await LocalDicomStorageCommitmentService.Instance.GetRecentTransactionsAsync(
                    sourceAe,
                    Hfa3HistoricalExportSopClassUids,
                    20).ConfigureAwait(false);

                evidence.CommitmentJournalAvailable = true;
                evidence.CommitmentTransactions = snapshots;
                // A null snapshot passes a null transaction to the pending check.
                evidence.PendingCommitmentCount = snapshots.Count(snapshot => IsPendingCommitmentTransaction(snapshot?.Transaction));
            }
            catch
            {
                evidence.CommitmentJournalAvailable = false;
            }

            return evidence;
        }

        private static async Task<IReadOnlyDictionary<string, StorageCommitmentJournalSummary>> GetStorageCommitmentCallbackSummariesAsync(
            IReadOnlyList<DicomRemoteApplicationEntity> remoteSources)
        {
            // Keys ignore case, so AE titles differing only in case collapse to the first remote
            // seen.
            var summaries = new Dictionary<string, StorageCommitmentJournalSummary>(StringComparer.OrdinalIgnoreCase);

            foreach (var remoteSource in remoteSources ?? Array.Empty<DicomRemoteApplicationEntity>())
            {
                var aeTitle = Normalize(remoteSource?.AETitle);
                // Remotes are skipped when the title is blank, the title was already summarized,
                // or "storage-commitment-callback" is not among their allowed services.
                if (string.IsNullOrWhiteSpace(aeTitle) ||
                    summaries.ContainsKey(aeTitle) ||
                    !Contains(remoteSource?.AllowedServices, "storage-commitment-callback"))
                {
                    continue;
                }

                try
                {
                    // A null SOP class filter asks for recent transactions of any class for this
                    // requestor.
                    var snapshots = await LocalDicomStorageCommitmentService.Instance.GetRecentTransactionsAsync(aeTitle, null, 20).ConfigureAwait(false);
                    var summary = new StorageCommitmentJournalSummary
                    {
                        RequestorAETitle = aeTitle,
                        RecentCount = snapshots?.Count ?? 0
                    };

                    LocalDicomStorageCommitmentTransactionRecord latest = null;
                    foreach (var snapshot in snapshots ?? Array.Empty<LocalDicomStorageCommitmentTransactionSnapshot>())
                    {
                        var transaction = snapshot?.Transaction;
                        if (transaction == null)
                        {
                            continue;
                        }

                        var state = Normalize(transaction.ReportDeliveryState);
                        // Only the two explicit report states are counted as succeeded or failed,
                        // and any other state, including null, counts as pending.
                        if (string.Equals(state, "event-report-succeeded", StringComparison.OrdinalIgnoreCase))
                        {
                            summary.SucceededCount++;
                        }
                        else if (string.Equals(state, "event-report-failed", StringComparison.OrdinalIgnoreCase))
                        {
                            summary.FailedCount++;
                        }
                        else
                        {
                            summary.PendingCount++;
                        }

                        // The first non-null transaction in the order returned becomes the one
                        // described by the Latest fields.
                        latest = latest ?? transaction;
                    }

                    if (latest != null)
                    {
                        // A transaction with no recorded state is shown as "pending-event-report".
                        summary.LatestState = Normalize(latest.ReportDeliveryState) ?? "pending-event-report";
                        summary.LatestReceivedUtc = Normalize(latest.RequestReceivedUtc);
                        // When no completion time exists, the last attempt time is shown instead.
                        summary.LatestCompletedUtc = Normalize(latest.LastReportCompletedUtc) ?? Normalize(latest.LastReportAttemptUtc);
                        // The destination reads as AE@host:port, with "(unknown)" for a blank AE
                        // or host, or for a port of zero or below.
                        summary.LatestDestination = JoinDisplayParts(
                            string.Empty,
                            Normalize(latest.ReportDestinationAETitle) ?? "(unknown)",
                            "@",
                            Normalize(latest.ReportDestinationHost) ?? "(unknown)",
                            ":",
                            latest.ReportDestinationPort > 0 ? latest.ReportDestinationPort.ToString(CultureInfo.InvariantCulture) : "(unknown)");
                        summary.LatestFailureDetail = Normalize(latest.LastReportFailureDetail);
                        summary.LatestDurabilityPolicy = Normalize(latest.DurabilityPolicy);
                    }

                    // A summary is stored only after a successful read, so a remote whose journal
                    // read throws has no entry.
                    summaries[aeTitle] = summary;
                }
                catch (Exception ex)
                {
                    // Errors from the diagnostic write itself are swallowed so the loop can go on
                    // to the next remote.
                    try
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "DicomStorageCommitment",
                            $"stage=dashboard-journal-read-failed requestorAe={aeTitle}",
                            ex).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }
            }

            return summaries;
        }

        /// <summary>
        /// The return value counts rows that missed the cache and went to the resolver, not rows
        /// that actually received text.
        /// </summary>
        private static async Task<int> HydrateRetainedTrafficPreviewAsync(IList<DicomTrafficEventRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return 0;
            }

            var hydrated = 0;
            // These lookup maps live for one call and are handed to the resolver with each row.
            var recordBySop = new Dictionary<string, LocalDicomIndexRecord>(StringComparer.OrdinalIgnoreCase);
            var recordByReceipt = new Dictionary<string, LocalDicomIndexRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (row == null)
                {
                    continue;
                }

                var cacheKey = RetainedCacheKey(row);
                LocalDicomIndexRecord record = null;
                lock (sRetainedCache)
                {
                    // A null cache key is looked up as an empty string, and entries older than
                    // RetainedCacheKeep are ignored as if absent.
                    if (sRetainedCache.TryGetValue(cacheKey ?? string.Empty, out var cached)
                        && DateTimeOffset.UtcNow - cached.Key < RetainedCacheKeep)
                    {
                        record = cached.Value;
                    }
                }

                // Rows with no cache key are never resolved and stay undecorated.
                if (record == null && cacheKey != null)
                {
                    hydrated++;
                    record = await ResolveRetainedRecordAsync(row, recordBySop, recordByReceipt).ConfigureAwait(false);
                    if (record != null)
                    {
                        lock (sRetainedCache)
                        {
                            // At the size limit the whole cache is cleared before the new entry is
                            // added.
                            if (sRetainedCache.Count >= RetainedCacheLimit)
                            {
                                sRetainedCache.Clear();
                            }
                            sRetainedCache[cacheKey!] = new KeyValuePair<DateTimeOffset, LocalDicomIndexRecord>(DateTimeOffset.UtcNow, record);
                        }
                    }
                }

                // Rows with no resolved record keep whatever retained text they already had.
                if (record != null)
                {
                    row.RetainedPatientText = BuildRetainedPatientText(record);
                    row.RetainedStudyText = BuildRetainedStudyText(record);
                    row.RetainedSourceText = BuildRetainedSourceText(record);
                    row.RetainedStatusText = BuildRetainedStatusText(record);
                }
            }

            return hydrated;
        }

        private static async Task<IReadOnlyList<LocalDicomIndexRecord>> TryGetHfa3RetainedIndexRecordsAsync(string sourceWorkingName)
        {
            // Records are made unique by SOP instance UID across all SOP class queries, keeping
            // the first one seen.
            var unique = new Dictionary<string, LocalDicomIndexRecord>(StringComparer.OrdinalIgnoreCase);
            var scope = Normalize(sourceWorkingName);
            foreach (var sopClassUid in Hfa3HistoricalExportSopClassUids)
            {
                // Each SOP class is queried on its own with the same scope and per-class limit,
                // and evicted instances are included.
                var records = await LocalDicomIndexStore.Instance.QueryInstancesAsync(new LocalDicomQueryCriteria
                {
                    SopClassUid = sopClassUid,
                    SourceWorkingName = scope,
                    MaxResults = Hfa3RetainedIndexPerSopClassLimit,
                    IncludeEvicted = true
                }).ConfigureAwait(false);

                foreach (var record in records ?? Array.Empty<LocalDicomIndexRecord>())
                {
                    var sop = Normalize(record?.SopInstanceUid);
                    // Records with a blank SOP instance UID are dropped, so the result can be
                    // shorter than the rows returned.
                    if (string.IsNullOrWhiteSpace(sop) || unique.ContainsKey(sop))
                    {
                        continue;
                    }

                    unique.Add(sop, record);
                }
            }

            return unique.Values.ToList();
        }
    }
}
