/*
 * Defines two read-only results for a per-key transient-retry circuit: one says whether an attempt
 * may go ahead now, the other reports what a recorded failure led to. Both have internal
 * constructors and private setters, so they are built inside the assembly and stay fixed once
 * returned.
 */
using System;

namespace LORVIDEX.Core.Net
{
    /// <summary>Whether a transient-retry attempt on one key may go ahead, and if not, why and from when.</summary>
    public sealed class TransientRetryAttempt
    {
        internal TransientRetryAttempt(
            string key,
            bool allowed,
            TransientRetryBlockReason blockReason,
            DateTimeOffset? eligibleAtUtc,
            bool isHalfOpenProbe)
        {
            Key = key;
            Allowed = allowed;
            BlockReason = blockReason;
            EligibleAtUtc = eligibleAtUtc;
            IsHalfOpenProbe = isHalfOpenProbe;
        }

        /// <summary>
        /// Internal, so callers outside the assembly cannot read which key an attempt belongs to,
        /// while the assembly's own code still can.
        /// </summary>
        internal string Key { get; private set; }
        public bool Allowed { get; private set; }
        public TransientRetryBlockReason BlockReason { get; private set; }
        /// <summary>
        /// Nullable, so readers must handle a missing time even when Allowed is false.
        /// </summary>
        public DateTimeOffset? EligibleAtUtc { get; private set; }
        public bool IsHalfOpenProbe { get; private set; }
    }

    /// <summary>What was decided after a transient failure: whether a retry is scheduled, and whether the circuit opened.</summary>
    public sealed class TransientRetryOutcomeDecision
    {
        internal TransientRetryOutcomeDecision(
            bool retryScheduled,
            DateTimeOffset? eligibleAtUtc,
            bool exhausted,
            bool circuitOpened,
            int consecutiveTransientFailures,
            DateTimeOffset? circuitReopenAtUtc)
        {
            RetryScheduled = retryScheduled;
            EligibleAtUtc = eligibleAtUtc;
            Exhausted = exhausted;
            CircuitOpened = circuitOpened;
            ConsecutiveTransientFailures = consecutiveTransientFailures;
            CircuitReopenAtUtc = circuitReopenAtUtc;
        }

        public bool RetryScheduled { get; private set; }
        public DateTimeOffset? EligibleAtUtc { get; private set; }
        public bool Exhausted { get; private set; }
        public bool CircuitOpened { get; private set; }
        public int ConsecutiveTransientFailures { get; private set; }
        /// <summary>
        /// Kept separate from EligibleAtUtc: that one marks when a retry may run, and this one
        /// marks when the circuit reopens.
        /// </summary>
        public DateTimeOffset? CircuitReopenAtUtc { get; private set; }
    }
}
