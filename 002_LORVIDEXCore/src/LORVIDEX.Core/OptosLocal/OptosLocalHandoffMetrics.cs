/*
 * Accumulates, for a fixed set of step names, how many times each step ran and its total and peak
 * elapsed milliseconds, all behind one lock so several threads can record at once. Record drops
 * unknown steps and negative durations. Snapshot copies the totals into a flat name-to-number map,
 * and Reset empties them. A step has an entry only after its first accepted recording.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// Fixed vocabulary for the handoff self-timing steps.
    /// </summary>
    public static class OptosLocalHandoffSteps
    {
        public const string Tick = "tick";
        public const string Sweep = "sweep";
        public const string Recover = "recover";
        public const string Plan = "plan";
        public const string Persist = "persist";
        /// <summary>
        /// Its value is "photo", so the snapshot keys for this step read handoffPhotoCount and so
        /// on, not handoffHandoff.
        /// </summary>
        public const string Handoff = "photo";
        public const string Stamp = "stamp";
        public const string Validate = "validate";
        public const string Grant = "grant";
        public const string Journal = "journal";
        public const string Stage = "stage";
        public const string Copy = "copy";

        /// <summary>
        /// Comparison is ordinal, so case matters: "Tick" is unknown, and null is rejected before
        /// the lookup.
        /// </summary>
        public static bool IsKnown(string step)
        {
            return step != null && sKnown.Contains(step);
        }

        private static readonly HashSet<string> sKnown = new HashSet<string>(StringComparer.Ordinal)
        {
            Tick, Sweep, Recover, Plan, Persist, Handoff, Stamp, Validate, Grant, Journal, Stage, Copy
        };
    }

    /// <summary>
    /// Cumulative handoff timings per known step: count, total and maximum milliseconds.
    /// </summary>
    public sealed class OptosLocalHandoffMetrics
    {
        private readonly object mLock = new object();
        private readonly Dictionary<string, StepTotals> mSteps
            = new Dictionary<string, StepTotals>(StringComparer.Ordinal);

        public void Record(string step, long elapsedMs)
        {
            // Zero durations are kept; a negative value or an unrecognized step is ignored without
            // any error.
            if (!OptosLocalHandoffSteps.IsKnown(step) || elapsedMs < 0)
                return;
            lock (mLock)
            {
                StepTotals totals;
                if (!mSteps.TryGetValue(step, out totals))
                {
                    totals = new StepTotals();
                    mSteps.Add(step, totals);
                }
                totals.Count++;
                totals.TotalMs += elapsedMs;
                totals.MaxMs = Math.Max(totals.MaxMs, elapsedMs);
            }
        }

        // Keys are "handoff" plus the step name with its first character upper-cased.
        public Dictionary<string, double> Snapshot()
        {
            var snapshot = new Dictionary<string, double>();
            lock (mLock)
            {
                foreach (KeyValuePair<string, StepTotals> item in mSteps)
                {
                    // Known step names are non-empty, so taking the first character is valid; for
                    // example "stage" recorded at 40, 40 and 100 ms yields handoffStageCount 3,
                    // handoffStageTotalMs 180 and handoffStageMaxMs 100.
                    string name = "handoff" + char.ToUpperInvariant(item.Key[0]) + item.Key.Substring(1);
                    snapshot[name + "Count"] = item.Value.Count;
                    snapshot[name + "TotalMs"] = item.Value.TotalMs;
                    snapshot[name + "MaxMs"] = item.Value.MaxMs;
                }
            }
            return snapshot;
        }

        public void Reset()
        {
            lock (mLock)
            {
                mSteps.Clear();
            }
        }

        /// <summary>
        /// The fields are mutable and are read or written only while mLock is held.
        /// </summary>
        private sealed class StepTotals
        {
            public long Count;
            public double TotalMs;
            public long MaxMs;
        }
    }
}
