/*
 * Holds the file patterns and recursion flags for two store-size scans, and decides which Advance
 * database folder may be counted.
 */
using System;

namespace LORVIDEX.Core.OptosLocal
{
    public static class OptosStoreSizeScope
    {
        public const string CameraPattern = "*-S.jpg";
        public const bool CameraDeep = false;
        public const string AdvancePattern = "*.dcm";
        public const bool AdvanceDeep = true;

        public static string AdvanceFolderToCount(string databaseFolderPath)
        {
            if (string.IsNullOrWhiteSpace(databaseFolderPath)) return null;
            // Trailing separators are trimmed first, so "C:\Data\Database\" returns
            // "C:\Data\Database", while a bare "Database" with no separator returns null.
            string trimmed = databaseFolderPath.Trim().TrimEnd('\\', '/');
            int slash = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
            if (slash < 0) return null;
            string leaf = trimmed.Substring(slash + 1);
            // Accept the connector's default store leaf and the friendly-named operator folder.
            if (!StringComparer.OrdinalIgnoreCase.Equals(leaf, "Database")
                && !StringComparer.OrdinalIgnoreCase.Equals(leaf, "OptosAdvance")) return null;
            return trimmed;
        }
    }
}
