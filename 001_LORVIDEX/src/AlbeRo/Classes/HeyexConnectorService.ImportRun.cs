using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    /// <summary>The series a settings-page import asks for: read from the index as it is now.</summary>
    public sealed class HeyexScanSet
    {
        internal HeyexScanSet(List<HeyexSeriesIndexEntry> entries)
        {
            Entries = entries ?? new List<HeyexSeriesIndexEntry>();
        }

        public List<HeyexSeriesIndexEntry> Entries { get; }
    }

    /// <summary>A scan whose buffer count changed while it was watched: the folder it lives in, and when it changed.</summary>
    public sealed class HeyexDynamicStream
    {
        public int Sid { get; internal set; }
        public string FolderPath { get; internal set; }
        public int Generation { get; internal set; }
    }

    /// <summary>
    /// What the settings page's HEYEX import reads of the connector: the series as indexed now, their settle state, the
    /// holds it puts on scans still being written, and the buffer counts it saw change while it watched them.
    /// </summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>How recently a scan must have started to count as started "minutes ago".</summary>
        private static readonly TimeSpan RecentlyStartedWindow = TimeSpan.FromMinutes(15);

        private readonly Dictionary<int, ObservedScan> mObservedScans = new Dictionary<int, ObservedScan>();
        private int mObservedGeneration;

        private sealed class ObservedScan
        {
            internal int BufImg;
            internal long SdbSizeBytes;
            internal long SdbLastWriteUtcTicks;
            internal int Generation;
            internal string FolderPath;
        }

        /// <summary>What went wrong with the last settings-page import as a whole (None when it ran).</summary>
        public HeyexImportFailure LastImportFailure { get; internal set; }

        /// <summary>True while a poll pass runs with scans on hold: the held scans are being looked at again right now.</summary>
        public bool IsCandidateHeldRun
        {
            get { return Volatile.Read(ref mPollInFlight) != 0 && !mHeldNow.IsEmpty; }
        }

        /// <summary>The indexed series whose sid passes the filter.</summary>
        public HeyexScanSet EnumerateScans(Func<int, bool> sidFilter)
        {
            lock (mStateLock)
            {
                return new HeyexScanSet(mIndex == null
                    ? new List<HeyexSeriesIndexEntry>()
                    : mIndex.Entries.Where(e => e != null && (sidFilter == null || sidFilter(e.Sid))).ToList());
            }
        }

        /// <summary>The scan's settle state as the connector last found it (Ready when it holds none).</summary>
        public HeyexSettleState ProbeScan(HeyexSeriesIndexEntry entry)
        {
            HeyexSettleState state;
            return entry != null && mHeldNow.TryGetValue(entry.Sid, out state) ? state : HeyexSettleState.Ready;
        }

        /// <summary>
        /// Holds a scan until its time stamps settle; a scan whose buffers are not counted waits for its content instead.
        /// The connector's own settle check releases it.
        /// </summary>
        public void HoldForTimestampWindow(int sid, bool uncounted)
        {
            if (sid > 0)
            {
                mHeldNow[sid] = uncounted ? HeyexSettleState.WaitingForContent : HeyexSettleState.WaitingForSizeStable;
            }
        }

        public void HoldForTimestampWindow(HeyexSeriesIndexEntry entry, bool uncounted)
        {
            if (entry != null)
            {
                HoldForTimestampWindow(entry.Sid, uncounted);
            }
        }

        /// <summary>Holds a scan until its size is stable (the connector's settle check releases it).</summary>
        public void HoldForSettle(HeyexSeriesIndexEntry entry)
        {
            if (entry != null && entry.Sid > 0)
            {
                mHeldNow[entry.Sid] = HeyexSettleState.WaitingForSizeStable;
            }
        }

        /// <summary>Records the scan's buffer count and data stamp as seen now; a change moves it to a new generation.</summary>
        public void RememberObservedBufferCount(HeyexSeriesIndexEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            lock (mObservedScans)
            {
                ObservedScan seen;
                bool changed = !mObservedScans.TryGetValue(entry.Sid, out seen)
                    || seen.BufImg != entry.BufImg || seen.SdbSizeBytes != entry.SdbSizeBytes || seen.SdbLastWriteUtcTicks != entry.SdbLastWriteUtcTicks;
                if (!changed)
                {
                    return;
                }
                mObservedScans[entry.Sid] = new ObservedScan
                {
                    BufImg = entry.BufImg,
                    SdbSizeBytes = entry.SdbSizeBytes,
                    SdbLastWriteUtcTicks = entry.SdbLastWriteUtcTicks,
                    Generation = ++mObservedGeneration,
                    FolderPath = entry.FolderPath
                };
            }
        }

        /// <summary>The generation the scan's buffer count was last seen at; 0 when it was never watched.</summary>
        public int DynamicGenerationBaseline(HeyexSeriesIndexEntry entry)
        {
            lock (mObservedScans)
            {
                ObservedScan seen;
                return entry != null && mObservedScans.TryGetValue(entry.Sid, out seen) ? seen.Generation : 0;
            }
        }

        /// <summary>The watched scans whose buffer count changed after generation <paramref name="after"/>, up to <paramref name="upTo"/>.</summary>
        public List<HeyexDynamicStream> DynamicStreamsAfter(int after, int upTo)
        {
            lock (mObservedScans)
            {
                return mObservedScans
                    .Where(pair => pair.Value.Generation > after && pair.Value.Generation <= upTo)
                    .Select(pair => new HeyexDynamicStream { Sid = pair.Key, FolderPath = pair.Value.FolderPath, Generation = pair.Value.Generation })
                    .ToList();
            }
        }

        /// <summary>
        /// The scan, settled, when nothing about it changed while it was watched (no changed streams, and its buffer
        /// count and data stamp are those last seen); null while it is still changing or was never watched.
        /// </summary>
        public HeyexSeriesIndexEntry SettleIfBufferCountReached(HeyexSeriesIndexEntry entry, List<HeyexDynamicStream> changedStreams)
        {
            if (entry == null || (changedStreams != null && changedStreams.Count > 0))
            {
                return null;
            }
            lock (mObservedScans)
            {
                ObservedScan seen;
                if (!mObservedScans.TryGetValue(entry.Sid, out seen)
                    || seen.BufImg != entry.BufImg || seen.SdbSizeBytes != entry.SdbSizeBytes || seen.SdbLastWriteUtcTicks != entry.SdbLastWriteUtcTicks)
                {
                    return null;
                }
            }
            HeyexSettleState removed;
            mHeldNow.TryRemove(entry.Sid, out removed);
            return entry;
        }

        /// <summary>True when a scan started (its exam time) within the last few minutes.</summary>
        public static bool IsRecentlyStarted(long startUtcTicks)
        {
            if (startUtcTicks <= 0)
            {
                return false;
            }
            long age = DateTime.UtcNow.Ticks - startUtcTicks;
            return age >= 0 && age <= RecentlyStartedWindow.Ticks;
        }

        /// <summary>True when every one of the scans started within the last few minutes.</summary>
        public static bool AllRecentlyStarted(IEnumerable<long> startUtcTicks)
        {
            return startUtcTicks != null && startUtcTicks.All(IsRecentlyStarted);
        }

        /// <summary>Searches the network for the HEYEX server (the whole network, not only by name), saying how far it got.</summary>
        internal HeyexServerFindResult FindServer(Util.HeyexServerFindProgress progress, CancellationTokenSource cancel)
        {
            progress?.Invoke(new HeyexServerFindStep { Sentence = "Searching your network for the HEYEX server…" });
            HeyexServerFindResult result = HeyexServerFinder.FindAsync(true, cancel == null ? CancellationToken.None : cancel.Token).GetAwaiter().GetResult();
            progress?.Invoke(new HeyexServerFindStep { Sentence = result?.Sentence });
            return result;
        }
    }
}
