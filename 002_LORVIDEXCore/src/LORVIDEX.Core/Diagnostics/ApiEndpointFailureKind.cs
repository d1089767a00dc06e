/*
 * Classes of API endpoint failure, from unreachable and HTTP errors to unusable or empty results.
 */
namespace LORVIDEX.Core.Diagnostics
{
    public enum ApiEndpointFailureKind
    {
        Unreachable,

        HttpError,

        UnusableBody,

        EmptyResult,

        Unknown
    }
}
