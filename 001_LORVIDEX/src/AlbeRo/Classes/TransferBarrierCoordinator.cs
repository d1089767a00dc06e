using System.Threading;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    /// <summary>
    /// What the transfer lanes wait on: version counters bumped when the Keratograph ledger or its rows
    /// held in scope change, and the count of those rows as last written, with the exams version it was counted at.
    /// </summary>
    internal static class TransferBarrierCoordinator
    {
        private static int sKeratographLedgerVersion;
        private static int sKeratographHeldInScopeRowsVersion;
        private static int sKeratographHeldInScopeRows;
        private static int sKeratographHeldInScopeExamsVersion;

        public static void BumpKeratographLedgerVersion()
        {
            Interlocked.Increment(ref sKeratographLedgerVersion);
        }

        public static void BumpKeratographHeldInScopeRowsVersion()
        {
            Interlocked.Increment(ref sKeratographHeldInScopeRowsVersion);
        }

        public static void NoteKeratographHeldInScopeRows(OptosLocalSeenLedger ledger, int examsVersion)
        {
            Volatile.Write(ref sKeratographHeldInScopeRows, KeratographHeldInScope.Read(ledger).Count);
            Volatile.Write(ref sKeratographHeldInScopeExamsVersion, examsVersion);
        }
    }
}
