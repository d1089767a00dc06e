/*
 * Runs one polling cycle against a HEYEX store root and turns what it finds into ledger decisions,
 * index updates, conversions and health statuses. PollOnceAsync detects the root layout and
 * initialises once. It then refreshes the index from either the database or the image pool, tails
 * image-pool candidates, and ends by saving dirty state and reporting. Each candidate is
 * classified from its raw member bytes and its ledger row. It then gets a skip recorded, is left
 * alone, or is converted and queued. mStateLock guards the ledger, mPending and the working
 * counts, and mFileSizeChangeLock guards the file-size-change sets. Status changes carry the
 * poll's generation so a superseded poll can be told apart from the current one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.ApplicationModel;
using Windows.Storage;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Models;
using LORVIDEX.Core.Storage;
using LORVIDEX.Dicom;
using LORVIDEX.Dicom.Heidelberg;
using CSJ2K;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Returns the gate's held flag as it was last sampled. It does not re-read any file;
        /// HistoryHeldForUploadsAsync is what samples the gate.
        /// </summary>
        public bool HistoryHeldForUploads {
            get {
                return mHistoryBacklogGate.IsHeld;
            }
        }

        /// <summary>
        /// Samples the history gate with the current cap and an uploads signal taken from the
        /// queue's breach file. If the path cannot be built, it returns false without sampling the
        /// gate at all.
        /// </summary>
        private async Task<bool> HistoryHeldForUploadsAsync() {
            string f;
            try {
                f = Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, Path.Combine("queue", "foreign-breach.json"));
            } catch {
                return false;
            }
            // A missing or unreadable breach file counts as no uploads, but the gate is still
            // sampled.
            bool uploads = false;
            try {
                if (File.Exists(f)) {
                    string text = await File.ReadAllTextAsync(f).ConfigureAwait(false);
                    // A plain substring test for the quoted key, not a JSON parse: any occurrence
                    // of "uploads" with its quotes, anywhere in the text, counts.
                    uploads = text != null && text.Contains("\"uploads\"");
                }
            } catch {
            }
            return mHistoryBacklogGate.Sample(RefreshHistoryBacklogCap(), uploads);
        }

        /// <summary>
        /// The cap for the history hold: the diagnostics override file's value
        /// while that file is fresh, re-read at most every ten minutes; the
        /// default cap when the file is absent or stale, and the last cached
        /// value when it cannot be read or parsed.
        /// </summary>
        private int RefreshHistoryBacklogCap() {
            const int FallbackCap = 200;
            long utcNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Throttles disk reads to one per ten minutes. If the last read was at T, a call at
            // T+9 min returns the cache, and a call at T+10 min reads the file again.
            if (utcNow - Interlocked.Read(ref mHistoryBacklogCapReadUtcTicks) < (long) TimeSpan.FromMinutes(10).Ticks) {
                return Volatile.Read(ref mHistoryBacklogCapCache);
            }
            // The read time is stamped before the file is touched. A failing read therefore also
            // waits ten minutes before it is retried, and callers arriving during the read get the
            // cached value.
            Interlocked.Exchange(ref mHistoryBacklogCapReadUtcTicks, utcNow);
            int cap = FallbackCap;
            try {
                string f = Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, "diagnostics", HistoryBacklogCapOverrideFileName);
                if (File.Exists(f) && DateTime.UtcNow - File.GetLastWriteTimeUtc(f) <= HistoryBacklogCapOverrideMaxAge) {
                    int? overridden = HistoryBacklogGate.ParseCapOverride(File.ReadAllText(f));
                    cap = overridden.HasValue ? overridden.Value : Volatile.Read(ref mHistoryBacklogCapCache);
                }
            } catch {
                cap = Volatile.Read(ref mHistoryBacklogCapCache);
            }
            // Even the fallback is written to the cache. So if an override of 50 is read and the
            // file later goes stale, the cache becomes 200. A fresh but unparseable file after
            // that then yields 200, not 50.
            Volatile.Write(ref mHistoryBacklogCapCache, cap);
            return cap;
        }

        /// <summary>
        /// Detection failures return straight from the first try. That block sits outside the later
        /// try/finally, so those early returns never reach TrackPollTelemetry.
        /// </summary>
        private async Task PollOnceAsync(int generation, PollTelemetrySample telemetry, CancellationToken ct)
        {
            HeyexRootLayout layout = null;
            try {
                layout = HeyexRootLayout.Detect(Preferences.sHeyexDataRootPath);
            } catch (HeyexStoreTimeoutException ex) {
                ConnectorHealthStatus timedOut = HeyexStorePaths.StatusForTimeout(ex);
                // Logs only on a transition into the timeout status for the current generation, so
                // repeated failed polls do not log the same failure again.
                if (generation == StatusGeneration && Status != timedOut) {
                    LogStoreTimeout(ex, -1, 0);
                }
                SetStatusForGeneration(timedOut, generation);
                return;
            } catch (DirectoryNotFoundException ex) {
                ConnectorHealthStatus notFound = HeyexStorePaths.StatusForDetectException(ex);
                if (generation == StatusGeneration && Status != notFound) {
                    LogRootUnavailable(ex);
                }
                SetStatusForGeneration(notFound, generation);
                return;
            } catch (UnauthorizedAccessException ex) {
                ConnectorHealthStatus accessDenied = HeyexStorePaths.StatusForDetectException(ex);
                if (generation == StatusGeneration && Status != accessDenied) {
                    LogRootUnavailable(ex);
                }
                SetStatusForGeneration(accessDenied, generation);
                return;
            }
            catch (Exception) {
                Interlocked.Increment(ref mErrorCount);
                SetStatusForGeneration(ConnectorHealthStatus.PermissionNeeded, generation);
                return;
            }

            try
            {
                if (!mLoaded)
                {
                    // mLoaded is set only after InitializeAsync returns. An exception skips it,
                    // lands in the outer catch (status Waiting), and initialisation is tried again
                    // on the next poll.
                    await InitializeAsync(layout, ct).ConfigureAwait(false);
                    mLoaded = true;
                }

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // The poll always passes force = false. That means the database fallback inside
                // RefreshIndexFromDatabaseAsync is never taken from here.
                DbRefreshOutcome refresh = await RefreshIndexAsync(layout, false, generation, ct).ConfigureAwait(false);
                HeyexRootAvailability availability = refresh.Availability;
                if (availability == HeyexRootAvailability.DatabaseLocked)
                {
                    // A locked database is logged only when the status was Working. The status
                    // becomes Working again if the refresh kind was DatabaseBusy, and
                    // StillStarting otherwise.
                    if (generation == StatusGeneration && Status == ConnectorHealthStatus.Working)
                    {
                        LogDatabaseUnavailable(availability);
                    }
                    SetStatusForGeneration(refresh.Kind == DbRefreshKind.DatabaseBusy ? ConnectorHealthStatus.Working : ConnectorHealthStatus.StillStarting, generation);
                    return;
                }
                // Any availability other than Ready or DatabaseLocked is reported as NotInstalled.
                if (availability != HeyexRootAvailability.Ready)
                {
                    if (generation == StatusGeneration && Status != ConnectorHealthStatus.NotInstalled)
                    {
                        LogDatabaseUnavailable(availability);
                    }
                    SetStatusForGeneration(ConnectorHealthStatus.NotInstalled, generation);
                    return;
                }

                // Schema drift is only logged; the poll carries on with the refreshed index.
                if (refresh.Kind == DbRefreshKind.SchemaDrift && generation == StatusGeneration)
                {
                    LogSchemaDrift();
                }

                // A cancelled or stale poll stops here. It sets Working only if its generation
                // still matches StatusGeneration.
                if (ct.IsCancellationRequested || IsStaleGeneration(generation))
                {
                    if (generation == StatusGeneration)
                    {
                        SetStatus(ConnectorHealthStatus.Working, ref mLastTempWriteUtcTicks);
                    }

                    return;
                }

                // This throws only if cancellation arrives right after the check above. The
                // OperationCanceledException is then handled by the general catch, which counts an
                // error and sets Waiting.
                ct.ThrowIfCancellationRequested();
                // For non-image-pool layouts RunTailAsync returns true at once, so the follow-up
                // steps below run whenever this generation is current.
                if (await RunTailAsync(layout, generation, ct).ConfigureAwait(false) && generation == StatusGeneration)
                {
                    bool heldAsSettling = false;

                    // Exactly one of the two paths runs for a given location kind. ScansFolder
                    // revalidates the settling state, and every other kind clears it and rechecks
                    // changed files instead.
                    if (Preferences.sHeyexScanLocationKind == ScanLocationKind.ScansFolder && !ct.IsCancellationRequested)
                    {
                        heldAsSettling = await RevalidateSettlingStateAsync(layout, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        ClearSettlingState();
                    }

                    if (Preferences.sHeyexScanLocationKind != ScanLocationKind.ScansFolder && !ct.IsCancellationRequested) {
                        await RecheckChangedFilesAsync(layout, ct).ConfigureAwait(false);
                    }

                    if (!ct.IsCancellationRequested)
                    {
                        // Both counts are captured before the saves and reports below.
                        // TrackLiveTelemetry therefore receives the values from before this
                        // round's saves and reports ran.
                        int lastWriteOwed = mOwedCount, lastWriteCeased;
                        lock (mStateLock) {
                            lastWriteCeased = mLedger == null ? 0 : mLedger.CountUploadsCeased();
                        }
                        // These steps run one after another. An exception in any of them skips the
                        // rest, including the status update, and the outer catch sets Waiting.
                        await SaveLedgerIfDirtyAsync(ct).ConfigureAwait(false);
                        await SaveIndexIfDirtyAsync(ct).ConfigureAwait(false);
                        await ReconcileSupersededAsync(ct).ConfigureAwait(false);
                        await FlushTwinSupportLineAsync().ConfigureAwait(false);
                        await ReportRepickGapIfDueAsync().ConfigureAwait(false);

                        await ReportOwedAsync().ConfigureAwait(false);

                        // With heldAsSettling true, the conditional never reaches the Exchange, so
                        // mIngestWrote keeps its value into the next poll. Otherwise it is read
                        // and reset to zero in one step, and a non-zero value means Working.
                        SetStatus(heldAsSettling ? ConnectorHealthStatus.StillStarting
                            : Interlocked.Exchange(ref mIngestWrote, 0) != 0 ? ConnectorHealthStatus.Working : ConnectorHealthStatus.Waiting,
                            ref mLastTempWriteUtcTicks);
                        TrackLiveTelemetry(lastWriteOwed, lastWriteCeased);
                    }
                }
            }
            catch (HeyexStoreTimeoutException ex)
            {
                if (generation == StatusGeneration) {
                    LogStoreTimeout(ex, -1, 0);
                }
                SetStatusForGeneration(HeyexStorePaths.StatusForTimeout(ex), generation);
            }
            catch (IOException ex) when (IsStoreTimeout(ex))
            {
                if (generation == StatusGeneration)
                {
                    LogStoreTimeout(ex);
                }

                SetStatusForGeneration(ConnectorHealthStatus.StillStarting, generation);
            }
            catch (Exception)
            {
                Interlocked.Increment(ref mErrorCount);
                SetStatusForGeneration(ConnectorHealthStatus.Waiting, generation);
            }
            finally
            {
                TrackPollTelemetry(telemetry, generation);
            }
        }

        /// <summary>
        /// Swaps in a freshly loaded index and ledger for the given root, then resets the dirty
        /// flags, counters, pending work and hold marks. State from the previous root therefore
        /// does not carry over, except the file-size-change history.
        /// </summary>
        private async Task ResetForRootAsync(string rootPath)
        {
            mIndex = new HeyexIndex(rootPath);
            await mIndex.LoadAsync().ConfigureAwait(false);

            mLedger = new HeyexLedger(rootPath);
            await mLedger.LoadAsync().ConfigureAwait(false);
            mLedgerDirty = false;
            mLedgerScheduleDirty = false;
            mIndexDirty = false;
            mErrorCount = 0;
            mSkippedCount = 0;
            mHeldCount = 0;
            mTwinSkippedCount = 0;
            mTwinSkippedSincePoll = 0;
            mTwinSkippedSinceLine = 0;
            mLastTwinPair = null;

            lock (mStateLock)
            {
                // The pending series and the working-count queue are cleared under mStateLock, the
                // same lock the poll uses to read mPending.
                mPending.Clear();

                while (mWorkingCounts.TryDequeue(out _))
                {
                }
            }

            // The outer loop repeats until the dictionary is empty, so keys added while it is
            // being enumerated are also removed.
            while (!mSettleReads.IsEmpty)
            {
                foreach (int sid in mSettleReads.Keys)
                {
                    mSettleReads.TryRemove(sid, out _);
                }
            }

            mHeldNow.Clear();

            // Series that had a size change are moved into mFileSizeChangedSids, skipping ones
            // already there, and the history set is emptied. Those series therefore stay marked as
            // changed under the new root.
            lock (mFileSizeChangeLock)
            {
                foreach (int sid in mHadFileSizeChangeSids)
                {
                    if (!mFileSizeChangedSids.Contains(sid))
                    {
                        mFileSizeChangedSids.Add(sid);
                    }
                }

                mHadFileSizeChangeSids.Clear();
            }
        }

        private Task<DbRefreshOutcome> RefreshIndexAsync(HeyexRootLayout layout, bool force, int generation, CancellationToken ct) {
            // Image-pool layouts refresh from the pool and every other kind from the SQLite
            // database.
            return layout.Kind == HeyexStoreKind.ImagePool
                ? RefreshIndexFromImagePoolAsync(layout, force, generation, ct)
                : RefreshIndexFromDatabaseAsync(layout, force, generation, ct);
        }

        private async Task<DbRefreshOutcome> RefreshIndexFromDatabaseAsync(HeyexRootLayout layout, bool force, int generation, CancellationToken ct)
        {
            string databasePath = layout.DefaultPath;
            DbRefreshOutcome indexed = await mIndex.RefreshAsync(force, ct).ConfigureAwait(false);

            // The fallback runs only on a forced refresh where both the refresh kind and the
            // availability report DatabaseBusy; otherwise the first outcome is returned unchanged.
            bool canFallback = force && indexed.Kind == DbRefreshKind.DatabaseBusy;
            if (canFallback && indexed.Availability == HeyexRootAvailability.DatabaseBusy) {
                string fellbackFrom = CurrentDatabasePath;
                DbRefreshKind reason = indexed.Kind;
                // The telemetry is sent on a thread-pool task so logging cannot delay the fallback
                // walk.
                Task teleFallback = Task.Run(delegate {
                    App.LogTelemetry("HeyexSchemaFallback", null, new Dictionary<string, string> {
                        { "layoutKind", layout.Kind.ToString() },
                        { "fellbackFrom", fellbackFrom },
                        { "reason", reason.ToString() },
                        { "blockingStoreOps", "1" }
                    }, null);
                });
                string dir = Path.GetDirectoryName(databasePath);
                IReadOnlyList<string> imageDirs = layout.SeriesFolderNames;
                // The walk finds the last SQLite database in the directory, bounded by the store
                // timeout. It replaces mIndex with an index on that database and refreshes it
                // synchronously on a pool thread. A read-only WAL stable index is kept only when
                // the new database is Ready; otherwise it is dropped.
                Task<DbRefreshOutcome> walk = Task.Run(delegate {
                    string lastDatabase = HeyexStorePaths.RunGuarded(delegate {
                        return HeyexStorePaths.FindLastSqliteDatabase(dir, imageDirs);
                    }, HeyexStorePaths.StoreOperationTimeout, "HEYEX SQLite fallback scan");
                    string replacedDatabase = HeyexStorePaths.CompleteDatabasePath(dir, lastDatabase);
                    mIndex = new HeyexIndex(replacedDatabase);
                    DbRefreshOutcome replacementOutcome = mIndex.RefreshAsync(true, ct).GetAwaiter().GetResult();
                    HeyexRootAvailability replacementAvailability = replacementOutcome.Availability;
                    if (replacementAvailability == HeyexRootAvailability.Ready) {
                        mStableIndex = new HeyexIndex(mIndex.DatabasePath, ReadOnlyWalOnly);
                    } else {
                        mStableIndex = null;
                    }
                    return replacementOutcome;
                });
                // Logs completion only if the walk ran to completion and the generation is still
                // current and not cancelled. The resolved replacement path must also match
                // CurrentDatabasePath, ignoring case. Any exception in this check is swallowed.
                Task validate = walk.ContinueWith(delegate (Task<DbRefreshOutcome> walkTask) {
                    try {
                        if (walkTask.Status != TaskStatus.RanToCompletion) {
                            return;
                        }
                        if (generation != StatusGeneration || ct.IsCancellationRequested) {
                            return;
                        }
                        string replacementPath = HeyexStorePaths.ResolveExistingPath(mIndex.DatabasePath);
                        string validatedPath = HeyexStorePaths.ResolveExistingPath(CurrentDatabasePath);
                        if (replacementPath != null && validatedPath != null
                            && string.Equals(replacementPath, validatedPath, StringComparison.OrdinalIgnoreCase)) {
                            App.LogTelemetry("HeyexSchemaFallbackCompleted", null, new Dictionary<string, string> {
                                { "databaseName", Path.GetFileName(replacementPath) }
                            }, null);
                        }
                    } catch {}
                }, TaskContinuationOptions.ExecuteSynchronously);
                // This background task, which nothing awaits, waits on the telemetry and
                // validation tasks and swallows the telemetry task's failure.
                Task.Run(async delegate {
                    try {
                        await teleFallback.ConfigureAwait(false);
                    } catch {}
                    Task winner = await Task.WhenAny(walk, validate).ConfigureAwait(false);
                    if (winner == walk) {
                        await validate.ConfigureAwait(false);
                    }
                });
                // The caller gets the walk's outcome. If the walk fails, for example because the
                // guarded scan times out, the exception propagates to the poll's handlers.
                return await walk.ConfigureAwait(false);
            }

            return indexed;
        }

        private async Task ReportRepickGapIfDueAsync()
        {
            const int GapSweepSettleBoots = 10;

            // The first call in the process takes this branch once. It sweeps the size cache and
            // advances a boot counter kept in a file.
            if (System.Threading.Interlocked.Exchange(ref mRepickGapCheckedOnce, 1) == 0)
            {
                HeyexDirectorySizeCache.Sweep(mIndex);
                int boots = 0;
                try {
                    // An unreadable or missing counter file counts as zero, so the first boot
                    // writes 1.
                    boots = StableIndex.ReadBootsSinceGapSweep(Preferences.sBootCountFile);
                } catch {}
                boots++;
                bool idle;
                lock (mStateLock) { idle = mPending.Count == 0; }
                // The sweep settles once ten boots have passed or nothing is pending. For example,
                // a file holding 3 with work pending becomes "4" and the method returns. A file
                // holding 9 becomes "10", followed by a CRLF and the process start time in
                // round-trip format.
                bool breath = boots >= GapSweepSettleBoots || idle;
                try {
                    string contents = boots.ToString(CultureInfo.InvariantCulture) + (breath ? "\r\n" + ProcessStarted.ToString("O", CultureInfo.InvariantCulture) : string.Empty);
                    await NativeStore.WriteAllTextAsync(Preferences.sBootCountFile, contents).ConfigureAwait(false);
                } catch {}
                // Without a settled sweep the last-check time is not recorded and no gap report
                // runs on this call. When it does settle, control falls through to the sweep
                // below, so the cache is swept a second time.
                if (!breath) {
                    return;
                }
                System.Threading.Interlocked.Exchange(ref mRepickGapLastCheckUtcTicks, DateTime.UtcNow.Ticks);
            }
            else if (HistoryHeldForUploads)
            {
                // While the history gate is held, only the held-item check and a cache sweep run;
                // the cooldown and the bounded record are skipped.
                StaleHeldItemsCheck();

                HeyexDirectorySizeCache.ClearHungMarks();
                HeyexDirectorySizeCache.Sweep(mIndex);
                return;
            }
            else if (DateTime.UtcNow.Ticks - System.Threading.Interlocked.Read(ref mRepickGapLastCheckUtcTicks) < GapSweepCooldown.Ticks)
            {
                return;
            }

            HeyexDirectorySizeCache.ClearHungMarks();
            HeyexDirectorySizeCache.Sweep(mIndex);

            StaleHeldItemsCheck();

            long startedUtc = DateTime.UtcNow.Ticks;
            await RecordBoundedIfNeededAsync(startedUtc).ConfigureAwait(false);
        }

        private async Task<bool> RunTailAsync(HeyexRootLayout layout, int generation, CancellationToken ct)
        {
            // Only image-pool stores have a tail to run; other layouts report true so the poll
            // continues.
            if (layout.Kind != HeyexStoreKind.ImagePool)
            {
                return true;
            }

            HeyexImagePoolTailResult tail = HeyexImagePool.TailWithMetrics(layout.PrimaryPath, mIndex, mTailHighWater);

            // An unreliable tail resets the high-water mark to zero, so the next tail starts from
            // the beginning of the journal.
            if (!tail.HighWaterReliable)
            {
                mTailHighWater = 0;
            }

            try
            {
                // A failed or timed-out volume exercise is counted and written to the debug
                // output, but the candidate loop still runs.
                await HeyexStorePaths.RunGuardedAsync(
                    () => ExerciseImagePoolVolumesAsync(layout, tail),
                    HeyexStorePaths.StoreOperationTimeout,
                    "HEYEX image pool volume exercise",
                    ct,
                    "HeyexImagePool.ExerciseVolume").ConfigureAwait(false);
            } catch (System.Exception ex) {
                Interlocked.Increment(ref mErrorCount);
                System.Diagnostics.Debug.WriteLine("[HeyexConnectorService] image pool volume read failed: " + ex.Message);
            }

            DateTime now = DateTime.UtcNow;
            List<int> promote = new List<int>();
            List<KeyValuePair<int, HeyexSettleState>> held = new List<KeyValuePair<int, HeyexSettleState>>();
            long nowTicks = now.Ticks;

            foreach (KeyValuePair<int, HeyexImagePoolSeries> candidate in tail.Candidates)
            {
                HeyexSeriesIndexEntry entry = candidate.Value.Entry;
                string sourcePath = HeyexImagePool.StorePath.Join(layout.PrimaryPath ?? string.Empty, candidate.Value.Path ?? string.Empty);
                SmbProtectionState protection = SmbProtectionState.Unknown;

                try
                {
                    // A path that needs a startup scan drops all of its per-series file-size and
                    // remediation tracking. It is queued for saving only if not marked as changed
                    // and if the queue policy accepts it. It never goes through the member
                    // classification below.
                    protection = await SmbProtectionClient.QueryPathAsync(sourcePath, ct).ConfigureAwait(false);
                    if (protection.RequiresStartupScan)
                    {
                        lock (mFileSizeChangeLock)
                        {
                            mUncoveredFileSizeChangeSids.Remove(entry.Sid);
                        }
                        mHadFileSizeChangeSids.Remove(entry.Sid);
                        mFileSizeFallbackMarked.Remove(entry.Sid);
                        mLastFileSizeRecheck.Remove(entry.Sid);
                        mPostReapCareHeld.Remove(entry.Sid);
                        mTwoBootLastConfirmed.Remove(entry.Sid);
                        mRemediationPendingSweepSids.Remove(entry.Sid);
                        if (!IsFileSizeChanged(entry.Sid) && IngestQueueManager.ShouldEnqueues(entry, false))
                        {
                            promote.Add(entry.Sid);
                        }

                        continue;
                    }
                }
                catch (System.Exception ex)
                {
                    // If the protection query fails, the candidate still goes through
                    // classification with protection left Unknown.
                    Interlocked.Increment(ref mErrorCount);
                    System.Diagnostics.Debug.WriteLine("[HeyexConnectorService] protection check failed: " + ex.Message);
                }

                LORVIDEX.Core.Heidelberg.HeyexImagePoolMember member = candidate.Value.Member;
                // A candidate without a journal member is passed over with nothing recorded in the
                // ledger.
                if (member == null)
                {
                    continue;
                }

                byte[] rawBytes = member.Value;
                // A null member value is decoded as an empty string, so parsing yields no identity
                // and the file count comes from empty text.
                string rawText = System.Text.Encoding.ASCII.GetString(rawBytes ?? new byte[0]);
                HeyexImagePoolRefIdentity identity = HeyexImagePoolRefIdentity.ParseOrNull(rawText);
                int fileCount = HeyexImagePool.CountBareFiles(rawText);
                bool unreadable = identity == null || member.Length == 0;
                HeyexImagePoolOutcome poolOutcome = HeyexImagePoolMemberClassifier.Classify(identity != null ? 1 : 2, fileCount, unreadable, HeyexImagePoolMemberClassifier.HasCrossSeriesMember(rawText));
                // Timestamp precedence: local write time, then mounted write time, then the
                // timestamp of the series member whose path matches, ignoring case. If none is
                // found it stays at zero or below.
                long memberTicks = entry.LocalWriteUtcTicks > 0
                    ? entry.LocalWriteUtcTicks
                    : entry.MountedWriteUtcTicks;
                if (memberTicks <= 0)
                {
                    LORVIDEX.Core.Heidelberg.HeyexImagePoolMember journalMember = tail.SeriesMembers.FirstOrDefault(
                        (LORVIDEX.Core.Heidelberg.HeyexImagePoolMember m) => string.Equals(m.Path ?? string.Empty, candidate.Value.Path ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                    if (journalMember != null)
                    {
                        memberTicks = journalMember.Timestamp.UtcTicks;
                    }
                }

                string sha256;
                HeyexLedger ledger;
                // The ledger reference is read under the lock and then used outside it for the
                // exception lookup.
                lock (mStateLock)
                {
                    ledger = mLedger;
                }

                // A ledger exception can change the outcome only when an identity was parsed and a
                // ledger is loaded.
                poolOutcome = HeyexImagePoolMemberClassifier.ApplyLedgerException(
                    poolOutcome,
                    identity != null && ledger != null && ledger.TryGetImagePoolException(entry.Sid, identity.Counter, identity.RawMachine, out sha256));

                // Anything not uploadable gets a skip recorded under the classifier's reason key,
                // stamped from memberTicks.
                if (poolOutcome != HeyexImagePoolOutcome.Uploadable)
                {
                    string reason = LORVIDEX.Core.Heidelberg.HeyexImagePoolMemberClassifier.ReasonKey(poolOutcome);
                    RecordSkip(entry, reason, nowTicks, new HeyexFileStamp(memberTicks, memberTicks), null);
                    continue;
                }

                // A series is covered if a file-size change already marks it or its ledger row is
                // an owed content verdict. Covered series are passed over without a new record.
                bool covered = false;
                lock (mFileSizeChangeLock)
                {
                    if (mFileSizeChangedSids.Contains(entry.Sid))
                    {
                        covered = true;
                    }
                }

                if (!covered && IsOwedContentVerdict(entry.Sid))
                {
                    covered = true;
                }

                if (covered)
                {
                    continue;
                }

                // With attention signals enabled, every candidate that got this far is left
                // without conversion or a ledger record.
                if (Preferences.sHeyexAttentionSignalsEnabled)
                {
                    continue;
                }

                LORVIDEX.Dicom.Heidelberg.HeyexExportAdmission admission = member.ParseBundle();
                LORVIDEX.Core.Heidelberg.HeyexSeriesKey identityKey = identity == null
                    ? null
                    : new LORVIDEX.Core.Heidelberg.HeyexSeriesKey(entry.Pid, entry.Eid, entry.DicomStudyUid, entry.DicomSeriesSignatureV1, entry.Sid, candidate.Value.SourcePath, candidate.Value.DicomPath, identity.Counter);
                LORVIDEX.Dicom.Heidelberg.HeyexExportBundle bundle = identityKey == null ? null : new LORVIDEX.Dicom.Heidelberg.HeyexExportBundle(identityKey, member, rawBytes);
                // The refusal reason is Ineligible when no identity was parsed; otherwise the
                // bundle's own refusal is used.
                if (bundle == null || !bundle.Admissible)
                {
                    LORVIDEX.Core.Heidelberg.HeyexRefusalReason reason = identityKey == null ? LORVIDEX.Core.Heidelberg.HeyexRefusalReason.Ineligible : bundle != null ? bundle.Refusal() : LORVIDEX.Core.Heidelberg.HeyexRefusalReason.Ineligible;
                    RecordSkip(
                        entry,
                        LORVIDEX.Core.Heidelberg.HeyexLedger.RefusalKey(reason),
                        nowTicks,
                        new HeyexFileStamp(memberTicks, memberTicks),
                        null);
                    continue;
                }

                HeyexSettleState pending;
                // A series with a live hold mark has the mark removed and is collected for the
                // held save queue; it is converted in either case.
                if (mHeldNow.TryRemove(entry.Sid, out pending))
                {
                    held.Add(new KeyValuePair<int, HeyexSettleState>(entry.Sid, pending));
                }

                await ConvertBundleAsync(bundle, entry, false, generation, true, ct).ConfigureAwait(false);
            }

            // Promoted and held series are queued after the loop, in two separate calls, and only
            // if the poll has not been cancelled.
            if (promote.Count > 0 && !ct.IsCancellationRequested)
            {
                await QueueSavesAsync(layout.PrimaryPath, promote, false, ct).ConfigureAwait(false);
            }

            if (held.Count > 0 && !ct.IsCancellationRequested)
            {
                await QueueSavesAsync(layout.PrimaryPath, held, true, ct).ConfigureAwait(false);
            }

            // Any activity in the tail counts as progress. With none, progress is only a journal
            // newer than the high-water mark, and after a reset to zero any positive journal time
            // qualifies.
            if (tail.Candidates.Count > 0 || tail.SeriesMembers.Count > 0 || tail.RootMembers.Count > 0)
            {
                return true;
            }

            return tail.NewestJournalUtcTicks > mTailHighWater;
        }

        /// <summary>
        /// Counts a hold and marks the series as held now when it is locked, timed out, or has
        /// waited at least BusyAfter. The hold event is logged at most once per the policy's
        /// interval for the current hold length. For example, with a 300 s interval and the last
        /// event 120 s ago, nothing is logged.
        /// </summary>
        private void Hold(HeyexSeriesIndexEntry entry, PendingSeries pending, HeyexSettleState state, HeyexFileStamp sdbNow, DateTime nowUtc, long nowTicks, bool isBackfill) {
            Interlocked.Increment(ref mHeldCount);
            TimeSpan heldFor = nowUtc - pending.FirstSeenUtc;
            if (state == HeyexSettleState.Locked || state == HeyexSettleState.StoreTimeout || heldFor >= BusyAfter) {
                mHeldNow[entry.Sid] = state;
            }
            if (nowTicks - pending.LastHeldTelemetryUtcTicks < HeyexSettlePolicy.HoldTelemetryInterval(heldFor).Ticks) {
                return;
            }
            pending.LastHeldTelemetryUtcTicks = nowTicks;
            App.LogTelemetry("HeyexLateFileHeld", null, new Dictionary<string, string> {
                { "sid", entry.Sid.ToString(CultureInfo.InvariantCulture) },
                { "state", state.ToString() },
                { "sdbBytes", sdbNow.SizeBytes.ToString(CultureInfo.InvariantCulture) },
                { "heldSeconds", ((long) heldFor.TotalSeconds).ToString(CultureInfo.InvariantCulture) },
                { "isBackfill", isBackfill.ToString() }
            }, null);
        }

        /// <summary>
        /// Gives up on a series that never settled: it is dropped from pending and the held marks
        /// and recorded as an "unsettled" skip with the current sdb stamp.
        /// </summary>
        private void ExpireHold(HeyexSeriesIndexEntry entry, HeyexFileStamp sdbNow, long nowTicks) {
            mPending.Remove(entry.Sid);
            HeyexSettleState removed;
            mHeldNow.TryRemove(entry.Sid, out removed);
            RecordSkip(entry, "unsettled", nowTicks, sdbNow);
        }

        /// <summary>
        /// The row is always recorded. If the previous row was already owed with the same outcome
        /// and reason (a null reason compared as empty), only the schedule is marked dirty; any
        /// other change marks the full ledger dirty. RecordSkip calls this under mStateLock.
        /// </summary>
        private void RecordLedgerDecision(int sid, long size, long lastWrite, string sha256, HeyexLedgerOutcome outcome, string reason, long nowTicks) {
            HeyexLedgerRow previous;
            bool scheduleOnly = mLedger.TryGet(sid, out previous)
                && HeyexOwedPolicy.IsOwed(previous)
                && previous.Outcome == outcome
                && string.Equals(previous.Reason, reason ?? string.Empty, StringComparison.Ordinal);
            mLedger.Record(sid, size, lastWrite, sha256, outcome, reason, nowTicks);
            if (scheduleOnly) {
                mLedgerScheduleDirty = true;
                return;
            }
            mLedgerDirty = true;
        }

        private bool IsOwedContentVerdict(int sid) {
            lock (mStateLock) {
                HeyexLedgerRow row;
                // This is false when no ledger is loaded or the series has no row.
                return mLedger != null && mLedger.TryGet(sid, out row) && HeyexOwedPolicy.IsOwed(row) && HeyexOwedPolicy.IsContentVerdict(row.Reason);
            }
        }

        /// <summary>
        /// The build string is formatted from the package version and cached. A failed lookup
        /// caches an empty string, so it is not retried. Two threads may both compute it, which
        /// only yields the same value twice.
        /// </summary>
        private static string AppBuild {
            get {
                string build = sAppBuild;
                if (build != null) {
                    return build;
                }
                try {
                    PackageVersion version = Package.Current.Id.Version;
                    build = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
                } catch (Exception) {
                    build = string.Empty;
                }
                sAppBuild = build;
                return build;
            }
        }

        public int OwedCount {
            get {
                return Volatile.Read(ref mOwedCount);
            }
        }

        /// <summary>
        /// Copies what was read from the sdb file onto the passed entry and onto the index's own
        /// entry for that series if it is a different object. Both then agree, and the index is
        /// marked dirty even when no series was parsed.
        /// </summary>
        private void LearnFromFile(HeyexSeriesIndexEntry entry, LoadedFolder loaded, HeyexSeries series) {
            lock (mStateLock) {
                HeyexSeriesIndexEntry indexed;
                List<HeyexSeriesIndexEntry> targets = new List<HeyexSeriesIndexEntry> { entry };
                if (mIndex != null && mIndex.TryGet(entry.Sid, out indexed) && !ReferenceEquals(indexed, entry)) {
                    targets.Add(indexed);
                }
                foreach (HeyexSeriesIndexEntry target in targets) {
                    target.SdbSizeBytes = loaded.SdbStamp.SizeBytes;
                    target.SdbLastWriteUtcTicks = loaded.SdbStamp.LastWriteUtcTicks;
                    if (series != null) {
                        // A series with no B-scans leaves any earlier count in place; device name
                        // behaves the same when empty.
                        if (series.Bscans.Count > 0) {
                            target.BscanCount = series.Bscans.Count;
                        }
                        target.IsOct = series.Meta.IsOct;
                        if (!string.IsNullOrEmpty(series.DeviceName)) {
                            target.DeviceName = series.DeviceName;
                        }
                        // Exam time is taken only from a known source other than the file time, so
                        // an unknown or file-time value never overwrites the entry.
                        if (series.ExamUtc.HasValue
                            && series.Meta.ExamTimeSource != HeyexExamTimeSource.Unknown
                            && series.Meta.ExamTimeSource != HeyexExamTimeSource.FileTime) {
                            target.ExamUtcTicks = DateTime.SpecifyKind(series.ExamUtc.Value, DateTimeKind.Utc).Ticks;
                            target.ExamTimeSource = series.Meta.ExamTimeSource;
                        }
                    }
                }
                mIndexDirty = true;
            }
        }

        private void RecordSkip(HeyexSeriesIndexEntry entry, string reason, long nowTicks) {
            // With no stamp given, the entry's own sdb size and write time are recorded.
            RecordSkip(entry, reason, nowTicks, new HeyexFileStamp(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks), null);
        }

        private void RecordSkip(HeyexSeriesIndexEntry entry, string reason, long nowTicks, HeyexFileStamp stamp) {
            RecordSkip(entry, reason, nowTicks, stamp, null);
        }

        private void RecordSkip(HeyexSeriesIndexEntry entry, string reason, long nowTicks, HeyexFileStamp stamp, string sha256) {
            // Only the ledger update needs the lock; the counter and the telemetry run after it is
            // released.
            lock (mStateLock) {
                RecordLedgerDecision(entry.Sid, stamp.SizeBytes, stamp.LastWriteUtcTicks, sha256, HeyexLedgerOutcome.Skipped, reason, nowTicks);
            }
            Interlocked.Increment(ref mSkippedCount);
            LogSkipped(entry.Sid, reason);
        }

        /// <summary>
        /// Unlike RecordSkip, this writes the row directly and always marks the full ledger dirty,
        /// with no schedule-only case. It also bumps four skip counters.
        /// </summary>
        private void RecordTwinSkip(HeyexSeriesIndexEntry entry, int twinOfSid, LoadedFolder loaded, bool isBackfill, long nowTicks) {
            lock (mStateLock) {
                mLedger.Record(entry.Sid, loaded.SdbStamp.SizeBytes, loaded.SdbStamp.LastWriteUtcTicks, loaded.SdbSha256, HeyexLedgerOutcome.Skipped, HeyexTwinSeriesPolicy.TwinReason(twinOfSid), nowTicks);
                mLedgerDirty = true;
            }
            Interlocked.Increment(ref mSkippedCount);
            Interlocked.Increment(ref mTwinSkippedCount);
            Interlocked.Increment(ref mTwinSkippedSincePoll);
            Interlocked.Increment(ref mTwinSkippedSinceLine);
            string sid = entry.Sid.ToString(CultureInfo.InvariantCulture);
            string twinOf = twinOfSid.ToString(CultureInfo.InvariantCulture);
            // Keeps the latest pair as text, for example series 12 as a twin of 7 becomes "12->7".
            Volatile.Write(ref mLastTwinPair, sid + "->" + twinOf);
            App.LogTelemetry("HeyexSeriesSkipped", null, new Dictionary<string, string> {
                { "sid", sid },
                { "reason", "twin" },
                { "twinOf", twinOf },
                { "pid", entry.Pid.ToString(CultureInfo.InvariantCulture) },
                { "eid", entry.Eid.ToString(CultureInfo.InvariantCulture) },
                { "isBackfill", isBackfill.ToString() }
            }, null);
        }

        private static void LogSkipped(int sid, string reason) {
            // A null reason is logged as "(none)".
            App.LogTelemetry("HeyexSeriesSkipped", null, new Dictionary<string, string> {
                { "sid", sid.ToString(CultureInfo.InvariantCulture) },
                { "reason", reason ?? "(none)" }
            }, null);
        }

        private static void LogRootUnavailable(Exception ex) {
            // The HRESULT is written as eight upper-case hex digits, so -1 becomes "0xFFFFFFFF".
            App.LogTelemetry("HeyexRootUnavailable", null, new Dictionary<string, string> {
                { "exceptionType", ex.GetType().Name },
                { "hresult", "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) }
            }, null);
        }

        /// <summary>
        /// Callers with no series in hand pass sid -1 and attempt 0. The throttled stage record is
        /// started without being awaited.
        /// </summary>
        private void LogStoreTimeout(HeyexStoreTimeoutException ex, int sid, int attempt) {
            Interlocked.Increment(ref mErrorCount);
            string timeoutSeconds = ex.Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            string sidText = sid.ToString(CultureInfo.InvariantCulture);
            string attemptText = attempt.ToString(CultureInfo.InvariantCulture);
            App.LogTelemetry("HeyexStoreTimeout", null, new Dictionary<string, string> {
                { "what", ex.What },
                { "timeoutSeconds", timeoutSeconds },
                { "sid", sidText },
                { "attempt", attemptText }
            }, null);
            RecordThrottledStageAsync("heyex-store-timeout", "A HEYEX store operation did not answer and was abandoned. what=" + ex.What + " timeoutSeconds=" + timeoutSeconds + " sid=" + sidText + " attempt=" + attemptText);
        }

        /// <summary>
        /// Serialises the file into memory and returns a byte copy of the whole stream.
        /// </summary>
        private static byte[] SaveDicomToBytes(DicomFile file) {
            using (MemoryStream stream = new MemoryStream()) {
                file.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A DICOM Part 10 file starts with a 128-byte preamble followed by "DICM" at offsets
        /// 128-131, so at least 132 bytes are required.
        /// </summary>
        private static bool HasDicmPreamble(byte[] bytes) {
            return bytes != null && bytes.Length >= 132
                && bytes[128] == (byte) 'D' && bytes[129] == (byte) 'I'
                && bytes[130] == (byte) 'C' && bytes[131] == (byte) 'M';
        }

        public Task<HeyexProbeResult> TryProbeAsync() {
            // The probe runs on the thread pool; Task.Run unwraps the inner task, so the returned
            // task completes when the probe does.
            return Task.Run(() => TryProbeCoreAsync());
        }

        public static string BuildProbeSentence(HeyexProbeResult probe) {
            if (probe == null) {
                throw new ArgumentNullException(nameof(probe));
            }
            string newest = probe.NewestExamUtc.HasValue
                ? "newest scan " + probe.NewestExamUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "no scans yet";
            // Read and parse times are summed and shown in seconds with one decimal, so 1200 ms
            // plus 300 ms gives "1.5 s". The newest exam is shown in local time using the current
            // culture's general format.
            double seconds = (probe.ReadMilliseconds + probe.ParseMilliseconds) / 1000d;
            return "Found " + probe.Patients.ToString("N0", CultureInfo.CurrentCulture)
                + " patients and " + probe.Series.ToString("N0", CultureInfo.CurrentCulture)
                + " scans (" + probe.OctSeries.ToString("N0", CultureInfo.CurrentCulture)
                + " OCT) in HEYEX's database; " + newest
                + "; read in " + seconds.ToString("0.0", CultureInfo.CurrentCulture) + " s.";
        }
    }
}
