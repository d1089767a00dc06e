/*
 * Sends one JSON POST to an entity endpoint and reports the outcome through the same
 * ApiGetResult<T> and reason strings as the GET path. Nothing is thrown except on a null client or
 * a null apiBase. BuildEntityUri gives the collection address with no query. PostJsonAsync
 * serializes the body with Json.NET, attaches an optional bearer token and reads any reply back as
 * T.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The POST companion of <see cref="NonInteractiveApiGet"/>: one polite POST against the
    /// VM's entity API for callers that must never put up UI, with the same statuses and results.
    /// </summary>
    public static class NonInteractiveApiPost
    {
        public static Uri BuildEntityUri(Uri apiBase, string entityName)
        {
            if (apiBase == null)
            {
                throw new ArgumentNullException(nameof(apiBase));
            }

            // Setting Query to empty drops any query on apiBase, unlike the GET builder, which
            // pins locationid; trimming trailing slashes leaves exactly one separator before the
            // entity name.
            return new UriBuilder(apiBase)
            {
                Path = apiBase.AbsolutePath.TrimEnd('/') + "/" + (entityName ?? string.Empty),
                Query = string.Empty
            }.Uri;
        }

        /// <summary>
        /// Reasons match the GET: null on a readable reply, otherwise unauthorized,
        /// http-&lt;status&gt;, bad-json, empty, timeout or exception:&lt;type name&gt;, with
        /// status 0 when nothing came back.
        /// </summary>
        public static async Task<ApiGetResult<T>> PostJsonAsync<T>(HttpClient client, Uri requestUri, object body, string bearerToken, CancellationToken cancellationToken) where T : class
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUri))
                {
                    // Serialization runs inside the outer try but outside the inner JSON catch, so
                    // a body that Json.NET cannot serialize is reported as exception:<type name>
                    // with status 0 rather than bad-json. A null body is sent as the literal null.
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    if (!string.IsNullOrWhiteSpace(bearerToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                    }

                    using (HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        int status = (int)response.StatusCode;
                        // Checked first so a 401 reports unauthorized instead of http-401.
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
                            // An empty or whitespace reply, or a literal null, yields a null value
                            // and the empty reason alongside the success status.
                            value = string.IsNullOrWhiteSpace(payload) ? null : JsonConvert.DeserializeObject<T>(payload);
                        }
                        catch (JsonException)
                        {
                            return new ApiGetResult<T>(null, status, "bad-json");
                        }

                        return new ApiGetResult<T>(value, status, value == null ? "empty" : null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation and HttpClient timeouts both arrive here; a timeout does not
                // show whether the server received the POST.
                return new ApiGetResult<T>(null, 0, "timeout");
            }
            catch (Exception ex)
            {
                return new ApiGetResult<T>(null, 0, "exception:" + ex.GetType().Name);
            }
        }
    }
}
