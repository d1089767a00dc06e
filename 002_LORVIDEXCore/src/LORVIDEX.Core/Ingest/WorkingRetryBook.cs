using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// One working-folder file's standing after an attempt: how many times it
    /// has failed, whether the worker kept it on purpose, when it is next
    /// worth trying, and whether this failure earns a report.
    /// </summary>
    public sealed class WorkingRetryStep
    {
        public WorkingRetryStep(int failures, bool keptOnPurpose, DateTimeOffset nextTryUtc, bool reportDue)
        {
            Failures = failures;
            KeptOnPurpose = keptOnPurpose;
            NextTryUtc = nextTryUtc;
            ReportDue = reportDue;
        }

        public int Failures { get; }
        public bool KeptOnPurpose { get; }
        public DateTimeOffset NextTryUtc { get; }
        public bool ReportDue { get; }
    }

    /// <summary>
    /// Retry discipline for the working folder: a file that fails is tried at
    /// a widening interval rather than on every pass, and a kept file waits
    /// out its own wake. It also says how often a still-present failure earns
    /// a report.
    /// </summary>
    /// <remarks>
    /// Thread-safe behind its own lock; time only ever comes from the caller.
    /// Entries are keyed by working-folder file name, ignoring case.
    /// </remarks>
    public sealed class WorkingRetryBook
    {
        /// <summary>
        /// The retry interval per failure count; past the last step the
        /// interval stays at the last step.
        /// </summary>
        public static readonly TimeSpan[] Schedule =
        {
            TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(8), TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30)
        };

        /// <summary>Past the schedule's length, every this many failures earns a report.</summary>
        public const int ReportEveryAtLastStep = 16;

        /// <summary>A retry time this close to now counts as arrived.</summary>
        public static readonly TimeSpan DueSlack = TimeSpan.FromSeconds(2);

        /// <summary>The earliest a wake hint may fall after now.</summary>
        public static readonly TimeSpan MinWake = TimeSpan.FromSeconds(10);

        /// <summary>
        /// How often an open throw not paced by a failure step is reported.
        /// </summary>
        public static readonly TimeSpan UnpacedThrowReportEvery = TimeSpan.FromMinutes(15);

        /// <summary>The retry interval once a file's failure count reaches it.</summary>
        public static TimeSpan DelayAfter(int failures)
        {
            var step = Math.Max(1, failures) - 1;
            return Schedule[Math.Min(step, Schedule.Length - 1)];
        }

        /// <summary>True for the failures worth a line — the first ones, and every Nth after the schedule.</summary>
        public static bool ReportFailure(int failures)
        {
            if (failures <= 0)
                return false;
            return failures <= Schedule.Length || (failures - Schedule.Length) % ReportEveryAtLastStep == 0;
        }

        /// <summary>
        /// Whether an open throw earns a line. A failed step reports as its
        /// own step says; otherwise the throw is reported at most once per
        /// UnpacedThrowReportEvery.
        /// </summary>
        public static bool ReportThrow(WorkingRetryStep step, DateTimeOffset? lastUnpacedReportUtc,
            DateTimeOffset utcNow)
        {
            if (step != null && !step.KeptOnPurpose)
                return step.ReportDue;
            return !lastUnpacedReportUtc.HasValue
                || utcNow - lastUnpacedReportUtc.Value >= UnpacedThrowReportEvery;
        }

        private sealed class Entry
        {
            public int Failures;
            public DateTimeOffset NextTryUtc;
            public bool KeptThisTry;

            // Kept during this try, but as a failing keep — it does not read
            // as kept for IsKeptThisTry.
            public bool KeptFailingThisTry;
            public bool Kept;
            public DateTimeOffset? KeptWakeUtc;

            /// <summary>When the current kept-retry interval ends.</summary>
            public DateTimeOffset? KeptScheduleUtc;

            /// <summary>Kept-retry intervals scheduled so far.</summary>
            public int KeptTries;
        }

        private readonly object mLock = new object();
        private readonly Dictionary<string, Entry> mEntries
            = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether a queued file has earned another open — its interval has
        /// passed, it has never failed, or it is kept.
        /// </summary>
        public bool IsDue(string key, DateTimeOffset utcNow)
        {
            if (string.IsNullOrEmpty(key))
                return true;
            lock (mLock)
            {
                Entry entry;
                if (!mEntries.TryGetValue(key, out entry) || entry.Kept)
                    return true;
                return utcNow + DueSlack >= entry.NextTryUtc;
            }
        }

        /// <summary>Called immediately before an attempt — resets the per-try keep marks.</summary>
        public void NoteTrying(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
            lock (mLock)
            {
                Entry entry;
                if (mEntries.TryGetValue(key, out entry))
                {
                    entry.KeptThisTry = false;
                    entry.KeptFailingThisTry = false;
                }
            }
        }

        /// <summary>
        /// The pass kept this file on purpose. Recorded without a failure. An
        /// optional wakeUtc says when it is next worth trying; without one the
        /// kept schedule decides.
        /// </summary>
        public void NoteKept(string key, DateTimeOffset? wakeUtc, bool failing = false)
        {
            if (string.IsNullOrEmpty(key))
                return;
            lock (mLock)
            {
                var entry = GetOrAdd(key);
                entry.KeptThisTry = true;
                entry.KeptFailingThisTry = failing;
                entry.KeptWakeUtc = wakeUtc;
            }
        }

        /// <summary>True once this try has kept the file, not as a failing keep.</summary>
        public bool IsKeptThisTry(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            lock (mLock)
            {
                Entry entry;
                return mEntries.TryGetValue(key, out entry) && entry.KeptThisTry && !entry.KeptFailingThisTry;
            }
        }

        /// <summary>
        /// The file was still there after the attempt. A file kept this try is
        /// recorded as kept, with its wake; any other counts one more failure
        /// and gets the next retry interval. Returns the resulting step.
        /// </summary>
        public WorkingRetryStep NoteStillThere(string key, DateTimeOffset utcNow)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            lock (mLock)
            {
                var entry = GetOrAdd(key);
                if (entry.KeptThisTry)
                {
                    entry.KeptThisTry = false;
                    entry.KeptFailingThisTry = false;
                    entry.Kept = true;
                    entry.Failures = 0;
                    entry.NextTryUtc = utcNow;
                    if (!entry.KeptWakeUtc.HasValue)
                    {
                        if (!entry.KeptScheduleUtc.HasValue || utcNow + DueSlack >= entry.KeptScheduleUtc.Value)
                        {
                            entry.KeptTries++;
                            entry.KeptScheduleUtc = utcNow + DelayAfter(entry.KeptTries);
                        }

                        entry.KeptWakeUtc = entry.KeptScheduleUtc;
                    }

                    return new WorkingRetryStep(0, true, entry.KeptWakeUtc.Value, false);
                }

                entry.Kept = false;
                entry.KeptWakeUtc = null;
                entry.KeptScheduleUtc = null;
                entry.KeptTries = 0;
                entry.Failures++;
                entry.NextTryUtc = utcNow + DelayAfter(entry.Failures);
                return new WorkingRetryStep(entry.Failures, false, entry.NextTryUtc, ReportFailure(entry.Failures));
            }
        }

        /// <summary>The file left the queue and is forgotten.</summary>
        public void NoteGone(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
            lock (mLock)
                mEntries.Remove(key);
        }

        /// <summary>
        /// Files missing from a new listing are forgotten, so a file that
        /// comes back starts clean.
        /// </summary>
        public void OnListing(ICollection<string> listedKeys)
        {
            lock (mLock)
            {
                if (mEntries.Count == 0)
                    return;
                var listed = listedKeys as HashSet<string>
                             ?? new HashSet<string>(listedKeys ?? new string[0], StringComparer.OrdinalIgnoreCase);
                var vanished = new List<string>();
                foreach (var key in mEntries.Keys)
                    if (!listed.Contains(key))
                        vanished.Add(key);
                foreach (var key in vanished)
                    mEntries.Remove(key);
            }
        }

        /// <summary>
        /// The instant the pass should be re-invited: the soonest retry or
        /// kept wake still ahead, no sooner than MinWake from now. Null when
        /// nothing is waiting.
        /// </summary>
        public DateTimeOffset? NextWakeUtc(DateTimeOffset utcNow)
        {
            lock (mLock)
            {
                DateTimeOffset? earliest = null;
                foreach (var entry in mEntries.Values)
                {
                    // kept wakes share the hint with retries
                    var wake = entry.Kept ? entry.KeptWakeUtc : entry.NextTryUtc;
                    if (!wake.HasValue || wake.Value <= utcNow)
                        continue;
                    if (!earliest.HasValue || wake.Value < earliest.Value)
                        earliest = wake.Value;
                }

                return earliest.HasValue ? earliest.Value < utcNow + MinWake ? utcNow + MinWake : earliest.Value : null;
            }
        }

        /// <summary>Files waiting out a retry interval right now — kept files are not counted.</summary>
        public int BackedOff(DateTimeOffset utcNow)
        {
            lock (mLock)
            {
                var count = 0;
                foreach (var entry in mEntries.Values)
                    if (!entry.Kept && entry.Failures > 0 && utcNow + DueSlack < entry.NextTryUtc)
                        count++;
                return count;
            }
        }

        /// <summary>Files currently held as kept.</summary>
        public int Kept
        {
            get
            {
                lock (mLock)
                {
                    var count = 0;
                    foreach (var entry in mEntries.Values)
                        if (entry.Kept)
                            count++;
                    return count;
                }
            }
        }

        /// <summary>Clears everything.</summary>
        public void Clear()
        {
            lock (mLock)
                mEntries.Clear();
        }

        private Entry GetOrAdd(string key)
        {
            Entry entry;
            if (!mEntries.TryGetValue(key, out entry))
            {
                entry = new Entry();
                mEntries[key] = entry;
            }
            return entry;
        }
    }
}
