/*
 * Describes one image root in a diagnostics report: its row count, whether its folder was judged
 * reachable, how many sampled files were checked and found, a note and, optionally, how many of
 * its rows are unsent.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging {
    public sealed class EyeSuiteImagingRootReport {
        /// <summary>
        /// Passes everything to the full constructor and leaves UnsentRows null.
        /// </summary>
        internal EyeSuiteImagingRootReport(string root, int rows, bool? folderReachable, int sampled, int sampledFound, string note)
            : this(root, rows, folderReachable, sampled, sampledFound, note, null) {
        }

        internal EyeSuiteImagingRootReport(string root, int rows, bool? folderReachable, int sampled, int sampledFound, string note, int? unsentRows) {
            UnsentRows = unsentRows;
            Root = root;
            Rows = rows;
            FolderReachable = folderReachable;
            Sampled = sampled;
            SampledFound = sampledFound;
            Note = note;
        }

        public string Root { get; }

        public int Rows { get; }

        public bool? FolderReachable { get; }

        public int Sampled { get; }

        public int SampledFound { get; }

        public string Note { get; }

        public int? UnsentRows { get; }

        /// <summary>
        /// Depends only on the file sample and not on FolderReachable. A root with FolderReachable
        /// true but SampledFound 0 reports false here.
        /// </summary>
        public bool IsReachable {
            get {
                return SampledFound > 0;
            }
        }
    }
}
