/*
 * Periodically prunes sidecar files from each lane folder, both under the configurable data root
 * and under the app's local folder, then reports per-lane counts to the support diagnostic log and
 * telemetry. NudgeIfDue is the only public entry: it checks whether a sweep is due, claims a
 * single in-flight flag and starts SweepAllAsync on a background task. SweepAllAsync visits
 * LocalDataFolder.LaneFolderNames in order and runs SweepLaneAsync for each through
 * ConfigService.TryRunSidecarCleanupAsync, which can decline a lane. SweepLaneAsync gathers files
 * from both sides, asks CirrusSidecarSweep which to delete, and deletes them within a time budget.
 * The two static fields are shared across threads and are only touched through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
    internal static class LocalSidecarSweepService
    {
        /// <summary>
        /// UTC ticks of the last sweep start, or the stamp written when a sweep finishes; it is
        /// zero until the first sweep. It is read with Interlocked.Read so a 64-bit value cannot
        /// tear in a 32-bit process.
        /// </summary>
        private static long sLastSweepUtcTicks;
        /// <summary>
        /// Holds 1 while a sweep task is scheduled or running and 0 otherwise; the CompareExchange
        /// in NudgeIfDue lets exactly one caller win.
        /// </summary>
        private static int sInFlight;

        /// <summary>
        /// Bounds each folder lookup and each file listing on the data-folder side; a timeout
        /// throws and is recorded as that lane's problem.
        /// </summary>
        private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan DeleteTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Caps the deletion loop of a single lane; the lane stopwatch starts before listing, so
        /// listing time also counts toward it.
        /// </summary>
        private static readonly TimeSpan LaneBudget = TimeSpan.FromMinutes(2);

        /// <summary>
        /// 500 × 1024 × 1024 = 524,288,000 bytes, passed to ChooseDeletions once per lane with that
        /// lane's files, and reported as maxMB=500.
        /// </summary>
        private const long MaxSidecarBytes = 500L * 1024 * 1024;

        public static void NudgeIfDue()
        {
            try
            {
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // When no sweep is due, return before touching the in-flight flag.
                if (!CirrusSidecarSweep.IsDue(Interlocked.Read(ref sLastSweepUtcTicks), now)) return;
                if (Interlocked.CompareExchange(ref sInFlight, 1, 0) != 0) return;
                // The start time is stamped before the task runs, so if the sweep throws, this
                // stamp stays and the next nudge is not immediately due again.
                Interlocked.Exchange(ref sLastSweepUtcTicks, now);

                // Fire-and-forget: the task is discarded, so every exception has to be caught
                // inside it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool ran = await SweepAllAsync().ConfigureAwait(false);
                        // StampAfter derives the final timestamp from the start time and whether
                        // every lane completed.
                        Interlocked.Exchange(ref sLastSweepUtcTicks, CirrusSidecarSweep.StampAfter(now, ran));
                    }
                    catch
                    {
                        // The sweep is a backstop; startup must never fail.
                    }
                    finally
                    {
                        // Releases the gate on success and on failure alike.
                        Interlocked.Exchange(ref sInFlight, 0);
                    }
                });
            }
            catch
            {
                // Clears the flag so a failure before the task starts cannot leave it stuck at 1.
                Interlocked.Exchange(ref sInFlight, 0);
            }
        }

        private static async Task<bool> SweepAllAsync()
        {
            StorageFolder root = null;
            string rootUnavailable = string.Empty;
            // A root lookup failure does not abort the sweep: root stays null, and each lane still
            // sweeps its local folder and records the reason.
            try { root = await ConfigService.GetLocalDataRootFolderAsync().ConfigureAwait(false); }
            catch (Exception ex) { rootUnavailable = CirrusIoFailure.Describe(ex); }

            var results = new List<LaneResult>();
            // Becomes false when TryRunSidecarCleanupAsync reports that a lane did not run; a lane
            // whose call throws only records its problem.
            bool allClear = true;
            foreach (string lane in LocalDataFolder.LaneFolderNames)
            {
                var result = new LaneResult(lane);
                if (rootUnavailable.Length > 0) result.Problem = "data-folder " + rootUnavailable;
                try
                {
                    bool completed = await ConfigService.TryRunSidecarCleanupAsync(() => SweepLaneAsync(lane, root, result)).ConfigureAwait(false);
                    // A declined lane is reported as stoodAside.
                    result.StoodAside = !completed;
                    allClear &= completed;
                }
                catch (Exception ex)
                {
                    // One lane can be locked, unsupported on this filesystem, or simply too slow. Keep every
                    // other lane's result and leave this one for the next cadence slot.
                    result.Problem = Join(result.Problem, CirrusIoFailure.Describe(ex));
                }
                // Added even after a failure, so every lane appears in the report.
                results.Add(result);
            }

            await ReportAsync(allClear, results).ConfigureAwait(false);
            return allClear;
        }

        // One lane unit. The data-folder copy and the local-machine copy of a lane share a folder name and
        // are swept together; a data-folder lane that resolves to the app's own local folder is skipped so
        // its files are only counted once, on the local side.
        private static async Task SweepLaneAsync(string lane, StorageFolder root, LaneResult result)
        {
            // Times the whole lane, listing plus deletion, for LaneBudget and for the reported ms.
            var stopwatch = Stopwatch.StartNew();
            var files = new List<CirrusSidecarFile>();
            // Maps data-folder candidates to their StorageFile handles so they are deleted through
            // the storage API; local candidates are absent from the map and are deleted by path.
            var deletions = new Dictionary<CirrusSidecarFile, StorageFile>();

            string localLane = null;
            // If the local folder cannot be read, localLane stays null; SamePath then returns
            // false and the local side is skipped.
            try { localLane = Path.Combine(ApplicationData.Current.LocalFolder.Path, lane); }
            catch (Exception ex) { result.Problem = Join(result.Problem, "local " + CirrusIoFailure.Describe(ex)); }

            if (root != null)
            {
                result.DataFolder = root.Path;
                try
                {
                    // TryGetItemAsync yields null for a missing item, so the as-cast below makes
                    // the data side contribute nothing.
                    var item = await WithLimitAsync(root.TryGetItemAsync(lane).AsTask(), ListTimeout).ConfigureAwait(false);
                    var dataFolder = item as StorageFolder;
                    // Never let the app's own SystemDrive sidecars masquerade as the data-folder lane.
                    if (dataFolder != null && !SamePath(dataFolder.Path, localLane))
                    {
                        // The extension filter is only a first cut; IsSidecarFile below makes the
                        // final decision. The listing is shallow, bypasses the indexer, and
                        // prefetches the basic properties read per file.
                        var options = new QueryOptions(CommonFileQuery.DefaultQuery, new[] { ".json", ".bin" })
                        {
                            FolderDepth = FolderDepth.Shallow,
                            IndexerOption = IndexerOption.DoNotUseIndexer
                        };
                        options.SetPropertyPrefetch(Windows.Storage.FileProperties.PropertyPrefetchOptions.BasicProperties, Array.Empty<string>());

                        // The whole listing is bounded by ListTimeout; on timeout, no data-folder
                        // files are added for this lane.
                        var names = await WithLimitAsync(dataFolder.CreateFileQueryWithOptions(options).GetFilesAsync().AsTask(), ListTimeout).ConfigureAwait(false);
                        foreach (StorageFile file in names)
                        {
                            Windows.Storage.FileProperties.BasicProperties properties;
                            try { properties = await file.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false); }
                            catch { continue; } // Vanished between enumeration and metadata. The next sweep resees it.

                            // Size is an unsigned value cast to long for the shared file record.
                            var candidate = new CirrusSidecarFile(dataFolder.Path, file.Name, (long)properties.Size, properties.DateModified.UtcDateTime);
                            if (!LocalDataFolder.IsSidecarFile(candidate.Name)) continue;
                            files.Add(candidate);
                            deletions[candidate] = file;
                            result.DataFolderFiles++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.Problem = Join(result.Problem, "data-folder " + CirrusIoFailure.Describe(ex));
                }
            }

            if (!string.IsNullOrEmpty(localLane))
            {
                try
                {
                    if (Directory.Exists(localLane))
                    {
                        // The local side uses System.IO directly and lists only the top level of
                        // the lane folder.
                        foreach (string path in Directory.EnumerateFiles(localLane, "*", SearchOption.TopDirectoryOnly))
                        {
                            string name = Path.GetFileName(path);
                            if (!LocalDataFolder.IsSidecarFile(name)) continue;
                            try
                            {
                                var information = new FileInfo(path);
                                // Local files are not added to deletions, which routes them to
                                // path-based deletion below.
                                files.Add(new CirrusSidecarFile(localLane, name, information.Length, information.LastWriteTimeUtc));
                                result.SystemDriveFiles++;
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.Problem = Join(result.Problem, "local " + CirrusIoFailure.Describe(ex));
                }
            }

            // Totals cover both sides together and are reported before any deletion.
            CirrusSidecarSweep.Measure(files, out int totalFiles, out long totalBytes);
            result.Files = totalFiles;
            result.Bytes = totalBytes;

            // Deletions run in the order ChooseDeletions yields them, so when the budget runs out,
            // the remainder waits for a later sweep.
            foreach (CirrusSidecarFile file in CirrusSidecarSweep.ChooseDeletions(files, DateTime.UtcNow, CirrusSidecarSweep.MaxAge, MaxSidecarBytes))
            {
                // Checked before each delete, so one delete can still run past the budget by up to
                // DeleteTimeout.
                if (stopwatch.Elapsed >= LaneBudget) { result.StoppedEarly = true; break; }
                try
                {
                    if (deletions.TryGetValue(file, out StorageFile dataFile))
                    {
                        await WithLimitAsync(DeleteAsync(dataFile), DeleteTimeout).ConfigureAwait(false);
                    }
                    else
                    {
                        string path = Path.Combine(file.Folder, file.Name);
                        if (!File.Exists(path)) { result.Vanished++; continue; } // Already gone or moved by its decoder.
                        File.Delete(path);
                    }
                    result.Deleted++;
                    // A negative size is counted as zero freed bytes.
                    result.DeletedBytes += file.Bytes > 0L ? file.Bytes : 0L;
                }
                catch (Exception ex)
                {
                    // A missing file counts as vanished rather than failed and adds no problem
                    // text.
                    if (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex.HResult == -2147024894 || ex.HResult == -2147024893)
                    {
                        result.Vanished++; // FileNotFound, PathNotFound. Another pass already removed it.
                    }
                    else
                    {
                        // Never the path: basenames can carry a patient's EMR id, and a diagnostic log is not an identifier channel.
                        result.Failed++;
                        // Problem gathers one type name per failed delete, joined by "; ", and the
                        // report cuts it to 200 characters.
                        result.Problem = Join(result.Problem, ex.GetType().Name);
                    }
                }
            }
            result.Ms = stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Writes one diagnostic line per lane, then one telemetry event holding every lane's
        /// values under key prefixes from LaneKey. Every failure is swallowed, so reporting cannot
        /// fail the sweep.
        /// </summary>
        private static async Task ReportAsync(bool ran, List<LaneResult> results)
        {
            try
            {
                var values = new Dictionary<string, string>
                {
                    ["ran"] = ran ? "true" : "false",
                    ["maxDays"] = ((int)CirrusSidecarSweep.MaxAge.TotalDays).ToString(CultureInfo.InvariantCulture),
                    ["maxMB"] = (MaxSidecarBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture)
                };

                foreach (LaneResult result in results)
                {
                    // Each lane's append is caught on its own, so one failed write does not stop
                    // the other lanes or the telemetry event.
                    try
                    {
                        await App.AppendSupportDiagnosticAsync("SidecarSweep",
                            "stage=sidecar-sweep " +
                            "lane=" + result.Lane +
                            (result.StoodAside ? " stoodAside=local-data-folder-move" : string.Empty) +
                            " files=" + result.Files.ToString(CultureInfo.InvariantCulture) +
                            " bytes=" + result.Bytes.ToString(CultureInfo.InvariantCulture) +
                            " deleted=" + result.Deleted.ToString(CultureInfo.InvariantCulture) +
                            " deletedBytes=" + result.DeletedBytes.ToString(CultureInfo.InvariantCulture) +
                            " failed=" + result.Failed.ToString(CultureInfo.InvariantCulture) +
                            " vanished=" + result.Vanished.ToString(CultureInfo.InvariantCulture) +
                            " dataFolderFiles=" + result.DataFolderFiles.ToString(CultureInfo.InvariantCulture) +
                            " systemDriveFiles=" + result.SystemDriveFiles.ToString(CultureInfo.InvariantCulture) +
                            " dataFolder=" + SafeText(result.DataFolder ?? "none", 200) +
                            " ms=" + result.Ms.ToString(CultureInfo.InvariantCulture) +
                            (result.StoppedEarly ? " stoppedEarly=budget" : string.Empty) +
                            (string.IsNullOrEmpty(result.Problem) ? string.Empty : " problem=" + SafeText(result.Problem, 200))).ConfigureAwait(false);
                    }
                    catch { }

                    // Lanes whose names share the text before the first hyphen write to the same
                    // keys, and the later lane's values replace the earlier ones.
                    string prefix = LaneKey(result.Lane);
                    values[prefix + "Files"] = result.Files.ToString(CultureInfo.InvariantCulture);
                    values[prefix + "Gb"] = Gb(result.Bytes);
                    values[prefix + "Deleted"] = result.Deleted.ToString(CultureInfo.InvariantCulture);
                    values[prefix + "DeletedGb"] = Gb(result.DeletedBytes);
                    values[prefix + "Failed"] = result.Failed.ToString(CultureInfo.InvariantCulture);
                    values[prefix + "Ms"] = result.Ms.ToString(CultureInfo.InvariantCulture);
                    if (result.StoppedEarly) values[prefix + "StoppedEarly"] = "budget";
                    if (!string.IsNullOrEmpty(result.Problem)) values[prefix + "Problem"] = SafeText(result.Problem, 200);
                }

                // One event for all lanes, sent after the per-lane diagnostic lines.
                App.LogTelemetry("LocalSidecarSweep", null, values);
            }
            catch { }
        }

        /// <summary>
        /// Example: "abc-def" gives "abc"; "abc" stays "abc"; "-x" has its hyphen at index 0 and is
        /// returned whole; null gives "lane".
        /// </summary>
        private static string LaneKey(string lane)
        {
            string value = lane ?? "lane";
            int cut = value.IndexOf('-');
            return cut > 0 ? value.Substring(0, cut) : value;
        }

        /// <summary>
        /// Mutable per-lane tally, filled by SweepAllAsync and SweepLaneAsync and then read by
        /// ReportAsync.
        /// </summary>
        private sealed class LaneResult
        {
            internal LaneResult(string lane) { Lane = lane; }
            internal string Lane { get; }
            internal string DataFolder { get; set; }
            internal int Files { get; set; }
            internal long Bytes { get; set; }
            internal int Deleted { get; set; }
            internal long DeletedBytes { get; set; }
            internal int Failed { get; set; }
            internal int Vanished { get; set; }
            internal int DataFolderFiles { get; set; }
            internal int SystemDriveFiles { get; set; }
            internal long Ms { get; set; }
            internal bool StoppedEarly { get; set; }
            internal bool StoodAside { get; set; }
            internal string Problem { get; set; }
        }

        /// <summary>
        /// Returns a bool only so the delete fits WithLimitAsync's Task&lt;T&gt; signature.
        /// </summary>
        private static async Task<bool> DeleteAsync(StorageFile file)
        {
            await file.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Races the work against a delay; on timeout the work is not cancelled and keeps running.
        /// The continuation reads its exception so a later fault is not left unobserved. Example: a
        /// 30-second limit produces "took longer than 30 s".
        /// </summary>
        private static async Task<T> WithLimitAsync<T>(Task<T> work, TimeSpan limit)
        {
            var completed = await Task.WhenAny(work, Task.Delay(limit)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, work))
            {
                work.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("Sidecar sweep step took longer than " + ((int)limit.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s");
            }
            return await work.ConfigureAwait(false);
        }

        /// <summary>
        /// Trailing separators are trimmed and case is ignored, so "C:\A\" matches "c:\a"; a null
        /// or empty path never matches. Separators inside the path are not normalized.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds "first; second", or just second when first is null or empty.
        /// </summary>
        private static string Join(string first, string second)
        {
            return string.IsNullOrEmpty(first) ? second : first + "; " + second;
        }

        /// <summary>
        /// Formats DiskSpaceFloor.ToGiB's value with one decimal in the invariant culture.
        /// </summary>
        private static string Gb(long bytes) { return DiskSpaceFloor.ToGiB(bytes).ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Flattens line breaks to spaces so each log entry stays on one line, then cuts the text.
        /// Example: 250 characters become the first 200 plus "...", 203 in all.
        /// </summary>
        private static string SafeText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string safe = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return safe.Length <= maximumLength ? safe : safe.Substring(0, maximumLength) + "...";
        }
    }
}
