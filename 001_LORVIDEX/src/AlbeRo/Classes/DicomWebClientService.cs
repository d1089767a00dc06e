using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed class DicomWebStudySearchCriteria
    {
        public string AuditSource { get; set; }
        public string EndpointId { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyDate { get; set; }
        public string Modality { get; set; }
        public string StudyInstanceUid { get; set; }
        public int MaxResults { get; set; }
    }

    /// <summary>One study of a QIDO-RS answer.</summary>
    public sealed class DicomWebStudySearchResult
    {
        public string StudyInstanceUid { get; set; }
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string StudyDescription { get; set; }
        public string ModalitiesInStudy { get; set; }
        public int? NumberOfStudyRelatedSeries { get; set; }
        public int? NumberOfStudyRelatedInstances { get; set; }
    }

    public sealed class DicomWebStudySearchResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public int HttpStatusCode { get; set; }
        public string EndpointResolutionDetail { get; set; }
        public int ResultCount { get; set; }
        public int MaxResults { get; set; }
        public List<DicomWebStudySearchResult> Results { get; set; } = new List<DicomWebStudySearchResult>();
        public string AuditFolderPath { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    public sealed class DicomWebRetrieveInstanceCriteria
    {
        public string AuditSource { get; set; }
        public string EndpointId { get; set; }
        public string StudyInstanceUid { get; set; }
        public string SeriesInstanceUid { get; set; }
        public string SopInstanceUid { get; set; }
    }

    /// <summary>The instance a WADO-RS retrieve brought in, and what the local repository did with it.</summary>
    public sealed class DicomWebRetrievedInstanceResult
    {
        public string SopInstanceUid { get; set; }
        public bool Registered { get; set; }
        public bool AlreadySavedLocally { get; set; }
        public bool SkippedBecauseAlreadySaved { get; set; }
        public string RetainedSourceKind { get; set; }
        public string RetainedFilePath { get; set; }
        public string FailureDetail { get; set; }
    }

    public sealed class DicomWebRetrieveInstanceResponse
    {
        public bool Attempted { get; set; }
        public bool Succeeded { get; set; }
        public string FailureDetail { get; set; }
        public string ResponseStatus { get; set; }
        public int HttpStatusCode { get; set; }
        public string EndpointResolutionDetail { get; set; }
        public int RetrievedInstanceCount { get; set; }
        public int RegisteredInstanceCount { get; set; }
        public DicomWebRetrievedInstanceResult Instance { get; set; }
        public string AuditFolderPath { get; set; }
        public RemoteDicomAuditCaptureResult AuditCapture { get; set; }
    }

    /// <summary>
    /// DICOMweb client for the registered endpoints: QIDO-RS study search and WADO-RS instance retrieve (the
    /// instance is registered in the local repository as source kind "dicomweb-wado").
    /// </summary>
    internal sealed class DicomWebClientService
    {
        private const string SourceKindWado = "dicomweb-wado";
        private const int DefaultMaxResults = 25;
        private static readonly Lazy<DicomWebClientService> sInstance = new Lazy<DicomWebClientService>(() => new DicomWebClientService());
        private static readonly HttpClient sHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public static DicomWebClientService Instance => sInstance.Value;

        private DicomWebClientService()
        {
        }

        /// <summary>
        /// A registered endpoint that is turned on and allows the service (ConfigService's rules), with an http(s) base
        /// URL and no authentication (the only mode this client sends).
        /// </summary>
        private static Task<(DicomWebEndpoint Endpoint, string Detail)> ResolveEndpointAsync(string endpointId, string serviceKind)
        {
            if (!ConfigService.TryResolveEnabledDicomWebEndpoint(endpointId, serviceKind, out DicomWebEndpoint endpoint, out string failure))
                return Task.FromResult<(DicomWebEndpoint, string)>((null, failure ?? "endpoint-not-resolved"));
            if (!Uri.TryCreate(endpoint.BaseUrl?.Trim(), UriKind.Absolute, out var baseUri) || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
                return Task.FromResult<(DicomWebEndpoint, string)>((null, "endpoint-base-url-invalid"));
            string auth = endpoint.AuthMode?.Trim();
            if (!string.IsNullOrEmpty(auth) && !string.Equals(auth, "none", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult<(DicomWebEndpoint, string)>((null, "endpoint-auth-mode-unsupported:" + auth));
            return Task.FromResult<(DicomWebEndpoint, string)>((endpoint, "resolved"));
        }

        private static string BaseUrlOf(DicomWebEndpoint endpoint) => endpoint.BaseUrl.Trim().TrimEnd('/');

        private static string Value(JObject item, string tag)
        {
            var value = item?[tag]?["Value"] as JArray;
            var first = value?.FirstOrDefault();
            if (first == null) return null;
            if (first.Type == JTokenType.Object) return first["Alphabetic"]?.ToString();
            return first.ToString();
        }

        private static int? Number(JObject item, string tag)
        {
            return int.TryParse(Value(item, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : null;
        }

        /// <summary>QIDO-RS: GET {base}/studies with the given matching keys (PS3.18 10.6).</summary>
        public async Task<DicomWebStudySearchResponse> SearchStudiesAsync(DicomWebStudySearchCriteria criteria)
        {
            if (criteria == null) throw new ArgumentNullException(nameof(criteria));
            var response = new DicomWebStudySearchResponse { MaxResults = criteria.MaxResults > 0 ? criteria.MaxResults : DefaultMaxResults };
            var (endpoint, detail) = await ResolveEndpointAsync(criteria.EndpointId, "qido-rs").ConfigureAwait(false);
            response.EndpointResolutionDetail = detail;
            if (endpoint == null)
            {
                response.FailureDetail = "endpoint-resolution-failed";
                return await AttachAuditAsync("dicomweb-qido", criteria, response, r => r.AuditCapture = null, (r, c) => { r.AuditCapture = c; r.AuditFolderPath = c?.ArtifactFolderPath; }).ConfigureAwait(false);
            }

            var query = new List<string>();
            void Add(string key, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) query.Add(key + "=" + Uri.EscapeDataString(value.Trim()));
            }

            Add("PatientID", criteria.PatientId);
            Add("PatientName", criteria.PatientName);
            Add("AccessionNumber", criteria.AccessionNumber);
            Add("StudyDate", criteria.StudyDate);
            Add("ModalitiesInStudy", criteria.Modality);
            Add("StudyInstanceUID", criteria.StudyInstanceUid);
            query.Add("limit=" + response.MaxResults.ToString(CultureInfo.InvariantCulture));
            query.Add("includefield=StudyDescription");
            query.Add("includefield=NumberOfStudyRelatedSeries");
            query.Add("includefield=NumberOfStudyRelatedInstances");
            string url = BaseUrlOf(endpoint) + "/studies?" + string.Join("&", query);

            response.Attempted = true;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dicom+json"));
                    using (var http = await sHttp.SendAsync(request).ConfigureAwait(false))
                    {
                        response.HttpStatusCode = (int)http.StatusCode;
                        response.ResponseStatus = ((int)http.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + http.ReasonPhrase;
                        string body = await http.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (http.StatusCode == System.Net.HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(body))
                        {
                            response.Succeeded = http.IsSuccessStatusCode;
                        }
                        else if (http.IsSuccessStatusCode)
                        {
                            foreach (JObject item in JArray.Parse(body).OfType<JObject>().Take(response.MaxResults))
                            {
                                response.Results.Add(new DicomWebStudySearchResult
                                {
                                    StudyInstanceUid = Value(item, "0020000D"),
                                    PatientId = Value(item, "00100020"),
                                    PatientName = Value(item, "00100010"),
                                    AccessionNumber = Value(item, "00080050"),
                                    StudyDate = Value(item, "00080020"),
                                    StudyTime = Value(item, "00080030"),
                                    StudyDescription = Value(item, "00081030"),
                                    ModalitiesInStudy = string.Join("\\", (item["00080061"]?["Value"] as JArray ?? new JArray()).Select(token => token.ToString())),
                                    NumberOfStudyRelatedSeries = Number(item, "00201206"),
                                    NumberOfStudyRelatedInstances = Number(item, "00201208")
                                });
                            }

                            response.Succeeded = true;
                        }

                        if (!response.Succeeded)
                        {
                            response.FailureDetail = "qido-http-" + response.HttpStatusCode.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.FailureDetail = "qido-exception " + ex.GetType().Name;
                await App.AppendSupportDiagnosticAsync("DicomWeb", "stage=qido-error endpoint=" + endpoint.EndpointId, ex).ConfigureAwait(false);
            }

            response.ResultCount = response.Results.Count;
            await App.AppendSupportDiagnosticAsync("DicomWeb", "stage=qido-complete endpoint=" + endpoint.EndpointId + " status=" + (response.ResponseStatus ?? "(none)")
                + " results=" + response.ResultCount.ToString(CultureInfo.InvariantCulture) + " failure=" + (response.FailureDetail ?? "(none)")).ConfigureAwait(false);
            return await AttachAuditAsync("dicomweb-qido", criteria, response, r => r.AuditCapture = null, (r, c) => { r.AuditCapture = c; r.AuditFolderPath = c?.ArtifactFolderPath; }).ConfigureAwait(false);
        }

        /// <summary>WADO-RS: GET {base}/studies/{study}/series/{series}/instances/{sop} as multipart/related application/dicom.</summary>
        public async Task<DicomWebRetrieveInstanceResponse> RetrieveInstanceAsync(DicomWebRetrieveInstanceCriteria criteria)
        {
            if (criteria == null) throw new ArgumentNullException(nameof(criteria));
            var response = new DicomWebRetrieveInstanceResponse();
            var (endpoint, detail) = await ResolveEndpointAsync(criteria.EndpointId, "wado-rs").ConfigureAwait(false);
            response.EndpointResolutionDetail = detail;
            if (endpoint == null)
            {
                response.FailureDetail = "endpoint-resolution-failed";
                return await AttachAuditAsync("dicomweb-wado", criteria, response, r => r.AuditCapture = null, (r, c) => { r.AuditCapture = c; r.AuditFolderPath = c?.ArtifactFolderPath; }).ConfigureAwait(false);
            }

            string url = BaseUrlOf(endpoint) + "/studies/" + Uri.EscapeDataString(criteria.StudyInstanceUid.Trim())
                + "/series/" + Uri.EscapeDataString(criteria.SeriesInstanceUid.Trim())
                + "/instances/" + Uri.EscapeDataString(criteria.SopInstanceUid.Trim());
            response.Attempted = true;
            try
            {
                byte[] part;
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("multipart/related; type=\"application/dicom\""));
                    using (var http = await sHttp.SendAsync(request).ConfigureAwait(false))
                    {
                        response.HttpStatusCode = (int)http.StatusCode;
                        response.ResponseStatus = ((int)http.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + http.ReasonPhrase;
                        byte[] body = await http.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        part = http.IsSuccessStatusCode ? FirstDicomPart(body, http.Content.Headers.ContentType) : null;
                    }
                }

                if (part == null)
                {
                    response.FailureDetail = response.HttpStatusCode >= 200 && response.HttpStatusCode < 300 ? "wado-no-dicom-part" : "wado-http-" + response.HttpStatusCode.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    response.RetrievedInstanceCount = 1;
                    response.Instance = await RegisterRetrievedAsync(part, criteria.SopInstanceUid.Trim(), endpoint).ConfigureAwait(false);
                    response.RegisteredInstanceCount = response.Instance.Registered ? 1 : 0;
                    response.Succeeded = response.Instance.Registered || response.Instance.SkippedBecauseAlreadySaved;
                    response.FailureDetail = response.Succeeded ? null : response.Instance.FailureDetail;
                }
            }
            catch (Exception ex)
            {
                response.FailureDetail = "wado-exception " + ex.GetType().Name;
                await App.AppendSupportDiagnosticAsync("DicomWeb", "stage=wado-error endpoint=" + endpoint.EndpointId, ex).ConfigureAwait(false);
            }

            await App.AppendSupportDiagnosticAsync("DicomWeb", "stage=wado-complete endpoint=" + endpoint.EndpointId + " status=" + (response.ResponseStatus ?? "(none)")
                + " registered=" + response.RegisteredInstanceCount.ToString(CultureInfo.InvariantCulture) + " failure=" + (response.FailureDetail ?? "(none)")).ConfigureAwait(false);
            return await AttachAuditAsync("dicomweb-wado", criteria, response, r => r.AuditCapture = null, (r, c) => { r.AuditCapture = c; r.AuditFolderPath = c?.ArtifactFolderPath; }).ConfigureAwait(false);
        }

        /// <summary>The body of the first part of a multipart/related answer (or the whole body for a single application/dicom).</summary>
        private static byte[] FirstDicomPart(byte[] body, MediaTypeHeaderValue contentType)
        {
            if (body == null || body.Length == 0) return null;
            string boundary = contentType?.Parameters.FirstOrDefault(p => string.Equals(p.Name, "boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');
            if (string.IsNullOrEmpty(boundary)) return body;

            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int start = IndexOf(body, delimiter, 0);
            if (start < 0) return null;
            int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            if (headersEnd < 0) return null;
            int dataStart = headersEnd + 4;
            int next = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + boundary), dataStart);
            if (next < 0) return null;
            var part = new byte[next - dataStart];
            Buffer.BlockCopy(body, dataStart, part, 0, part.Length);
            return part;
        }

        private static int IndexOf(byte[] haystack, byte[] needle, int from)
        {
            for (int i = Math.Max(0, from); i <= haystack.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }

            return -1;
        }

        private static async Task<DicomWebRetrievedInstanceResult> RegisterRetrievedAsync(byte[] dicomBytes, string sopInstanceUid, DicomWebEndpoint endpoint)
        {
            var result = new DicomWebRetrievedInstanceResult { SopInstanceUid = sopInstanceUid, RetainedSourceKind = SourceKindWado };
            StorageFolder temp = App.aDicomStoreTempFolder ?? ApplicationData.Current.TemporaryFolder;
            string name = LORVIDEX.Core.Identity.SopUid.ToFileNameSegment(sopInstanceUid) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dcm";
            StorageFile staged = await temp.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(staged, dicomBytes);
            var registration = await LocalDicomRepositoryService.Instance
                .TryRegisterCachedDicomDetailedAsync(staged, endpoint.EndpointId, Guid.Empty, SourceKindWado).ConfigureAwait(false);
            result.Registered = registration?.Succeeded == true;
            result.SkippedBecauseAlreadySaved = !result.Registered && string.Equals(registration?.FailureDetail, "retained-duplicate-skipped", StringComparison.Ordinal);
            result.AlreadySavedLocally = result.SkippedBecauseAlreadySaved;
            result.RetainedFilePath = registration?.RegisteredRecord?.FilePath;
            result.FailureDetail = result.Registered ? null : registration?.FailureDetail ?? "registration-failed";
            return result;
        }

        /// <summary>Writes the request and answer to a dicomweb audit folder under diagnostics (never changes the answer).</summary>
        private static async Task<T> AttachAuditAsync<T>(string kind, object criteria, T response, Action<T> clear, Action<T, RemoteDicomAuditCaptureResult> apply)
        {
            try
            {
                StorageFolder root = await ApplicationData.Current.LocalFolder.CreateFolderAsync(Path.Combine(App.aAppDataRootPath, App.aDiagnosticsPath), CreationCollisionOption.OpenIfExists);
                StorageFolder audit = await root.CreateFolderAsync("dicomweb-audit", CreationCollisionOption.OpenIfExists);
                StorageFolder folder = await audit.CreateFolderAsync(kind + "-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture), CreationCollisionOption.GenerateUniqueName);
                clear(response);
                StorageFile request = await folder.CreateFileAsync("request.json", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(request, Newtonsoft.Json.JsonConvert.SerializeObject(criteria, Newtonsoft.Json.Formatting.Indented));
                StorageFile answer = await folder.CreateFileAsync("response.json", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(answer, Newtonsoft.Json.JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented));
                apply(response, new RemoteDicomAuditCaptureResult
                {
                    OperationKind = kind,
                    ArtifactFolderPath = folder.Path,
                    RequestArtifactPath = request.Path,
                    ResponseArtifactPath = answer.Path
                });
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("DicomWeb", "stage=audit-failed kind=" + kind, ex).ConfigureAwait(false);
            }

            return response;
        }
    }
}
