using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Updates
{
    /// <summary>
    /// Detects whether the in-flight image uploads advanced since it was last asked: the uploader
    /// reports a monotonic byte count per operation, and the destination's stall clock must only
    /// treat genuinely observed movement as progress - never reset the watchdog merely for being
    /// polled.
    ///
    /// Tracked per upload operation, not as one aggregate sum: a later operation starting at zero
    /// while an earlier one completes must not surface as aggregate "progress" and hide a real
    /// stall. The tracked-set size is capped (with a blunt clear) so a long-lived installer
    /// session cannot grow it without bound - the next per-operation poll re-baselines cleanly.
    /// </summary>
    public sealed class UploadProgressAdvanceTracker
    {
        public const int MaxTrackedOperations = 1024;

        private readonly object mLock = new object();
        private readonly Dictionary<Guid, ulong> mLastBytesSent = new Dictionary<Guid, ulong>();

        /// <summary>
        /// Records one operation's reported byte count. Returns true only when that single
        /// operation's count advanced since the previous call - a regression (count reset) is
        /// not progress. A finished upload leaves the tracked set immediately.
        /// </summary>
        public bool NoteProgress(Guid operationId, ulong bytesSent, bool finished)
        {
            lock (mLock)
            {
                bool hadPrevious = mLastBytesSent.TryGetValue(operationId, out ulong previous);
                bool advanced = bytesSent > (hadPrevious ? previous : 0UL);

                if (finished)
                {
                    mLastBytesSent.Remove(operationId);
                }
                else
                {
                    if (!hadPrevious && mLastBytesSent.Count >= MaxTrackedOperations)
                        mLastBytesSent.Clear();     // bounded; the next poll re-baselines cleanly
                    mLastBytesSent[operationId] = bytesSent;
                }

                return advanced;
            }
        }

        /// <summary>Operations currently tracked (unfinished, not yet polled-to-completion).</summary>
        public int TrackedCount
        {
            get
            {
                lock (mLock)
                    return mLastBytesSent.Count;
            }
        }
    }
}
