/*
 * Sends image and patient requests to the backend through the shared static ApiService.ApiClient
 * and keeps a disk audit of one patient listing call. AutoSaveUnassignedImgAsync posts an image
 * id, checks the response, parses the returned image DTO and reconciles the DICOM cloud mapping.
 * It then copies the server's patient id and name onto the local Img.
 * CaptureTodayPatientsAuditAsync fetches the Patient/today list for App.aLocationId and writes the
 * request, response, summary and raw body as files into a new timestamped folder under the
 * diagnostics folder. It then returns their paths with status and item count and logs a support
 * diagnostic. CreateThumbnailsAsync asks the server to build thumbnails for one image of its
 * patient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Globalization;
using LORVIDEX.Core.Imaging;

namespace AlbeRo.Classes
{
    /// <summary>
    /// API Service holder for IA Calls
    /// </summary>
    public partial class ApiService
    {
        public async Task AutoSaveUnassignedImgAsync(AlbeRo.Entities.Img img)
        {
            // Only the image id is sent; the patient details come back in the response DTO.
            var imgStr = JsonConvert.SerializeObject(new { ImageId = img.Id.ToString() });
            var content = new StringContent(imgStr, Encoding.UTF8, "application/json");
            var response = await ApiService.ApiClient.PostAsync("UnsavedImage/save", content);
            await ValidateResponse(response, "autosave unassigned image", imgStr, nameof(AutoSaveUnassignedImgAsync));
            var autoSaveResponseContent = await response.Content.ReadAsStringAsync();
            AlbeRo.Entities.ImgDTO savedImage = null;
            try
            {
                savedImage = JsonConvert.DeserializeObject<AlbeRo.Entities.ImgDTO>(autoSaveResponseContent);
            }
            catch (Exception parseEx)
            {
                // A body that is not a valid ImgDTO is logged with the full response before the
                // parse exception goes on to the caller.
                await AppendApiResponseDiagnosticAsync(
                    nameof(AutoSaveUnassignedImgAsync),
                    "autosave unassigned image",
                    "response-deserialize-failed",
                    response,
                    autoSaveResponseContent,
                    parseEx);
                // Rethrowing through ExceptionDispatchInfo keeps the original deserializer stack
                // trace instead of restarting it here.
                ExceptionDispatchInfo.Capture(parseEx).Throw();
            }
            // A success response whose body deserializes to null, such as an empty body or the
            // literal null, is logged and turned into an error rather than treated as saved.
            if (savedImage == null)
            {
                await AppendApiResponseDiagnosticAsync(
                    nameof(AutoSaveUnassignedImgAsync),
                    "autosave unassigned image",
                    "response-body-missing-image-dto",
                    response,
                    autoSaveResponseContent);
                throw new Exception("UnsavedImage/save returned success without an image DTO.");
            }

            // Reconciliation runs with the local image id and file type against the server DTO,
            // before any patient fields on img are overwritten.
            await TryReconcileDicomCloudMappingAsync(
                    nameof(AutoSaveUnassignedImgAsync),
                    img.Id,
                    img.FileType,
                    savedImage)
                .ConfigureAwait(false);
            img.IsDirty = false;
            // The server's PatientId is a string, so it must parse as a Guid before it replaces
            // img.PatientId; otherwise the call fails after logging the body.
            if (!Guid.TryParse(savedImage.PatientId, out var savedPatientId))
            {
                await AppendApiResponseDiagnosticAsync(
                    nameof(AutoSaveUnassignedImgAsync),
                    "autosave unassigned image",
                    "response-body-invalid-patient-id",
                    response,
                    autoSaveResponseContent);
                throw new Exception("UnsavedImage/save returned success without a valid patient id.");
            }

            img.PatientId = savedPatientId;
            // The trimmed name is split on single spaces and used only when exactly two parts
            // result. For example, "Jane Doe" gives first "Jane" and last "Doe", while "Mary Ann
            // Doe" or "Jane  Doe" with two spaces give three parts and leave the existing name
            // fields unchanged.
            var savedPatientName = savedImage.PatientName?.Trim().Split(" ");
            if (savedPatientName != null && savedPatientName.Length == 2)
            {
                img.PatientFirstName = savedPatientName[0];
                img.PatientLastName = savedPatientName[1];
            }
        }

        public async Task<PatientTodayAuditCaptureResult> CaptureTodayPatientsAuditAsync(string source)
        {
            // A null or blank trigger is recorded as "unknown" in the artifacts and diagnostics.
            var normalizedSource = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim();
            var requestUrl = BuildUnifiedEntityUrl("Patient/today", new Dictionary<string, string>
            {
                ["locationid"] = App.aLocationId
            });

            // The response is disposed when the method ends, after all artifacts have been written
            // from it.
            using var response = await ApiService.ApiClient.GetAsync(requestUrl);
            var responseContent = await response.Content.ReadAsStringAsync();
            var artifactFolder = await CreatePatientTodayAuditFolderAsync();

            JToken root = null;
            string parseError = null;
            // An empty body or a parse failure leaves root null. In that case the failure message
            // is kept in parseError for the artifacts rather than thrown.
            if (!string.IsNullOrWhiteSpace(responseContent))
            {
                try
                {
                    root = JToken.Parse(responseContent);
                }
                catch (Exception parseEx)
                {
                    parseError = parseEx.Message;
                }
            }

            // Items and rootKind are derived from whatever root holds, including null, and feed
            // both the summary artifact and the item count.
            var items = ResolvePatientTodayAuditItems(root, out var rootKind);
            var requestArtifact = new Dictionary<string, object>
            {
                ["collectedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                ["requestUrl"] = requestUrl,
                ["endpointPath"] = "Patient/today",
                ["locationId"] = App.aLocationId,
                ["source"] = normalizedSource
            };
            var responseArtifact = new Dictionary<string, object>
            {
                ["collectedAtLocal"] = DateTimeOffset.Now.ToString("o"),
                ["requestUrl"] = requestUrl,
                ["statusCode"] = (int)response.StatusCode,
                ["statusName"] = response.StatusCode.ToString(),
                ["reasonPhrase"] = response.ReasonPhrase,
                ["isSuccessStatusCode"] = response.IsSuccessStatusCode,
                ["contentType"] = response.Content?.Headers?.ContentType?.ToString(),
                ["bodyLength"] = responseContent?.Length ?? 0,
                ["bodyKind"] = root?.Type.ToString() ?? "Unparsed",
                ["parseError"] = parseError,
                ["body"] = root
            };
            var summaryArtifact = BuildPatientTodayAuditSummary(requestUrl, normalizedSource, response, responseContent, root, rootKind, items, parseError);

            var requestArtifactFile = await WriteAuditJsonFileAsync(artifactFolder, "upstream-patient-today-request.json", requestArtifact);
            var responseArtifactFile = await WriteAuditJsonFileAsync(artifactFolder, "upstream-patient-today-response.json", responseArtifact);
            var summaryArtifactFile = await WriteAuditJsonFileAsync(artifactFolder, "upstream-patient-today-summary.json", summaryArtifact);
            // The raw text is saved even when parsing failed, so an unparseable body is still kept
            // verbatim; a null body is written as an empty file.
            var rawArtifactFile = await WriteAuditTextFileAsync(artifactFolder, "upstream-patient-today-raw.json", responseContent ?? string.Empty);

            var captureResult = new PatientTodayAuditCaptureResult
            {
                Succeeded = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                StatusName = response.StatusCode.ToString(),
                ItemCount = items?.Count ?? 0,
                AuthoritativeZeroRowSuccess = response.IsSuccessStatusCode && (items?.Count ?? 0) == 0,
                ArtifactFolderPath = artifactFolder.Path,
                RequestArtifactPath = requestArtifactFile.Path,
                ResponseArtifactPath = responseArtifactFile.Path,
                SummaryArtifactPath = summaryArtifactFile.Path,
                RawArtifactPath = rawArtifactFile.Path
            };

            // All artifacts are already written at this point, so a failing status still leaves
            // the files on disk for inspection.
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    await ValidateResponse(response, "capture raw Patient/today audit", responseContent, nameof(CaptureTodayPatientsAuditAsync));
                }
                catch (Exception validationEx)
                {
                    await App.AppendSupportDiagnosticAsync(
                        "DicomMwl",
                        $"source=CaptureTodayPatientsAuditAsync stage=audit-failed sourceTrigger={normalizedSource} statusCode={(int)response.StatusCode} itemCount={captureResult.ItemCount} artifactFolder={artifactFolder.Path}");
                    // The folder path is added to the message so the caller can find the saved
                    // files, and the validation error is kept as the inner exception.
                    throw new Exception($"{validationEx.Message}. Audit artifacts: {artifactFolder.Path}", validationEx);
                }
            }

            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                $"source=CaptureTodayPatientsAuditAsync stage=audit-succeeded sourceTrigger={normalizedSource} itemCount={captureResult.ItemCount} authoritativeZeroRowSuccess={captureResult.AuthoritativeZeroRowSuccess} artifactFolder={artifactFolder.Path}");
            return captureResult;
        }

        private async Task<StorageFolder> CreatePatientTodayAuditFolderAsync()
        {
            // The diagnostics folder is created on first use and cached on App, so later captures
            // reuse it.
            if (App.aDiagnosticsFolder == null)
            {
                App.aDiagnosticsFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(
                    Path.Combine(App.aAppDataRootPath, App.aDiagnosticsPath),
                    CreationCollisionOption.OpenIfExists);
            }

            var auditRootFolder = await App.aDiagnosticsFolder.CreateFolderAsync(
                "mwl-source-audits",
                CreationCollisionOption.OpenIfExists);
            // The name has one-second resolution; GenerateUniqueName below gives a second capture
            // in the same second its own folder instead of mixing files.
            var auditFolderName = $"patient-today-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
            return await auditRootFolder.CreateFolderAsync(
                auditFolderName,
                CreationCollisionOption.GenerateUniqueName);
        }

        public async Task CreateThumbnailsAsync(AlbeRo.Entities.Img img)
        {
            var thumbnailRequest = JsonConvert.SerializeObject(new { PatientId = img.PatientId, ImageIds = new List<Guid> { img.Id } });
            var content = new StringContent(thumbnailRequest, Encoding.UTF8, "application/json");
            var response = await ApiService.ApiClient.PutAsync("Image/thumbnails", content);
            // No request body or caller name is passed for diagnostics here, unlike the other
            // calls in this class.
            await ValidateResponse(response, "create thumbnails", null, null);
            // The response body is read and discarded; nothing from it is returned.
            await response.Content.ReadAsStringAsync();
        }
    }
}
