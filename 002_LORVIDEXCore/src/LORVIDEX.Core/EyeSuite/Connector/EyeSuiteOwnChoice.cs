/*
 * Choice between recreating a printout, using the own one, or holding it.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteOwnChoice
    {
        Recreate,

        UseOwn,

        Hold
    }
}
