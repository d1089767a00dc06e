using FellowOakDicom;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Resolves the device type for a given scan source device name from the cloud's
        /// device type list (App.aApiUrl + "Device/types"). A non-empty list is cached in
        /// mDeviceTypes; on an empty list or a failed request the lookup is retried only after
        /// DeviceTypesRetryDelay, and the failure is reported to telemetry at most once per
        /// ModalityFallbackReportInterval. Returns null when no list is available.
        /// </summary>
        public async Task<DeviceTypeMatch> ResolveDeviceTypeIdAsync(string deviceName)
        {
            // Only fetch when nothing is cached, the cloud is in use and reachable, and the
            // retry backoff has elapsed.
            List<DeviceTypeEntry> cachedEntries = mDeviceTypes;
            if (cachedEntries == null && mUseCloud && App.IsConnectedToInternet() && DateTime.UtcNow >= mDeviceTypesRetryAfterUtc)
            {
                string fetchResult = null;
                try
                {
                    using (HttpClient client = new HttpClient(new AuthRetryHandler(new HttpClientHandler())))
                    {
                        client.Timeout = ModalityRequestDeadline;
                        ApiGetResult<List<DeviceTypeRow>> deviceTypesResult = await WithModalityDeadline(
                                NonInteractiveApiGet.GetJsonAsync<List<DeviceTypeRow>>(
                                    client,
                                    NonInteractiveApiPost.BuildEntityUri(new Uri(App.aApiUrl), "Device/types"),
                                    App.aApiToken,
                                    CancellationToken.None))
                            .ConfigureAwait(false);
                        List<DeviceTypeEntry> entries = deviceTypesResult.Succeeded
                            ? deviceTypesResult.Value
                                .Where(t => t != null)
                                .Select(t => new DeviceTypeEntry(t.Id, t.Name, t.ModalityTypeName))
                                .ToList()
                            : null;
                        if (entries != null && entries.Count > 0)
                        {
                            cachedEntries = entries;
                            mDeviceTypes = entries;
                        }
                        else
                        {
                            // Empty list or request failure: keep mDeviceTypes null so a later
                            // call can retry, and record a backoff so a known-empty workstation
                            // doesn't hit the server on every scan.
                            string failureReason = entries != null ? "empty-list" : deviceTypesResult.Failure;
                            fetchResult = failureReason;
                        }
                    } // using client
                }
                catch (Exception ex)
                {
                    fetchResult = "exception:" + ex.GetType().Name;
                }
                if (fetchResult != null)
                {
                    mDeviceTypesRetryAfterUtc = DateTime.UtcNow + DeviceTypesRetryDelay;
                    // Telemetry is rate-limited so a systemically broken DeviceTypes endpoint
                    // shows up without one record per attempt.
                    if (DateTime.UtcNow - mDeviceTypesLastReportUtc >= ModalityFallbackReportInterval)
                    {
                        mDeviceTypesLastReportUtc = DateTime.UtcNow;
                        App.LogTelemetry(
                            "DeviceTypesLoadFailed",
                            null,
                            new Dictionary<string, string>
                            {
                                { "failure", fetchResult },
                                { "device", deviceName ?? string.Empty }
                            },
                            null);
                    }
                }
            }

            return cachedEntries == null ? null : ScanModalityRule.DeviceTypeFor(deviceName, cachedEntries);
        }

        /// <summary>
        /// Returns the path of the image's file in the image inbox folder, or an empty string
        /// when it cannot be found.
        /// </summary>
        public async Task<string> TryGetScannedImageInboxPathAsync(bool usePng, Img img)
        {
            try
            {
                string fileName;
                if (usePng)
                {
                    if (img.FileType == "PDF" || img.FileType == "DCM")
                        fileName = Utils.GetQuerylessBlobFilename(img.ImgUrl);
                    else
                        fileName = Utils.GetQuerylessBlobFilename(img.HdImgUrl);
                }
                else
                    fileName = Utils.GetQuerylessBlobFilename(img.HdImgUrl);

                StorageFile inboxFile = await aImgInboxFolder.GetFileAsync(fileName);
                return inboxFile.Path;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens a file in the image inbox folder for reading.
        /// </summary>
        public async Task<IRandomAccessStream> OpenImageInboxFileForReadAsync(string fileName)
        {
            StorageFile inboxFile = await aImgInboxFolder.GetFileAsync(fileName);
            return await inboxFile.OpenAsync(FileAccessMode.Read);
        }

        /// <summary>
        /// ms-appdata URI of a file in the image inbox folder, or null when the file does not exist.
        /// </summary>
        public async Task<Uri> TryGetImageInboxFileUriAsync(string fileName)
        {
            try
            {
                await aImgInboxFolder.GetFileAsync(fileName);
                string relativeFolder = aImgInboxFolder.Path.Substring(ApplicationData.Current.LocalFolder.Path.Length).Replace('\\', '/').Trim('/');
                return new Uri("ms-appdata:///local/" + (relativeFolder.Length > 0 ? relativeFolder + "/" : string.Empty) + fileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the thumbnails of the current images, at most four at a time.
        /// </summary>
        public async Task GetThumbnailBitmapsAsync()
        {
            List<Img> thumbnailTargets = mImgs != null ? mImgs.ToList() : new List<Img>();
            foreach (Img img in thumbnailTargets)
                img.Status = "Loading...";

            string cloudWarningDetail = string.Empty;
            try
            {
                // Bounded parallelism: at most four thumbnail requests in flight.
                const int concurrency = 4;
                using (SemaphoreSlim throttle = new SemaphoreSlim(concurrency, concurrency))
                {
                    List<Task> tasks = new List<Task>(thumbnailTargets.Count);
                    foreach (Img img in thumbnailTargets)
                    {
                        await throttle.WaitAsync();
                        tasks.Add(LoadSingleThumbnailAsync(img, throttle));
                    }

                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception bulkEx)
            {
                cloudWarningDetail = bulkEx.Message;
            }

            if (!string.IsNullOrWhiteSpace(cloudWarningDetail) || App.aDebug)
            {
                _ = Utils.WriteErrorLogAsync(
                    nameof(Utils.ErrorCategory.Image),
                    cloudWarningDetail,
                    "GetThumbnailBitmapsAsync: downloading thumbnail bytes for images");
            }
        }

        /// <summary>
        /// Logs a failed autosave step and posts the outcome to the live tower.
        /// </summary>
        private static async Task ReportAutoSaveFailureAsync(bool imageAlreadySaved, string exceptionMessage)
        {
            if (imageAlreadySaved)
            {
                String sTemp = "Image saved";
                await Utils.WriteErrorLogAsync(
                    nameof(Utils.ErrorCategory.AutoSave),
                    exceptionMessage,
                    "Image saved; secondary autosave assignment failed");
                App.PostLiveTower(false, sTemp, true, false);
            }
            else
            {
                String sTemp = "Failed to autosave image";
                await Utils.WriteErrorLogAsync(
                    nameof(Utils.ErrorCategory.AutoSave),
                    exceptionMessage,
                    "Failed to autosave image");
                App.PostLiveTower(false, sTemp, true, false);
            }
        }

        public async Task SyncToCloudAsync(bool imageAlreadySaved, ImgSet imgSet, Img img)
        {
            if (CaptureMgr.IsQuietHistorySave)
            {
                CaptureMgr.HistoryStatus.NoteSaved();
                return;
            }

            bool capturedToday = true;

            if (img.CaptureDate > 0)
            {
                try
                {
                    DateTime captureDate = DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate);
                    captureDate = captureDate.ToLocalTime();
                    capturedToday = captureDate.Date >= DateTime.Today;
                }
                catch (ArgumentOutOfRangeException)
                {
                    capturedToday = true;
                }
            }

            if (capturedToday)
            {
                StorageMgr.NoteLiveSaveForActivityToday(img.PatientId);
            }

            string sImgLastName = img.PatientFirstName + " " + img.PatientLastName;
            String sSavedMessage = "Image saved";

            var asTower2 = System.Diagnostics.Stopwatch.StartNew();
            App.PostLiveTower(false, sSavedMessage, true, false);
            RecordAutoSaveStage(img.Id, "asTower2Ms", asTower2);

            App.PostActivityMessage(false, sSavedMessage, sImgLastName, img.PatientId, img.Id);
            RecordAutoSaveStage(img.Id, "asActivityMsgMs", asTower2);

            // Refresh the locally displayed activity so the new entry shows right away.
            await RefreshDisplayedActivity();
        }

        public async Task<Patient> GetPatientAsync(Guid iD, bool searchCloud)
        {
            Patient p = SnapshotPatientRoster().Where(x => x.Id == iD).SingleOrDefault();

            if (searchCloud && p == null)
            {
                p = await LoadPatientById(iD);
            }

            return p;
        }
    }
}
