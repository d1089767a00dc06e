/*
 * Sorts queued session and logout signals and splits them into an apply order and a list of
 * superseded session requests. Plan first finds the newest logout write time over the whole input,
 * then makes a second pass that routes each session request against that single cutoff. Both
 * output lists keep the sorted order, so callers can apply ApplyOrder front to back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Auth
{
    public enum AgentSessionSignalKind
    {
        SessionRequest,
        LogoutRequest
    }

    public sealed class AgentSessionSignal
    {
        public AgentSessionSignal(AgentSessionSignalKind kind, string path, long lastWriteUtcTicks)
        {
            Kind = kind;
            Path = path;
            LastWriteUtcTicks = lastWriteUtcTicks;
        }

        public AgentSessionSignalKind Kind { get; }
        public string Path { get; }
        public long LastWriteUtcTicks { get; }
    }

    public sealed class AgentSessionSignalPlan
    {
        internal AgentSessionSignalPlan(
            IReadOnlyList<AgentSessionSignal> applyOrder,
            IReadOnlyList<AgentSessionSignal> supersededPairingHandoffs)
        {
            ApplyOrder = applyOrder;
            SupersededPairingHandoffs = supersededPairingHandoffs;
        }

        public IReadOnlyList<AgentSessionSignal> ApplyOrder { get; }
        public IReadOnlyList<AgentSessionSignal> SupersededPairingHandoffs { get; }
    }

    /// <summary>
    /// Orders queued session and logout requests by write time. A session request written no later than the newest
    /// logout request is superseded; every logout request is applied.
    /// </summary>
    public static class AgentSessionSignalPlanner
    {
        public static AgentSessionSignalPlan Plan(IEnumerable<AgentSessionSignal> signals)
        {
            // A null sequence is treated as empty and null entries are dropped. On equal ticks a
            // session request sorts ahead of a logout, and an ordinal path compare makes the order
            // repeatable across runs.
            var ordered = (signals ?? Enumerable.Empty<AgentSessionSignal>())
                .Where(signal => signal != null)
                .OrderBy(signal => signal.LastWriteUtcTicks)
                .ThenBy(signal => signal.Kind == AgentSessionSignalKind.LogoutRequest ? 1 : 0)
                .ThenBy(signal => signal.Path, StringComparer.Ordinal)
                .ToList();
            // With no logout present this stays at long.MinValue, so no session request is
            // superseded unless its own ticks equal long.MinValue.
            long newestLogoutTicks = long.MinValue;
            foreach (var signal in ordered)
            {
                if (signal.Kind == AgentSessionSignalKind.LogoutRequest &&
                    signal.LastWriteUtcTicks > newestLogoutTicks)
                    newestLogoutTicks = signal.LastWriteUtcTicks;
            }

            var applyOrder = new List<AgentSessionSignal>();
            var superseded = new List<AgentSessionSignal>();
            foreach (var signal in ordered)
            {
                // Equality counts as superseded. For example, with logouts at 100 and 200, session
                // requests at 150 and 200 are superseded, while one at 201 is applied.
                if (signal.Kind == AgentSessionSignalKind.SessionRequest &&
                    signal.LastWriteUtcTicks <= newestLogoutTicks)
                    superseded.Add(signal);
                else
                    applyOrder.Add(signal);
            }

            return new AgentSessionSignalPlan(applyOrder, superseded);
        }
    }
}
