// Stand-in for Auth0.OidcClient.Auth0ClientOptions (the Auth0 sign-in SDK is not served here): only the settings the app sets.
namespace Auth0.OidcClient
{
    public class Auth0ClientOptions
    {
        /// <summary>The tenant's host ("login.example"), or for the local cloud stand-in its base URL ("http://127.0.0.1:5093") or "127.0.0.1:PORT".</summary>
        public string Domain { get; set; }

        public string ClientId { get; set; }

        /// <summary>Scopes asked for at interactive sign-in ("openid profile email offline_access").</summary>
        public string Scope { get; set; }
    }
}
