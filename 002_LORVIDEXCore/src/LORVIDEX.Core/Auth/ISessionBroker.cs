namespace LORVIDEX.Core.Auth
{
    using System.Threading.Tasks;

    /// <summary>
    /// The server-mediated credential broker that performs the token exchanges.
    /// </summary>
    public interface ISessionBroker
    {
        /// <summary>
        /// Refreshes a session through the server broker by submitting the stored refresh token.
        /// </summary>
        /// <param name="refreshToken">The stored refresh token.</param>
        /// <param name="audience">The API audience being requested.</param>
        /// <returns>The refresh outcome with the rotated tokens.</returns>
        Task<BrokerRefreshResult> RefreshAsync(string refreshToken, string audience);
    }
}
