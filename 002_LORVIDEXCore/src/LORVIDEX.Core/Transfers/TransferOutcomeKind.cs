/*
 * Outcome of one transfer; Pending is zero and so the default.
 */
namespace LORVIDEX.Core.Transfers
{
    public enum TransferOutcomeKind
    {
        Pending,
        Came,
        AlreadyThere,
        NotInUnified
    }
}
