/*
 * Save failure reasons numbered from 1, so a zero value names none of them.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageSaveFailureReason
    {
        Other = 1,


        EyeMissing,

        ServerRefused,


        RefusedForGood
    }
}
