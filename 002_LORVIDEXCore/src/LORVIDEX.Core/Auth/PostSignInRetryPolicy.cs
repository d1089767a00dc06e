using LORVIDEX.Core.Diagnostics;

namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// Whether a failed post-sign-in step is worth trying again, and after how long.
    /// </summary>
    public static class PostSignInRetryPolicy
    {
        /// <summary>
        /// Retry a step that failed on something which can clear itself.
        /// </summary>
        public static bool IsRetryable(ApiEndpointFailureKind kind, int statusCode)
        {
            switch (kind)
            {
                case ApiEndpointFailureKind.Unreachable:
                case ApiEndpointFailureKind.UnusableBody:
                case ApiEndpointFailureKind.Unknown:
                    return true;
                case ApiEndpointFailureKind.HttpError:
                    // 408/429 ask for a later attempt; 5xx is the server's own trouble. 4xx outside those
                    // two means the request itself was refused and repeating it is futile.
                    return statusCode == 408 || statusCode == 429 || (statusCode >= 500 && statusCode <= 599);
                default:
                    return false;
            }
        }

        /// <summary>How long to wait before attempt number <paramref name="attempt"/> (1-based).</summary>
        public static int DelaySeconds(int attempt)
        {
            if (attempt <= 1) return 30;
            if (attempt == 2) return 60;
            if (attempt == 3) return 120;
            return 300;
        }
    }
}
