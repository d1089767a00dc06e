using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        /// <summary>
        /// HTTP to the cloud API. A relative path is resolved under the API URL setting
        /// (<see cref="App.aApiUrl"/>), as the agent's upload service builds its URIs; an absolute
        /// URL is used as given. Each request carries the signed-in user's bearer token
        /// (<see cref="App.aApiToken"/>) as it stands when the request is sent, and goes through
        /// <see cref="AuthRetryHandler"/>, which refreshes the session and replays once on a 401.
        /// </summary>
        public static class ApiClient
        {
            private static readonly HttpClient sHttp = new HttpClient(new AuthRetryHandler(new HttpClientHandler()));

            public static Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SendAsync(HttpMethod.Get, url, null, cancellationToken);
            }

            public static Task<HttpResponseMessage> PostAsync(string url, HttpContent content, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SendAsync(HttpMethod.Post, url, content, cancellationToken);
            }

            public static Task<HttpResponseMessage> PutAsync(string url, HttpContent content, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SendAsync(HttpMethod.Put, url, content, cancellationToken);
            }

            public static Task<HttpResponseMessage> DeleteAsync(string url, CancellationToken cancellationToken = default(CancellationToken))
            {
                return SendAsync(HttpMethod.Delete, url, null, cancellationToken);
            }

            private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, CancellationToken cancellationToken)
            {
                using (var request = new HttpRequestMessage(method, ResolveUri(url)))
                {
                    request.Content = content;
                    string token = App.aApiToken;
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }
                    return await sHttp.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
            }

            private static Uri ResolveUri(string url)
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute)
                    && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                {
                    return absolute;
                }

                string baseUrl = App.aApiUrl ?? string.Empty;
                if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
                {
                    baseUrl += "/";
                }
                return new Uri(baseUrl + (url ?? string.Empty).TrimStart('/'));
            }
        }
    }
}
