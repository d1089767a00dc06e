using System.Threading.Tasks;

namespace LORVIDEX.Core.Serialization
{
    /// <summary>Choices between the places a serialized queue record can be found.</summary>
    public static class ImgSerializer
    {
        /// <summary>
        /// The record found at its stored path; else the one the folder scan found, if the scan has already finished
        /// (a scan still running is not waited for).
        /// </summary>
        public static T BestAvailableSerializedFile<T>(Task<T> folderScan, T storedPathFile) where T : class
        {
            if (storedPathFile != null)
                return storedPathFile;
            return folderScan != null && folderScan.Status == TaskStatus.RanToCompletion ? folderScan.Result : null;
        }
    }
}
