using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The versions of an image kept in the inbox and uploaded to the blob store.</summary>
    public enum ImgFileVersion
    {
        HD,
        Converted,
        Thumbnail,
    }

    /// <summary>The capture series the live camera adds to; Key below 0 means none is open.</summary>
    public class StudySeries
    {
        public int Key { get; set; } = -1;
        public DateTimeOffset StartedAt { get; set; }
    }

    /// <summary>
    /// StorageMgr's state (the patient list, the open patient and their images, locations, modalities, devices) and
    /// the upload path: SAS URLs from the API (Image/upload), the blob PUTs (GetUploadOperationAsync), the record
    /// (Image/new, or UnsavedImage when the image has no patient yet), and thumbnails made by the server when none
    /// was made here (Image/thumbnails).
    /// </summary>
    public partial class StorageMgr
    {
        private ObservableCollection<Patient> mPatients = new ObservableCollection<Patient>();
        private ObservableCollection<Patient> mPatientSearchResults = new ObservableCollection<Patient>();
        private ObservableCollection<Patient> mActivityFeed = new ObservableCollection<Patient>();
        private ObservableCollection<Img> mImgs = new ObservableCollection<Img>();
        private ObservableCollection<Location> mLocations;
        private ObservableCollection<Modality> mModalities;
        private ObservableCollection<Device> mDevices;
        private Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<Device, Device> mImageCount;
        private ObservableCollection<Img> mFundusImgs;
        private System.Collections.Generic.List<ModalityType> mModalityTypes = new System.Collections.Generic.List<ModalityType>();
        private Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<Provider, Provider> mProviders;
        private Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<ConnectKit, ConnectKit> mConnectKits;
        private Microsoft.WindowsAzure.MobileServices.MobileServiceClient MobileService;
        private Microsoft.WindowsAzure.MobileServices.IMobileServiceTable<ConnectKit> mConnectKitTable;

        private static readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, long>> sPersistLaps =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<string, long>>();

        /// <summary>The patient open in the gallery (null on the select-patient page).</summary>
        public Patient CurrentPatient { get; set; }

        public StudySeries CurrentStudy { get; } = new StudySeries();

        /// <summary>The tenant pending trial work belongs to: the signed-in tenant, 0 when none.</summary>
        public static int CurrentPendingTrialTenantId => App.aTenantId.GetValueOrDefault();

        /// <summary>True when a user is signed in with an API token that has not expired, so cloud calls can be made.</summary>
        public static bool CheckIfAuthenticated()
        {
            return App.aAuth0User != null
                && !LORVIDEX.Core.Auth.AuthExpiryRules.HasExpiredToken(App.aApiToken, token => LORVIDEX.Core.Auth.AuthExpiryRules.JwtHasExpired(token, DateTime.UtcNow));
        }

        /// <summary>Opens a capture series for the live camera when none is open.</summary>
        public void AddNewStudySeriesIfNeeded()
        {
            if (CurrentStudy.Key < 0)
            {
                CurrentStudy.Key = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % int.MaxValue);
                CurrentStudy.StartedAt = DateTimeOffset.UtcNow;
            }
        }

        /// <summary>The patients the list may show: not hidden, with an id.</summary>
        private static ObservableCollection<Patient> VisiblePatients(ObservableCollection<Patient> patients)
        {
            return new ObservableCollection<Patient>((patients ?? new ObservableCollection<Patient>())
                .Where(p => p != null && p.Id != Guid.Empty && !p.IsHidden));
        }

        /// <summary>Keeps how long one step of persisting an image took (milliseconds), for the save diagnostics.</summary>
        internal static void RecordPersistLap(Guid imageId, string lapName, Stopwatch watch)
        {
            if (imageId == Guid.Empty || watch == null)
            {
                return;
            }
            sPersistLaps.GetOrAdd(imageId, _ => new ConcurrentDictionary<string, long>())[lapName] = watch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Uploads the image's files and registers it: assigned images (with a patient) go to Image/new, the others to
        /// UnsavedImage. The local record (<paramref name="serializedRecord"/>) is removed once the cloud holds the image.
        /// </summary>
        private async Task UploadThenInsertNewImgAsync(Img img, StorageFile serializedRecord, bool assigned)
        {
            Stopwatch lap = Stopwatch.StartNew();
            await ApiService.Instance.GetImageUploadUrlsAsync(img);
            RecordPersistLap(img.Id, "sasMs", lap);

            lap.Restart();
            await UploadVersionAsync(img, ImgFileVersion.HD);
            bool localThumbnail = App.aCreateLocalThumbnails && await HasInboxFileAsync(img.ThumbnailUrl?.Split('?')[0]);
            if (localThumbnail)
            {
                await UploadVersionAsync(img, ImgFileVersion.Thumbnail);
                // a PNG display version exists only for files browsers cannot show (PDF, TIF, DICOM)
                if (img.FileType == "PDF" || img.FileType == "TIF" || img.FileType == "DCM")
                {
                    await UploadVersionAsync(img, ImgFileVersion.Converted);
                }
            }
            RecordPersistLap(img.Id, "uploadMs", lap);

            lap.Restart();
            if (assigned && img.PatientId != Guid.Empty)
            {
                await ApiService.Instance.InsertImgAsync(img);
            }
            else
            {
                await ApiService.Instance.InsertUnsavedImgAsync(img);
            }
            RecordPersistLap(img.Id, "insertMs", lap);

            if (!localThumbnail && img.PatientId != Guid.Empty)
            {
                await ApiService.Instance.CreateThumbnailsAsync(img);
            }

            img.IsDirty = false;
            img.CloudInsertCommitted = true;
            img.IsSaving = false;

            if (serializedRecord != null)
            {
                await serializedRecord.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
        }

        private async Task UploadVersionAsync(Img img, ImgFileVersion version)
        {
            UploadOperation upload = await GetUploadOperationAsync(img, version);
            NoteUploadStarted(img.Id);
            try
            {
                await upload.StartAsync();
                NoteUploadProgress();
            }
            finally
            {
                NoteUploadEnded(img.Id);
            }
            ResponseInformation response = upload.GetResponseInformation();
            if (response == null || response.StatusCode < 200 || response.StatusCode > 299)
            {
                throw new IOException($"Upload of the {version} file of image {img.Id} failed (HTTP {response?.StatusCode ?? 0}).");
            }
        }

        private static async Task<bool> HasInboxFileAsync(string fileName)
        {
            return !string.IsNullOrWhiteSpace(fileName) && App.aImgInboxFolder != null
                && await App.aImgInboxFolder.TryGetItemAsync(Path.GetFileName(fileName)) is StorageFile;
        }

        /// <summary>Whether the image's HD file is still in the inbox (where the upload reads it); null when that cannot be told now.</summary>
        private static async Task<bool?> TryIsHdFilePresentAsync(Img img)
        {
            if (img == null || App.aImgInboxFolder == null)
            {
                return null;
            }
            try
            {
                return await HasInboxFileAsync(GetPreferredLocalFileName(img, img.HdImgUrl));
            }
            catch (Exception ex)
            {
                App.LogTelemetry("HdFilePresenceCheckFailed", ex, null, null);
                return null;
            }
        }

        /// <summary>The Content-Type of a converted (display) version, read from its first bytes.</summary>
        private Task<string> ConvertedContentTypeAsync(StorageFile file)
        {
            return ExtractDocContentTypeAsync(file);
        }
    }
}
