using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using System.Collections.Generic;
using Windows.Devices.Enumeration;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Threading;
using System.IO;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Order the listed Working folder for the pass by the exam day recorded in
        /// each file. The exam day is read only for files that are not already in the
        /// cache, and the cache is kept to the files that are still in the folder.
        ///
        /// tiersOut receives the tier of each file in the returned order. On failure
        /// the files are returned in the order they were handed in.
        /// </summary>
        public static async Task<IReadOnlyList<StorageFile>> ListAndOrderWorkingFilesAsync(
            IReadOnlyList<StorageFile> files, long listMs, List<WorkingFileTier> tiersOut)
        {
            tiersOut.Clear();
            if (files == null || files.Count == 0)
            {
                if (files != null)
                {
                    sWorkingHistoryBacklog.OnListing(0);
                    sHistoryFiles.OnListing(Array.Empty<string>(), DateTimeOffset.UtcNow);
                    sWorkingRetry.OnListing(Array.Empty<string>());
                }
                return files;
            }

            try
            {
                var listTimer = Stopwatch.StartNew();
                var now = DateTime.Now;
                var facts = new List<WorkingFileFacts>(files.Count);

                // Forget the files that left the folder since the last pass, so the cache
                // holds the current folder rather than everything seen before. The
                // keys carry the arrival tick, so one that came back later is a new one.
                var liveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var workingKeys = new List<string>(files.Count);

                foreach (var file in files)
                {
                    long arrivedUtcTicks = file.DateCreated.UtcTicks;
                    string key = file.Path + "|" + arrivedUtcTicks.ToString(CultureInfo.InvariantCulture);
                    liveKeys.Add(key);
                    workingKeys.Add(key);

                    bool cached;
                    DateTime? examDay;
                    lock (sWorkingExamDayCache)
                        cached = sWorkingExamDayCache.TryGetValue(key, out examDay);

                    if (!cached)
                    {
                        var read = await ReadExamDayAsync(file).ConfigureAwait(false);
                        examDay = read.Day;
                        // Not cached when the read is not cacheable, so the next pass
                        // reads it again.
                        if (read.Cacheable)
                            lock (sWorkingExamDayCache)
                                sWorkingExamDayCache[key] = examDay;
                    }

                    facts.Add(new WorkingFileFacts { ArrivedUtcTicks = arrivedUtcTicks, ExamDate = examDay });
                }

                lock (sWorkingExamDayCache)
                    foreach (var key in sWorkingExamDayCache.Keys.Where(k => !liveKeys.Contains(k)).ToList())
                        sWorkingExamDayCache.Remove(key);

                // Tell the retry tracker which files are still in the folder.
                sWorkingRetry.OnListing(liveKeys);

                var newToday = App.aProcessNewestFirst;

                var upload = WorkingFilePriority.Order(facts, now, newToday);
                var ordered = new List<StorageFile>(files.Count);
                int today = 0, unknown = 0, history = 0;

                // Keys of the image and report files that are not dated today, for the
                // history file tracker.
                var recoveredNames = new List<string>();

                foreach (var i in upload)
                {
                    ordered.Add(files[i]);
                    var t = WorkingFilePriority.TierOf(facts[i].ExamDate, now);
                    tiersOut.Add(t);
                    switch (t)
                    {
                        case WorkingFileTier.Today:
                            today++;
                            break;
                        case WorkingFileTier.History:
                            if (!HistoryFileTracker.IsCameraManagerFile(files[i].Name))
                            {
                                history++;
                                if (HistoryFileTracker.IsImageOrReport(files[i].Name))
                                    recoveredNames.Add(workingKeys[i]);
                            }
                            break;
                        default:
                            unknown++;
                            if (HistoryFileTracker.IsImageOrReport(files[i].Name))
                                recoveredNames.Add(workingKeys[i]);
                            break;
                    }
                }

                sWorkingHistoryBacklog.OnListing(history);
                sHistoryFiles.OnListing(recoveredNames, DateTimeOffset.UtcNow);

                // Once a minute at most, and only when there is something to say: a
                // queue of today's files alone is not worth a line.
                var orderNow = DateTimeOffset.UtcNow.UtcTicks;
                if ((history > 0 || unknown > 0) &&
                    orderNow - Interlocked.Read(ref sLastWorkingOrderTelemetryUtcTicks) >= TimeSpan.FromMinutes(1).Ticks)
                {
                    Interlocked.Exchange(ref sLastWorkingOrderTelemetryUtcTicks, orderNow);
                    App.LogTelemetry("WorkingPassOrdered", null, new Dictionary<string, string>
                    {
                        ["today"] = today.ToString(CultureInfo.InvariantCulture),
                        ["unknown"] = unknown.ToString(CultureInfo.InvariantCulture),
                        ["history"] = history.ToString(CultureInfo.InvariantCulture),
                        ["historyStuck"] = sHistoryFiles.Snapshot().Stuck.ToString(CultureInfo.InvariantCulture),
                        ["historyDone"] = sHistoryFiles.Snapshot().Done.ToString(CultureInfo.InvariantCulture),
                        ["historyOrder"] = newToday ? "newest" : "oldest",
                        ["yields"] = Interlocked.Read(ref sWorkingPassYields).ToString(CultureInfo.InvariantCulture),
                        ["todayYields"] = Interlocked.Read(ref sWorkingPassTodayYields).ToString(CultureInfo.InvariantCulture),
                        ["relists"] = Interlocked.Read(ref sWorkingRelists).ToString(CultureInfo.InvariantCulture),
                        ["retryBackedOff"] = sWorkingRetry.BackedOff(WorkingRetryNow()).ToString(CultureInfo.InvariantCulture),
                        ["retrySkips"] = Interlocked.Read(ref sWorkingRetrySkips).ToString(CultureInfo.InvariantCulture),
                        ["listMs"] = listMs.ToString(CultureInfo.InvariantCulture),
                        ["orderMs"] = listTimer.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                        ["relistAfterS"] = ((int)WorkingFilePriority.HistoryRelistDelay(
                            TimeSpan.FromMilliseconds(listMs + listTimer.ElapsedMilliseconds)).TotalSeconds).ToString(CultureInfo.InvariantCulture)
                    });
                }

                return ordered;
            }
            catch (Exception ex)
            {
                // No per-file guess on failure: order what we were handed, as before.
                tiersOut.Clear();
                sWorkingHistoryBacklog.OnListingFailed();
                App.LogTelemetry("WorkingPassOrder failed", ex);
                return files;
            }
        }

        /// <summary>
        /// Park the Working pass while a scheduled update wants it to yield.
        ///
        /// The pass waits between files until the update no longer asks for it, a
        /// file dated today arrives, or the session is no longer authenticated.
        /// TodayArrivalWaiting still wins: an exam arriving today is the work, and an
        /// update can wait for it.
        /// </summary>
        private static async Task<bool> ParkHistoryForUpdateAsync()
        {
            if (!ScheduledUpdateService.HistoryYieldsForUpdate)
                return false;

            Interlocked.Exchange(ref sPassParkedForUpdate, 1);
            var paused = Stopwatch.StartNew();

            try
            {
                App.LogTelemetry("HistoryPausedForUpdate", null, new Dictionary<string, string>
                {
                    ["state"] = "parked",
                    ["historyWaiting"] = WorkingHistoryBacklog.ToString(CultureInfo.InvariantCulture),
                });

                while (ScheduledUpdateService.HistoryYieldsForUpdate &&
                       !sWorkingPassGate.IsTodayArrivalWaiting &&
                       StorageMgr.CheckIfAuthenticated())
                {
                    // Keep the live lane moving and the pass marked as progressing
                    // while it is parked.
                    if (sLiveLaneQueue.HasWork)
                        KickLiveLane();

                    sWorkingPassGate.NoteProgress(DateTimeOffset.UtcNow);
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }
            catch
            {
                // Parking is advisory; a throw must not wedge the pass.
            }
            finally
            {
                Interlocked.Exchange(ref sPassParkedForUpdate, 0);
            }

            var reallyFree = sWorkingPassGate.IsTodayArrivalWaiting;
            App.LogTelemetry("HistoryPausedForUpdate", null, new Dictionary<string, string>
            {
                ["state"] = "resumed",
                ["pausedMs"] = paused.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                ["todayArrived"] = reallyFree ? "true" : "false",
                ["historyWaiting"] = WorkingHistoryBacklog.ToString(CultureInfo.InvariantCulture),
            });
            return reallyFree;
        }

        /// <summary>
        /// When the live lane has work, the working pass steps aside so an arriving case
        /// gets its upload slot first.  It waits at most MaxHistoryPause, then continues
        /// regardless - it must never starve permanently behind a steady stream of new
        /// arrivals. Unless a file dated today is waiting, it then parks for a
        /// scheduled update.
        /// </summary>
        private static async Task<bool> YieldPassForLiveLaneAsync()
        {
            Volatile.Write(ref sPassOnHistory, 1);

            if (!sLiveLaneQueue.HasWork)
            {
                if (sWorkingPassGate.IsTodayArrivalWaiting)
                    return true;
                return await ParkHistoryForUpdateAsync().ConfigureAwait(false);
            }

            var timer = Stopwatch.StartNew();
            Interlocked.Increment(ref sHistoryPauses);

            try
            {
                while (sLiveLaneQueue.HasWork &&
                       timer.Elapsed < LiveLaneRules.MaxHistoryPause &&
                       !sWorkingPassGate.IsTodayArrivalWaiting &&
                       StorageMgr.CheckIfAuthenticated())
                {
                    // Keep the Live Lane clock moving while we pause.
                    KickLiveLane();
                    sWorkingPassGate.NoteProgress(DateTimeOffset.UtcNow);
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }
            catch
            {
                // Yielding is only a rate limit, never a reason to fail the pass.
            }

            var now = DateTimeOffset.UtcNow.UtcTicks;
            var timedOut = sLiveLaneQueue.HasWork && timer.Elapsed >= LiveLaneRules.MaxHistoryPause;

            if (timedOut ||
                now - Interlocked.Read(ref sLastHistoryPauseTelemetryUtcTicks) >= TimeSpan.FromMinutes(1).Ticks)
            {
                Interlocked.Exchange(ref sLastHistoryPauseTelemetryUtcTicks, now);
                App.LogTelemetry("HistoryPausedForLive", null, new Dictionary<string, string>
                {
                    ["pausedMs"] = timer.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                    ["timedOut"] = timedOut ? "true" : "false",
                    ["pauses"] = Interlocked.Read(ref sHistoryPauses).ToString(CultureInfo.InvariantCulture),
                    ["historyWaiting"] = WorkingHistoryBacklog.ToString(CultureInfo.InvariantCulture)
                });
            }

            var reallyFree = sWorkingPassGate.IsTodayArrivalWaiting;

            if (!reallyFree)
                return await ParkHistoryForUpdateAsync().ConfigureAwait(false);

            return reallyFree;
        }

        /// <summary>
        /// Decide whether to claim an unsent Working image for another try or keep it,
        /// from this image's own failure history, so an image that never reaches the
        /// upload queue is not retried on every pass.
        /// </summary>
        private static async Task<bool> ClaimOrKeepUnsentImageAsync(string retryKey, StorageFile workingFile)
        {
            var decision = sUnsentImageRetry.Check(retryKey, DateTimeOffset.UtcNow);

            if (decision.State == UnsentImageGateState.Proceed)
                return true;

            NoteWorkingFileKept(workingFile, decision.State == UnsentImageGateState.NotYet ? decision.NextTryUtc : null);

            if (decision.State == UnsentImageGateState.Held && decision.HeldNoticeDue)
            {
                // Once, when the image is given up on: say so, with the count, so the
                // diagnostics show it without opening the log.
                App.LogTelemetry("UnsentImageHeld", null, new Dictionary<string, string>
                {
                    ["file"] = workingFile.Name ?? "(unknown)",
                    ["failedResends"] = decision.FailedResends.ToString()
                });
                await AppendCapturePipelineDiagnosticAsync("unsent-image-held",
                    $"A Working image was saved again {decision.FailedResends} times and never reached the upload queue. It stays in Working and is tried again after DradeZa restarts. file={workingFile.Name ?? "(unknown)"}");

                App.PostLiveTower(false, "An image could not be queued for upload. It is kept on this PC and tried again when DradeZa restarts.", true);
            }
            else
            {
                App.PostLiveTower(false, string.Empty, false);
            }

            return false;
        }

        /// <summary>
        /// Run the watch folder pre-processing and record any exception that escapes
        /// it in the capture pipeline diagnostics.
        /// </summary>
        private static async Task PreProcessWatchFolder()
        {
            try
            {
                await WatchFolder().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                try
                {
                    await AppendCapturePipelineDiagnosticAsync("watch-preprocess-unhandled",
                        $"PreProcessWatchFolder threw past its lifecycle guard; the flag reset and re-arm already ran in finally. exceptionType={exception.GetType().Name} hresult=0x{exception.HResult:X8} message={exception.Message}");
                }
                catch
                {
                }
            }
        }
    }
}
