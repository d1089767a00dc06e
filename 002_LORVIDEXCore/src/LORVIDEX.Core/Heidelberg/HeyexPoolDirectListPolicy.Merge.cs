using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>One child folder a direct pool listing returned: its name and its last-write stamp (UTC ticks).</summary>
    public interface IHeyexListedFolder
    {
        string Name { get; }
        long StampUtcTicks { get; }
    }

    public static partial class HeyexPoolDirectListPolicy
    {
        /// <summary>How recent a listed study folder's stamp must be to count as a study being written now.</summary>
        public static readonly TimeSpan DirectRecentStudyWindow = TimeSpan.FromHours(2);

        /// <summary>How recent a listed folder's stamp must be for its listing to go in the live queue.</summary>
        public static readonly TimeSpan DirectLiveWindow = TimeSpan.FromDays(7);

        /// <summary>
        /// Takes a direct listing of <paramref name="relativeFolder"/> (the pool root when null) into the pool walk's
        /// state: each child folder whose stamp changed is recorded and queued for listing (the live queue for a recent
        /// folder or one asked for first, else the history queue; a queued folder asked for live is promoted), and a
        /// recent study folder is remembered. Returns how many folders were queued.
        /// </summary>
        public static int Merge<T>(Dictionary<string, long> folderStamps, Dictionary<string, long> recentStudies,
            List<string> liveQueue, List<string> historyQueue, HashSet<string> queued, IEnumerable<T> listed,
            string relativeFolder, int serviceNowUnixSeconds, HashSet<string> liveFirst) where T : IHeyexListedFolder
        {
            if (listed == null)
            {
                return 0;
            }
            long nowUtcTicks = DateTimeOffset.FromUnixTimeSeconds(serviceNowUnixSeconds).UtcDateTime.Ticks;
            int depth = relativeFolder == null ? 1 : relativeFolder.Split('\\').Length + 1;
            int added = 0;
            foreach (T child in listed)
            {
                if (string.IsNullOrEmpty(child.Name))
                {
                    continue;
                }
                string folder = relativeFolder == null ? child.Name : relativeFolder + "\\" + child.Name;
                long known;
                if (folderStamps.TryGetValue(folder, out known) && known == child.StampUtcTicks && child.StampUtcTicks > 0)
                {
                    continue;
                }
                folderStamps[folder] = child.StampUtcTicks;
                if (depth == 3 && HeyexPoolDirectStatPolicy.IsRecent(child.StampUtcTicks, nowUtcTicks, DirectRecentStudyWindow))
                {
                    recentStudies[folder] = nowUtcTicks;
                }
                bool live = (liveFirst != null && liveFirst.Remove(folder))
                    || HeyexPoolDirectStatPolicy.IsRecent(child.StampUtcTicks, nowUtcTicks, DirectLiveWindow);
                if (!queued.Add(folder))
                {
                    if (live && historyQueue.Remove(folder))
                    {
                        liveQueue.Add(folder);
                    }
                    continue;
                }
                (live ? liveQueue : historyQueue).Add(folder);
                added++;
            }
            return added;
        }
    }

    /// <summary>The pool folders whose direct listing was asked for, kept so the walk can say how many are resting.</summary>
    public static class HeyexPoolConfirmedList
    {
        /// <summary>At most this many folders are kept; a full list starts again.</summary>
        public const int Capacity = 4096;

        public static void Note(ISet<string> confirmed, string relativeFolder)
        {
            if (confirmed == null || string.IsNullOrEmpty(relativeFolder))
            {
                return;
            }
            if (confirmed.Count >= Capacity && !confirmed.Contains(relativeFolder))
            {
                confirmed.Clear();
            }
            confirmed.Add(relativeFolder);
        }
    }

    /// <summary>Which HEYEX product a root was set up as; the direct pool listing is for HEYEX 2's ImagePool only.</summary>
    public static class HeyexProductClaim
    {
        /// <summary>The claim of a root set up as HEYEX 2's ImagePool.</summary>
        public const string ImagePool = "ImagePool";

        public static bool Holds(string claim)
        {
            return string.Equals((claim ?? string.Empty).Trim(), ImagePool, StringComparison.OrdinalIgnoreCase);
        }
    }
}
