using System;
using System.IO;

namespace LORVIDEX.Core.Ingest
{
    public static partial class WatchFolderWorkingNames
    {
        /// <summary>
        /// Splits a working file name into its name without the type and its type (".dcm"); false when the name has no
        /// type the pipeline takes in.
        /// </summary>
        public static bool TrySplit(string workingFileName, out string nameWithoutType, out string fileType)
        {
            nameWithoutType = null;
            fileType = null;
            string extension = Path.GetExtension(workingFileName ?? string.Empty);
            if (string.IsNullOrEmpty(extension) || !IngestFileCatalog.IsSupportedExtension(extension))
            {
                return false;
            }
            nameWithoutType = workingFileName.Substring(0, workingFileName.Length - extension.Length);
            fileType = extension;
            return nameWithoutType.Length > 0;
        }

        /// <summary>A staging (claim) key without a trailing capture type, so a key and its typed name match.</summary>
        public static string StagingKeyWithoutType(string stagingKey)
        {
            return TrySplit(stagingKey, out string name, out _) ? name : (stagingKey ?? string.Empty);
        }
    }
}
