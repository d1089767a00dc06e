/*
 * How a known exam matches what is found now: same, moved to another patient, different, or
 * missing.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteExamMatch
    {
        Same,


        MovedToAnotherPatient,

        DifferentExam,


        Missing
    }
}
