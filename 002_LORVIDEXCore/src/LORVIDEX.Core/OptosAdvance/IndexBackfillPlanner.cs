using System.Linq;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>The seen-ledger key the index catch-up keeps a row under.</summary>
    public static class IndexBackfillPlanner
    {
        /// <summary>The first of the row's ledger keys (see <see cref="OptosAdvanceIndexPlanner.LedgerKeysFor"/>); null when it has none.</summary>
        public static string LedgerKeyFor(string rootPath, string filePath, bool mapOntoGrant, string storeDatabasePath)
        {
            return OptosAdvanceIndexPlanner.LedgerKeysFor(rootPath, filePath, mapOntoGrant, storeDatabasePath).FirstOrDefault();
        }
    }
}
