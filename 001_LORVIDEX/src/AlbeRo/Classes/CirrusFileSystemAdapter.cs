/*
 * Turns a Windows Storage folder (the archive root) into bucket and file listings, stamps, read
 * streams and local copies. Bucket folders are cached for 60 seconds. Single-file stats go through
 * System.IO until one failure or a slow call switches them to the storage broker; only a root with
 * a new path switches them back. When a local-state folder is enabled and its manifest passes
 * CirrusAgentListing.IsUsable for the current root, bucket listings and bucket stamps are read
 * from files under it instead of the share, and the app's file stamps are checked against them.
 * SetRoot must come before listing. mLock guards shared references and strings, while counters use
 * Interlocked and are exported by AppendMetrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    internal sealed partial class CirrusFileSystemAdapter : ICirrusFileSystem, ICirrusBucketStampSource, ICirrusCheapListing
    {
        /// <summary>
        /// Page size for the file query; a page shorter than this ends the listing loop.
        /// </summary>
        private const uint ListingPageSize = 1000;
        /// <summary>
        /// Buffer size for copies, both for the source stream's read buffer and the destination
        /// FileStream.
        /// </summary>
        private const int ReadBufferBytes = 64 * 1024;
        /// <summary>
        /// Smaller read buffer used by the public OpenReadAsync overload.
        /// </summary>
        private const int HeaderReadBufferBytes = 16 * 1024;
        /// <summary>
        /// How long a full bucket listing is reused before the root is listed again.
        /// </summary>
        private static readonly TimeSpan BucketListRefresh = TimeSpan.FromSeconds(60);
        /// <summary>
        /// A direct stat slower than this still returns its result but turns direct stats off for
        /// later calls.
        /// </summary>
        private static readonly TimeSpan SlowDirectStat = TimeSpan.FromSeconds(2);
        private readonly object mLock = new object();
        /// <summary>
        /// Case-insensitive name-to-folder map, filled by full listings and by single lookups in
        /// GetBucketFolderAsync.
        /// </summary>
        private readonly Dictionary<string, StorageFolder> mBucketsByName = new Dictionary<string, StorageFolder>(StringComparer.OrdinalIgnoreCase);
        private StorageFolder mRoot;
        private string mRootPath;
        /// <summary>
        /// Null means the next GetBucketFoldersAsync call must list the root again.
        /// </summary>
        private List<StorageFolder> mBucketList;
        private long mBucketsListedUtcTicks;
        /// <summary>
        /// 0 or 1. Set once through Interlocked.Exchange, and cleared only when SetRoot receives a
        /// different path.
        /// </summary>
        private int mDirectStatDisabled;
        private string mDirectStatFailure = string.Empty;
        private long mDirectStats;
        private long mBrokerStats;
        private long mFolderListings;
        private long mBucketListings;
        private long mListingEntries;
        private long mPropertyFallbacks;
        private long mFileStats;
        private long mOpens;
        private long mBytesCopied;
        /// <summary>
        /// Subfolders from the last listing whose names fail IsBucketName; they are counted but
        /// still kept in the bucket list.
        /// </summary>
        private int mNonBucketFolders;

        /// <summary>
        /// Folder holding request.txt and the listing subfolder; null means the agent path is off
        /// and every agent method returns early.
        /// </summary>
        private string mAgentFolder;
        /// <summary>
        /// Root and time of the last request.txt written, used to throttle KeepAgentRequest.
        /// </summary>
        private string mAgentRequestRoot;
        private long mAgentRequestWrittenTicks;
        private string mAgentProblem = string.Empty;
        private string mAgentMismatch = string.Empty;
        /// <summary>
        /// Last manifest parsed successfully, kept with its bucket lookup and the file write time
        /// it was read at, so an unchanged file is not parsed again.
        /// </summary>
        private CirrusAgentManifest mAgentManifest;
        private Dictionary<string, CirrusAgentBucket> mAgentBuckets;
        private long mAgentManifestWriteTicks;
        /// <summary>
        /// When usability was last checked, and its result (possibly null), reused for one second
        /// by CurrentAgentManifest.
        /// </summary>
        private long mAgentCheckedTicks;
        private CirrusAgentManifest mAgentUsable;
        private long mAgentListings;
        private long mAgentFallbacks;
        private long mAgentFailedEmpty;
        private long mAgentStampReads;
        private long mAgentRequestWrites;
        private long mAgentStampMatches;
        private long mAgentStampMismatches;

        /// <summary>
        /// Returns empty rather than null, so callers can test Length.
        /// </summary>
        public string RootPath { get { lock (mLock) { return mRootPath ?? string.Empty; } } }

        public bool HasRoot { get { lock (mLock) { return mRoot != null; } } }

        public string StatMode
        {
            // Reports which stat path StatFileAsync will try: broker only, or direct first with
            // broker fallback.
            get { return Volatile.Read(ref mDirectStatDisabled) != 0 ? "broker" : "direct+broker"; }
        }

        public string DirectStatFailure { get { lock (mLock) { return mDirectStatFailure ?? string.Empty; } } }

        /// <summary>
        /// Paths are compared case-insensitively. The same path given again keeps all caches and
        /// only swaps the folder object. A null folder counts as a path of null.
        /// </summary>
        public void SetRoot( StorageFolder dataFiles )
        {
            lock (mLock)
            {
                string path = dataFiles == null ? null : dataFiles.Path;
                if (!string.Equals(path, mRootPath, StringComparison.OrdinalIgnoreCase))
                {
                    // A new root invalidates everything derived from the old one, including any failure recorded
                    // against it.
                    mBucketList = null;
                    mBucketsByName.Clear();
                    mBucketsListedUtcTicks = 0;
                    Volatile.Write(ref mDirectStatDisabled, 0);
                    mDirectStatFailure = string.Empty;
                    // Zero forces the next CurrentAgentManifest call to recheck usability against
                    // the new root.
                    mAgentCheckedTicks = 0;
                }
                // Assigned even when the path is unchanged, so the newest folder object is the one
                // used for later listings.
                mRoot = dataFiles;
                mRootPath = path;
            }
        }

        /// <summary>
        /// Called when a folder turns out to be gone; direct-stat state and agent state are left
        /// untouched.
        /// </summary>
        public void InvalidateBuckets()
        {
            lock (mLock)
            {
                mBucketList = null;
                mBucketsByName.Clear();
                mBucketsListedUtcTicks = 0;
            }
        }

        #region The agent

        public void EnableAgentListing( string localStatePath )
        {
            // A null or empty path leaves any earlier agent folder in place.
            if (string.IsNullOrEmpty(localStatePath)) return;
            lock (mLock)
            {
                mAgentFolder = Path.Combine(localStatePath, @"unified-imaging\cirrus-agent");
            }
        }

        /// <summary>
        /// Writes request.txt naming the current root, but at most once per
        /// CirrusAgentListing.RequestRefresh while the root stays the same. The record is updated
        /// only after a successful write, so a failed write is retried on the next call.
        /// </summary>
        public void KeepAgentRequest()
        {
            string folder; string root; string previousRoot; long previousWritten;
            lock (mLock)
            {
                folder = mAgentFolder;
                root = mRootPath ?? string.Empty;
                previousRoot = mAgentRequestRoot;
                previousWritten = mAgentRequestWrittenTicks;
            }
            long now = DateTime.UtcNow.Ticks;
            // The clock is read first so the same instant is used for both the throttle check and
            // the written request.
            if (folder == null || root.Length == 0) return;
            // Skipped only if the root is unchanged and the last write is recent. A clock that
            // went backwards (now before previousWritten) forces a rewrite.
            if (string.Equals(root, previousRoot, StringComparison.OrdinalIgnoreCase)
                && now - previousWritten < CirrusAgentListing.RequestRefresh.Ticks
                && now >= previousWritten)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "request.txt");
                // The text goes to a temporary file first and is then swapped in, so readers never
                // see a half-written request.
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, CirrusAgentListing.FormatRequest(root, new DateTime(now, DateTimeKind.Utc)));
                if (File.Exists(path))
                {
                    // If Replace fails, the old file is deleted and the temporary one moved into
                    // its place.
                    try { File.Replace(temporary, path, null); }
                    catch (Exception) { File.Delete(path); File.Move(temporary, path); }
                }
                else File.Move(temporary, path);
                Interlocked.Increment(ref mAgentRequestWrites);
                lock (mLock)
                {
                    mAgentRequestRoot = root;
                    mAgentRequestWrittenTicks = now;
                    // A successful write clears any earlier agent problem, including one set by
                    // the manifest reader.
                    mAgentProblem = string.Empty;
                }
            }
            catch (Exception exception)
            {
                lock (mLock) { mAgentProblem = "request " + CirrusIoFailure.Describe(exception); }
            }
        }

        /// <summary>
        /// Clearing the record means the next KeepAgentRequest writes straight away. A failed
        /// delete is ignored.
        /// </summary>
        public void WithdrawAgentRequest()
        {
            string folder;
            lock (mLock)
            {
                folder = mAgentFolder;
                mAgentRequestRoot = null;
                mAgentRequestWrittenTicks = 0;
            }
            if (folder == null) return;
            try { File.Delete(Path.Combine(folder, "request.txt")); } catch { }
        }

        public string AgentStampMismatch { get { lock (mLock) { return mAgentMismatch ?? string.Empty; } } }

        /// <summary>
        /// Runs only while a usable manifest exists, and reads the bucket's listing file on each
        /// call. The first entry whose name matches case-insensitively decides the outcome. Equal
        /// size and write ticks count as a match. Otherwise a description with both sides is stored
        /// in mAgentMismatch. A name absent from the listing changes nothing.
        /// </summary>
        private void CompareWithAgent( string bucket, CirrusFileStamp seen )
        {
            if (seen == null || CurrentAgentManifest() == null) return;
            try
            {
                string folder;
                lock (mLock) { folder = mAgentFolder; }
                long captured;
                List<CirrusFileStamp> files = CirrusAgentListing.ParseBucket(ReadShared(Path.Combine(folder, "listing", CirrusAgentListing.BucketFileName(bucket))), bucket, out captured);
                if (files == null) return;
                foreach (CirrusFileStamp stamp in files)
                {
                    if (string.Equals(stamp.Name, seen.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (stamp.Size == seen.Size && stamp.LastWriteUtcTicks == seen.LastWriteUtcTicks)
                        {
                            Interlocked.Increment(ref mAgentStampMatches);
                            return;
                        }
                        Interlocked.Increment(ref mAgentStampMismatches);
                        // Example of the text: "b/x agent=10@2020-01-01T00:00:00.0000000Z
                        // app=12@…", with times in round-trip format.
                        string description = bucket + "/" + seen.Name + " agent=" + stamp.Size.ToString(CultureInfo.InvariantCulture) + "@" + new DateTime(stamp.LastWriteUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture) + " app=" + seen.Size.ToString(CultureInfo.InvariantCulture) + "@" + new DateTime(seen.LastWriteUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
                        lock (mLock) { mAgentMismatch = description; }
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public string AgentProblem { get { lock (mLock) { return mAgentProblem ?? string.Empty; } } }

        /// <summary>
        /// True only while CurrentAgentManifest yields a manifest, which is at most one second
        /// stale.
        /// </summary>
        public bool ListingsAreCheap
        {
            get { return CurrentAgentManifest() != null; }
        }

        /// <summary>
        /// Returns null when no usable manifest exists, so callers stat the folders themselves.
        /// Otherwise it returns one stamp per manifest bucket, in manifest order.
        /// </summary>
        public IReadOnlyList<CirrusFolderStamp> CheapBucketStamps()
        {
            CirrusAgentManifest manifest = CurrentAgentManifest();
            if (manifest == null) return null;
            List<CirrusFolderStamp> result = new List<CirrusFolderStamp>(manifest.Buckets.Count);
            foreach (CirrusAgentBucket bucket in manifest.Buckets)
            {
                long stamp = bucket.Stamp;
                // A bucket the agent reported with an error gets its stamp XORed with a mask
                // derived from the pass number. A new pass then changes the stamp even if the
                // agent's stamp stayed the same. With Pass 0 the mask is 0 and the stamp is
                // unchanged.
                if (!string.IsNullOrEmpty(bucket.Error))
                {
                    stamp = bucket.Stamp ^ (manifest.Pass * unchecked((long)0x9E3779B97F4A7C15UL));
                    // long.MinValue is never handed to FromContent; it is nudged up by one.
                    if (stamp == long.MinValue) stamp++;
                }
                result.Add(CirrusFolderStamp.FromContent(bucket.Name, stamp));
            }
            Interlocked.Add(ref mAgentStampReads, result.Count);
            return result;
        }

        // The agent's word on the archive being scanned, if there is one that is usable.
        private CirrusAgentManifest CurrentAgentManifest()
        {
            string folder; string rootPath;
            lock (mLock) { folder = mAgentFolder; rootPath = mRootPath ?? string.Empty; }
            if (folder == null || rootPath.Length == 0) return null;
            long now = DateTime.UtcNow.Ticks;
            lock (mLock)
            {
                // Within one second of the last check the cached result, null included, is
                // returned. A negative difference (clock moved back) falls through to a fresh
                // read.
                if (now - mAgentCheckedTicks >= 0 && now - mAgentCheckedTicks < TimeSpan.TicksPerSecond) return mAgentUsable;
            }
            CirrusAgentManifest result = ReadAgentManifest(folder, rootPath);
            // Caching a null result too means a missing or unusable manifest is retried at most
            // once per second.
            lock (mLock) { mAgentCheckedTicks = now; mAgentUsable = result; }
            return result;
        }

        /// <summary>
        /// Parses the manifest only when the file's last write time differs from the one recorded.
        /// If parsing returns null, the previously parsed manifest is used. The result is then
        /// checked with IsUsable for this root at the current time.
        /// </summary>
        private CirrusAgentManifest ReadAgentManifest( string folder, string rootPath )
        {
            try
            {
                FileInfo info = new FileInfo(Path.Combine(folder, "listing", "listing.txt"));
                CirrusAgentManifest current;
                lock (mLock) { current = mAgentManifest; }
                // A missing file returns null but keeps the parsed manifest cached.
                if (!info.Exists) return null;
                long writeTicks = info.LastWriteTimeUtc.Ticks;
                bool changed;
                lock (mLock) { changed = writeTicks != mAgentManifestWriteTicks; }
                if (changed)
                {
                    CirrusAgentManifest fresh = CirrusAgentListing.ParseManifest(ReadShared(info.FullName));
                    if (fresh != null)
                    {
                        Dictionary<string, CirrusAgentBucket> byName = new Dictionary<string, CirrusAgentBucket>(StringComparer.OrdinalIgnoreCase);
                        foreach (CirrusAgentBucket bucket in fresh.Buckets) byName[bucket.Name] = bucket;
                        lock (mLock)
                        {
                            mAgentManifest = fresh;
                            mAgentBuckets = byName;
                            mAgentManifestWriteTicks = writeTicks;
                        }
                        current = fresh;
                    }
                }
                if (current == null) return null;
                if (!CirrusAgentListing.IsUsable(current, rootPath, DateTime.UtcNow))
                {
                    lock (mLock)
                    {
                        // The problem text is picked in order: the manifest's own error, then a
                        // root mismatch, else a stale pass.
                        mAgentProblem = !string.IsNullOrEmpty(current.Error) ? ("agent: " + current.Error)
                            : (!CirrusAgentListing.SameRoot(current.Root, rootPath) ? "agent root differs" : "agent pass stale");
                    }
                    return null;
                }
                return current;
            }
            catch (Exception exception)
            {
                // Read or parse errors are recorded with the "manifest" prefix and treated as no
                // usable manifest.
                lock (mLock) { mAgentProblem = "manifest " + CirrusIoFailure.Describe(exception); }
                return null;
            }
        }

        private static string ReadShared( string path )
        {
            // Sharing ReadWrite and Delete lets another process keep writing, replacing or
            // deleting the file while it is read here.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        // The agent's copy of this folder, if it has one. Null means the census falls back to listing the folder
        // itself.
        private IReadOnlyList<CirrusFileStamp> TryAgentListing( string bucket )
        {
            if (CurrentAgentManifest() == null) return null;
            string folder;
            CirrusAgentBucket folderEntry = null;
            lock (mLock)
            {
                folder = mAgentFolder;
                if (mAgentBuckets != null) mAgentBuckets.TryGetValue(bucket, out folderEntry);
            }
            // A bucket missing from the manifest, or one marked with an error, falls back to the
            // share and is counted.
            if (folderEntry == null || !string.IsNullOrEmpty(folderEntry.Error)) { Interlocked.Increment(ref mAgentFallbacks); return null; }
            try
            {
                long captured;
                List<CirrusFileStamp> listed = CirrusAgentListing.ParseBucket(ReadShared(Path.Combine(folder, "listing", CirrusAgentListing.BucketFileName(bucket))), bucket, out captured);
                // An empty agent listing is also not trusted; the share is listed instead.
                if (listed == null || listed.Count == 0) { Interlocked.Increment(ref mAgentFallbacks); return null; }
                List<CirrusFileStamp> kept = new List<CirrusFileStamp>(listed.Count);
                foreach (CirrusFileStamp stamp in listed)
                {
                    // Keeps only names passing IsArchiveFileName, the same filter the share
                    // listing applies.
                    if (CirrusArchiveLayout.IsArchiveFileName(stamp.Name)) kept.Add(stamp);
                }
                Interlocked.Increment(ref mAgentListings);
                Interlocked.Add(ref mListingEntries, kept.Count);
                return kept;
            }
            catch (Exception)
            {
                Interlocked.Increment(ref mAgentFallbacks);
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Stamps every subfolder from the cached list with its modified time cut to whole seconds.
        /// A folder gone since it was listed is skipped, and the cache is dropped afterwards so the
        /// next call relists. Other property errors propagate.
        /// </summary>
        public async Task<IReadOnlyList<CirrusFolderStamp>> ListBucketsAsync( CancellationToken cancellationToken )
        {
            StorageFolder root = RequireRoot();
            List<StorageFolder> buckets = await GetBucketFoldersAsync(root, cancellationToken).ConfigureAwait(false);
            List<CirrusFolderStamp> stamps = new List<CirrusFolderStamp>(buckets.Count);
            bool sawMissing = false;
            foreach (StorageFolder folder in buckets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                BasicProperties properties;
                try { properties = await folder.GetBasicPropertiesAsync().AsTask(cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (!(exception is OperationCanceledException) && CirrusIoFailure.Classify(exception) == CirrusIoFailureKind.Gone)
                {
                    sawMissing = true;
                    continue;
                }
                stamps.Add(new CirrusFolderStamp(folder.Name, WholeSecondUtc(properties.DateModified)));
            }
            if (sawMissing) InvalidateBuckets();
            return stamps;
        }

        /// <summary>
        /// Returns null for an unknown or vanished bucket. Both cases drop the cache, since a
        /// cached folder object may point at something deleted.
        /// </summary>
        public async Task<CirrusFolderStamp> StatBucketAsync( string bucket, CancellationToken cancellationToken )
        {
            StorageFolder folder = await GetBucketFolderAsync(bucket, cancellationToken).ConfigureAwait(false);
            if (folder == null)
            {
                InvalidateBuckets();
                return null;
            }
            BasicProperties properties;
            try { properties = await folder.GetBasicPropertiesAsync().AsTask(cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (!(exception is OperationCanceledException) && CirrusIoFailure.Classify(exception) == CirrusIoFailureKind.Gone)
            {
                InvalidateBuckets();
                return null;
            }
            return new CirrusFolderStamp(folder.Name, WholeSecondUtc(properties.DateModified));
        }

        /// <summary>
        /// Names come from the same cached, case-insensitively sorted list as ListBucketsAsync.
        /// </summary>
        public async Task<IReadOnlyList<string>> ListBucketNamesAsync( CancellationToken cancellationToken )
        {
            StorageFolder root = RequireRoot();
            List<StorageFolder> buckets = await GetBucketFoldersAsync(root, cancellationToken).ConfigureAwait(false);
            return buckets.Select(folder => folder.Name).ToList();
        }

        /// <summary>
        /// Tries the agent's listing first. If the agent marked the bucket unreadable and the share
        /// then shows a missing folder or no archive files, an IOException is thrown instead of an
        /// empty result. This separates a share that is not answering from an empty folder.
        /// </summary>
        public async Task<IReadOnlyList<CirrusFileStamp>> ListBucketAsync( string bucket, CancellationToken cancellationToken )
        {
            IReadOnlyList<CirrusFileStamp> fromAgent = TryAgentListing(bucket);
            if (fromAgent != null) return fromAgent;
            bool sharesArEmpty = AgentCouldNotRead(bucket);
            StorageFolder folder = await GetBucketFolderAsync(bucket, cancellationToken).ConfigureAwait(false);
            if (folder == null)
            {
                if (sharesArEmpty) throw ShareNotAnsweringFor(bucket);
                return new CirrusFileStamp[0];
            }
            // Shallow query that bypasses the indexer, with basic properties prefetched along with
            // the files.
            QueryOptions options = new QueryOptions(CommonFileQuery.DefaultQuery, new string[0]);
            options.FolderDepth = FolderDepth.Shallow;
            options.IndexerOption = IndexerOption.DoNotUseIndexer;
            options.SetPropertyPrefetch(PropertyPrefetchOptions.BasicProperties, new string[0]);
            StorageFileQueryResult query = folder.CreateFileQueryWithOptions(options);
            List<CirrusFileStamp> stamps = new List<CirrusFileStamp>();
            uint start = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Paging example with 2500 files: calls at start 0, 1000 and 2000 return 1000,
                // 1000 and 500, and the short last page ends the loop. With exactly 2000 files a
                // third call returns 0 and breaks at the empty check.
                IReadOnlyList<StorageFile> files = await query.GetFilesAsync(start, ListingPageSize).AsTask(cancellationToken).ConfigureAwait(false);
                if (files == null || files.Count == 0) break;
                foreach (StorageFile file in files)
                {
                    if (file == null || !CirrusArchiveLayout.IsArchiveFileName(file.Name)) continue;
                    Interlocked.Increment(ref mFileStats);
                    BasicProperties properties;
                    try { properties = await file.GetBasicPropertiesAsync().AsTask(cancellationToken).ConfigureAwait(false); }
                    catch (Exception exception) when (!(exception is OperationCanceledException) && CirrusIoFailure.Classify(exception) == CirrusIoFailureKind.Gone) { continue; }
                    stamps.Add(new CirrusFileStamp(file.Name, CheckedSize(properties.Size), WholeSecondUtc(properties.DateModified)));
                }
                // A listing shorter than the page means there is nothing after it.
                if (files.Count < ListingPageSize) break;
                start += (uint)files.Count;
            }
            // Only archive-named files count here, so a folder holding nothing else also counts as
            // empty.
            if (stamps.Count == 0 && sharesArEmpty) throw ShareNotAnsweringFor(bucket);
            Interlocked.Increment(ref mBucketListings);
            Interlocked.Add(ref mListingEntries, stamps.Count);
            return stamps;
        }

        // The agent reported this folder unreadable.
        private bool AgentCouldNotRead( string bucket )
        {
            // False whenever no usable manifest exists. A null bucket is looked up as the empty
            // string.
            if (CurrentAgentManifest() == null) return false;
            lock (mLock)
            {
                CirrusAgentBucket entry;
                return mAgentBuckets != null && mAgentBuckets.TryGetValue(bucket ?? string.Empty, out entry) && entry != null && !string.IsNullOrEmpty(entry.Error);
            }
        }

        /// <summary>
        /// Builds the exception with a fixed HResult and counts it; callers do the throwing.
        /// </summary>
        private IOException ShareNotAnsweringFor( string bucket )
        {
            Interlocked.Increment(ref mAgentFailedEmpty);
            return new IOException("The agent could not read CIRRUS folder " + bucket + " and Windows lists it empty: the share is not answering.", unchecked((int)0x80070035));
        }

        // The stamp of one file: direct first, broker on any sign of trouble.
        public async Task<CirrusFileStamp> StatFileAsync( string bucket, string name, CancellationToken cancellationToken )
        {
            // Direct path: FileInfo on root\bucket\name, run on the thread pool. A slow call still
            // returns its result but disables direct stats, e.g. a 2500 ms call records "slow 2500
            // ms". A null result (file not found) falls through to the broker without disabling
            // anything.
            if (Volatile.Read(ref mDirectStatDisabled) == 0)
            {
                string root = RootPath;
                if (root.Length > 0)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    try
                    {
                        string path = Path.Combine(root, bucket, name);
                        CirrusFileStamp direct = await Task.Run(() => DirectStat(path, name), cancellationToken).ConfigureAwait(false);
                        bool slow = watch.Elapsed > SlowDirectStat;
                        if (slow)
                        {
                            DisableDirectStat("slow " + watch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + " ms");
                        }
                        if (direct != null)
                        {
                            Interlocked.Increment(ref mDirectStats);
                            CompareWithAgent(bucket, direct);
                            return direct;
                        }
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                    catch (Exception exception) { DisableDirectStat(CirrusIoFailure.Describe(exception)); }
                }
            }
            StorageFolder folder = await GetBucketFolderAsync(bucket, cancellationToken).ConfigureAwait(false);
            // Broker path: a missing folder or file gives null, unless the agent reported the
            // bucket unreadable, in which case it throws.
            if (folder == null) return NotThereUnlessShareDown(bucket);
            IStorageItem item = await folder.TryGetItemAsync(name).AsTask(cancellationToken).ConfigureAwait(false);
            StorageFile file = item as StorageFile;
            if (file == null) return NotThereUnlessShareDown(bucket);
            // Unlike the listing, a file vanishing at this point is not caught here.
            BasicProperties properties = await file.GetBasicPropertiesAsync().AsTask(cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref mBrokerStats);
            CirrusFileStamp stamp = new CirrusFileStamp(name, CheckedSize(properties.Size), WholeSecondUtc(properties.DateModified));
            CompareWithAgent(bucket, stamp);
            return stamp;
        }

        /// <summary>
        /// Throws when the agent reported the bucket unreadable; otherwise returns null, meaning
        /// "not there".
        /// </summary>
        private CirrusFileStamp NotThereUnlessShareDown( string bucket )
        {
            if (AgentCouldNotRead(bucket)) throw ShareNotAnsweringFor(bucket);
            return null;
        }

        public Task<Stream> OpenReadAsync( string bucket, string name, CancellationToken cancellationToken )
        {
            return OpenReadAsync(bucket, name, HeaderReadBufferBytes, cancellationToken);
        }

        /// <summary>
        /// Returns null for a missing folder or file, or throws through NotThereUnlessShareDown.
        /// The caller owns and must dispose the returned stream.
        /// </summary>
        private async Task<Stream> OpenReadAsync( string bucket, string name, int bufferBytes, CancellationToken cancellationToken )
        {
            StorageFolder folder = await GetBucketFolderAsync(bucket, cancellationToken).ConfigureAwait(false);
            if (folder == null)
            {
                NotThereUnlessShareDown(bucket);
                return null;
            }
            IStorageItem item = await folder.TryGetItemAsync(name).AsTask(cancellationToken).ConfigureAwait(false);
            StorageFile file = item as StorageFile;
            if (file == null)
            {
                NotThereUnlessShareDown(bucket);
                return null;
            }
            IRandomAccessStreamWithContentType random = await file.OpenReadAsync().AsTask(cancellationToken).ConfigureAwait(false);
            Interlocked.Increment(ref mOpens);
            return random.AsStreamForRead(bufferBytes);
        }

        public Task<long> CopyToLocalAsync( string bucket, string name, string localPath, CancellationToken cancellationToken )
        {
            return CopyToLocalAsync(bucket, name, localPath, null, cancellationToken);
        }

        public async Task<long> CopyToLocalAsync( string bucket, string name, string localPath, IProgress<long> progress, CancellationToken cancellationToken )
        {
            using (Stream source = await OpenReadAsync(bucket, name, ReadBufferBytes, cancellationToken).ConfigureAwait(false))
            {
                // -1 tells the caller the source did not exist; no destination file has been
                // created at this point.
                if (source == null) return -1;
                // Creates or overwrites localPath, with no sharing while the copy runs.
                using (FileStream destination = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, ReadBufferBytes, FileOptions.Asynchronous))
                {
                    if (progress == null)
                    {
                        await source.CopyToAsync(destination, ReadBufferBytes, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        byte[] buffer = new byte[ReadBufferBytes];
                        long copied = 0;
                        int chunk;
                        // Progress reports the running total after each chunk. If every read
                        // filled the buffer, a 150000-byte file would report 65536, 131072, then
                        // 150000.
                        while ((chunk = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await destination.WriteAsync(buffer, 0, chunk, cancellationToken).ConfigureAwait(false);
                            copied += chunk;
                            progress.Report(copied);
                        }
                    }
                    await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // The returned count is the destination length after the flush, not a running
                    // sum of reads.
                    long length = destination.Length;
                    Interlocked.Add(ref mBytesCopied, length);
                    return length;
                }
            }
        }

        /// <summary>
        /// Overwrites existing keys in the given dictionary. It also calls CurrentAgentManifest,
        /// which may reread the manifest file.
        /// </summary>
        public void AppendMetrics( System.Collections.Generic.IDictionary<string, double> metrics )
        {
            if (metrics == null) return;
            metrics["fsDirectStats"] = Interlocked.Read(ref mDirectStats);
            metrics["fsBrokerStats"] = Interlocked.Read(ref mBrokerStats);
            metrics["fsFolderListings"] = Interlocked.Read(ref mFolderListings);
            metrics["fsBucketListings"] = Interlocked.Read(ref mBucketListings);
            metrics["fsListingEntries"] = Interlocked.Read(ref mListingEntries);
            metrics["fsPropertyFallbacks"] = Interlocked.Read(ref mPropertyFallbacks);
            metrics["fsFileStats"] = Interlocked.Read(ref mFileStats);
            metrics["fsOpens"] = Interlocked.Read(ref mOpens);
            metrics["fsBytesCopied"] = Interlocked.Read(ref mBytesCopied);
            metrics["fsNonBucketFolders"] = Volatile.Read(ref mNonBucketFolders);
            metrics["fsAgentListings"] = Interlocked.Read(ref mAgentListings);
            metrics["fsAgentFallbacks"] = Interlocked.Read(ref mAgentFallbacks);
            metrics["fsAgentFailedEmpty"] = Interlocked.Read(ref mAgentFailedEmpty);
            metrics["fsAgentStampReads"] = Interlocked.Read(ref mAgentStampReads);
            metrics["fsAgentRequestWrites"] = Interlocked.Read(ref mAgentRequestWrites);
            metrics["fsAgentStampMatches"] = Interlocked.Read(ref mAgentStampMatches);
            metrics["fsAgentStampMismatches"] = Interlocked.Read(ref mAgentStampMismatches);
            CirrusAgentManifest manifest = CurrentAgentManifest();
            metrics["fsAgentCheap"] = manifest != null ? 1 : 0;
            if (manifest != null)
            {
                metrics["fsAgentPassMs"] = manifest.PassMs;
                // Ticks to seconds at one decimal place: 125,000,000 ticks becomes 12.5.
                metrics["fsAgentPassAgeS"] = Math.Round((DateTime.UtcNow.Ticks - manifest.PassFinishedUtcTicks) / 10000000.0, 1);
                metrics["fsAgentFolders"] = manifest.Buckets.Count;
            }
        }

        private StorageFolder RequireRoot()
        {
            lock (mLock)
            {
                // Thrown until SetRoot has supplied a folder.
                if (mRoot == null) throw new DirectoryNotFoundException("The CIRRUS archive folder is not resolved yet.");
                return mRoot;
            }
        }

        /// <summary>
        /// Reuses the cached list for 60 seconds and always returns a copy, so callers cannot alter
        /// the cache. A fresh listing keeps every subfolder with a name, sorted case-insensitively.
        /// </summary>
        private async Task<List<StorageFolder>> GetBucketFoldersAsync( StorageFolder root, CancellationToken ct )
        {
            DateTime now = DateTime.UtcNow;
            long now_ticks = now.Ticks;
            lock (mLock)
            {
                if (mBucketList != null && (now_ticks - mBucketsListedUtcTicks) < BucketListRefresh.Ticks)
                {
                    return new List<StorageFolder>(mBucketList);
                }
            }
            IReadOnlyList<StorageFolder> folders = await root.GetFoldersAsync().AsTask(ct).ConfigureAwait(false);
            Interlocked.Increment(ref mFolderListings);
            List<StorageFolder> buckets = (folders ?? new StorageFolder[0])
                .Where(f => f != null && !string.IsNullOrEmpty(f.Name))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            Volatile.Write(ref mNonBucketFolders, buckets.Where(f => !CirrusArchiveLayout.IsBucketName(f.Name)).Count());
            lock (mLock)
            {
                // If the root changed during the await, the listing is returned but not cached, so
                // folders of the old root stay out of the new root's cache.
                if (root != mRoot) return new List<StorageFolder>(buckets);
                mBucketList = buckets;
                mBucketsByName.Clear();
                // Rebuilding the map drops single-lookup entries for folders no longer listed.
                foreach (StorageFolder folder in buckets) mBucketsByName[folder.Name] = folder;
                mBucketsListedUtcTicks = now_ticks;
            }
            return new List<StorageFolder>(buckets);
        }

        /// <summary>
        /// Null or empty names give null. A cached folder is returned without checking that it
        /// still exists. A lookup that misses is not cached, so the next call queries the root
        /// again.
        /// </summary>
        private async Task<StorageFolder> GetBucketFolderAsync( string bucket, CancellationToken ct )
        {
            if (string.IsNullOrEmpty(bucket)) return null;
            StorageFolder root;
            lock (mLock)
            {
                StorageFolder cached;
                if (mBucketsByName.TryGetValue(bucket, out cached)) return cached;
                root = mRoot;
            }
            if (root == null) throw new DirectoryNotFoundException("The CIRRUS archive folder is not resolved yet.");
            IStorageItem item = await root.TryGetItemAsync(bucket).AsTask(ct).ConfigureAwait(false);
            StorageFolder folder = item as StorageFolder;
            if (folder != null)
            {
                // Cached only if the root was not swapped while the lookup was awaited.
                lock (mLock) { if (root == mRoot) mBucketsByName[bucket] = folder; }
            }
            return folder;
        }

        /// <summary>
        /// A missing file gives null. The time is cut to whole seconds like the broker path, so
        /// stamps from both paths compare equal.
        /// </summary>
        private static CirrusFileStamp DirectStat( string path, string name )
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists) return null;
            return new CirrusFileStamp(name, info.Length, WholeSecondUtc(info.LastWriteTimeUtc));
        }

        private void DisableDirectStat( string reason )
        {
            // Only the call that flips the flag from 0 records its reason, so the first failure's
            // text is the one kept.
            if (Interlocked.Exchange(ref mDirectStatDisabled, 1) == 0)
            {
                lock (mLock) mDirectStatFailure = reason ?? string.Empty;
            }
        }

        internal static DateTime WholeSecondUtc( DateTimeOffset value )
        {
            return WholeSecondUtc(value.UtcDateTime);
        }

        /// <summary>
        /// SpecifyKind relabels the value without converting it, so a local-kind value is read as
        /// if it were already UTC. Example: 12:00:05.7 becomes 12:00:05.0.
        /// </summary>
        internal static DateTime WholeSecondUtc( DateTime utc )
        {
            long ticks = DateTime.SpecifyKind(utc, DateTimeKind.Utc).Ticks;
            return new DateTime(ticks - (ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        }

        private static long CheckedSize( ulong size )
        {
            // Sizes above long.MaxValue are rejected rather than wrapped to a negative number.
            if (size > long.MaxValue) throw new IOException("File size exceeds the supported range.");
            return (long)size;
        }
    }
}
