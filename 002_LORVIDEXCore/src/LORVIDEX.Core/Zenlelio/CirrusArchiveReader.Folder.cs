using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Zenlelio
{
    public static partial class CirrusArchiveReader
    {
        private const string DataFilesFolderName = "DATAFILES";
        private const string DatabaseFolderName = "Database";
        private static readonly Regex BucketFolderPattern = new Regex(@"^[Ee][0-9A-Fa-f]{2,6}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// True when the folder at the path is the CIRRUS archive: its DATAFILES folder, the Database folder that holds
        /// it, the folder above that, or a folder that directly holds bucket folders (E followed by 2 to 6 hex digits).
        /// Otherwise the message says what the folder is instead.
        /// </summary>
        public static bool IsValidArchiveFolder(string path, out string message)
        {
            message = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    message = "There is no folder at " + (path ?? string.Empty) + ".";
                    return false;
                }
                string name = Path.GetFileName(path.TrimEnd('\\', '/'));
                if (string.Equals(name, DataFilesFolderName, StringComparison.OrdinalIgnoreCase)
                    || Directory.Exists(Path.Combine(path, DataFilesFolderName))
                    || Directory.Exists(Path.Combine(path, DatabaseFolderName, DataFilesFolderName))
                    || Directory.EnumerateDirectories(path).Any(folder => BucketFolderPattern.IsMatch(Path.GetFileName(folder))))
                {
                    return true;
                }
                message = BucketFolderPattern.IsMatch(name ?? string.Empty)
                    ? "That is one folder inside the CIRRUS archive; pick the DATAFILES folder one level up."
                    : "That folder is not the CIRRUS archive; pick the DATAFILES folder, or the 'Database' folder that holds it.";
                return false;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                message = "The folder cannot be read (" + ex.GetType().Name + ").";
                return false;
            }
        }
    }
}
