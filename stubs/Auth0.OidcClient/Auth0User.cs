// Stand-in for Auth0.SDK.Auth0User of the older Auth0 SDK (not served here): the signed-in user as the app keeps it,
// its identity token and a profile of claims ("name", "tenantid", "locationid", "tenantstatus" …).
using Newtonsoft.Json.Linq;

namespace Auth0.SDK
{
    public class Auth0User
    {
        public string IdToken { get; set; }
        public JObject Profile { get; set; }
    }
}
