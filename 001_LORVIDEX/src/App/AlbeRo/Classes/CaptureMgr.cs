/*
 * Looks up trial patients by a typed EMR id, and moves each newly seen inbox capture file into the
 * local "future" folder once it has settled. MoveInboxFileAsync wraps MoveInboxFileCoreAsync,
 * which takes a file through several stages: a stamp probe, settle signals from the "input"
 * folder, a run-row idempotency check, the intake evaluation, a timestamp stability check, a copy
 * under a unique name, a check of that copy, and finally deleting the source and marking the
 * filename. Each stage can end the attempt early with an InboxFileOutcome, and a file that is
 * still waiting is left in place to be tried in a later round. Counters for the round build up on
 * the shared InboxRoundTally.
 */
using System;
using Windows.Storage;
using Windows.Storage.AccessCache;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.ApplicationModel;
using System.Linq;
using LORVIDEX.Core;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls.Primitives;
using BitMiracle.LibTiff.Classic;
using System.IO.Compression;
using Settings = LORVIDEX.Core.Models.Settings;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// The typed id is normalized before the lookup, and a null result from the service becomes
        /// an empty collection, so the filters below never see a null sequence.
        /// </summary>
        public static async Task<List<Patient>> FindPatientAsync(string typedId)
        {
            var rows = await ApiService.Instance
                           .LoadTrialPatientsByEmrIdAsync(LORVIDEX.Core.Ingest.SolosLensmeterExport.NormalizeEmrId(typedId))
                       ?? new ObservableCollection<Patient>();

            // Filtering happens before de-duplication, so a deleted row cannot win the group. For
            // example, rows Id 5 (deleted), Id 5 (active) and Id 7 give [5 (active), 7]. A patient
            // with no StudyStatus is kept.
            var matches = rows
                .Where(p => p != null)
                .Where(p => p.MergeState == Patient.PatientMergeState.Active)
                .Where(p => !p.Deleted)
                .Where(p => (p.StudyStatus == null || p.StudyStatus.Deleted != true))
                .GroupBy(p => p.Id)
                .Select(group => group.First())
                .ToList();
            return matches;
        }

        /// <summary>
        /// Updates tally counters only when tally is non-null. UnauthorizedAccess, FileNotFound and
        /// IO exceptions end as SecurityFault, and any other exception is logged and ends as
        /// TransientException, so only exceptions thrown inside that catch reach the caller.
        /// </summary>
        private static async Task<InboxFileOutcome> MoveInboxFileCoreAsync(StorageFile newFile, DateTimeOffset watchFileSeenAtUtc, InboxRoundTally tally)
        {
            string filePath = newFile.Path;
            try
            {
                // The stamp is read first because its ProbeError and MetadataRowCount feed the
                // busy counters, the intake evaluation and the copy-time log below.
                var before = await GetInboxStampAsync(newFile).ConfigureAwait(false);
                // Only these two probe errors are counted as busy skips. Counting does not stop
                // processing, and the file still goes through the stages below.
                if (tally != null && (string.Equals(before.ProbeError, "attrs-temporarily-unavailable", System.StringComparison.Ordinal)
                    || string.Equals(before.ProbeError, "attrs-error", System.StringComparison.Ordinal)))
                {
                    // A blocking centre summary is a normal CSV exported while the file is open. Count it
                    // distinctly so we can tell a busy-basket round from no-file or watch-stopped rounds.
                    if (string.Equals(before.ProbeError, "attrs-temporarily-unavailable", System.StringComparison.Ordinal)
                        && CaptureBoxWatcher.LooksLikeCentreSummaryCsv(filePath))
                    {
                        tally.CentreSummaryBusySkips++;
                    }
                    else
                    {
                        tally.FilesBusySkipped++;
                    }
                }

                // The "input" folder is created if it is missing, so that the settle signals can
                // be read from it.
                var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("input", CreationCollisionOption.OpenIfExists);
                var signals = await LORVIDEX.Core.Ingest.InboxFileSettleSignals.ReadAsync(folder, filePath).ConfigureAwait(false);
                // A non-null result means a run row for this file already exists. The file is then
                // logged, marked processed with that result and filename-marked, and reported as
                // Moved without being copied or deleted.
                var runRowIdempotency = await ValidateRunRowIdempotencyAsync(filePath).ConfigureAwait(false);
                if (runRowIdempotency != null)
                {
                    await AppendCaptureIntakeRowAsync(filePath, signals).ConfigureAwait(false);
                    await MarkWideCaptureProcessedAsync(filePath, runRowIdempotency, null).ConfigureAwait(false);
                    await LORVIDEX.Core.Ingest.FilenameMarkHandshake.TryMarkInboxFileAsync(filePath).ConfigureAwait(false);
                    return InboxFileOutcome.Moved;
                }
                // The intake decision combines the probed metadata row count, the settle signals,
                // the path and the probe error.
                var settle = LORVIDEX.Core.Ingest.InboxCaptureIntake.Evaluate(
                    before.MetadataRowCount,
                    signals,
                    filePath,
                    before.ProbeError);

                // Capture intake registry: record every settled signal, including already-filed and waiting rows.
                await AppendCaptureIntakeRowAsync(filePath, signals).ConfigureAwait(false);

                // An already-filed file is marked processed with no idempotency result and is left
                // in the inbox.
                if (settle.Outcome == LORVIDEX.Core.Ingest.InboxCaptureIntake.InboxIntakeOutcome.AlreadyFiled)
                {
                    await MarkWideCaptureProcessedAsync(filePath, null, null).ConfigureAwait(false);
                    return InboxFileOutcome.AlreadyFiled;
                }

                // Even when intake allows reading, the file's timestamps are compared with the
                // moment the watcher saw it. Passing this check falls through to the watch-active
                // check and the copy.
                if (settle.Outcome == LORVIDEX.Core.Ingest.InboxCaptureIntake.InboxIntakeOutcome.MayReadAndInsert)
                {
                    try
                    {
                        var postBasic = await newFile.GetBasicPropertiesAsync();
                        var dateModifiedUtc = postBasic.DateModified.ToUniversalTime();
                        var dateCreatedUtc = newFile.DateCreated.ToUniversalTime();
                        const double SteadyJitterSeconds = 2.0;
                        // Delays are in seconds relative to the time the watcher saw the file. For
                        // example, a file seen at 10:00:00 and modified at 10:00:03.5 gives a
                        // modifiedDelay of 3.5, which Decide judges together with the 2.0 jitter.
                        var modifiedDelay = (dateModifiedUtc - watchFileSeenAtUtc).TotalSeconds;
                        var createdDelay = (dateCreatedUtc - watchFileSeenAtUtc).TotalSeconds;
                        var decision = LORVIDEX.Core.Ingest.InboxStabilityGuard.Decide(
                            filePath, modifiedDelay, createdDelay, SteadyJitterSeconds);
                        if (decision != LORVIDEX.Core.Ingest.InboxStabilityGuard.Decision.Steady)
                        {
                            // RefusedModifiedAfterWatchStart gets the DateModified message, and
                            // every other non-Steady decision gets the DateCreated message.
                            var why = decision == LORVIDEX.Core.Ingest.InboxStabilityGuard.Decision
                                          .RefusedModifiedAfterWatchStart
                                ? $"DateModified {dateModifiedUtc:o} was {modifiedDelay:0.0}s after the watcher saw it {watchFileSeenAtUtc:o}; waiting for quiet modified+created attrs"
                                : $"DateCreated {dateCreatedUtc:o} was {createdDelay:0.0}s after the watcher saw it {watchFileSeenAtUtc:o}; waiting for quiet modified+created attrs";
                            await AppendCaptureIntakeRowAsync(filePath, signals, $"attrs-still-settling: {why}").ConfigureAwait(false);
                            if (tally != null) tally.FilesWaitingForStableAttrs++;
                            return InboxFileOutcome.WaitingForStableAttrs;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // If the properties could not be read, the guard decides from the path and
                        // its derived TestId alone. Only a Steady decision lets the file continue,
                        // after the failure has been logged.
                        var decision = LORVIDEX.Core.Ingest.InboxStabilityGuard.DecidePostAttrReadFailure(
                            filePath, LORVIDEX.Core.Ingest.CaptureFileDerivedIds.Derive(filePath).TestId);
                        if (decision != LORVIDEX.Core.Ingest.InboxStabilityGuard.Decision.Steady)
                        {
                            if (tally != null) tally.FilesWaitingForStableAttrs++;
                            return InboxFileOutcome.WaitingForStableAttrs;
                        }
                        // Fail-open for housekeeping junk: log, then let the settle gate decide.
                        await AppendCaptureIntakeRowAsync(filePath, signals, $"attrs-post-read-failed: {ex.GetType().Name} {ex.Message} (housekeeping allowlist; fail open)").ConfigureAwait(false);
                    }
                }

                if (settle.Outcome == LORVIDEX.Core.Ingest.InboxCaptureIntake.InboxIntakeOutcome.WaitingForStableAttrs)
                {
                    if (tally != null) tally.FilesWaitingForStableAttrs++;
                    return InboxFileOutcome.WaitingForStableAttrs;
                }

                // Copying is abandoned when watchActive is false, but only when a tally is
                // supplied. The tally then records that the watch stopped before the file
                // finished.
                if (tally != null && !watchActive)
                {
                    tally.WatchStoppedBeforeFileFinished = true;
                    return InboxFileOutcome.WatchStopped;
                }

                var newName = LORVIDEX.Core.Ingest.CaptureFilenameLane.MarkingAndMetadataFilename(filePath);
                var futureFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("future", CreationCollisionOption.OpenIfExists);
                string destName = newName;
                int dup = 1;
                // Free names are probed in order: the lane name first, then the base name plus the
                // separator and 1, then 2, and so on. Numbered names always use
                // MarkingAndMetadataExtension.
                while (await futureFolder.TryGetItemAsync(destName) != null)
                {
                    destName = $"{System.IO.Path.GetFileNameWithoutExtension(newName)}{LORVIDEX.Core.Ingest.CaptureFilenameLane.CollisionSeparator}{dup}{LORVIDEX.Core.Ingest.CaptureFilenameLane.MarkingAndMetadataExtension}";
                    dup++;
                }
                // FailIfExists makes the copy throw if the chosen name was taken after the probe
                // loop, and the outer catch then handles that exception.
                await newFile.CopyAsync(futureFolder, destName, NameCollisionOption.FailIfExists);
                var queuedDst = await futureFolder.GetFileAsync(destName);
                // A failed attribute probe is only logged here; the copy still goes ahead.
                if (LORVIDEX.Core.Ingest.ProbeErrorClassification.IsProbeAttrsError(before.ProbeError))
                {
                    await AppendCaptureIntakeRowAsync(filePath, signals, $"attrs-probe-failed(copy-only): {before.ProbeError} from={filePath} to={queuedDst.Path}").ConfigureAwait(false);
                }
                // Both checks run on the copy. If either fails, the copy is removed and the source
                // stays in the inbox.
                var postCopyAttrError = await ValidateDestinationAttrsAfterCopyAsync(queuedDst, filePath).ConfigureAwait(false);
                var copyIdempotency = await ValidateRunRowIdempotencyAsync(queuedDst.Path).ConfigureAwait(false);
                if (postCopyAttrError != null || copyIdempotency != null)
                {
                    // A failed delete is ignored so that the logging and the outcome below still
                    // happen.
                    try { await queuedDst.DeleteAsync(); } catch { }
                    if (postCopyAttrError != null)
                    {
                        await AppendCaptureIntakeRowAsync(filePath, signals, postCopyAttrError).ConfigureAwait(false);
                        if (tally != null) tally.FilesWaitingForStableAttrs++;
                        return InboxFileOutcome.WaitingForStableAttrs;
                    }

                    // A copy that turns out to duplicate an existing run row is treated like the
                    // early idempotency case: it is marked processed and reported as Moved, and
                    // the source is kept.
                    await AppendCaptureIntakeRowAsync(filePath, signals).ConfigureAwait(false);
                    await MarkWideCaptureProcessedAsync(filePath, copyIdempotency, null).ConfigureAwait(false);
                    await LORVIDEX.Core.Ingest.FilenameMarkHandshake.TryMarkInboxFileAsync(filePath).ConfigureAwait(false);
                    return InboxFileOutcome.Moved;
                }
                // The source is deleted only after the copy has passed both checks, and the
                // filename mark comes after the delete.
                await newFile.DeleteAsync();
                await LORVIDEX.Core.Ingest.FilenameMarkHandshake.TryMarkInboxFileAsync(filePath).ConfigureAwait(false);
                if (tally != null) { tally.FilesMoved++; tally.MarkingAndMetadataFiles++; tally.MarkingFilesShipped++; }
                return InboxFileOutcome.Moved;
            }
            catch (System.Exception ex)
            {
                // FileNotFoundException is a subclass of IOException, so the ternary below is what
                // gives it its own "object-not-found" label.
                if (ex is System.UnauthorizedAccessException || ex is System.IO.FileNotFoundException
                    || ex is System.IO.IOException)
                {
                    // Only the first fault in a round is kept, because later faults find
                    // SecurityFaultError already set.
                    if (tally != null && tally.SecurityFaultError == null)
                    {
                        var reason = ex is System.IO.FileNotFoundException
                            ? $"object-not-found: {ex.Message}"
                            : $"{ex.GetType().Name}: {ex.Message}";
                        // The HRESULT is written as eight uppercase hex digits after "0x", with
                        // leading zeros kept.
                        tally.SecurityFaultError = $"{reason} hresult=0x{ex.HResult:X8}";
                    }
                    return InboxFileOutcome.SecurityFault;
                }
                else
                {
                    // Don't stop the watcher. Skip this file and let the watcher continue with the next event.
                    await AppendCaptureIntakeRowAsync(filePath, null).ConfigureAwait(false);
                    return InboxFileOutcome.TransientException;
                }
            }
        }

        /// <summary>
        /// Wraps the core move so that any exception it lets through becomes TransientException
        /// instead of reaching the watcher. The method then logs a diagnostic, counts the file,
        /// records the outcome and notes round progress, in that order.
        /// </summary>
        private static async Task<InboxFileOutcome> MoveInboxFileAsync(StorageFile newFile, DateTimeOffset watchFileSeenAtUtc, InboxRoundTally tally)
        {
            // Every outcome, including an exception thrown by MoveInboxFileCoreAsync, is counted and
            // recorded here once; an exception is logged and the file is tried again later.
            string filePath = newFile.Path;
            InboxFileOutcome outcome;
            Exception thrown = null;
            try
            {
                outcome = await MoveInboxFileCoreAsync(newFile, watchFileSeenAtUtc, tally).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                thrown = ex;
                outcome = InboxFileOutcome.TransientException;
            }

            if (thrown != null)
            {
                // Writing the diagnostic is guarded by an empty catch, so a failure to log cannot
                // stop the counting and recording below.
                try
                {
                    await AppendCapturePipelineDiagnosticAsync(
                        "watch-move-exception",
                        $"Moving an incoming file threw; it is tried again later and the round goes on. " +
                        $"exceptionType={thrown.GetType().Name} hresult=0x{thrown.HResult:X8} message={thrown.Message} file={filePath}"
                    );
                }
                catch { }
            }

            // Moved and AlreadyFiled both count as moved files for the round.
            if (outcome == InboxFileOutcome.Moved || outcome == InboxFileOutcome.AlreadyFiled) tally.FilesMoved++;
            // The outcome is recorded before round progress is noted, so progress tracking already
            // sees this file's result.
            RecordInboxOutcome(newFile, filePath, outcome);
            NoteInboxRoundProgress(tally);
            return outcome;
        }

    }
}
