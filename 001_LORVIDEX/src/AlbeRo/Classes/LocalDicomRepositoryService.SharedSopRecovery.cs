/*
 * Re-queues DICOM instances that arrived by C-Store and were left behind when another index record
 * shared their SOP instance UID, logs unsent-image checks, and registers a cached DICOM file under
 * a saved record's source fields. Recovery first replays a journal of internal instance ids kept
 * in the index folder, then scans sibling/owner pairs from the index store. For each sibling
 * judged dropped, it journals the id, clears its app image link and copies its retained file back
 * into the working folder. The journal is rewritten around each step, so a run cut off midway
 * resumes on the next call.
 */
using LORVIDEX.Core.Ingest;
using Microsoft.WindowsAzure.MobileServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>
        /// Runs at most one pass at a time through a static gate, tallies outcomes, and reports
        /// them once at the end.
        /// </summary>
        internal static async Task RecoverSharedSopSkippedSiblingsAsync()
        {
            // A zero timeout makes this non-blocking, so a second caller leaves at once instead of
            // queueing behind a running pass. The return sits outside the try, so the finally
            // block does not release a gate this call never took.
            if (!await sSharedSopRecoveryGate.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }

            int candidates = 0;
            int requeued = 0;
            int resumed = 0;
            int alreadyInWorking = 0;
            int missingFile = 0;
            int failed = 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                try
                {
                    StorageFolder workingFolder = App.aWorkingFolder;
                    StorageFolder indexFolder = App.aDicomStoreIndexFolder;
                    if (workingFolder == null || indexFolder == null)
                    {
                        // Because this return is inside the try, the finally block still releases
                        // the gate. All counters are zero here, so no summary is written.
                        return;
                    }

                    await LocalDicomIndexStore.Instance.InitializeAsync();
                    List<string> journal = await ReadSharedSopRecoveryJournalAsync(indexFolder);

                    // The loop works on a snapshot because it removes entries from the journal as
                    // it goes.
                    foreach (string internalInstanceId in journal.ToList())
                    {
                        LocalDicomIndexRecord record = await LocalDicomIndexStore.Instance.TryGetByInternalInstanceIdAsync(internalInstanceId);
                        // Only records still without an app image identity and still of source
                        // kind "dicom-c-store" are copied again. An id whose record is gone or no
                        // longer qualifies is just dropped from the journal at the end of the
                        // loop.
                        if (record != null
                            && !HasAppImageIdentity(record)
                            && string.Equals((record.SourceKind ?? string.Empty).Trim(), "dicom-c-store", StringComparison.OrdinalIgnoreCase))
                        {
                            RequeueOutcome outcome = await Instance.CopyRetainedToWorkingAsync(record, workingFolder);
                            // A failed copy skips the removal below, so the id stays in the
                            // journal and is retried on the next run.
                            if (outcome == RequeueOutcome.Failed)
                            {
                                failed++;
                                continue;
                            }

                            if (outcome == RequeueOutcome.Copied)
                            {
                                resumed++;
                            }
                            else if (outcome == RequeueOutcome.AlreadyInWorking)
                            {
                                alreadyInWorking++;
                            }
                            else
                            {
                                missingFile++;
                            }
                        }

                        journal.Remove(internalInstanceId);
                    }

                    // The pruned journal is written once after the resume pass, before any new
                    // sibling is added.
                    await WriteSharedSopRecoveryJournalAsync(indexFolder, journal);

                    // A sibling can appear in more than one pair. The case-insensitive set handles
                    // it only once per pass, on its first pairing.
                    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    IReadOnlyList<KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord>> pairs = await LocalDicomIndexStore.Instance.QuerySharedSopLinkedSiblingsAsync();
                    foreach (KeyValuePair<LocalDicomIndexRecord, LocalDicomIndexRecord> pair in pairs)
                    {
                        LocalDicomIndexRecord sibling = pair.Key;
                        LocalDicomIndexRecord owner = pair.Value;
                        if (!seen.Add(sibling.InternalInstanceId)
                            || !SharedSopSkipRecovery.IsDroppedSibling(
                                sibling.SourceKind,
                                sibling.SopInstanceUid,
                                sibling.ContentSha256,
                                sibling.AppImageId,
                                sibling.ReceivedUtc,
                                owner.SourceKind,
                                owner.SopInstanceUid,
                                owner.ContentSha256,
                                owner.AppImageId))
                        {
                            continue;
                        }

                        candidates++;
                        // With no retained file there is nothing to copy back. The sibling is
                        // counted as missing and left untouched: it is not journaled and its link
                        // is not cleared.
                        if (!HasExistingRetainedFile(sibling))
                        {
                            missingFile++;
                            continue;
                        }

                        // The id is saved before the link is cleared. If the run stops after the
                        // clear but before the copy, the resume pass at the start of the next run
                        // still finds it.
                        journal.Add(sibling.InternalInstanceId);
                        await WriteSharedSopRecoveryJournalAsync(indexFolder, journal);

                        if (!await LocalDicomIndexStore.Instance.TryClearWrongAppImageLinkAsync(sibling.InternalInstanceId, sibling.AppImageId))
                        {
                            // The clear did not succeed, so the id is taken back out of the
                            // journal and the next run's resume pass will not act on it.
                            journal.Remove(sibling.InternalInstanceId);
                            await WriteSharedSopRecoveryJournalAsync(indexFolder, journal);
                            failed++;
                            continue;
                        }

                        RequeueOutcome outcome = await Instance.CopyRetainedToWorkingAsync(sibling, workingFolder);
                        // As in the resume pass, a failed copy leaves the id journaled for a
                        // retry.
                        if (outcome == RequeueOutcome.Failed)
                        {
                            failed++;
                            continue;
                        }

                        if (outcome == RequeueOutcome.Copied)
                        {
                            requeued++;
                        }
                        else if (outcome == RequeueOutcome.AlreadyInWorking)
                        {
                            alreadyInWorking++;
                        }
                        else
                        {
                            missingFile++;
                        }

                        // The journal is persisted after every finished sibling, so on-disk state
                        // never lags more than one sibling behind.
                        journal.Remove(sibling.InternalInstanceId);
                        await WriteSharedSopRecoveryJournalAsync(indexFolder, journal);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the whole pass and counts as one failure. Ids already
                    // written to the journal stay there for the next run.
                    failed++;
                    await App.AppendSupportDiagnosticAsync("LocalDicomRepository", "stage=shared-sop-recovery outcome=error", ex);
                }
            }
            finally
            {
                // requeued is left out of the sum because every requeue also raised candidates. An
                // idle pass therefore writes neither diagnostics nor telemetry.
                if (candidates + resumed + alreadyInWorking + missingFile + failed > 0)
                {
                    string summary = string.Format(
                        "stage=shared-sop-recovery candidates={0} requeued={1} resumed={2} alreadyInWorking={3} missingFile={4} failed={5} elapsedMs={6}",
                        candidates,
                        requeued,
                        resumed,
                        alreadyInWorking,
                        missingFile,
                        failed,
                        stopwatch.ElapsedMilliseconds);
                    await App.AppendSupportDiagnosticAsync("LocalDicomRepository", summary, null);

                    Dictionary<string, double> metrics = new Dictionary<string, double>
                    {
                        { "candidates", candidates },
                        { "requeued", requeued },
                        { "resumed", resumed },
                        { "alreadyInWorking", alreadyInWorking },
                        { "missingFile", missingFile },
                        { "failed", failed },
                        { "elapsedMs", stopwatch.ElapsedMilliseconds },
                    };
                    App.LogTelemetry("DicomSharedSopRecovery", null, null, metrics);
                }

                // Releasing in finally keeps the gate usable after an exception or an early return
                // inside the try.
                sSharedSopRecoveryGate.Release();
            }
        }

        /// <summary>
        /// Always appends a support diagnostic line, but sends telemetry only up to a per-process
        /// cap, with separate counts for Skip and for every other verdict.
        /// </summary>
        private static async Task LogUnsentImageCheckAsync(
            StorageFile workingFile,
            UnsentImageVerdict verdict,
            string reason,
            string branch,
            Guid appImageId,
            LocalDicomIndexRecord row)
        {
            // A null file or a null name both appear as "(unknown)".
            string workingName = workingFile != null ? (workingFile.Name ?? "(unknown)") : "(unknown)";

            await App.AppendSupportDiagnosticAsync(
                "LocalDicomRepository",
                "stage=receive-preflight outcome=unsent-image-check verdict=" + verdict.ToString()
                    + " reason=" + reason
                    + " branch=" + branch
                    + " appImageId=" + appImageId.ToString("D")
                    + " sopInstanceUid=" + (NormalizeText(row?.SopInstanceUid) ?? "(unknown)")
                    + " workingFile=" + workingName
                    + " cloudDurability=" + DescribeCloudOriginalDurability(row),
                null);

            bool isSkip = verdict == UnsentImageVerdict.Skip;
            // Interlocked keeps the static counters exact when checks run at the same time.
            int count = isSkip
                ? Interlocked.Increment(ref sUnsentImageSkipTelemetryCount)
                : Interlocked.Increment(ref sUnsentImageTelemetryCount);
            // Example: the 300th call of one kind sends a full event, the 301st sends only the
            // capped marker, and the 302nd and later send nothing.
            if (count > 301)
            {
                return;
            }

            if (count == 301)
            {
                Dictionary<string, string> capProperties = new Dictionary<string, string>
                {
                    { "cap", UnsentImageTelemetrySessionCap.ToString() },
                    { "verdicts", isSkip ? "Skip" : "Resume+Wait" },
                };
                App.LogTelemetry("UnsentImageCheckTelemetryCapped", null, capProperties, null);
                return;
            }

            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                { "verdict", verdict.ToString() },
                { "reason", reason ?? "(none)" },
                { "branch", branch ?? "(none)" },
                { "appImageId", appImageId.ToString("D") },
                { "sopInstanceUid", NormalizeText(row?.SopInstanceUid) ?? "(unknown)" },
                { "file", workingName },
                { "rowSourceKind", NormalizeText(row?.SourceKind) ?? "(none)" },
                { "rowSourceWorkingName", NormalizeText(row?.SourceWorkingName) ?? "(none)" },
                { "cloudDurability", DescribeCloudOriginalDurability(row) },
            };
            App.LogTelemetry("UnsentImageCheck", null, properties, null);
        }

        /// <summary>
        /// Copies the saved record's source kind and working name onto the incoming record, then
        /// registers the cached file with those same values and Guid.Empty in the Guid argument. If
        /// either record is null, nothing is copied; a null saved record passes null for both
        /// source values.
        /// </summary>
        private async Task<LocalDicomRepositoryRegistrationResult> RegisterWithSavedSourceAsync(
            LocalDicomIndexRecord incomingRecord,
            LocalDicomIndexRecord savedRecord,
            StorageFile cachedDicomFile)
        {
            if (incomingRecord != null && savedRecord != null)
            {
                incomingRecord.SourceKind = savedRecord.SourceKind;
                incomingRecord.SourceWorkingName = savedRecord.SourceWorkingName;
            }

            return await TryRegisterCachedDicomDetailedAsync(
                cachedDicomFile,
                savedRecord?.SourceWorkingName,
                Guid.Empty,
                savedRecord?.SourceKind,
                incomingRecord);
        }
    }
}
