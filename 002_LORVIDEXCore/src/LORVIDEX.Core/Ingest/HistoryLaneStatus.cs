/*
 * Holds a thread-safe count of saved items and turns pause conditions into one reason and its
 * status sentence. Also decides whether a source counts as active today, and orders history work
 * so that each patient's items stay together, with groups ranked by each patient's newest capture.
 * GroupOf turns a patient key into a fixed 64-bit number.
 */
using System;
using System.Threading;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>What the two DradeZa lanes are doing, for the main window's status.</summary>
    public sealed class HistoryLaneStatus
    {
        private long mSaved;

        public long Saved => Interlocked.Read(ref mSaved);

        public void NoteSaved() => Interlocked.Increment(ref mSaved);

        /// <summary>
        /// None and any unlisted reason return an empty string, so the caller shows nothing.
        /// </summary>
        public static string PauseSentence(HistoryPauseReason reason)
        {
            switch (reason)
            {
                case HistoryPauseReason.LiveFirst: return "Paused while today's images save.";
                case HistoryPauseReason.Disk: return "Paused: this PC's drive is nearly full.";
                case HistoryPauseReason.Uploads: return "Paused: waiting for uploads to catch up.";
                case HistoryPauseReason.Offline: return "Paused: no internet connection.";
                case HistoryPauseReason.Update: return "Paused while DradeZa installs an update; carries on by itself.";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Same as the five-argument overload with no update waiting.
        /// </summary>
        public static HistoryPauseReason Reason(bool liveLaneBusy, bool diskPaused, bool heldForUploads, bool offline)
            => Reason(liveLaneBusy, diskPaused, heldForUploads, offline, false);

        /// <summary>
        /// Only one reason is returned, chosen by fixed priority: offline, then disk, then update,
        /// then the live lane, then uploads. For example, offline and a full disk together give
        /// Offline.
        /// </summary>
        public static HistoryPauseReason Reason(bool liveLaneBusy, bool diskPaused, bool heldForUploads, bool offline, bool updateWaiting)
        {
            if (offline) return HistoryPauseReason.Offline;
            if (diskPaused) return HistoryPauseReason.Disk;
            if (updateWaiting) return HistoryPauseReason.Update;
            if (liveLaneBusy) return HistoryPauseReason.LiveFirst;
            return heldForUploads ? HistoryPauseReason.Uploads : HistoryPauseReason.None;
        }
    }

    /// <summary>Whether a source's most recent image was taken today.</summary>
    public static class ActivityTodayRule
    {
        /// <summary>
        /// The last created image must be dated today. After that, a missing capture date or a live
        /// save here today is enough; otherwise the capture date must also be today or later. For
        /// example, created today but captured yesterday, with no live save here, is not today's
        /// activity.
        /// </summary>
        public static bool IsTodayActivity(DateTime? lastCreatedLocalDay, DateTime? lastCaptureLocalDay, DateTime todayLocal, bool savedLiveHereToday)
        {
            if (!lastCreatedLocalDay.HasValue || lastCreatedLocalDay.Value.Date != todayLocal.Date) return false;
            if (!lastCaptureLocalDay.HasValue || savedLiveHereToday) return true;
            return lastCaptureLocalDay.Value.Date >= todayLocal.Date;
        }
    }

    /// <summary>The order the history files are worked in.</summary>
    public static class HistoryOrder
    {
        /// <summary>
        /// Maps each patient key to its largest capture ticks, with a null key grouped under the
        /// empty string.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, long> LatestByPatient<T>(
            System.Collections.Generic.IEnumerable<T> all, Func<T, string> patientKey, Func<T, long> capturedTicks)
        {
            var latest = new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);
            foreach (T item in all ?? System.Linq.Enumerable.Empty<T>())
            {
                string key = KeyOf(patientKey(item));
                long ticks = capturedTicks(item);
                if (!latest.TryGetValue(key, out long known) || ticks > known) latest[key] = ticks;
            }
            return latest;
        }

        /// <summary>
        /// Sorts first by the group's latest ticks, taken from latestByPatient or from the item's
        /// own ticks when its patient is missing from the map. It then sorts by patient key, so
        /// groups with the same latest time stay apart, and finally by the item's own ticks. Every
        /// level flips direction with newestFirst. Example: A has captures 100 and 300, B has 200;
        /// newest first gives A300, A100, B200.
        /// </summary>
        public static System.Linq.IOrderedEnumerable<T> ByPatient<T>(
            System.Collections.Generic.IEnumerable<T> items, Func<T, string> patientKey, Func<T, long> capturedTicks,
            System.Collections.Generic.IReadOnlyDictionary<string, long> latestByPatient, bool newestFirst)
        {
            Func<T, long> groupTicks = item =>
                latestByPatient != null
                && latestByPatient.TryGetValue(KeyOf(patientKey(item)), out long ticks) ? ticks : capturedTicks(item);
            Func<T, string> key = item => KeyOf(patientKey(item));
            System.Collections.Generic.IEnumerable<T> ordered = items ?? System.Linq.Enumerable.Empty<T>();
            return newestFirst
                ? System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderByDescending(ordered, groupTicks),
                    key, StringComparer.Ordinal), capturedTicks)
                : System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenByDescending(
                    System.Linq.Enumerable.OrderBy(ordered, groupTicks),
                    key, StringComparer.Ordinal), capturedTicks);
        }

        /// <summary>
        /// A 64-bit FNV-1a style hash over the key's UTF-16 chars, so the same key always maps to
        /// the same group. A null key hashes the same as the empty string.
        /// </summary>
        public static long GroupOf(string patientKey)
        {
            const ulong FnvOffset = 14695981039346656037UL;
            const ulong FnvPrime = 1099511628211UL;
            ulong hash = FnvOffset;
            string key = KeyOf(patientKey);
            for (int i = 0; i < key.Length; i++)
            {
                hash ^= key[i];
                hash *= FnvPrime;
            }
            // unchecked keeps all 64 bits, so a high hash value comes out negative.
            return unchecked((long)hash);
        }

        private static string KeyOf(string patientKey) => patientKey ?? string.Empty;
    }
}
