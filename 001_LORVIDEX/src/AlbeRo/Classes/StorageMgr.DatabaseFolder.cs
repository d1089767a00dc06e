using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>Where the app's local database files live.</summary>
    public partial class StorageMgr
    {
        /// <summary>The folder holding the app's local database files (dicom-store/index), created when missing.</summary>
        public async Task<string> DatabasePathAsync()
        {
            StorageFile databaseFile = await LocalDicomIndexStore.EnsureDatabaseFileAsync().ConfigureAwait(false);
            return Path.GetDirectoryName(databaseFile.Path);
        }

        /// <summary>A folder path joined to a relative part ("..", a subfolder), made whole.</summary>
        public static string FolderJoin(string folder, string part)
        {
            return Path.GetFullPath(Path.Combine(folder, part));
        }
    }
}
