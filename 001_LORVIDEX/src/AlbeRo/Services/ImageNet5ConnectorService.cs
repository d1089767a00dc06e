/*
 * Diagnostics and bookkeeping for the ImageNet5 connector. It records telemetry stages,
 * deduplicated per fingerprint or throttled by time, and keeps connector health and OCT lane state
 * under mStateLock. It also resolves and caches the OCT archive root, runs the history backlog
 * gate with a cap that can come from an override file, and tracks backfill transfer progress per
 * lane. TrackTransfers is the per-tick entry: it persists outcomes and upload sizes when due, asks
 * for store sizes, then calls TrackLane for each enabled lane. TrackLane either places a census
 * waiting on lane.Ready through PlaceTransferCensus or starts a background census build. Counters
 * and caches shared with other threads go through Interlocked, Volatile or mUploadSizesLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using LORVIDEX.Core;
using LORVIDEX;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Records "imagenet5-path-failed" once per fingerprint. Repeated failures under the same
        /// fingerprint stay silent until mFingerprint changes, and a blank fingerprint records
        /// nothing. The field is stored before the await, so a call made after that point is
        /// already suppressed.
        /// </summary>
        private async Task SetPathFailureAsync(Exception ex)
        {
            // Copied once so the check and the stored value use the same fingerprint even if the
            // field changes meanwhile.
            string fingerprint = mFingerprint;
            if (!string.IsNullOrWhiteSpace(fingerprint) &&
                !string.Equals(mPathFailureFingerprint, fingerprint, StringComparison.Ordinal))
            {
                mPathFailureFingerprint = fingerprint;
                await RecordStageAsync(
                    "imagenet5-path-failed",
                    ExceptionDiagnosticText(ex)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deduplicates on fingerprint plus phase, and remembers only the last key. For example,
        /// with fingerprint A, the phases read, read, write, read record three stages: A|read,
        /// A|write, then A|read again.
        /// </summary>
        private async Task SetFileFailureAsync(string phase, Exception ex)
        {
            string fingerprint = mFingerprint;
            if (!string.IsNullOrWhiteSpace(fingerprint) &&
                !string.Equals(mFileFailureKey, fingerprint + "|" + phase, StringComparison.Ordinal))
            {
                mFileFailureKey = fingerprint + "|" + phase;
                await RecordStageAsync(
                    phase,
                    ExceptionDiagnosticText(ex)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Swallows every exception, so callers can start it without awaiting, and a telemetry
        /// failure never reaches connector logic.
        /// </summary>
        private static async Task RecordStageAsync(string stage, string detail)
        {
            try
            {
                await TelemetryService.Current.RecordStageAsync(
                    TelemetryFileNames.ImageNet5,
                    stage,
                    detail).ConfigureAwait(false);
            }
            catch
            {
                // Diagnostic status must remain optional.
            }
        }

        /// <summary>
        /// Allows at most one stage per ThrottledDiagnosticStageInterval across all stage names.
        /// Calls inside the interval are dropped, not queued. With a one-minute interval, calls at
        /// 0s and 30s record only the first.
        /// </summary>
        private async Task RecordThrottledStageAsync(string stage, string detail)
        {
            long current = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Interlocked.Read keeps the 64-bit read atomic on 32-bit processes.
            long last = Interlocked.Read(ref mLastThrottledDiagnosticStageUtcTicks);
            long intervalTicks =
                ThrottledDiagnosticStageInterval.Ticks;

            // Compares against the last recorded stage time. While the field still holds 0, the
            // difference is the full tick count, so the first call passes.
            if (current - last < intervalTicks)
                return;

            // The compare-exchange keeps concurrent callers from
            // appending duplicates.
            if (Interlocked.CompareExchange(
                    ref mLastThrottledDiagnosticStageUtcTicks,
                    current,
                    last) != last)
            {
                // Another caller moved the timestamp between the read and the exchange and owns
                // this interval's stage.
                return;
            }

            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        /// <summary>
        /// Records a connector health transition and reports a recovery
        /// from a failure state.
        /// </summary>
        void SetHealthState(string state)
        {
            // Previous state and failure stage are captured under the lock, so the recovery report
            // below matches the transition just made. Telemetry runs after the lock is released.
            string previous, failureStage;
            lock (mStateLock)
            {
                previous = mCurrentHealthState;
                failureStage = mLastFailureStage;
                mCurrentHealthState = state;
                // Moving to any state outside FailureStates clears the remembered failure stage.
                // Moving into a failure state keeps whatever stage was recorded.
                if (Array.IndexOf(FailureStates, state) < 0)
                {
                    mLastFailureStage = null;
                }

                // When the connector returns to watching, the OCT lane follows unless it is itself
                // in a failure state. The OCT setting chooses between watching and disabled.
                if (string.Equals(state, "watching", StringComparison.Ordinal) &&
                    Array.IndexOf(FailureStates, mOctLaneState) < 0)
                {
                    mOctLaneState = App.aImageNet5OctEnabled
                        ? "watching"
                        : "disabled";
                }
            }
            // Recovery is reported only on a move from a FailureStates member into watching. The
            // first state set (previous null) reports nothing. For a previous state P with no
            // stage, the detail reads recoveredFrom=P stage=(none).
            if (string.Equals(state, "watching", StringComparison.Ordinal) &&
                previous != null &&
                Array.IndexOf(FailureStates, previous) >= 0)
            {
                string recoveredDetail = "recoveredFrom=" + previous +
                    " stage=" + (failureStage ?? "(none)");
                ConnectorHealthTelemetry.Report(
                    OwedConnector,
                    state,
                    "imagenet5-recovered",
                    recoveredDetail);
                // Not awaited. RecordStageAsync catches its own errors, so this method stays
                // synchronous.
                RecordStageAsync("imagenet5-recovered", recoveredDetail);
            }
        }

        /// <summary>Records the OCT lane state.</summary>
        void SetOctLaneState(string state)
        {
            // Unconditional, unlike SetOctLaneStateIfIdle: this can both set and clear an OCT
            // failure state.
            lock (mStateLock)
            {
                mOctLaneState = state;
            }
        }

        /// <summary>A healthy checked cycle does not clear an OCT failure,
        /// but it marks a lane that has not failed as watching.</summary>
        void SetOctLaneStateIfIdle()
        {
            lock (mStateLock)
            {
                if (Array.IndexOf(FailureStates, mOctLaneState) < 0)
                {
                    mOctLaneState = "watching";
                }
            }
        }

        /// <summary>
        /// Marks a successful full reconcile.
        /// </summary>
        void SetLastPollUtc(DateTimeOffset value)
        {
            lock (mStateLock)
            {
                // Taken under mStateLock because a DateTimeOffset write is not atomic, and an
                // unlocked reader could see a torn value.
                mLastPollUtc = value;
            }
        }

        /// <summary>
        /// Casting a ulong above long.MaxValue would wrap to a negative length. For example, 2^63
        /// throws an IOException here instead.
        /// </summary>
        private static long CheckedSize(ulong size)
        {
            if (size > long.MaxValue)
                throw new IOException("File size exceeds the supported range.");
            return (long)size;
        }

        /// <summary>
        /// Returns the SHA-256 of the whole buffer as 64 lowercase hex characters.
        /// </summary>
        private static string HashHex(IBuffer buffer)
        {
            HashAlgorithmProvider provider = HashAlgorithmProvider.OpenAlgorithm(
                HashAlgorithmNames.Sha256);
            IBuffer hash = provider.HashData(buffer);
            return CryptographicBuffer.EncodeToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Makes text fit on one diagnostic line. Blank or null becomes (none), and CR and LF each
        /// become a space before trimming. For example, "a\r\nb" gives "a  b". Text longer than
        /// maximumLength is cut and gets "...", so the result can be up to maximumLength plus 3
        /// characters.
        /// </summary>
        private static string SafeDiagnosticText(
            string value,
            int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(none)";
            string clean = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (clean.Length > maximumLength)
                return clean.Substring(0, maximumLength) + "...";
            return clean;
        }

        /// <summary>
        /// Resolves the OCT archive container and caches the result.
        /// </summary>
        private async Task<RootHandle> ResolveOctArchiveRootAsync()
        {
            // Stays null, and the cache is left untouched, when OCT is off or no archive folder is
            // configured.
            RootHandle root = null;
            if (App.aImageNet5OctEnabled &&
                !string.IsNullOrWhiteSpace(App.aImageNet5OctArchiveFolder))
            {
                try
                {
                    // Throws when the stored database root and token settings are not acceptable.
                    // The catch below turns that into a failed handle.
                    ImageNet5StorageRoot.EnsureAcceptable(
                        ReadSetting(mOctDatabaseRootSetting),
                        ReadSetting(mOctDatabaseTokenSetting));
                    // A missing containing root is passed on as an empty string, not null.
                    string containingRoot =
                        GetContainingReaderRootFromSettings() ?? string.Empty;
                    ImageNet5PathResolver.EnsureWithinContainingRoot(
                        containingRoot,
                        App.aImageNet5OctArchiveFolder);
                    // The currently cached handle is passed along with the pinned roots,
                    // fingerprint and picked-folder settings.
                    root = await ValidatedRootHandleAsync(
                        App.aImageNet5OctArchiveFolder,
                        BuildPinnedRoots(),
                        OctFingerprint(),
                        ReadSetting(mOctPickedTokenSetting),
                        mOctPickedGrantedSetting,
                        openFolder: true,
                        mOctArchiveRoot,
                        containingRoot).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // On any failure the last cached root is kept if one exists, so a transient
                    // error does not discard a working handle. Without one, a Failed handle
                    // carrying the exception message is cached.
                    root = mOctArchiveRoot ?? new RootHandle(
                        App.aImageNet5OctArchiveFolder,
                        null,
                        ImageNet5RootState.Failed,
                        false,
                        containingRoot: null,
                        reason: ex.Message);
                }
                // Published with Volatile.Write so other threads, such as StoreSizeRootNeedsGrant,
                // read the new handle.
                Volatile.Write(ref mOctArchiveRoot, root);
            }
            return root;
        }

        /// <summary>
        /// Discards the cached archive root.
        /// </summary>
        public void InvalidateOctArchiveRoot()
        {
            // The next ResolveOctArchiveRootAsync passes no cached handle, and on failure builds a
            // fresh Failed one.
            Volatile.Write(ref mOctArchiveRoot, null);
        }

        /// <summary>
        /// Discards the archive root and readability cache and requests a
        /// catch-up restart.
        /// </summary>
        public void RequestOctCatchUpRestart()
        {
            // Three separate atomic writes, not one atomic step: root cache cleared, readability
            // marker reset to 0, restart flag raised to 1.
            Volatile.Write(ref mOctArchiveRoot, null);
            Interlocked.Exchange(ref mOctArchiveLastReadable, 0);
            Interlocked.Exchange(ref mOctCatchUpRestartRequested, 1);
        }

        /// <summary>
        /// Subdirectories awaiting the working-history scan; negative before
        /// the first successful scan.
        /// </summary>
        public int WorkingHistoryBacklog
        {
            get
            {
                return CaptureMgr.WorkingHistoryBacklog;
            }
        }

        /// <summary>
        /// Cached cap for the history-backlog gate. Reading this getter never
        /// touches the filesystem; <see cref="RefreshHistoryBacklogCap"/>
        /// updates the cache.
        /// </summary>
        public int HistoryBacklogCap
        {
            // Only reads the cache. RefreshHistoryBacklogCap is the method that fills it.
            get { return Volatile.Read(ref mHistoryBacklogCapCache); }
        }

        /// <summary>
        /// True while the history backlog gate holds.
        /// </summary>
        public bool HistoryHeldForUploadsState => mHistoryBacklogGate.IsHeld;

        /// <summary>
        /// Feeds the gate with backlog, cap and upload queue length, then publishes the gate and
        /// derives the gate state plus guard metrics. When there is a decision or a standing hold,
        /// it persists the state and reports guard activity. It then refreshes the scan source
        /// guard. The result is true only when the history gate state is ActiveHold; the source
        /// guard does not affect it.
        /// </summary>
        private async Task<bool> HistoryHeldForUploadsAsync()
        {
            mHistoryBacklogGate.Update(
                WorkingHistoryBacklog,
                HistoryBacklogCap,
                mUploadQueue.Count);
            OctHistoryHoldWitness.Publish(mHistoryBacklogGate);
            ImageNet5HistoryGuardState.BuildMetrics(
                mHistoryBacklogGate,
                out string gateState,
                out bool guardActive,
                out string guardReason);
            // Bookkeeping runs when this update produced a decision, or while the last stored
            // state is an active hold. A standing hold therefore keeps being refreshed until the
            // state changes.
            if (mHistoryBacklogGate.LastDecision != null ||
                string.Equals(
                    mHistoryBacklogGateState,
                    ImageNet5HistoryGuardState.ActiveHold,
                    StringComparison.Ordinal))
            {
                long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Rewrites an unchanged state once HistoryGateStatePersistInterval has passed
                // since the last write, so the stored copy stays recent.
                bool persistenceDue = nowUtcTicks -
                    mLastHistoryGateStatePersistUtcTicks >=
                    HistoryGateStatePersistInterval.Ticks;
                if (!string.Equals(
                        mHistoryBacklogGateState,
                        gateState,
                        StringComparison.Ordinal) ||
                    persistenceDue)
                {
                    mHistoryBacklogGateState = gateState;
                    mLastHistoryGateStatePersistUtcTicks = nowUtcTicks;
                    ImageNet5HistoryGuardState.Write(gateState);
                }
                // Reported on every pass through this branch, not only when the state changes.
                App.ReportSourceGuardActivity(
                    ImageNet5HistoryGuardState.GuardName,
                    guardActive,
                    guardReason,
                    ImageNet5HistoryGuardState.BuildMetrics(gateState));
                // Goes through the throttle, so a busy gate logs at most one stage per throttle
                // interval, shared with other throttled stages.
                if (ImageNet5HistoryGuardState.AdmissionObservable(
                        gateState, guardActive))
                {
                    await RecordThrottledStageAsync(
                        gateState, guardReason).ConfigureAwait(false);
                }
            }
            // A blocked scan gate becomes an active guard whose reason is the
            // structural-inaccessibility branch. Otherwise the guard is inactive.
            LORVIDEX.Core.O5.SourceGuardState guardState =
                ScanGate.IsBlocked(mScanGateKey)
                    ? LORVIDEX.Core.O5.SourceGuardState.Active(
                        StructurallyInaccessibleContract.Branch)
                    : LORVIDEX.Core.O5.SourceGuardState.Inactive();
            // A stage is recorded only when Apply returns true and the guard reason is not the
            // structural branch. The stage name ends in the reason, or in "clear" when the guard
            // is inactive.
            if (mSourceGuard.Apply(guardState) &&
                mSourceGuard.Guard.Reason != StructurallyInaccessibleContract.Branch)
            {
                await RecordThrottledStageAsync(
                    "imagenet5-source-guard-" +
                    (guardState.IsActive
                        ? mSourceGuard.Guard.Reason
                        : "clear"),
                    "source=" +
                    ConnectorTelemetry.SourceGuardImg +
                    " reason=" +
                    (guardState.IsActive
                        ? mSourceGuard.Guard.Reason
                        : "(none)"))
                    .ConfigureAwait(false);
            }
            // Raised on every call while the source guard is gated, whether or not a stage was
            // recorded.
            if (mSourceGuard.IsGated)
                OnScanGatedTick?.Invoke();
            return gateState == ImageNet5HistoryGuardState.ActiveHold;
        }

        private void ClearHistoryHold()
        {
            // Passes -1 as the backlog, the value WorkingHistoryBacklog has before any scan, and 0
            // as the cap.
            mHistoryBacklogGate.Update(-1, 0);
        }

        /// <summary>
        /// Reads the override cap from the app-data override file into the
        /// cache, at most once a minute. A missing, expired, or unreadable
        /// file keeps the standard page size or the last valid cap.
        /// </summary>
        private int RefreshHistoryBacklogCap()
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long lastReadUtcTicks = Interlocked.Read(
                ref mHistoryBacklogCapReadUtcTicks);
            // Within 60 seconds of the last attempt, returns the cached cap without touching the
            // filesystem.
            if (nowUtcTicks - lastReadUtcTicks < TimeSpan.FromSeconds(60).Ticks)
            {
                return Volatile.Read(ref mHistoryBacklogCapCache);
            }
            // Stamped before reading, so a failed or unparsable read also waits a full minute
            // before the next attempt.
            Interlocked.Exchange(ref mHistoryBacklogCapReadUtcTicks, nowUtcTicks);
            // Starts from PhotoPageSize. If no fresh override file exists, the cap resets to this
            // value and the overridden flag clears.
            int first = PhotoPageSize;
            bool foundOverride = false;
            try
            {
                string path = Path.Combine(
                    Windows.Storage.ApplicationData.Current.LocalFolder.Path,
                    App.aAppDataRootPath,
                    "diagnostics",
                    HistoryBacklogCapOverrideFileName);
                // A file older than HistoryBacklogCapOverrideMaxAge counts as absent, so the cap
                // falls back to PhotoPageSize rather than the previous override.
                if (File.Exists(path) &&
                    DateTime.UtcNow - File.GetLastWriteTimeUtc(path)
                    <= HistoryBacklogCapOverrideMaxAge)
                {
                    int? parsed = HistoryBacklogGate.ParseCapOverride(
                        File.ReadAllText(path));
                    if (!parsed.HasValue)
                    {
                        // Unparsable content keeps the last cached cap, and the overridden flag is
                        // left as it was.
                        return Volatile.Read(ref mHistoryBacklogCapCache);
                    }
                    first = parsed.Value;
                    foundOverride = true;
                }
            }
            catch
            {
                // An IO or access error also keeps the last cap and flag unchanged.
                return Volatile.Read(ref mHistoryBacklogCapCache);
            }
            Volatile.Write(
                ref mHistoryBacklogCapOverridden,
                foundOverride ? 1 : 0);
            Volatile.Write(
                ref mHistoryBacklogCapCache,
                first);
            return first;
        }

        /// <summary>
        /// Adds the transfer and walk counters to a tick's connection metrics.
        /// </summary>
        private void AddTransferMetrics(
            IDictionary<string, double> metrics)
        {
            // The backlog metric is omitted while it is negative, before the first successful
            // scan.
            int backlog = WorkingHistoryBacklog;
            if (backlog >= 0)
                metrics["workingHistoryBacklog"] = backlog;
            metrics["historyBacklogCap"] = HistoryBacklogCap;
            metrics["octWalkTotal"] = OctWalkTotal;
            metrics["octWalkPosition"] = OctWalkPosition;
            metrics["octWalkFinished"] = OctWalkPlace.Finished ? 1 : 0;
            metrics["octWalkNeedsArchiveFolder"] =
                OctWalkPlace.NeedsArchiveFolder;
            metrics["octArchivedConverted"] = OctArchivedConvertedCount;
            metrics["octArchivedNoFolder"] = OctArchivedNoFolderCount;
            metrics["octArchiveFileMissing"] = OctArchiveFileMissingCount;
            metrics["octMissingFile"] = OctSkippedMissingFile;
            metrics["octNoRoot"] = OctSkippedNoRoot;
            metrics["octDecodeFailed"] = OctDecodeFailed;
            metrics["octSkippedWindow"] = OctSkippedWindowCount;
            metrics["octIdentityMismatch"] = OctIdentityMismatchCount;
            metrics["photoWalkTotal"] = PhotoWalkTotal;
            metrics["photoWalkPosition"] = PhotoWalkPosition;
            metrics["photoWalkFinished"] = PhotoWalkPlace.Finished ? 1 : 0;
            metrics["photoSkipped"] = SkippedCount;
            metrics["photoSkippedOctSession"] = SkippedOctFundusCount;
            metrics["photoSkippedType"] = PhotoSkippedTypeCount;
            metrics["photoSkippedSaved"] = PhotoSkippedSavedCount;
            metrics["photoDecodeFailed"] = PhotoDecodeFailedCount;
            metrics["photoSkippedWindow"] = PhotoSkippedWindowCount;
            metrics["photoFileMissing"] = PhotoFileMissingCount;
            // The today-first counters are 64-bit, so they are read through Interlocked.
            metrics["photoTodayFirst"] = Interlocked.Read(ref mPhotoTodayFirstCount);
            metrics["octTodayFirst"] = Interlocked.Read(ref mOctTodayFirstCount);
            metrics["errors"] = ErrorCount;
        }

        /// <summary>
        /// Records that a backfill walk passed a file for the given reason.
        /// </summary>
        private void NoteWalkPassed(bool isBackfill, string key, string reason)
        {
            // Only backfill walks record outcomes. Live passes are ignored.
            if (!isBackfill)
                return;
            TransferOutcomeRow existing;
            // Skips when the same kind and reason are already stored, so timestamps stay put and
            // the ledger is not marked dirty again.
            if (mOutcomes.TryGet(key, out existing) &&
                existing.Kind == TransferOutcomeKind.NotInUnified &&
                string.Equals(existing.Reason, reason, StringComparison.Ordinal))
            {
                return;
            }
            // OR-assigned so a Set that reports no change cannot clear dirtiness left by an
            // earlier change.
            mOutcomesDirty |= mOutcomes.Set(
                key,
                TransferOutcomeKind.NotInUnified,
                reason,
                DateTimeOffset.UtcNow.UtcDateTime.Ticks);
        }

        /// <summary>
        /// Drives the per-lane transfer trackers for the backfill walks.
        /// Best-effort: diagnostics never fail a fetch.
        /// </summary>
        private void TrackTransfers(
            ImageNet5ConnectionSettings settings,
            int generation)
        {
            try
            {
                // Runs first, so an outcomes ledger loaded in the background is merged before this
                // tick reads mOutcomes.
                PersistOutcomesIfDue();
                // The loads are started without awaiting. Later ticks see the loaded flags once
                // they finish.
                if (!mOutcomesLoaded)
                    LoadOutcomesAsync();
                if (!UploadSizesLoaded)
                    LoadUploadSizesAsync();
                PersistUploadSizesIfDue(force: false);
                // A null setting counts as "today", and case and surrounding spaces are ignored.
                // For example, " OFF " turns backfill off.
                string window = (App.aImageNet5BackfillWindow ?? "today")
                    .Trim().ToLowerInvariant();
                if (string.Equals(window, "off", StringComparison.Ordinal))
                {
                    // Backfill is off: both trackers note it and nothing
                    // stays ready to report.
                    long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    mPhotoTransfer.Tracker.NoteOff(now);
                    mOctTransfer.Tracker.NoteOff(now);
                    mPhotoTransfer.Ready = null;
                    mOctTransfer.Ready = null;
                    ForgetStoreSizes();
                    return;
                }
                // Without a fingerprint nothing is tracked. Any census already waiting on Ready is
                // kept for a later tick.
                if (mFingerprint == null)
                    return;
                WantStoreSizes(
                    App.aImageNet5ConnectorEnabled,
                    App.aImageNet5OctEnabled);
                if (App.aImageNet5ConnectorEnabled)
                {
                    TrackLane(
                        mPhotoTransfer,
                        settings,
                        window,
                        mPhotoCursors,
                        mPhotoLedger,
                        generation);
                }
                else
                    mPhotoTransfer.Ready = null;
                if (App.aImageNet5OctEnabled)
                {
                    TrackLane(
                        mOctTransfer,
                        settings,
                        window,
                        mOctCursors,
                        mOctLedger,
                        generation);
                }
                else
                    mOctTransfer.Ready = null;
            }
            catch (Exception ex)
            {
                // Any exception marks both lanes' gates failed, whichever lane threw. Only the
                // exception type name is recorded.
                mPhotoTransfer.Gate.NoteFailed();
                mOctTransfer.Gate.NoteFailed();
                RecordStageAsync(
                    "imagenet5-transfer-record-failed",
                    ex.GetType().Name);
            }
        }

        private void TrackLane(
            LaneTransfer lane,
            ImageNet5ConnectionSettings settings,
            string window,
            LaneCursors cursors,
            OptosLocalSeenLedger ledger,
            int generation)
        {
            // Waits until cursors, ledger and the owed set are all loaded.
            if (cursors == null || ledger == null || !mOwedLoaded)
                return;
            // While the backfill is unfinished, the lane is tracked only if the stored walk
            // setting equals the walk name derived from the current order and cursors.
            if (!cursors.BackfillDone &&
                !string.Equals(
                    ReadSetting(lane.Oct ? OctWalkSetting : PhotoWalkSetting),
                    WalkNameFor(lane.Oct, BackfillNewestFirst, cursors),
                    StringComparison.Ordinal))
            {
                return;
            }
            // Scope combines window, fingerprint and walk-start setting. Changing any one of them
            // gives a new scope, which the tracker can treat as a fresh run.
            string scope = HistoryTransferTracker.ScopeOf(
                window,
                mFingerprint,
                ReadSetting(
                    lane.Oct
                        ? OctWalkStartedSetting
                        : PhotoWalkStartedSetting));
            // A ready census is consumed once: Ready is cleared first, and the census is placed
            // only if its scope still matches. A stale one is dropped, and this tick starts no new
            // build either way.
            TransferCensus snapshot = lane.Ready;
            if (snapshot != null)
            {
                lane.Ready = null;
                if (string.Equals(
                        snapshot.Scope,
                        scope,
                        StringComparison.Ordinal))
                {
                    PlaceTransferCensus(lane, snapshot, ledger);
                }
                return;
            }
            // Returns when there is nothing to start and no run in progress.
            bool wouldStart = lane.Tracker.WouldStart(scope);
            if (!wouldStart && !lane.Tracker.IsRunning)
                return;
            long callbackUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long lastLive = Interlocked.Read(ref mLastLiveIngestUtcTicks);
            // Wait until live ingest has been quiet for ten seconds.
            if (lastLive != 0 &&
                callbackUtcTicks - lastLive < TimeSpan.FromSeconds(10).Ticks)
            {
                return;
            }
            bool walkEnded = cursors.BackfillDone;
            string walkName = WalkNameFor(
                lane.Oct,
                BackfillNewestFirst,
                cursors);
            ImageNet5Cursor end = cursors.BackfillEnd;
            OptosLocalBackfillWindow parsedWindow =
                ParseBackfillWindow(App.aImageNet5BackfillWindow);
            bool newestFirst = BackfillNewestFirst;
            // The held-the-end count is looked up only once the walk has ended, no new run would
            // start and the owed set exists. Otherwise it is -1.
            int holdsEndCount = walkEnded && !wouldStart && mOwed != null
                ? mOwed.CountFor(
                    lane.Oct ? OwedOctLane : OwedPhotoLane,
                    ImageNet5TransferCount.HoldsTheEnd)
                : -1;
            // The first argument is true when a new run would start, or when the walk has ended
            // and this lane has not yet seen that end.
            if (!lane.Gate.TryBegin(
                    wouldStart || (walkEnded && !lane.SawWalkEnd),
                    callbackUtcTicks,
                    holdsEndCount))
            {
                return;
            }
            // Runs on the thread pool without awaiting. All values read above are captured, so the
            // build uses this tick's snapshot.
            Task.Run(() => BuildTransferCensusAsync(
                settings,
                lane,
                end,
                walkEnded,
                parsedWindow,
                walkName,
                newestFirst,
                scope,
                window,
                generation));
        }

        /// <summary>
        /// Counts a read census against the ledger, owed set, outcomes and
        /// upload sizes, advances the lane's tracker and reports the record.
        /// </summary>
        private void PlaceTransferCensus(
            LaneTransfer lane,
            TransferCensus census,
            OptosLocalSeenLedger ledger)
        {
            ImageNet5TransferCount count = new ImageNet5TransferCount();
            ImageNet5UploadSizes sizes;
            ConnectorOwedEntry owedEntry = default;
            long uploadedBytes = default;
            // The whole count runs under mUploadSizesLock, so RecordUploadSize cannot change sizes
            // part-way through and waits until the loop ends.
            lock (mUploadSizesLock)
            {
                // Until the sizes are loaded, every key is counted with -1 bytes.
                sizes = mUploadSizesLoaded ? mUploadSizes : null;
                for (int index = 0; index < census.Keys.Count; index++)
                {
                    string key = census.Keys[index];
                    OptosLocalSeenLedgerRow ledgerRow;
                    TransferOutcomeRow outcome;
                    bool hasLedgerRow = ledger.TryGet(key, out ledgerRow);
                    // owedEntry and uploadedBytes outlive each iteration, but each use is guarded
                    // by its has-flag, so a previous key's value is never counted.
                    bool hasOwed = mOwed != null && mOwed.TryGet(key, out owedEntry);
                    bool hasOutcome = mOutcomes.TryGet(key, out outcome);
                    bool hasSize = sizes != null &&
                        sizes.TryGet(lane.Lane, key, out uploadedBytes);
                    count.Add(
                        hasLedgerRow ? ledgerRow : null,
                        hasOwed ? owedEntry : null,
                        hasOutcome ? outcome : null,
                        census.Passed[index],
                        hasSize ? uploadedBytes : -1L);
                }
            }

            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Computed before Observe, which may change the tracker's running state.
            bool alreadyRunning = lane.Tracker.IsRunning &&
                !lane.Tracker.WouldStart(census.Scope);
            HistoryTransferTracker.Step step = lane.Tracker.Observe(
                census.Scope,
                count.Came,
                count.EarliestLedgerUtcTicks,
                count.IsSettled(census.WalkEnded),
                nowUtcTicks);
            HistoryTransferRecord record = count.ToRecord(
                lane.Lane,
                census.SourceRows,
                census.NotListable);
            lane.Gate.NoteNumbers(record);

            // A started run resets SawWalkEnd, so the end of the new walk is noticed again.
            if (step == HistoryTransferTracker.Step.Started)
            {
                lane.SawWalkEnd = false;
                record.State = "started";
            }
            else if (step == HistoryTransferTracker.Step.Completed)
            {
                record.State = "complete";
                record.EndedUtcTicks = nowUtcTicks;
            }
            else if (alreadyRunning && record.Listed > 0)
            {
                record.State = "snapshot";
            }
            else
            {
                // Nothing new to log: a completed walk's record is only
                // refreshed on the shelf.
                lane.SawWalkEnd |= census.WalkEnded;
                // A run finished on an earlier tick refreshes its shelved record with the stored
                // completion time. It is not logged or sent again.
                bool completedEarlier = !lane.Tracker.IsRunning &&
                    lane.Tracker.CompletedUtcTicks > 0L &&
                    record.Listed > 0;
                if (completedEarlier)
                {
                    record.State = "complete";
                    record.EndedUtcTicks = lane.Tracker.CompletedUtcTicks;
                    record.Window = census.Window;
                    record.Order = BackfillNewestFirst
                        ? "patient-newest"
                        : "patient-oldest";
                    record.Source = census.Source;
                    record.Adopted = lane.Tracker.Adopted;
                    record.StartedUtcTicks = lane.Tracker.StartedUtcTicks;
                    record.NowUtcTicks = nowUtcTicks;
                    record.CameAtStart = lane.Tracker.CameAtStart;
                    StoreSizeService.FillHere(record);
                    HistoryTransferHost.Shelve(record);
                }
                return;
            }

            // A walk end is remembered, except on the tick that starts a run.
            lane.SawWalkEnd |= census.WalkEnded &&
                step != HistoryTransferTracker.Step.Started;
            record.Window = census.Window;
            record.Order = BackfillNewestFirst
                ? "patient-newest"
                : "patient-oldest";
            record.Source = census.Source;
            record.Adopted = lane.Tracker.Adopted;
            record.StartedUtcTicks = lane.Tracker.StartedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = lane.Tracker.CameAtStart;
            StoreSizeService.FillHere(record);
            HistoryTransferHost.Shelve(record);
            App.LogTelemetry(
                record.EventName,
                null,
                record.ToProperties(),
                record.ToMetrics());
            // Records that are sent once ask for a prompt telemetry send instead of waiting for
            // the next batch.
            if (record.IsSentOnce)
                App.SendTelemetrySoon();
            RecordStageAsync("imagenet5-transfer", record.ToStageDetail());
        }

        /// <summary>
        /// Merges a ledger loaded from file and writes the outcomes in the
        /// background when they are dirty and the persist interval passed.
        /// </summary>
        private void PersistOutcomesIfDue()
        {
            // Takes the ledger loaded from file at most once. Each live row is applied onto it
            // with its first and last ticks, and the merged ledger then replaces mOutcomes.
            TransferOutcomeLedger loaded = Interlocked.Exchange(
                ref mOutcomesLoadedFromFile,
                null);
            if (loaded != null)
            {
                foreach (TransferOutcomeRow row in mOutcomes.Rows)
                {
                    loaded.Set(
                        row.Key,
                        row.Kind,
                        row.Reason,
                        row.FirstUtcTicks,
                        row.LastUtcTicks);
                }
                mOutcomes = loaded;
                mOutcomesLoaded = true;
            }

            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Writes only when loaded, dirty, the persist interval has passed and no write is in
            // flight. The compare-exchange is evaluated last, so the in-flight flag is claimed
            // only when a write will start.
            if (!mOutcomesLoaded ||
                !mOutcomesDirty ||
                nowUtcTicks - mLastOutcomesPersistUtcTicks <
                    OutcomesPersistInterval.Ticks ||
                Interlocked.CompareExchange(
                    ref mOutcomesPersistInFlight, 1, 0) != 0)
            {
                return;
            }
            // Snapshot taken and dirtiness cleared together. Changes made after this point mark
            // the ledger dirty for the next write.
            TransferOutcomeLedger copy = mOutcomes.Snapshot();
            mOutcomesDirty = false;
            mLastOutcomesPersistUtcTicks = nowUtcTicks;
            // The in-flight flag claimed above stays at 1 for this write, so no second write
            // starts meanwhile.
            Task.Run(() => PersistCopyLedgerAsync(copy));
        }

        private bool UploadSizesLoaded
        {
            get
            {
                // Locked so the flag agrees with mUploadSizes as other locked code sees it.
                lock (mUploadSizesLock)
                {
                    return mUploadSizesLoaded;
                }
            }
        }

        private void RecordUploadSize(string lane, string key, long bytes)
        {
            lock (mUploadSizesLock)
            {
                mUploadSizes.Record(lane, key, bytes);
                mUploadSizesDirty = true;
            }
        }

        /// <summary>
        /// Writes the upload sizes in the background when they are dirty and
        /// the persist interval passed, or at once when forced.
        /// </summary>
        private Task PersistUploadSizesIfDue(bool force)
        {
            // force skips only the interval check. Sizes still have to be loaded and dirty, with
            // no write in flight. Returns the write task so a caller can await it, or a completed
            // task when nothing is written.
            ImageNet5UploadSizes copy;
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mUploadSizesLock)
            {
                if (!mUploadSizesLoaded ||
                    !mUploadSizesDirty ||
                    (!force &&
                     nowUtcTicks - mLastUploadSizesPersistUtcTicks <
                        UploadSizesPersistInterval.Ticks) ||
                    Interlocked.CompareExchange(
                        ref mUploadSizesIoInFlight, 1, 0) != 0)
                {
                    return Task.CompletedTask;
                }
                copy = mUploadSizes.Snapshot();
                mUploadSizesDirty = false;
                mLastUploadSizesPersistUtcTicks = nowUtcTicks;
            }
            return Task.Run(() => WriteUploadSizesAsync(copy));
        }

        /// <summary>
        /// Asks the store-size service to measure each enabled lane's
        /// storage roots, and forgets lanes that are off or unresolved.
        /// </summary>
        private void WantStoreSizes(bool photoOn, bool octOn)
        {
            ImageNet5DatabaseDiagnostics diagnostics = CurrentDatabaseDiagnostics;
            if (!photoOn)
            {
                StoreSizeService.Forget("ImageNet5", OwedPhotoLane);
            }
            else if (diagnostics != null)
            {
                WantStoreSizeLane(
                    OwedPhotoLane,
                    ImageNet5StoreSize.PhotoRoots(diagnostics.StorageRoots),
                    ImageNet5StoreSize.PhotoPattern,
                    string.Empty);
            }

            if (!octOn)
            {
                StoreSizeService.Forget("ImageNet5", OwedOctLane);
                return;
            }
            if (diagnostics == null)
                return;
            string octRoot = ImageNet5StoreSize.OctRoot(diagnostics.StorageRoots);
            // The archive folder is measured only when OCT items have been archived.
            string archiveFolder = diagnostics.OctArchivedCount > 0
                ? NormalizeArchiveLabel(App.aImageNet5OctArchiveFolder)
                : string.Empty;
            // The OCT lane is forgotten when no OCT root is known, or when archived items exist
            // but the archive folder label is empty.
            if (octRoot == null ||
                (diagnostics.OctArchivedCount > 0 && archiveFolder.Length == 0))
            {
                StoreSizeService.Forget("ImageNet5", OwedOctLane);
                return;
            }
            WantStoreSizeLane(
                OwedOctLane,
                new string[] { octRoot },
                ImageNet5StoreSize.OctPattern,
                archiveFolder);
        }

        private void ForgetStoreSizes()
        {
            StoreSizeService.Forget("ImageNet5", OwedPhotoLane);
            StoreSizeService.Forget("ImageNet5", OwedOctLane);
        }

        private void WantStoreSizeLane(
            string lane,
            IReadOnlyList<string> locations,
            string pattern,
            string archiveFolder)
        {
            // Forgets the lane when there is nothing to measure, or when a root still waits for
            // the user's grant.
            if (locations == null ||
                locations.Count == 0 ||
                StoreSizeRootNeedsGrant(locations, archiveFolder))
            {
                StoreSizeService.Forget("ImageNet5", lane);
                return;
            }
            // Copied so the caller's list stays unchanged. The archive folder goes last.
            List<string> folders = new List<string>(locations);
            if (archiveFolder.Length > 0)
                folders.Add(archiveFolder);
            StoreSizeService.Want(
                "ImageNet5",
                lane,
                folders,
                pattern,
                false,
                () => OpenStoreSizeRootsAsync(locations, archiveFolder),
                false);
        }

        /// <summary>
        /// True when a storage root or the OCT archive folder still waits for
        /// the user's access grant.
        /// </summary>
        private bool StoreSizeRootNeedsGrant(
            IReadOnlyList<string> locations,
            string archiveFolder)
        {
            foreach (string location in locations)
            {
                RootHandle handle;
                // Locations are rewritten to the key used in mRootHandles. A location without a
                // handle does not count as pending.
                if (mRootHandles.TryGetValue(
                        ImageNet5PathResolver.RewriteLocation(location, null),
                        out handle) &&
                    handle.State == ImageNet5RootState.NeedsGrant)
                {
                    return true;
                }
            }
            // Read through Volatile to match the write in ResolveOctArchiveRootAsync.
            RootHandle archiveRoot = Volatile.Read(ref mOctArchiveRoot);
            if (archiveFolder.Length > 0 &&
                archiveRoot != null &&
                archiveRoot.Folder == null)
            {
                // True when the cached archive root has no opened folder and declares the same
                // location as the folder to measure, compared ignoring case.
                return string.Equals(
                    archiveRoot.DeclaredLocation,
                    archiveFolder,
                    StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }
}
