using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>One decoder sidecar (.json/.bin) found in a lane folder.</summary>
    public sealed class CirrusSidecarFile
    {
        public CirrusSidecarFile(string folder, string name, long bytes, DateTime modifiedUtc)
        {
            Folder = folder;
            Name = name;
            Bytes = bytes;
            ModifiedUtc = modifiedUtc;
        }

        public string Folder { get; }
        public string Name { get; }
        public long Bytes { get; }
        public DateTime ModifiedUtc { get; }
    }

    /// <summary>
    /// The backstop sweep of decoder sidecars left in the lane folders: when it is due, and which
    /// files go (everything past the age limit, then the oldest until the lane fits its byte cap).
    /// </summary>
    public static class CirrusSidecarSweep
    {
        /// <summary>Sidecars older than this are always removed.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

        /// <summary>How often a completed sweep runs again.</summary>
        public static readonly TimeSpan Cadence = TimeSpan.FromHours(6);

        /// <summary>How soon a sweep that stood aside or stopped early is tried again.</summary>
        public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(30);

        public static bool IsDue(long lastSweepUtcTicks, long nowUtcTicks)
        {
            return lastSweepUtcTicks <= 0 || nowUtcTicks < lastSweepUtcTicks || nowUtcTicks - lastSweepUtcTicks >= Cadence.Ticks;
        }

        /// <summary>The stamp to keep after a sweep: now when it ran through, else one that comes due after <see cref="RetryAfter"/>.</summary>
        public static long StampAfter(long nowUtcTicks, bool ran)
        {
            return ran ? nowUtcTicks : nowUtcTicks - Cadence.Ticks + RetryAfter.Ticks;
        }

        public static void Measure(IEnumerable<CirrusSidecarFile> files, out int count, out long bytes)
        {
            count = 0;
            bytes = 0L;
            foreach (CirrusSidecarFile file in files ?? Enumerable.Empty<CirrusSidecarFile>())
            {
                if (file == null) continue;
                count++;
                bytes += Math.Max(0L, file.Bytes);
            }
        }

        /// <summary>Oldest first: every file past <paramref name="maxAge"/>, then more until the rest is within <paramref name="maxBytes"/>.</summary>
        public static List<CirrusSidecarFile> ChooseDeletions(IEnumerable<CirrusSidecarFile> files, DateTime nowUtc, TimeSpan maxAge, long maxBytes)
        {
            List<CirrusSidecarFile> ordered = (files ?? Enumerable.Empty<CirrusSidecarFile>()).Where(f => f != null)
                .OrderBy(f => f.ModifiedUtc).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            long remaining = ordered.Sum(f => Math.Max(0L, f.Bytes));
            List<CirrusSidecarFile> chosen = new List<CirrusSidecarFile>();
            foreach (CirrusSidecarFile file in ordered)
            {
                bool tooOld = nowUtc - file.ModifiedUtc > maxAge;
                bool overCap = maxBytes > 0 && remaining > maxBytes;
                if (!tooOld && !overCap) break;
                chosen.Add(file);
                remaining -= Math.Max(0L, file.Bytes);
            }
            return chosen;
        }
    }
}
