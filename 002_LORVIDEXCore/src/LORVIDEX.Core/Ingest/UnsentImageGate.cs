using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>One gate answer: the state plus the reporting detail the pending page alert needs.</summary>
    public sealed class UnsentImageGate
    {
        public UnsentImageGate(UnsentImageGateState state, DateTimeOffset nextTryUtc, int failedResends, bool heldNoticeDue)
        {
            State = state;
            NextTryUtc = nextTryUtc;
            FailedResends = failedResends;
            HeldNoticeDue = heldNoticeDue;
        }

        /// <summary>The verdict for this pass.</summary>
        public UnsentImageGateState State { get; }

        /// <summary>When the image may next be evaluated (MaxValue while held).</summary>
        public DateTimeOffset NextTryUtc { get; }

        /// <summary>Failed cloud resends recorded so far: the operator-reported attempt count.</summary>
        public int FailedResends { get; }

        /// <summary>True when a held image is due its one-per-hour operator notice.</summary>
        public bool HeldNoticeDue { get; }
    }

    /// <summary>
    /// Bounds the unsent-image resend loop: each failed send arms a growing backoff and is counted;
    /// once the failure ceiling is reached the resend stops for the life of the process and one
    /// operator notice per hour is surfaced. Keyed by working file name. Held in memory only, so a
    /// restart starts afresh.
    /// </summary>
    public sealed class UnsentImageRetryPolicy
    {
        /// <summary>Failed cloud resends before the resend stops and the operator is told.</summary>
        public const int MaxFailedResends = 5;

        /// <summary>Consecutive "original not yet in the send queue" waits before the operator is told that data is accumulating unsaved.</summary>
        public const int WaitsBeforeNotice = 6;

        /// <summary>Operator-notice cadence while an image is held.</summary>
        public static readonly TimeSpan HeldNoticeInterval = TimeSpan.FromHours(1);

        private static readonly TimeSpan[] ResendDelays = new[] { TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromHours(1), TimeSpan.FromHours(4) };
        private static readonly TimeSpan[] WaitDelays = new[] { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30) };

        private sealed class Entry
        {
            public int FailedResends;
            public int Waits;
            public DateTimeOffset NextTryUtc;
            public DateTimeOffset? LastHeldNoticeUtc;
        }

        private readonly object mLock = new object();
        private readonly Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Gate verdict for one image; a due hourly notice is recorded as delivered at utcNow in the same step, since the caller shows it on this very pass.</summary>
        public UnsentImageGate Check(string workingFileName, DateTimeOffset utcNow)
        {
            string key = Normalize(workingFileName);
            lock (mLock)
            {
                if (key == null || !mEntries.TryGetValue(key, out Entry entry))
                {
                    return new UnsentImageGate(UnsentImageGateState.Proceed, utcNow, 0, false);
                }
                if (entry.FailedResends >= MaxFailedResends)
                {
                    bool due = !entry.LastHeldNoticeUtc.HasValue || utcNow - entry.LastHeldNoticeUtc.Value >= HeldNoticeInterval;
                    if (due)
                    {
                        entry.LastHeldNoticeUtc = utcNow;
                    }
                    return new UnsentImageGate(UnsentImageGateState.Held, DateTimeOffset.MaxValue, entry.FailedResends, due);
                }
                if (utcNow < entry.NextTryUtc)
                {
                    return new UnsentImageGate(UnsentImageGateState.NotYet, entry.NextTryUtc, entry.FailedResends, false);
                }
                return new UnsentImageGate(UnsentImageGateState.Proceed, utcNow, entry.FailedResends, false);
            }
        }

        /// <summary>Failed cloud resends recorded for a file so far; zero when never failed.</summary>
        public int FailedResendsOf(string workingFileName)
        {
            string key = Normalize(workingFileName);
            lock (mLock)
            {
                return key != null && mEntries.TryGetValue(key, out Entry entry) ? entry.FailedResends : 0;
            }
        }

        /// <summary>Counts one failed resend and arms the next backoff step; returns the new failure count.</summary>
        public int RecordFailedResend(string workingFileName, DateTimeOffset utcNow)
        {
            string key = Normalize(workingFileName);
            if (key == null)
            {
                return 0;
            }
            lock (mLock)
            {
                Entry entry = GetOrAdd(key);
                entry.FailedResends++;
                entry.Waits = 0;
                entry.NextTryUtc = utcNow + ResendDelays[Math.Min(entry.FailedResends, ResendDelays.Length) - 1];
                return entry.FailedResends;
            }
        }

        /// <summary>Counts one "original not yet in the send queue" wait and arms the 1/5/15/30-minute ladder (top rung repeating); returns the consecutive-wait count.</summary>
        public int RecordWait(string workingFileName, DateTimeOffset utcNow)
        {
            string key = Normalize(workingFileName);
            if (key == null)
            {
                return 0;
            }
            lock (mLock)
            {
                Entry entry = GetOrAdd(key);
                entry.Waits++;
                entry.NextTryUtc = utcNow + WaitDelays[Math.Min(entry.Waits, WaitDelays.Length) - 1];
                return entry.Waits;
            }
        }

        /// <summary>Drops a file's entry (it vanished from the working folder); returns the failure count it held, zero when unknown.</summary>
        public int Forget(string workingFileName)
        {
            string key = Normalize(workingFileName);
            if (key == null)
            {
                return 0;
            }
            lock (mLock)
            {
                if (!mEntries.TryGetValue(key, out Entry entry))
                {
                    return 0;
                }
                mEntries.Remove(key);
                return entry.FailedResends;
            }
        }

        /// <summary>Drops every entry (connection reconfigure, tenant switch).</summary>
        public void Clear()
        {
            lock (mLock)
            {
                mEntries.Clear();
            }
        }

        /// <summary>Entries currently held, for diagnostics and tests.</summary>
        public int Count
        {
            get
            {
                lock (mLock)
                {
                    return mEntries.Count;
                }
            }
        }

        private static string Normalize(string workingFileName)
        {
            return string.IsNullOrWhiteSpace(workingFileName) ? null : workingFileName.Trim();
        }

        private Entry GetOrAdd(string key)
        {
            if (!mEntries.TryGetValue(key, out Entry entry))
            {
                entry = new Entry();
                mEntries[key] = entry;
            }
            return entry;
        }
    }
}
