using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// A due POST for <see cref="ErrorLogPostCoalescer"/>. Immutable snapshot of the batch to send.
    /// </summary>
    public sealed class ErrorLogPostBatch
    {
        internal ErrorLogPostBatch(
            string key,
            string category,
            string exception,
            string description,
            string tracefile,
            int    count,
            bool   isSummary)
        {
            Key         = key;
            Category   = category;
            Exception  = exception;
            Description = description;
            Tracefile  = tracefile;
            Count      = count;
            IsSummary  = isSummary;
        }

        internal string Key { get; private set; }

        public string Category    { get; private set; }
        public string Exception   { get; private set; }
        public string Description { get; private set; }
        public string Tracefile   { get; private set; }

        /// <summary>Number of occurrences this POST carries (1 for a lone event).</summary>
        public int    Count       { get; private set; }

        /// <summary>True when description carries a [xN in 60s] suffix.</summary>
        public bool   IsSummary   { get; private set; }

        /// <summary>The description text to send, including the [xN in 60s] suffix when IsSummary.</summary>
        public string DescriptionForPost
        {
            get
            {
                if (!IsSummary) return Description;

                return Description + " [x" + Count + " in 60s]";
            }
        }
    }

    /// <summary>
    /// Collapses repeated error-log POSTs. The first occurrence of a (category, description) pair posts at once.
    /// Identical occurrences while its window is open are counted instead of posted. Each one pushes the end of the
    /// window sixty seconds on. When the window ends, one summary POST carries the description plus " [xN in 60s]".
    /// A batch whose POST failed can be handed back, and its count is then added to the next window for its key.
    /// </summary>
    public sealed class ErrorLogPostCoalescer
    {
        /// <summary>A window ends sixty seconds after the latest occurrence it holds.</summary>
        public static readonly TimeSpan WindowDuration = TimeSpan.FromSeconds(60);

        private sealed class Bucket
        {
            public string   Key         { get; set; }
            public string   Category    { get; set; }
            public string   Exception   { get; set; }
            public string   Description { get; set; }
            public string   Tracefile   { get; set; }

            /// <summary>The window ends at this UTC instant. The first TakeDue at or past it summarizes the bucket when PendingCount ≥1, and otherwise removes it.</summary>
            public DateTimeOffset WindowEndsUtc { get; set; }

            /// <summary>Occurrences held without a POST of their own.</summary>
            public int      PendingCount { get; set; }
        }

        private readonly object                             mSync    = new object();
        private readonly Dictionary<string, Bucket>         mBuckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the batch to POST now, or null when this occurrence was only counted into an open window.
        /// </summary>
        public ErrorLogPostBatch Register(
            string   category,
            string   exception,
            string   description,
            string   tracefile,
            DateTimeOffset utcNow)
        {
            string Key = BuildKey(category, description);

            lock (mSync)
            {
                Bucket Existing;

                if (mBuckets.TryGetValue(Key, out Existing))
                {
                    // The same event is already held in an open window: count it, extend the window and post nothing now.
                    Existing.PendingCount++;
                    Existing.WindowEndsUtc = utcNow + WindowDuration;

                    return null;
                }

                Bucket Opened = CreateBucket(Key, category, exception, description, tracefile, utcNow, 0);
                mBuckets.Add(Key, Opened);

                return CreateBatch(Opened, 1, isSummary: false);
            }
        }

        /// <summary>
        /// Removes every bucket whose window has ended. Returns a summary batch for each removed bucket that held
        /// occurrences.
        /// </summary>
        public IReadOnlyList<ErrorLogPostBatch> TakeDue(DateTimeOffset utcNow)
        {
            var Result = new List<ErrorLogPostBatch>();

            lock (mSync)
            {
                var DueKeys = new List<string>();

                foreach (KeyValuePair<string, Bucket> Pair in mBuckets)
                {
                    Bucket B = Pair.Value;
                    if (utcNow < B.WindowEndsUtc) continue;

                    DueKeys.Add(Pair.Key);

                    if (B.PendingCount > 0)
                    {
                        Result.Add(CreateBatch(B, B.PendingCount, isSummary: true));
                    }
                }

                foreach (string Key in DueKeys) mBuckets.Remove(Key);
            }

            return Result;
        }

        /// <summary>
        /// Hands back a batch whose POST failed. Its occurrences are added to the open window for its key, or a new
        /// window is opened that holds them.
        /// </summary>
        public void RecordPostFailure(ErrorLogPostBatch failedBatch, DateTimeOffset utcNow)
        {
            if (failedBatch == null) throw new ArgumentNullException("failedBatch");

            lock (mSync)
            {
                Bucket Existing;

                if (mBuckets.TryGetValue(failedBatch.Key, out Existing))
                {
                    Existing.PendingCount += failedBatch.Count;
                    Existing.WindowEndsUtc = utcNow + WindowDuration;

                    return;
                }

                Bucket Restored = CreateBucket(failedBatch.Key, failedBatch.Category, failedBatch.Exception,
                    failedBatch.Description, failedBatch.Tracefile, utcNow, failedBatch.Count);
                mBuckets.Add(failedBatch.Key, Restored);
            }
        }

        /// <summary>Earliest WindowEndsUtc among open buckets, or null when none. For the pump's sleep.</summary>
        public DateTimeOffset? GetNextDueUtc()
        {
            lock (mSync)
            {
                DateTimeOffset? Earliest = null;

                foreach (Bucket B in mBuckets.Values)
                {
                    if (!Earliest.HasValue || B.WindowEndsUtc < Earliest.Value) Earliest = B.WindowEndsUtc;
                }

                return Earliest;
            }
        }

        /// <summary>The key is the category plus the first 80 characters of the description. Events that differ only in their tracefile share a key.</summary>
        public static string BuildKey(string category, string description)
        {
            string Filed = category ?? String.Empty;
            string Text = description ?? String.Empty;

            if (Text.Length > 80) Text = Text.Substring(0, 80);

            return Filed + "\n" + Text;
        }

        private static Bucket CreateBucket(
            string   key,
            string   category,
            string   exception,
            string   description,
            string   tracefile,
            DateTimeOffset utcNow,
            int    pendingCount)
        {
            return new Bucket
            {
                Key            = key,
                Category       = category ?? String.Empty,
                Exception      = exception ?? String.Empty,
                Description    = description ?? String.Empty,
                Tracefile      = tracefile,
                WindowEndsUtc = utcNow + WindowDuration,
                PendingCount   = pendingCount
            };
        }

        private static ErrorLogPostBatch CreateBatch(Bucket bucket, int count, bool isSummary)
        {
            return new ErrorLogPostBatch(
                bucket.Key,
                bucket.Category,
                bucket.Exception,
                bucket.Description,
                bucket.Tracefile,
                count,
                isSummary);
        }
    }
}
