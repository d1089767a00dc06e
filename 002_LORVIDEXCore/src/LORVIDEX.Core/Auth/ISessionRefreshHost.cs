namespace LORVIDEX.Core.Auth
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Platform services behind the one shared silent-refresh sequence. Session persistence and
    /// state publication stay platform code, while the decision order behind them lives in one place.
    /// </summary>
    public interface ISessionRefreshHost
    {
        /// <summary>The current API token; null or blank when none is stored.</summary>
        string CurrentApiToken { get; }

        /// <summary>The current identity token, preserved when a refresh omits a new id_token.</summary>
        string CurrentIdentityToken { get; }

        /// <summary>
        /// The preferred username to look the refresh token up under in the keyed vault store.
        /// </summary>
        string ResolveRefreshTokenUsername();

        /// <summary>True when <paramref name="token"/> is expired or within <paramref name="buffer"/> of expiry.</summary>
        bool TokenExpiresWithin(string token, TimeSpan buffer);

        /// <summary>The clock the decision order arbitrates on. Tests supply a fake clock.</summary>
        DateTime UtcNow { get; }

        /// <summary>
        /// Persists the rotated tokens and configures the session state without publishing it.
        /// </summary>
        Task ConfigureSessionAsync(string identityToken, string accessToken, string refreshToken, string source);

        /// <summary>True when a usable session exists after configuration.</summary>
        bool IsAuthenticated();

        /// <summary>Publishes the authentication state.</summary>
        void PublishAuthState(SessionAuthState state);

        /// <summary>Appends a diagnostic message with an optional exception.</summary>
        Task AppendDiagnosticAsync(string source, string message, Exception exception);

        /// <summary>Tracks a named analytics event.</summary>
        void TrackSignIn(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics);

        /// <summary>Shows an operator-facing status string.</summary>
        void UpdateStatus(string status);
    }
}
