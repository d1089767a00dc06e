/*
 * Keeps a refresh token and an account hint behind async read, persist and clear calls. A single
 * persist call writes the token and the hint together.
 */
namespace LORVIDEX.Core.Auth
{
    using System.Threading.Tasks;

    public interface ITokenStore
    {
        Task<string> TryReadRefreshTokenAsync();

        Task PersistRefreshTokenAsync(string refreshToken, string accountHint);

        Task<string> TryReadAccountHintAsync();

        Task ClearAsync();
    }
}
