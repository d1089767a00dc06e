/*
 * Result of a CRC check: match, mismatch, unknown, or unreadable.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteCrcVerdict
    {
        Match,

        Mismatch,

        Unknown,

        Unreadable
    }
}
