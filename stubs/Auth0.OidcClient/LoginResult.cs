// Stand-in for IdentityModel.OidcClient's LoginResult and Results.RefreshTokenResult, which the real Auth0.OidcClient
// returns (from its IdentityModel.OidcClient dependency; neither package is referenced here): only the members the app reads.
// IsError is true whenever Error is set; Error holds the OAuth error code ("invalid_grant" …) or what went wrong.
namespace IdentityModel.OidcClient
{
    public class LoginResult
    {
        public LoginResult(string error)
        {
            Error = error;
        }

        public bool IsError { get { return !string.IsNullOrEmpty(Error); } }
        public string Error { get; internal set; }
        public string IdentityToken { get; internal set; }
        public string AccessToken { get; internal set; }
        public string RefreshToken { get; internal set; }
    }
}

namespace IdentityModel.OidcClient.Results
{
    public class RefreshTokenResult
    {
        public bool IsError { get { return !string.IsNullOrEmpty(Error); } }
        public string Error { get; internal set; }
        public string IdentityToken { get; internal set; }
        public string AccessToken { get; internal set; }
        public string RefreshToken { get; internal set; }
    }
}
