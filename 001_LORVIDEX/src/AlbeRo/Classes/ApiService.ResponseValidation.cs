/*
 * Sends patient and image requests through ApiClient and passes each HTTP response to
 * ValidateResponse, which turns failures into diagnostics, telemetry and exceptions.
 * SearchPatients posts the query as JSON and maps the returned DTOs into an observable collection.
 * UpdatePatient and InsertImg send PUTs. A 401 triggers one silent session refresh or else the
 * session-timeout path, a 409 returns without throwing, and other failures throw typed exceptions.
 * RunDicomCloudMappingHookAsync acts only on DCM images: it records the cloud mapping route, then
 * reconciles the local DICOM repository with the returned HD image URL.
 */
using Auth0.OidcClient;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Web.Http.Headers;
using System.IO.Enumeration;
using CSJ2K;
using System.Security.Cryptography;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Dicom;

namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        /// <summary>
        /// The query dictionary is serialized as the JSON body, so each key/value pair becomes one
        /// JSON property.
        /// </summary>
        public async Task<ObservableCollection<Patient>> SearchPatients(Dictionary<string, string> queryParams, CancellationToken cancellation)
        {
            var workspaceCollection = new ObservableCollection<Patient>();
            var content = new StringContent(JsonConvert.SerializeObject(queryParams), Encoding.UTF8, "application/json");
            // The stopwatch covers the POST, the validation and the body read, but not
            // deserialization, so durationMs excludes mapping time.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var searchResponse = await ApiClient.PostAsync("Patient/search", content, cancellation);
            // Validation runs before the body is read; non-success statuses other than 409 throw
            // here, and nothing is logged as a search result.
            await ValidateResponse(searchResponse, "search patients");
            string json = await searchResponse.Content.ReadAsStringAsync();
            sw.Stop();
            // A JSON body of "null" yields a null list, which is why resultCount and the mapping
            // below both fall back to empty.
            var patientDTOs = JsonConvert.DeserializeObject<List<PatientDTO>>(json);
            App.LogTelemetry("PatientSearch", null, null, new Dictionary<string, double> {
                { "durationMs", sw.ElapsedMilliseconds },
                { "resultCount", patientDTOs?.Count ?? 0 }
            });
            // Aggregate adds into workspaceCollection and returns that same instance, so three
            // DTOs give one collection of three Patients in server order.
            var patients = (patientDTOs ?? new List<PatientDTO>()).Aggregate(workspaceCollection, (acc, dto) =>
            {
                acc.Add(dto.MapToPatient());
                return acc;
            });
            return patients;
        }

        // ------------------------------------------------
        // UPDATE Patient
        // ------------------------------------------------
        public async Task<bool> UpdatePatient(Patient patient)
        {
            // The field check runs first, before any DTO or request exists.
            RefusePatientFieldsUnifiedCannotHold(patient.Firstname, patient.Lastname, patient.EMRId, "update patient");
            // A DOB of 0 is treated as unset and sent as null; any other value is read as
            // milliseconds and converted to a DateTime.
            var dto = new PatientDTO
            {
                Id = patient.Id.ToString(),
                FirstName = patient.Firstname,
                LastName = patient.Lastname,
                DateOfBirth = patient.DOB == 0 ? null : DateTimeUtils.ConvertMillisToDateTime(patient.DOB),
                EmrId = patient.EMRId,
                Gender = patient.Gender
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(dto),
                Encoding.UTF8,
                "application/json"
            );

            // The patient id goes both in the route and in the DTO body.
            var response = await ApiClient.PutAsync($"Patient/{patient.Id.ToString()}", content);
            await ValidateResponse(response, "update patient");

            var json = await response.Content.ReadAsStringAsync();
            Debug.WriteLine("Update succeeded: " + json);

            // The result depends only on the status code through the echo rule; the body is only
            // written to debug output. Reached only when validation did not throw.
            return LORVIDEX.Core.Patients.PatientEditEchoRules.IsPutAccepted((int)response.StatusCode);
        }

        // ------------------------------------------------
        // INSERT/UPDATE Img
        // ------------------------------------------------
        public async Task InsertImg(Img img)
        {
            // CaptureDate is cleared before serializing, so this request never sends a capture
            // date, whatever the Img holds.
            var dto = new ImgDTO(img) { CaptureDate = null };
            var json = JsonConvert.SerializeObject(dto);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The route carries no id; the image identity travels inside the DTO.
            var response = await ApiClient.PutAsync($"Image/", content);
            await ValidateResponse(response, "update image");

            json = await response.Content.ReadAsStringAsync();
            Debug.WriteLine(json);
        }

        // ------------------------------------------------
        // DICOM cloud mapping hook
        // ------------------------------------------------
        private static async Task RunDicomCloudMappingHookAsync(
            string route,
            ImgDTO receivedImgDto,
            Guid fallbackAppImageId,
            string fallbackFileType)
        {
            // Either the fallback type or the DTO type may mark DICOM, compared
            // case-insensitively, so "dcm" matches as well.
            bool isDicom = string.Equals(fallbackFileType, "DCM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(receivedImgDto?.FileType, "DCM", StringComparison.OrdinalIgnoreCase);
            if (!isDicom)
            {
                return;
            }

            // For a DICOM image with no DTO, only the skip reason is logged; no mapping or
            // reconciliation happens.
            if (receivedImgDto == null)
            {
                await App.AppendSupportDiagnosticAsync(
                    "ApiService",
                    $"source={route} stage=dicom-cloud-mapping-hook-skipped appImageId={fallbackAppImageId} reason=null-image-dto").ConfigureAwait(false);
                return;
            }

            var appImageId = fallbackAppImageId;
            // The DTO id is used only when no fallback id was given; an unparsable id leaves
            // appImageId as Guid.Empty, because TryParse writes the default on failure.
            if (appImageId == Guid.Empty && !string.IsNullOrWhiteSpace(receivedImgDto.Id))
            {
                Guid.TryParse(receivedImgDto.Id, out appImageId);
            }

            // The DTO file type wins unless it is blank.
            var fileType = !string.IsNullOrWhiteSpace(receivedImgDto.FileType) ? receivedImgDto.FileType : fallbackFileType;
            bool isInsertRoute = string.Equals(route, InsertImgRoute, StringComparison.Ordinal);
            // The lap times only the mapping-route append that follows.
            var lap = Stopwatch.StartNew();

            await AppendDicomCloudMappingRouteAsync(route, appImageId, fileType, receivedImgDto.HdImgUrl).ConfigureAwait(false);

            // The lap is recorded under "dicomMapMs" only for the insert route; other routes are
            // timed but not recorded.
            if (isInsertRoute)
            {
                StorageMgr.RecordPersistLap(appImageId, "dicomMapMs", lap);
            }

            // Reconciliation runs for every DICOM route, after the route append, with the source
            // tagged as "ApiService." plus the route.
            await LocalDicomRepositoryService.Instance.TryReconcileCloudOriginalAsync(
                $"ApiService.{route}",
                appImageId,
                receivedImgDto.HdImgUrl).ConfigureAwait(false);
        }

        public async Task ValidateResponse(
            HttpResponseMessage response,
            string requestDescription,
            string supportDiagnosticSource = null,
            string payload = null,
            bool suppressErrorLogReentry = false,
            string contextId = null)
        {
            // A successful response returns at once, and its body is left unread for the caller.
            if (!response.IsSuccessStatusCode)
            {
                string message = $"Unable to {requestDescription}";
                // The body is read once and the same text feeds the diagnostics, Slack, telemetry
                // and the thrown exception.
                var responseText = await response.Content.ReadAsStringAsync();

                if (!string.IsNullOrWhiteSpace(supportDiagnosticSource))
                {
                    await AppendApiResponseDiagnosticAsync(
                        supportDiagnosticSource,
                        requestDescription,
                        "http-failure",
                        response,
                        responseText);
                }

                // A 401 logs its own telemetry and throws on both branches, so it never reaches
                // Slack or the Conflict check below.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    StorageMgr.NoteUnsavedPatientRetry401(requestDescription);
                    await App.AppendAuthDiagnosticAsync(
                        "ApiService.ValidateResponse",
                        $"401 Unauthorized while trying to {requestDescription}.");

                    App.LogTelemetry("API request failed", null, new Dictionary<string, string> {
                        { "request", requestDescription },
                        { "httpStatus", ((int)response.StatusCode).ToString() },
                        { "response", responseText },
                        { "payload", payload ?? "" },
                        { "contextId", contextId ?? "" }
                    });

                    // Try one silent token refresh before falling back to the
                    // session-timeout path (logout to RestartPage).
                    bool refreshed = await AuthenticationService.TryRefreshSessionAsync(
                        "ApiService.ValidateResponse");

                    if (refreshed)
                    {
                        await App.AppendAuthDiagnosticAsync(
                            "ApiService.ValidateResponse",
                            $"Silent session refresh succeeded after 401 while trying to {requestDescription}. The failed request was not replayed.");
                        // After a refresh, the caller gets the retry signal and must resend the
                        // request itself.
                        throw new ApiRequestException(response.StatusCode, SessionRefreshedRetrySignal, responseText);
                    }

                    // The user is prompted and the session-timeout path runs before "Session
                    // expired" is thrown.
                    await StorageMgr.HandleSessionTimeoutAsync(
                        "ApiService.ValidateResponse",
                        $"401 Unauthorized while trying to {requestDescription}.",
                        promptUser: true);
                    throw new ApiRequestException(response.StatusCode, "Session expired", responseText);
                }

                // Auto-save failures are not reported to Slack.
                bool isAutoSaveFailure = string.Equals(
                    supportDiagnosticSource,
                    nameof(AutoSaveUnassignedImgAsync),
                    System.StringComparison.Ordinal);
                // Slack is skipped when the caller suppresses re-entry or when the failure comes
                // from unassigned auto-save.
                if (!suppressErrorLogReentry && !isAutoSaveFailure)
                {
                    App.LogSlack(responseText, message);
                }
                App.LogTelemetry("API request failed", null, new Dictionary<string, string> {
                    { "request", requestDescription },
                    { "httpStatus", ((int)response.StatusCode).ToString() },
                    { "response", responseText },
                    { "payload", payload ?? "" },
                    { "contextId", contextId ?? "" }
                });

                // A 409 is still sent to Slack and telemetry, but execution returns to the caller
                // as if the request had succeeded.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // A conflict is not thrown to the caller.
                    return;
                }

                if (string.Equals(
                    supportDiagnosticSource,
                    nameof(AutoSaveUnassignedImgAsync),
                    System.StringComparison.Ordinal))
                {
                    // Auto-save failures get a separate exception type carrying the numeric status
                    // and a reason taken from the server text, falling back to the "Unable to ..."
                    // message.
                    throw new UnassignedAutoSaveApiException(
                        (int)response.StatusCode,
                        ExtractServerFailureReason(responseText, message),
                        responseText);
                }
                throw new ApiRequestException(response.StatusCode, message, responseText);
            }
        }

        // ------------------------------------------------
        // AUTHENTICATED SERVICE CALL
        // ------------------------------------------------
        public async Task TestLegacyAuthenticatedCall()
        {
            // The GET response is neither validated nor read, so a failing status raises nothing
            // here.
            await ApiClient.GetAsync("/AuthTest/legacy");
        }
    }
}
