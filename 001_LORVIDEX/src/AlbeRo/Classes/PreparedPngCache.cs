using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Speed-only precompute of display PNGs for DICOM loads.
    /// At most MaxEntries prepares are held at once; while the slots are full, new
    /// requests are skipped, never evicted. Entries older than MaxAge are dropped.
    /// <para>
    /// Prepared PNGs live as hidden files under ApplicationData.TemporaryFolder
    /// (prepared-png, wiped on the first prepare of each session). The consumer
    /// (TryUseAsync) re-hashes the source DICOM and only moves a prepared PNG onto the
    /// working destination when the hash and the display policy match. Any failure
    /// leaves the normal pipeline untouched.
    /// </para>
    /// <para>
    /// Hermetic: never enabled when App.aCreateLocalThumbnails is off, and every entry
    /// point swallows all exceptions — a cache bug can only cost speed.
    /// </para>
    /// </summary>
    internal static class PreparedPngCache
    {
        internal const int MaxEntries = 5;
        private const string FolderName = "prepared-png";
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
        /// <summary>A consumer waits at most this long for a running prepare before giving up on it.</summary>
        private static readonly TimeSpan RunningHangLimit = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Live loads must stay FIRST CLASS. A prepare never starts while a live load ran
        /// within LiveQuiet, and a waiting prepare gives up after LiveQuietMaxWait.
        /// </summary>
        private static readonly TimeSpan LiveQuiet = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan LiveQuietMaxWait = TimeSpan.FromSeconds(60);

        private const int Queued = 0, Running = 1, Cancelled = 2;

        private sealed class Entry
        {
            internal Task<StorageFile> Ready;  // yields the prepared hidden PNG (maybe null)
            internal long CreatedUtcTicks;
            internal long Bytes;
            internal int State;                // interlocked Queued/Running/Cancelled
            internal bool Lossless;            // matches ImgLoadMgr.LosslessDisplayCopy
        }

        private static readonly object sLock = new object();
        private static readonly Dictionary<string, Entry> sEntries
            = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private static readonly SemaphoreSlim sWorker = new SemaphoreSlim(1, 1);
        private static int sFolderCleared;          // first prepare this session wipes the folder
        private static long sLastLiveUtcTicks;      // set by NoteLiveActivity; interlocked
        private static long sPrepared, sPrepareFailed, sSkippedFull;
        private static long sHits, sMisses, sKindMismatch, sLate, sNotStarted, sExpired, sGaveUpForLive;
        private static long sRenderMsTotal, sWaitMsTotal;
        private static long sLastDecodeMs = -1, sLastEncodeMs = -1;

        internal static long PreparedCount { get { return Interlocked.Read(ref sPrepared); } }
        internal static long PrepareFailedCount { get { return Interlocked.Read(ref sPrepareFailed); } }
        internal static long SkippedFullCount { get { return Interlocked.Read(ref sSkippedFull); } }
        internal static long HitCount { get { return Interlocked.Read(ref sHits); } }
        internal static long MissCount { get { return Interlocked.Read(ref sMisses); } }
        internal static long LateCount { get { return Interlocked.Read(ref sLate); } }
        internal static long NotStartedCount { get { return Interlocked.Read(ref sNotStarted); } }
        internal static long ExpiredCount { get { return Interlocked.Read(ref sExpired); } }
        internal static long KindMismatchCount { get { return Interlocked.Read(ref sKindMismatch); } }
        internal static long GaveUpForLiveCount { get { return Interlocked.Read(ref sGaveUpForLive); } }
        internal static long RenderMsAverage
        {
            get
            {
                long n = Interlocked.Read(ref sPrepared) + Interlocked.Read(ref sPrepareFailed);
                return n == 0 ? -1 : Interlocked.Read(ref sRenderMsTotal) / n;
            }
        }
        internal static long WaitMsAverage
        {
            get { long n = Interlocked.Read(ref sHits); return n == 0 ? -1 : Interlocked.Read(ref sWaitMsTotal) / n; }
        }
        /// <summary>Last prepare's own timings (-1 = none yet this session).</summary>
        internal static long LastDecodeMs { get { return Interlocked.Read(ref sLastDecodeMs); } }
        internal static long LastEncodeMs { get { return Interlocked.Read(ref sLastEncodeMs); } }
        internal static int EntryCount { get { lock (sLock) { return sEntries.Count; } } }

        /// <summary>Call on EVERY page load (StudyPageLoad) so queued prepares stand down.</summary>
        internal static void NoteLiveActivity()
        {
            Interlocked.Exchange(ref sLastLiveUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
        }

        /// <summary>
        /// Registers a prepare for this hash unless it is already registered or all slots
        /// are taken. Fire-and-forget; never throws.
        /// The input bytes must be the pixel-identical DICOM the main pipeline will load
        /// (same server, same transfer syntax), and the prepare must use the same display
        /// policy (jpeg2000Lossless). The consumer re-hashes and requires the same policy.
        /// </summary>
        internal static void Prepare(string sha256Hex, byte[] dicomBytes, string nameForLog, bool lossless)
        {
            try
            {
                if (string.IsNullOrEmpty(sha256Hex) || dicomBytes == null || dicomBytes.Length == 0
                    || !App.aCreateLocalThumbnails) { return; }

                Entry entry;
                lock (sLock)
                {
                    PruneLocked(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    if (sEntries.ContainsKey(sha256Hex)) { return; }       // already preparing this one
                    if (sEntries.Count >= MaxEntries)                      // slots full of other pages
                    {
                        Interlocked.Increment(ref sSkippedFull);           // capped at 5 — skip, never evict
                        return;
                    }
                    entry = new Entry { CreatedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                                        Bytes = dicomBytes.Length, Lossless = lossless };
                    entry.Ready = Task.Run(() => RenderAsync(entry, sha256Hex, dicomBytes, nameForLog));
                    sEntries[sha256Hex] = entry;
                }
            }
            catch { /* best effort */ }
        }

        /// <summary>A live load owns this hash now — release its slot immediately. The
        /// entry's hidden PNG is deleted as soon as its render has finished.</summary>
        internal static void Drop(string sha256Hex)
        {
            try
            {
                Entry entry;
                lock (sLock)
                {
                    if (string.IsNullOrEmpty(sha256Hex) || !sEntries.TryGetValue(sha256Hex, out entry)) { return; }
                    sEntries.Remove(sha256Hex);
                }
                // Queued -> Cancelled so a prepare that has not started stands down; a
                // Running render's file is deleted once it finishes.
                Interlocked.CompareExchange(ref entry.State, Cancelled, Queued);
                DeleteWhenDone(entry);
            }
            catch { /* best effort */ }
        }

        // ---------------- worker ----------------

        private static async Task<StorageFile> RenderAsync(Entry entry, string sha256Hex,
            byte[] dicomBytes, string nameForLog)
        {
            // One prepare renders at a time; while waiting for the worker, a prepare that
            // has been cancelled meanwhile stands down.
            while (true)
            {
                bool acquired = await sWorker.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                if (!acquired)
                {
                    if (Volatile.Read(ref entry.State) != Queued) { return null; }    // cancelled (evicted) while queued
                    continue;
                }
                StorageFile hidden = null;
                var sw = Stopwatch.StartNew();
                try
                {
                    // Live-first: wait until no live load ran within LiveQuiet, giving up
                    // after LiveQuietMaxWait.
                    var waitFor = Stopwatch.StartNew();
                    while (Volatile.Read(ref entry.State) == Queued
                        && DateTimeOffset.UtcNow.UtcDateTime.Ticks - Interlocked.Read(ref sLastLiveUtcTicks) < LiveQuiet.Ticks)
                    {
                        if (waitFor.Elapsed >= LiveQuietMaxWait)   // load went long-running: give up
                        {
                            Interlocked.CompareExchange(ref entry.State, Cancelled, Queued);
                            Interlocked.Increment(ref sGaveUpForLive);
                            break;
                        }
                        await Task.Delay(500).ConfigureAwait(false);
                    }
                    // Claim the entry; a cancelled one stands down here.
                    if (Interlocked.CompareExchange(ref entry.State, Running, Queued) != Queued) { return null; }
                    sw.Restart();

                    var folder = await PreparedFolderAsync().ConfigureAwait(false);
                    hidden = await folder.CreateFileAsync(
                        sha256Hex.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N") + ".png",
                        CreationCollisionOption.FailIfExists).AsTask().ConfigureAwait(false);

                    var worker = new ImgLoadMgr();
                    worker.LosslessDisplayCopy = entry.Lossless;
                    bool ok = await worker.CreateDicomPngFromBytesAsync(dicomBytes, nameForLog, hidden).ConfigureAwait(false);
                    Interlocked.Add(ref sRenderMsTotal, sw.ElapsedMilliseconds);
                    Interlocked.Exchange(ref sLastDecodeMs, worker.LastPngDecodeMs);
                    Interlocked.Exchange(ref sLastEncodeMs, worker.LastPngEncodeMs);
                    if (ok)
                    {
                        Interlocked.Increment(ref sPrepared);
                        return hidden;
                    }
                    Interlocked.Increment(ref sPrepareFailed);
                    await DeleteQuietlyAsync(hidden).ConfigureAwait(false);
                    return null;
                }
                catch
                {
                    Interlocked.Increment(ref sPrepareFailed);
                    await DeleteQuietlyAsync(hidden).ConfigureAwait(false);
                    return null;
                }
                finally
                {
                    sWorker.Release();
                }
            }
        }

        // ---------------- consumer (DisplayDcmTagsLocalCachedItemCreationComplete) ----------------

        /// <summary>
        /// Use a prepared PNG only if one exists for this exact DICOM and display policy.
        /// On success the prepared PNG is moved onto the supplied working destination and
        /// true is returned; false => caller should probe + render normally.
        /// </summary>
        internal static async Task<bool> TryUseAsync(StorageFile sourceFile, StorageFile destPngFile, bool lossless)
        {
            try
            {
                lock (sLock)
                {
                    PruneLocked(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    if (sEntries.Count == 0) { return false; }   // cheap common path: no read at all
                }

                // Pre-filter by SIZE so the SHA of the source is only paid when a prepared
                // DICOM of the same size exists.
                ulong size = (await sourceFile.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false)).Size;
                lock (sLock)
                {
                    if (!sEntries.Values.Any(e => e.Bytes == (long)size))
                    {
                        Interlocked.Increment(ref sMisses);
                        return false;
                    }
                }

                // Size matched a prepared study: the SHA identifies the exact DICOM.
                string hash;
                using (Stream source = await sourceFile.OpenStreamForReadAsync().ConfigureAwait(false))
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", string.Empty).ToLowerInvariant();

                Entry entry;
                lock (sLock)
                {
                    if (!sEntries.TryGetValue(hash, out entry)) { Interlocked.Increment(ref sMisses); return false; }
                    sEntries.Remove(hash);                     // consume the slot immediately
                }
                if (Interlocked.CompareExchange(ref entry.State, Cancelled, Queued) == Queued)
                {
                    Interlocked.Increment(ref sNotStarted);    // prepare never started
                    return false;
                }
                if (entry.Lossless != lossless)                // policy changed since prepare: use the normal pipeline
                {
                    Interlocked.Increment(ref sKindMismatch);
                    DeleteWhenDone(entry);
                    return false;
                }
                var sw = Stopwatch.StartNew();

                // If the prepare already finished, Ready is complete and this returns at once;
                // a render still running is waited for up to RunningHangLimit.
                if (await Task.WhenAny(entry.Ready, Task.Delay(RunningHangLimit)).ConfigureAwait(false) != entry.Ready)
                {
                    Interlocked.Increment(ref sLate);          // truly stuck — use normal pipeline
                    DeleteWhenDone(entry);
                    return false;
                }
                StorageFile hidden = await entry.Ready.ConfigureAwait(false);
                if (hidden == null) { return false; }

                bool moveFailed = false;
                try
                {
                    await hidden.MoveAndReplaceAsync(destPngFile).AsTask().ConfigureAwait(false);
                }
                catch
                {
                    moveFailed = true;
                }
                if (moveFailed)
                {
                    // Move failed: delete the hidden PNG and clear the destination so the
                    // normal pipeline writes it afresh.
                    await DeleteQuietlyAsync(hidden).ConfigureAwait(false);
                    await TruncateQuietlyAsync(destPngFile).ConfigureAwait(false);
                    return false;
                }
                Interlocked.Add(ref sWaitMsTotal, sw.ElapsedMilliseconds);
                Interlocked.Increment(ref sHits);
                return true;
            }
            catch { return false; }
        }

        // ---------------- housekeeping ----------------

        /// <summary>Removes entries older than MaxAge. Caller holds sLock.</summary>
        private static void PruneLocked(long nowUtcTicks)
        {
            foreach (KeyValuePair<string, Entry> pair in sEntries.Where(e => nowUtcTicks - e.Value.CreatedUtcTicks > MaxAge.Ticks).ToList())
            {
                sEntries.Remove(pair.Key);                     // age out regardless
                Interlocked.Increment(ref sExpired);
                Interlocked.CompareExchange(ref pair.Value.State, Cancelled, Queued);
                DeleteWhenDone(pair.Value);
            }
        }

        /// <summary>Deletes the entry's hidden PNG (if any) once its render has finished.</summary>
        private static void DeleteWhenDone(Entry entry)
        {
            entry.Ready.ContinueWith(
                t => DeleteQuietlyAsync(t.Status == TaskStatus.RanToCompletion ? t.Result : null),
                TaskScheduler.Default);
        }

        /// <summary>First prepare of this app session wipes the folder; then the folder
        /// lives for the rest of the session.</summary>
        private static async Task<StorageFolder> PreparedFolderAsync()
        {
            StorageFolder temp = ApplicationData.Current.TemporaryFolder;
            if (Interlocked.Exchange(ref sFolderCleared, 1) == 0)
            {
                try
                {
                    IStorageItem stale = await temp.TryGetItemAsync(FolderName).AsTask().ConfigureAwait(false);
                    if (stale != null)
                    {
                        await stale.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false);
                    }
                }
                catch { /* best effort */ }
            }
            return await temp.CreateFolderAsync(FolderName, CreationCollisionOption.OpenIfExists).AsTask().ConfigureAwait(false);
        }

        private static async Task DeleteQuietlyAsync(StorageFile file)
        {
            try { if (file != null) { await file.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask().ConfigureAwait(false); } }
            catch { /* best effort — folder gets wiped next session */ }
        }

        /// <summary>Destination could not be replaced: clear it so the normal pipeline
        /// writes it afresh.</summary>
        private static async Task TruncateQuietlyAsync(StorageFile file)
        {
            try
            {
                using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite).AsTask().ConfigureAwait(false))
                {
                    stream.Size = 0;
                }
            }
            catch { }
        }
    }
}
