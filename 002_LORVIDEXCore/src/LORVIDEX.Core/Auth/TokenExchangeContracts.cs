/*
 * Data carriers for broker refresh and token exchange results, plus a request type. The two result
 * types have public setters. Their static factories set the status flag and only the fields that
 * apply to that outcome, leaving the rest null.
 */
namespace LORVIDEX.Core.Auth
{
    public sealed class BrokerRefreshResult
    {
        /// <summary>
        /// Callers should branch on this flag. Failure leaves every token field null, and Success
        /// leaves Error null.
        /// </summary>
        public bool IsError { get; set; }
        public string Error { get; set; }
        public string AccessToken { get; set; }
        public string IdentityToken { get; set; }
        public string RefreshToken { get; set; }

        public static BrokerRefreshResult Success(string accessToken, string identityToken, string refreshToken)
        {
            return new BrokerRefreshResult()
            {
                IsError = false,
                AccessToken = accessToken,
                IdentityToken = identityToken,
                RefreshToken = refreshToken
            };
        }

        public static BrokerRefreshResult Failure(string error)
        {
            return new BrokerRefreshResult() { IsError = true, Error = error };
        }
    }

    public sealed class TokenExchangeRequest
    {
        /// <summary>
        /// All four values are stored as given, with no validation, and cannot be changed after
        /// construction.
        /// </summary>
        public TokenExchangeRequest(string identityToken, string targetClientId, string clientId, string scope)
        {
            IdentityToken = identityToken;
            TargetClientId = targetClientId;
            ClientId = clientId;
            Scope = scope;
        }

        public string IdentityToken { get; private set; }
        public string TargetClientId { get; private set; }
        public string ClientId { get; private set; }
        public string Scope { get; private set; }
    }

    public sealed class TokenExchangeResult
    {
        /// <summary>
        /// A default-constructed instance also has Succeeded false, but Token and Error are both
        /// null, unlike one made by Refused.
        /// </summary>
        public bool Succeeded { get; set; }
        public string Token { get; set; }
        public string Error { get; set; }

        public static TokenExchangeResult Success(string token)
        {
            return new TokenExchangeResult() { Succeeded = true, Token = token };
        }

        public static TokenExchangeResult Refused(string error)
        {
            return new TokenExchangeResult() { Succeeded = false, Error = error };
        }
    }
}
