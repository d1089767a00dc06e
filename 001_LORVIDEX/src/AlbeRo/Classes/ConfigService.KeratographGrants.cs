using Windows.Storage;
using Windows.Storage.AccessCache;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        /// <summary>Keeps a folder chosen on the settings page as the grant filed under <paramref name="token"/>
        /// (the Keratograph card's <see cref="DataModel"/> keys), with the path it was made for.</summary>
        public static void SaveFolderGrant(string token, StorageFolder folder)
        {
            if (string.IsNullOrEmpty(token) || folder == null)
                return;
            StorageApplicationPermissions.FutureAccessList.AddOrReplace(token, folder, token);
            App.WriteSettingText(GrantPathKeyPrefix + token, folder.Path);
        }
    }
}
