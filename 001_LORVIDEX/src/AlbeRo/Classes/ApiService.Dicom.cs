using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The DICOM side of the API: an image's DICOM identity (Image/dicomtags), the DICOM modality types, the image
    /// annotations (Annotation), the remembered images without OCT frames, and Clear on sign-out.
    /// </summary>
    public partial class ApiService
    {
        private const string NoFrameCacheFileName = "no-frame-images.txt";
        private const int NoFrameCacheMaxEntries = 5000;

        private static ConcurrentDictionary<Guid, byte> sPersistedNoFrameImages;
        private static readonly SemaphoreSlim sPersistedNoFrameGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Forgets what belonged to the signed-out user: the images remembered as having no frames (read again from
        /// the file at the next use). The token itself is read from App.aApiToken for each request.
        /// </summary>
        public void Clear()
        {
            sPersistedNoFrameImages = null;
        }

        /// <summary>The image's DICOM identity as (study UID, SOP instance UID, rows, columns).</summary>
        public async Task<Tuple<string, string, int?, int?>> GetDicomIdentityAsync(Guid imageId)
        {
            DicomImageIdentity identity = await GetDicomImageIdentityAsync(imageId, true).ConfigureAwait(false);
            return identity == null
                ? null
                : Tuple.Create(identity.StudyInstanceUid, identity.SopInstanceUid, identity.Rows, identity.Columns);
        }

        /// <summary>
        /// The DICOM tags the cloud keeps for an app image (GET Image/dicomtags?id=). A failed answer throws
        /// <see cref="ApiRequestException"/>; <paramref name="logFailure"/> false keeps probes out of the error log.
        /// </summary>
        public async Task<DicomImageIdentity> GetDicomImageIdentityAsync(Guid imageId, bool logFailure = true)
        {
            HttpResponseMessage response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Image/dicomtags",
                new Dictionary<string, string> { { "id", imageId.ToString() } })).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                if (logFailure)
                {
                    await ValidateResponse(response, "load DICOM identity", contextId: imageId.ToString()).ConfigureAwait(false);
                }
                throw new ApiRequestException(response.StatusCode, "Unable to load DICOM identity", text);
            }
            JObject json = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text) as JObject;
            if (json == null)
            {
                return null;
            }
            return new DicomImageIdentity
            {
                StudyInstanceUid = (string)PropertyOf(json, "StudyInstanceUid"),
                SeriesInstanceUid = (string)PropertyOf(json, "SeriesInstanceUid"),
                SopInstanceUid = (string)PropertyOf(json, "SopInstanceUid"),
                SopClassUid = (string)PropertyOf(json, "SopClassUid"),
                FileType = (string)PropertyOf(json, "FileType"),
                Rows = (int?)PropertyOf(json, "Rows"),
                Columns = (int?)PropertyOf(json, "Columns"),
            };
        }

        /// <summary>The cloud's DICOM modality types (GET ModalityType).</summary>
        public async Task<List<ModalityType>> GetDicomModalityTypesAsync()
        {
            return await GetJsonAsync<List<ModalityType>>("ModalityType", "load DICOM modality types").ConfigureAwait(false)
                ?? new List<ModalityType>();
        }

        /// <summary>Adds an annotation to an image (POST Annotation) and answers its id; see SaveImageAnnotationAsync.</summary>
        public Task<Guid> PostImageAnnotationAsync(Guid imageId, string annotationType, string data, Guid? annotationId)
        {
            return SaveImageAnnotationAsync(annotationId, imageId, annotationType, data);
        }

        /// <summary>The annotations already on an image of the patient (GET Annotation?imageid=&amp;patientid=).</summary>
        public async Task<List<ImageAnnotationInfo>> GetImageAnnotationsAsync(Guid imageId, Guid patientId)
        {
            List<JObject> rows = await GetJsonAsync<List<JObject>>(BuildUnifiedEntityUrl("Annotation",
                new Dictionary<string, string> { { "imageid", imageId.ToString() }, { "patientid", patientId.ToString() } }),
                "load image annotations").ConfigureAwait(false);
            return (rows ?? new List<JObject>()).Where(row => row != null).Select(row => new ImageAnnotationInfo
            {
                Id = Guid.TryParse((string)PropertyOf(row, "id"), out Guid id) ? id : Guid.Empty,
                Type = (string)PropertyOf(row, "type"),
                Data = PropertyOf(row, "data"),
            }).ToList();
        }
    }
}
