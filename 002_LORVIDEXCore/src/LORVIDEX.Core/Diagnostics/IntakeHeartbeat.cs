using System;
using System.Collections.Generic;
using System.Threading;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// The intake's periodic summary event. It admits at most one heartbeat per <see cref="Interval"/> and builds the
    /// event's properties and metrics. It is pure and synchronous.
    /// </summary>
    public static class IntakeHeartbeat
    {
        public static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Admits one heartbeat per <see cref="Interval"/>. The caller passes its own field by ref, and the method moves
        /// it atomically, so two threads can never both win the same interval. <paramref name="force"/> admits the
        /// heartbeat whatever the interval.
        /// </summary>
        public static bool TryBegin(ref long lastUtcTicks, long nowUtcTicks, bool force = false)
        {
            long Last;

            do
            {
                Last = Interlocked.Read(ref lastUtcTicks);

                if (!force && Last != 0 && nowUtcTicks - Last < Interval.Ticks) return false;
            }
            while (Interlocked.CompareExchange(ref lastUtcTicks, nowUtcTicks, Last) != Last);

            return true;
        }

        public static Dictionary<string, string> CreateProperties(string route, string state, string listingMode, bool failed)
        {
            return new Dictionary<string, string>
            {
                { "route",       route ?? "" },
                { "connector",   route ?? "" },
                { "state",       state ?? "unknown" },
                { "listingMode", listingMode ?? "unknown" },
                { "failed",      failed ? "True" : "False" }
            };
        }

        public static Dictionary<string, double> CreateMetrics(double passMs, double pending = -1.0, double ingested = -1.0, double parked = -1.0, double files = -1.0)
        {
            return new Dictionary<string, double>
            {
                { "passMs",   passMs },
                { "pending",  pending },
                { "ingested", ingested },
                { "parked",   parked },
                { "files",    files }
            };
        }
    }
}
