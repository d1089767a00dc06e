/*
 * Decides, per retry key and for the service as a whole, whether an attempt may start now, and
 * updates that state when the attempt's outcome is reported. Each allowed BeginAttempt claims its
 * key until a matching RecordOutcome releases it, so a key with no recorded outcome stays blocked.
 * Per key, the class schedules up to three retries with jittered, growing delays before marking
 * the key exhausted. Across keys, it counts consecutive transient failures, opens a circuit for 60
 * seconds after five, and then admits one half-open probe whose outcome closes or reopens the
 * circuit. All mutable state sits behind one lock, and the static helpers classify HTTP statuses
 * and exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Net
{
    public sealed class TransientRetryPolicy
    {
        /// <summary>
        /// Number of consecutive transient failures that opens the circuit. The counter is pinned
        /// at this value while the circuit is open.
        /// </summary>
        public const int CircuitFailureThreshold = 5;
        /// <summary>
        /// Equals the length of sRetryDelays, so ComputeRetryDelay is only asked for ordinals 0 to
        /// 2.
        /// </summary>
        public const int MaximumRetriesPerKey = 3;

        // HALF-OPEN: after the pause ends the service gets exactly ONE
        // probe. Until that probe settles, others keep blocking so a
        // recovering server is not hit by everything at once.
        private readonly object mSync = new object();
        /// <summary>
        /// Ordinal comparison means keys that differ only by case keep separate budgets. Entries
        /// are added but never removed.
        /// </summary>
        private readonly Dictionary<string, KeyState> mKeyStates = new Dictionary<string, KeyState>(
            StringComparer.Ordinal);
        private int mConsecutiveTransientFailures;
        /// <summary>
        /// Set when the circuit opens, and still set after the pause ends, which is how
        /// BeginAttempt knows to grant a probe. Only a half-open probe that does not fail
        /// transiently clears it.
        /// </summary>
        private DateTimeOffset? mCircuitOpenUntilUtc;
        private bool mHalfOpenProbeInFlight;

        /// <summary>
        /// Base delays for the first, second and third retries. ComputeRetryDelay scales each one
        /// by 0.8 to 1.2.
        /// </summary>
        private static readonly TimeSpan[] sRetryDelays =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10)
        };

        public static readonly TimeSpan CircuitOpenDuration = TimeSpan.FromSeconds(60);

        public TransientRetryAttempt BeginAttempt(
            string key,
            DateTimeOffset utcNow,
            TransientRetryAttemptMode mode)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A stable retry key is required.", nameof(key));
            }

            lock (mSync)
            {
                KeyState state;
                bool hasState = mKeyStates.TryGetValue(key, out state);

                // This serialized local claim MUST precede every budget,
                // cooldown, and circuit test.
                if (hasState && state.AttemptInFlight)
                {
                    return Blocked(key, TransientRetryBlockReason.KeyAttemptInFlight, null);
                }

                // A user-initiated attempt skips exhaustion, cooldown and the circuit, but it
                // still claims the key, so other attempts for that key block until its outcome is
                // recorded.
                if (mode == TransientRetryAttemptMode.UserInitiated)
                {
                    GetOrCreateKeyState(key).AttemptInFlight = true;
                    return Allowed(key, false);
                }

                if (hasState)
                {
                    if (state.Exhausted)
                    {
                        return Blocked(key, TransientRetryBlockReason.Exhausted, null);
                    }

                    // At exactly EligibleAtUtc the key is no longer in cooldown.
                    if (state.EligibleAtUtc.HasValue && utcNow < state.EligibleAtUtc.Value)
                    {
                        return Blocked(key, TransientRetryBlockReason.Cooldown, state.EligibleAtUtc);
                    }
                }

                if (mCircuitOpenUntilUtc.HasValue)
                {
                    if (utcNow < mCircuitOpenUntilUtc.Value)
                    {
                        return Blocked(
                            key,
                            TransientRetryBlockReason.CircuitOpen,
                            mCircuitOpenUntilUtc);
                    }

                    // The pause is over but a probe is still out, so every other key waits for it.
                    if (mHalfOpenProbeInFlight)
                    {
                        return Blocked(key, TransientRetryBlockReason.HalfOpenProbeInFlight, null);
                    }

                    mHalfOpenProbeInFlight = true;
                    GetOrCreateKeyState(key).AttemptInFlight = true;
                    return Allowed(key, true);
                }

                GetOrCreateKeyState(key).AttemptInFlight = true;
                return Allowed(key, false);
            }
        }

        public TransientRetryOutcomeDecision RecordOutcome(
            TransientRetryAttempt attempt,
            TransientRetryOutcome outcome,
            DateTimeOffset utcNow)
        {
            if (attempt == null)
            {
                throw new ArgumentNullException(nameof(attempt));
            }

            if (!attempt.Allowed)
            {
                throw new InvalidOperationException(
                    "A blocked attempt cannot record an outcome.");
            }

            lock (mSync)
            {
                KeyState state = GetOrCreateKeyState(attempt.Key);
                // Clearing the claim first frees the key for its next BeginAttempt, whatever the
                // outcome.
                state.AttemptInFlight = false;
                bool circuitOpenedThisOutcome = false;

                if (outcome == TransientRetryOutcome.TransientFailure)
                {
                    // For example, the first transient failure uses ordinal 0, so the key becomes
                    // eligible about 24 to 36 seconds later. The fourth transient failure finds
                    // three retries already scheduled and exhausts the key.
                    if (state.RetriesScheduled < MaximumRetriesPerKey)
                    {
                        int retryOrdinal = state.RetriesScheduled;
                        state.RetriesScheduled++;
                        state.EligibleAtUtc = utcNow + ComputeRetryDelay(attempt.Key, retryOrdinal);
                    }
                    else
                    {
                        state.Exhausted = true;
                        state.EligibleAtUtc = null;
                    }

                    // A failed probe reopens the circuit for a fresh 60 seconds.
                    if (attempt.IsHalfOpenProbe)
                    {
                        mCircuitOpenUntilUtc = utcNow + CircuitOpenDuration;
                        mHalfOpenProbeInFlight = false;
                        mConsecutiveTransientFailures = CircuitFailureThreshold;
                        circuitOpenedThisOutcome = true;
                    }
                    else if (!mCircuitOpenUntilUtc.HasValue)
                    {
                        // Reached only while the circuit is closed. Non-probe failures that
                        // complete while it is open do not add to the count.
                        mConsecutiveTransientFailures++;
                        if (mConsecutiveTransientFailures >= CircuitFailureThreshold)
                        {
                            mCircuitOpenUntilUtc = utcNow + CircuitOpenDuration;
                            mConsecutiveTransientFailures = CircuitFailureThreshold;
                            circuitOpenedThisOutcome = true;
                        }
                    }
                }
                else
                {
                    // Success and non-transient failure both clear any cooldown, and only the
                    // latter exhausts the key. Neither resets RetriesScheduled or an earlier
                    // Exhausted flag.
                    state.EligibleAtUtc = null;
                    if (outcome == TransientRetryOutcome.NonTransientFailure)
                    {
                        state.Exhausted = true;
                    }

                    // A probe that did not fail transiently closes the circuit, even if it failed
                    // non-transiently.
                    if (attempt.IsHalfOpenProbe)
                    {
                        mCircuitOpenUntilUtc = null;
                        mHalfOpenProbeInFlight = false;
                        mConsecutiveTransientFailures = 0;
                    }
                    else if (!mCircuitOpenUntilUtc.HasValue)
                    {
                        mConsecutiveTransientFailures = 0;
                    }
                }

                // An exhausted key never asks for a retry, and its EligibleAtUtc is null.
                bool shouldScheduleRetry =
                    outcome == TransientRetryOutcome.TransientFailure && !state.Exhausted;
                // The reopen time is reported only when this outcome itself opened the circuit.
                return new TransientRetryOutcomeDecision(
                    shouldScheduleRetry,
                    state.EligibleAtUtc,
                    state.Exhausted,
                    circuitOpenedThisOutcome,
                    mConsecutiveTransientFailures,
                    circuitOpenedThisOutcome ? mCircuitOpenUntilUtc : null);
            }
        }

        /// <summary>
        /// Deterministic per key and ordinal, so a key always waits the same time for the same
        /// retry while different keys spread apart.
        /// </summary>
        public static TimeSpan ComputeRetryDelay(string key, int retryOrdinal)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A stable retry key is required.", nameof(key));
            }

            if (retryOrdinal < 0 || retryOrdinal >= sRetryDelays.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(retryOrdinal));
            }

            // FNV-1a keeps the jitter deterministic and identical across
            // .NET Framework versions without requiring a provided hash seed.
            unchecked
            {
                uint hash = 2166136261u;
                foreach (char value in key)
                {
                    hash ^= value;
                    hash *= 16777619u;
                }

                // The ordinal is folded in as one more input, so each retry of a key gets its own
                // jitter.
                hash ^= unchecked((uint)(retryOrdinal + 1));
                hash *= 16777619u;

                // ±20% jitter around the base delay. The integer range is
                // [8000, 12000] basis points.
                long multiplier = 8000L + (hash % 4001u);
                // For example, a multiplier of 9000 turns the 2-minute base into 108 seconds.
                // Multiplying before dividing keeps tick precision, and 10 minutes times 12000
                // still fits in a long.
                return TimeSpan.FromTicks(sRetryDelays[retryOrdinal].Ticks * multiplier / 10000L);
            }
        }

        /// <summary>
        /// 408 and every 5xx status count as transient. Everything else, including 429, does not.
        /// </summary>
        public static TransientFailureClassification ClassifyHttpStatus(int statusCode)
        {
            return statusCode == 408 || (statusCode >= 500 && statusCode <= 599)
                ? TransientFailureClassification.Transient
                : TransientFailureClassification.NonTransient;
        }

        public static TransientFailureClassification ClassifyException(
            Exception exception)
        {
            // Walks the InnerException chain, so a wrapped timeout or HTTP error still counts as
            // transient. A null exception gives NonTransient.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is TimeoutException
                    || current is TaskCanceledException
                    || current is HttpRequestException)
                {
                    return TransientFailureClassification.Transient;
                }
            }

            return TransientFailureClassification.NonTransient;
        }

        private sealed class KeyState
        {
            public int RetriesScheduled { get; set; }

            public DateTimeOffset? EligibleAtUtc { get; set; }

            public bool Exhausted { get; set; }

            public bool AttemptInFlight { get; set; }
        }

        /// <summary>
        /// Callers hold mSync, as both public methods do.
        /// </summary>
        private KeyState GetOrCreateKeyState(string key)
        {
            KeyState state;
            if (!mKeyStates.TryGetValue(key, out state))
            {
                state = new KeyState();
                mKeyStates.Add(key, state);
            }

            return state;
        }

        private static TransientRetryAttempt Allowed(string key, bool isHalfOpenProbe)
        {
            return new TransientRetryAttempt(
                key,
                true,
                TransientRetryBlockReason.None,
                null,
                isHalfOpenProbe);
        }

        /// <summary>
        /// A blocked attempt carries its reason and, for cooldown and an open circuit, the time it
        /// becomes eligible. It is never a probe.
        /// </summary>
        private static TransientRetryAttempt Blocked(
            string key,
            TransientRetryBlockReason reason,
            DateTimeOffset? eligibleAtUtc)
        {
            return new TransientRetryAttempt(
                key,
                false,
                reason,
                eligibleAtUtc,
                false);
        }
    }
}
