using System;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Pure policy for the file watcher's extensionless-file handling: some instruments (Heidelberg
    /// OCT among them) write output files with no extension. Relocation applies only under a folder
    /// whose name signals instrument output. No side effects; no file IO.
    /// </summary>
    public static class ExtensionlessFileRules
    {
        // Folder-name fragments that signal instrument-output intent (spectralis, anterion) plus the
        // device manufacturer name. Matched anywhere in the folder name.
        static readonly string[] AllowedFolders = { "spectralis", "anterion", "heidelberg" };

        // Pure: does this folder name signal instrument output? Input is a lowercased folder name.
        public static bool MatchesAllowedExtensionlessFolderName(string folderNameLower)
        {
            if (folderNameLower == null) return false;
            for (int i = 0; i < AllowedFolders.Length; i++)
                if (folderNameLower.Contains(AllowedFolders[i])) return true;
            return false;
        }

        // Pure: extensionless-file shaped: empty, or an extension too short to mean anything.
        public static bool IsExtensionlessCandidate(string fileType)
        {
            return string.IsNullOrEmpty(fileType) || fileType.Length < 3;
        }
    }
}
