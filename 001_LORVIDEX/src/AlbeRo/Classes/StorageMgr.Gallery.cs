using LORVIDEX.Core.Auth;
using System.Net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlbeRo.Entities;
using LORVIDEX.Core.Export;
using LORVIDEX.Core.Queueing;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>What the gallery asks of StorageMgr: changed images and their save, print list, export file names, the XML sidecar, the session timeout.</summary>
    public partial class StorageMgr
    {
        /// <summary>When the gallery was last opened; the leave-without-saving prompt is only shown for a while after it.</summary>
        public DateTime LastTimeStarted { get; set; } = DateTime.Now;

        public void AddDirtyImg(Img img)
        {
            if (img == null) return;
            img.IsDirty = true;
            if (!mChangedImgs.Any(i => i.Id == img.Id)) mChangedImgs.Add(img);
        }

        public void ClearDirtyImgs()
        {
            mChangedImgs.Clear();
        }

        /// <summary>True when an image of the open patient was changed and not yet saved to the cloud.</summary>
        public bool ContainsUnsaved()
        {
            return mChangedImgs.Any(i => i.IsDirty) || (mImgs != null && mImgs.Any(i => i.IsDirty));
        }

        /// <summary>Saves every changed image through the API (UpsertImgAsync), then forgets them.</summary>
        public async Task SaveImgsFile()
        {
            var dirty = mChangedImgs.Concat(mImgs ?? new ObservableCollection<Img>()).Where(i => i.IsDirty)
                .GroupBy(i => i.Id).Select(g => g.First()).ToList();
            foreach (Img img in dirty)
            {
                await UpsertImgAsync(img);
                img.IsDirty = false;
            }
            ClearDirtyImgs();
        }

        /// <summary>Shows a newly saved image of the open patient in the gallery, newest first.</summary>
        public Task AddNewImgAsync(Img img)
        {
            if (img != null && mImgs != null && !mImgs.Any(i => i.Id == img.Id))
            {
                mImgs.Insert(0, img);
            }
            return Task.CompletedTask;
        }

        /// <summary>Deletes the open patient in the cloud and drops them from the list; false when none is open or the cloud refused.</summary>
        public async Task<bool> RemovePatient()
        {
            Patient patient = CurrentPatient;
            if (patient == null || patient.Id == Guid.Empty) return false;
            try
            {
                await ApiService.Instance.DeletePatientAsync(patient);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("StorageMgr.RemovePatient failed", ex);
                return false;
            }
            mPatients?.Remove(mPatients.FirstOrDefault(p => p.Id == patient.Id));
            CurrentPatient = null;
            return true;
        }

        public void AddPrintImg(Img img)
        {
            if (img != null && !mPrintImgs.Any(i => i.Id == img.Id)) mPrintImgs.Add(img);
        }

        public void ClearPrintImgs()
        {
            mPrintImgs.Clear();
        }

        /// <summary>The name of the local copy of an image file: the last segment of its URL, without the SAS query.</summary>
        public static string GetPreferredLocalFileName(Img img, string sourceUrl)
        {
            string url = !string.IsNullOrWhiteSpace(sourceUrl) ? sourceUrl : img?.HdImgUrl;
            if (string.IsNullOrWhiteSpace(url)) return null;
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.AbsolutePath : url.Split('?')[0];
            string name = Path.GetFileName(Uri.UnescapeDataString(path));
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        /// <summary>The export file name stem from the user's template (App.aExportFileNameTemplate); null when there is no template or it renders blank.</summary>
        public static string RenderExportFileNameTemplate(Img img, Patient patient)
        {
            if (string.IsNullOrWhiteSpace(App.aExportFileNameTemplate) || img == null) return null;
            string dob = patient != null && patient.DOB != 0 ? DateTimeUtils.ConvertMillisToDateTime(patient.DOB).ToString("yyyyMMdd", CultureInfo.InvariantCulture) : null;
            string captured = img.CaptureDate > 0 ? DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) : null;
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "SiteID", App.aLocationId },
                { "SubjectID", patient?.EMRId ?? img.PatientEmrId },
                { "EMRId", patient?.EMRId ?? img.PatientEmrId },
                { "LastName", patient?.Lastname ?? img.PatientLastName },
                { "FirstName", patient?.Firstname ?? img.PatientFirstName },
                { "DOB", dob },
                { "Modality", img.ModalityName },
                { "Device", img.DeviceName },
                { "Eye", img.Eye },
                { "CaptureDate", captured },
                { "ImageId", img.Id.ToString("N") },
            };
            return ExportFileNameTemplate.Render(App.aExportFileNameTemplate, tokens);
        }

        /// <summary>
        /// The file name an exported image gets: the template's when one is set, else
        /// Lastname_Firstname_DOB_Modality_Eye_CaptureDate; the extension is <paramref name="extension"/> or the original file's.
        /// </summary>
        public static string BuildExportFileName(Img img, Patient patient, string extension = null)
        {
            string ext = !string.IsNullOrWhiteSpace(extension) ? "." + extension.TrimStart('.')
                : Path.GetExtension(GetPreferredLocalFileName(img, img.HdImgUrl) ?? string.Empty);
            if (string.IsNullOrEmpty(ext) && !string.IsNullOrWhiteSpace(img.FileType)) ext = "." + img.FileType.ToLowerInvariant();

            string stem = RenderExportFileNameTemplate(img, patient);
            if (string.IsNullOrWhiteSpace(stem))
            {
                string dob = patient != null && patient.DOB != 0 ? DateTimeUtils.ConvertMillisToDateTime(patient.DOB).ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    : img.PatientDob != 0 ? DateTimeUtils.ConvertMillisToDateTime(img.PatientDob).ToString("yyyyMMdd", CultureInfo.InvariantCulture) : null;
                string captured = img.CaptureDate > 0 ? DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) : null;
                stem = string.Join("_", new[] { patient?.Lastname ?? img.PatientLastName, patient?.Firstname ?? img.PatientFirstName, dob, img.ModalityName, img.Eye, captured }
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
                if (string.IsNullOrWhiteSpace(stem)) stem = img.Id.ToString("N");
            }
            return new string((stem + ext).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Auto-export (App.aAutoExport): copies the image's file (the local copy, fetched to the cache when needed) into
        /// the device's export folder under the export file name. Null when the device has no export folder or there is no file.
        /// </summary>
        public async Task<StorageFile> AutoExportImg(Img img, Patient patient)
        {
            Device device = mDevices?.FirstOrDefault(d => d.Id == img.DeviceId);
            StorageFolder folder = device == null ? null : await ConfigService.GetDeviceExportFolderAsync(device);
            if (folder == null) return null;

            StorageFile source = await new ImgLoadMgr().EnsureLocalCacheFileAsync(img.HdImgUrl, false);
            if (source == null) return null;
            return await source.CopyAsync(folder, BuildExportFileName(img, patient, source.FileType), NameCollisionOption.GenerateUniqueName);
        }

        /// <summary>Writes the image's and patient's data as an XML file beside the exported image, in the device's export folder.</summary>
        public async Task ExportImgXML(Img img, Patient patient)
        {
            Device device = mDevices?.FirstOrDefault(d => d.Id == img.DeviceId);
            StorageFolder folder = device == null ? null : await ConfigService.GetDeviceExportFolderAsync(device);
            if (folder == null) return;
            await WriteXMLFile(folder, img, patient);
        }

        /// <summary>Writes the image's and patient's data as an XML file (named like the exported image) into <paramref name="folder"/>.</summary>
        private async Task WriteXMLFile(StorageFolder folder, Img img, Patient patient)
        {
            var xml = new XDocument(new XElement("Image",
                new XElement("Id", img.Id),
                new XElement("FileName", BuildExportFileName(img, patient)),
                new XElement("Modality", img.ModalityName ?? string.Empty),
                new XElement("Device", img.DeviceName ?? string.Empty),
                new XElement("Eye", img.Eye ?? string.Empty),
                new XElement("CaptureDate", img.CaptureDate > 0 ? DateTimeUtils.ConvertMillisToDateTime(img.CaptureDate).ToString("o", CultureInfo.InvariantCulture) : string.Empty),
                new XElement("Patient",
                    new XElement("Id", patient?.Id ?? img.PatientId),
                    new XElement("LastName", patient?.Lastname ?? img.PatientLastName ?? string.Empty),
                    new XElement("FirstName", patient?.Firstname ?? img.PatientFirstName ?? string.Empty),
                    new XElement("EMRId", patient?.EMRId ?? img.PatientEmrId ?? string.Empty),
                    new XElement("DOB", (patient?.DOB ?? img.PatientDob) != 0 ? DateTimeUtils.ConvertMillisToDateTime(patient?.DOB ?? img.PatientDob).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty))));
            StorageFile file = await folder.CreateFileAsync(Path.ChangeExtension(BuildExportFileName(img, patient), ".xml"), CreationCollisionOption.GenerateUniqueName);
            await FileIO.WriteTextAsync(file, xml.ToString());
        }

        /// <summary>The last local queue counts (unsaved, captured today), when they are for the signed-in tenant and today.</summary>
        public LocalQueueCountSnapshot GetLocalQueueCountsSnapshot()
        {
            LocalQueueCountSnapshot snapshot = Volatile.Read(ref mLocalQueueCountsSnapshot);
            return snapshot.IsAvailable && snapshot.TenantId == App.aTenantId.GetValueOrDefault() && snapshot.LocalDate == DateTime.Now.Date
                ? snapshot : LocalQueueCountSnapshot.Unavailable;
        }

        /// <summary>Counts the local queue again and keeps the result for <see cref="GetLocalQueueCountsSnapshot"/>.</summary>
        public Task<LocalQueueCountSnapshot> RefreshLocalQueueCountsForDisplayAsync()
        {
            return ComputeLocalQueueCountsAsync(true);
        }

        /// <summary>
        /// The session ended (a 401 the refresh could not heal, or auth state gone): note it for the queues, tell the
        /// user when asked to, sign out and go back to the sign-in page.
        /// </summary>
        public static Task HandleSessionTimeoutAsync(string source, string message, bool promptUser = false)
        {
            return HandleTokenExpiredAsync(promptUser, source, message);
        }

        /// <summary>The sign-out of an ended session (on the UI thread): the message when asked for, then back to the sign-in page.</summary>
        private static async Task DoSessionTimeoutAsync(bool showDialog)
        {
            if (showDialog)
            {
                try
                {
                    await new MessageDialog("Your session has expired. Please sign in again.", "Session expired").ShowAsync();
                }
                catch (Exception ex)
                {
                    await App.AppendAuthDiagnosticAsync("StorageMgr.DoSessionTimeoutAsync", "The session-expired message could not be shown.", ex);
                }
            }
            App.aSessionRecoveryPending = true;
            try
            {
                // The stored refresh token and the agent's session stay: LoginPage's recovery signs back in with them.
                await AuthenticationService.Logout(false);
            }
            catch (Exception ex)
            {
                await App.AppendAuthDiagnosticAsync("StorageMgr.DoSessionTimeoutAsync", "Sign-out failed.", ex);
            }

            if (Window.Current?.Content is Frame frame)
            {
                frame.Navigate(typeof(LoginPage));
                frame.BackStack.Clear();
            }
        }

        /// <summary>Adds an image's modality to the gallery's type filter (once, whatever its case).</summary>
        private void AddImgType(string modalityName)
        {
            if (string.IsNullOrWhiteSpace(modalityName) || mImgTypes == null)
            {
                return;
            }
            if (!mImgTypes.Any(t => string.Equals(t, modalityName, StringComparison.OrdinalIgnoreCase)))
            {
                mImgTypes.Add(modalityName);
            }
        }
        /// <summary>True when a token of the session (API, mobile service, identity) is missing or past its expiry (Core's AuthExpiryRules).</summary>
        private static bool HasAuthenticationExpired()
        {
            var tokens = new AuthSessionTokens(
                App.aApiToken,
                App.aMobileService?.CurrentUser?.MobileServiceAuthenticationToken,
                App.aAuth0User?.IdToken);
            return AuthExpiryRules.HasAuthenticationExpired(tokens, token => AuthExpiryRules.JwtHasExpired(token, DateTime.UtcNow));
        }

        /// <summary>A failure that means the session ended: the API check's "Session expired", or a 401 from the API.</summary>
        internal static bool IsExpiredSessionException(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is ApiRequestException apiEx
                    && (apiEx.StatusCode == HttpStatusCode.Unauthorized && !ApiService.IsSessionRefreshedRetrySignal(apiEx)
                        || string.Equals(apiEx.Message, "Session expired", StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A failure that means the session was silently refreshed: the request can be sent once more.</summary>
        internal static bool IsSessionRefreshedRetryException(Exception ex)
        {
            return ApiService.IsSessionRefreshedRetrySignal(ex);
        }
    }
}
