/*
 * Decides, before a received DICOM file goes through normal ingest, whether it duplicates an
 * instance already in the local index. The index is initialized, a record is built from the
 * working file, and its SOP Instance UID is looked up. A same-SOP row with a different content
 * hash yields a continue result; otherwise the decision passes to the DradeZa duplicate skip
 * check. A null result means normal ingest proceeds, including when any step throws. Separate
 * helpers deliver pending storage-commitment reports for each indexed SOP of an app image and
 * write the recovery journal into the index folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomRepositoryService
    {
        internal enum RequeueOutcome
        {
            Copied,
            AlreadyInWorking,
            FileMissing,
            Failed
        }

        private async Task<LocalDicomRepositoryReceivePreflightResult> TryDeferLocalRepositoryDuplicateAsync(StorageFile workingDicomFile, string sourceWorkingName, LocalDicomPresenceCheckStats stats)
        {
            if (workingDicomFile is null)
                return null;

            // The timer covers the whole check, and the finally block stores its elapsed
            // milliseconds on every exit path, including early null returns and failures.
            var scanStopwatch = Stopwatch.StartNew();
            try
            {
                await LocalDicomIndexStore.Instance.InitializeAsync();
                var incomingRecord = await BuildRecordAsync(
                    workingDicomFile,
                    sourceWorkingName,
                    Guid.Empty,
                    "dicom-c-store");
                if (incomingRecord is null)
                    return null;

                // Without a SOP UID the ambiguity test is skipped and only the skip check runs.
                if (!string.IsNullOrWhiteSpace(incomingRecord.SopInstanceUid))
                {
                    var sharedSopCandidates = await LocalDicomIndexStore.Instance
                        .TryGetInstancesBySopAsync(incomingRecord.SopInstanceUid);
                    // A null candidate list is treated as empty and null rows are dropped, so only
                    // real content hashes reach the ambiguity test.
                    if (CloudPresenceCheck.IsSopOnlyMatchAmbiguous(
                        (sharedSopCandidates ?? Array.Empty<LocalDicomIndexRecord>())
                            .Where(row => row != null)
                            .Select(row => row.ContentSha256),
                        incomingRecord.ContentSha256))
                    {
                        // Returning here, before the skip check, keeps a same-UID instance with
                        // different content from being treated as already saved.
                        return CreateContinuePreflightResult(
                            incomingRecord,
                            "shared-sop-different-content",
                            FindDifferentContentSibling(sharedSopCandidates, incomingRecord.ContentSha256));
                    }
                }

                var skipResult = await TrySkipExistingDradeZaDuplicateAsync(
                    workingDicomFile,
                    sourceWorkingName,
                    "dicom-c-store",
                    incomingRecord,
                    stats);
                // Matched is written only when the skip check produced a result; otherwise the
                // caller's stats keep their prior value.
                if (skipResult != null && stats != null)
                {
                    stats.Matched = IsAlreadySavedPreflightOutcome(skipResult.Outcome);
                    skipResult.PresenceCheckStats = stats;
                }
                return skipResult;
            }
            catch (Exception ex)
            {
                // The exception is logged as a support diagnostic and swallowed, so a failed
                // presence check does not block ingest.
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    "Deferred DradeZa presence check failed; continuing normal ingest.",
                    ex);
                return null;
            }
            finally
            {
                if (stats != null)
                    stats.ElapsedMs = scanStopwatch.ElapsedMilliseconds;
            }
        }

        private async Task BackfillDradeZaReceiptsForAppImageAsync(Guid appImageId)
        {
            var rows = await LocalDicomIndexStore.Instance.QueryInstancesByAppImageIdAsync(appImageId.ToString())
                ?? Array.Empty<LocalDicomIndexRecord>();
            foreach (var row in rows)
            {
                // Null rows and rows without a SOP UID are skipped, since delivery is keyed by
                // SOP.
                if (string.IsNullOrWhiteSpace(row?.SopInstanceUid))
                    continue;

                await LocalDicomStorageCommitmentService.Instance
                    .DeliverPendingEventReportsForSopAsync(row.SopInstanceUid)
                    .ConfigureAwait(false);
            }
        }

        private static async Task PublishRecoveryJournalAsync(StorageFolder indexFolder, List<string> journal)
        {
            // OpenIfExists reuses an existing journal file, and WriteLinesAsync then replaces its
            // contents with the given lines.
            var tempFile = await indexFolder.CreateFileAsync(
                SharedSopRecoveryJournalName,
                CreationCollisionOption.OpenIfExists);
            await FileIO.WriteLinesAsync(tempFile, journal);
        }
    }
}
