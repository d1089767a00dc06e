using System;
using System.Globalization;
using System.IO;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Pure name building for the watch-folder working pass: folder-tag construction and hashed
    /// fallback names.
    /// </summary>
    public static partial class WatchFolderWorkingNames
    {
        /// <summary>Prefix of a long-name placeholder working file.</summary>
        public const string LongNamePrefix = "LONG_FILE_NAME";

        /// <summary>
        /// True when the subfolder tag should be encoded into the working name: never for the inbox
        /// or camera subfolders, nor for .PRN files.
        /// </summary>
        public static bool ShouldEncodeSubfolderTag(string subFolderNameLower, string fileType)
        {
            if (subFolderNameLower == "inbox" || subFolderNameLower == "camera")
            {
                return false;
            }
            return (fileType ?? string.Empty).ToUpper() != ".PRN";
        }

        /// <summary>
        /// Working file name for one file: HFA3 and Matrix build their device shapes off the
        /// grandparent folder and the eye token in the name, KR1W has its own trailing shape, and
        /// everything else takes the sanitised subfolder name as the folder tag.
        /// </summary>
        public static string BuildWorkingFileName(string fileName, string fileType, string subFolderNameLower, string grandparentFolderNameLower)
        {
            string fileNameNew;
            if (grandparentFolderNameLower == "hfa3")
            {
                String[] splitFileParts = fileName.Split(new[] { '_' });
                fileNameNew = splitFileParts[splitFileParts.Length - 1].Split(new[] { '.' })[0] + "_-HFA3-_" +
                              fileType;
                if (fileName.Contains("_OD_"))
                {
                    fileNameNew = subFolderNameLower + "_OD_" + fileNameNew;
                }
                else if (fileName.Contains("_OS_"))
                {
                    fileNameNew = subFolderNameLower + "_OS_" + fileNameNew;
                }
            }
            else if (grandparentFolderNameLower == "matrix")
            {
                fileNameNew = "_-MATRIX-_" + fileType;
                if (fileName.Contains("_OD"))
                {
                    fileNameNew = subFolderNameLower + "_OD" + fileNameNew;
                }
                else if (fileName.Contains("_OS"))
                {
                    fileNameNew = subFolderNameLower + "_OS" + fileNameNew;
                }
                else if (fileName.Contains("_OU"))
                {
                    fileNameNew = subFolderNameLower + "_OU" + fileNameNew;
                }
                else
                {
                    fileNameNew = subFolderNameLower + "_OU" + fileNameNew;
                }
            }
            else if (grandparentFolderNameLower == "kr1w")
            {
                fileNameNew = Path.GetFileNameWithoutExtension(fileName) + "_-KR1W-_" + fileType;
            }
            else
            {
                String folder = SanitizeFolderTag(subFolderNameLower);
                fileNameNew = Path.GetFileNameWithoutExtension(fileName) + "_-" + folder + "-_" + fileType;
            }
            return fileNameNew;
        }

        /// <summary>
        /// Hashed placeholder name for an overlong file name: an FNV-1a 32 hash of the upper-cased
        /// original name.
        /// </summary>
        public static string LongNamePlaceholder(string originalName, string fileType)
        {
            string hash;
            unchecked
            {
                uint hashValue = 2166136261;
                foreach (char ch in (originalName ?? string.Empty).ToUpperInvariant())
                {
                    hashValue = (hashValue ^ ch) * 16777619;
                }
                hash = hashValue.ToString("x8", CultureInfo.InvariantCulture);
            }
            return LongNamePrefix + "_" + hash + (fileType ?? string.Empty);
        }

        /// <summary>
        /// Inbox fallback code: the first twelve hex digits of an FNV-1a 64 hash of the upper-cased
        /// name, so the same name always lands the same inbox slot.
        /// </summary>
        public static string InboxFallbackCode(string requestedName)
        {
            const int HashHexChars = 12;
            ulong hash = 14695981039346656037;
            foreach (char ch in (requestedName ?? string.Empty).ToUpperInvariant())
            {
                hash = (hash ^ ch) * 1099511628211;
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture).Substring(0, HashHexChars);
        }

        /// <summary>Sanitises a folder tag through the ingest text validation.</summary>
        public static string SanitizeFolderTag(string value)
        {
            return IngestText.ValidateString(value);
        }
    }
}
