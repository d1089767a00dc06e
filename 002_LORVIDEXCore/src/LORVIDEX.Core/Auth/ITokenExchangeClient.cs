/*
 * Sends one token exchange request and yields its result as a task.
 */
namespace LORVIDEX.Core.Auth
{
    using System.Threading.Tasks;

    public interface ITokenExchangeClient
    {
        Task<TokenExchangeResult> ExchangeAsync(TokenExchangeRequest request);
    }
}
