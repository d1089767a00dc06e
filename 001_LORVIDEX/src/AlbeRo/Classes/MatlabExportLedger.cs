using System.IO;

namespace AlbeRo.Classes
{
    /// <summary>The export ledger file kept beside the app's database folders.</summary>
    internal static class MatlabExportLedger
    {
        private const string LedgerFileName = "matlab-export-ledger.tsv";

        /// <summary>The ledger file's path in <paramref name="folder"/>.</summary>
        public static string LedgerPath(string folder)
        {
            return Path.Combine(folder, LedgerFileName);
        }
    }
}
