/*
 * Enums for transient retry handling: failure class, attempt mode, why an attempt is blocked, and
 * an attempt's outcome.
 */
namespace LORVIDEX.Core.Net
{
    public enum TransientFailureClassification
    {
        /// <summary>
        /// NonTransient is member 0, the default classification.
        /// </summary>
        NonTransient,
        Transient
    }

    public enum TransientRetryAttemptMode
    {
        Background,
        UserInitiated
    }

    public enum TransientRetryBlockReason
    {
        None,
        Cooldown,
        Exhausted,
        CircuitOpen,
        HalfOpenProbeInFlight,
        KeyAttemptInFlight
    }

    public enum TransientRetryOutcome
    {
        Success,
        EmptyFrameless,
        TransientFailure,
        NonTransientFailure
    }
}
