/*
 * Coordinates one shared browse refresh, keeps throttled summary counts of the series index,
 * tallies import results, groups index entries by identity keys to find sibling series, tracks
 * health-state changes and manages the image-pool listing queues and their reset. Most index,
 * ledger and pool state is guarded by mStateLock, and methods ending in Locked expect the caller
 * to hold it already. Fields such as mCardCounts, mPoolWalkDone and mLastPollUtcTicks are
 * published with Volatile so property getters can read them without taking the lock. The cloud
 * presence cache is guarded separately by locking mCloudCache itself.
 */
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.ImageNet5;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        // ------------------------------------------------------------------
        // Browser
        // ------------------------------------------------------------------

        public Task<HeyexBrowseResult> BrowseAsync(HeyexBrowseQuery query, bool refreshIndex)
        {
            return BrowseAsync(query, refreshIndex, true);
        }

        /// <summary>
        /// Start the ONE shared refresh every caller waits on, and return it.
        /// </summary>
        Task<HeyexBrowseRefreshOutcome> StartBrowseRefresh(bool force)
        {
            // All callers go through mBrowseRefreshLock, so at most one refresh chain exists.
            // Example: non-forced A starts a pass; forced B chains a forced pass behind it; a
            // later forced C and even a non-forced D both receive B's chained task, because
            // mBrowseRefresh now points to it.
            lock (mBrowseRefreshLock)
            {
                Task<HeyexBrowseRefreshOutcome> live = mBrowseRefresh;
                if (live != null && !live.IsCompleted)
                {
                    if (!force || mBrowseRefreshForced)
                    {
                        // An earlier, NON-forced refresh cannot serve a caller that
                        // asked for a forced one. A forced caller gets its own pass
                        // behind the one in flight.
                        return live;
                    }

                    mBrowseRefreshForced = true;
                    // ContinueWith with TaskContinuationOptions.None runs the forced pass whether
                    // the earlier pass succeeded, faulted or was cancelled. Unwrap flattens the
                    // nested task so callers await the forced refresh itself.
                    mBrowseRefresh = live.ContinueWith(_ => BrowseRefreshAsync(true), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
                    return mBrowseRefresh;
                }
                // Records whether the new pass is forced, so a later forced caller can tell
                // whether it may share this pass.
                mBrowseRefreshForced = force;
                mBrowseRefresh = Task.Run(() => BrowseRefreshAsync(force));
                return mBrowseRefresh;
            }
        }

        // ------------------------------------------------------------------
        // Card counts
        // ------------------------------------------------------------------

        public HeyexCardCounts CardCounts
        {
            get
            {
                // Reading CardCounts stamps the time of interest, which CardCountsDue uses to pick
                // the faster refresh interval. LastCardCounts reads the value without leaving this
                // stamp.
                Volatile.Write(ref mCardCountsWantedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                return Volatile.Read(ref mCardCounts);
            }
        }

        public HeyexCardCounts LastCardCounts
        {
            get
            {
                return Volatile.Read(ref mCardCounts);
            }
        }

        private bool CardCountsDue
        {
            get
            {
                long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // wanted is true while the last CardCounts read is younger than
                // CardCountsWantedFor. Example: with a 60 s window and a read 20 s ago, counts are
                // due every CardCountsEvery; after 60 s without reads they fall back to
                // StatusCountsEvery.
                bool wanted = nowTicks - Volatile.Read(ref mCardCountsWantedUtcTicks) < CardCountsWantedFor.Ticks;
                HeyexCardCounts counts = Volatile.Read(ref mCardCounts);
                if (counts == null)
                {
                    // No counts computed yet, so a first computation is always due.
                    return true;
                }
                TimeSpan interval = wanted ? CardCountsEvery : StatusCountsEvery;
                return nowTicks - counts.CountedUtc.Ticks >= interval.Ticks;
            }
        }

        private HeyexCardCounts RefreshCardCounts()
        {
            try
            {
                // Baseline and store kind are read before mStateLock is taken. Any store kind
                // other than the image pool counts as history listed.
                long baselineTicks = BaselineUtcTicks;
                string storeKind = CurrentStoreKind();
                HeyexCardCounts counts = new HeyexCardCounts
                {
                    HistoryListed = storeKind != "imagepool" || ImagePoolHistoryListed,
                    IsImagePool = storeKind == "imagepool"
                };
                lock (mStateLock)
                {
                    if (mIndex == null)
                    {
                        // Without an index there is nothing to count, and the previously published
                        // counts are left as they are.
                        return null;
                    }
                    counts.IndexedSeries = mIndex.Count;
                    counts.NewestExamUtc = mIndex.NewestExamUtc;
                    counts.PoolObjectsGivenUp = mPoolHeadsGivenUp.Count;
                    counts.PoolFoldersGivenUp = mPoolFoldersGivenUp.Count;
                    // Walk progress needs both index and ledger, so it stays null when no ledger
                    // is loaded.
                    counts.Walk = mLedger == null ? null : HeyexCursorPolicy.WalkProgress(mIndex, mLedger, baselineTicks);
                    // The final flag is true only when history listing is finished and no pool
                    // folder has been given up.
                    counts.Sizes = HeyexTransferSizes.Count(mIndex, mLedger, mUploadSizes, counts.HistoryListed && mPoolFoldersGivenUp.Count == 0);
                }
                counts.CountedUtc = DateTime.UtcNow;
                // The object is fully filled before it is published, so lock-free readers never
                // see a half-built instance.
                Volatile.Write(ref mCardCounts, counts);
                return counts;
            }
            catch
            {
                // Any failure yields null and leaves the last published counts in place.
                return null;
            }
        }

        private string CurrentStoreKind()
        {
            // Copies the field once so the null check and the Kind read use the same layout.
            HeyexRootLayout layout = mCurrentLayout;
            if (layout == null)
            {
                // With no layout applied yet, the store kind saved with the ledger is used
                // instead.
                return ReadStoredLedgerStoreKind();
            }
            if (layout.Kind != HeyexStoreKind.ImagePool)
            {
                return "heyex1";
            }
            return "imagepool";
        }

        // ------------------------------------------------------------------
        // Import
        // ------------------------------------------------------------------

        private void ExitManual()
        {
            // Interlocked resets the in-flight marker atomically, so other threads reading it
            // without mStateLock see the cleared value.
            Interlocked.Exchange(ref mPollInFlight, 0);
        }

        public Task<HeyexImportSummary> ImportSelectedAsync(IReadOnlyList<int> sids, bool reimport, IProgress<HeyexImportOutcome> progress)
        {
            return ImportSelectedAsync(sids, reimport, progress, null);
        }

        public Task<HeyexImportSummary> ImportSelectedAsync(IReadOnlyList<int> sids, bool reimport, IProgress<HeyexImportOutcome> progress, string indexGeneration)
        {
            // Runs the import on the thread pool through the private overload, which takes the
            // index generation before the progress sink.
            return Task.Run(() => ImportSelectedAsync(sids, indexGeneration, progress, reimport));
        }

        private static void Report(IProgress<HeyexImportOutcome> progress, HeyexImportSummary summary, int sid, HeyexImportResult result, string detail)
        {
            // AlreadyImported, Skipped and NotFound all count toward Skipped. Result values not
            // listed here change no tally but are still reported to progress.
            switch (result)
            {
                case HeyexImportResult.Imported:
                    summary.Imported++;
                    break;
                case HeyexImportResult.AlreadyImported:
                case HeyexImportResult.Skipped:
                case HeyexImportResult.NotFound:
                    summary.Skipped++;
                    break;
                case HeyexImportResult.Failed:
                    summary.Failed++;
                    break;
                case HeyexImportResult.Held:
                    summary.Held++;
                    break;
            }
            // progress is optional; summary totals are updated even when no progress sink is
            // given.
            if (progress != null)
            {
                progress.Report(new HeyexImportOutcome { Sid = sid, Result = result, Detail = detail });
            }
        }

        // ------------------------------------------------------------------
        // Cloud presence
        // ------------------------------------------------------------------

        private static string CloudKeyOf(HeyexSeriesIndexEntry entry)
        {
            // A null entry has no identity key, and callers treat a null key as nothing to look
            // up.
            if (entry == null)
            {
                return null;
            }
            return HeyexCloudIdentity.KeyFor(entry.PatientId, entry.Surname, entry.GivenName, entry.BirthDate);
        }

        public void InvalidateCloudPresence(HeyexSeriesIndexEntry entry)
        {
            string key = CloudKeyOf(entry);
            if (key == null)
            {
                return;
            }
            // The cache is locked on itself rather than mStateLock, so invalidation does not
            // contend with index work.
            lock (mCloudCache)
            {
                mCloudCache.Remove(key);
            }
        }

        private void InvalidateAllCloudPresence()
        {
            lock (mCloudCache)
            {
                mCloudCache.Clear();
            }
        }

        private List<HeyexCloudSibling> CloudSiblingsOf(HeyexSeriesIndexEntry entry, string cloudKey)
        {
            // Only receives the twin ordinal from TryParseTwinReason; the value is not otherwise
            // used.
            int twinOrdinal = 0;
            List<HeyexCloudSibling> siblings = new List<HeyexCloudSibling>();
            lock (mStateLock)
            {
                if (mIndex == null)
                {
                    // Without an index, the result is an empty list rather than null.
                    return siblings;
                }
                Dictionary<string, List<HeyexSeriesIndexEntry>> groups = CloudKeyGroupsLocked();
                HashSet<int> seen = new HashSet<int>();
                List<HeyexSeriesIndexEntry> candidates = new List<HeyexSeriesIndexEntry>();
                // Candidates come from both the full identity key and the name-only key. seen
                // drops series that appear in both groups, so each Sid is listed once.
                foreach (string key in IdentityKeysOf(entry, cloudKey))
                {
                    List<HeyexSeriesIndexEntry> group;
                    if (groups.TryGetValue(key, out group))
                    {
                        foreach (HeyexSeriesIndexEntry member in group)
                        {
                            if (seen.Add(member.Sid))
                            {
                                candidates.Add(member);
                            }
                        }
                    }
                }
                foreach (HeyexSeriesIndexEntry candidate in candidates)
                {
                    // Skips the entry itself and candidates whose IsConvertible is false.
                    if (candidate.Sid == entry.Sid || candidate.IsConvertible == false)
                    {
                        continue;
                    }
                    HeyexLedgerRow row;
                    // A candidate whose ledger row is Skipped with a reason that parses as a twin
                    // reason is left out of the siblings.
                    bool twin = mLedger != null
                        && mLedger.TryGet(candidate.Sid, out row)
                        && row.Outcome == HeyexLedgerOutcome.Skipped
                        && HeyexTwinSeriesPolicy.TryParseTwinReason(row.Reason, out twinOrdinal);
                    if (twin)
                    {
                        continue;
                    }
                    // Exam time is converted from UTC to local time for the sibling record; a
                    // missing exam time stays null.
                    DateTime? examLocal = candidate.ExamUtc.HasValue ? candidate.ExamUtc.Value.ToLocalTime() : null;
                    siblings.Add(new HeyexCloudSibling(candidate.Sid, candidate.Eye, examLocal));
                }
            }
            return siblings;
        }

        private static List<string> IdentityKeysOf(HeyexSeriesIndexEntry entry, string cloudKey)
        {
            // Holds at most two keys: first the full identity key, then a key built from surname,
            // given name and birth date alone.
            List<string> keys = new List<string>(2);
            if (!string.IsNullOrEmpty(cloudKey))
            {
                keys.Add(cloudKey);
            }
            if (entry != null)
            {
                string nameKey = HeyexCloudIdentity.KeyFor(null, entry.Surname, entry.GivenName, entry.BirthDate);
                // When the name-only key equals the full key, it is added only once, so the entry
                // does not join the same group twice.
                if (nameKey != null && !keys.Contains(nameKey))
                {
                    keys.Add(nameKey);
                }
            }
            return keys;
        }

        private Dictionary<string, List<HeyexSeriesIndexEntry>> CloudKeyGroupsLocked()
        {
            // The cached grouping stays valid only while it was built for the same index object
            // and the same mIndexVersion; a replaced or changed index triggers a rebuild. This
            // method writes shared fields and runs under mStateLock.
            if (mCloudKeyGroups != null && ReferenceEquals(mCloudKeyGroupsFor, mIndex) && mCloudKeyGroupsVersion == mIndexVersion)
            {
                return mCloudKeyGroups;
            }
            Dictionary<string, List<HeyexSeriesIndexEntry>> groups = new Dictionary<string, List<HeyexSeriesIndexEntry>>(StringComparer.Ordinal);
            if (mIndex != null)
            {
                foreach (HeyexSeriesIndexEntry entry in mIndex.Entries)
                {
                    // Each entry is added to up to two groups, one per identity key, so one series
                    // can be reached through either its full key or its name-only key.
                    foreach (string key in IdentityKeysOf(entry, CloudKeyOf(entry)))
                    {
                        List<HeyexSeriesIndexEntry> members;
                        if (!groups.TryGetValue(key, out members))
                        {
                            members = new List<HeyexSeriesIndexEntry>();
                            groups[key] = members;
                        }
                        members.Add(entry);
                    }
                }
            }
            mCloudKeyGroups = groups;
            mCloudKeyGroupsFor = mIndex;
            mCloudKeyGroupsVersion = mIndexVersion;
            return groups;
        }

        private static bool IsHeidelbergFact(CloudImageFact fact)
        {
            return HeyexCloudDuplicatePolicy.IsHeidelbergFact(fact);
        }

        // ------------------------------------------------------------------
        // Health and diagnostics
        // ------------------------------------------------------------------

        private static bool IsAccessDenied(Exception ex)
        {
            // The HResult check also catches exceptions of other types that carry this code.
            return ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005);
        }

        private void SetHealthState(string state)
        {
            string previousState;
            string previousStage;
            // The previous state and failure stage are captured under the lock before they change.
            lock (mStateLock)
            {
                previousState = mCurrentHealthState;
                previousStage = mLastFailureStage;
                mCurrentHealthState = state;
                // Moving to a state outside FailureStates clears the recorded failure stage;
                // moving to a failure state keeps it.
                if (Array.IndexOf(FailureStates, state) < 0)
                {
                    mLastFailureStage = null;
                }
            }
            // Recovery is reported only for a move to "watching" directly from a failure state.
            // Example: previous state F with stage S gives the detail "recoveredFrom=F stage=S".
            if (string.Equals(state, "watching", StringComparison.Ordinal) && previousState != null && Array.IndexOf(FailureStates, previousState) >= 0)
            {
                string detail = "recoveredFrom=" + previousState + " stage=" + (previousStage ?? "(none)");
                ConnectorHealthTelemetry.Report("heyex", state, "heyex-recovered", detail);
                // The stage record is not awaited, and both reports run outside the lock.
                _ = RecordStageAsync("heyex-recovered", detail);
            }
        }

        private void SetLastPollUtc(DateTimeOffset value)
        {
            lock (mStateLock)
            {
                mLastPollUtc = value;
                // DateTimeOffset.MinValue is stored as 0 ticks in the lock-free copy.
                Volatile.Write(ref mLastPollUtcTicks, value == DateTimeOffset.MinValue ? 0L : value.UtcTicks);
            }
        }

        private static long CheckedSize(ulong size)
        {
            // Values above long.MaxValue throw instead of wrapping on the cast. For example, 2^63
            // would otherwise become long.MinValue.
            if (size > long.MaxValue)
            {
                throw new System.IO.IOException("File size exceeds the supported range.");
            }
            return (long)size;
        }

        private static string HashHex(IBuffer buffer)
        {
            // SHA-256 output is 32 bytes, so the result is 64 hex characters, forced to lower
            // case.
            IBuffer hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256).HashData(buffer);
            return CryptographicBuffer.EncodeToHexString(hash).ToLowerInvariant();
        }

        private static string SafeDiagnosticText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(none)";
            }
            // CR and LF become spaces, so the text stays on one diagnostic line.
            string text = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (text.Length > maximumLength)
            {
                // The result can exceed maximumLength by the three dots. Example: with a limit of
                // 5, "abcdefgh" becomes "abcde...".
                return text.Substring(0, maximumLength) + "...";
            }
            return text;
        }

        // ------------------------------------------------------------------
        // Image pool
        // ------------------------------------------------------------------

        public bool ImagePoolHistoryListed
        {
            get
            {
                return Volatile.Read(ref mPoolWalkDone);
            }
        }

        public int ImagePoolFoldersQueued
        {
            get
            {
                lock (mStateLock)
                {
                    // Sums the two listing queues, the head queue and the pools awaiting history.
                    // Items are counted as stored, without de-duplication across collections.
                    return mPoolListQueueLive.Count + mPoolListQueueHistory.Count + mPoolHeadQueue.Count + mPoolsPendingHistory.Count;
                }
            }
        }

        private void ResetImagePoolScanState()
        {
            lock (mStateLock)
            {
                // Clears every pool queue, attempt counter and give-up set, so the next scan
                // starts from nothing. The walk object is kept, and only its pending work is
                // reset.
                mPoolFolderStamps.Clear();
                mPoolRecentStudies.Clear();
                mPoolListQueueLive.Clear();
                mPoolListQueueHistory.Clear();
                mPoolQueuedFolders.Clear();
                mPoolHeadQueue.Clear();
                mPoolHeadQueued.Clear();
                mPoolHeadAttempts.Clear();
                mPoolHeadsGivenUp.Clear();
                mPoolFoldersGivenUp.Clear();
                mPoolListAttempts.Clear();
                mPoolsPendingHistory.Clear();
                mPoolSweepOrder.Clear();
                mPoolSweepCursor = 0;
                mPoolSweepCursorRestored = false;
                mPoolSweepAwaiting.Clear();
                mPoolHistoryQueued = false;
                mPoolWalkDone = false;
                mPoolFoldersListed = 0L;
                mPoolHeadsRead = 0L;
                mPoolActiveName = null;
                if (mPoolWalk != null)
                {
                    mPoolWalk.ResetPending();
                }
            }
            // These tick fields are reset outside mStateLock. Zero makes their next refresh times
            // already due.
            mPoolNextRefreshUtcTicks = 0L;
            mPoolNextActiveRestatUtcTicks = 0L;
            mPoolLastRestatUtcTicks = 0L;
            lock (mStateLock)
            {
                mPoolLiveFirst.Clear();
            }
            // The direct sweep is dropped before its cursors and counters are reset, so its state
            // starts fresh afterwards.
            DropPoolDirectSweep();
            mPoolDirectLastSweepMs = -1L;
            mPoolDirectLastPoolsMs = -1L;
            mPoolDirectOlderCursor = 0;
            mPoolDirectActiveCursor = 0;
            mPoolDirectNextSweepUtcTicks = 0L;
            mPoolDirectAbortsInARow = 0;
            mPoolDirectRefused = false;
            mPoolDirectRetryUtcTicks = 0L;
            mPoolDirectReported = false;
            mPoolDirectLastReportedActiveStamp = 0L;
            mPoolDirectListRetryUtcTicks = 0L;
            mPoolDirectListState = 0;
        }

        private HeyexPoolWalkState PoolWalkLocked()
        {
            // A walk state belongs to one root path; a different root, compared case-insensitively
            // with null treated as empty, replaces it. This method runs under mStateLock.
            if (mPoolWalk == null || !string.Equals(mPoolWalk.Root, mAppliedRootPath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                mPoolWalk = new HeyexPoolWalkState(mAppliedRootPath);
                // A fresh walk state is marked dirty.
                mPoolWalk.MarkDirty();
            }
            return mPoolWalk;
        }

        private void LoadImagePoolWalkDone()
        {
            object stored;
            // The setting holds the root path whose walk completed; the flag is set only when it
            // matches the current root. This method never sets the flag back to false.
            if (App.mAppSettings.Values.TryGetValue(PoolWalkDoneSetting, out stored)
                && stored != null
                && !string.IsNullOrEmpty(mAppliedRootPath)
                && string.Equals(stored.ToString(), mAppliedRootPath, StringComparison.OrdinalIgnoreCase))
            {
                mPoolWalkDone = true;
            }
        }

        private void ClearImagePoolWalkDone()
        {
            // Only the stored setting is removed; the in-memory mPoolWalkDone value is left
            // unchanged.
            App.mAppSettings.Values.Remove(PoolWalkDoneSetting);
        }

        private static int CountKind(HeyexIndex index, HeyexIndexKind kind)
        {
            int count = 0;
            // Scans every entry, so the cost grows with the index size. The index must not be
            // null.
            foreach (HeyexSeriesIndexEntry entry in index.Entries)
            {
                if (entry.Kind == kind)
                {
                    count++;
                }
            }
            return count;
        }

        private void EnqueueListing(string relativeFolder, bool live)
        {
            lock (mStateLock)
            {
                EnqueueListingLocked(relativeFolder, live);
            }
        }

        private void EnqueueListingLocked(string relativeFolder, bool live)
        {
            if (string.IsNullOrEmpty(relativeFolder))
            {
                return;
            }
            // mPoolQueuedFolders records membership across both queues, so a folder is listed at
            // most once.
            if (!mPoolQueuedFolders.Add(relativeFolder))
            {
                // Already queued: a live request promotes it out of the history queue.
                if (live && mPoolListQueueHistory.Remove(relativeFolder))
                {
                    mPoolListQueueLive.Add(relativeFolder);
                }
                return;
            }
            if (live)
            {
                mPoolListQueueLive.Add(relativeFolder);
                return;
            }
            // A new non-live request joins the history queue, behind any live work.
            mPoolListQueueHistory.Add(relativeFolder);
        }

        private void DequeueListingLocked(string relativeFolder)
        {
            // Removes the folder from the membership set, both queues and mPoolLiveFirst, so a
            // later EnqueueListingLocked treats it as new.
            mPoolQueuedFolders.Remove(relativeFolder);
            mPoolListQueueLive.Remove(relativeFolder);
            mPoolListQueueHistory.Remove(relativeFolder);
            mPoolLiveFirst.Remove(relativeFolder);
        }
    }
}
