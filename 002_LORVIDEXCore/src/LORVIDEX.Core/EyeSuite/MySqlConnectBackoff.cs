using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// Pacing for retrying the same MySQL server after failed connection attempts. Nothing about
    /// the connection itself is part of it, so every connection to the server shares one back-off.
    /// </summary>
    public static class MySqlConnectBackoff
    {
        /// <summary>
        /// EyeSuite's MySQL blocks a host after this many consecutive broken connections (its
        /// installed default). Only used in the message shown once the attempts are stopped.
        /// </summary>
        public const int ServerDefaultMaxConnectErrors = 10;

        /// <summary>
        /// The wait after the first, the second, and the third and every later consecutive failure.
        /// </summary>
        public static readonly IReadOnlyList<TimeSpan> Delays = new ReadOnlyCollection<TimeSpan>(new[]
        {
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15),
        });

        public static TimeSpan DelayAfter(int consecutiveFailures)
        {
            if (consecutiveFailures <= 0)
                return TimeSpan.Zero;
            return Delays[Math.Min(consecutiveFailures, Delays.Count) - 1];
        }

        public static DateTime NextAttempt(DateTime lastFailure, int consecutiveFailures) =>
            lastFailure + DelayAfter(consecutiveFailures);

        public static bool MayAttempt(DateTime lastFailure, int consecutiveFailures, DateTime now) =>
            consecutiveFailures <= 0 || now >= NextAttempt(lastFailure, consecutiveFailures);
    }

    /// <summary>
    /// The pacing for one MySQL server at a time. It holds no connection details: no host, user
    /// or password.
    /// </summary>
    public sealed class MySqlConnectRetryState
    {
        /// <summary>
        /// Consecutive failed attempts that reached the server after which further attempts are
        /// stopped, well below the server's own blocking threshold
        /// (<see cref="MySqlConnectBackoff.ServerDefaultMaxConnectErrors"/>).
        /// </summary>
        public const int MaxFailuresReachingServer = 5;

        public int ConsecutiveFailures { get; private set; }

        public int ConsecutiveServerFailures { get; private set; }

        public DateTime? LastFailure { get; private set; }

        public string LastError { get; private set; }

        /// <summary>
        /// Stopped for good, rather than paced: the server has blocked this host, or too many
        /// attempts in a row failed at the server. Cleared only by Reset; AttentionReason says what
        /// to fix.
        /// </summary>
        public bool RequiresAttention { get; private set; }

        public string AttentionReason { get; private set; }

        public DateTime? NextAttempt =>
            RequiresAttention || LastFailure == null
                ? null
                : MySqlConnectBackoff.NextAttempt(LastFailure.Value, ConsecutiveFailures);

        /// <summary>
        /// False while the escalation says to wait, and always false once a failure has said the
        /// attempt itself is unsafe to repeat.
        /// </summary>
        public bool MayAttempt(DateTime now) =>
            !RequiresAttention && (LastFailure == null || MySqlConnectBackoff.MayAttempt(LastFailure.Value, ConsecutiveFailures, now));

        public void RecordSuccess() => Reset();

        /// <summary>
        /// Counts a failed attempt; a cancellation is not a failure. Only failures that reached the
        /// server (or whose origin is unknown) count towards <see cref="MaxFailuresReachingServer"/>:
        /// a dead tunnel or a refused port cannot have been counted by it.
        /// </summary>
        public void RecordFailure(Exception error, DateTime now)
        {
            if (error == null)
                throw new ArgumentNullException(nameof(error));

            if (error is OperationCanceledException)
                return;

            bool reachedServer = MySqlWireClient.FailureReachedServer(error) ?? true;
            RecordFailure(reachedServer, (error as MySqlException)?.IsHostBlocked == true, error.Message, now);
        }

        public void RecordFailure(bool reachedServer, bool hostBlocked, string error, DateTime now)
        {
            ConsecutiveFailures++;
            if (reachedServer)
                ConsecutiveServerFailures++;
            LastFailure = now;
            LastError = error;

            if (hostBlocked)
            {
                Stop(
                    "EyeSuite's MySQL has blocked this PC after too many broken connections. Someone at the site needs to run " +
                    "'mysqladmin flush-hosts' on the EyeSuite PC (or restart its MySQL service); then use Test connection.");
                return;
            }

            if (ConsecutiveServerFailures >= MaxFailuresReachingServer)
                Stop("Stopped after " + ConsecutiveServerFailures + " failed logins in a row, before EyeSuite's MySQL blocks this PC (it does at " +
                     MySqlConnectBackoff.ServerDefaultMaxConnectErrors + "). Last error: " + (error ?? "unknown") +
                     " Fix the cause, then use Test connection.");
        }

        public void Reset()
        {
            ConsecutiveFailures = 0;
            ConsecutiveServerFailures = 0;
            LastFailure = null;
            LastError = null;
            RequiresAttention = false;
            AttentionReason = null;
        }

        /// <summary>
        /// Rebuilds the state a previous process persisted, so a restart does not forget it.
        /// </summary>
        public static MySqlConnectRetryState Restore(
            int consecutiveFailures,
            int consecutiveServerFailures,
            DateTime? lastFailure,
            string lastError,
            bool requiresAttention,
            string attentionReason) =>
            new MySqlConnectRetryState
            {
                ConsecutiveFailures = Math.Max(0, consecutiveFailures),
                ConsecutiveServerFailures = Math.Max(0, consecutiveServerFailures),
                LastFailure = lastFailure,
                LastError = lastError,
                RequiresAttention = requiresAttention,
                AttentionReason = attentionReason,
            };

        private void Stop(string reason)
        {
            RequiresAttention = true;
            AttentionReason = reason;
        }
    }
}
