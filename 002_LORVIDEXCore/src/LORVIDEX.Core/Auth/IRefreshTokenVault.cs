/*
 * Reads, persists and clears stored refresh tokens by user name, synchronously. A preferred user
 * name is passed when reading.
 */
namespace LORVIDEX.Core.Auth
{
    public interface IRefreshTokenVault
    {
        RefreshTokenEntry TryRead(string preferredUsername);

        void Persist(string username, string refreshToken);

        void ClearAll();
    }
}
