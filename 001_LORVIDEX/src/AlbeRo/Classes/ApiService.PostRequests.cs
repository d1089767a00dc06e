/*
 * Sends the client's POST calls (and one GET for upload URLs) through the shared ApiClient and
 * turns some error statuses into specific exceptions before the general ValidateResponse check.
 * The merge and annotation calls check certain 400 and 404 responses first, so callers get clearer
 * errors. PersistNoFrameCacheAsync writes the in-memory set of image ids to a local file, using a
 * gate so only one save runs at a time.
 */
using Windows.Storage;
using System.Collections.Concurrent;
using AlbeRo.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        /// <summary>
        /// Sends both ids as a flat JSON object to Patient/merge. A 400 whose body lacks "shared"
        /// skips the first branch and is left to ValidateResponse.
        /// </summary>
        public async Task MergePatientsAsync(Guid sourcePatientId, Guid destPatientId)
        {
            Dictionary<string, string> body = new Dictionary<string, string>
            {
                { "sourcePatientId", sourcePatientId.ToString() },
                { "destPatientId", destPatientId.ToString() }
            };
            string payload = JsonConvert.SerializeObject(body);
            StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await ApiClient.PostAsync("Patient/merge", content);

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string error = await response.Content.ReadAsStringAsync();
                // The match is case-insensitive and anywhere in the body, so "Record is Shared"
                // also raises the share-specific UnauthorizedAccessException.
                if (error.IndexOf("shared", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    App.LogTelemetry("API request failed", null, new Dictionary<string, string>
                    {
                        { "request", "merge patients" },
                        { "httpStatus", "400" },
                        { "response", error },
                        { "payload", payload }
                    }, null);
                    throw new UnauthorizedAccessException("One of these records is shared with another provider, so it can't be merged away. Remove the share first, then merge.");
                }
            }

            // Any 404 is mapped without reading the body, so only the request payload is logged.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                App.LogTelemetry("API request failed", null, new Dictionary<string, string>
                {
                    { "request", "merge patients" },
                    { "httpStatus", "404" },
                    { "payload", payload }
                }, null);
                throw new InvalidOperationException("One of the records can't be reached right now — it may have been deleted or merged already. Run the duplicate check again.");
            }

            // Reached for every status the two checks above did not turn into an exception,
            // including a 400 without "shared".
            await ValidateResponse(response, "merge patients", payload, null, false, null);
        }

        /// <summary>
        /// Stores each id in "D" format, the 36-character hyphenated form, one per line, with at
        /// most NoFrameCacheMaxEntries lines.
        /// </summary>
        private static async Task PersistNoFrameCacheAsync()
        {
            // Reads the static field once so the null check and the enumeration below use the same
            // instance.
            ConcurrentDictionary<Guid, byte> images = sPersistedNoFrameImages;
            if (images == null)
            {
                return;
            }

            // The gate is released in the finally block, so a failed write still lets the next
            // save run.
            await sPersistedNoFrameGate.WaitAsync();
            try
            {
                try
                {
                    // ConcurrentDictionary key order is not specified, so when the set is over the
                    // limit the ids that are kept are not chosen by age.
                    List<string> lines = images.Keys
                        .Take(NoFrameCacheMaxEntries)
                        .Select(id => id.ToString("D"))
                        .ToList();
                    // ReplaceExisting means each save writes the whole file again rather than
                    // adding to it.
                    StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(NoFrameCacheFileName, CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteLinesAsync(file, lines);
                }
                catch (Exception ex)
                {
                    // Errors are only recorded as a support diagnostic and never reach the caller.
                    await App.AppendSupportDiagnosticAsync("ApiService", "source=GetAllFrameUrlsAsync stage=no-frames-cache-save-failed detail=" + ex.Message, null);
                }
            }
            finally
            {
                sPersistedNoFrameGate.Release();
            }
        }

        /// <summary>
        /// Sends an id only when annotationId has a value, so the same call can create or update an
        /// annotation. The returned Guid is the id read from the server's reply.
        /// </summary>
        public async Task<Guid> SaveImageAnnotationAsync(Guid? annotationId, Guid imageId, string annotationType, string data)
        {
            JObject body = new JObject();
            if (annotationId.HasValue)
            {
                body["id"] = annotationId.Value.ToString();
            }
            body["imageid"] = imageId.ToString();
            body["type"] = annotationType;
            body["data"] = data;
            string payload = body.ToString(Formatting.None);

            HttpResponseMessage response = await ApiClient.PostAsync("Annotation", new StringContent(payload, Encoding.UTF8, "application/json"));

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string error = await response.Content.ReadAsStringAsync();
                // Matches this exact sentence with case counted. Only then does it raise the typed
                // exception; other 400 bodies go to ValidateResponse.
                if (error != null && error.IndexOf("Invalid annotation type.", StringComparison.Ordinal) >= 0)
                {
                    throw new AnnotationTypeNotAcceptedException(annotationType, error);
                }
            }

            await ValidateResponse(response, "save image annotation", payload, null, true, imageId.ToString());

            string responseBody = await response.Content.ReadAsStringAsync();
            // An empty body or JSON that is not an object, such as an array, gives null here. Text
            // that is not JSON makes Parse throw.
            JObject result = string.IsNullOrWhiteSpace(responseBody) ? null : JToken.Parse(responseBody) as JObject;
            // A missing id, one that cannot be parsed, or Guid.Empty is treated as a failed save
            // even after validation has passed.
            if (!response.IsSuccessStatusCode || result == null
                || !Guid.TryParse(PropertyOf(result, "id")?.ToString(), out Guid savedId) || savedId == Guid.Empty)
            {
                throw new ApiRequestException(response.StatusCode, "Unable to save image annotation", responseBody);
            }
            return savedId;
        }

        /// <summary>
        /// The response is neither checked nor returned, so a failed beacon gives no sign to the
        /// caller.
        /// </summary>
        public static async Task SendPresenceBeaconAsync(HttpContent content)
        {
            await ApiClient.PostAsync("Presence/beacon", content);
        }

        /// <summary>
        /// Returns the raw response without checking its status, so the caller has to check it.
        /// </summary>
        public static async Task<HttpResponseMessage> PostTrialKitJournalAsync(HttpContent content)
        {
            return await ApiClient.PostAsync("TrialKit/journal", content);
        }

        /// <summary>
        /// Gets upload URLs for the image's id and file type, then overwrites three properties on
        /// img in place.
        /// </summary>
        public async Task GetImageUploadUrlsAsync(Img img)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>
            {
                { "id", img.Id.ToString() },
                { "filetype", img.FileType }
            };
            HttpResponseMessage response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Image/upload", queryParams));
            await ValidateResponse(response, "retrieve image upload URL", null, null, false, null);

            ImgDTO urls = JsonConvert.DeserializeObject<ImgDTO>(await response.Content.ReadAsStringAsync());
            img.HdImgUploadUrl = urls.HdImgUrl;
            img.ImgUploadUrl = urls.ImgUrl;
            img.ThumbnailUploadUrl = urls.ThumbnailUrl;
        }
    }
}
