/*
 * Result of an offer made once per key: first, held, or refused.
 */
namespace LORVIDEX.Core.Diagnostics
{
    public enum OncePerKeyOffer
    {
        First,

        Held,

        Refused
    }
}
