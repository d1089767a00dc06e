using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The cloud API calls the pages, StorageMgr and the connectors make, over <see cref="ApiClient"/>.
    /// Routes are those the other pieces and the agent's AgentUploadService use: Patient/search, Patient/today,
    /// Patient/match, Patient, Patient/{id}, Image, Image/{id}, Location, Modality, Device.
    /// </summary>
    public partial class ApiService
    {
        private static readonly Lazy<ApiService> sInstance = new Lazy<ApiService>(() => new ApiService());
        public static ApiService Instance => sInstance.Value;

        /// <summary>The message of the exception ValidateResponse throws when a 401 was healed by a silent refresh: the caller may retry once.</summary>
        public const string SessionRefreshedRetrySignal = "Session refreshed; retry the request";

        public static bool IsSessionRefreshedRetrySignal(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e.Message == SessionRefreshedRetrySignal)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>An API path with its query string; empty and null values are sent as empty strings.</summary>
        public static string BuildUnifiedEntityUrl(string endpoint, Dictionary<string, string> queryParams = null)
        {
            if (queryParams == null || queryParams.Count == 0)
            {
                return endpoint;
            }
            return endpoint + "?" + string.Join("&", queryParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }

        /// <summary>A JSON property by name, ignoring case; null when the object or the property is missing.</summary>
        public static JToken PropertyOf(JObject obj, string name)
        {
            return obj?.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static Img DeserializeImageDTO(JObject json)
        {
            ImgDTO dto = json.ToObject<ImgDTO>();
            return new Img
            {
                Id = Guid.TryParse(dto.Id, out Guid id) ? id : Guid.Empty,
                Name = dto.Name,
                PatientId = Guid.TryParse(dto.PatientId, out Guid patientId) ? patientId : Guid.Empty,
                PatientLastName = dto.PatientLastName,
                PatientFirstName = dto.PatientFirstName,
                PatientDob = dto.PatientDob ?? 0L,
                PatientEmrId = dto.PatientEmrId,
                PatientGender = dto.PatientGender,
                ModalityId = Guid.TryParse(dto.ModalityId, out Guid modalityId) ? modalityId : Guid.Empty,
                ModalityName = dto.ModalityName,
                DeviceId = Guid.TryParse(dto.DeviceId, out Guid deviceId) ? deviceId : Guid.Empty,
                DeviceName = dto.DeviceName,
                DeviceTypeId = Guid.TryParse(dto.DeviceTypeId, out Guid deviceTypeId) ? deviceTypeId : null,
                LocationId = Guid.TryParse(dto.LocationId, out Guid locationId) ? locationId : Guid.Empty,
                CaptureDate = dto.CaptureDate ?? 0L,
                CreatedAt = dto.CreatedAt ?? default(DateTimeOffset),
                IsHidden = dto.IsHidden,
                Eye = dto.Eye,
                FileType = dto.FileType,
                ImgUrl = dto.ImgUrl,
                ThumbnailUrl = dto.ThumbnailUrl,
                HdImgUrl = dto.HdImgUrl,
                IsFAMarker = dto.IsFAMarker,
                FATime = dto.FATime,
            };
        }

        private static ObservableCollection<Patient> ToPatients(string json)
        {
            var patients = new ObservableCollection<Patient>();
            foreach (PatientDTO dto in JsonConvert.DeserializeObject<List<PatientDTO>>(json) ?? new List<PatientDTO>())
            {
                Patient patient = dto.MapToPatient();
                if (patient.Id != Guid.Empty)
                {
                    patients.Add(patient);
                }
            }
            return patients;
        }

        private async Task<T> GetJsonAsync<T>(string url, string requestDescription, CancellationToken cancellation = default(CancellationToken))
        {
            HttpResponseMessage response = await ApiClient.GetAsync(url, cancellation).ConfigureAwait(false);
            await ValidateResponse(response, requestDescription).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        private static StringContent JsonContent(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        // ---------------- patients ----------------

        public Task<ObservableCollection<Patient>> SearchPatientsAsync(Dictionary<string, string> queryParams, CancellationToken cancellation = default(CancellationToken))
        {
            return SearchPatients(queryParams, cancellation);
        }

        /// <summary>
        /// Patients by name and/or EMR id. A query with no name and no EMR id is refused (the search form falls back
        /// to today's patients instead of asking). An empty location searches all locations.
        /// </summary>
        public Task<ObservableCollection<Patient>> LoadPatientsFromQueryAsync(string firstName, string lastName, string emrId, string locationId,
            bool forceInq = false, bool includeShared = false, CancellationToken cancellation = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(emrId))
            {
                throw new ArgumentException("A patient search needs a first name, a last name or an EMR id.");
            }

            var reqParams = new Dictionary<string, string>
            {
                { "lastname", lastName?.Trim() ?? string.Empty },
                { "firstname", firstName?.Trim() ?? string.Empty },
                { "emrid", emrId?.Trim() ?? string.Empty },
                { "locationid", locationId ?? string.Empty },
                { "searchAllLocations", string.IsNullOrEmpty(locationId).ToString() },
                { "IncludeShared", includeShared.ToString() },
            };
            if (forceInq)
            {
                reqParams["forceInq"] = "True";
            }
            return SearchPatientsAsync(reqParams, cancellation);
        }

        /// <summary>The quick search: one line of text matched against names and EMR ids. Refused when blank.</summary>
        public Task<ObservableCollection<Patient>> LoadPatientsFromFuzzyQueryAsync(string query, string locationId)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("A quick search needs some text.");
            }

            return SearchPatientsAsync(new Dictionary<string, string>
            {
                { "query", query.Trim() },
                { "locationid", locationId ?? string.Empty },
                { "searchAllLocations", string.IsNullOrEmpty(locationId).ToString() },
            });
        }

        public Task<ObservableCollection<Patient>> LoadTodaysPatientsAsync()
        {
            return LoadTodaysPatientActivity();
        }

        public Task<ObservableCollection<Patient>> LoadRecentActivity()
        {
            return LoadRecentActivityAsync();
        }

        public async Task<ObservableCollection<Patient>> LoadAllPatientsAsync(string locationId)
        {
            HttpResponseMessage response = await ApiClient.GetAsync(BuildUnifiedEntityUrl("Patient",
                new Dictionary<string, string> { { "locationid", locationId ?? string.Empty } })).ConfigureAwait(false);
            await ValidateResponse(response, "load patients").ConfigureAwait(false);
            return ToPatients(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <summary>The patients of one tenant and location; the answer is dropped by the caller if the user has switched scope meanwhile.</summary>
        public async Task<ObservableCollection<Patient>> LoadPatientsForScopeAsync(int tenantId, string locationId)
        {
            ObservableCollection<Patient> patients = await LoadAllPatientsAsync(locationId).ConfigureAwait(false);
            return new ObservableCollection<Patient>(patients.Where(p => p.TenantId == 0 || p.TenantId == tenantId));
        }

        /// <summary>The patients with this EMR id (a trial subject id) in any location, shared ones included.</summary>
        public Task<ObservableCollection<Patient>> LoadTrialPatientsByEmrIdAsync(string emrId)
        {
            return LoadPatientsFromQueryAsync(string.Empty, string.Empty, emrId, string.Empty, includeShared: true);
        }

        public Task<ObservableCollection<Patient>> GetPatientRecentActivityAsync()
        {
            return LoadRecentActivityAsync();
        }

        public Task<Patient> MatchExistingPatient(string lastName, string firstName, string emrId, long dob, CancellationToken cancellation = default(CancellationToken))
        {
            return FindPatientByDemographicsAsync(emrId, lastName, firstName, dob, cancellation);
        }

        /// <summary>Creates the patient (POST Patient) and answers the cloud's record; <paramref name="source"/> says which path created it.</summary>
        public async Task<Patient> InsertPatientAsync(Patient patient, string source, string reason = null, object gateMetrics = null)
        {
            if (patient.Id == Guid.Empty)
            {
                patient.Id = Guid.NewGuid();
            }

            JObject body = JObject.FromObject(new PatientDTO(patient));
            body["Source"] = source ?? string.Empty;
            if (!string.IsNullOrEmpty(reason))
            {
                body["Reason"] = reason;
            }

            HttpResponseMessage response = await ApiClient.PostAsync("Patient", new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")).ConfigureAwait(false);
            await ValidateResponse(response, "add new patient", payload: body.ToString(Formatting.None)).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            PatientDTO created = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<PatientDTO>(json);
            return created?.MapToPatient() ?? patient;
        }

        public async Task<int> UpdatePatientAsync(Patient patient)
        {
            return await UpdatePatient(patient).ConfigureAwait(false) ? 1 : 0;
        }

        // ---------------- images ----------------

        /// <summary>The patient's images (GET Image?patientid=); <paramref name="includeHidden"/> false leaves hidden ones out.</summary>
        public async Task<ObservableCollection<Img>> LoadImgsAsync(Guid patientId, bool includeHidden = true)
        {
            List<JObject> rows = await GetJsonAsync<List<JObject>>(BuildUnifiedEntityUrl("Image",
                new Dictionary<string, string> { { "patientid", patientId.ToString() } }), "load images").ConfigureAwait(false);
            return new ObservableCollection<Img>((rows ?? new List<JObject>()).Select(DeserializeImageDTO)
                .Where(i => includeHidden || !i.IsHidden));
        }

        /// <summary>The images of one patient, for the activity rows and the cloud DICOM query (GET Image?patientid=).</summary>
        public async Task<ObservableCollection<Img>> LoadPatientImageActivityAsync(Guid patientId, CancellationToken cancellation = default(CancellationToken))
        {
            List<JObject> rows = await GetJsonAsync<List<JObject>>(BuildUnifiedEntityUrl("Image",
                new Dictionary<string, string> { { "patientid", patientId.ToString() } }), "load patient image activity", cancellation).ConfigureAwait(false);
            return new ObservableCollection<Img>((rows ?? new List<JObject>()).Select(DeserializeImageDTO));
        }

        private const string InsertImgRoute = nameof(InsertImgAsync);

        /// <summary>Registers an uploaded image (POST Image/new, the record the agent posts after its blobs are up); a DICOM one is then mapped to its local original.</summary>
        public async Task InsertImgAsync(Img img)
        {
            var dto = new ImgDTO(img);
            HttpResponseMessage response = await ApiClient.PostAsync("Image/new", JsonContent(dto)).ConfigureAwait(false);
            await ValidateResponse(response, "add new image", payload: JsonConvert.SerializeObject(dto)).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            ImgDTO received = string.IsNullOrWhiteSpace(json) || !response.IsSuccessStatusCode ? dto : JsonConvert.DeserializeObject<ImgDTO>(json);
            await RunDicomCloudMappingHookAsync(InsertImgRoute, received, img.Id, img.FileType).ConfigureAwait(false);
        }

        /// <summary>Registers an uploaded image that has no patient yet (POST UnsavedImage with {UnsavedImages:[...]}, as the agent does).</summary>
        public async Task InsertUnsavedImgAsync(Img img)
        {
            var envelope = new { UnsavedImages = new[] { new ImgDTO(img) } };
            HttpResponseMessage response = await ApiClient.PostAsync("UnsavedImage", JsonContent(envelope)).ConfigureAwait(false);
            await ValidateResponse(response, "add new unsaved image", payload: JsonConvert.SerializeObject(envelope)).ConfigureAwait(false);
        }

        private static Task TryReconcileDicomCloudMappingAsync(string route, Guid imageId, string fileType, ImgDTO savedImage)
        {
            return RunDicomCloudMappingHookAsync(route, savedImage, imageId, fileType);
        }

        /// <summary>One support-log line about an API answer that went wrong (route, request, stage, HTTP status, the start of the body).</summary>
        private static async Task AppendApiResponseDiagnosticAsync(string source, string requestDescription, string stage,
            HttpResponseMessage response, string responseText, Exception exception = null)
        {
            string body = responseText ?? string.Empty;
            if (body.Length > 300)
            {
                body = body.Substring(0, 300) + "...";
            }
            await App.AppendSupportDiagnosticAsync(source,
                $"request={requestDescription} stage={stage} http={(response == null ? 0 : (int)response.StatusCode)}"
                + (exception == null ? string.Empty : $" error={exception.GetType().Name}: {exception.Message}")
                + $" body={body.Replace('\r', ' ').Replace('\n', ' ')}").ConfigureAwait(false);
        }

        public Task UpdateImgAsync(Img img)
        {
            return InsertImg(img);
        }

        public Task DeleteImgAsync(Img img)
        {
            return DeleteImageAsync(img);
        }

        // ---------------- locations, modalities, devices ----------------

        public Task<string> GetTrialKitDeviceConfigJsonAsync()
        {
            return GetDeviceConfigJson();
        }

        /// <summary>
        /// Called after sign-in or a token refresh. ApiClient reads App.aApiToken when each request is sent, so
        /// there is no stored header to rebuild; a request already in flight keeps the token it was sent with.
        /// </summary>
        public void RebuildAuthorizationHeader()
        {
        }

        public Task<ObservableCollection<Location>> LoadLocationsAsync()
        {
            return GetJsonAsync<ObservableCollection<Location>>("Location", "load locations");
        }

        public Task<ObservableCollection<Modality>> LoadModalitiesAsync(string locationId)
        {
            return GetJsonAsync<ObservableCollection<Modality>>(BuildUnifiedEntityUrl("Modality",
                new Dictionary<string, string> { { "locationid", locationId ?? string.Empty } }), "load modalities");
        }

        public Task<ObservableCollection<Device>> LoadDevicesAsync(string locationId)
        {
            return GetJsonAsync<ObservableCollection<Device>>(BuildUnifiedEntityUrl("Device",
                new Dictionary<string, string> { { "locationid", locationId ?? string.Empty } }), "load devices");
        }
    }
}
