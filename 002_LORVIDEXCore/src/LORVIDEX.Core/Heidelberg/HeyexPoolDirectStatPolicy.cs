using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One lookup's recorded result (TB-ING.11): the folder read, the last-write stamp (UTC ticks) the
    /// native lookup returned, and the native error when the lookup failed. Only a real
    /// stamp-and-no-error value is a read.
    /// </summary>
    public struct HeyexDirectStamp
    {
        public HeyexDirectStamp(string folder, long stamp, int error)
        {
            Folder = folder;
            Stamp = stamp;
            Error = error;
        }

        public string Folder { get; }

        /// <summary>The folder's last-write stamp as .NET UTC ticks; 0 when none was read.</summary>
        public long Stamp { get; }

        /// <summary>The native error of a failed lookup; 0 when the lookup succeeded.</summary>
        public int Error { get; }

        /// <summary>True for a real stamp read, the only case a skip decision may conclude from.</summary>
        public bool Read => Stamp > 0 && Error == 0;
    }

    /// <summary>
    /// The result of classifying one native sweep (TB-ING.11): what to relist, which folders left the
    /// index, and whether the whole sweep is refused.
    /// </summary>
    public sealed class HeyexPoolDirectStatDecision
    {
        /// <summary>True when the sweep carries no usable information at all; nothing is decided from it.</summary>
        public bool Refused { get; set; }

        /// <summary>
        /// The native error the sweep is refused for: the active pool's refusal, or the consensus error
        /// when every foreign-folder read refused alike, or 0 when not refused (TB-ING.14).
        /// </summary>
        public int RefusalError { get; set; }

        /// <summary>Session folders whose stamps answered (visibility only).</summary>
        public int ReadCount { get; set; }

        /// <summary>Lookups that failed in any way (health visibility).</summary>
        public int FailedCount { get; set; }

        /// <summary>Live pools whose stamp moved since the previous sweep: their children still need listing.</summary>
        public List<HeyexDirectStamp> MovedPools { get; } = new List<HeyexDirectStamp>();

        /// <summary>Every live pool's current stamp, to store as the new pool stamps when the sweep is accepted.</summary>
        public List<HeyexDirectStamp> PoolStamps { get; } = new List<HeyexDirectStamp>();

        /// <summary>Session folders whose stamp moved since they were indexed: re-check them.</summary>
        public List<HeyexDirectStamp> Changed { get; } = new List<HeyexDirectStamp>();

        /// <summary>Session folders whose stamps answered but were not indexed yet: index them.</summary>
        public List<HeyexDirectStamp> Baselined { get; } = new List<HeyexDirectStamp>();

        /// <summary>Folders that answered a real absence: remove them.</summary>
        public List<string> Vanished { get; } = new List<string>();
    }

    /// <summary>
    /// The whole-index decision policy over per-folder native last-write stamp lookups (TB-ING.11),
    /// LORVIDEX.Core so it is testable without the kernel or a live process: pacing and rest constants,
    /// the native error codes, and the classification of one sweep's lookups.
    /// </summary>
    public static class HeyexPoolDirectStatPolicy
    {
        /// <summary>Native lookups in flight at once.</summary>
        public const int Parallelism = 1;

        public const int ReadGapEvery = 25;

        /// <summary>TB-ING.14/15: consecutive native failures with no read between them that stop the sweep.</summary>
        public const int ConsecutiveFailuresToStop = 24;

        /// <summary>Older pools checked for changed sessions each sweep (TB-ING.12).</summary>
        public const int OlderPoolsPerSweep = 100;

        /// <summary>Session folders of the active pool checked each sweep.</summary>
        public const int ActivePoolPerSweep = 2500;

        /// <summary>ERROR_FILE_NOT_FOUND.</summary>
        public const int ErrorFileNotFound = 2;

        /// <summary>ERROR_PATH_NOT_FOUND.</summary>
        public const int ErrorPathNotFound = 3;

        /// <summary>ERROR_ACCESS_DENIED.</summary>
        public const int ErrorAccessDenied = 5;

        public const int ErrorRouteUnavailable = -1;

        public const int ErrorUnknown = -2;

        public const int ErrorNoStamp = -3;

        public const int ErrorNoPath = -4;

        /// <summary>Multiple of a sweep's own duration to rest before the next sweep.</summary>
        public const int PaceFactor = 4;

        /// <summary>Pause between paced native lookups.</summary>
        public static readonly TimeSpan ReadGap = TimeSpan.FromMilliseconds(15);

        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

        /// <summary>Longest the sweep keeps retrying a failing lookup before stopping.</summary>
        public static readonly TimeSpan AbandonAfter = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Standard rest after a failure that is neither absence nor a refusal.
        /// </summary>
        public static readonly TimeSpan AbortRest = TimeSpan.FromMinutes(2);

        /// <summary>
        /// TB-ING.16 ceiling on the age of any stamp the index serves.
        /// </summary>
        public static readonly TimeSpan StatPhaseCeiling = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Rest when a lookup hit a writer refusal.
        /// </summary>
        public static readonly TimeSpan RetryAfterRefusal = TimeSpan.FromMinutes(10);

        /// <summary>Cadence of the refusal and tripwire reports that may repeat across outages.</summary>
        public static readonly TimeSpan RefusalReportInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// Whether a lookup error counts toward stopping the sweep: reads, absence, access denied and
        /// a missing path do not; every other error does.
        /// </summary>
        public static bool CountsTowardAbort(int error)
        {
            switch (error)
            {
                case 0: // read
                case ErrorFileNotFound: // folder vanished
                case ErrorPathNotFound: // folder vanished
                case ErrorAccessDenied: // writer holding it
                case ErrorNoPath:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True for a refusal-shaped error (TB-ING.14): access denied or an unavailable route.
        /// </summary>
        static bool IsRefusalError(int error)
        {
            return error == ErrorAccessDenied || error == ErrorRouteUnavailable;
        }

        static bool IsGoneError(int error)
        {
            return error == ErrorFileNotFound || error == ErrorPathNotFound;
        }

        /// <summary>
        /// The error a sweep is refused for (TB-ING.17), or 0: the active pool's refusal error when
        /// it refused; otherwise, when there are foreign folders, their common error if every one of
        /// them refused alike and none was read or vanished; otherwise, with no foreign folders, the
        /// active pool's error when its lookup failed for any reason other than absence.
        /// </summary>
        public static int RefusalErrorOf(string activePool, IReadOnlyList<HeyexDirectStamp> pools,
                                         IReadOnlyList<HeyexDirectStamp> folders)
        {
            HeyexDirectStamp? active = null;
            if (pools != null)
            {
                foreach (HeyexDirectStamp stamp in pools)
                {
                    if (string.IsNullOrEmpty(stamp.Folder)) continue;
                    if (string.Equals(stamp.Folder, activePool, StringComparison.OrdinalIgnoreCase))
                    {
                        active = stamp;
                        break;
                    }
                }
            }
            if (active.HasValue && IsRefusalError(active.Value.Error)) return active.Value.Error;

            int foreignCount = 0, refusedCount = 0, refusalError = 0;
            bool sameError = true;
            if (folders != null)
            {
                foreach (HeyexDirectStamp folder in folders)
                {
                    if (string.IsNullOrEmpty(folder.Folder)) continue;
                    foreignCount++;
                    if (folder.Read) return 0;
                    if (IsGoneError(folder.Error)) { sameError = false; continue; } // vanished mid-sweep
                    refusedCount++;
                    if (refusalError == 0) refusalError = folder.Error;
                    else if (refusalError != folder.Error) sameError = false;
                }
            }
            if (foreignCount > 0)
            {
                if (refusedCount == foreignCount && sameError && refusalError != 0) return refusalError;
                return 0;
            }
            if (active.HasValue && !active.Value.Read && !IsGoneError(active.Value.Error) && active.Value.Error != 0)
                return active.Value.Error;
            return 0;
        }

        /// <param name="pools">The pool lookups for this sweep, keyed by <see cref="HeyexDirectStamp.Folder"/>
        /// (just the pool, never "HIQ_PoolN\AcqN").</param>
        /// <param name="knownStamps">The folder stamps already recorded with each indexed session, keyed
        /// by <see cref="HeyexDirectStamp.Folder"/>.</param>
        /// <param name="folders">One lookup per watched session folder.</param>
        public static HeyexPoolDirectStatDecision Decide(string activePool,
                                               IReadOnlyDictionary<string, long> previousPoolStamps,
                                               IReadOnlyList<HeyexDirectStamp> pools,
                                               IReadOnlyDictionary<string, long> knownStamps,
                                               IReadOnlyList<HeyexDirectStamp> folders)
        {
            var decision = new HeyexPoolDirectStatDecision();

            int refusalError = RefusalErrorOf(activePool, pools, folders);
            if (refusalError != 0)
            {
                decision.Refused = true;
                decision.RefusalError = refusalError;
                decision.FailedCount = folders == null ? 0 : folders.Count;
                return decision;
            }

            if (pools != null)
            {
                foreach (HeyexDirectStamp stamp in pools)
                {
                    if (string.IsNullOrEmpty(stamp.Folder) || !stamp.Read) continue;
                    // Only a previously seen, different value marks the move; a pool with no previous
                    // stamp is a cold store and its first stamp is simply recorded.
                    if (previousPoolStamps != null
                        && previousPoolStamps.TryGetValue(stamp.Folder, out long previous)
                        && previous > 0 && previous != stamp.Stamp)
                        decision.MovedPools.Add(stamp);
                    decision.PoolStamps.Add(stamp);
                }
            }

            if (folders == null) return decision;

            foreach (HeyexDirectStamp folder in folders)
            {
                if (string.IsNullOrEmpty(folder.Folder)) continue;

                if (!folder.Read)
                {
                    decision.FailedCount++;
                    if (IsGoneError(folder.Error))
                    {
                        decision.Vanished.Add(folder.Folder);
                    }
                    continue;
                }

                decision.ReadCount++;
                if (knownStamps == null || !knownStamps.TryGetValue(folder.Folder, out long known) || known <= 0)
                {
                    // A folder nothing has indexed yet, or one whose recorded stamp was lost:
                    // either way it gets a baseline stamp.
                    decision.Baselined.Add(folder);
                }
                else if (known != folder.Stamp)
                {
                    decision.Changed.Add(folder);
                }
            }
            return decision;
        }

        /// <summary>
        /// TB-ING.15: whether a folder's last-write stamp is recent enough to describe a live session.
        /// </summary>
        public static bool IsRecent(long stamp, long nowUtcTicks, TimeSpan liveWindow)
        {
            return stamp > 0 && nowUtcTicks - stamp <= liveWindow.Ticks;
        }

        /// <summary>
        /// True when a folder's stamp is recent, or when the parent listing shows it live and no
        /// stamp was read for it.
        /// </summary>
        public static bool IsLiveWork(bool parentListedLive, long stamp, long nowUtcTicks, TimeSpan liveWindow)
        {
            if (IsRecent(stamp, nowUtcTicks, liveWindow)) return true;
            return parentListedLive && stamp <= 0;
        }

        /// <summary>
        /// When the next sweep may start: the finish time plus <see cref="PaceFactor"/> times the
        /// sweep's duration; the finish time itself when the duration is not positive.
        /// </summary>
        public static long NextSweepUtcTicks(long finishedUtcTicks, long elapsedMs)
        {
            if (elapsedMs <= 0) return finishedUtcTicks;
            return finishedUtcTicks + TimeSpan.FromMilliseconds((double)elapsedMs * PaceFactor).Ticks;
        }
    }
}
