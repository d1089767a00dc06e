/*
 * Keeps a count of history files still waiting, which is safe to update from several threads. Each
 * listing sets the count, and it then moves down as files are worked and up as more are handed in.
 * A value of -1 means the count is not known. Every read and write uses Volatile or Interlocked,
 * so there is no lock.
 */
using System.Threading;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>How much history is still waiting for a place in the day's list.</summary>
    public sealed class HistoryBacklogEstimate
    {
        /// <summary>Backlog not known yet, so nothing decides off it.</summary>
        public const int Unknown = -1;

        private int mValue = Unknown;

        public int Value => Volatile.Read(ref mValue);

        public void OnListing(int historyFiles)
        {
            // A negative count from a listing is clamped to 0, so a completed listing never reads
            // as Unknown.
            Interlocked.Exchange(ref mValue, historyFiles < 0 ? 0 : historyFiles);
        }

        public void OnListingFailed()
        {
            Interlocked.Exchange(ref mValue, Unknown);
        }

        public void OnHistoryFileWorked()
        {
            // This compare-and-swap loop subtracts only while the count is positive, so it stops
            // at 0 and leaves Unknown (-1) alone. If another thread wrote first, the loop retries
            // with the value that thread wrote.
            int current = Volatile.Read(ref mValue);
            while (current > 0)
            {
                int witness = Interlocked.CompareExchange(ref mValue, current - 1, current);
                if (witness == current) return;
                current = witness;
            }
        }

        public void OnHistoryHandedIn(int files)
        {
            if (files <= 0) return;
            int current = Volatile.Read(ref mValue);
            // Files are added only to a known count (0 or more). While the count is Unknown,
            // handed-in files are dropped until a listing sets a base. For example, 4 waiting plus
            // 3 handed in gives 7.
            while (current >= 0)
            {
                int witness = Interlocked.CompareExchange(ref mValue, current + files, current);
                if (witness == current) return;
                current = witness;
            }
        }
    }
}
