/*
 * Verdicts from comparing databases: nothing to check, same, different, or unsure.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteDatabaseVerdict
    {
        NothingToCheck,

        SameDatabase,


        DifferentDatabase,


        Unsure
    }
}
