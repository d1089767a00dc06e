/*
 * Performs one GET against an entity endpoint and turns every outcome into an ApiGetResult<T>
 * instead of an exception. BuildEntityUri composes the address that GetJsonAsync then fetches. The
 * caller supplies the HttpClient, so timeout and connection reuse come from that client. Only a
 * null client or a null apiBase throws; transport, HTTP and JSON failures become a status code
 * plus a short reason string.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// One polite GET against the VM's entity API, for callers that must never put up UI.
    /// </summary>
    public static class NonInteractiveApiGet
    {
        /// <summary>The shape every caller uses: twenty seconds, which a LAN round trip never approaches.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

        /// <summary>The entity's collection URI: apiBase with the entity in the path and the location pinned.</summary>
        public static Uri BuildEntityUri(Uri apiBase, string entityName, string locationId)
        {
            if (apiBase == null)
            {
                throw new ArgumentNullException(nameof(apiBase));
            }

            // Trailing slashes on the base path are trimmed before the entity is appended, so a
            // base path of /api/ or /api with entity orders both give /api/orders. The query
            // replaces any query the base carried, and a null locationId still yields locationid=
            // with an empty value.
            return new UriBuilder(apiBase)
            {
                Path = apiBase.AbsolutePath.TrimEnd('/') + "/" + (entityName ?? string.Empty),
                Query = "locationid=" + Uri.EscapeDataString(locationId ?? string.Empty)
            }.Uri;
        }

        /// <summary>
        /// The reason is null only when a 2xx reply held a non-null value; otherwise it is
        /// unauthorized, http-&lt;status&gt;, bad-json, empty, timeout or exception:&lt;type
        /// name&gt;, with status 0 when no response arrived.
        /// </summary>
        public static async Task<ApiGetResult<T>> GetJsonAsync<T>(HttpClient client, Uri requestUri, string bearerToken, CancellationToken cancellationToken) where T : class
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                {
                    // A blank or whitespace token sends no Authorization header rather than an
                    // empty Bearer value.
                    if (!string.IsNullOrWhiteSpace(bearerToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                    }

                    using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        int status = (int)response.StatusCode;
                        // 401 is tested before the general success check so it gets its own reason
                        // instead of falling into http-401.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            return new ApiGetResult<T>(null, status, "unauthorized");
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            return new ApiGetResult<T>(null, status, "http-" + status);
                        }

                        string payload = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        T value;
                        try
                        {
                            // Absent or whitespace-only content counts as no value, and a JSON
                            // literal null also deserializes to null, so both end as empty with
                            // the success status kept.
                            value = string.IsNullOrWhiteSpace(payload) ? null : JsonConvert.DeserializeObject<T>(payload);
                        }
                        catch (JsonException)
                        {
                            // Malformed JSON keeps the 2xx status, so callers can tell the server
                            // answered but its payload could not be read.
                            return new ApiGetResult<T>(null, status, "bad-json");
                        }

                        return new ApiGetResult<T>(value, status, value == null ? "empty" : null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation and an HttpClient timeout both surface as
                // OperationCanceledException, so they share the timeout reason and status 0.
                return new ApiGetResult<T>(null, 0, "timeout");
            }
            catch (Exception ex)
            {
                // Any other failure, such as a DNS or connection error, is reduced to its
                // exception type name, e.g. exception:HttpRequestException.
                return new ApiGetResult<T>(null, 0, "exception:" + ex.GetType().Name);
            }
        }
    }
}
