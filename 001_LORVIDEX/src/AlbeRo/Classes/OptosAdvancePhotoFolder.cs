using System.Collections.Generic;
using System.IO;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    /// <summary>Whether a folder holds the photos Optos Advance's index lists, read straight from the disk.</summary>
    internal static class OptosAdvancePhotoFolder
    {
        /// <summary>
        /// True when every listed photo is found under <paramref name="folderPath"/> at its place below the store's Database
        /// folder (<paramref name="storeDatabasePath"/>, or the \Monaco\Database\ segment of its path). A listed path
        /// that names no place below the store is not looked for.
        /// </summary>
        public static bool HoldsEveryListedPhoto(string folderPath, IReadOnlyList<string> newestPaths, string storeDatabasePath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || newestPaths == null)
                return false;
            foreach (string newest in newestPaths)
            {
                string relative = OptosAdvanceIndexPlanner.StoreRelativePath(newest, storeDatabasePath, null);
                if (relative == null)
                    continue;
                if (!File.Exists(OptosAdvanceIndexPlanner.JoinWindowsPath(folderPath, relative)))
                    return false;
            }
            return true;
        }
    }

    /// <summary>The cloud check of a page of Optos Advance visits.</summary>
    internal static class OptosAdvanceCloudCheckService
    {
        /// <summary>
        /// Asks the cloud about each visit and reports each row as its answer lands; with
        /// <paramref name="lookupPatientByRoot"/> the visit's patient ID is looked up as the clinic's own record number.
        /// </summary>
        public static System.Threading.Tasks.Task VerifyInCloudAsync(IReadOnlyList<OptosAdvanceVisitBrowseRow> rows,
            bool lookupPatientByRoot, System.IProgress<OptosAdvanceVisitBrowseRow> progress)
        {
            return OptosAdvanceConnectorService.Instance.FillCloudPresenceAsync(rows, progress, lookupPatientByRoot);
        }
    }
}
