using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Diagnostics
{
    // A write-ahead trace of one suspension: begun at the moment of deferring, marked as the
    // work proceeds, and sealed when the deferral completes. A timeline still unsealed at the
    // next launch is exactly what did not finish, and the file itself says how far it had got.
    // The generation guard stops marks captured for an earlier run from writing into a newer
    // run's timeline.
    public sealed class SuspendTimeline
    {
        public const string FileName = "suspend-timeline.txt";
        public const string FinishedStep = "deferral completed";

        // File name reserved for an unfinished timeline that has already been reported. A file
        // of this name in the same directory is replaced when the next unfinished timeline is
        // taken.
        public const string ReportedFileName = "suspend-timeline.reported.txt";

        private const int MaxLines = 80;

        private readonly object mGate = new object();
        private readonly StringBuilder mText = new StringBuilder();
        private readonly Stopwatch mWatch = new Stopwatch();
        private readonly string mPath;
        private readonly Func<DateTimeOffset> mClock;
        private readonly Action<Action> mSchedule;
        private readonly object mWriteGate = new object();

        private int mGeneration;
        private bool mSealed = true;
        private bool mFinishRetried;
        private int mLines;

        // One latest-text writer rather than a thread per write: the flag is raised the instant a
        // request arrives, and the running pass reads the latest state again before it exits, so
        // anything changed mid-pass is still written.
        private int mWriteQueued;

        // The version rises with every change to the text; mWrittenVersion is the last version
        // known to be on disk.
        private int mVersion;
        private int mWrittenVersion;

        public SuspendTimeline(string folderPath, Func<DateTimeOffset> clock = null, Action<Action> schedule = null)
        {
            mPath = string.IsNullOrEmpty(folderPath) ? null : Path.Combine(folderPath, FileName);
            mClock = clock ?? (() => DateTimeOffset.Now);
            mSchedule = schedule ?? (work => Task.Run(work));
        }

        public string FilePath { get { return mPath; } }

        public void Begin(DateTimeOffset deadline, string detail)
        {
            try
            {
                DateTimeOffset now = mClock();

                lock (mGate)
                {
                    mGeneration++;
                    mSealed = false;
                    mFinishRetried = false;
                    mText.Clear();
                    mLines = 0;
                    mWatch.Restart();

                    mText.Append('[').Append(now.ToString("O", CultureInfo.InvariantCulture))
                        .Append("] suspend began; deadline in ")
                        .Append(FormatMs(deadline - now)).Append(" ms");
                    if (!string.IsNullOrEmpty(detail))
                    {
                        mText.Append("; ").Append(OneLine(detail));
                    }
                    mText.Append(Environment.NewLine);
                    mVersion++;
                }

                QueueWrite();
            }
            catch
            {
            }
        }

        public void Mark(string step)
        {
            Append(CurrentGeneration(), step, false);
        }

        public Action<string> Marker()
        {
            int generation = CurrentGeneration();
            return step => Append(generation, step, false);
        }

        public void Finish(string detail)
        {
            if (Append(CurrentGeneration(), string.IsNullOrEmpty(detail) ? FinishedStep : ("deferral completed; " + detail), true))
            {
                WriteFinish();
            }
        }

        // Writes the sealed timeline directly when the write gate can be taken within 50 ms;
        // otherwise, or when the write fails, it is left to the queued writer.
        private void WriteFinish()
        {
            bool held = false;
            try
            {
                Monitor.TryEnter(mWriteGate, 50, ref held);
                if (!held)
                {
                    QueueWrite();
                    return;
                }

                string text;
                int version;
                lock (mGate)
                {
                    if (mWrittenVersion == mVersion)
                    {
                        return;     // the keeper (or a sync write that beat us to the gate) has it
                    }
                    text = mText.ToString();
                    version = mVersion;
                }

                if (WriteFile(text))
                {
                    lock (mGate)
                    {
                        if (mWrittenVersion < version)
                        {
                            mWrittenVersion = version;
                        }
                    }
                    return;
                }

                QueueWrite();
                return;
            }
            catch
            {
                // Defensive: a lost disk write must not abort suspension's own completion.
            }
            finally
            {
                if (held)
                {
                    Monitor.Exit(mWriteGate);
                }
            }
        }

        public string Snapshot()
        {
            lock (mGate)
            {
                return mText.ToString();
            }
        }

        private int CurrentGeneration()
        {
            lock (mGate)
            {
                return mGeneration;
            }
        }

        private bool Append(int generation, string step, bool finish)
        {
            try
            {
                lock (mGate)
                {
                    // A bounded timeline: a few dozen steps already say what a suspension did.
                    // Finish is still taken at the bound, because a timeline that cannot seal is
                    // the same silent gap in another form.
                    if (generation != mGeneration || mSealed || (mLines >= MaxLines && !finish))
                    {
                        return false;
                    }

                    mLines++;
                    mText.Append('+').Append(FormatMs(mWatch.Elapsed)).Append(" ms ").Append(OneLine(step))
                        .Append(Environment.NewLine);
                    mVersion++;

                    if (finish)
                    {
                        mSealed = true;
                    }
                }

                if (!finish)
                {
                    QueueWrite();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Take the unfinished timeline left in <paramref name="folderPath"/> and move the file
        /// aside so it is reported once rather than every launch, or null when there is nothing to
        /// report: no file, a file too large, no text, or a timeline that sealed.
        /// </summary>
        public static string TakeUnfinished(string folderPath)
        {
            try
            {
                string path = Path.Combine(folderPath ?? string.Empty, FileName);
                if (!File.Exists(path) || new FileInfo(path).Length > 65536L)
                {
                    return null;
                }

                string text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text) || IsFinished(text))
                {
                    return null;
                }

                try
                {
                    string reported = Path.Combine(folderPath, ReportedFileName);
                    if (File.Exists(reported))
                    {
                        File.Delete(reported);
                    }
                    File.Move(path, reported);
                }
                catch
                {
                }

                return text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// At most one writer, and it chases the latest state to a fixed point. A request that
        /// lands while a pass works simply raises the flag for the pass's own exit to see —
        /// nothing is dropped, and no thread is created per request.
        /// </summary>
        private void QueueWrite()
        {
            if (Interlocked.Exchange(ref mWriteQueued, 1) == 1)
            {
                return;
            }

            try
            {
                mSchedule(WriteLatest);
            }
            catch
            {
                Interlocked.Exchange(ref mWriteQueued, 0);
            }
        }

        private void WriteLatest()
        {
            try
            {
                lock (mWriteGate)
                {
                    while (true)
                    {
                        string text;
                        int version;
                        lock (mGate)
                        {
                            if (mWrittenVersion == mVersion)
                            {
                                Interlocked.Exchange(ref mWriteQueued, 0);
                                return;
                            }
                            text = mText.ToString();
                            version = mVersion;
                        }

                        bool written = false;
                        for (int attempt = 0; attempt < 4 && !written; attempt++)
                        {
                            if (attempt > 0)
                            {
                                Thread.Sleep(15);
                            }
                            written = WriteFile(text);
                        }

                        bool retry = false;
                        lock (mGate)
                        {
                            if (!written)
                            {
                                Interlocked.Exchange(ref mWriteQueued, 0);

                                // A sealed timeline that changed while the failed write was at
                                // the disk is retried once more.
                                retry = mSealed && version != mVersion && !mFinishRetried;
                                if (retry)
                                {
                                    mFinishRetried = true;
                                }
                            }
                            else
                            {
                                mWrittenVersion = version;
                            }
                        }

                        // A sealed timeline that failed tries once more, off the locked hold.
                        if (!written)
                        {
                            if (retry)
                            {
                                QueueWrite();
                            }
                            return;
                        }
                        // written: loop and chase anything that changed while we were at the disk.
                    }
                }
            }
            catch
            {
                Interlocked.Exchange(ref mWriteQueued, 0);
            }
        }

        private bool WriteFile(string text)
        {
            if (mPath == null)
            {
                return true;
            }

            try
            {
                string directory = Path.GetDirectoryName(mPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(mPath, text, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                // A lost diagnostic must not cost the caller anything; the caller decides what a
                // failed write means.
                return false;
            }
        }

        private static string FormatMs(TimeSpan span)
        {
            return Math.Round(span.TotalMilliseconds).ToString("0", CultureInfo.InvariantCulture);
        }

        private static string OneLine(string value)
        {
            return (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// True when the timeline holds a sealing step: a line that starts with '+', contains
        /// " ms " and continues with the finished step text — the exact shape Append writes. The
        /// '+' keeps a header line that merely mentions the step from counting as a seal.
        /// </summary>
        public static bool IsFinished(string timeline)
        {
            if (string.IsNullOrEmpty(timeline))
            {
                return false;
            }

            foreach (string raw in timeline.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int firstSeparator = raw.IndexOf(" ms ", StringComparison.Ordinal);
                if (raw.StartsWith("+", StringComparison.Ordinal)
                    && firstSeparator > 0
                    && raw.Substring(firstSeparator + 4).StartsWith(FinishedStep, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whole timeline → one line, for a single dump-line value. Order is preserved (this is a
        /// timeline, not a record to sort); only the framing newlines are replaced.
        /// </summary>
        public static string ToOneLine(string timeline)
        {
            if (string.IsNullOrEmpty(timeline))
            {
                return string.Empty;
            }

            string[] lines = timeline.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" | ", lines);
        }
    }
}
