/*
 * Imports chosen Optos visits on demand by pushing each visit's secondary image files through the
 * watcher's own copy path. ImportVisitsAsync checks the preconditions, then waits for the poll
 * claim so the import does not run alongside a watcher poll. It then finds the Images\Secondary
 * folder and calls ImportOneVisitAsync once per visit key, tallying and reporting each outcome.
 * Each per-file step reads and writes the shared seen-ledger under mLedgerLock and sets
 * mLedgerDirty, so the finally block calls RestoreLedgerAsync before releasing the claim. The last
 * two methods drain finished watcher copies into the same ledger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Writes its result into the caller's outcome instead of returning one. ImportVisitsAsync
        /// calls it while holding the poll claim.
        /// </summary>
        private async Task ImportOneVisitAsync(
            VantageVisit visit,
            StorageFolder secondaryFolder,
            bool reimport,
            int generation,
            OptosAdvanceImportOutcome outcome)
        {
            // A visit with no photos is marked Skipped without opening any file.
            if (visit.PhotoCount == 0)
            {
                outcome.Result = OptosAdvanceImportResult.Skipped;
                outcome.Detail = "no photos in this visit";
                return;
            }
            // These three counters, together with outcome.Copied, decide the final Result below.
            int notOnThisPc = 0;
            int failed = 0;
            string lastFailure = null;
            foreach (string fileName in visit.SecondaryFileNames)
            {
                // If the watcher's run generation has changed, the import counts one failure and
                // stops. Any files not reached yet are left out of every counter.
                if (!this.IsRunActive(generation))
                {
                    failed++;
                    lastFailure = "the watcher stopped";
                    break;
                }
                // Stamps the time each file starts, giving other threads a recent sign of
                // progress.
                Volatile.Write(ref this.mLastProgressUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                bool alreadySeen;
                // Other methods change the ledger under this same lock, so the lookup must hold it
                // too.
                lock (this.mLedgerLock)
                {
                    alreadySeen = this.mLedger.TryGet(fileName, out OptosLocalSeenLedgerRow _);
                }
                // A file already in the ledger is skipped unless reimport is set, and no counter
                // records it. A visit whose files were all skipped this way ends as
                // AlreadyImported.
                if (alreadySeen && !reimport)
                {
                    continue;
                }
                try
                {
                    var entry = new SecondaryEntry
                    {
                        Name = fileName,
                        HasStamp = false
                    };
                    // The Missing, SizeBytes, LastWriteUtcTicks and File values read below come
                    // from this probe.
                    await entry.EnsureStampAsync(secondaryFolder);
                    this.CountProbeError(entry);
                    // A file absent from the Secondary folder is counted as not on this PC, not as
                    // a failure.
                    if (entry.Missing)
                    {
                        notOnThisPc++;
                        continue;
                    }
                    var observation = new OptosLocalFileObservation
                    {
                        FileName = entry.Name,
                        SizeBytes = entry.SizeBytes,
                        LastWriteUtcTicks = entry.LastWriteUtcTicks
                    };
                    // Reuses the file handle from the probe when it has one; otherwise the file is
                    // fetched by name.
                    StorageFile file = entry.File ?? await secondaryFolder.GetFileAsync(entry.Name);
                    ValidatedSecondarySnapshot snapshot = await this.ReadValidatedSecondaryAsync(file, observation);
                    // The last argument is true only when a file already in the ledger is being
                    // reimported. A false return counts as a refused hand-over.
                    if (!await this.ProcessStableFileAsync(generation, secondaryFolder, file, snapshot, false, alreadySeen && reimport))
                    {
                        failed++;
                        lastFailure = "hand-over to DradeZa refused";
                        continue;
                    }
                    long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    lock (this.mLedgerLock)
                    {
                        // A name found in the earlier lookup gets MarkRevision; a new name gets
                        // Add.
                        if (alreadySeen)
                        {
                            this.mLedger.MarkRevision(observation.FileName, observation.SizeBytes, observation.LastWriteUtcTicks,
                                snapshot.ContentSha256, nowTicks);
                        }
                        else
                        {
                            this.mLedger.Add(observation.FileName, observation.SizeBytes, observation.LastWriteUtcTicks,
                                snapshot.ContentSha256, nowTicks);
                        }
                    }
                    // This flag makes ImportVisitsAsync's finally block call RestoreLedgerAsync.
                    this.mLedgerDirty = true;
                    this.ClearMissingRow(observation.FileName);
                    // Remove returns true only if the name was in the baseline, so the baseline is
                    // marked dirty only when it really changed.
                    if (this.mInitialUnledgeredBaseline.Remove(observation.FileName))
                    {
                        this.mBaselineDirty = true;
                    }
                    this.ClearRetryClock(observation.FileName);
                    Interlocked.Increment(ref this.mIngestedCount);
                    outcome.Copied++;
                }
                catch (Exception e)
                {
                    // Any exception fails only this file, and the loop goes on to the next one.
                    failed++;
                    lastFailure = e.GetType().Name;
                }
            }
            // Imported wins if even one file was copied. Example: 5 photos, 3 copied, 1 missing
            // and 1 failed gives "3 of 5 copied, 1 not on this PC, 1 failed". Failed comes next,
            // then NotOnThisPc, then AlreadyImported when nothing was counted.
            if (outcome.Copied > 0)
            {
                outcome.Result = OptosAdvanceImportResult.Imported;
                outcome.Detail = outcome.Copied.ToString(CultureInfo.InvariantCulture) + " of " +
                    visit.PhotoCount.ToString(CultureInfo.InvariantCulture) + " copied" +
                    (notOnThisPc > 0 ? ", " + notOnThisPc.ToString(CultureInfo.InvariantCulture) + " not on this PC" : "") +
                    (failed > 0 ? ", " + failed.ToString(CultureInfo.InvariantCulture) + " failed" : "");
            }
            else if (failed > 0)
            {
                outcome.Result = OptosAdvanceImportResult.Failed;
                outcome.Detail = "couldn't copy the files (" + (lastFailure ?? "see support log") + ")";
            }
            else if (notOnThisPc > 0)
            {
                outcome.Result = OptosAdvanceImportResult.NotOnThisPc;
                outcome.Detail = "files not on this PC";
            }
            else
            {
                outcome.Result = OptosAdvanceImportResult.AlreadyImported;
                outcome.Detail = "in DradeZa (copied by this PC)";
            }
        }

        /// <summary>
        /// Public entry point. On success it sets Ok and the per-result counts; otherwise it sets
        /// FailureSentence and leaves Ok false.
        /// </summary>
        public async Task<OptosAdvanceImportSummary> ImportVisitsAsync(
            IReadOnlyList<string> visitKeys,
            bool reimport,
            IProgress<OptosAdvanceImportOutcome> progress)
        {
            var summary = new OptosAdvanceImportSummary();
            // No keys means nothing to do, which counts as success.
            if (visitKeys == null || visitKeys.Count == 0)
            {
                summary.Ok = true;
                return summary;
            }
            // The checks run in order and the first one that fails decides the sentence. None of
            // them touch the claim or the ledger.
            if (!App.aAutoSave)
            {
                summary.FailureSentence = "Importing needs AutoSave turned on in DradeZa settings.";
                return summary;
            }
            if (!StorageMgr.CheckIfAuthenticated())
            {
                summary.FailureSentence = "Sign in to DradeZa first.";
                return summary;
            }
            if (App.aWorkingFolder == null)
            {
                summary.FailureSentence = "DradeZa's working folder is not ready yet; try again in a moment.";
                return summary;
            }
            if (!this.IsRunning)
            {
                summary.FailureSentence = "Turn on \"Watch the Optos image folder\" first; the import uses the watcher's copy path.";
                return summary;
            }
            int generation;
            // The generation is read under the timer lock. Every IsRunActive check then compares
            // against it, so a watcher stop or restart halts the file loop.
            lock (this.mTimerLock)
            {
                generation = this.mRunGeneration;
            }
            Stopwatch waited = Stopwatch.StartNew();
            int claim;
            // TryClaim returns 0 while the watcher holds the claim. The code retries every 200 ms
            // until ImportGateWait has elapsed, and the non-zero token it gets is handed back in
            // finally.
            while ((claim = this.mPollClaim.TryClaim()) == 0)
            {
                if (waited.Elapsed > ImportGateWait)
                {
                    summary.FailureSentence = "The Optos watcher is busy; try again in a minute.";
                    return summary;
                }
                await Task.Delay(200).ConfigureAwait(false);
            }
            try
            {
                try
                {
                    // The ledger must be loaded before ImportOneVisitAsync looks up names in it.
                    await this.EnsureLedgerLoadedAsync();
                    VantageDatabaseAdapter adapter = Volatile.Read(ref this.mDatabaseAdapter);
                    StorageFolder storeFolder = await ConfigService.GetOptosLocalStoreFolder();
                    // TryGetItemAsync gives null when the item is absent, and the as cast gives
                    // null when it is not a folder. Either way the null is caught by the check
                    // below.
                    StorageFolder imagesFolder = storeFolder == null
                        ? null
                        : await storeFolder.TryGetItemAsync("Images") as StorageFolder;
                    StorageFolder secondaryFolder = imagesFolder == null
                        ? null
                        : await imagesFolder.TryGetItemAsync("Secondary") as StorageFolder;
                    if (adapter == null || secondaryFolder == null)
                    {
                        summary.FailureSentence = adapter == null
                            ? "DradeZa has not read the Optos database yet; try again in a minute."
                            : "The Optos folder has no Images\\Secondary folder to copy from.";
                        return summary;
                    }
                    foreach (string visitKey in visitKeys)
                    {
                        var outcome = new OptosAdvanceImportOutcome
                        {
                            VisitKey = visitKey
                        };
                        // A key the adapter no longer knows counts as Skipped and is still
                        // reported.
                        if (!adapter.TryGetVisit(visitKey, out VantageVisit visit))
                        {
                            outcome.Result = OptosAdvanceImportResult.Skipped;
                            outcome.Detail = "this visit is no longer in the Optos database";
                        }
                        else
                        {
                            outcome.Photos = visit.PhotoCount;
                            await this.ImportOneVisitAsync(visit, secondaryFolder, reimport, generation, outcome);
                        }
                        // Any result outside these four cases, including Failed, adds to
                        // summary.Failed.
                        switch (outcome.Result)
                        {
                            case OptosAdvanceImportResult.Imported:
                                summary.Imported++;
                                break;
                            case OptosAdvanceImportResult.AlreadyImported:
                                summary.AlreadyImported++;
                                break;
                            case OptosAdvanceImportResult.Skipped:
                                summary.Skipped++;
                                break;
                            case OptosAdvanceImportResult.NotOnThisPc:
                                summary.NotOnThisPc++;
                                break;
                            default:
                                summary.Failed++;
                                break;
                        }
                        // Progress is reported once per visit, after it is tallied.
                        progress?.Report(outcome);
                    }
                    // Ok means the loop finished; per-visit failures show up only in the counts.
                    summary.Ok = true;
                }
                catch (Exception e)
                {
                    // An exception here abandons the remaining visits, but the finally block still
                    // runs.
                    summary.FailureSentence = "Import failed (" + e.GetType().Name + "). Send support log if it repeats.";
                }
            }
            finally
            {
                // Errors while writing the ledger are swallowed, so the claim is always released.
                try
                {
                    if (this.mLedgerDirty)
                    {
                        await this.RestoreLedgerAsync();
                    }
                }
                catch
                {
                }
                // The claim is released only after the ledger write, so a poll cannot start until
                // it is done.
                this.mPollClaim.Release(claim);
            }
            return summary;
        }

        /// <summary>
        /// Moves completed watcher copies into the ledger, and does nothing once the given run
        /// generation is no longer active.
        /// </summary>
        private async Task LedgerSupersededCopiesAsync(int generation, string storePath)
        {
            if (!this.IsRunActive(generation))
            {
                return;
            }
            int droppedOtherFolder = 0;
            int ledgered;
            lock (this.mLedgerLock)
            {
                // DrainInto returns how many copies it ledgered and sets droppedOtherFolder for
                // copies that do not belong to storePath.
                ledgered = this.mCompletedCopies.DrainInto(
                    this.mLedger, DateTimeOffset.UtcNow.UtcDateTime.Ticks, storePath, out droppedOtherFolder);
            }
            if (ledgered > 0)
            {
                this.mLedgerDirty = true;
            }
            // A stage is recorded only when something was ledgered or dropped, keeping idle calls
            // out of the log.
            if (ledgered > 0 || droppedOtherFolder > 0)
            {
                await RecordStageAsync("optos-local-superseded-copies-ledgered",
                    "count=" + ledgered.ToString(CultureInfo.InvariantCulture) +
                    " droppedOtherFolder=" + droppedOtherFolder.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Drains finished copies first, so a file the watcher has just copied is found in the
        /// ledger.
        /// </summary>
        private async Task<bool> IsLedgeredAfterSupersededCopiesAsync(int generation, string storePath, string fileName)
        {
            await this.LedgerSupersededCopiesAsync(generation, storePath);
            lock (this.mLedgerLock)
            {
                return this.mLedger.TryGet(fileName, out OptosLocalSeenLedgerRow _);
            }
        }
    }
}
