/*
 * Two stateless helpers turn ledger and lane-health facts into string property maps and pass them
 * to App.LogTelemetry. Owed, Saved and Gone each build their event-specific values and hand them
 * to Send, which adds the shared identity fields and then logs. Elapsed time is worked out from
 * stored UTC ticks at the moment each event is sent. Both classes swallow any exception, so a
 * telemetry failure never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Telemetry for the owed-items ledger: one ImageOwed event when an item first owes, one
    /// ImageOwedSaved event when it is handed over, one ImageOwedGone terminal event when it
    /// leaves unsaved. Every event carries connector/lane/key/reason plus the event-specific
    /// details and the current owed count.
    /// </summary>
    internal static class ConnectorOwedTelemetry
    {
        /// <summary>
        /// The event names are public constants, so other code can match on exactly the strings
        /// these methods send.
        /// </summary>
        public const string OwedEvent = "ImageOwed";
        public const string SavedEvent = "ImageOwedSaved";
        public const string GoneEvent = "ImageOwedGone";

        public static void Owed(
            string connector,
            string lane,
            string key,
            string reason,
            DateTime? capturedLocal,
            int owedNow)
        {
            // The capture time uses the round-trip "O" format with invariant culture, so the value
            // parses back the same on any machine; a missing capture time is sent as "(none)"
            // rather than left out.
            Send(
                OwedEvent,
                connector,
                lane,
                key,
                reason,
                new Dictionary<string, string>
                {
                    ["capturedLocal"] = capturedLocal.HasValue
                        ? capturedLocal.Value.ToString("O", CultureInfo.InvariantCulture)
                        : "(none)",
                    ["owedNow"] = owedNow.ToString(CultureInfo.InvariantCulture)
                });
        }

        public static void Saved(
            string connector,
            string lane,
            string key,
            string reason,
            long owedSinceUtcTicks,
            int attempts,
            string via,
            int owedNow)
        {
            // A null via is recorded as "(none)", so the property is always present on saved
            // events.
            Send(
                SavedEvent,
                connector,
                lane,
                key,
                reason,
                new Dictionary<string, string>
                {
                    ["owedMinutes"] = MinutesSince(owedSinceUtcTicks),
                    ["attempts"] = attempts.ToString(CultureInfo.InvariantCulture),
                    ["via"] = via ?? "(none)",
                    ["owedNow"] = owedNow.ToString(CultureInfo.InvariantCulture)
                });
        }

        public static void Gone(
            string connector,
            string lane,
            string key,
            string reason,
            long owedSinceUtcTicks,
            int attempts,
            int owedNow)
        {
            Send(
                GoneEvent,
                connector,
                lane,
                key,
                reason,
                new Dictionary<string, string>
                {
                    ["owedMinutes"] = MinutesSince(owedSinceUtcTicks),
                    ["attempts"] = attempts.ToString(CultureInfo.InvariantCulture),
                    ["owedNow"] = owedNow.ToString(CultureInfo.InvariantCulture)
                });
        }

        /// <summary>
        /// Turns stored UTC ticks into elapsed minutes with one decimal place. Zero or negative
        /// ticks mean no start time was recorded and yield "(unknown)". For example, ticks from 90
        /// seconds ago give 1.5 and are sent as "1.5". A start time in the future gives a negative
        /// elapsed value, which Math.Max clamps to "0.0".
        /// </summary>
        private static string MinutesSince(long utcTicks)
        {
            if (utcTicks <= 0)
            {
                return "(unknown)";
            }

            double elapsedMinutes = (DateTime.UtcNow.Ticks - utcTicks) / (double)TimeSpan.TicksPerMinute;

            return Math.Max(0.0, Math.Round(elapsedMinutes, 1)).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static void Send(
            string name,
            string connector,
            string lane,
            string key,
            string reason,
            Dictionary<string, string> extra)
        {
            // The dictionary is built inside the try as well, so the catch covers everything Send
            // does, not only the logging call.
            try
            {
                var properties = new Dictionary<string, string>
                {
                    ["connector"] = connector ?? "(none)",
                    ["lane"] = lane ?? "(none)",
                    ["key"] = key ?? "(none)",
                    ["reason"] = reason ?? "(none)"
                };

                // The extras are copied in after the shared fields, so an extra entry with the
                // same key, such as reason, would overwrite the shared value.
                foreach (var entry in extra)
                {
                    properties[entry.Key] = entry.Value;
                }

                App.LogTelemetry(name, null, properties, null);
            }
            catch
            {
                // Telemetry never blocks the lane.
            }
        }
    }

    /// <summary>
    /// "ConnectorHealth" telemetry channel for long-running scan lanes: reports the connector's
    /// state and stage, flagging every stage that is not a recovery as a failure.
    /// </summary>
    internal static class ConnectorHealthTelemetry
    {
        public static void Report(string connector, string state, string stage, string detail)
        {
            try
            {
                // The failure flag is true only when stage is not null and does not end with
                // "-recovered", compared ordinally and so case-sensitively. For example,
                // "scan-recovered" gives False and "scan" gives True. A null stage gives False and
                // is sent as "(none)". A null detail becomes an empty string, whereas the other
                // null fields become "(none)".
                App.LogTelemetry(
                    "ConnectorHealth",
                    null,
                    new Dictionary<string, string>
                    {
                        ["connector"] = connector ?? "(none)",
                        ["state"] = state ?? "(none)",
                        ["stage"] = stage ?? "(none)",
                        ["detail"] = detail ?? string.Empty,
                        ["failure"] = (stage != null && !stage.EndsWith("-recovered", StringComparison.Ordinal)).ToString()
                    },
                    null);
            }
            catch
            {
                // Connector health telemetry never blocks the lane.
            }
        }
    }
}
