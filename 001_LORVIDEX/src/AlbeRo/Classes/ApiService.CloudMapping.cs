using LORVIDEX.Core;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    public partial class ApiService
    {
        private sealed class DeferredCloudMappingReconcile
        {
            public Guid AppImageId { get; init; }
            public string? FileType { get; init; }
            public string CloudHdImgUrl { get; init; } = string.Empty;
            public int DtoIndex { get; init; }
        }

        private static readonly SemaphoreSlim sDeferredCloudMappingGate = new(1, 1);

        /// <summary>
        /// Writes a support diagnostic describing the cloud HD URL mapping of a
        /// DICOM image for the given route, without embedding any blob-token material.
        /// </summary>
        /// <param name="route">Name of the calling route.</param>
        /// <param name="appImageId">Local image id.</param>
        /// <param name="fileType">File type of the image.</param>
        /// <param name="cloudHdImgUrl">Cloud HD URL of the image.</param>
        /// <param name="dtoIndex">Index of the row in the loaded batch.</param>
        /// <param name="dtoTotal">Number of rows in the loaded batch.</param>
        private static async Task AppendDicomCloudMappingRouteAsync(
            string route,
            Guid appImageId,
            string? fileType,
            string? cloudHdImgUrl,
            int? dtoIndex = null,
            int? dtoTotal = null)
        {
            var indexLabel = dtoIndex.HasValue && dtoTotal.HasValue
                ? $" dtoIndex={dtoIndex.Value} dtoTotal={dtoTotal.Value}"
                : string.Empty;

            await App.AppendSupportDiagnosticAsync(
                nameof(ApiService),
                $"source={route} stage=dicom-cloud-mapping-route " +
                $"appImageId={appImageId} fileType={(string.IsNullOrWhiteSpace(fileType) ? "(none)" : fileType)} " +
                $"hdUrlState={LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(cloudHdImgUrl)} " +
                $"{LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticOrigin(cloudHdImgUrl)}" +
                $"{indexLabel}");
        }

        private static async Task AppendSupportDiagnosticForResponseAsync(
            string source,
            string stage,
            string requestDescription,
            HttpResponseMessage? response,
            string? responseContent,
            Exception? ex = null)
        {
            if (string.IsNullOrWhiteSpace(source) || response == null)
            {
                return;
            }

            var contentType = "(none)";
            if (response.Content?.Headers?.ContentType != null)
            {
                contentType = response.Content.Headers.ContentType.ToString();
            }

            await App.AppendSupportDiagnosticAsync(
                nameof(ApiService),
                $"source={SanitizeApiDiagnosticValue(source)} stage={SanitizeApiDiagnosticValue(stage)} " +
                $"request={SanitizeApiDiagnosticValue(requestDescription)} statusCode={(int)response.StatusCode} " +
                $"statusName={response.StatusCode} reason={SanitizeApiDiagnosticValue(response.ReasonPhrase)} " +
                $"contentType={SanitizeApiDiagnosticValue(contentType)} responseSummary={SummarizeResponseContentForDiagnostics(responseContent)}",
                ex);
        }

        /// <summary>
        /// Batch-summary diagnostic for <c>LoadImgsAsync</c>:
        /// emits one safe per-load summary so the shipped support bundle
        /// names, without embedding any secret-bearing URL, blob token,
        /// SAS query, or patient identifier:
        /// <list type="bullet">
        ///   <item><description>How many <c>ImgDTO*</c> rows the cloud returned this load (<c>totalDtos</c>).</description></item>
        ///   <item><description>How many of those rows are DICOM rows (<c>dicomDtos</c>).</description></item>
        ///   <item><description>How many DICOM-typed rows arrived with a missing or empty <c>HdImgUrl</c> (<c>missingHdImgUrlDtos</c>).</description></item>
        ///   <item><description>How many of those populated rows already carry a <em>bare-host</em> HD URL (<c>directHdImgUrlDtos</c>).</description></item>
        ///   <item><description>How many arrived as a legacy URL and were canonicalized (<c>canonicalizedHdImgUrlDtos</c>).</description></item>
        ///   <item><description>How many were rejected (<c>rejectedHdImgUrlDtos</c>).</description></item>
        /// </list>
        /// Every value emitted here is an integer count or an
        /// already-supplied <see cref="Guid"/> patient id, so no secret-bearing
        /// material can reach the support bundle through this path.
        /// </summary>
        private static async Task AppendDicomCloudMappingBatchSummaryAsync(
            Guid patientId,
            int totalDtos,
            int dicomDtos,
            int missingHdImgUrlDtos,
            int directHdImgUrlDtos,
            int canonicalizedHdImgUrlDtos,
            int rejectedHdImgUrlDtos)
        {
            await App.AppendSupportDiagnosticAsync(
                nameof(ApiService),
                $"source=LoadImgsAsync stage=dicom-cloud-mapping-summary patientId={patientId} " +
                $"totalDtos={totalDtos} dicomDtos={dicomDtos} hdImgUrlMissingDtos={missingHdImgUrlDtos} " +
                $"hdImgUrlDirectDtos={directHdImgUrlDtos} hdImgUrlCanonicalizedDtos={canonicalizedHdImgUrlDtos} " +
                $"hdImgUrlRejectedDtos={rejectedHdImgUrlDtos}");
        }

        private static async Task ReconcileDeferredCloudMappingsAsync(List<DeferredCloudMappingReconcile> items, int dtoTotal)
        {
            await sDeferredCloudMappingGate.WaitAsync().ConfigureAwait(false);
            try
            {
                foreach (var item in items)
                {
                    try
                    {
                        await AppendDicomCloudMappingRouteAsync(
                            "LoadImgsAsync",
                            item.AppImageId,
                            item.FileType,
                            item.CloudHdImgUrl,
                            item.DtoIndex,
                            dtoTotal).ConfigureAwait(false);

                        await LocalDicomRepositoryService.Instance.TryReconcileCloudOriginalAsync(
                            "ApiService.LoadImgsAsync",
                            item.AppImageId,
                            item.CloudHdImgUrl).ConfigureAwait(false);
                    }
                    catch (Exception exReconcileItem)
                    {
                        Utils.WriteErrorLogAsync(nameof(ApiService), exReconcileItem.Message, "Deferred DICOM cloud-mapping reconcile failed for " + item.AppImageId);
                    }
                }
            }
            finally
            {
                sDeferredCloudMappingGate.Release();
            }
        }

        #region "Device Methods"

        /// <summary>
        /// CREATE
        /// POST request that inserts the device in Fleet
        /// </summary>
        /// <returns>Task<Device></returns>
        public async Task<Device?> AddNewDeviceAsync(
            string deviceName,
            string locationId,
            Guid modalityId,
            Guid? deviceTypeId,
            string modalityTypeName)
        {
            Device? device = null;
            DeviceDTO deviceDto = new DeviceDTO
            {
                Id = null,
                Name = deviceName,
                locationid = String.IsNullOrWhiteSpace(locationId) ? App.aLocationId : locationId,
                tenantid =  App.aAuth0User.Profile["tenantid"].ToString(),
            };
            if (modalityId != Guid.Empty)
            {
                deviceDto.ModalityId = modalityId.ToString();
                if (deviceTypeId.HasValue && deviceTypeId.Value != Guid.Empty)
                    deviceDto.DeviceTypeId = deviceTypeId.Value.ToString();
            }
            else if (!string.IsNullOrEmpty(modalityTypeName))
            {
                deviceDto.ModalityTypeName = modalityTypeName;
            }

            var requestJson = JsonConvert.SerializeObject(deviceDto);
            StringContent httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var response = await ApiClient.PostAsync("Device", httpContent);
            await ValidateResponse(response, "create device");

            var contentJson = await response.Content.ReadAsStringAsync();
            device = JsonConvert.DeserializeObject<Device>(contentJson);

            StorageMgr.Instance.Devices.Add(device);

            return device;
        }
        #endregion "Device Methods"

        #region "Patient Methods"
        /// <summary>
        /// CREATE
        /// POST request that registers the patient's EMR ID
        /// </summary>
        /// <returns>Task</returns>
        public async Task AddNewPatientEmrIDAsync(Patient patient)
        {
            // Demographics must never reach the cloud via this surface;
            // only the id and EMR ID payload may proceed.
            RefusePatientFieldsUnifiedCannotHold(
                firstName: null,
                lastName: null,
                emrId:     patient.EMRId,
                context:   "add patient EMR ID");

            PatientDTO patientDto = new PatientDTO
            {
                Id = patient.Id.ToString(),
                EmrId = patient.EMRId,
            };

            var requestJson = JsonConvert.SerializeObject(patientDto);
            StringContent httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var response = await ApiClient.PostAsync("Patient/emrid", httpContent);
            await ValidateResponse(response, "add new patient EMR ID");

            var contentJson = await response.Content.ReadAsStringAsync();
        }
        #endregion "Patient Methods"

        #region "Image Methods"

        /// <summary>
        /// CREATE
        /// POST request to save an image
        /// </summary>
        /// <returns>Task</returns>
        public async Task AddNewImgAutosaveAsync(Img img)
        {
            ImgDTO imgDto = new ImgDTO(img);

            var requestJson = JsonConvert.SerializeObject(imgDto);
            StringContent httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json");

            var response = await ApiClient.PostAsync("Image", httpContent);
            await ValidateResponse(response, "autosave file", requestJson);

            var contentJson = await response.Content.ReadAsStringAsync();
            ImgDTO? dto = JsonConvert.DeserializeObject<ImgDTO>(contentJson);
        }
        #endregion "Image Methods"
    }
}
