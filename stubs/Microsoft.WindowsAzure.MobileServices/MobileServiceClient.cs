// Stand-in for the Azure Mobile Services client SDK's MobileServiceClient (not served here): a plain client of the
// local cloud stand-in (stubs/CloudApi). GetTable<T>().InsertAsync posts the item as JSON to
// <base>/tables/<TypeName>, the parameters as query string, the user's token in the X-ZUMO-AUTH header.
using System;
using System.Net.Http;

namespace Microsoft.WindowsAzure.MobileServices
{
    public class MobileServiceClient
    {
        internal readonly Uri BaseUri;
        internal readonly HttpClient Http = new HttpClient();

        /// <summary>mobileAppUri: the service's base URL, e.g. "http://127.0.0.1:5093/".</summary>
        public MobileServiceClient(string mobileAppUri)
        {
            BaseUri = new Uri(mobileAppUri.EndsWith("/", StringComparison.Ordinal) ? mobileAppUri : mobileAppUri + "/");
        }

        /// <summary>The signed-in user whose token goes with each request; null sends none.</summary>
        public MobileServiceUser CurrentUser { get; set; }

        public IMobileServiceTable<T> GetTable<T>()
        {
            return new MobileServiceTable<T>(this, typeof(T).Name);
        }
    }
}
