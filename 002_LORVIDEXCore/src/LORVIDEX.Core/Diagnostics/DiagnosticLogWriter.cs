using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// Writes append-only diagnostic logs off the threads that produce the lines.
    ///
    /// <see cref="Enqueue"/> returns at once. A background drain appends the queued lines in batches. A busy
    /// file is retried with backoff.
    ///
    /// Each file is capped. When the active file would exceed <see cref="MaxFileBytes"/>, it rolls at a batch boundary:
    ///   &lt;name&gt;.before-cap&lt;ext&gt; holds the first file that filled, and is written only once;
    ///   &lt;name&gt;.&lt;N&gt;&lt;ext&gt; holds later files. N starts at 1 for the most recent one. At most
    ///   <see cref="KeptGenerations"/> are kept, and the oldest is deleted.
    /// A roll that fails is tried again no sooner than a minute later. A line is never split across files.
    /// </summary>
    public sealed class DiagnosticLogWriter
    {
        public const long   DefaultMaxFileBytes     = 16 * 1024 * 1024;
        public const int    DefaultKeptGenerations  = 8;
        public const int    DefaultMaxQueuedLines   = 20000;

        public const string BeforeCapTag  = "before-cap";
        public const string RollingTag    = "rolling";

        // A batch opens each of its files once, not once per line.
        private const int MaxLinesPerBatch = 2000;

        // Backoff between attempts to write a busy file. The line is dropped after the last one.
        private static readonly int[] RetryDelaysMs = { 50, 100, 200, 400, 800, 1600 };
        private static readonly TimeSpan RollRetryAfter = TimeSpan.FromMinutes(1);

        private static readonly string[] LineBreaks = { "\r\n", "\n" };

        private struct Entry
        {
            public readonly string FileName;
            public readonly string Text;
            public readonly long   QueuedAtTicks;

            public Entry(string fileName, string text, long queuedAtTicks)
            {
                FileName      = fileName;
                Text          = text;
                QueuedAtTicks = queuedAtTicks;
            }
        }

        private sealed class Batch
        {
            public readonly StringBuilder Text = new StringBuilder();
            public int                    Lines;
        }

        private readonly string                                       mFolderPath;
        private readonly Func<DateTimeOffset>                         mClock;
        private readonly ConcurrentQueue<Entry>                       mQueue      = new ConcurrentQueue<Entry>();
        private readonly Stopwatch                                    mUptime     = Stopwatch.StartNew();
        private readonly Dictionary<string, long>                     mSizes      = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset>           mNextRollAttempt = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        private          bool                                         mFolderReady;
        private          int                                          mQueued;
        private          int                                          mDraining;
        private          long                                         mDropped;
        private          long                                         mDroppedReported;
        private          long                                         mWritten;
        private          long                                         mRolls;
        private          long                                         mInFlightSinceTicks = -1;
        private          string                                       mLastError;

        /// <summary>The clock defaults to the local wall clock.</summary>
        public DiagnosticLogWriter(string folderPath)
            : this(folderPath, DefaultMaxFileBytes, DefaultKeptGenerations, DefaultMaxQueuedLines, null)
        {
        }

        public DiagnosticLogWriter(
            string                folderPath,
            long                  maxFileBytes,
            int                   keptGenerations,
            int                   maxQueuedLines,
            Func<DateTimeOffset>  clock)
        {
            if (String.IsNullOrWhiteSpace(folderPath)) throw new ArgumentNullException("folderPath");

            if (maxFileBytes < 1)    throw new ArgumentOutOfRangeException("maxFileBytes");
            if (keptGenerations < 1) throw new ArgumentOutOfRangeException("keptGenerations");
            if (maxQueuedLines < 1)  throw new ArgumentOutOfRangeException("maxQueuedLines");

            mFolderPath     = folderPath;
            MaxFileBytes    = maxFileBytes;
            KeptGenerations = keptGenerations;
            MaxQueuedLines  = maxQueuedLines;
            mClock          = clock ?? (() => DateTimeOffset.Now);
        }

        public string FolderPath       { get { return mFolderPath; } }
        public long   MaxFileBytes     { get; private set; }
        public int    KeptGenerations  { get; private set; }
        public int    MaxQueuedLines   { get; private set; }

        /// <summary>Lines that were accepted and that the writer has not yet taken.</summary>
        public int Queued { get { return Volatile.Read(ref mQueued); } }

        /// <summary>Lines refused since start: the queue was full, or a file could not be written after its retries.</summary>
        public long Dropped { get { return Interlocked.Read(ref mDropped); } }

        public long Written { get { return Interlocked.Read(ref mWritten); } }

        public long Rolls { get { return Interlocked.Read(ref mRolls); } }

        public string LastError { get { return Volatile.Read(ref mLastError); } }

        /// <summary>How long the oldest queued or in-flight line has been waiting.</summary>
        public TimeSpan OldestWaitingAge
        {
            get
            {
                long Now = mUptime.ElapsedTicks;
                long Since = Interlocked.Read(ref mInFlightSinceTicks);

                Entry Head;

                if (mQueue.TryPeek(out Head) && (Since < 0 || Head.QueuedAtTicks < Since)) Since = Head.QueuedAtTicks;

                if (Since < 0) return TimeSpan.Zero;

                return TimeSpan.FromSeconds(Math.Max(0, Now - Since) / (double)Stopwatch.Frequency);
            }
        }

        public string PathFor(string fileName)
        {
            return Path.Combine(mFolderPath, fileName ?? String.Empty);
        }

        /// <summary>
        /// Accepts one line for <paramref name="fileName"/>. Returns false when the line was refused. This happens when
        /// the file name or the text is missing, or when the queue is full.
        /// </summary>
        public bool Enqueue(string fileName, string text)
        {
            try
            {
                if (String.IsNullOrEmpty(fileName) || text == null) return false;

                if (Interlocked.Increment(ref mQueued) > MaxQueuedLines)
                {
                    Interlocked.Decrement(ref mQueued);
                    Interlocked.Increment(ref mDropped);
                    return false;
                }

                mQueue.Enqueue(new Entry(fileName, text, mUptime.ElapsedTicks));
                StartDrainIfIdle();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Waits until every accepted line is written, or until the timeout.</summary>
        public async Task<bool> FlushAsync(TimeSpan timeout)
        {
            DateTime Deadline = DateTime.UtcNow + timeout;

            while (Volatile.Read(ref mQueued) > 0 || Volatile.Read(ref mDraining) != 0)
            {
                if (DateTime.UtcNow >= Deadline) return false;

                await Task.Delay(10).ConfigureAwait(false);
            }

            return true;
        }

        private void StartDrainIfIdle()
        {
            if (Interlocked.CompareExchange(ref mDraining, 1, 0) != 0) return;

            Task.Run(Drain);
        }

        private void Drain()
        {
            do
            {
                try
                {
                    while (!mQueue.IsEmpty) DrainBatch();
                }
                catch (Exception X)
                {
                    // Recorded rather than lost. An unseen failure here would let the queue fill to its cap
                    // with no visible reason.
                    Volatile.Write(ref mLastError, X.GetType().Name + ": " + X.Message);
                }

                Interlocked.Exchange(ref mDraining, 0);
            } while (!mQueue.IsEmpty && Interlocked.CompareExchange(ref mDraining, 1, 0) == 0);
            // The loop condition checks again. A producer may enqueue between "queue empty" and "draining released".
            // That producer saw mDraining still at 1, so it started no drain.
        }

        private void DrainBatch()
        {
            var                        Order   = new List<string>();
            var                        Batches = new Dictionary<string, Batch>(StringComparer.OrdinalIgnoreCase);
            Entry                      Item;
            int                        Dequeued = 0;

            while (Dequeued < MaxLinesPerBatch && mQueue.TryDequeue(out Item))
            {
                if (Dequeued == 0) Interlocked.Exchange(ref mInFlightSinceTicks, Item.QueuedAtTicks);

                Dequeued++;
                Interlocked.Decrement(ref mQueued);

                Batch Existing;

                if (!Batches.TryGetValue(Item.FileName, out Existing))
                {
                    Existing = new Batch();
                    Batches[Item.FileName] = Existing;
                    Order.Add(Item.FileName);
                }

                Existing.Text.Append(Item.Text);
                Existing.Lines++;
            }

            if (Dequeued == 0) return;

            try
            {
                WriteBatches(Order, Batches);
            }
            finally
            {
                Interlocked.Exchange(ref mInFlightSinceTicks, -1);
            }
        }

        private void WriteBatches(List<string> order, Dictionary<string, Batch> batches)
        {
            // Losses are reported as a line at the start of the first file written in this batch. They count as
            // reported only once that write succeeds.
            long Dropped  = Interlocked.Read(ref mDropped);
            long Reported = Interlocked.Read(ref mDroppedReported);
            long ConfirmingTotal = -1;

            if (Dropped > Reported)
            {
                string Error = Volatile.Read(ref mLastError);

                batches[order[0]].Text.Insert(0, String.Format(
                    CultureInfo.InvariantCulture, "[{0}] category=DiagnosticLog message={1} earlier line(s) were not written (queue full or the file stayed busy). lastError={2}{3}",
                    mClock().ToString("O", CultureInfo.InvariantCulture),
                    Dropped - Reported,
                    String.IsNullOrEmpty(Error) ? "(none)" : Error,
                    Environment.NewLine));

                ConfirmingTotal = Dropped;
            }

            bool ReportingFileChecked = true;

            foreach (string File in order)
            {
                Batch One     = batches[File];
                byte[] Bytes  = Encoding.UTF8.GetBytes(One.Text.ToString());

                if (WriteWithRetries(File, Bytes))
                {
                    Interlocked.Add(ref mWritten, One.Lines);

                    if (ReportingFileChecked && ConfirmingTotal >= 0) Interlocked.Exchange(ref mDroppedReported, ConfirmingTotal);
                }
                else
                {
                    // These lines are added to the drop counter. A later line that is written will report them.
                    Interlocked.Add(ref mDropped, One.Lines);
                }

                ReportingFileChecked = false;
            }
        }

        /// <summary>
        /// Opens, rolls, writes and closes the file for each batch. An outside reader is never locked out between
        /// batches, and a roll never meets an open handle. The backoff runs on the drain thread, not on the caller's.
        /// </summary>
        private bool WriteWithRetries(string fileName, byte[] bytes)
        {
            int Attempt = 0;

            while (true)
            {
                try
                {
                    EnsureFolder();
                    RollIfNeeded(fileName, bytes.Length);

                    using (var Stream = new FileStream(PathFor(fileName), FileMode.Append, FileAccess.Write, FileShare.Delete | FileShare.Read | FileShare.Write))
                    {
                        Stream.Write(bytes, 0, bytes.Length);
                    }

                    mSizes[fileName] = CurrentSize(fileName) + bytes.Length;

                    return true;
                }
                catch (Exception X)
                {
                    Volatile.Write(ref mLastError, X.GetType().Name + ": " + X.Message);

                    mSizes.Remove(fileName); // re-stat before the next attempt: whatever holds the file may have let go

                    if (Attempt >= RetryDelaysMs.Length) return false;

                    Thread.Sleep(RetryDelaysMs[Attempt]);
                    Attempt++;
                }
            }
        }

        private void EnsureFolder()
        {
            if (mFolderReady) return;

            Directory.CreateDirectory(mFolderPath);
            mFolderReady = true;
        }

        private long CurrentSize(string fileName)
        {
            long Size;

            if (mSizes.TryGetValue(fileName, out Size)) return Size;

            var Info = new FileInfo(PathFor(fileName));
            Size     = Info.Exists ? Info.Length : 0;
            mSizes[fileName] = Size;

            return Size;
        }

        private void RollIfNeeded(string fileName, long incomingBytes)
        {
            DateTimeOffset Now = mClock();

            DateTimeOffset Next;

            bool Deferred = mNextRollAttempt.TryGetValue(fileName, out Next);

            if (Deferred)
            {
                // A roll that failed is not tried again until its retry time has passed.
                if (Now < Next) return;
            }

            long Current  = CurrentSize(fileName);
            bool Over     = Current > 0 && Current + incomingBytes > MaxFileBytes;

            if (!Over && !Deferred) return;

            try
            {
                if (Over) Roll(fileName);
                else if (File.Exists(RollingPath(fileName)))
                {
                    // An earlier roll left its file unplaced. It is placed now.
                    PlaceRolled(fileName, RollingPath(fileName));
                    Interlocked.Increment(ref mRolls);
                }

                mNextRollAttempt.Remove(fileName);
            }
            catch (Exception X)
            {
                Volatile.Write(ref mLastError, "roll: " + X.GetType().Name + ": " + X.Message);

                mNextRollAttempt[fileName] = Now + RollRetryAfter;
                mSizes.Remove(fileName);
            }
        }

        /// <summary>Moves the active file aside and places it among the kept files. The next write starts a new active file.</summary>
        private void Roll(string fileName)
        {
            string Rolled = RollingPath(fileName);

            // A file left over from an earlier roll is placed first, so that .rolling only ever holds the file
            // that has just been rolled.
            if (File.Exists(Rolled)) PlaceRolled(fileName, Rolled);

            File.Move(PathFor(fileName), Rolled);

            mSizes[fileName] = 0;

            PlaceRolled(fileName, Rolled);

            Interlocked.Increment(ref mRolls);
        }

        /// <summary>
        /// Gives the rolled file its place. The first file to fill becomes .before-cap. Later ones become generation 1,
        /// and the older generations move down one place. When every generation is taken, the oldest one is deleted.
        /// </summary>
        private void PlaceRolled(string fileName, string rolledPath)
        {
            string BeforeCap = BeforeCapPath(fileName);

            if (!File.Exists(BeforeCap) && !File.Exists(GenerationPath(fileName, 1)))
            {
                // Nothing has been placed yet, so the first file to fill is kept whole, once.
                File.Move(rolledPath, BeforeCap);

                return;
            }

            int Kept = 1;

            while (Kept <= KeptGenerations && File.Exists(GenerationPath(fileName, Kept))) Kept++;

            if (Kept > KeptGenerations)
            {
                // All full: the oldest goes, and every other one moves down a place.
                File.Delete(GenerationPath(fileName, KeptGenerations));

                Kept = KeptGenerations;
            }

            for (int Index = Kept - 1; Index >= 1; Index--)
            {
                File.Move(GenerationPath(fileName, Index), GenerationPath(fileName, Index + 1));
            }

            File.Move(rolledPath, GenerationPath(fileName, 1));
        }

        public string BeforeCapPath(string fileName)
        {
            return PathFor(Path.GetFileNameWithoutExtension(fileName) + "." + BeforeCapTag + Path.GetExtension(fileName));
        }

        public string RollingPath(string fileName)
        {
            return PathFor(Path.GetFileNameWithoutExtension(fileName) + "." + RollingTag + Path.GetExtension(fileName));
        }

        public string GenerationPath(string fileName, int generation)
        {
            return PathFor(Path.GetFileNameWithoutExtension(fileName) + "." + generation.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(fileName));
        }

        /// <summary>
        /// The files that exist, oldest content first. The order is .before-cap, then the numbered generations from
        /// oldest to newest, then .rolling, and the active log last. Reading them in this order reads the log from
        /// oldest to newest.
        /// </summary>
        public IList<string> ExistingPathsOldestFirst(string fileName)
        {
            var Paths = new List<string>();

            try
            {
                AddIfExists(Paths, BeforeCapPath(fileName));

                for (int Generation = KeptGenerations; Generation >= 1; Generation--)
                {
                    AddIfExists(Paths, GenerationPath(fileName, Generation));
                }

                AddIfExists(Paths, RollingPath(fileName));
                AddIfExists(Paths, PathFor(fileName));
            }
            catch
            {
            }

            return Paths;
        }

        /// <summary>
        /// The tail of a diagnostic log. It reads the current file, then earlier files, while the result stays within
        /// <paramref name="maxLines"/> and <paramref name="maxBytes"/>. Lines come back oldest first. Empty when no
        /// file exists.
        /// </summary>
        public string[] ReadTailLines(string fileName, int maxLines, long maxBytes)
        {
            var Chunks = new List<string[]>();
            int Lines  = 0;
            long Budget = maxBytes;

            try
            {
                IList<string> Paths = ExistingPathsOldestFirst(fileName);

                for (int Index = Paths.Count - 1; Index >= 0 && Lines < maxLines && Budget > 0; Index--)
                {
                    long Read;
                    string[] Tail = ReadFileTail(Paths[Index], Budget, out Read);
                    Budget -= Read;

                    Chunks.Add(Tail);
                    Lines += Tail.Length;
                }
            }
            catch
            {
            }

            var All = new List<string>();

            for (int Index = Chunks.Count - 1; Index >= 0; Index--) All.AddRange(Chunks[Index]);

            return All.Count <= maxLines ? All.ToArray() : All.GetRange(All.Count - maxLines, maxLines).ToArray();
        }

        private static string[] ReadFileTail(string path, long maxBytes, out long read)
        {
            read = 0;

            try
            {
                using (var Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                {
                    long Start = Math.Max(0, Stream.Length - maxBytes);

                    Stream.Seek(Start, SeekOrigin.Begin);

                    var Bytes = new byte[(int)(Stream.Length - Start)];
                    int Total = 0;
                    int Got;

                    while (Total < Bytes.Length && (Got = Stream.Read(Bytes, Total, Bytes.Length - Total)) > 0) Total += Got;

                    read = Math.Max(1, Total);

                    string[] Lines = Encoding.UTF8.GetString(Bytes, 0, Total).Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries);

                    // Mid-file start: the first split is usually a partial line (seek skew + UTF-8 boundaries).
                    if (Start > 0 && Lines.Length > 0)
                    {
                        string[] Trimmed = new string[Lines.Length - 1];
                        Array.Copy(Lines, 1, Trimmed, 0, Trimmed.Length);

                        return Trimmed;
                    }

                    return Lines;
                }
            }
            catch
            {
                read = 1;

                return new string[0];
            }
        }

        private static void AddIfExists(List<string> paths, string path)
        {
            if (File.Exists(path)) paths.Add(path);
        }
    }
}
