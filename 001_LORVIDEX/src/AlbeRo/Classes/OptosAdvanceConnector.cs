/*
 * Holds the connector's helper routines for the poll loop: a throttled telemetry snapshot, the
 * budget for how many history copies may sit in Working\, the catch-up and backfill progress kept
 * in the app's LocalSettings, and a reset for when the store changes. Shared fields are read under
 * mStateLock. mHistoryInWorking is guarded by its own lock. Counters go through Interlocked or
 * Volatile so the loop and background tasks can touch them concurrently. Settings reads and writes
 * swallow every exception, so callers get a fallback value or a silent no-op instead of a failure.
 * Catch-up progress is changed under the lock and then persisted outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        // Periodic telemetry about the poll loop itself, gated by IntakeHeartbeat.
        private void ReportPollTelemetry(long pollMs, bool failed)
        {
            var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A change of listing mode since the last report sets force, so the change can be
            // reported even when the heartbeat gate would otherwise decline.
            var laneChanged = !string.Equals(mLastListingMode, mLastReportedListingMode, StringComparison.Ordinal);
            if (!IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks, now, force: laneChanged))
                return;
            // The mode is recorded before the try block, so a failure while logging does not force
            // the same change again on the next poll.
            mLastReportedListingMode = mLastListingMode;
            try
            {
                string state, stage;
                MonacoScanResult sweep;
                // These three fields are copied together under one lock so the state, failure
                // stage and sweep describe the same moment.
                lock (mStateLock)
                {
                    state = mCurrentHealthState;
                    stage = mLastFailureStage;
                    sweep = mPublishedSweepStatus;
                }

                var metrics = App.ReadMemoryMetrics();
                metrics["pollMs"] = pollMs;
                // passMs repeats pollMs and ingested repeats copied under second keys, while
                // parked is fixed at -1; pending is also -1 when no sweep status has been
                // published.
                metrics["passMs"] = pollMs;
                metrics["folders"] = mLastListingFolders;
                metrics["files"] = mLastListingFiles;
                metrics["pending"] = sweep != null ? sweep.PendingCount : -1;
                metrics["copied"] = Interlocked.Read(ref mCopiedCount);
                metrics["ingested"] = metrics["copied"];
                metrics["parked"] = -1;
                metrics["errors"] = Interlocked.Read(ref mErrorCount);

                string lane, target;
                long cursor, insts;
                // The index lane, target, cursor and instance count are taken in one lock for a
                // consistent set.
                lock (mStateLock) { lane = mIndexLane; target = mIndexTarget; cursor = mIndexCursor; insts = mIndexInstances; }
                metrics["indexCursor"] = cursor;
                metrics["indexInstances"] = insts;
                metrics["indexLagMs"] = Volatile.Read(ref mLastIndexLagMs);
                metrics["indexMissing"] = Interlocked.Read(ref mIndexMissingCount);
                metrics["owed"] = OwedCount;
                metrics["owedCleared"] = Interlocked.Read(ref mOwedClearedCount);
                metrics["owedEventsSuppressed"] = mOwedEventLimiter.Suppressed;
                metrics["indexCloudSkipped"] = Interlocked.Read(ref mIndexCloudSkipCount);
                metrics["cloudSkipsForgotten"] = Interlocked.Read(ref mCloudSkipsForgotten);
                metrics["cloudFetches"] = Interlocked.Read(ref mCloudFetchCount);
                metrics["indexCloudBatchReused"] = Interlocked.Read(ref mIndexCloudBatchReuseCount);
                metrics["indexOwnCopyGuard"] = Interlocked.Read(ref mIndexOwnCopyGuardCount);
                metrics["indexLiveOutsideWindow"] = Interlocked.Read(ref mIndexLiveOutsideWindowCount);
                var progress = CurrentCatchUpProgress;
                // Both catch-up metrics read -1 when there is no catch-up progress object.
                metrics["catchUpTotal"] = progress?.Total ?? -1;
                metrics["catchUpChecked"] = progress?.Checked ?? -1;
                metrics["workingHistoryBacklog"] = CaptureMgr.WorkingHistoryBacklog;
                metrics["pngPrepared"] = PreparedPngCache.PreparedCount;
                metrics["pngPreparedUsed"] = PreparedPngCache.HitCount;
                metrics["pngPrepareSkippedFull"] = PreparedPngCache.SkippedFullCount;
                metrics["pngPrepareFailed"] = PreparedPngCache.PrepareFailedCount;
                metrics["pngPreparedLate"] = PreparedPngCache.LateCount;
                metrics["pngPrepareNotStarted"] = PreparedPngCache.NotStartedCount;
                metrics["pngPrepareGaveUpForLive"] = PreparedPngCache.GaveUpForLiveCount;
                metrics["pngPrepareMisses"] = PreparedPngCache.MissCount;
                metrics["pngPrepareExpired"] = PreparedPngCache.ExpiredCount;
                metrics["pngPreparedEntries"] = PreparedPngCache.EntryCount;
                metrics["pngRenderMsAvg"] = PreparedPngCache.RenderMsAverage;
                metrics["pngRenderDecodeMsLast"] = PreparedPngCache.LastDecodeMs;
                metrics["pngRenderEncodeMsLast"] = PreparedPngCache.LastEncodeMs;
                metrics["pngPreparedWaitMsAvg"] = PreparedPngCache.WaitMsAverage;
                metrics["displayJpegWritten"] = DisplayCopyWriter.JpegWrittenCount;
                metrics["displayPngWritten"] = DisplayCopyWriter.PngWrittenCount;
                metrics["displayJpegFailed"] = DisplayCopyWriter.JpegFailedCount;
                metrics["displayJpegNoFullColor"] = DisplayCopyWriter.JpegNoFullColorCount;
                metrics["pngPrepareKindMismatch"] = PreparedPngCache.KindMismatchCount;
                // Counted under the dictionary's own lock, because CountHistoryStillInWorkingAsync
                // removes entries from a pool thread.
                lock (mHistoryInWorking) { metrics["historyInWorking"] = mHistoryInWorking.Count; }
                metrics["historyBudgetZeroQuiet"] = Interlocked.Read(ref mHistoryBudgetZeroQuiet);
                metrics["historyBudgetZeroDepth"] = Interlocked.Read(ref mHistoryBudgetZeroDepth);
                metrics["historyBudgetZeroCap"] = Interlocked.Read(ref mHistoryBudgetZeroCap);

                const string eventName = "OptosAdvancePoll";
                var dims = new Dictionary<string, string>
                {
                    ["route"] = "optos-advance",
                    ["connector"] = "optos-advance",
                    ["state"] = state ?? "",
                    ["lane"] = lane ?? "",
                    ["indexTarget"] = target ?? "",
                    ["listingMode"] = mLastListingMode ?? "",
                    ["failed"] = failed ? "True" : "False",
                    ["failureStage"] = stage ?? "",
                    ["backfillWindow"] = App.aOptosAdvanceBackfillWindow ?? "",
                    ["backfillOrder"] = App.aProcessNewestFirst ? "patient-newest" : "patient-oldest"
                };
                App.LogTelemetry(eventName, null, dims, metrics);
            }
            catch
            {
                // Telemetry is observational; it must never disturb the connector loop.
            }
        }

        // How many more history copies may go into Working\ right now; whatever the walk already holds there
        // counts against the cap.
        private async Task<int> HistoryCopyBudgetAsync()
        {
            // The cap is forced to at least 1, so a setting of 0 or below still allows one copy.
            var cap = Math.Max(1, App.aOptosAdvanceMaxHistoryInWorking);
            // There are three zero-budget cases, and each bumps its own counter for telemetry: a
            // cloud 429 or an active local throttle (Cap), an unfinished catch-up (Quiet), or
            // Working\ already at the cap (Depth).
            if (!Volatile.Read(ref mCloudGet429Seen) && !Volatile.Read(ref mLocalIndexThrottleActive))
            {
                // While a catch-up exists and is not Done, no history copies are budgeted at all.
                if (mCatchUp != null && !mCatchUp.Done)
                {
                    Interlocked.Increment(ref mHistoryBudgetZeroQuiet);
                    return 0;
                }
                var workingDepth = await CountHistoryStillInWorkingAsync().ConfigureAwait(false);
                // Example: a cap of 5 with 3 walked files still present returns 2; with 5 present
                // it returns 0 and counts a Depth hit.
                if (workingDepth < cap)
                    return cap - workingDepth;
                Interlocked.Increment(ref mHistoryBudgetZeroDepth);
                return 0;
            }
            Interlocked.Increment(ref mHistoryBudgetZeroCap);
            return 0;
        }

        // Working\ still holding files the walk copied. Runs off the calling thread.
        private Task<int> CountHistoryStillInWorkingAsync()
        {
            return Task.Run(() =>
            {
                List<string> walked;
                // The keys are snapshotted first, and the lock is re-taken for each key, so other
                // threads can add or remove entries between checks.
                lock (mHistoryInWorking) { walked = mHistoryInWorking.Keys.ToList(); }
                var stillThere = 0;
                for (var i = walked.Count - 1; i >= 0; i--)
                {
                    string path;
                    bool present;
                    lock (mHistoryInWorking)
                    {
                        // If not absent, the file still sits in Working\.
                        path = Path.Combine(WorkingDirectory,
                            Path.GetFileNameWithoutExtension(walked[i]) + App.aPingExtension);
                        present = File.Exists(path);

                        // Re-read atomically in case the ingest wrote it after enumeration; only then drop it.
                        if (!present && mHistoryInWorking.TryGetValue(walked[i], out var consumedTicks))
                            mHistoryInWorking.Remove(walked[i]);
                    }
                    if (present) stillThere++;
                }
                return stillThere;
            });
        }

        /// <summary>
        /// Evicts in insertion order: a new key is queued, and overwriting an existing key keeps
        /// its original queue position. Example with cap 2: adding a, b, then c removes a.
        /// </summary>
        private static void RememberAndTrim<T>(Dictionary<string, T> cache, Queue<string> order,
            string key, T value, int cap)
        {
            if (!cache.ContainsKey(key)) order.Enqueue(key);
            cache[key] = value;
            while (cache.Count > cap && order.Count > 0) cache.Remove(order.Dequeue());
        }

        /// <summary>
        /// Clears both the in-memory and the persisted backfill walk state, so the next sweep
        /// starts over: done becomes 0, the key id becomes -1, the order becomes empty and checked
        /// becomes 0.
        /// </summary>
        private void ResetSweepForNewStore()
        {
            lock (mStateLock) { mPublishedSweepStatus = null; }
            mIndexBackfillDone = false;
            mIndexBackfillWalkKey = null;
            lock (mStateLock)
            {
                mCatchUp = null;
                mIndexBackfillWalk = null;
            }
            WriteLongSetting(IndexBackfillDoneSetting, 0L);
            WriteBackfillKey(null);
            WriteStringSetting(IndexBackfillOrderSetting, string.Empty);
            WriteLongSetting(IndexBackfillCheckedSetting, 0L);
            mSweepOffsetFromNewest = 0;
            mSweepInWindowTotal = 0;
            mSweepAlreadyIngested = 0;
            // A start tick of 0 lets the next sweep begin without waiting.
            Volatile.Write(ref mNextSweepStartUtcTicks, 0L);
            mObservationCache.Clear();
            mObservationCacheOrder.Clear();
            ForgetStoreLayout();
        }

        private static string N0(long value)
        {
            // Uses the current culture's digit grouping, so 12345 formats as 12,345 under en-US.
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        public static Task<DatabaseLook> LookAtDatabaseAsync()
        {
            // The settings are captured on the caller's thread before the work moves to the thread
            // pool, and the captured copy is handed to the instance overload.
            var settings = OptosAdvanceIndexConnectionSettings.FromApp();
            return Task.Run(() => Instance.LookAtDatabaseAsync(settings));
        }

        private static bool IsCurrentIndexSettings(OptosAdvanceIndexConnectionSettings settings)
        {
            var current = OptosAdvanceIndexConnectionSettings.FromApp();
            // The two settings count as current only when TargetLabel, AuthMode and Login all
            // match ordinally; other fields are not compared.
            return string.Equals(current.TargetLabel, settings.TargetLabel, StringComparison.Ordinal)
                && string.Equals(current.AuthMode, settings.AuthMode, StringComparison.Ordinal)
                && string.Equals(current.Login, settings.Login, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does nothing when there is no catch-up. When done is set, Checked is raised to at least
        /// Total, so 980 checked of 1000 becomes 1000.
        /// </summary>
        private void AdvanceCatchUpProgress(long checkedRows, long copied, long alreadyIn, long missing, bool done)
        {
            OptosAdvanceCatchUpProgress progress;
            lock (mStateLock)
            {
                if (mCatchUp == null)
                    return;
                mCatchUp.Checked += checkedRows;
                mCatchUp.Copied += copied;
                mCatchUp.AlreadyIn += alreadyIn;
                mCatchUp.NotOnThisPc += missing;
                if (done)
                {
                    mCatchUp.Done = true;
                    mCatchUp.Checked = Math.Max(mCatchUp.Checked, mCatchUp.Total);
                }
                mCatchUp.LastProgressUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                progress = mCatchUp;
            }
            // Counters are written to settings only when rows were checked or the run finished,
            // and the write happens after the lock is released.
            if (checkedRows > 0 || done)
                PersistCatchUpCounters(progress);
        }

        private static void PersistCatchUpCounters(OptosAdvanceCatchUpProgress progress)
        {
            WriteLongSetting(IndexBackfillCheckedSetting, progress.Checked);
            WriteLongSetting(IndexBackfillCopiedSetting, progress.Copied);
            WriteLongSetting(IndexBackfillAlreadyInSetting, progress.AlreadyIn);
            WriteLongSetting(IndexBackfillMissingSetting, progress.NotOnThisPc);
            WriteLongSetting(IndexBackfillDoneSetting, progress.Done ? 1 : 0);
        }

        private static DateTime IndexBackfillSinceLocal()
        {
            // AllHistory gives DateTime.MinValue and Today gives local midnight. Otherwise the
            // setting is read as a day count such as "7d" or "7D", which gives now minus 7 days;
            // any unparsable text falls back to 1 day.
            var window = OptosLocalConnectorService.ParseBackfillWindow(App.aOptosAdvanceBackfillWindow);
            var now = DateTime.Now;
            if (window == OptosLocalBackfillWindow.AllHistory)
                return DateTime.MinValue;
            if (window == OptosLocalBackfillWindow.Today)
                return now.Date;
            var text = (App.aOptosAdvanceBackfillWindow ?? string.Empty).Trim().ToLowerInvariant();
            var days = text.EndsWith("d", StringComparison.Ordinal) && int.TryParse(text.TrimEnd('d'), out var parsed)
                ? parsed
                : 1;
            return now.AddDays(-days);
        }

        private void PublishIndexBackfillStatus()
        {
            lock (mStateLock)
            {
                // The candidate list is empty and the last argument is 0. The third argument is
                // the in-window count once the backfill is done, and the already-in count until
                // then.
                mPublishedSweepStatus = new MonacoScanResult(
                    Enumerable.Empty<MonacoScanCandidate>(),
                    mIndexBackfillInWindow,
                    mIndexBackfillDone ? mIndexBackfillInWindow : mIndexBackfillAlreadyIn,
                    0);
            }
        }

        private static bool IsOldEnoughToBeMissing(OptosAdvanceIndexRow row)
        {
            // A row without StoredAt is always treated as old enough; one with it qualifies only
            // when its age exceeds IndexMissingAfter.
            if (row.StoredAt.HasValue)
                return DateTime.Now - row.StoredAt.Value > IndexMissingAfter;
            return true;
        }

        private Task SetShareUnreachableAsync(Exception ex)
        {
            // Builds a line from the exception's type name and its HResult as eight uppercase hex
            // digits; for example, -2147024891 becomes hresult=0x80070005.
            return SetShareUnreachableAsync("exceptionType=" + ex.GetType().Name
                + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
        }

        private void ClearShareUnreachableLine()
        {
            lock (mStateLock)
            {
                // The normal status line comes back only if the unreachable line was shown and a
                // non-empty normal line was saved.
                if (mShareUnreachableShown)
                {
                    mShareUnreachableShown = false;
                    if (!string.IsNullOrEmpty(mIndexNormalStatusLine))
                        mIndexStatusLine = mIndexNormalStatusLine;
                }
            }
        }

        private static HistoryWalkKey? ReadBackfillKey()
        {
            // An id below 0 means no key is stored; WriteBackfillKey(null) writes -1 for the id
            // and 0 for the other three parts.
            var id = ReadLongSetting(IndexBackfillKeyIdSetting, -1L);
            if (id < 0)
                return null;
            // The arguments are read in the same order WriteBackfillKey stores them: latest ticks,
            // group, captured ticks, id.
            return new HistoryWalkKey(
                ReadLongSetting(IndexBackfillKeyLatestSetting, 0L),
                ReadLongSetting(IndexBackfillKeyGroupSetting, 0L),
                ReadLongSetting(IndexBackfillKeyTicksSetting, 0L),
                id);
        }

        private static void WriteBackfillKey(HistoryWalkKey? key)
        {
            WriteLongSetting(IndexBackfillKeyLatestSetting, key.HasValue ? key.Value.PatientLatestTicks : 0L);
            WriteLongSetting(IndexBackfillKeyGroupSetting, key.HasValue ? key.Value.PatientGroup : 0L);
            WriteLongSetting(IndexBackfillKeyTicksSetting, key.HasValue ? key.Value.CapturedTicks : 0L);
            WriteLongSetting(IndexBackfillKeyIdSetting, key.HasValue ? key.Value.Id : -1L);
        }

        private static long ReadLongSetting(string key, long fallback)
        {
            try
            {
                // A missing key, a null value, a conversion failure or a settings access error all
                // yield the fallback.
                if (ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var value) && value != null)
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return fallback;
        }

        private static void WriteLongSetting(string key, long value)
        {
            try
            {
                ApplicationData.Current.LocalSettings.Values[key] = value;
            }
            catch
            {
            }
        }

        private static string ReadStringSetting(string key)
        {
            try
            {
                // Returns null only when the key is missing or unreadable; a null written through
                // WriteStringSetting is stored as empty and reads back as an empty string.
                if (ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var value) && value != null)
                    return value.ToString();
            }
            catch
            {
            }
            return null;
        }

        private static void WriteStringSetting(string key, string value)
        {
            try
            {
                ApplicationData.Current.LocalSettings.Values[key] = value ?? string.Empty;
            }
            catch
            {
            }
        }

        public Task<OptosAdvanceBrowseResult> BrowseVisitsAsync(OptosAdvanceBrowseQuery query)
        {
            // BrowseIndexAsync runs on the thread pool, and Task.Run unwraps its task so the
            // caller awaits the browse result directly.
            return Task.Run(() => BrowseIndexAsync(query));
        }
    }
}
