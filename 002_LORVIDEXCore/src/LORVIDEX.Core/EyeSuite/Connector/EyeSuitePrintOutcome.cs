/*
 * Outcomes of a print attempt, ranging from printed to unsupported, missing, undecodable, wrong
 * exam, records read, or retry later.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuitePrintOutcome
    {
        Printed,

        NotSupported,

        RecordMissing,

        Undecodable,


        NotThisExam,


        RecordsRead,


        RetryLater
    }
}
