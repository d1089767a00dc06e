/*
 * Ledger conflicts for an exam: none, a reused exam number, or a move to another patient.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteLedgerConflict
    {
        None,

        ExamNumberReused,

        MovedToAnotherPatient
    }
}
