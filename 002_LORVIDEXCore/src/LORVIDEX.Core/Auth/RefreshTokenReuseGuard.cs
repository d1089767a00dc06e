/*
 * Holds a username with its refresh token; both are set only in the constructor and never change
 * afterwards.
 */
namespace LORVIDEX.Core.Auth
{
    public sealed class RefreshTokenEntry
    {
        public RefreshTokenEntry(string username, string refreshToken)
        {
            Username = username;
            RefreshToken = refreshToken;
        }

        public string Username { get; private set; }
        public string RefreshToken { get; private set; }
    }
}
