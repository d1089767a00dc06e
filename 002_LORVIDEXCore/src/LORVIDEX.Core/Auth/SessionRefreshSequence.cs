namespace LORVIDEX.Core.Auth
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The shared silent-refresh sequence behind every code path that needs a fresh access token:
    /// one vault read, one broker call and one published state, serialized so overlapping
    /// triggers cannot race. The platform-bound work (vault, broker, persistence, state
    /// publication) stays behind <see cref="ISessionRefreshHost"/>.
    /// </summary>
    public sealed class SessionRefreshSequence
    {
        /// <summary>A recent successful refresh answers a later trigger without another broker call.</summary>
        public static readonly TimeSpan RecentRefreshShortCircuitWindow = TimeSpan.FromSeconds(10);

        /// <summary>The access token must have at least this much life left to short-circuit.</summary>
        public static readonly TimeSpan RecentRefreshExpiryBuffer = TimeSpan.FromMinutes(1);

        /// <summary>Where the shared sequence's diagnostics come from by default.</summary>
        public const string DefaultSource = "AuthenticationService.TryRefreshSessionAsync";

        /// <summary>Status shown while the silent refresh runs.</summary>
        public const string RefreshingStatus = "Refreshing session";

        /// <summary>Analytics event name for a sign-in that did not produce a session.</summary>
        public const string SignInFailedEvent = "SignIn failed";

        /// <summary>Analytics event name for a completed sign-in (silent or interactive).</summary>
        public const string SignInSucceededEvent = "SignIn succeeded";

        /// <summary>
        /// Substring of the broker's error when the authorization server rejects the refresh
        /// (a standard OAuth error). Any other error is treated as transient.
        /// </summary>
        public const string RejectedErrorMarker = "invalid_grant";

        private readonly IRefreshTokenVault vault;
        private readonly ISessionBroker broker;
        private readonly ISessionRefreshHost host;
        private readonly string audience;

        /// <summary>
        /// One refresh at a time. The vault read plus the broker call must be atomic across
        /// triggers - otherwise two overlapping triggers read the same token and race two refreshes.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1);

        private DateTime lastSuccessfulRefreshUtc = DateTime.MinValue;

        public SessionRefreshSequence(IRefreshTokenVault vault, ISessionBroker broker, ISessionRefreshHost host, string audience)
        {
            this.vault = vault ?? throw new ArgumentNullException(nameof(vault));
            this.broker = broker ?? throw new ArgumentNullException(nameof(broker));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.audience = audience;
        }

        /// <summary>UTC time of the last refresh that produced a complete session.</summary>
        public DateTime LastSuccessfulRefreshUtc => lastSuccessfulRefreshUtc;

        /// <summary>Username the most recently read refresh token is filed under, once one was found.</summary>
        public string RefreshTokenUsername { get; private set; }

        /// <summary>
        /// One silent refresh attempt.
        /// </summary>
        /// <returns>A detailed outcome so a caller can distinguish "nothing was stored" from "the
        /// sign-in was rejected".</returns>
        public async Task<SessionRefreshOutcomeKind> TryRefreshSessionDetailedAsync(string source)
        {
            source = string.IsNullOrWhiteSpace(source) ? DefaultSource : source;

            await refreshGate.WaitAsync().ConfigureAwait(true);
            try
            {
                host.PublishAuthState(SessionAuthState.Restoring);

                // A recent successful refresh already left a complete session with time to spare.
                // Answer from it rather than issuing another refresh grant.
                if (host.UtcNow - lastSuccessfulRefreshUtc < RecentRefreshShortCircuitWindow &&
                    !string.IsNullOrWhiteSpace(host.CurrentApiToken) &&
                    !host.TokenExpiresWithin(host.CurrentApiToken, RecentRefreshExpiryBuffer))
                {
                    host.PublishAuthState(SessionAuthState.Authenticated);

                    return SessionRefreshOutcomeKind.Succeeded;
                }

                var refreshToken = TryReadRefreshToken(out var readStatus);
                if (readStatus == RefreshTokenReadStatus.Unavailable)
                {
                    // The store could not be read at all. This is neither "no session" nor a
                    // rejected sign-in, so nothing is cleared.
                    await host.AppendDiagnosticAsync(source, "Silent session refresh waits: the refresh-token store could not be read.", null).ConfigureAwait(true);
                    host.PublishAuthState(SessionAuthState.WaitingForNetwork);

                    return SessionRefreshOutcomeKind.VaultUnavailable;
                }

                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    await host.AppendDiagnosticAsync(source, "Silent session refresh skipped because no refresh token is stored.", null).ConfigureAwait(true);
                    host.PublishAuthState(SessionAuthState.SignInRequired);

                    return SessionRefreshOutcomeKind.NoRefreshToken;
                }

                var attemptStartedUtc = host.UtcNow;

                try
                {
                    host.UpdateStatus(RefreshingStatus);

                    var refreshResult = await broker.RefreshAsync(refreshToken, audience).ConfigureAwait(true);
                    if (refreshResult.IsError)
                    {
                        var rejected = !string.IsNullOrWhiteSpace(refreshResult.Error) &&
                                       refreshResult.Error.IndexOf(RejectedErrorMarker, StringComparison.OrdinalIgnoreCase) >= 0;

                        await host.AppendDiagnosticAsync(
                            source,
                            $"Silent session refresh failed. error={refreshResult.Error} classification={(rejected ? "rejected" : "transient")}",
                            null).ConfigureAwait(true);
                        host.TrackSignIn(
                            SignInFailedEvent,
                            new Dictionary<string, string>
                            {
                                ["method"] = "cached-token",
                                ["stage"] = rejected ? "refresh-rejected" : "refresh-transient",
                                ["error"] = refreshResult.Error ?? string.Empty,
                                ["source"] = source
                            },
                            null);

                        if (rejected)
                        {
                            // Only an authorization-server rejection proves the refresh token is gone.
                            // Only then does the sequence clear it and ask for a fresh sign-in.
                            ClearStoredRefreshToken();
                            host.PublishAuthState(SessionAuthState.SignInRequired);

                            return SessionRefreshOutcomeKind.Rejected;
                        }

                        // Any other error is temporary: keep the stored token and let the next
                        // cycle retry.
                        host.PublishAuthState(SessionAuthState.WaitingForNetwork);

                        return SessionRefreshOutcomeKind.TransientError;
                    }

                    // Keep the existing identity token when the refresh did not advance the id_token.
                    var refreshedIdentityToken = !string.IsNullOrWhiteSpace(refreshResult.IdentityToken)
                        ? refreshResult.IdentityToken
                        : host.CurrentIdentityToken;
                    var refreshedAccessToken = refreshResult.AccessToken;

                    // Refresh token rotation: keep the stored token when none is returned.
                    var refreshedRefreshToken = !string.IsNullOrWhiteSpace(refreshResult.RefreshToken)
                        ? refreshResult.RefreshToken
                        : refreshToken;

                    await host.ConfigureSessionAsync(refreshedIdentityToken, refreshedAccessToken, refreshedRefreshToken, source).ConfigureAwait(true);

                    var hasUsableSession = host.IsAuthenticated();
                    if (!hasUsableSession)
                    {
                        // A refresh that does not yield a usable session must not unlock the UI;
                        // the next automatic cycle retries.
                        await host.AppendDiagnosticAsync(source, "Silent session refresh produced incomplete or expired auth state.", null).ConfigureAwait(true);
                        host.TrackSignIn(
                            SignInFailedEvent,
                            new Dictionary<string, string>
                            {
                                ["method"] = "cached-token",
                                ["stage"] = "incomplete-state",
                                ["source"] = source
                            },
                            null);
                        host.PublishAuthState(SessionAuthState.WaitingForNetwork);

                        return SessionRefreshOutcomeKind.IncompleteState;
                    }

                    lastSuccessfulRefreshUtc = host.UtcNow;
                    await host.AppendDiagnosticAsync(source, "Silent session refresh succeeded.", null).ConfigureAwait(true);
                    host.TrackSignIn(
                        SignInSucceededEvent,
                        new Dictionary<string, string>
                        {
                            ["method"] = "cached-token",
                            ["source"] = source
                        },
                        new Dictionary<string, double>
                        {
                            ["durationMs"] = (host.UtcNow - attemptStartedUtc).TotalMilliseconds
                        });

                    // Only an authenticated refresh unlocks the UI.
                    host.PublishAuthState(SessionAuthState.Authenticated);

                    return SessionRefreshOutcomeKind.Succeeded;
                }
                catch (Exception ex)
                {
                    await host.AppendDiagnosticAsync(source, "Silent session refresh failed with an exception.", ex).ConfigureAwait(true);
                    host.TrackSignIn(
                        SignInFailedEvent,
                        new Dictionary<string, string>
                        {
                            ["method"] = "cached-token",
                            ["stage"] = "refresh-exception",
                            ["error"] = ex.Message,
                            ["source"] = source
                        },
                        null);

                    // An exception is never "no session stored": keep what we have and let the
                    // next cycle retry.
                    host.PublishAuthState(SessionAuthState.WaitingForNetwork);

                    return SessionRefreshOutcomeKind.TransientError;
                }
            }
            finally
            {
                refreshGate.Release();
            }
        }

        // Reads the stored refresh token for the host's preferred username and remembers the
        // username it was filed under. An unreadable store is reported as Unavailable.
        private string TryReadRefreshToken(out RefreshTokenReadStatus status)
        {
            try
            {
                var entry = vault.TryRead(host.ResolveRefreshTokenUsername());
                if (entry == null)
                {
                    status = RefreshTokenReadStatus.NothingStored;
                    return null;
                }

                RefreshTokenUsername = entry.Username;
                status = string.IsNullOrWhiteSpace(entry.RefreshToken)
                    ? RefreshTokenReadStatus.NothingStored
                    : RefreshTokenReadStatus.Found;

                return entry.RefreshToken;
            }
            catch
            {
                status = RefreshTokenReadStatus.Unavailable;
                return null;
            }
        }

        // Discards the stored refresh token, e.g. when the authorization server rejected it.
        private void ClearStoredRefreshToken()
        {
            try
            {
                vault.ClearAll();
            }
            catch
            {
                // Best effort.
            }

            RefreshTokenUsername = null;
        }
    }
}
