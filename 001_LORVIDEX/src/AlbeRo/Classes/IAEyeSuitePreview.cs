/*
 * Immutable outcomes for writing preview files back to the host: one per file, a running count,
 * and a run summary, each fixed by an internal constructor.
 */
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// One file written back to the host, with the sentence it should be talked with.
    /// </summary>
    public sealed class EyeSuitePreviewOutcome
    {
        internal EyeSuitePreviewOutcome(StorageFile file, string sentence)
        {
            File = file;
            // A null sentence becomes empty, so callers can use Sentence without a null check.
            Sentence = sentence ?? string.Empty;
        }

        /// <summary>
        /// Success depends only on a file being present; the sentence plays no part.
        /// </summary>
        public bool Ok => File != null;

        public StorageFile File { get; }

        public string Sentence { get; }
    }

    public sealed partial class EyeSuitePreviewProgress
    {
        /// <summary>
        /// Counts are stored unchecked, so made plus notMade is not forced to stay within total.
        /// </summary>
        internal EyeSuitePreviewProgress(int made, int notMade, int total)
        {
            Made = made;
            NotMade = notMade;
            Total = total;
        }

        public int Made { get; }

        public int NotMade { get; }

        public int Total { get; }
    }

    public sealed class EyeSuitePreviewRunResult
    {
        internal EyeSuitePreviewRunResult(bool finished, int made, int notMade, int total, string sentence)
        {
            Finished = finished;
            Made = made;
            NotMade = notMade;
            Total = total;
            // A null sentence becomes empty here too.
            Sentence = sentence ?? string.Empty;
        }

        public bool Finished { get; }

        public int Made { get; }

        public int NotMade { get; }

        public int Total { get; }

        public string Sentence { get; }
    }
}
