using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>An OCT image's frames (GET Image/frames) and display metadata (its DICOM tags), and the DICOMweb search.</summary>
    public partial class ApiService
    {
        /// <summary>
        /// The URLs of the image's frames, in order (GET Image/frames?id=). An image found without frames is remembered
        /// (no-frame-images.txt); with <paramref name="skipRememberedNoFrames"/> such an image is not asked for again.
        /// </summary>
        public async Task<List<string>> GetAllFrameUrlsAsync(Guid imageId, bool skipRememberedNoFrames)
        {
            var noFrames = await GetNoFrameImagesAsync().ConfigureAwait(false);
            if (skipRememberedNoFrames && noFrames.ContainsKey(imageId))
            {
                return new List<string>();
            }

            HttpResponseMessage response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Image/frames",
                new Dictionary<string, string> { { "id", imageId.ToString() } })).ConfigureAwait(false);
            await ValidateResponse(response, "load frame urls", contextId: imageId.ToString()).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            List<string> urls = (string.IsNullOrWhiteSpace(text) ? new JArray() : JToken.Parse(text) as JArray ?? new JArray())
                .Select(item => item is JObject frame ? (string)PropertyOf(frame, "url") : (string)item)
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .ToList();
            if (urls.Count == 0 && noFrames.TryAdd(imageId, 0))
            {
                await PersistNoFrameCacheAsync().ConfigureAwait(false);
            }
            return urls;
        }

        /// <summary>The OCT display metadata of an image: its DICOM tags as the cloud keeps them (GET Image/dicomtags?id=), frames included.</summary>
        public async Task<OctImageMetadata> GetOctImageMetadataAsync(Guid imageId)
        {
            HttpResponseMessage response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Image/dicomtags",
                new Dictionary<string, string> { { "id", imageId.ToString() } })).ConfigureAwait(false);
            await ValidateResponse(response, "load OCT metadata", contextId: imageId.ToString()).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text).ToObject<OctImageMetadata>();
        }

        /// <summary>A DICOMweb QIDO-RS study search against the configured endpoint (DicomWebClientService).</summary>
        public Task<DicomWebStudySearchResponse> SearchDicomWebStudiesAsync(DicomWebStudySearchCriteria criteria)
        {
            return DicomWebClientService.Instance.SearchStudiesAsync(criteria);
        }
    }
}
