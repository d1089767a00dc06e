using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Diagnostic trail of the gallery's cloud fill: which cloud snapshot served a row, which rows
    /// were parked on a patient conflict, and how each catch-up sample was answered.
    /// </summary>
    internal static class GalleryCloudFillLog
    {
        private static long sLastSampleId;

        /// <summary>A new id tying the lines of one catch-up sample together.</summary>
        public static ulong NextSampleId()
        {
            return unchecked((ulong)Interlocked.Increment(ref sLastSampleId));
        }

        public static void ConflictParked(string key)
        {
            Write("conflict-parked key=" + (key ?? string.Empty));
        }

        public static void SnapshotServed(string cacheKey, bool snapshot, bool incomplete, bool? hasPhotos)
        {
            Write("snapshot-served key=" + (cacheKey ?? string.Empty)
                + " snapshot=" + (snapshot ? "1" : "0")
                + " incomplete=" + (incomplete ? "1" : "0")
                + " hasPhotos=" + (hasPhotos == null ? "?" : hasPhotos.Value ? "1" : "0"));
        }

        public static void Outcome(ulong sample, string target, string path, bool answered, long elapsedMs, string code,
            string evidence = null, string stage = null)
        {
            Write("outcome sample=" + sample.ToString(CultureInfo.InvariantCulture)
                + " target=" + (target ?? string.Empty)
                + " path=" + (path ?? string.Empty)
                + " answered=" + (answered ? "1" : "0")
                + " ms=" + elapsedMs.ToString(CultureInfo.InvariantCulture)
                + " code=" + (code ?? string.Empty)
                + (evidence == null ? string.Empty : " evidence=" + evidence)
                + (stage == null ? string.Empty : " stage=" + stage));
        }

        private static void Write(string line)
        {
            Debug.WriteLine("GalleryCloudFill " + line);
        }
    }
}
