using System;
using System.IO;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Whether a working-folder companion (the .xml or .imageinfo sidecar a device writes beside its images) must wait:
    /// a companion is taken in together with its image, so while it is still on disk and no image of its capture has
    /// arrived, its settle is owed and the pass leaves it for later.
    /// </summary>
    public static class WorkingFileSettleJudge
    {
        private static readonly string[] CompanionTypes = { ".xml", ".imageinfo" };
        private static readonly string[] ImageTypes = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".pdf", ".dcm", ".jps" };

        public static bool IsCompanionType(string fileType)
        {
            return !string.IsNullOrEmpty(fileType) && CompanionTypes.Contains(fileType.ToLowerInvariant());
        }

        /// <summary>
        /// True when <paramref name="filePath"/> is a companion still on disk in <paramref name="workingFolderPath"/>
        /// and no image sharing its name (without the companion's extension) is there.
        /// </summary>
        public static bool CompanionSettleOwedOnDisk(string workingFolderPath, string fileName, string fileType, string filePath)
        {
            if (!IsCompanionType(fileType) || string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            string folder = string.IsNullOrEmpty(workingFolderPath) ? Path.GetDirectoryName(filePath) : workingFolderPath;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return false;
            }

            // "x.jpg.imageinfo" belongs to "x.jpg"; "x.xml" belongs to "x.<image type>".
            string stem = Path.GetFileNameWithoutExtension(fileName ?? Path.GetFileName(filePath));
            if (ImageTypes.Contains(Path.GetExtension(stem).ToLowerInvariant()))
            {
                return !File.Exists(Path.Combine(folder, stem));
            }
            return !ImageTypes.Any(type => File.Exists(Path.Combine(folder, stem + type)));
        }
    }
}
