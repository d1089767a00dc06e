using System;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Data.Json;
using System.Runtime.Serialization.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.Storage;
using System.Net.Http.Headers;
using Windows.UI.ViewManagement;
using Windows.UI.Popups;
using Auth0.OidcClient;
using IdentityModel.OidcClient;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json;
using Microsoft.ApplicationInsights.Channel;

namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        private async Task<StorageFile> WriteContents(StorageFolder folder, string fileName, object value)
        {
            // Create the file in the cache folder
            StorageFile cacheFile = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

            // Serialize the object to a JSON string
            string jsonString = JsonConvert.SerializeObject(value, Formatting.Indented);

            // Write the JSON string to the file
            await FileIO.WriteTextAsync(cacheFile, jsonString);

            return cacheFile;
        }

        private async Task<StorageFile> WriteContents(StorageFolder folder, string fileName, string value)
        {
            // Create the file in the cache folder
            StorageFile cacheFile = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

            // Write the text to the file
            await FileIO.WriteTextAsync(cacheFile, value ?? string.Empty);

            return cacheFile;
        }
    }
}
