/*
 * Decode failure kinds numbered from 1, so a zero value names none of them.
 */
namespace LORVIDEX.Core.EyeSuite
{
    public enum EyeSuiteDecodeFailureKind
    {
        Format = 1,


        TooLarge,

        Limits,

        ResourceExhausted
    }
}
