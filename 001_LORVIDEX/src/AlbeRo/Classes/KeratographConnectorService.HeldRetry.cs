using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlbeRo.Classes
{
    /// <summary>A printout held back for a later look is told once per file and reason, not on every look.</summary>
    public sealed partial class KeratographConnectorService
    {
        private readonly Dictionary<string, long> mHeldRetryFirstSeen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One first sighting of a held file: what it is, why it waits, and since when.</summary>
        private sealed class HeldRetryDedupRecord
        {
            internal string Kind;
            internal string Name;
            internal string State;
            internal string Why;
            internal long WatchedUtcTicks;
            internal long FirstSeenUtcTicks;
        }

        /// <summary>The record of a held file the first time it is held for this state and reason; null when it was already told.</summary>
        private HeldRetryDedupRecord TryRecordHeldRetryDedupFirstSeen(
            string kind, string name, string state, string why, long watchedUtcTicks, long nowUtcTicks)
        {
            string key = kind + "\n" + (name ?? string.Empty) + "\n" + state + "\n" + why;
            lock (mHeldRetryFirstSeen)
            {
                if (mHeldRetryFirstSeen.ContainsKey(key))
                    return null;
                mHeldRetryFirstSeen[key] = nowUtcTicks;
            }
            return new HeldRetryDedupRecord
            {
                Kind = kind,
                Name = name ?? string.Empty,
                State = state,
                Why = why,
                WatchedUtcTicks = watchedUtcTicks,
                FirstSeenUtcTicks = nowUtcTicks
            };
        }

        /// <summary>Logs a held file's first sighting and leaves its stage line.</summary>
        private void SendHeldRetryDedupRecord(HeldRetryDedupRecord record)
        {
            App.LogTelemetry("KeratographHeldForRetry", null,
                new Dictionary<string, string>
                {
                    ["kind"] = record.Kind,
                    ["state"] = record.State,
                    ["why"] = record.Why
                },
                new Dictionary<string, double>
                {
                    ["watchedAgoSeconds"] = record.WatchedUtcTicks <= 0L
                        ? -1
                        : TimeSpan.FromTicks(record.FirstSeenUtcTicks - record.WatchedUtcTicks).TotalSeconds
                });
            _ = RecordStageAsync("keratograph-" + record.Kind + "-held",
                "name=" + record.Name + " state=" + record.State
                + " firstSeenUtc=" + new DateTime(record.FirstSeenUtcTicks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)
                + " why=" + record.Why);
        }
    }
}
