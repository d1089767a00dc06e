/*
 * Keeps a byte and file total for each announced connector lane and saves each finished total in
 * the app's local settings. Views register a lane's folder set with Want and drop it with Forget.
 * The first Want starts one background loop, which counts one due lane at a time, always the one
 * that has waited longest. Each root folder is read through the file system first, and the storage
 * broker's paged queries are used when that read is refused. FillHere and PutHereOnShelf then copy
 * saved totals into history rows that have no source size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Transfers;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace AlbeRo.Classes {
    // One bounded total per lane. The totals are kept in the local settings, so they survive a
    // restart, and the first total is counted on a fixed timer after launch.
    internal static class StoreSizeService {
        /// <summary>
        /// The full settings key is this prefix plus KeyOf's "connector|lane", so connector "cloud"
        /// with lane "photos" is stored under "store-size|cloud|photos".
        /// </summary>
        private const string SettingPrefix = "store-size|";
        /// <summary>
        /// This is the page size for both file and subfolder listings. A page with fewer items than
        /// this is taken as the last one.
        /// </summary>
        private const uint PageSize = 100u;

        // In-memory snapshots, keyed "connector|lane": the relative file name -> its size in bytes.
        // Filled only if the view asked for them.
        private static readonly Dictionary<string, IReadOnlyDictionary<string, long>> sFileSizes =
            new Dictionary<string, IReadOnlyDictionary<string, long>>(StringComparer.Ordinal);

        // Nothing runs until a lane is announced, and the first count waits for FirstCountDelay on
        // top of that.
        private static readonly TimeSpan FirstCountDelay = TimeSpan.FromMinutes(5);

        // How often the loop looks for due work when nothing was counted.
        private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(10);

        // The pause after a count before the loop looks for the next one.
        private static readonly TimeSpan BetweenCounts = TimeSpan.FromMinutes(1);

        // After a folder does not exist, the lane is not counted again for this long.
        private static readonly TimeSpan NoFolderWait = TimeSpan.FromMinutes(30);

        // A requested count (RequestCount) is taken once per lane at most this often.
        private static readonly TimeSpan RequestEvery = TimeSpan.FromHours(6);

        /// <summary>
        /// RootsTimeout bounds resolving the lane's folders. DirectTimeout bounds a whole direct
        /// read of one root. CallTimeout cancels a single broker call.
        /// </summary>
        private static readonly TimeSpan RootsTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan DirectTimeout = TimeSpan.FromMinutes(20);

        // The shortest pause between two pages of a broker listing.
        private static readonly TimeSpan MinPagePause = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Guards sTargets, sForgotten, sFileSizes and every Target's fields. Nothing awaits while
        /// holding it.
        /// </summary>
        private static readonly object sLock = new object();

        // What each connector's lanes are counted against.
        private static readonly Dictionary<string, Target> sTargets =
            new Dictionary<string, Target>(StringComparer.Ordinal);

        // Lanes the view left: their saved totals are not filled into history rows any more.
        private static readonly HashSet<string> sForgotten = new HashSet<string>(StringComparer.Ordinal);

        // The loop is started once.
        private static int sLoopStarted = 0;

        /// <summary>
        /// One announced lane. Want overwrites its settings, while the loop reads them and records
        /// failures, no-folder back-offs and request state on it.
        /// </summary>
        private sealed class Target {
            public string Connector;
            public string Lane;
            public string Pattern;
            public bool Deep;
            public string ScopeKey;
            public Func<Task<IReadOnlyList<StorageFolder>>> Roots;
            /// <summary>
            /// Zero means no failure is recorded. Otherwise IsDue and RetryAfterFailure hold the
            /// lane back after a failed count.
            /// </summary>
            public long LastFailureUtcTicks;
            public long NoFolderUntilUtcTicks;

            // Whether per-file size snapshots are kept for this lane.
            public bool KeepFileSizes;

            /// <summary>
            /// CountRequested is set by RequestCount and cleared only after a successful count.
            /// LastRequestUtcTicks throttles new requests.
            /// </summary>
            public bool CountRequested;
            public long LastRequestUtcTicks;
        }

        /// <summary>
        /// Running figures for one count across all roots. BrokerCalls adds one for each file page,
        /// each property read and each subfolder page.
        /// </summary>
        private sealed class Tally {
            public long Bytes;
            public long Files;
            public long BrokerCalls;
            public int DirectRoots;
            public int BrokerRoots;

            // relative path (lower-cased, backslashes) -> size. Only built when the view asked for it.
            public Dictionary<string, long> FileSizes;
        }

        // The view says what it wants counted. The latest announcement for a lane is the folder set
        // its total is counted against, and the scope (StoreSizeRules.ScopeKeyOf) records that set,
        // so a saved total is never shown against a folder set that did not produce it.
        internal static void Want(string connector, string lane, IReadOnlyList<string> rootPaths,
            string pattern, bool deep, Func<Task<IReadOnlyList<StorageFolder>>> roots, bool keepFileSizes = false) {
            try {
                // An empty connector, no roots delegate or an all-blank path list is handled like
                // the view leaving the lane, so the target and its snapshot are dropped.
                if (string.IsNullOrEmpty(connector) || roots == null || rootPaths == null || rootPaths.All(string.IsNullOrWhiteSpace)) {
                    Forget(connector, lane);
                    return;
                }
                var key = KeyOf(connector, lane);
                var scope = StoreSizeRules.ScopeKeyOf(rootPaths, pattern, deep);
                lock (sLock) {
                    // Announcing the lane again undoes an earlier Forget, so FillHere uses its
                    // saved total again.
                    sForgotten.Remove(key);
                    // An existing target is reused, so its failure, back-off and request state
                    // carries over while the scope stays the same.
                    if (!sTargets.TryGetValue(key, out var target)) {
                        target = new Target { Connector = connector, Lane = lane ?? string.Empty };
                        sTargets[key] = target;
                    }
                    // The failure record is dropped when the scope changes.
                    if (!string.Equals(target.ScopeKey, scope, StringComparison.Ordinal)) {
                        // Clearing these lets a new folder set be counted without waiting out the
                        // old set's retry or no-folder delay.
                        target.LastFailureUtcTicks = 0;
                        target.NoFolderUntilUtcTicks = 0;
                    }
                    target.Pattern = pattern ?? string.Empty;
                    target.Deep = deep;
                    target.ScopeKey = scope;
                    // The delegate is replaced on every call, so the next count resolves the
                    // newest folders.
                    target.Roots = roots;
                    target.KeepFileSizes = keepFileSizes;
                }
                // Exchange returns the previous value, so only the caller that flips 0 to 1 starts
                // LoopAsync. The loop is not awaited and never ends.
                if (Interlocked.Exchange(ref sLoopStarted, 1) == 0) {
                    Task.Run(LoopAsync);
                }
            } catch {
                // a view going away while it said this is not a health issue
            }
        }

        /// <summary>
        /// The saved setting stays in local settings. Adding the key to sForgotten keeps FillHere
        /// from using it until Want is called for the lane again.
        /// </summary>
        internal static void Forget(string connector, string lane) {
            lock (sLock) {
                var key = KeyOf(connector, lane);
                sTargets.Remove(key);
                sForgotten.Add(key);
                sFileSizes.Remove(key);
            }
        }

        // File name -> size from the last count of a lane that keeps them; null before one finished.
        internal static IReadOnlyDictionary<string, long> FileSizes(string connector, string lane) {
            lock (sLock) {
                // Null until a successful count of a lane that keeps sizes. A later count replaces
                // the entry with a new dictionary.
                return sFileSizes.TryGetValue(KeyOf(connector, lane), out var snapshot) ? snapshot : null;
            }
        }

        // Asks for a count of a lane that keeps file sizes but has no snapshot yet.
        internal static void RequestCount(string connector, string lane) {
            lock (sLock) {
                var key = KeyOf(connector, lane);
                // Ignored for an unknown lane, a lane without size snapshots, one that already has
                // a snapshot, or one with a request already pending.
                if (!sTargets.TryGetValue(key, out var target) || !target.KeepFileSizes || sFileSizes.ContainsKey(key) || target.CountRequested) {
                    return;
                }
                var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Zero means the lane was never requested. Otherwise a request 5 hours after the
                // last accepted one is ignored, and one 6 hours after it is accepted.
                if (target.LastRequestUtcTicks > 0 && now - target.LastRequestUtcTicks < RequestEvery.Ticks) {
                    return;
                }
                // This only marks the lane. The loop notices it on its next check, which can be up
                // to CheckEvery later.
                target.CountRequested = true;
                target.LastRequestUtcTicks = now;
            }
        }

        // Fills a history row's source size from the lane's saved total.
        internal static void FillHere(HistoryTransferRecord record) {
            try {
                // A non-negative SourceBytes means the row already has a size. Only rows with a
                // negative value are filled.
                if (record == null || record.SourceBytes >= 0) {
                    return;
                }
                var key = KeyOf(record.Connector, record.Lane);
                // The setting is read before taking the lock, so settings access does not happen
                // under it.
                var saved = Read(record.Connector, record.Lane);
                string scope;
                lock (sLock) {
                    // A live target's current scope is used, so a total from an older folder set
                    // is not accepted. Without a target, the saved total's own scope is used
                    // unless the lane was forgotten.
                    if (sTargets.TryGetValue(key, out var target)) {
                        scope = target.ScopeKey;
                    } else {
                        if (sForgotten.Contains(key) || saved == null) {
                            return;
                        }
                        scope = saved.ScopeKey;
                    }
                }
                // HereBytes judges the saved total against the scope and the current time. A
                // negative answer leaves the row unchanged.
                var bytes = StoreSizeRules.HereBytes(saved, scope, DateTimeOffset.UtcNow.UtcDateTime.Ticks, record.InUnifiedBytes);
                if (bytes >= 0) {
                    record.SourceBytes = bytes;
                }
            } catch {
            }
        }

        /// <summary>
        /// After the start delay the loop runs for the life of the process, and exceptions from a
        /// count are swallowed so it keeps going. A backlog of due lanes drains one per minute,
        /// while an idle loop looks every ten minutes.
        /// </summary>
        private static async Task LoopAsync() {
            await Task.Delay(FirstCountDelay).ConfigureAwait(false);
            while (true) {
                var counted = false;
                try {
                    counted = await CountOneDueAsync().ConfigureAwait(false);
                } catch {
                }
                await Task.Delay(counted ? BetweenCounts : CheckEvery).ConfigureAwait(false);
            }
        }

        // Counts the due lane that has waited longest. false when nothing was due.
        private static async Task<bool> CountOneDueAsync() {
            var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            Target due = null;
            long longestWait = -1;
            // Selection happens under the lock, and the lane's saved total is read from settings
            // for each candidate.
            lock (sLock) {
                foreach (var candidate in sTargets.Values) {
                    var saved = Read(candidate.Connector, candidate.Lane);
                    // A request bypasses IsDue, but after a failure it still waits
                    // RetryAfterFailure.
                    var requested = candidate.CountRequested
                        && (candidate.LastFailureUtcTicks == 0 || now - candidate.LastFailureUtcTicks >= StoreSizeRules.RetryAfterFailure.Ticks);
                    // The no-folder back-off holds even a requested lane.
                    if (now < candidate.NoFolderUntilUtcTicks) {
                        continue;
                    }
                    if (!requested && !StoreSizeRules.IsDue(saved, candidate.ScopeKey, candidate.LastFailureUtcTicks, now)) {
                        continue;
                    }
                    // A lane with no saved total, or one from another scope, ranks as having
                    // waited longest. Otherwise its age decides: a 3-hour-old total loses to an
                    // 8-hour-old one, and a tie keeps the earlier candidate.
                    var waited = saved == null || !string.Equals(saved.ScopeKey, candidate.ScopeKey, StringComparison.Ordinal)
                        ? long.MaxValue
                        : now - saved.CompletedUtcTicks;
                    if (waited > longestWait) {
                        due = candidate;
                        longestWait = waited;
                    }
                }
            }
            if (due == null) {
                return false;
            }

            string connector, lane, pattern, scope;
            bool deep, keepFileSizes;
            Func<Task<IReadOnlyList<StorageFolder>>> roots;
            // The settings are copied under the lock, so a concurrent Want cannot mix old and new
            // values during this count.
            lock (sLock) {
                connector = due.Connector;
                lane = due.Lane;
                pattern = due.Pattern;
                deep = due.Deep;
                scope = due.ScopeKey;
                roots = due.Roots;
                keepFileSizes = due.KeepFileSizes;
            }

            var watch = Stopwatch.StartNew();
            var tally = new Tally();
            // The per-file map exists only when sizes are kept, and both readers check it for
            // null.
            if (keepFileSizes) {
                tally.FileSizes = new Dictionary<string, long>(StringComparer.Ordinal);
            }
            try {
                // A timeout throws TimeoutException, which the catch below records as a failed
                // count.
                var folders = await WithTimeout(roots(), RootsTimeout, "the lane's folders").ConfigureAwait(false);
                // Having no usable folder is not a failure. Nothing is written, the lane is held
                // back for NoFolderWait, and returning true makes the loop pause BetweenCounts.
                if (folders == null || folders.Count == 0 || folders.All(f => f == null)) {
                    lock (sLock) {
                        if (sTargets.TryGetValue(KeyOf(connector, lane), out var missing)) {
                            missing.NoFolderUntilUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + NoFolderWait.Ticks;
                        }
                    }
                    return true;
                }
                foreach (var folder in folders) {
                    if (folder == null) {
                        continue;
                    }
                    // A folder with no file-system path goes straight to the broker. A direct read
                    // that returns false also falls back to the broker for that folder only.
                    var direct = !string.IsNullOrEmpty(folder.Path)
                        && await WithTimeout(TryDirectAsync(folder.Path, pattern, deep, tally), DirectTimeout, "a direct read").ConfigureAwait(false);
                    if (direct) {
                        tally.DirectRoots++;
                        continue;
                    }
                    await CountThroughBrokerAsync(folder, pattern, deep, tally).ConfigureAwait(false);
                    tally.BrokerRoots++;
                }

                // The mode is "direct" when every root was read directly, "broker" when every root
                // went through the broker, and otherwise "mixed".
                var mode = tally.BrokerRoots == 0 ? "direct" : tally.DirectRoots == 0 ? "broker" : "mixed";
                // The scope is stored with the total so later reads can tell which folder set
                // produced it.
                var count = new StoreSizeCount(scope, tally.Bytes, tally.Files, DateTimeOffset.UtcNow.UtcDateTime.Ticks, watch.ElapsedMilliseconds, mode);
                Write(connector, lane, count);
                lock (sLock) {
                    // The snapshot is replaced only on success, so a failed count keeps the
                    // previous one.
                    if (keepFileSizes) {
                        sFileSizes[KeyOf(connector, lane)] = tally.FileSizes;
                    }
                    if (sTargets.TryGetValue(KeyOf(connector, lane), out var counted)) {
                        // The request flag is cleared only here. After a failure it stays set and
                        // the lane is retried once RetryAfterFailure has passed.
                        counted.CountRequested = false;
                    }
                }
                Report(connector, lane, "ok", mode, tally, watch.ElapsedMilliseconds, null);
                PutHereOnShelf(connector, lane);
                return true;
            } catch (Exception ex) {
                // The saved total is left untouched. The failure time drives the retry delay, and
                // returning true makes the loop wait BetweenCounts, not CheckEvery.
                lock (sLock) {
                    if (sTargets.TryGetValue(KeyOf(connector, lane), out var failed)) {
                        failed.LastFailureUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                    }
                }
                // The mode reports "broker" only if at least one broker root finished before the
                // failure.
                Report(connector, lane, "failed", tally.BrokerRoots > 0 ? "broker" : "direct", tally, watch.ElapsedMilliseconds, ex);
                return true;
            }
        }

        // Reads the folder through the file system. false when it cannot be read that way.
        private static Task<bool> TryDirectAsync(string path, string pattern, bool deep, Tally tally) {
            // Runs the synchronous enumeration on the thread pool. Sums go into locals and are
            // merged into the tally only at the end, so a read that throws midway adds nothing
            // before the broker read of that folder.
            return Task.Run(() => {
                try {
                    long bytes = 0;
                    long files = 0;
                    var seen = 0;
                    var directory = new DirectoryInfo(path);
                    // With root C:\Data and a file at C:\Data\Sub\A.TXT, the prefix is "C:\Data\"
                    // and the stored key becomes "sub\a.txt".
                    var prefix = directory.FullName.TrimEnd('\\') + "\\";
                    var sizes = tally.FileSizes == null ? null : new Dictionary<string, long>(StringComparer.Ordinal);
                    foreach (var file in directory.EnumerateFiles("*", deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)) {
                        // Every 2000th file listed, matching or not, is followed by a 20 ms pause,
                        // which spreads a large listing over time.
                        if (++seen % 2000 == 0) {
                            Thread.Sleep(20);
                        }
                        if (!StoreSizeRules.NameMatches(pattern, file.Name)) {
                            continue;
                        }
                        bytes += file.Length;
                        files++;
                        if (sizes != null) {
                            var fullName = file.FullName;
                            // A path that does not start with the prefix falls back to the bare
                            // file name.
                            var relative = fullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? fullName.Substring(prefix.Length) : file.Name;
                            // Keys are lower-cased to match the broker form. Two files differing
                            // only in case collapse into one entry, and the later size wins.
                            sizes[relative.ToLowerInvariant()] = file.Length;
                        }
                    }
                    lock (tally) {
                        tally.Bytes += bytes;
                        tally.Files += files;
                        if (sizes != null) {
                            foreach (var pair in sizes) {
                                tally.FileSizes[pair.Key] = pair.Value;
                            }
                        }
                    }
                    return true;
                } catch (UnauthorizedAccessException) {
                    return false;
                } catch (IOException) {
                    return false;
                } catch (SecurityException) {
                    return false;
                }
            });
        }

        // Pages through the broker's listing of each folder, one call after another, until a page
        // comes back short.
        private static async Task CountThroughBrokerAsync(StorageFolder root, string pattern, bool deep, Tally tally) {
            // An explicit stack walks folders depth-first. Each entry pairs a folder with its
            // backslash-joined path relative to the root, which is empty for the root itself.
            var pending = new Stack<KeyValuePair<StorageFolder, string>>();
            pending.Push(new KeyValuePair<StorageFolder, string>(root, string.Empty));
            while (pending.Count > 0) {
                var next = pending.Pop();
                var folder = next.Key;
                var relative = next.Value;
                // Each query is shallow, and recursion comes from the stack. The indexer is
                // bypassed, and basic properties are prefetched with the listing.
                var options = new QueryOptions(CommonFileQuery.DefaultQuery, new string[0]) {
                    FolderDepth = FolderDepth.Shallow,
                    IndexerOption = IndexerOption.DoNotUseIndexer
                };
                options.SetPropertyPrefetch(PropertyPrefetchOptions.BasicProperties, new string[0]);
                var query = folder.CreateFileQueryWithOptions(options);

                uint start = 0;
                while (true) {
                    var pageWatch = Stopwatch.StartNew();
                    IReadOnlyList<StorageFile> files;
                    // Each page call gets its own timeout. A cancellation throws and fails the
                    // whole count.
                    using (var cancel = new CancellationTokenSource(CallTimeout)) {
                        files = await query.GetFilesAsync(start, PageSize).AsTask(cancel.Token).ConfigureAwait(false);
                    }
                    tally.BrokerCalls++;
                    if (files == null || files.Count == 0) {
                        break;
                    }
                    foreach (var file in files) {
                        if (file == null || !StoreSizeRules.NameMatches(pattern, file.Name)) {
                            continue;
                        }
                        BasicProperties properties;
                        // A file that disappears between listing and property read is skipped. Any
                        // other exception fails the count.
                        try {
                            using (var cancel = new CancellationTokenSource(CallTimeout)) {
                                properties = await file.GetBasicPropertiesAsync().AsTask(cancel.Token).ConfigureAwait(false);
                            }
                        } catch (FileNotFoundException) {
                            continue;
                        }
                        tally.BrokerCalls++;
                        tally.Bytes += (long)properties.Size;
                        tally.Files++;
                        if (tally.FileSizes != null) {
                            // The key matches the direct read's form: the relative path plus the
                            // file name, lower-cased.
                            var name = relative.Length == 0 ? file.Name : relative + "\\" + file.Name;
                            tally.FileSizes[name.ToLowerInvariant()] = (long)properties.Size;
                        }
                    }
                    // With 250 files the pages hold 100, 100 and 50 items. The third page is
                    // short, so paging stops after three calls without asking for an empty page.
                    var lastPage = files.Count < PageSize;
                    start += (uint)files.Count;
                    // The pause equals the page's own duration, with a floor of 250 ms: a 600 ms
                    // page is followed by 600 ms, and a 100 ms page by 250 ms.
                    await Task.Delay(pageWatch.Elapsed > MinPagePause ? pageWatch.Elapsed : MinPagePause).ConfigureAwait(false);
                    if (lastPage) {
                        break;
                    }
                }

                // A shallow lane counts only the root's own files.
                if (!deep) {
                    continue;
                }
                // Subfolder pages follow the same short-page rule, with no pause between them.
                uint folderStart = 0;
                while (true) {
                    IReadOnlyList<StorageFolder> subfolders;
                    using (var cancel = new CancellationTokenSource(CallTimeout)) {
                        subfolders = await folder.GetFoldersAsync(CommonFolderQuery.DefaultQuery, folderStart, PageSize).AsTask(cancel.Token).ConfigureAwait(false);
                    }
                    tally.BrokerCalls++;
                    if (subfolders == null || subfolders.Count == 0) {
                        break;
                    }
                    foreach (var subfolder in subfolders) {
                        if (subfolder != null) {
                            // Each subfolder is queued with its relative path extended by its
                            // name.
                            pending.Push(new KeyValuePair<StorageFolder, string>(subfolder,
                                relative.Length == 0 ? subfolder.Name : relative + "\\" + subfolder.Name));
                        }
                    }
                    if (subfolders.Count < PageSize) {
                        break;
                    }
                    folderStart += (uint)subfolders.Count;
                }
            }
        }

        // Fills the shelved history rows of the lane that was just counted.
        private static void PutHereOnShelf(string connector, string lane) {
            // The connector must match exactly, and lanes are compared with null treated as empty.
            // Only rows that FillHere actually filled are shelved again.
            try {
                foreach (var record in HistoryTransferHost.ShelvedRecords()) {
                    if (record == null || record.SourceBytes >= 0 || !string.Equals(record.Connector, connector, StringComparison.Ordinal)) {
                        continue;
                    }
                    if (!string.Equals(record.Lane ?? string.Empty, lane ?? string.Empty, StringComparison.Ordinal)) {
                        continue;
                    }
                    FillHere(record);
                    if (record.SourceBytes >= 0) {
                        HistoryTransferHost.Shelve(record);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// The task is not cancelled on timeout and keeps running. The continuation observes any
        /// later fault so it does not go unobserved.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout, string what) {
            var first = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
            if (first != task) {
                task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                // The message takes the shape "a direct read did not answer in 1200 s".
                throw new TimeoutException(what + " did not answer in " + timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture) + " s");
            }
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one telemetry event and appends one diagnostic line. An exception contributes only
        /// its type name and HResult, formatted as eight hex digits, so -1 becomes 0xFFFFFFFF.
        /// </summary>
        private static void Report(string connector, string lane, string outcome, string mode, Tally tally, long durationMs, Exception ex) {
            try {
                var properties = new Dictionary<string, string> {
                    { "connector", connector },
                    { "lane", lane },
                    { "outcome", outcome },
                    { "mode", mode }
                };
                if (ex != null) {
                    properties["exceptionType"] = ex.GetType().Name;
                    properties["hresult"] = "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
                }
                var metrics = new Dictionary<string, double> {
                    { "files", tally.Files },
                    { "bytes", tally.Bytes },
                    { "durationMs", durationMs },
                    { "brokerCalls", tally.BrokerCalls },
                    { "directRoots", tally.DirectRoots },
                    { "brokerRoots", tally.BrokerRoots }
                };
                App.LogTelemetry("StoreSizeCount", null, properties, metrics);
                var line = "connector=" + connector
                    + " lane=" + lane
                    + " outcome=" + outcome
                    + " mode=" + mode
                    + " files=" + tally.Files.ToString(CultureInfo.InvariantCulture)
                    + " bytes=" + tally.Bytes.ToString(CultureInfo.InvariantCulture)
                    + " durationMs=" + durationMs.ToString(CultureInfo.InvariantCulture)
                    + " brokerCalls=" + tally.BrokerCalls.ToString(CultureInfo.InvariantCulture)
                    + (ex == null
                        ? string.Empty
                        : " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                // Successful and failed counts go to separate diagnostic categories.
                CaptureMgr.AppendCapturePipelineDiagnosticAsync(outcome == "ok" ? "store-size-count" : "store-size-count-failed", line);
            } catch {
            }
        }

        private static string KeyOf(string connector, string lane) {
            // A null connector or lane counts as empty, so a null lane and an empty lane share one
            // key.
            return (connector ?? string.Empty) + "|" + (lane ?? string.Empty);
        }

        /// <summary>
        /// A missing value, a non-string value, a value that does not parse, or any settings
        /// exception gives null.
        /// </summary>
        private static StoreSizeCount Read(string connector, string lane) {
            try {
                return ApplicationData.Current.LocalSettings.Values.TryGetValue(SettingPrefix + KeyOf(connector, lane), out var value)
                    && StoreSizeCount.TryParse(value as string, out var count)
                    ? count
                    : null;
            } catch {
                return null;
            }
        }

        private static void Write(string connector, string lane, StoreSizeCount count) {
            try {
                // Overwrites the previous total. A failed write is silent, so Read keeps returning
                // the older total or nothing.
                ApplicationData.Current.LocalSettings.Values[SettingPrefix + KeyOf(connector, lane)] = count.ToSetting();
            } catch {
            }
        }
    }
}
