using System;
using System.Threading;
using System.Threading.Tasks;
using Auth0.SDK;
using SessionRefreshOutcome = LORVIDEX.Core.Auth.SessionRefreshOutcomeKind;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Owns the proactive half of session refresh. It arms a single timer that
    /// refreshes the session ahead of the access token's expiry, so an
    /// authenticated operator is not logged out mid-procedure. It never
    /// performs interactive login: when the refresh cannot continue it
    /// disarms and leaves the existing 401/timeout flow to surface a login
    /// prompt.
    ///
    /// SECURITY: this never logs token material or values derived from it
    /// beyond expiry timestamps.
    /// </summary>
    public static class SessionRefreshCoordinator
    {
        /// <summary>Refresh this far ahead of access-token expiry.</summary>
        private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Floor on the re-arm delay, so an already-expired or near-expired
        /// token cannot produce a zero or negative timer that spins the app.
        /// </summary>
        private static readonly TimeSpan MinimumDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Ceiling on the re-arm delay, forcing a periodic re-check of expiry.
        /// </summary>
        private static readonly TimeSpan MaximumDelay = TimeSpan.FromHours(12);

        /// <summary>
        /// Backoff applied when the refresh fails for a transient reason.
        /// Ordered: each consecutive transient failure advances the delay, and
        /// the last entry is held thereafter.
        /// </summary>
        private static readonly TimeSpan[] TransientRetryDelays = new[]
        {
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(15)
        };

        private static readonly object sSync = new object();
        private static Timer sTimer;
        private static int sConsecutiveTransientFailures;

        /// <summary>
        /// (Re)arms the proactive refresh timer from the expiry embedded in
        /// <paramref name="accessToken"/>.
        /// </summary>
        public static void Arm(string accessToken, string source)
        {
            if (!TokenValidator.TryGetExpirationUtc(accessToken, out var expiresUtc))
            {
                App.AppendAuthDiagnosticAsync(source,
                    "Proactive refresh not armed because the access token expiry could not be read.");
                return;
            }

            var delay = (expiresUtc - DateTime.UtcNow) - RefreshLeadTime;
            if (delay < MinimumDelay) delay = MinimumDelay;
            if (delay > MaximumDelay) delay = MaximumDelay;

            lock (sSync)
            {
                sConsecutiveTransientFailures = 0;
                ScheduleLocked(delay);
            }

            App.AppendAuthDiagnosticAsync(source,
                $"Proactive refresh armed. tokenExpiresUtc={expiresUtc:o} refreshInMinutes={delay.TotalMinutes:0.0}");
        }

        /// <summary>
        /// Arms the timer from the current access token if it is not already pending.
        /// </summary>
        public static void EnsureArmed(string source)
        {
            lock (sSync)
            {
                if (sTimer != null) return;
            }

            var token = App.aApiToken;
            if (!string.IsNullOrWhiteSpace(token))
            {
                Arm(token, source);
            }
        }

        /// <summary>Stops proactive refresh.</summary>
        public static void Disarm(string source)
        {
            lock (sSync)
            {
                if (sTimer != null)
                {
                    sTimer.Dispose();
                    sTimer = null;
                }
                sConsecutiveTransientFailures = 0;
            }

            App.AppendAuthDiagnosticAsync(source, "Proactive refresh disarmed.");
        }

        private static void ScheduleLocked(TimeSpan delay)
        {
            if (sTimer != null)
            {
                sTimer.Dispose();
                sTimer = null;
            }
            sTimer = new Timer(_ => { _ = OnTimerFiredAsync(); }, null, delay, Timeout.InfiniteTimeSpan);
        }

        private static async Task OnTimerFiredAsync()
        {
            lock (sSync)
            {
                // The timer fired; this instance is spent.
                if (sTimer != null)
                {
                    sTimer.Dispose();
                    sTimer = null;
                }
            }

            SessionRefreshOutcome outcome;
            try
            {
                outcome = await AuthenticationService.TryRefreshSessionDetailedAsync("SessionRefreshCoordinator.ProactiveRefresh");
            }
            catch (Exception ex)
            {
                // A timer callback has no caller to observe an exception, so an
                // unanticipated throw is logged and treated as transient.
                await App.AppendAuthDiagnosticAsync(
                    "SessionRefreshCoordinator.ProactiveRefresh",
                    "Proactive refresh threw unexpectedly; treating as transient.",
                    ex);
                outcome = SessionRefreshOutcome.TransientError;
            }

            switch (outcome)
            {
                case SessionRefreshOutcome.Succeeded:
                    lock (sSync) { sConsecutiveTransientFailures = 0; }
                    break;

                case SessionRefreshOutcome.TransientError:
                case SessionRefreshOutcome.IncompleteState:
                case SessionRefreshOutcome.VaultUnavailable:
                    // Still authenticated. Retry with bounded backoff so a
                    // momentary failure cannot cost the user their session.
                    TimeSpan retryDelay;
                    lock (sSync)
                    {
                        var index = Math.Min(sConsecutiveTransientFailures, TransientRetryDelays.Length - 1);
                        retryDelay = TransientRetryDelays[index];
                        sConsecutiveTransientFailures++;
                        ScheduleLocked(retryDelay);
                    }

                    await App.AppendAuthDiagnosticAsync(
                        "SessionRefreshCoordinator.ProactiveRefresh",
                        $"Proactive refresh hit a transient failure; retrying in {retryDelay.TotalMinutes:0.0} minutes.");
                    break;

                case SessionRefreshOutcome.NoRefreshToken:
                case SessionRefreshOutcome.Rejected:
                default:
                    // Interactive login is required and cannot be performed
                    // from a background timer. The existing 401/timeout
                    // flow will surface a login prompt on the next request.
                    await App.AppendAuthDiagnosticAsync(
                        "SessionRefreshCoordinator.ProactiveRefresh",
                        "Proactive refresh stopped: interactive login will be required. The existing 401/timeout flow handles the user experience.");
                    Disarm("SessionRefreshCoordinator.ProactiveRefresh");
                    break;
            }
        }
    }
}
