/*
 * Runs one poll of the Optos local store for a given run generation. It checks that the run and
 * autosave are active, resolves and vets the granted store, and finds its Images\Secondary and
 * Database folders. It then loads the ledger state, refreshes the database adapter, lists the
 * Secondary files and, on the first complete listing, fixes the capture baseline. The scan policy
 * sorts the observations into changed files, which are re-ingested first, and new files, which are
 * copied next. Reconciliation and a final ledger flush follow. The ledger is shared with other
 * code and changed only under mLedgerLock, with mLedgerDirty set after each change. Generation
 * checks between awaits let a stopped or restarted run abandon the sweep early.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Windows.Storage;
using System.Threading.Tasks;
using System.Collections.Generic;
using AlbeRo.Classes;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// The generation identifies the run that started this sweep, and IsRunActive or
        /// StillRunning is checked against it after most awaits. The telemetry window is shared, so
        /// every read or write of it happens under lock (telemetry).
        /// </summary>
        private async Task SweepAsync(int generation, PollTelemetryWindow telemetry)
        {
            if (!IsRunActive(generation))
            {
                return;
            }

            // With autosave off, the sweep only reports the health state and leaves before the
            // poll time is stamped, so no store access happens.
            if (!App.aAutoSave)
            {
                SetHealthState("autosave disabled");
                return;
            }

            // The poll time is stamped before the store is resolved, so a poll that then fails on
            // the path still counts as a poll.
            SetLastPollUtc(DateTimeOffset.UtcNow);

            StorageFolder storeOrNull;
            try
            {
                storeOrNull = await ConfigService.GetOptosLocalStoreFolder();
            }
            catch (Exception ex)
            {
                await SetPathFailureAsync(generation, ex);
                return;
            }

            // A null folder means the grant did not resolve. Size tracking for this lane is
            // dropped so no size is kept for a store that cannot be reached.
            if (storeOrNull == null)
            {
                StoreSizeService.Forget("OptosLocal", TransferLane);
                await SetFailureAsync(
                    generation,
                    "path missing",
                    "optos-local-path-missing",
                    "The Optos local store grant is missing or no longer resolves.");
                return;
            }

            if (!IsRunActive(generation))
            {
                return;
            }

            try
            {
                // A store that overlaps a folder the app may modify is refused under the same
                // "path missing" state as an absent grant. Errors from the check itself go to
                // SetPathFailureAsync instead.
                if (!await ConfigService.IsOptosLocalStoreIsolatedAsync(storeOrNull))
                {
                    await SetFailureAsync(
                        generation,
                        "path missing",
                        "optos-local-path-missing",
                        "The Optos store overlaps a folder the app is allowed to modify; connector access was refused.");
                    return;
                }
            }
            catch (Exception ex)
            {
                await SetPathFailureAsync(generation, ex);
                return;
            }

            if (!StillRunning(generation))
            {
                return;
            }

            var storePath = storeOrNull.Path;
            // Listing statistics belong to one store path, compared without regard to case. When
            // the path differs, the counters, last-report time and start time are reset. For
            // example, switching from D:\Store to E:\Store starts fresh numbers, while D:\STORE
            // after D:\Store keeps them.
            lock (telemetry)
            {
                if (!string.Equals(telemetry.StorePath, storeOrNull.Path, StringComparison.OrdinalIgnoreCase))
                {
                    telemetry.Listings.Reset();
                    telemetry.LastReportUtcTicks = 0L;
                    telemetry.StartedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    telemetry.StorePath = storeOrNull.Path;
                }
            }

            await SetStorePathAsync(storePath);

            StorageFolder? secondaryFolder;
            StorageFolder? databaseFolder;
            try
            {
                // TryGetItemAsync combined with "as StorageFolder" turns both an absent item and a
                // file with that name into null. Secondary is looked up only when Images resolves
                // to a folder.
                var imagesItem = await storeOrNull.TryGetItemAsync("Images");
                var imagesFolder = imagesItem as StorageFolder;
                secondaryFolder = imagesFolder is null
                    ? null
                    : await imagesFolder.TryGetItemAsync("Secondary") as StorageFolder;
                var databaseItem = await storeOrNull.TryGetItemAsync("Database");
                databaseFolder = databaseItem as StorageFolder;
            }
            catch (Exception ex)
            {
                await SetPathFailureAsync(generation, ex);
                return;
            }

            // Without a readable Images\Secondary there is nothing to sweep. Size tracking is
            // dropped as for a missing grant, and the sweep ends.
            if (secondaryFolder == null)
            {
                StoreSizeService.Forget("OptosLocal", TransferLane);
                await SetFailureAsync(
                    generation,
                    "path missing",
                    "optos-local-path-missing",
                    "The granted store does not expose Images\\Secondary as a readable folder.");
                return;
            }

            if (!StillRunning(generation))
            {
                return;
            }

            // Size coverage is accepted only after the grant resolves and
            // Images\Secondary still exists.
            var sizeFolder = secondaryFolder;
            // Registers one folder with the "*-S.jpg" pattern for size tracking. The lambda
            // returns the captured folder, so it keeps naming this sweep's folder whatever happens
            // later.
            StoreSizeService.Want(
                "OptosLocal",
                TransferLane,
                new[] { sizeFolder.Path },
                "*-S.jpg",
                false,
                () => Task.FromResult<IReadOnlyList<StorageFolder>>(new[] { sizeFolder }),
                false);
            try
            {
                // The order matters: ledger, handoff reservations and baseline are loaded before
                // LedgerSupersededCopiesAsync runs against this store path. The ledger is then
                // passed to RestoreLedgerAsync only if something marked it dirty.
                await EnsureLedgerLoadedAsync();
                await LoadHandoffReservationsAsync();
                await EnsureBaselineLoadedAsync();
                await LedgerSupersededCopiesAsync(generation, storePath);
                if (mLedgerDirty)
                {
                    await RestoreLedgerAsync();
                }

                await PersistUploadSizesIfDueAsync();
            }
            catch (Exception ex)
            {
                // Any failure in this block is reported as a copy failure with phase=ledger-load,
                // the exception type name and its HResult as eight hex digits. For example,
                // HResult -2147467259 prints as hresult=0x80004005.
                await SetFailureAsync(
                    generation,
                    "copy failed",
                    "optos-local-copy-failed",
                    "phase=ledger-load exceptionType=" + ex.GetType().Name +
                        " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                return;
            }
            if (!IsRunActive(generation))
            {
                return;
            }

            // A missing Database folder is checked only after size tracking and ledger loading, so
            // both of those still happen in a sweep that then stops here.
            if (databaseFolder == null)
            {
                await SetDatabaseFailureAsync(generation, true, "database-folder-missing");
                return;
            }

            // The stopwatch starts before the database refresh and is handed to
            // BuildDatabaseListing, so the reported listing time includes the refresh. It is
            // stopped only on the success path.
            var directListingWatch = Stopwatch.StartNew();
            bool adapterReady;
            try
            {
                // The coverage sample given here comes from the previous sweep;
                // RememberCoverageSample replaces it only after this sweep collects its
                // observations.
                adapterReady = await TryRefreshDatabaseAsync(databaseFolder, generation, CoverageSampleSnapshot());
            }
            catch
            {
                lock (telemetry)
                {
                    telemetry.Listings.RecordFailure();
                }
                // Records a failed listing and then rethrows, so the exception leaves SweepAsync
                // unhandled here. The false return below records the same failure but ends the
                // sweep quietly.
                throw;
            }
            if (!adapterReady)
            {
                lock (telemetry)
                {
                    telemetry.Listings.RecordFailure();
                }
                return;
            }
            directListingWatch.Stop();
            if (!StillRunning(generation)) return;

            List<SecondaryEntry> secondaryFiles;
            List<OptosLocalFileObservation> secondaryCandidates;
            try
            {
                // The listing result carries the entries, elapsed milliseconds, the mode used and
                // an optional direct-listing failure. Only the entries count and timing go into
                // the window statistics.
                var listing = BuildDatabaseListing(secondaryFolder, directListingWatch.ElapsedMilliseconds);
                lock (telemetry)
                {
                    telemetry.Listings.RecordSuccess(
                        listing.ElapsedMs,
                        listing.Entries.Count,
                        listing.Mode);
                }
                secondaryFiles = listing.Entries;
                mLastListingFiles = secondaryFiles.Count;
                var listingTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Stage and telemetry records are written when the listing mode differs from the
                // last one recorded, or when a listing took over 5000 ms and PollTelemetryInterval
                // has passed since the last such record. A 4800 ms listing in an unchanged mode
                // never qualifies.
                var listingModeChanged = !string.Equals(
                    listing.Mode, mLastListingMode, StringComparison.Ordinal);
                var listingDue = listing.ElapsedMs > 5000L &&
                    (listingTicks - Volatile.Read(ref mLastListingTelemetryUtcTicks)) >= PollTelemetryInterval.Ticks;
                if (listingModeChanged || listingDue)
                {
                    Volatile.Write(ref mLastListingTelemetryUtcTicks, listingTicks);
                    mLastListingMode = listing.Mode;
                    await RecordStageAsync(
                        "optos-local-listing",
                        "mode=" + listing.Mode +
                        " files=" + secondaryFiles.Count.ToString(CultureInfo.InvariantCulture) +
                        " ms=" + listing.ElapsedMs.ToString(CultureInfo.InvariantCulture) +
                        (listing.DirectFailure == null ? "" : " direct=" + listing.DirectFailure));
                    App.LogTelemetry(
                        "OptosLocalListing",
                        null,
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            { "mode", listing.Mode },
                            { "directFailure", listing.DirectFailure ?? "" }
                        },
                        new System.Collections.Generic.Dictionary<string, double>
                        {
                            { "files", secondaryFiles.Count },
                            { "listingMs", listing.ElapsedMs }
                        });
                }
                // The first complete listing of a launch decides the capture
                // baseline.
                if (!mInitialBaselineCaptured)
                {
                    // The current watch's start moment, read independently of
                    // the feature flag; 0 or less means none was recorded.
                    long priorWatchBegan = ReadWatchBeganFor(mCurrentStorePath);
                    // The ledger saved before a re-pick is taken and cleared in one place, so it
                    // is compared at most once.
                    var preserved = mLedgerBeforeRepick;
                    mLedgerBeforeRepick = null;
                    bool sameStoreRepick = false;
                    if (preserved != null)
                    {
                        // A re-picked folder that sends the same photos back is
                        // the same store: its ledger and the moment watching
                        // began still apply. Identity is the picture names
                        // only, not the folder path.
                        var nameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var file in secondaryFiles)
                        {
                            nameSet.Add(file.Name);
                        }
                        // At most 200 ledger file names are sampled, in Rows order. A 500-row
                        // ledger contributes only its first 200 names.
                        var holdingSample = new List<string>();
                        foreach (var row in preserved.Rows)
                        {
                            if (holdingSample.Count >= 200)
                            {
                                break;
                            }
                            holdingSample.Add(row.FileName);
                        }
                        // The sample is judged against the set of listed names, which ignores
                        // case, so "A-S.jpg" and "a-s.jpg" match.
                        sameStoreRepick = OptosLocalBaselinePolicy.LooksLikeSameStore(holdingSample, nameSet);
                    }
                    // A matching store under the first-watch rule gets its old ledger back under
                    // mLedgerLock, marked dirty and passed to RestoreLedgerAsync. The pre-re-pick
                    // watch moment replaces the recorded one only when it is positive.
                    if (sameStoreRepick && OptosLocalBaselinePolicy.UseFirstWatchMoment)
                    {
                        lock (mLedgerLock)
                        {
                            mLedger = preserved!;
                        }
                        mLedgerDirty = true;
                        await RestoreLedgerAsync();
                        if (mWatchBeganBeforeRepick > 0)
                        {
                            priorWatchBegan = mWatchBeganBeforeRepick;
                        }
                        await RecordStageAsync(
                            "optos-local-same-store",
                            "The re-picked folder holds the photos already brought in: its ledger and the moment watching began are kept. rows=" +
                            preserved!.Count.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (sameStoreRepick)
                    {
                        // With the first-watch rule off, a matching store still takes the
                        // pre-re-pick watch moment, even when it is 0, but keeps the current
                        // ledger.
                        priorWatchBegan = mWatchBeganBeforeRepick;
                    }
                    // Cleared after use, so a later baseline capture cannot pick up this re-pick's
                    // watch moment again.
                    mWatchBeganBeforeRepick = 0;
                    var startedTicks = mStartedAtUtcTicks;
                    // Two cutoffs are computed: this launch's start ticks, and the value
                    // CutoffUtcTicks derives from the start and the earlier watch moment. The flag
                    // picks which one becomes mBaselineCutoffUtcTicks.
                    var firstWatcherTicks = OptosLocalBaselinePolicy.CutoffUtcTicks(
                        mStartedAtUtcTicks, priorWatchBegan);
                    var thisStartCutoff = startedTicks;
                    var firstWatchCutoff = firstWatcherTicks;
                    var cutoffTicks = OptosLocalBaselinePolicy.UseFirstWatchMoment
                        ? firstWatchCutoff : thisStartCutoff;
                    mBaselineCutoffUtcTicks = cutoffTicks;
                    // How many files each rule would call this launch's baseline.
                    var thisStartBaselineCount = 0;
                    var firstWatchBaselineCount = 0;
                    // Each listed file is checked under both cutoffs, with "previously uploaded"
                    // meaning its name is already in the ledger. Both counts feed telemetry, but
                    // only the rule in use adds names to mInitialUnledgeredBaseline.
                    foreach (var file in secondaryFiles)
                    {
                        var previouslyUploaded = mLedger.TryGet(file.Name, out _);
                        var thisStartBaseline = OptosLocalBaselinePolicy.IsBaselineAtCapture(
                            file.CreatedUtcTicks, thisStartCutoff, previouslyUploaded);
                        var firstWatchBaseline = OptosLocalBaselinePolicy.IsBaselineAtCapture(
                            file.CreatedUtcTicks, firstWatchCutoff, previouslyUploaded);
                        if (thisStartBaseline) thisStartBaselineCount++;
                        if (firstWatchBaseline) firstWatchBaselineCount++;
                        if (OptosLocalBaselinePolicy.UseFirstWatchMoment
                            ? firstWatchBaseline : thisStartBaseline)
                        {
                            // The entry is keyed by file name, so a repeated name overwrites the
                            // earlier one rather than adding a second.
                            mInitialUnledgeredBaseline[file.Name] =
                                new BaselineFileStamp(-1, -1);
                        }
                    }
                    // liveOnlyUnderFirstWatchRule is clamped at zero. With 40 files baseline under
                    // the start rule and 25 under the first-watch rule it is 15, and with 25 and
                    // 40 it is 0. previousLedgerRows is -1 when there was no earlier ledger.
                    App.LogTelemetry(
                        "OptosLocalBaselineGap",
                        null,
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            {
                                "ruleInUse",
                                OptosLocalBaselinePolicy.UseFirstWatchMoment ? "firstWatch" : "thisStart"
                            },
                            { "repick", preserved != null ? "true" : "false" },
                            { "sameStoreRepick", sameStoreRepick ? "true" : "false" },
                            {
                                "watchBeganUtc",
                                priorWatchBegan <= 0 ? "(none)" :
                                    new DateTime(priorWatchBegan, DateTimeKind.Utc)
                                        .ToString("o", CultureInfo.InvariantCulture)
                            },
                            {
                                "backfillWindow",
                                App.aOptosLocalBackfillWindow ?? string.Empty
                            }
                        },
                        new System.Collections.Generic.Dictionary<string, double>
                        {
                            { "listed", secondaryFiles.Count },
                            { "baselineThisStartRule", thisStartBaselineCount },
                            { "baselineFirstWatchRule", firstWatchBaselineCount },
                            {
                                "liveOnlyUnderFirstWatchRule",
                                Math.Max(0, thisStartBaselineCount - firstWatchBaselineCount)
                            },
                            {
                                "previousLedgerRows",
                                preserved != null ? preserved.Count : -1
                            }
                        });
                    // The stored watch moment always comes from CutoffUtcTicks, whichever rule
                    // decided the cutoff above.
                    WriteWatchBegan(
                        mCurrentStorePath,
                        OptosLocalBaselinePolicy.CutoffUtcTicks(mStartedAtUtcTicks, priorWatchBegan));
                    // Once the flag is set, later sweeps skip this whole block and reuse the
                    // baseline captured here.
                    mInitialBaselineCaptured = true;
                    await RestoreBaselineAsync();
                    preserved = null;
                }
                // Observations are collected only after the baseline is settled, so they are
                // gathered against the final baseline state.
                secondaryCandidates = await TimedAsync(
                    "sweep",
                    () => CollectLiveObservationsAsync(secondaryFiles, generation, secondaryFolder));
            }
            catch (Exception ex)
            {
                // Failures in listing, baseline capture or observation collection all end the
                // sweep as a path failure.
                await SetPathFailureAsync(generation, ex);
                return;
            }
            RememberCoverageSample(secondaryCandidates);
            // The sweep also stops here when StorageMgr.CheckIfAuthenticated reports false, before
            // any recovery or copying is attempted.
            if (!IsRunActive(generation) || !StorageMgr.CheckIfAuthenticated())
            {
                return;
            }

            // Handoff reservations are recovered first, then LedgerSupersededCopiesAsync runs
            // again, so the ledger the scan policy reads includes their results.
            await TimedAsync("recover", () => RecoverHandoffReservationsAsync(generation, secondaryFolder));
            if (!StillRunning(generation))
            {
                return;
            }
            await LedgerSupersededCopiesAsync(generation, storePath);

            OptosLocalScanDecision evaluation;
            try
            {
                // The policy, candidates and ledger are read into locals once, and Evaluate sees a
                // single time value.
                var policy = mScanPolicy;
                var candidates = secondaryCandidates;
                var ledger = mLedger;
                var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                evaluation = policy.Evaluate(candidates, ledger, nowTicks);
            }
            catch (Exception ex)
            {
                // A policy failure is reported as a copy failure tagged phase=scan-policy, in the
                // same format as the ledger-load failure.
                await SetFailureAsync(
                    generation,
                    "copy failed",
                    "optos-local-copy-failed",
                    "phase=scan-policy exceptionType=" + ex.GetType().Name +
                        " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                return;
            }

            // Lookups by name ignore case. ToDictionary throws if two listed names differ only in
            // case, and this line is not inside a try block.
            var activeFiles = secondaryFiles
                .ToDictionary(file => file.Name, file => file, StringComparer.OrdinalIgnoreCase);
            var requestRetry = false;
            // One clock value is used for every retry check in both loops, so all files in this
            // sweep are judged at the same moment.
            var retryClockTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

            // Changed files are handled before new ingests.
            foreach (var observation in evaluation.SeenButChanged)
            {
                if (!IsRunActive(generation))
                {
                    return;
                }
                // Files missing from this listing, or still inside their retry wait for this size
                // and write time, are skipped for this sweep.
                if (!activeFiles.TryGetValue(observation.FileName, out var activeFile)
                    || IsWaitingForRetry(
                        observation.FileName,
                        observation.SizeBytes,
                        observation.LastWriteUtcTicks,
                        retryClockTicks))
                {
                    continue;
                }
                try
                {
                    // Listing entries may lack a StorageFile. In that case the file is looked up
                    // by name in the Secondary folder.
                    Windows.Storage.StorageFile? revisedFile = activeFile.File;
                    if (revisedFile == null)
                    {
                        revisedFile = await secondaryFolder.GetFileAsync(activeFile.Name);
                    }
                    var revisedSnapshot = await TimedAsync(
                        "validate",
                        () => ReadValidatedSecondaryAsync(revisedFile, observation));
                    if (!StillRunning(generation))
                    {
                        return;
                    }
                    await LedgerSupersededCopiesAsync(generation, storePath);

                    // The ledger is read again after the superseded-copy pass. If the row is gone,
                    // the file is left for a later sweep rather than treated as a revision.
                    if (!mLedger.TryGet(observation.FileName, out var ledgerRow))
                    {
                        continue;
                    }
                    // The ordinal comparison of the two SHA-256 strings decides between only
                    // confirming the file and copying a new revision.
                    if (string.Equals(
                        ledgerRow.ContentSha256,
                        revisedSnapshot.ContentSha256,
                        StringComparison.Ordinal))
                    {
                        // The content still matches the stored hash: only the
                        // scanner confirmation moves.
                        if (!IsRunActive(generation))
                        {
                            return;
                        }
                        lock (mLedgerLock)
                        {
                            mScanPolicy.ConfirmUnchanged(
                                observation.FileName,
                                observation.SizeBytes,
                                observation.LastWriteUtcTicks);
                        }
                        // The confirmation only marks the ledger dirty; the flush at the end of
                        // the sweep writes it.
                        mLedgerDirty = true;
                        continue;
                    }

                    var revised = await TimedAsync(
                        TransferLane,
                        () => ProcessStableFileAsync(generation, secondaryFolder, revisedFile, revisedSnapshot, true));
                    // A false result is not an exception. It asks for a retry without scheduling a
                    // retry clock for the file.
                    if (!revised)
                    {
                        requestRetry = true;
                        continue;
                    }
                    if (!StillRunning(generation))
                    {
                        // When the run stops after a successful copy, the copy is queued with the
                        // revision flag set and this store path, instead of being written to the
                        // ledger here.
                        mCompletedCopies.Enqueue(
                            new OptosLocalCompletedCopy(
                                observation.FileName,
                                observation.SizeBytes,
                                observation.LastWriteUtcTicks,
                                revisedSnapshot.ContentSha256,
                                true,
                                storePath));
                        return;
                    }
                    lock (mLedgerLock)
                    {
                        // The revision is written under mLedgerLock with the new hash and the
                        // current time. The ledger is flushed, the file's retry clock cleared and
                        // the last live ingest time updated with Interlocked.
                        mScanPolicy.MarkRevision(
                            observation.FileName,
                            observation.SizeBytes,
                            observation.LastWriteUtcTicks,
                            revisedSnapshot.ContentSha256,
                            DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    }
                    mLedgerDirty = true;
                    await RestoreLedgerAsync();
                    ClearRetryClock(observation.FileName);
                    Interlocked.Exchange(
                        ref mLastLiveIngestUtcTicks,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    await RecordStageAsync(
                        "optos-local-revision-reingested",
                        "A changed Secondary payload was copied as a new revision.");
                }
                catch (Exception ex)
                {
                    if (!IsRunActive(generation))
                    {
                        return;
                    }
                    // When ScheduleFileRetryAsync returns false, the failure is neither reported
                    // nor allowed to force a retry. Otherwise the sweep requests a retry and
                    // reports a file failure tagged "revision".
                    var scheduled = await ScheduleFileRetryAsync(
                        "revision",
                        observation.FileName,
                        observation.SizeBytes,
                        observation.LastWriteUtcTicks,
                        ex);
                    if (!scheduled)
                    {
                        continue;
                    }
                    requestRetry = true;
                    await SetFileFailureAsync(
                        generation,
                        "revision",
                        observation.FileName,
                        ex);
                }
            }
            // New ingests run only after every changed file has been handled, and they follow the
            // same skip rules.
            foreach (var observation in evaluation.ReadyToIngest)
            {
                if (!IsRunActive(generation))
                {
                    return;
                }
                if (!activeFiles.TryGetValue(observation.FileName, out var activeFile)
                    || IsWaitingForRetry(
                        observation.FileName,
                        observation.SizeBytes,
                        observation.LastWriteUtcTicks,
                        retryClockTicks))
                {
                    continue;
                }

                try
                {
                    Windows.Storage.StorageFile? source = activeFile.File;
                    if (source == null)
                    {
                        source = await secondaryFolder.GetFileAsync(activeFile.Name);
                    }
                    var snapshot = await TimedAsync(
                        "validate",
                        () => ReadValidatedSecondaryAsync(source, observation));
                    if (!StillRunning(generation))
                    {
                        return;
                    }
                    // The name is checked against the ledger after the superseded-copy pass, so a
                    // file recorded in the meantime is not copied twice.
                    var ledgeredMeanwhile = await IsLedgeredAfterSupersededCopiesAsync(
                        generation,
                        storePath,
                        observation.FileName);
                    if (ledgeredMeanwhile)
                    {
                        continue;
                    }

                    var copied = await TimedAsync(
                        TransferLane,
                        () => ProcessStableFileAsync(generation, secondaryFolder, source, snapshot));
                    if (!copied)
                    {
                        requestRetry = true;
                        continue;
                    }

                    if (!StillRunning(generation))
                    {
                        // The copy is queued as for a revision, but with the revision flag false.
                        mCompletedCopies.Enqueue(
                            new OptosLocalCompletedCopy(
                                observation.FileName,
                                observation.SizeBytes,
                                observation.LastWriteUtcTicks,
                                snapshot.ContentSha256,
                                false,
                                storePath));
                        return;
                    }
                    lock (mLedgerLock)
                    {
                        // The new row stores the observed size and write time together with the
                        // validated hash and the current time, and is added under mLedgerLock.
                        mLedger.Add(
                            observation.FileName,
                            observation.SizeBytes,
                            observation.LastWriteUtcTicks,
                            snapshot.ContentSha256,
                            DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    }
                    mLedgerDirty = true;
                    await RestoreLedgerAsync();
                    ClearRetryClock(observation.FileName);
                    Interlocked.Exchange(
                        ref mLastLiveIngestUtcTicks,
                        DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                }
                catch (Exception ex)
                {
                    if (!IsRunActive(generation))
                    {
                        return;
                    }
                    // Retry handling matches the revision loop, tagged "new-ingest".
                    var scheduled = await ScheduleFileRetryAsync(
                        "new-ingest",
                        observation.FileName,
                        observation.SizeBytes,
                        observation.LastWriteUtcTicks,
                        ex);
                    if (!scheduled)
                    {
                        continue;
                    }
                    requestRetry = true;
                    await SetFileFailureAsync(
                        generation,
                        "new-ingest",
                        observation.FileName,
                        ex);
                }
            }

            // Reconciliation sees whether either loop asked for a retry, and reports whether it
            // submitted a backfill.
            var backfillSubmitted = await TryReconcileAsync(
                secondaryFolder, generation, requestRetry, evaluation, storePath, activeFiles);

            // Flushes any changes still unwritten, such as confirmations. A failed flush sets
            // requestRetry, which keeps the state from returning to "watching".
            if (mLedgerDirty && IsRunActive(generation))
            {
                try { await RestoreLedgerAsync(); }
                catch (Exception ex)
                {
                    requestRetry = true;
                    await SetFileFailureAsync(generation, "ledger-flush", ex);
                }
            }
            // "watching" is set only when no retry was requested, no backfill was submitted and
            // the run is still active. Otherwise the health state last set stays in place.
            if (!requestRetry && !backfillSubmitted && IsRunActive(generation))
            {
                SetHealthState("watching");
            }
        }
    }
}
