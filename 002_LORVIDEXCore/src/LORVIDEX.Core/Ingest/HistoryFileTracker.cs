/*
 * Follows history files across repeated folder listings: which are being tried, how often a file
 * was still present after a try, and which have left or been set aside. A snapshot then reports
 * done, waiting and stuck counts. Callers mark a try with NoteTrying and report its outcome with
 * NoteStillThere, NoteTryThrew, NoteKept, NoteLeft or NoteSetAside. Each new listing goes to
 * OnListing, which counts tracked files that are no longer listed as done and resets the
 * per-listing tallies. All mutable state sits behind one lock, and HistoryFilesSnapshot carries a
 * read-only copy of it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>The history window's leftover-background state.</summary>
    public sealed class HistoryFilesSnapshot
    {
        /// <summary>
        /// Waiting of -1 means no listing has happened yet, which matches what Snapshot returns
        /// before the first OnListing.
        /// </summary>
        public static readonly HistoryFilesSnapshot Empty = new HistoryFilesSnapshot(0, -1, 0, null, 0, 0);

        public HistoryFilesSnapshot(long done, int waiting, int stuck, DateTime? stuckSinceUtc, long lastDoneUtcTicks, long setAside)
        {
            // Done, Stuck and SetAside clamp negatives to 0, while Waiting is kept as given so
            // that -1 can still mean no listing.
            Done = done < 0 ? 0 : done;
            Waiting = waiting;
            Stuck = stuck < 0 ? 0 : stuck;
            StuckSinceUtc = stuckSinceUtc;
            LastDoneUtcTicks = lastDoneUtcTicks;
            SetAside = setAside < 0 ? 0 : setAside;
        }

        public long Done { get; }
        public int Waiting { get; }
        public int Stuck { get; }
        public DateTime? StuckSinceUtc { get; }
        public long LastDoneUtcTicks { get; }
        public long SetAside { get; }
    }

    /// <summary>The history leftover background and the File status list.</summary>
    public sealed class HistoryFileTracker
    {
        /// <summary>How long a history file can just be waiting before it counts as failing on it.</summary>
        public static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(10);

        /// <summary>
        /// A file turns stuck only when it has been found still present on at least this many tries
        /// and StuckAfter has also passed since its first try.
        /// </summary>
        public const int StuckTries = 3;

        private static readonly string[] ImageOrReportTypes =
        {
            ".dcm", ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".pdf", ".prn", ".jps", ".avi", ".mp4",
        };

        /// <summary>
        /// Per-file record kept from the first try until the file drops out of a listing or is
        /// settled. Stuck is set once, and at that point the file is counted in mStuck.
        /// </summary>
        private sealed class Entry
        {
            public int Tries;
            public long FirstTryUtcTicks;
            public long ArrivedUtcTicks;
            public bool Stuck;
        }

        private readonly object mLock = new object();
        private readonly Dictionary<string, Entry> mTried = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys left or set aside since the last listing. The set stops Settle from counting a file
        /// twice in one span and stops OnListing from counting it again.
        /// </summary>
        private readonly HashSet<string> mSettledSinceListing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys whose try has started but whose outcome has not been reported yet.
        /// </summary>
        private readonly HashSet<string> mTrying = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set to -1 until the first OnListing and afterwards to the size of the last listing,
        /// which is the base for Waiting.
        /// </summary>
        private int mListed = -1;
        private long mDone;
        private long mSetAside;
        private long mLastDoneUtcTicks;
        private int mHandedSinceListing;
        private int mLeftSinceListing;
        private int mStuck;
        /// <summary>
        /// Arrival ticks of the oldest stuck file, or 0 when no file is stuck.
        /// </summary>
        private long mOldestStuckArrivedUtcTicks;

        public static bool IsCameraManagerFile(string name) =>
            !string.IsNullOrEmpty(name)
            && (name.EndsWith(".canon", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".nikon", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Path.GetExtension includes the dot, so a name with no extension gives an empty string
        /// and matches nothing. Case is ignored, so "SCAN.DCM" matches.
        /// </summary>
        public static bool IsImageOrReport(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string ext = Path.GetExtension(name);
            foreach (string wanted in ImageOrReportTypes)
                if (string.Equals(ext, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public void NoteTrying(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (mLock) mTrying.Add(key);
        }

        public void NoteLeft(string key, DateTimeOffset utcNow) => Settle(key, utcNow, setAside: false);

        public void NoteSetAside(string key, DateTimeOffset utcNow) => Settle(key, utcNow, setAside: true);

        /// <summary>
        /// Records a try that left the file in place and returns true only on the call that first
        /// marks it stuck. Example: first try at 0 min, third try at 4 min returns false because 10
        /// minutes haven't passed. A fourth try at 11 min marks the file stuck and returns true,
        /// and every later call returns false.
        /// </summary>
        public bool NoteStillThere(string key, long arrivedUtcTicks, DateTimeOffset utcNow)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (mLock)
            {
                mTrying.Remove(key);
                if (!mTried.TryGetValue(key, out Entry entry))
                    mTried[key] = entry = new Entry { FirstTryUtcTicks = utcNow.UtcTicks, ArrivedUtcTicks = arrivedUtcTicks };
                // If the clock has moved back, the first-try time is pulled earlier, so the
                // 10-minute span runs from the earliest time seen.
                if (utcNow.UtcTicks < entry.FirstTryUtcTicks) entry.FirstTryUtcTicks = utcNow.UtcTicks;
                entry.Tries++;
                if (entry.Stuck || entry.Tries < StuckTries
                    || utcNow.UtcTicks - entry.FirstTryUtcTicks < StuckAfter.Ticks)
                    return false;
                entry.Stuck = true;
                mStuck++;
                // Keeps the oldest arrival among stuck files, where 0 means none has been recorded
                // yet.
                if (mOldestStuckArrivedUtcTicks == 0 || entry.ArrivedUtcTicks < mOldestStuckArrivedUtcTicks)
                    mOldestStuckArrivedUtcTicks = entry.ArrivedUtcTicks;
                return true;
            }
        }

        /// <summary>
        /// A throwing try is counted as a still-there try only if the file was marked as trying and
        /// has not been settled since the last listing. Otherwise the method returns false.
        /// </summary>
        public bool NoteTryThrew(string key, long arrivedUtcTicks, DateTimeOffset utcNow)
        {
            if (string.IsNullOrEmpty(key)) return false;
            lock (mLock)
            {
                if (!mTrying.Contains(key) || mSettledSinceListing.Contains(key)) return false;
            }
            return NoteStillThere(key, arrivedUtcTicks, utcNow);
        }

        /// <summary>
        /// Ends the try without counting it toward stuck. An entry is created only if none exists,
        /// so the tries and first-try time of an existing entry are kept.
        /// </summary>
        public void NoteKept(string key, long arrivedUtcTicks, DateTimeOffset utcNow)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (mLock)
            {
                mTrying.Remove(key);
                if (!mTried.ContainsKey(key))
                    mTried[key] = new Entry { FirstTryUtcTicks = utcNow.UtcTicks, ArrivedUtcTicks = arrivedUtcTicks };
            }
        }

        /// <summary>
        /// Handed-in files are ignored before the first listing, because Waiting has no base until
        /// then. Each listing resets this tally.
        /// </summary>
        public void OnHandedIn(int files)
        {
            if (files <= 0) return;
            lock (mLock)
            {
                if (mListed < 0) return;
                mHandedSinceListing += files;
            }
        }

        /// <summary>
        /// Each tracked or trying file missing from the new listing adds one to Done, unless it was
        /// already settled since the last listing. Example: tried {a,b}, trying {c}, new listing
        /// {b}. Then a and c add 2 to Done, b stays tracked, and Waiting's base becomes 1.
        /// </summary>
        public void OnListing(ICollection<string> historyKeys, DateTimeOffset utcNow)
        {
            // A null list is treated as empty, so every tracked file counts as done.
            var found = new HashSet<string>(historyKeys ?? new string[0], StringComparer.OrdinalIgnoreCase);
            lock (mLock)
            {
                bool recomputeOldestStuck = false;
                if (mTried.Count > 0)
                {
                    // Keys are collected first because the dictionary can't be changed while it is
                    // being enumerated.
                    var gone = new List<string>();
                    foreach (KeyValuePair<string, Entry> tried in mTried)
                        if (!found.Contains(tried.Key)) gone.Add(tried.Key);
                    foreach (string key in gone)
                    {
                        Entry entry = mTried[key];
                        mTried.Remove(key);
                        // Dropping the key from mTrying here stops the loop below from counting
                        // the same file a second time.
                        mTrying.Remove(key);
                        mDone++;
                        mLastDoneUtcTicks = utcNow.UtcTicks;
                        if (entry.Stuck)
                        {
                            mStuck--;
                            recomputeOldestStuck = true;
                        }
                    }
                }
                if (recomputeOldestStuck) RecomputeOldestStuck();
                foreach (string key in mTrying)
                    if (!found.Contains(key) && !mSettledSinceListing.Contains(key))
                    {
                        mDone++;
                        mLastDoneUtcTicks = utcNow.UtcTicks;
                    }
                // Trying state does not carry over into the next listing; files still listed begin
                // fresh tries.
                mTrying.Clear();
                mListed = found.Count;
                mHandedSinceListing = 0;
                mLeftSinceListing = 0;
                mSettledSinceListing.Clear();
            }
        }

        public HistoryFilesSnapshot Snapshot()
        {
            lock (mLock)
            {
                // Waiting is listed + handed in − left − stuck, with a floor of 0. For example, 20
                // listed, 5 handed in, 3 left and 2 stuck gives 20.
                int waiting = mListed < 0 ? -1 : Math.Max(0, mListed + mHandedSinceListing - mLeftSinceListing - mStuck);
                DateTime? since = mStuck > 0 && mOldestStuckArrivedUtcTicks > 0
                    ? new DateTime(mOldestStuckArrivedUtcTicks, DateTimeKind.Utc)
                    : null;
                return new HistoryFilesSnapshot(mDone, waiting, mStuck, since, mLastDoneUtcTicks, mSetAside);
            }
        }

        /// <summary>
        /// Counts a file's departure at most once per listing span. The call does nothing if the
        /// file was never tried or trying, or was already settled since the listing. Set-aside
        /// files add to SetAside and leave Done and its timestamp alone.
        /// </summary>
        private void Settle(string key, DateTimeOffset utcNow, bool setAside)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (mLock)
            {
                bool hadTried = mTried.TryGetValue(key, out Entry entry);
                if (!hadTried && !mTrying.Contains(key)) return;
                if (!mSettledSinceListing.Add(key)) return;
                mTrying.Remove(key);
                if (hadTried)
                {
                    mTried.Remove(key);
                    if (entry.Stuck)
                    {
                        mStuck--;
                        RecomputeOldestStuck();
                    }
                }
                mLeftSinceListing++;
                if (setAside) { mSetAside++; return; }
                mDone++;
                mLastDoneUtcTicks = utcNow.UtcTicks;
            }
        }

        /// <summary>
        /// Scans every tracked entry, because once the oldest stuck file is removed nothing else
        /// records which one is next oldest.
        /// </summary>
        private void RecomputeOldestStuck()
        {
            long oldest = 0;
            foreach (Entry entry in mTried.Values)
                if (entry.Stuck && (oldest == 0 || entry.ArrivedUtcTicks < oldest)) oldest = entry.ArrivedUtcTicks;
            mOldestStuckArrivedUtcTicks = oldest;
        }
    }
}
