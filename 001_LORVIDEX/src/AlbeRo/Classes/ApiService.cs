/*
 * Deletes images and patients through ApiClient, turning certain HTTP statuses into specific
 * exceptions before the shared ValidateResponse check. Loads a process-wide set of image ids from
 * a local cache file, at most once while the cached set stays in place, using a semaphore and
 * double-checked reads. Also posts a filename to the patient search endpoint and walks JSON trees
 * recursively to find objects that carry a "tagid" key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Threading.Tasks;
using Auth0.OidcClient;
using LORVIDEX.Core;
using AlbeRo.Classes;
using AlbeRo.Entities;
using SixLabors.ImageSharp;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using Windows.Storage;
using Windows.Data.Json;
using Microsoft.Extensions.DependencyInjection;
using System.Web;
using Windows.System;


namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        /// <summary>
        /// Unauthorized and NotFound are checked before ValidateResponse so callers get a clear
        /// exception type and message for these cases. Every other status is left to
        /// ValidateResponse.
        /// </summary>
        public async Task DeleteImageAsync(Img img)
        {
            var result = await ApiClient.DeleteAsync($"Image/{img.Id}");

            // Unauthorized is read as the image belonging to another provider. It is logged before
            // the exception is thrown.
            if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                App.LogSlack($"User is not authorized to delete this image: {img.Id}", "Delete image failed"); 
                throw new UnauthorizedAccessException("This image was uploaded by another provider.");
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new Exception("Image not found");
            }

            await ValidateResponse(result, "delete image");

            await result.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Unlike image deletion, NotFound gets no special handling here and goes straight to
        /// ValidateResponse.
        /// </summary>
        public async Task DeletePatientAsync(Patient patient)
        {
            var result = await ApiClient.DeleteAsync($"Patient/{patient.Id}");

            // if patient does not belong to the provider we are authenticated with,
            // it will not allow deleting and will return unauthorized error.
            if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                App.LogSlack($"User is not authorized to delete this patient: {patient.Id}", "Delete Patient failed");
                throw new UnauthorizedAccessException("This patient was shared by another provider.");
            }

            await ValidateResponse(result, "delete patient");
        }

        /// <summary>
        /// The first read of the static happens without the gate so later calls return fast. The
        /// second read, inside the gate, catches a set that another caller finished loading while
        /// this one waited, so the file is read only once.
        /// </summary>
        public static async Task<ConcurrentDictionary<Guid, byte>> GetNoFrameImagesAsync()
        {
            var cachedImages = sPersistedNoFrameImages;

            if (cachedImages != null)
            {
                return cachedImages;
            }

            await sPersistedNoFrameGate.WaitAsync();
            try
            {
                cachedImages = sPersistedNoFrameImages;
                if (cachedImages != null)
                {
                    return cachedImages;
                }

                var loadedImages = new ConcurrentDictionary<Guid, byte>();
                try
                {
                    // A missing file gives null, and so does an item that is not a StorageFile.
                    // Either way the set stays empty.
                    var complieCachedFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync(NoFrameCacheFileName) as StorageFile;
                    if (complieCachedFile != null)
                    {
                        var lines = await FileIO.ReadLinesAsync(complieCachedFile);

                        foreach (var rawLine in lines)
                        {
                            // Each line is trimmed first. Blank or non-Guid lines are skipped
                            // silently, and TryAdd ignores repeated ids, so the dictionary works
                            // as a concurrent set whose byte values are always 0.
                            var trimmedLine = rawLine?.Trim();

                            if (Guid.TryParse(trimmedLine, out Guid imageId))
                            {
                                loadedImages.TryAdd(imageId, 0);
                            }
                        }
                    }
                }
                catch (Exception cacheLoadEx)
                {
                    // Any ids added before the failure stay in loadedImages.
                    await App.AppendSupportDiagnosticAsync("ApiService", $"source=GetAllFrameUrlsAsync stage=no-frames-cache-load-failed detail={cacheLoadEx.Message}");
                }

                // The set is cached even when it is empty or only partly loaded, so a failed load
                // is not retried by later calls.
                sPersistedNoFrameImages = loadedImages;
                return loadedImages;
            }
            finally
            {
                // The release sits in finally so an exception cannot leave the gate held and block
                // every later caller.
                sPersistedNoFrameGate.Release();
            }
        }

        /// <summary>
        /// Sends only the file's name as a JSON body, for example {"filename":"scan.jpg"}.
        /// </summary>
        public async Task<Dictionary<string, string>?> ExtractFileMetadata(StorageFile sourceImgFile)
        {
            var payload = new Dictionary<string, string>
                {
                    { "filename", sourceImgFile.Name }
                };

            var content = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");

            var response = await ApiClient.PostAsync("Patient/search", content);

            await ValidateResponse(response, "extract file metadata");

            var resBody = await response.Content.ReadAsStringAsync();

            return null;
        }

        /// <summary>
        /// Works as a lazy, depth-first, pre-order search. An object that has a "tagid" is yielded
        /// and then still searched, so nested tag objects are yielded too. For example,
        /// {"tagid":1,"sub":[{"tagid":2}]} yields the outer object and then the inner one. Values
        /// that are neither objects nor arrays yield nothing.
        /// </summary>
        private IEnumerable<JObject> EnumerateTagObjects(JToken? token)
        {
            if (token == null)
            {
                yield break;
            }

            if (token.Type == JTokenType.Object)
            {
                var tagObject = (JObject)token;
                if (tagObject["tagid"] != null)
                {
                    yield return tagObject;
                }

                foreach (var property in tagObject.Properties())
                {
                    foreach (var nestedTagObject in EnumerateTagObjects(property.Value))
                    {
                        yield return nestedTagObject;
                    }
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (var child in token.Children())
                {
                    foreach (var nestedTagObject in EnumerateTagObjects(child))
                    {
                        yield return nestedTagObject;
                    }
                }
            }
        }

    }
}
