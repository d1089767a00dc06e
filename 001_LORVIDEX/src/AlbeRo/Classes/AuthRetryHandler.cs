/*
 * Provides the app's token storage and 401 recovery: a refresh-token store on the Windows
 * PasswordVault, and an HTTP handler. The handler buffers each request body and sends it. On a 401
 * it asks AuthenticationService for a silent refresh, then resends a copy with App.aApiToken as
 * the bearer header. Vault reads turn storage failures into RefreshTokenVaultUnavailableException,
 * while clearing never throws.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Auth0.OidcClient;
using LORVIDEX.Core.Auth;
using Windows.Security.Credentials;

namespace AlbeRo.Classes
{
    public class AuthStatusUpdatedEventArgs : EventArgs
    {
        public AuthStatusUpdatedEventArgs() { }

        public string Status { get; set; }
    }

    /// <summary>
    /// Bridges the UWP <see cref="PasswordVault"/> to the
    /// <see cref="IRefreshTokenVault"/> contract.
    /// </summary>
    public sealed class PasswordVaultRefreshTokenVault : IRefreshTokenVault
    {
        /// <summary>
        /// Resource name under which every credential of this store is saved, read and removed;
        /// usernames tell the entries within it apart.
        /// </summary>
        private readonly string mResource;

        public PasswordVaultRefreshTokenVault(string resource)
        {
            mResource = resource;
        }

        /// <summary>
        /// Tries the preferred user first, then falls back to the first credential under the
        /// resource, so the entry returned may belong to another user; null means nothing is
        /// stored.
        /// </summary>
        public RefreshTokenEntry TryRead(string preferredUsername)
        {
            PasswordVault vault;
            try
            {
                vault = new PasswordVault();
            }
            catch (Exception e)
            {
                // If the vault cannot even be opened, this is reported with its HResult rather
                // than returned as an empty result.
                throw new RefreshTokenVaultUnavailableException(e.HResult, e);
            }

            PasswordCredential credential = null;

            if (!string.IsNullOrWhiteSpace(preferredUsername))
            {
                // A failed Retrieve for this user becomes null, which lets the resource-wide
                // fallback below run.
                credential = TryRetrieveCredential(vault, preferredUsername);
            }

            try
            {
                if (credential == null)
                {
                    credential = vault.FindAllByResource(mResource).FirstOrDefault();
                }
                if (credential == null)
                {
                    return null;
                }

                // Credentials listed by FindAllByResource come back without their password, so
                // this call loads it before Password is read.
                credential.RetrievePassword();
                return new RefreshTokenEntry(credential.UserName, credential.Password);
            }
            catch (Exception e) when (RefreshTokenVaultErrors.MeansNothingStored(e.HResult))
            {
                // Errors that RefreshTokenVaultErrors classifies as an empty store become null;
                // any other error here becomes RefreshTokenVaultUnavailableException.
                return null;
            }
            catch (Exception e)
            {
                throw new RefreshTokenVaultUnavailableException(e.HResult, e);
            }
        }

        public void Persist(string username, string refreshToken)
        {
            // PasswordVault.Add does not replace an existing entry, so drop any prior entry for
            // this user before storing the new token.
            PasswordVault vault = new PasswordVault();
            RemoveCredentialIfPresent(vault, username);
            // Errors from opening the vault or from Add are not caught here and reach the caller.
            vault.Add(new PasswordCredential(mResource, username, refreshToken));
        }

        public void ClearAll()
        {
            try
            {
                PasswordVault vault = new PasswordVault();
                // ToList takes a snapshot so that removing each credential does not change the
                // sequence being iterated.
                foreach (PasswordCredential credential in vault.FindAllByResource(mResource).ToList())
                {
                    vault.Remove(credential);
                }
            }
            catch
            {
                // Vault absence or corruption is not sign-out-blocking.
            }
        }

        /// <summary>
        /// Any Retrieve error, including the one raised for a missing entry, is treated as absence
        /// and yields null.
        /// </summary>
        private PasswordCredential TryRetrieveCredential(PasswordVault vault, string username)
        {
            try
            {
                return vault.Retrieve(mResource, username);
            }
            catch
            {
                return null;
            }
        }

        private void RemoveCredentialIfPresent(PasswordVault vault, string username)
        {
            PasswordCredential existing = TryRetrieveCredential(vault, username);
            if (existing != null)
            {
                vault.Remove(existing);
            }
        }
    }

    /// <summary>
    /// Delegating handler for the app's API <see cref="HttpClient"/>. On a 401 it performs one
    /// silent refresh via <see cref="AuthenticationService.TryRefreshSessionAsync"/> and replays
    /// the request once with the fresh token; a second 401 (or a failed refresh) surfaces as a
    /// normal response so call sites decide what to do.
    /// </summary>
    public class AuthRetryHandler : DelegatingHandler
    {
        public AuthRetryHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
            {
                // Buffer the body up front so a replay never tries to re-read a consumed stream.
                await request.Content.LoadIntoBufferAsync();
            }

            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

            // Only a 401 triggers a refresh; every other status, including 403, passes through
            // untouched.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            await App.AppendAuthDiagnosticAsync(
                nameof(AuthRetryHandler),
                $"401 Unauthorized for {request.Method} {request.RequestUri}; attempting silent refresh and one replay.",
                null);

            bool refreshed;
            try
            {
                refreshed = await AuthenticationService.TryRefreshSessionAsync(nameof(AuthRetryHandler));
            }
            catch (Exception e)
            {
                await App.AppendAuthDiagnosticAsync(
                    nameof(AuthRetryHandler),
                    "Silent refresh threw unexpectedly; returning the original 401.",
                    e);
                return response;
            }

            // If a refresh reports success but leaves App.aApiToken blank, the original 401 is
            // still returned, because there is no token to replay with.
            if (!refreshed || string.IsNullOrWhiteSpace(App.aApiToken))
            {
                return response;
            }

            // The clone also copies the stale Authorization header, which the next line
            // overwrites.
            HttpRequestMessage replay = await CloneRequestAsync(request);
            replay.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.aApiToken);
            // The 401 response is disposed only once a replay is certain, since it will no longer
            // be returned.
            response.Dispose();

            // Sending through base skips this handler's retry logic, so the request is replayed at
            // most once. Its response, even another 401, is returned as is.
            HttpResponseMessage replayResponse = await base.SendAsync(replay, cancellationToken);
            await App.AppendAuthDiagnosticAsync(
                nameof(AuthRetryHandler),
                $"Replay after silent refresh for {replay.Method} {replay.RequestUri} returned {(int)replayResponse.StatusCode}.",
                null);
            return replayResponse;
        }

        /// <summary>
        /// <see cref="HttpRequestMessage"/> can be sent only once, so replaying needs a fresh
        /// instance. The caller has already ensured <c>Content</c> is fully buffered.
        /// </summary>
        private static async Task<HttpRequestMessage> CloneRequestAsync(HttpRequestMessage request)
        {
            var clone = new HttpRequestMessage(request.Method, request.RequestUri);
            clone.Version = request.Version;

            foreach (var header in request.Headers)
            {
                // TryAddWithoutValidation copies the values without re-parsing them, and a false
                // result is ignored.
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (request.Content != null)
            {
                // Because the body was buffered before the first send, this read returns the same
                // bytes again. They are wrapped in new content that carries over the original
                // content headers.
                byte[] buffer = await request.Content.ReadAsByteArrayAsync();
                var content = new ByteArrayContent(buffer);
                foreach (var header in request.Content.Headers)
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                clone.Content = content;
            }

            return clone;
        }
    }
}
