// Stand-in for the Azure Mobile Services SDK's IMobileServiceTable<T> (not served here): a table of the local cloud
// stand-in; InsertAsync posts the item as JSON to <base>/tables/<TypeName>?<parameters> with the user's token
// (X-ZUMO-AUTH), and copies what the service answers (e.g. the id it gave) back into the item, as the real SDK does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    public interface IMobileServiceTable<T>
    {
        Task InsertAsync(T instance, IDictionary<string, string> parameters);
    }

    internal sealed class MobileServiceTable<T> : IMobileServiceTable<T>
    {
        private readonly MobileServiceClient mClient;
        private readonly string mTableName;

        internal MobileServiceTable(MobileServiceClient client, string tableName)
        {
            mClient = client;
            mTableName = tableName;
        }

        public async Task InsertAsync(T instance, IDictionary<string, string> parameters)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            string query = parameters == null || parameters.Count == 0 ? ""
                : "?" + string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(mClient.BaseUri, "tables/" + Uri.EscapeDataString(mTableName) + query))
            {
                Content = new StringContent(JsonConvert.SerializeObject(instance), Encoding.UTF8, "application/json")
            };
            string token = mClient.CurrentUser?.MobileServiceAuthenticationToken;
            if (!string.IsNullOrEmpty(token)) request.Headers.Add("X-ZUMO-AUTH", token);

            HttpResponseMessage response = await mClient.Http.SendAsync(request).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject body = null;
            try { body = JObject.Parse(text); }
            catch (JsonException) { }

            if (!response.IsSuccessStatusCode)
            {
                string message = (string)body?["error"] ?? (string)body?["message"]
                    ?? ("The request could not be completed. (" + response.ReasonPhrase + ")");
                throw new MobileServiceInvalidOperationException(message, response);
            }
            response.Dispose();
            if (body != null) JsonConvert.PopulateObject(text, instance);
        }
    }
}
