using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.Connectors {

    /// <summary>Replay-state row for an accepted file the receiver could not safely hand to its downstream yet. This is liveness state, not
    ///        study storage: patient identity stays in the connector-owned lineage log and flagged holding pool.</summary>
    public sealed class ConnectorOwedEntry {
        public ConnectorOwedEntry(string key, string lane, string reason, bool slow, long firstOwedUtcTicks, int attempts, long nextAttemptUtcTicks, long capturedLocalTicks) {
            Key = key;
            Lane = lane;
            Reason = reason;
            Slow = slow;
            FirstOwedUtcTicks = firstOwedUtcTicks;
            Attempts = attempts;
            NextAttemptUtcTicks = nextAttemptUtcTicks;
            CapturedLocalTicks = capturedLocalTicks;
        }

        /// <summary>Canonical accepted-file evidence key: accepted path plus fingerprint; it never includes the current retry name.</summary>
        public string Key { get; private set; }
        /// <summary>External security-lane identity. Peers may not share a namespace.</summary>
        public string Lane { get; private set; }
        /// <summary>Stable reason class used by the consumer for backoff/diagnostics; not logged with identifiers.</summary>
        public string Reason { get; set; }
        /// <summary>A waiting class may be rechecked quickly/hourly; a settling class always waits at least an hour.</summary>
        public bool Slow { get; set; }
        /// <summary>When this missed handoff became owed. It survives restart and is used for age, never for rate limiting.</summary>
        public long FirstOwedUtcTicks { get; private set; }
        /// <summary>Completed deferrals only. A re-face sighting refreshes availability but does not invite a faster retry.</summary>
        public int Attempts { get; set; }
        /// <summary>UTC due time. Pass-by Now and reconciliation Due are both filters over this one deadline, never two disciplines.</summary>
        public long NextAttemptUtcTicks { get; set; }
        /// <summary>Local-clock study time used only for dated disk routing; kept separate from accepted-file and due-time ticks.</summary>
        public long CapturedLocalTicks { get; private set; }
    }

    /// <summary>One connector's orders-owed-only miss list. Pure, deterministic, and transport-independent; three different lane
    ///        implementations can adopt it without sharing a bookkeeping record or trusting another lane's paths.</summary>
    public sealed class ConnectorOwedList {
        public const string Header = "CONNECTOR_OWED\t1";

        /// <summary>Exponential availability curve. Bounds preserve the established fast and wall-blocked cadence exactly.</summary>
        public static readonly TimeSpan FastFirst = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan FastCap = TimeSpan.FromHours(6);
        public static readonly TimeSpan SlowFirst = TimeSpan.FromHours(1);
        public static readonly TimeSpan SlowCap = TimeSpan.FromHours(24);

        /// <summary>Settling window recheck. Absence-by-this-time cannot become permanent while the case is still transient.</summary>
        public static readonly TimeSpan SettleRecheck = TimeSpan.FromSeconds(10);

        readonly Dictionary<string, ConnectorOwedEntry> mEntries = new Dictionary<string, ConnectorOwedEntry>(StringComparer.OrdinalIgnoreCase);

        public int Count { get { return mEntries.Count; } }
        public int CountFor(string lane) { return mEntries.Values.Count(entry => string.Equals(entry.Lane, lane, StringComparison.Ordinal)); }
        public int CountFor(string lane, Func<ConnectorOwedEntry, bool> test) {
            if (test == null) { throw new ArgumentNullException("test"); }
            return mEntries.Values.Count(entry => string.Equals(entry.Lane, lane, StringComparison.Ordinal) && test(entry));
        }
        public bool Contains(string key) { return key != null && mEntries.ContainsKey(key); }
        public bool TryGet(string key, out ConnectorOwedEntry entry) {
            entry = null;
            return key != null && mEntries.TryGetValue(key, out entry);
        }
        public IReadOnlyList<ConnectorOwedEntry> Entries {
            get {
                return mEntries.Values
                    .OrderBy(entry => entry.FirstOwedUtcTicks)
                    .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                    .ToList();
            }
        }

        /// <summary>Record a miss without erasing known urgency: later sightings refresh availability only.</summary>
        public bool Owe(string key, string lane, string reason, bool slow,
                        DateTime? capturedLocal, long nowUtcTicks) {
            RequireField(key, "key");
            RequireField(lane, "lane");
            RequireField(reason, "reason");
            ConnectorOwedEntry existing;
            if (mEntries.TryGetValue(key, out existing)) {
                existing.Reason = reason;
                existing.Slow = slow;
                return false;
            }
            mEntries[key] = new ConnectorOwedEntry(key, lane, reason, slow, nowUtcTicks,
                0, nowUtcTicks + Backoff(0, slow).Ticks,
                capturedLocal.HasValue ? capturedLocal.Value.Ticks : 0L);
            return true;
        }

        /// <summary>Schedule the next availability check only after an actual deferral completes; fresh sightings never cut the curve.</summary>
        public void Retried(string key, long nowUtcTicks) {
            ConnectorOwedEntry entry;
            if (key == null || !mEntries.TryGetValue(key, out entry)) { return; }
            entry.Attempts = entry.Attempts == int.MaxValue ? int.MaxValue : entry.Attempts + 1;
            entry.NextAttemptUtcTicks = nowUtcTicks + Backoff(entry.Attempts, entry.Slow).Ticks;
        }

        /// <summary>A settling case honors its mandatory recheck window instead of the long defer curve.</summary>
        public void RetrySoon(string key, long nowUtcTicks) {
            ConnectorOwedEntry entry;
            if (key != null && mEntries.TryGetValue(key, out entry)) {
                entry.NextAttemptUtcTicks = nowUtcTicks + SettleRecheck.Ticks;
            }
        }

        /// <summary>Immediate after material downstream change. Pass-by and reconciliation then use identical due/defer rules.</summary>
        public void AllDueNow(long nowUtcTicks) {
            foreach (ConnectorOwedEntry entry in mEntries.Values) {
                entry.NextAttemptUtcTicks = Math.Min(entry.NextAttemptUtcTicks, nowUtcTicks);
            }
        }

        public ConnectorOwedEntry Remove(string key) {
            ConnectorOwedEntry entry;
            if (key == null || !mEntries.TryGetValue(key, out entry)) { return null; }
            mEntries.Remove(key);
            return entry;
        }
        public IReadOnlyList<ConnectorOwedEntry> Due(string lane, long nowUtcTicks, int max) {
            if (max <= 0) { return new ConnectorOwedEntry[0]; }
            return mEntries.Values
                .Where(entry => string.Equals(entry.Lane, lane, StringComparison.Ordinal)
                                && entry.NextAttemptUtcTicks <= nowUtcTicks)
                .OrderBy(entry => entry.NextAttemptUtcTicks)
                .ThenBy(entry => entry.FirstOwedUtcTicks)
                .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                .Take(max).ToList();
        }

        /// <summary>Pure accepted-curve table. The actual list separately caps each lane's per-cycle visits at 16.</summary>
        public static TimeSpan Backoff(int attempts, bool slow) {
            TimeSpan first = slow ? SlowFirst : FastFirst;
            TimeSpan cap = slow ? SlowCap : FastCap;
            if (attempts <= 0) { return first; }
            if (attempts >= 30) { return cap; }
            double ticks = first.Ticks * Math.Pow(2, attempts);
            return ticks >= cap.Ticks ? cap : TimeSpan.FromTicks((long)ticks);
        }

        public string Serialize() {
            StringBuilder builder = new StringBuilder(Header).Append('\n');
            foreach (var entry in Entries) {
                builder.Append(entry.Key).Append('\t').Append(entry.Lane).Append('\t')
                    .Append(entry.Reason).Append('\t').Append(entry.Slow ? "1" : "0").Append('\t')
                    .Append(entry.FirstOwedUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(entry.Attempts.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(entry.NextAttemptUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(entry.CapturedLocalTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return builder.ToString();
        }
        public static bool TryParse(string text, out ConnectorOwedList list) {
            list = null;
            if (text == null) { return false; }
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), Header, StringComparison.Ordinal)) {
                return false;
            }
            ConnectorOwedList parsed = new ConnectorOwedList();
            for (int index = 1; index < lines.Length; index++) {
                string line = lines[index];
                if (line.Length == 0) { continue; }
                string[] fields = line.Split('\t');
                long firstOwed, capturedLocal, nextAttempt;
                int attempts;
                if (fields.Length != 8 || fields[0].Length == 0 || fields[1].Length == 0 || fields[2].Length == 0
                    || (fields[3] != "0" && fields[3] != "1")
                    || !long.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out firstOwed)
                    || !int.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out attempts)
                    || !long.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out nextAttempt)
                    || !long.TryParse(fields[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out capturedLocal)
                    || attempts < 0) {
                    return false;
                }
                parsed.mEntries[fields[0]] = new ConnectorOwedEntry(
                    fields[0], fields[1], fields[2], fields[3] == "1", firstOwed, attempts, nextAttempt, capturedLocal);
            }
            list = parsed;
            return true;
        }
        static void RequireField(string value, string name) {
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\t') >= 0
                || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0) {
                throw new ArgumentException("A non-empty value without tabs or line breaks is required.", name);
            }
        }
    }
}
