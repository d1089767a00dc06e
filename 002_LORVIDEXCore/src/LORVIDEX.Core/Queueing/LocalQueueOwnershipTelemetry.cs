/*
 * Limits quarantine telemetry and turns it into flat string property bags. A pump keeps one
 * limiter, begins a pass for each sweep, observes each quarantined item, then completes the pass
 * to get per-key summaries for BuildQuarantineSummaryProperties. The limiter owns per-key state
 * shared across passes under its lock: the capped set of individually logged item ids and the last
 * summary reported. A pass counts only its own sweep and consults the limiter for each item and
 * each summary. ObserveWithoutPass uses the same per-key set but counts repeat suppressions
 * instead of distinct items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Queueing
{
    public static class LocalQueueOwnershipTelemetry
    {
        /// <summary>
        /// The image id is formatted with "D" (hyphenated digits), and both presence flags become
        /// "yes" or "no". The reason is copied as given, while a blank consumer or queue becomes
        /// "unknown".
        /// </summary>
        public static Dictionary<string, string> BuildQuarantineProperties(
            LocalQueueOwnershipDecision decision,
            Guid imageId,
            string consumer,
            string queue)
        {
            if (decision == null)
                throw new ArgumentNullException("decision");

            // Never include tenant/location GUIDs, paths, filenames, queue rows,
            // patient fields, image bytes, or exception text. The caller supplies an
            // image identifier only for correlation.
            return new Dictionary<string, string>
            {
                { "imageId", imageId.ToString("D") },
                { "frozenTenantPresent", decision.FrozenTenantPresent ? "yes" : "no" },
                { "frozenLocationPresent", decision.FrozenLocationPresent ? "yes" : "no" },
                { "reason", decision.Reason },
                { "consumer", string.IsNullOrWhiteSpace(consumer) ? "unknown" : consumer },
                { "queue", string.IsNullOrWhiteSpace(queue) ? "unknown" : queue }
            };
        }

        /// <summary>
        /// Counts are formatted with the invariant culture, so their digits do not change with the
        /// machine's locale.
        /// </summary>
        public static Dictionary<string, string> BuildQuarantineSummaryProperties(
            LocalQueueQuarantineSummary summary)
        {
            if (summary == null)
                throw new ArgumentNullException("summary");
            return new Dictionary<string, string>
            {
                { "reason", string.IsNullOrWhiteSpace(summary.Reason) ? "unknown" : summary.Reason },
                { "consumer", string.IsNullOrWhiteSpace(summary.Consumer) ? "unknown" : summary.Consumer },
                { "queue", string.IsNullOrWhiteSpace(summary.Queue) ? "unknown" : summary.Queue },
                { "items", summary.Items.ToString(CultureInfo.InvariantCulture) },
                { "suppressed", summary.Suppressed.ToString(CultureInfo.InvariantCulture) }
            };
        }
    }

    /// <summary>
    /// Items is the number of distinct items for a key in a pass, or logged plus suppressed on the
    /// passless path. Suppressed is the part of Items that was not logged individually.
    /// </summary>
    public sealed class LocalQueueQuarantineSummary
    {
        public LocalQueueQuarantineSummary(string reason, string consumer, string queue, int items, int suppressed)
        {
            Reason = reason;
            Consumer = consumer;
            Queue = queue;
            Items = items;
            Suppressed = suppressed;
        }

        public string Reason { get; private set; }
        public string Consumer { get; private set; }
        public string Queue { get; private set; }
        public int Items { get; private set; }
        public int Suppressed { get; private set; }
    }

    // Quarantine telemetry must not grow with elapsed time or repeated pump passes.
    // Keep the first bounded set of item identities per independent
    // (reason, consumer, queue) key and then summarize suppressed re-observations
    // only at milestones (1, 10, 100, 1000, 10000, then every 10000). Use this
    // without a pass only for isolated observations.
    public sealed class LocalQueueQuarantineTelemetryLimiter
    {
        /// <summary>
        /// At most this many distinct item ids per key are ever logged individually by one limiter.
        /// </summary>
        public const int DefaultIndividualEventsPerKey = 20;
        private readonly object _lock = new object();
        /// <summary>
        /// Entries are only ever added, so per-key state lasts as long as the limiter.
        /// </summary>
        private readonly Dictionary<string, KeyState> _keys =
            new Dictionary<string, KeyState>(StringComparer.Ordinal);

        public LocalQueueQuarantineTelemetryLimiter()
            : this(DefaultIndividualEventsPerKey)
        {
        }

        /// <summary>
        /// Zero is allowed and means no item is ever logged individually, so every observation
        /// counts as suppressed.
        /// </summary>
        public LocalQueueQuarantineTelemetryLimiter(int individualEventsPerKey)
        {
            if (individualEventsPerKey < 0)
                throw new ArgumentOutOfRangeException("individualEventsPerKey");
            IndividualEventsPerKey = individualEventsPerKey;
        }

        public int IndividualEventsPerKey { get; private set; }

        /// <summary>
        /// Starts an all-queue pass. Pumps must retain the same limiter across passes;
        /// a fresh limiter allows a fresh set of individual events and summaries.
        /// Completing the returned pass closes it and snapshots its summaries before
        /// reporting, so later observations cannot change the reported values.
        /// </summary>
        public LocalQueueQuarantinePass BeginPass()
        {
            return new LocalQueueQuarantinePass(this);
        }

        /// <summary>
        /// Returns true only when the item is logged individually for the first time. A repeat of a
        /// logged item returns false with no summary. Once the cap is full, every call counts
        /// again, including repeats of the same item. Example with the cap at 20: the 21st distinct
        /// item makes the count 1, a milestone, giving a summary of items 21 and suppressed 1; the
        /// 30th gives items 30 and suppressed 10.
        /// </summary>
        public bool ObserveWithoutPass(
            string reason,
            string consumer,
            string queue,
            Guid itemId,
            out LocalQueueQuarantineSummary summary)
        {
            string normalizedReason = Normalize(reason);
            string normalizedConsumer = Normalize(consumer);
            string normalizedQueue = Normalize(queue);
            string key = BuildKey(normalizedReason, normalizedConsumer, normalizedQueue);
            // Set before the lock so every return path leaves the out value assigned.
            summary = null;
            lock (_lock)
            {
                KeyState state = GetOrAdd(key);
                // An item already logged adds to neither the logged set nor the suppressed count.
                if (state.Logged.Contains(itemId))
                    return false;
                if (state.Logged.Count < IndividualEventsPerKey)
                {
                    state.Logged.Add(itemId);
                    return true;
                }

                state.PasslessSuppressed++;
                // Keep passless totals bounded without maintaining an unbounded item
                // identity set. Lifecycle callers should prefer BeginPass, which counts
                // each item once per pass.
                if (IsSuppressedMilestone(state.PasslessSuppressed))
                {
                    summary = new LocalQueueQuarantineSummary(
                        normalizedReason,
                        normalizedConsumer,
                        normalizedQueue,
                        ClampToInt(state.Logged.Count + state.PasslessSuppressed),
                        ClampToInt(state.PasslessSuppressed));
                }
                return false;
            }
        }

        /// <summary>
        /// Examples: 1, 10, 100, 1000, 10000 and 20000 are milestones; 0, 5, 15000 and 10001 are
        /// not.
        /// </summary>
        public static bool IsSuppressedMilestone(long suppressed)
        {
            if (suppressed <= 0)
                return false;
            if (suppressed > 10000L)
                return suppressed % 10000L == 0L;
            return suppressed == 1L || suppressed == 10L
                || suppressed == 100L || suppressed == 1000L || suppressed == 10000L;
        }

        /// <summary>
        /// Passless counts are long and can pass int.MaxValue, but summaries hold int.
        /// </summary>
        private static int ClampToInt(long value)
        {
            return value > int.MaxValue ? int.MaxValue : (int)value;
        }

        /// <summary>
        /// Uses the same "unknown" substitution as the property builders, so keys and reported
        /// labels agree.
        /// </summary>
        internal static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
        }

        /// <summary>
        /// The pass and the passless path both build keys here, so they share the same KeyState for
        /// equal inputs.
        /// </summary>
        internal static string BuildKey(string reason, string consumer, string queue)
        {
            return reason + "|" + consumer + "|" + queue;
        }

        /// <summary>
        /// individuallyLogged is true both for a newly added item and for one logged earlier; it is
        /// false only when the cap is full and the item is new. The return value is true only for
        /// the new addition.
        /// </summary>
        internal bool ObserveItem(string key, Guid itemId, out bool individuallyLogged)
        {
            lock (_lock)
            {
                KeyState state = GetOrAdd(key);
                if (state.Logged.Contains(itemId))
                {
                    individuallyLogged = true;
                    return false;
                }
                if (state.Logged.Count < IndividualEventsPerKey)
                {
                    state.Logged.Add(itemId);
                    individuallyLogged = true;
                    return true;
                }

                individuallyLogged = false;
                return false;
            }
        }

        /// <summary>
        /// Suppresses a summary identical to the last one reported for its key. For example, a pass
        /// yielding items 25 and suppressed 5 is dropped if the previous report was also 25 and 5;
        /// 26 and 5 is reported and becomes the new baseline.
        /// </summary>
        internal bool ShouldReport(string key, int items, int suppressed)
        {
            lock (_lock)
            {
                KeyState state = GetOrAdd(key);
                if (state.HasReported && state.LastItems == items
                    && state.LastSuppressed == suppressed)
                {
                    return false;
                }
                state.HasReported = true;
                state.LastItems = items;
                state.LastSuppressed = suppressed;
                return true;
            }
        }

        /// <summary>
        /// Callers must hold _lock, because the dictionary is not synchronized on its own.
        /// </summary>
        private KeyState GetOrAdd(string key)
        {
            KeyState state;
            if (!_keys.TryGetValue(key, out state))
            {
                state = new KeyState();
                _keys[key] = state;
            }
            return state;
        }

        /// <summary>
        /// HasReported and the Last fields serve only ShouldReport; PasslessSuppressed serves only
        /// ObserveWithoutPass.
        /// </summary>
        private sealed class KeyState
        {
            public readonly HashSet<Guid> Logged = new HashSet<Guid>();
            public bool HasReported;
            public int LastItems;
            public int LastSuppressed;
            public long PasslessSuppressed;
        }
    }

    /// <summary>
    /// Exact cardinality for the item identities observed in one pump pass, using
    /// O(current item set) memory rather than entries * elapsed time.
    /// </summary>
    public sealed class LocalQueueQuarantinePass
    {
        private readonly LocalQueueQuarantineTelemetryLimiter _owner;
        private readonly object _lock = new object();
        private readonly Dictionary<string, PassKey> _keys =
            new Dictionary<string, PassKey>(StringComparer.Ordinal);
        /// <summary>
        /// Records keys in first-seen order, so Complete reports them in that order.
        /// </summary>
        private readonly List<string> _order = new List<string>();
        private bool _completed;

        internal LocalQueueQuarantinePass(LocalQueueQuarantineTelemetryLimiter owner)
        {
            _owner = owner;
        }

        public bool Observe(string reason, string consumer, string queue, Guid itemId)
        {
            string normalizedReason = LocalQueueQuarantineTelemetryLimiter.Normalize(reason);
            string normalizedConsumer = LocalQueueQuarantineTelemetryLimiter.Normalize(consumer);
            string normalizedQueue = LocalQueueQuarantineTelemetryLimiter.Normalize(queue);
            string key = LocalQueueQuarantineTelemetryLimiter.BuildKey(
                normalizedReason, normalizedConsumer, normalizedQueue);
            bool logged;
            // The limiter's lock is taken and released before the pass lock, and Complete calls
            // ShouldReport outside the pass lock, so the two locks never nest.
            bool firstInsertion = _owner.ObserveItem(key, itemId, out logged);

            lock (_lock)
            {
                PassKey passKey;
                if (!_keys.TryGetValue(key, out passKey))
                {
                    passKey = new PassKey(normalizedReason, normalizedConsumer, normalizedQueue);
                    _keys[key] = passKey;
                    _order.Add(key);
                }
                // An item contributes once to its key in this pass. Another reason,
                // consumer, or queue is an independent key.
                if (passKey.Items.Add(itemId) && !logged)
                    passKey.Suppressed++;
            }
            // True only when this call made the first individual log of the item for its key
            // across the limiter's lifetime.
            return firstInsertion;
        }

        /// <summary>
        /// Copies the summaries under the pass lock, then filters them through the limiter outside
        /// it.
        /// </summary>
        public IReadOnlyList<LocalQueueQuarantineSummary> Complete()
        {
            var accepted = new List<KeyValuePair<string, LocalQueueQuarantineSummary>>();
            lock (_lock)
            {
                // A second call returns an empty array, so a pass reports at most once.
                if (_completed)
                    return new LocalQueueQuarantineSummary[0];
                _completed = true;
                foreach (string key in _order)
                {
                    PassKey passKey = _keys[key];
                    accepted.Add(new KeyValuePair<string, LocalQueueQuarantineSummary>(
                        key,
                        new LocalQueueQuarantineSummary(
                            passKey.Reason, passKey.Consumer,
                            passKey.Queue, passKey.Items.Count, passKey.Suppressed)));
                }
            }

            var reports = new List<LocalQueueQuarantineSummary>();
            foreach (var pair in accepted)
            {
                // A key whose counts match its last report is dropped, so an unchanged quarantine
                // set reports once rather than once per pass.
                if (_owner.ShouldReport(
                    pair.Key, pair.Value.Items, pair.Value.Suppressed))
                {
                    reports.Add(pair.Value);
                }
            }
            return reports;
        }

        private sealed class PassKey
        {
            public readonly string Reason;
            public readonly string Consumer;
            public readonly string Queue;
            public readonly HashSet<Guid> Items = new HashSet<Guid>();
            public int Suppressed;

            public PassKey(string reason, string consumer, string queue)
            {
                Reason = reason;
                Consumer = consumer;
                Queue = queue;
            }
        }
    }
}
