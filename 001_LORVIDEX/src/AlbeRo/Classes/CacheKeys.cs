/*
 * Builds cache key strings; the export-path key upper-cases the folder name so its case does not
 * matter.
 */
namespace AlbeRo.Classes
{
    class CacheKeys
    {
        public static string DEVICE_IMPORT_FOLDER(string deviceId) => "DeviceImportFolderId_" + deviceId;
        public static string IMPORT_FOLDER_EXPORT_PATH(string importFolderName) => "ExportFrom_" + importFolderName.ToUpper();
    }

}
