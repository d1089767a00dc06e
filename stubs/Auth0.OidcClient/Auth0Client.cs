// Stand-in for Auth0.OidcClient.Auth0Client (the Auth0 sign-in SDK is not served here): a plain client of the
// token endpoint, POST {base}/oauth/token, which the local cloud stand-in (stubs/CloudApi) serves.
// {base} is https://{Domain}; a Domain written as a URL ("http://127.0.0.1:5093") is used as given, and one
// written as "127.0.0.1:PORT" is taken as http (the cloud stand-in listens on 127.0.0.1 only, without TLS).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Auth0.OidcClient
{
    public class Auth0Client
    {
        private const string InteractiveUnavailable =
            "Interactive sign-in is not available: this build uses an Auth0 stand-in that cannot open a browser; sign in again from a stored session (refresh token).";

        private static readonly HttpClient sHttp = new HttpClient();
        private readonly Auth0ClientOptions mOptions;

        public Auth0Client(Auth0ClientOptions options)
        {
            mOptions = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// The real SDK signs in through the system browser at {base}/authorize. No browser can be opened here, and the
        /// callers pass no credential (only audience, connection, login_hint), so this returns an error result.
        /// </summary>
        public Task<LoginResult> LoginAsync(IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(new LoginResult(InteractiveUnavailable));
        }

        /// <summary>The refresh grant; the extra parameters (e.g. audience) are sent with it. Failures come back as an error result.</summary>
        public async Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, IDictionary<string, string> extraParameters = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = mOptions.ClientId ?? "",
                ["refresh_token"] = refreshToken ?? ""
            };
            if (extraParameters != null)
            {
                foreach (var pair in extraParameters)
                {
                    if (!form.ContainsKey(pair.Key)) form[pair.Key] = pair.Value;
                }
            }

            try
            {
                using (var response = await sHttp.PostAsync(TokenEndpoint(), new FormUrlEncodedContent(form), cancellationToken).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject body = null;
                    try { body = JObject.Parse(text); }
                    catch (JsonException) { }

                    string error = (string)body?["error"];
                    if (!response.IsSuccessStatusCode || !string.IsNullOrEmpty(error))
                    {
                        return new RefreshTokenResult { Error = error ?? ("HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase) };
                    }
                    if (body == null)
                    {
                        return new RefreshTokenResult { Error = "The token endpoint did not answer with JSON." };
                    }
                    return new RefreshTokenResult
                    {
                        AccessToken = (string)body["access_token"],
                        IdentityToken = (string)body["id_token"],
                        RefreshToken = (string)body["refresh_token"]
                    };
                }
            }
            catch (HttpRequestException tError)
            {
                return new RefreshTokenResult { Error = tError.Message };
            }
        }

        /// <summary>The real SDK ends the browser session at {base}/v2/logout; there is none here, so nothing remote is cleared.</summary>
        public Task LogoutAsync()
        {
            return Task.CompletedTask;
        }

        private Uri TokenEndpoint()
        {
            string domain = (mOptions.Domain ?? "").Trim().TrimEnd('/');
            string baseUrl = domain.Contains("://") ? domain
                : domain.StartsWith("127.0.0.1", StringComparison.Ordinal) ? "http://" + domain
                : "https://" + domain;
            return new Uri(baseUrl + "/oauth/token");
        }
    }
}
