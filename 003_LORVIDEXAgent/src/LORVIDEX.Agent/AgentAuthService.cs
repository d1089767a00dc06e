/*
 * Keeps an agent's token session alive by exchanging the persisted refresh token for new access
 * and id tokens at the token endpoint of the configured domain. The refresh token lives only in
 * the token store, while the access token, id token and expiry are held in memory. After a
 * restart, TryRefreshAsync must succeed before AccessToken has a value. A rejected grant clears
 * the store, after which DescribeStatusAsync reports the agent as unpaired.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using LORVIDEX.Core.Auth;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

/// <summary>
/// Agent-side Auth0 session. Pairing is human-driven interactive login inside the app
/// (Connections blade). Once paired, the persisted refresh token is exchanged for access tokens.
/// </summary>
internal sealed class AgentAuthService
{
    /// <summary>
    /// A single client shared by all instances, so connections are reused across refreshes.
    /// </summary>
    private static readonly HttpClient sHttpClient = new();

    private readonly AgentSettings mSettings;
    private readonly ITokenStore mTokenStore;
    private readonly IDiagnosticsSink mLog;

    private string? mAccessToken;
    private string? mIdToken;
    /// <summary>
    /// DateTime.MinValue means no access token has been obtained in this process, or the session
    /// was forgotten.
    /// </summary>
    private DateTime mAccessTokenExpiryUtc = DateTime.MinValue;

    public AgentAuthService(AgentSettings settings, ITokenStore tokenStore, IDiagnosticsSink log)
    {
        mSettings = settings;
        mTokenStore = tokenStore;
        mLog = log;
    }

    public string? AccessToken => mAccessToken;
    public string? IdToken => mIdToken;
    public DateTime AccessTokenExpiryUtc => mAccessTokenExpiryUtc;

    /// <summary>
    /// Drops only the in-memory tokens and keeps the stored refresh token, so the agent stays
    /// paired and the next TryRefreshAsync restores a session.
    /// </summary>
    public void ForgetSession()
    {
        mAccessToken = null;
        mIdToken = null;
        mAccessTokenExpiryUtc = DateTime.MinValue;
    }

    public async Task<string> DescribeStatusAsync()
    {
        var refreshToken = await mTokenStore.TryReadRefreshTokenAsync();
        var account = await mTokenStore.TryReadAccountHintAsync();
        // Paired state comes from the token store alone. A paired agent whose refresh has never
        // succeeded still reports paired, with no access token yet.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return "auth=unpaired (pair from the app: Connections -> Always-on agent -> Pair agent)";
        }

        var expiry = string.IsNullOrWhiteSpace(mAccessToken)
            ? "no access token yet"
            : $"access token expires {mAccessTokenExpiryUtc:o}";
        return $"auth=paired account={account ?? "(unknown)"} {expiry}";
    }

    /// <summary>
    /// Exchanges the stored refresh token for a fresh access and id token and, when the server
    /// rotates the refresh token, persists the new one before returning so the session survives
    /// restart. Returns false when unpaired or when the exchange fails.
    /// </summary>
    public async Task<bool> TryRefreshAsync()
    {
        var refreshToken = await mTokenStore.TryReadRefreshTokenAsync();
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            await mLog.AppendAsync("AgentAuth", "stage=refresh outcome=unpaired");
            return false;
        }

        try
        {
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = mSettings.Auth0ClientId,
                ["refresh_token"] = refreshToken,
                ["audience"] = mSettings.Auth0Audience,
            };
            using var body = new FormUrlEncodedContent(form);
            var response = await sHttpClient.PostAsync(
                $"{(mSettings.Auth0Domain.Contains("://") ? "" : "https://")}{mSettings.Auth0Domain}/oauth/token",
                body);
            var responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Only a body mentioning invalid_grant counts as permanent. Other failures, such
                // as server errors, are logged as transient and leave the stored token for a later
                // retry.
                var rejected = responseText.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase);
                await mLog.AppendAsync(
                    "AgentAuth",
                    $"stage=refresh outcome={(rejected ? "rejected" : "transient")} status={(int)response.StatusCode}");
                if (rejected)
                {
                    // The refresh token is dead (revoked/absolute-lifetime expiry): clear the
                    // stored session so the agent reports "unpaired" instead of looping forever.
                    await mTokenStore.ClearAsync();
                }

                return false;
            }

            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;
            var accessToken = root.TryGetProperty("access_token", out var accessProp) ? accessProp.GetString() : null;
            var nextRefreshToken = root.TryGetProperty("refresh_token", out var refreshProp) ? refreshProp.GetString() : null;
            var idToken = root.TryGetProperty("id_token", out var idProp) ? idProp.GetString() : null;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                await mLog.AppendAsync("AgentAuth", "stage=refresh outcome=no-access-token");
                return false;
            }

            mAccessToken = accessToken;
            if (!string.IsNullOrWhiteSpace(idToken))
            {
                mIdToken = idToken;
            }

            // The expiry is written straight into the field. When the expiry claim cannot be read,
            // a lifetime of 30 minutes from now is assumed, so callers still have a refresh
            // deadline.
            if (!JwtClaims.TryGetExpirationUtc(accessToken, out mAccessTokenExpiryUtc))
            {
                mAccessTokenExpiryUtc = DateTime.UtcNow.AddMinutes(30);
            }

            // Persisting only when the value changed avoids rewriting the store on every refresh;
            // the existing account hint is carried over with the new token.
            if (!string.IsNullOrWhiteSpace(nextRefreshToken) && !string.Equals(nextRefreshToken, refreshToken, StringComparison.Ordinal))
            {
                // Rotation: the spent refresh token is invalid from this moment; persist the new one.
                var account = await mTokenStore.TryReadAccountHintAsync();
                await mTokenStore.PersistRefreshTokenAsync(nextRefreshToken, account);
            }

            await mLog.AppendAsync(
                "AgentAuth",
                $"stage=refresh outcome=succeeded accessTokenExpiresUtc={mAccessTokenExpiryUtc:o}");
            return true;
        }
        catch (Exception error)
        {
            await mLog.AppendAsync("AgentAuth", "stage=refresh outcome=exception", error);
            return false;
        }
    }
}
