/*
 * Manages sign-in against Auth0 through static members and shared App fields: an interactive
 * login, a silent refresh from a stored refresh token, and sign-out. Login and refresh both hand
 * their tokens to ConfigureSessionAsync. It fills in the user profile, the API token, the mobile
 * service user and the stored refresh token, then arms the session refresh coordinator. Silent
 * refreshes run one at a time behind a semaphore and end in a SessionRefreshOutcome, each paired
 * with a published auth state. The token store and the refresh call sit behind the replaceable
 * Vault and Broker properties, and the Auth0 client is created lazily and dropped on logout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Auth0.OidcClient;
using Auth0.SDK;
using IdentityModel.OidcClient;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json.Linq;
using SessionRefreshOutcome = LORVIDEX.Core.Auth.SessionRefreshOutcomeKind;

namespace AlbeRo.Classes {
    public class AuthenticationService {
        private static string Auth0Domain { get { return App.aAuth0Domain; } }
        /// <summary>
        /// Prefix for custom claim names: GetClaimValue only matches a claim whose type is this
        /// prefix followed by the requested name, such as the prefix plus "tenantid".
        /// </summary>
        private const string ClaimNamespace = "https://claims.example/";

        /// <summary>
        /// Resource name handed to the default vault on first use, so every entry written by
        /// PersistRefreshToken lands under this one resource.
        /// </summary>
        private const string RefreshTokenVaultResource = "LORVIDEX.Auth0.RefreshToken";

        /// <summary>
        /// Single-slot gate: only one silent refresh runs at a time, and later callers wait for it
        /// rather than start a parallel refresh with the same refresh token.
        /// </summary>
        private static readonly SemaphoreSlim sRefreshGate = new SemaphoreSlim(1, 1);
        private const string Auth0Audience = "https://api.example";
        /// <summary>
        /// Set only after a silent refresh fully succeeds. MinValue makes the short-circuit window
        /// test fail until the first success, and Login never updates it.
        /// </summary>
        private static DateTime sLastSuccessfulRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// If a refresh succeeded less than this long ago and the API token still has over a minute
        /// left, a queued caller returns Succeeded without reading the vault or calling Auth0.
        /// </summary>
        private static readonly TimeSpan RecentRefreshShortCircuitWindow = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Default look-ahead for EnsureFreshSessionAsync. A token expiring within five minutes
        /// counts as stale.
        /// </summary>
        private static readonly TimeSpan DefaultPreflightExpiryBuffer = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Throttle for vault-unavailable telemetry, so repeated refresh attempts while the store
        /// is unreadable log at most once per interval.
        /// </summary>
        private static readonly TimeSpan VaultUnavailableReportInterval = TimeSpan.FromMinutes(10);
        private static DateTime sLastVaultUnavailableReportUtc = DateTime.MinValue;

        /// <summary>
        /// Shared by Login, the default broker and Logout. Login replaces it, the broker creates it
        /// only when null, and Logout sets it back to null.
        /// </summary>
        private static Auth0Client client;
        /// <summary>
        /// Last account key that successfully read or wrote the vault. ResolveRefreshTokenUsername
        /// falls back to it when no profile name or saved username exists.
        /// </summary>
        private static string sRefreshTokenUsername;
        private static LORVIDEX.Core.Auth.IRefreshTokenVault sVault;
        private static LORVIDEX.Core.Auth.ISessionBroker sBroker;
        /// <summary>
        /// Static event raised with a null sender, carrying short progress text such as "Refreshing
        /// session".
        /// </summary>
        public static event EventHandler<AuthStatusUpdatedEventArgs> StatusUpdated;

        /// <summary>
        /// Refresh-token store; replaceable so tests can inject fakes.
        /// </summary>
        public static LORVIDEX.Core.Auth.IRefreshTokenVault Vault
        {
            // Created lazily on first access. Assigning null makes the next read build a fresh
            // default vault again.
            get { return sVault ?? (sVault = new PasswordVaultRefreshTokenVault(RefreshTokenVaultResource)); }
            set { sVault = value; }
        }

        /// <summary>
        /// Seam over the Auth0 refresh call; replaceable so tests can drive the refresh
        /// path without a real Auth0 token. Production impl wraps Auth0Client.RefreshTokenAsync.
        /// </summary>
        public static LORVIDEX.Core.Auth.ISessionBroker Broker
        {
            // Lazily defaults to the Auth0-backed broker. As with Vault, assigning null restores
            // the default on the next read.
            get { return sBroker ?? (sBroker = new Auth0ClientSessionBroker()); }
            set { sBroker = value; }
        }

        private sealed class Auth0ClientSessionBroker : LORVIDEX.Core.Auth.ISessionBroker
        {
            public async Task<LORVIDEX.Core.Auth.BrokerRefreshResult> RefreshAsync(string refreshToken, string audience)
            {
                // Reuses the client left by Login when there is one, so a refresh after Logout,
                // which clears it, builds a new client from the current options.
                client = client ?? CreateClient();

                // The audience is sent on refresh as well as on login so the renewed access token
                // is issued for the same API.
                var extraParameters = new Dictionary<string, string>
                {
                    ["audience"] = audience
                };

                var tResult = await client.RefreshTokenAsync(refreshToken, extraParameters);
                // Copies only the fields the refresh path reads into the broker-neutral result, so
                // callers never see the Auth0 result type.
                return new LORVIDEX.Core.Auth.BrokerRefreshResult
                {
                    IsError = tResult.IsError,
                    Error = tResult.Error,
                    AccessToken = tResult.AccessToken,
                    IdentityToken = tResult.IdentityToken,
                    RefreshToken = tResult.RefreshToken
                };
            }
        }

        /// <summary>
        /// Always builds a new client before the interactive login, replacing any shared one. A
        /// thrown login error is logged and rethrown, while an error result is logged and returned
        /// to the caller.
        /// </summary>
        public static async Task<LoginResult> Login()
        {
            client = CreateClient();

            var extraParameters = new Dictionary<string, string>
            {
                ["audience"] = Auth0Audience
            };

            // Opting out of single sign-on pins the login to one named connection rather than
            // letting the identity provider choose.
            if (App.aOptOutSSO)
            {
                extraParameters["connection"] = "Unified";
            }

            // Pre-fills the login form with the last remembered username when the app settings
            // hold one.
            if (App.mAppSettings.Values.ContainsKey("lastusername"))
            {
                extraParameters["login_hint"] = App.mAppSettings.Values["lastusername"].ToString();
            }

            var loginStopwatch = Stopwatch.StartNew();
            LoginResult tLoginResult;
            try
            {
                tLoginResult = await client.LoginAsync(extraParameters);
            }
            catch (Exception tError)
            {
                App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                {
                    { "method", "interactive" },
                    { "stage", "auth0-login" },
                    { "error", tError.Message }
                }, null);
                // Rethrown after logging, so the caller still sees the exception. No auth state is
                // published on this path.
                throw;
            }

            if (!tLoginResult.IsError)
            {
                UpdateStatus("Connecting to cloud");

                try
                {
                    // Throws when Auth0 returned no access or identity token, or when a claim
                    // cannot be converted. The catch below records it as the configure-session
                    // stage.
                    await ConfigureSessionAsync(
                        tLoginResult.IdentityToken,
                        tLoginResult.AccessToken,
                        tLoginResult.RefreshToken,
                        "AuthenticationService.Login");
                }
                catch (Exception tError)
                {
                    App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                    {
                        { "method", "interactive" },
                        { "stage", "configure-session" },
                        { "error", tError.Message }
                    }, null);
                    throw;
                }

                loginStopwatch.Stop();
                App.LogTelemetry("SignIn succeeded", null, new Dictionary<string, string>
                {
                    { "method", "interactive" }
                }, new Dictionary<string, double>
                {
                    { "durationMs", loginStopwatch.ElapsedMilliseconds }
                });

                // The returned task is not awaited. Publishing happens only after the session is
                // fully configured and success telemetry is logged.
                ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.Authenticated, LORVIDEX.Core.Hosting.ClientStatusCode.Authenticated);
                // Auto-pairing runs only after a successful interactive sign-in and is awaited, so
                // Login completes after pairing is attempted.
                await AgentPairingService.TryAutoPairAfterSignInAsync("AuthenticationService.Login(auto-repair)");
            }
            else
            {
                App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                {
                    { "method", "interactive" },
                    { "stage", "auth0-login" },
                    { "error", tLoginResult.Error ?? "" }
                }, null);
                ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.SignInRequired, LORVIDEX.Core.Hosting.ClientStatusCode.SignInRequired);
            }

            // Returned on both branches. Callers must check IsError themselves, since only
            // exceptions propagate as failures.
            return tLoginResult;
        }

        public static async Task<bool> TryRestoreSessionAsync(string source = null)
        {
            // Restore is the same silent refresh. Only the default source label differs, and it
            // shows up in telemetry and diagnostics.
            return await TryRefreshSessionAsync(string.IsNullOrWhiteSpace(source) ? "AuthenticationService.TryRestoreSessionAsync" : source);
        }

        public static Task<SessionRefreshOutcome> TryRestoreSessionDetailedAsync(string source = null)
        {
            return TryRefreshSessionDetailedAsync(
                string.IsNullOrWhiteSpace(source) ? "AuthenticationService.TryRestoreSessionDetailedAsync" : source);
        }

        public static async Task<bool> TryRefreshSessionAsync(string source = null)
        {
            var outcome = await TryRefreshSessionDetailedAsync(source);
            // Collapses the detailed outcome to a bool. VaultUnavailable, NoRefreshToken,
            // Rejected, TransientError and IncompleteState all become false.
            return outcome == SessionRefreshOutcome.Succeeded;
        }

        /// <summary>
        /// Refreshes the shared session if the stored access token is missing or within
        /// <paramref name="expiryBuffer"/> of expiry.
        /// </summary>
        public static async Task<bool> EnsureFreshSessionAsync(string source, TimeSpan? expiryBuffer = null)
        {
            // Example: with the default five-minute buffer, a token with three minutes left
            // triggers a refresh, while one with ten minutes left returns true at once.
            var buffer = expiryBuffer ?? DefaultPreflightExpiryBuffer;

            // This fast path runs without taking the refresh gate. Only a missing or nearly
            // expired token reaches TryRefreshSessionAsync.
            if (!string.IsNullOrWhiteSpace(App.aApiToken) &&
                !TokenValidator.ExpiresWithin(App.aApiToken, buffer))
            {
                return true;
            }

            return await TryRefreshSessionAsync(string.IsNullOrWhiteSpace(source) ? "AuthenticationService.EnsureFreshSessionAsync" : source);
        }

        /// <summary>
        /// Silent-refresh path using the stored refresh token.
        ///
        /// Transitions emitted:
        /// <list type="bullet">
        ///   <item><c>SigningInSilently</c> on entry.</item>
        ///   <item><c>Ready</c> on full success.</item>
        ///   <item><c>Unauthenticated</c> on empty / rejected refresh token.</item>
        ///   <item><c>AuthRejected</c> on transient refresh failures and incomplete auth state.</item>
        /// </list>
        /// </summary>
        public static async Task<SessionRefreshOutcome> TryRefreshSessionDetailedAsync(string source = null)
        {
            // Blank sources are replaced so telemetry and diagnostic entries always carry a label.
            source = string.IsNullOrWhiteSpace(source) ? "AuthenticationService.TryRefreshSessionAsync" : source;
            // Set on every path except the short-circuit. The finally block writes a diagnostic
            // entry only when it is non-null.
            string tDiagnosticAction = null;
            Exception tDiagnosticError = null;
            // Waits without a timeout. A caller queued behind a slow refresh waits for it to
            // finish.
            await sRefreshGate.WaitAsync();

            try
            {
                // Restoring is published on every entry, including calls that then short-circuit
                // straight to Authenticated.
                ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.Restoring, LORVIDEX.Core.Hosting.ClientStatusCode.Starting);

                // Example: a caller queued behind a refresh that succeeded four seconds ago, with
                // a token expiring in an hour, returns Succeeded here and never touches the vault
                // or the network.
                if (DateTime.UtcNow - sLastSuccessfulRefreshUtc < RecentRefreshShortCircuitWindow
                    && !string.IsNullOrWhiteSpace(App.aApiToken)
                    && !Auth0.SDK.TokenValidator.ExpiresWithin(App.aApiToken, TimeSpan.FromMinutes(1)))
                {
                    ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.Authenticated, LORVIDEX.Core.Hosting.ClientStatusCode.Authenticated);
                    return SessionRefreshOutcome.Succeeded;
                }

                // Keep the token store read off the calling thread.
                var tReadResult = await Task.Run(() => ReadRefreshTokenDetailed());
                var tReadStatus = tReadResult.Status;
                var tReadError = tReadResult.Error;
                var tRefreshToken = tReadResult.Token;
                // An unreadable store differs from an empty one. The stored token is left in place
                // and WaitingForNetwork is published, so a later attempt can still restore the
                // session.
                if (tReadStatus == LORVIDEX.Core.Auth.RefreshTokenReadStatus.Unavailable)
                {
                    tDiagnosticAction = "Silent session refresh waits: the refresh-token store could not be read ("
                        + tReadError + ").";
                    // Telemetry is throttled, but the diagnostic action and the published state
                    // still happen on every unavailable read.
                    if (ShouldReportVaultUnavailable())
                    {
                        App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                        {
                            { "method", "cached-token" },
                            { "stage", "vault-unavailable" },
                            { "error", tReadError ?? "" },
                            { "source", source }
                        }, null);
                    }
                    ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.WaitingForNetwork, LORVIDEX.Core.Hosting.ClientStatusCode.WaitingForNetwork);
                    return SessionRefreshOutcome.VaultUnavailable;
                }

                // An empty store needs an interactive login, so SignInRequired is published and no
                // Auth0 call is made.
                if (string.IsNullOrWhiteSpace(tRefreshToken))
                {
                    tDiagnosticAction = "Silent session refresh skipped because no refresh token is stored.";
                    ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.SignInRequired, LORVIDEX.Core.Hosting.ClientStatusCode.SignInRequired);
                    return SessionRefreshOutcome.NoRefreshToken;
                }

                // Times only the network refresh and session configuration, not the gate wait or
                // the vault read.
                var tRefreshStopwatch = Stopwatch.StartNew();
                try
                {
                    UpdateStatus("Refreshing session");

                    var tResult = await Broker.RefreshAsync(tRefreshToken, Auth0Audience);
                    if (tResult.IsError)
                    {
                        var tErrorText = tResult.Error ?? "";
                        // Only an error text containing invalid_grant, in any case, counts as
                        // rejected. For example "Invalid_Grant: revoked" is rejected, while an
                        // empty error or "server_error" is transient.
                        var tIsTokenRejected = !string.IsNullOrWhiteSpace(tErrorText)
                            && tErrorText.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0;
                        tDiagnosticAction = string.Format(
                            "Silent session refresh failed. error={0} classification={1}",
                            tErrorText,
                            tIsTokenRejected ? "rejected" : "transient");
                        App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                        {
                            { "method", "cached-token" },
                            { "stage", tIsTokenRejected ? "refresh-rejected" : "refresh-transient" },
                            { "error", tResult.Error ?? "" },
                            { "source", source }
                        }, null);
                        if (tIsTokenRejected)
                        {
                            // A rejected token is deleted so later refreshes report NoRefreshToken
                            // instead of retrying a token Auth0 refuses.
                            ClearStoredRefreshToken();
                            ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.SignInRequired, LORVIDEX.Core.Hosting.ClientStatusCode.SignInRequired);
                            return SessionRefreshOutcome.Rejected;
                        }
                        ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.WaitingForNetwork, LORVIDEX.Core.Hosting.ClientStatusCode.WaitingForNetwork);
                        return SessionRefreshOutcome.TransientError;
                    }

                    // Falls back to the identity token of the user already signed in when the
                    // refresh response omits one. ConfigureSessionAsync throws if both are blank.
                    var tRefreshIdentityToken = !string.IsNullOrWhiteSpace(tResult.IdentityToken)
                        ? tResult.IdentityToken
                        : App.aAuth0User?.IdToken;
                    // If Auth0 does not rotate the refresh token, the one just used is persisted
                    // again under the current account key.
                    var tNewRefreshToken = !string.IsNullOrWhiteSpace(tResult.RefreshToken)
                        ? tResult.RefreshToken
                        : tRefreshToken;

                    await ConfigureSessionAsync(tRefreshIdentityToken, tResult.AccessToken, tNewRefreshToken, source);
                    // The session can be configured yet still fail this app-level check. That is
                    // reported as IncompleteState rather than success, and the short-circuit
                    // timestamp is not set.
                    if (!StorageMgr.CheckIfAuthenticated())
                    {
                        tDiagnosticAction = "Silent session refresh produced incomplete or expired auth state.";
                        App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                        {
                            { "method", "cached-token" },
                            { "stage", "incomplete-state" },
                            { "source", source }
                        }, null);
                        ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.WaitingForNetwork, LORVIDEX.Core.Hosting.ClientStatusCode.WaitingForNetwork);
                        return SessionRefreshOutcome.IncompleteState;
                    }

                    // Recorded only after the authenticated check passes, so the short-circuit
                    // window begins with a fully configured session.
                    sLastSuccessfulRefreshUtc = DateTime.UtcNow;
                    tDiagnosticAction = "Silent session refresh succeeded.";

                    tRefreshStopwatch.Stop();
                    App.LogTelemetry("SignIn succeeded", null, new Dictionary<string, string>
                    {
                        { "method", "cached-token" },
                        { "source", source }
                    }, new Dictionary<string, double>
                    {
                        { "durationMs", tRefreshStopwatch.ElapsedMilliseconds }
                    });

                    ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.Authenticated, LORVIDEX.Core.Hosting.ClientStatusCode.Authenticated);
                    return SessionRefreshOutcome.Succeeded;
                }
                catch (Exception tError)
                {
                    // Exceptions from the broker, from session configuration or from claim
                    // conversion all end here as TransientError. Unlike invalid_grant, the stored
                    // token is kept.
                    tDiagnosticAction = "Silent session refresh failed with an exception.";
                    tDiagnosticError = tError;
                    App.LogTelemetry("SignIn failed", null, new Dictionary<string, string>
                    {
                        { "method", "cached-token" },
                        { "stage", "refresh-exception" },
                        { "error", tError.Message },
                        { "source", source }
                    }, null);
                    ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.WaitingForNetwork, LORVIDEX.Core.Hosting.ClientStatusCode.WaitingForNetwork);
                    return SessionRefreshOutcome.TransientError;
                }
            }
            finally
            {
                // Released before the diagnostic is written, so a slow diagnostic append never
                // holds up queued refreshes.
                sRefreshGate.Release();
                if (tDiagnosticAction != null)
                {
                    // Started without being awaited, so the outcome returns without waiting for
                    // the diagnostic write.
                    _ = App.AppendAuthDiagnosticAsync(source, tDiagnosticAction, tDiagnosticError);
                }
            }
        }

        /// <summary>
        /// Disarms periodic refresh first so a refresh cannot start partway through sign-out. The
        /// stored refresh token is deleted only when signing out of the identity provider too.
        /// </summary>
        public static async Task Logout(bool logoutFromIdentityProvider = true)
        {
            await App.AppendAuthDiagnosticAsync(
                "AuthenticationService.Logout",
                logoutFromIdentityProvider
                    ? "Signing out of the Auth0 session and clearing local auth state."
                    : "Clearing local auth state without signing out of the Auth0 session.",
                null);

            // Disarmed before any state is cleared, so the coordinator does not try to refresh
            // with a token that is about to be removed.
            SessionRefreshCoordinator.Disarm("AuthenticationService.Logout");

            if (logoutFromIdentityProvider)
            {
                // Deleting the token stops TryRefreshSessionDetailedAsync from silently restoring
                // this session. With logoutFromIdentityProvider false, the token stays and a later
                // restore can still succeed.
                ClearStoredRefreshToken();

                await AgentPairingService.WriteLogoutMarkerAsync("AuthenticationService.Logout");
            }

            if (logoutFromIdentityProvider && client != null)
            {
                await client.LogoutAsync();
            }

            // The shared client is dropped even after a local-only logout, so the next login or
            // refresh builds a new one.
            client = null;
            App.aApiToken = null;
            App.aAuth0Client = null;
            App.aAuth0User = null;

            App.aTenantId = null;
            // The location is reset to an empty string rather than null, unlike the tenant id.
            App.aLocationId = String.Empty;

            ClientHealthService.Instance.PublishAuthStateAsync(LORVIDEX.Core.Hosting.ClientAuthState.SignInRequired, LORVIDEX.Core.Hosting.ClientStatusCode.SignInRequired);
            ApiService.Instance.Clear();
        }

        /// <summary>
        /// offline_access is what makes Auth0 issue the refresh token that the silent path depends
        /// on.
        /// </summary>
        private static Auth0Client CreateClient()
        {
            return new Auth0Client(new Auth0ClientOptions
            {
                Domain = Auth0Domain,
                ClientId = App.auth0WindowsClientId,
                Scope = "openid profile email offline_access"
            });
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The steps are ordered: the user profile
        /// must be set before ConfigureUiData and PersistRefreshToken, which read the profile name.
        /// </summary>
        private static Task ConfigureSessionAsync(string identityToken, string accessToken, string refreshToken, string source)
        {
            // Both tokens are required. Throwing here leaves the earlier session state untouched,
            // because nothing has been assigned yet.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("Auth0 did not return an API access token.");
            }

            var tIdentityTokenForMobileService = !string.IsNullOrWhiteSpace(identityToken)
                ? identityToken
                : null;

            if (string.IsNullOrWhiteSpace(tIdentityTokenForMobileService))
            {
                throw new InvalidOperationException("Auth0 did not return an identity token.");
            }

            // The access token is only decoded to read its tenant, location, status and email
            // claims. A malformed token throws here before any state changes.
            var tJwt = new JwtSecurityTokenHandler().ReadJwtToken(accessToken);

            ConfigureAppForUser(tIdentityTokenForMobileService, tJwt);
            // The new API token is stored before the authorization header is rebuilt and before
            // the coordinator is armed with it.
            ConfigureUiApi(accessToken);
            ApiService.Instance.RebuildAuthorizationHeader();
            ConfigureUiData(tIdentityTokenForMobileService, source);
            // Persisted after the profile exists, so the vault key is the account name from the
            // new token's claims.
            PersistRefreshToken(refreshToken, source);
            SessionRefreshCoordinator.Arm(accessToken, source);

            return Task.CompletedTask;
        }

        private static void ConfigureAppForUser(string identityToken, JwtSecurityToken jwt)
        {
            // The profile's name field comes from the email claim. A missing claim stores a null
            // JSON value, whose ToString gives an empty string below.
            App.aAuth0User = new Auth0User
            {
                IdToken = identityToken,
                Profile = new JObject
                {
                    ["name"] = GetClaimValue(jwt, "email"),
                    ["tenantid"] = GetClaimValue(jwt, "tenantid"),
                    ["locationid"] = GetClaimValue(jwt, "locationid"),
                    ["tenantstatus"] = GetClaimValue(jwt, "tenantstatus")
                }
            };

            // An empty location claim leaves the previous App.aLocationId unchanged instead of
            // clearing it.
            var tLocationId = App.aAuth0User.Profile["locationid"].ToString();
            if (!string.IsNullOrEmpty(tLocationId))
            {
                App.aLocationId = tLocationId;
            }

            var tTenantId = App.aAuth0User.Profile["tenantid"].ToString();
            // Example: "42" sets the tenant id to 42, while "abc" or a missing claim leaves it
            // unchanged and logs which claims were present.
            if (!string.IsNullOrEmpty(tTenantId) && int.TryParse(tTenantId, out var tTenant))
            {
                App.aTenantId = tTenant;
            }
            else
            {
                // Telemetry breadcrumb for a missing or unparsable tenantid claim.
                App.LogTelemetry("LoginTenantClaimMissing", null, new Dictionary<string, string>
                {
                    { "tenantClaimPresent", string.IsNullOrEmpty(tTenantId) ? "false" : "true" },
                    { "locationClaimPresent", string.IsNullOrEmpty(tLocationId) ? "false" : "true" }
                }, null);
            }

            var tTenantStatus = App.aAuth0User.Profile["tenantstatus"].ToString();
            // A missing status becomes 0. A non-numeric value makes Convert.ToInt32 throw, which
            // fails the surrounding login or refresh.
            App.aTenantStatus = string.IsNullOrEmpty(tTenantStatus) ? 0 : Convert.ToInt32(tTenantStatus);
            App.aTelemetry.Context.User.AccountId = App.aAuth0User.Profile["name"].ToString();
        }

        private static void ConfigureUiApi(string accessToken)
        {
            App.aApiToken = accessToken;
        }

        private static void PersistRefreshToken(string refreshToken, string source)
        {
            // Nothing is written when Auth0 returns no refresh token or no account key can be
            // resolved. The previously stored entry is kept.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return;
            }

            var tRefreshTokenUsername = ResolveRefreshTokenUsername();
            if (string.IsNullOrWhiteSpace(tRefreshTokenUsername))
            {
                return;
            }

            try
            {
                // Persist under the current account key.
                Vault.Persist(tRefreshTokenUsername, refreshToken);
                // The remembered account key changes only after a successful write.
                sRefreshTokenUsername = tRefreshTokenUsername;
            }
            catch (Exception tError)
            {
                // Write failures are recorded as a diagnostic and swallowed, so sign-in still
                // succeeds without a persisted refresh token.
                _ = App.AppendAuthDiagnosticAsync(source, "Unable to persist Auth0 refresh token in PasswordVault.", tError);
            }
        }

        internal static string TryReadRefreshTokenForAgentPairing()
        {
            return TryReadRefreshToken();
        }

        /// <summary>
        /// Diagnostic-only non-mutating probe of the stored-session state. A probe failure
        /// reports <c>Unavailable</c> rather than <c>Missing</c>.
        /// </summary>
        public static LORVIDEX.Core.Auth.RefreshTokenReadStatus ReadStoredSessionStatus()
        {
            // Runs the same read as the refresh path and keeps only its status. It can still
            // update the remembered account key when a token is found.
            return ReadRefreshTokenDetailed().Status;
        }

        private static StoredRefreshTokenRead ReadRefreshTokenDetailed()
        {
            var tRead = new StoredRefreshTokenRead();
            // Passes the object's fields directly as out arguments, which is why
            // StoredRefreshTokenRead uses fields rather than properties.
            tRead.Token = TryReadRefreshToken(out tRead.Status, out tRead.Error);
            return tRead;
        }

        private static string TryReadRefreshToken()
        {
            LORVIDEX.Core.Auth.RefreshTokenReadStatus tStatus;
            string tError;
            return TryReadRefreshToken(out tStatus, out tError);
        }

        private static string TryReadRefreshToken(
            out LORVIDEX.Core.Auth.RefreshTokenReadStatus status,
            out string error)
        {
            error = null;
            try
            {
                // The key may be null when no profile, saved username or remembered key exists.
                // The vault decides what a null key returns.
                var tEntry = Vault.TryRead(ResolveRefreshTokenUsername());
                if (tEntry == null || string.IsNullOrWhiteSpace(tEntry.RefreshToken))
                {
                    status = LORVIDEX.Core.Auth.RefreshTokenReadStatus.NothingStored;
                    return null;
                }

                // Remembers the username stored with the entry, so later writes and reads can find
                // it when no profile is loaded.
                sRefreshTokenUsername = tEntry.Username;
                status = LORVIDEX.Core.Auth.RefreshTokenReadStatus.Found;
                return tEntry.RefreshToken;
            }
            catch (LORVIDEX.Core.Auth.RefreshTokenVaultUnavailableException tUnavailable)
            {
                status = LORVIDEX.Core.Auth.RefreshTokenReadStatus.Unavailable;
                error = tUnavailable.HResultText;
                return null;
            }
            catch (Exception tError)
            {
                // Fail toward restoring: an unexpected probe error is not proof the token is gone.
                status = LORVIDEX.Core.Auth.RefreshTokenReadStatus.Unavailable;
                // Example: an HResult of 5 is reported as "0x00000005", an eight-digit uppercase
                // hex code.
                error = "0x" + tError.HResult.ToString("X8");
                return null;
            }
        }

        private static bool ShouldReportVaultUnavailable()
        {
            var tNowUtc = DateTime.UtcNow;
            // The first call always reports, because the last report time starts at MinValue.
            // After a report at 12:00, calls until 12:10 return false.
            if (tNowUtc - sLastVaultUnavailableReportUtc < VaultUnavailableReportInterval)
            {
                return false;
            }

            sLastVaultUnavailableReportUtc = tNowUtc;
            return true;
        }

        private static void ClearStoredRefreshToken()
        {
            try
            {
                // Clears every stored entry, not only the current account's, and ignores store
                // failures.
                Vault.ClearAll();
            }
            catch
            {
                // Ignore cleanup failures.
            }

            // Reset even if clearing failed, so the next key lookup no longer falls back to the
            // old account.
            sRefreshTokenUsername = null;
        }

        private static string ResolveRefreshTokenUsername()
        {
            var tUsername = App.aAuth0User?.Profile?["name"]?.ToString();
            if (string.IsNullOrWhiteSpace(tUsername) && App.mAppSettings.Values.ContainsKey("lastusername"))
            {
                tUsername = App.mAppSettings.Values["lastusername"]?.ToString();
            }

            if (string.IsNullOrWhiteSpace(tUsername))
            {
                tUsername = sRefreshTokenUsername;
            }

            return string.IsNullOrWhiteSpace(tUsername)
                ? null
                : tUsername.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Holds one vault read: the status, the token when found, and an error code when the store
        /// was unavailable.
        /// </summary>
        private sealed class StoredRefreshTokenRead
        {
            public LORVIDEX.Core.Auth.RefreshTokenReadStatus Status;
            public string Token;
            public string Error;
        }

        private static void ConfigureUiData(string identityToken, string source)
        {
            // Resolve which token the mobile service client attaches for the current user.
            var tMobileServiceToken = LORVIDEX.Core.Auth.SessionConfigurationRules.ResolveMobileServiceToken(identityToken);

            // Named after the email-derived profile name, so ConfigureAppForUser must already have
            // set App.aAuth0User.
            App.aMobileServiceUser = new MobileServiceUser(App.aAuth0User.Profile["name"].ToString())
            {
                MobileServiceAuthenticationToken = tMobileServiceToken
            };

            // Assigning the current user is how later mobile service calls get the token resolved
            // above.
            App.aMobileService.CurrentUser = App.aMobileServiceUser;

            App.LogTelemetry("Auth delegation skipped (LEG-33)", null, new Dictionary<string, string>
            {
                { "source", source ?? "" }
            }, null);
        }

        // Returns the value of the named claim from the decoded JWT, or null if missing.
        private static string GetClaimValue(JwtSecurityToken jwt, string claimType)
        {
            // The first claim with the namespaced type wins, and a missing claim yields null
            // rather than throwing.
            return jwt.Claims
                .FirstOrDefault(x => x.Type == ClaimNamespace + claimType)
                ?.Value;
        }

        private static void UpdateStatus(string status)
        {
            // Does nothing when no handler is attached.
            StatusUpdated?.Invoke(null, new AuthStatusUpdatedEventArgs { Status = status });
        }
    }
}
