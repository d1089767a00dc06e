/*
 * Fills the manager's in-memory collections. One method reads serialized images from the local
 * unsaved folder into UnsavedImgs. The others load patients, devices, images and trial patients
 * through ApiService when mUseCloud is set; some of them fall back to a single fixed local device
 * when it is not. InitializeAsync asks the data store to load modalities and then devices. Device
 * loading reads mModalities to fill in modality names and, in the local branch, to pick a modality
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;
using Windows.Storage;
using Windows.Storage.Search;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Rebuilds UnsavedImgs from files in aUnsavedFolder, keeping at most 30 non-marker images.
        /// </summary>
        public async Task LoadUnsavedImgsAsync() 
        {
            await HasLocalQueueDurabilityFailureAsync(false);

            var lAllFiles = await aUnsavedFolder.GetFilesAsync();
            // Only files accepted by IsCanonicalSerializedImageFile are read, and no ordering is
            // applied here, so files are handled in the order GetFilesAsync returns them.
            List<StorageFile> lSortedFiles = lAllFiles.Where(IsCanonicalSerializedImageFile).ToList();
            string lMsg = string.Empty;
            List<Img> lImgs = new List<Img>();
            // This pass state is handed to every ShouldProcessLocalQueueImage call and closed
            // after the loop. Because the outer catch only records the message,
            // CompleteLocalQueueQuarantinePass still runs when the loop throws.
            LocalQueueQuarantinePass vQuarantinePassState = BeginLocalQueueQuarantinePass();

            try
            {
                foreach (StorageFile lImgFile in lSortedFiles)
                {
                    Img? lImg;
                    try
                    {
                        lImg = await DeserializeImgAsync(lImgFile);
                    }
                    catch (Exception lEx)
                    {
                        // An unreadable file is logged and skipped, so one bad file does not end
                        // the pass.
                        LogUnreadableLocalQueueItem(lImgFile, lEx, "unsaved-page", "unsaved");
                        continue;
                    }

                    if (!ShouldProcessLocalQueueImage(lImg, "unsaved-page", "unsaved", vQuarantinePassState))
                        continue;

                    ApplyPendingTrialPresentation(lImg);

                    // Marker images still get IsInProgress reset below, but they are neither added
                    // to the list nor counted toward the 30-image cap.
                    if (!lImg.IsFAMarker)
                    {
                        lImgs.Add(lImg);

                        try
                        {
                            // A failed bitmap load does not drop the image: the catch sets Status
                            // to "Refresh", while a successful load clears Status.
                            await new ImgLoadMgr().LoadBitmapWithDecryptionAndCacheingAsync(lImg, false);
                            lImg.Status = string.Empty;
                        }
                        catch
                        {
                            lImg.Status = "Refresh";
                        }
                    }

                    lImg.IsInProgress = false;

                    // With 45 readable non-marker files, only the first 30 in enumeration order
                    // reach UnsavedImgs, and the rest are never deserialized.
                    if (lImgs.Count >= 30)
                        break;
                }
            }
            catch (Exception lEx)
            {
                lMsg = lEx.Message;
            }

            CompleteLocalQueueQuarantinePass(vQuarantinePassState);

            // The collection is cleared and refilled only after the pass, so an exception partway
            // through still publishes the images gathered before it.
            UnsavedImgs.Clear();
            for (System.Collections.Generic.IEnumerator<Img> lImgsEnum = lImgs.GetEnumerator(); lImgsEnum.MoveNext();)
                UnsavedImgs.Add (lImgsEnum.Current);

            // Writes a log entry when a message was captured, or always in debug mode, where the
            // message may be empty. The call is not awaited.
            if (!string.IsNullOrWhiteSpace(lMsg) || App.aDebug) Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), lMsg, "LoadUnsavedImgs: deserializing and loading unsaved images");
        }

        /// <summary>
        /// Does nothing unless cloud mode is on.
        /// </summary>
        public async Task LoadAllPatientsAsync(string locationId)
        {
            if (mUseCloud)
            {
                Dictionary<string, string> lDictionary = new Dictionary<string, string>() 
                {
                    { "action", "search" },
                    { "tenantid", App.aAuth0User.Profile["tenantid"].ToString() },
                    { "username", App.aAuth0User.Profile["name"].ToString() },
                    { "locationid", locationId },
                    { "lastname", string.Empty },
                    { "firstname", string.Empty },
                    { "emrid", string.Empty }
                };

                // The existing list is cleared before the request, so if the call throws,
                // mPatients is left as an empty collection and the error is only logged.
                if (mPatients != null)
                    mPatients.Clear();

                try
                {
                    ObservableCollection<Patient> lPatients = await ApiService.Instance.LoadAllPatientsAsync(locationId);
                    // The API result passes through VisiblePatients before it is stored.
                    mPatients = VisiblePatients(lPatients);
                }
                catch (Exception exc)
                {
                    Utils.WriteErrorLogAsync(Utils.ErrorCategory.AzureMobile.ToString(), exc.Message, "Failed to load all patients");
                }
            }
        }

        public async Task LoadDevicesAsync(string locationId, bool resolveDeviceFolders = true)
        {
            if (mUseCloud)
            {
                Dictionary<string, string> lDictionary = new Dictionary<string, string>() 
                {
                    { "action", "locationid" },
                    { "tenantid", App.aAuth0User.Profile["tenantid"].ToString() },
                    { "locationid", locationId.ToString() }
                };
                // The generation is read before the network call and passed to TryPublish, which
                // decides whether this result becomes mDevices. Only a Published outcome continues
                // below.
                int observedDeviceListGeneration =
                    DeviceListLoadGate.Shared.Generation;
                ObservableCollection<Device> devices =
                    await ApiService.Instance.LoadDevicesAsync(locationId);
                ObservableCollection<Modality> lModalities = mModalities;
                // Names come from the current mModalities; a device whose ModalityId matches no
                // modality gets a null ModalityName.
                if (lModalities != null && devices != null)
                foreach (Device item in devices)
                    item.ModalityName = lModalities.FirstOrDefault(
                        x => x.Id == item.ModalityId)?.Name;
                if (devices != null
                    && DeviceListLoadGate.Shared.TryPublish(
                        observedDeviceListGeneration,
                        locationId,
                        force: false,
                        onPublish: () => mDevices = devices)
                    == DeviceListPublishResult.Published)
                {
                    // Callers can skip folder resolution, which otherwise runs only after a
                    // successful publish.
                    if (!resolveDeviceFolders)
                        return;
                    await ResolveDeviceFoldersAsync(devices)
                        .ConfigureAwait(false);
                }
            }
            else
            {
                // Without the cloud, one fixed device is appended, using the first modality's Id.
                // Its ImageCount is set from SentToWebBacklogMaxItemsPerCall.
                Device vDevice = new Device();
                vDevice.ImageCount = SentToWebBacklogMaxItemsPerCall;
                vDevice.Name = "Topcon NW6S";
                vDevice.ModalityId = mModalities.FirstOrDefault().Id;
                mDevices.Add(vDevice);
            }
        }

        /// <summary>
        /// Keeps trial patients whose EMRId, trimmed, equals the trimmed input ignoring case, then
        /// keeps the first record for each Id. For example, " ab12 " and "AB12" both match "ab12",
        /// and two records sharing an Id become one. A null API result yields an empty list.
        /// </summary>
        public async Task<List<Patient>> LoadAllTrialPatientsByEmrIdAsync(string normalizedEmrId)
        {
            var lPatients = await ApiService.Instance.LoadTrialPatientsByEmrIdAsync(normalizedEmrId);
            # pragma warning disable CA1307
            var lCandidates = lPatients == null
                ? new System.Collections.Generic.List<Patient>()
                : lPatients
                    .Where(x => string.Equals(
                        x.EMRId?.Trim(),
                        normalizedEmrId.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.Id)
                    .Select(x => x.First())
                    .ToList();
            # pragma warning restore CA1307

            return lCandidates;
        }
        
        public async Task LoadImgsAsync(Guid patientId)
        {
            if (mUseCloud)
            {
                Dictionary<string, string> lDictionary = new Dictionary<string, string>() 
                {
                    { "action", "patientid" },
                    { "tenantid", App.aAuth0User.Profile["tenantid"].ToString() },
                    { "username", App.aAuth0User.Profile["name"].ToString() },
                    { "tenantstatus", App.aTenantStatus.ToString() },
                    { "isconnectkit", App.aIsConnectKit.ToString() },
                    { "patientid", patientId.ToString() }
                };

                // Both collections are cleared before the request; on failure the method returns
                // after logging and leaves them empty.
                if (mImgs != null)
                    mImgs.Clear();
                if (mImgTypes != null)
                    mImgTypes.Clear();

                try
                {
                    mImgs = await ApiService.Instance.LoadImgsAsync(patientId);
                }
                catch(Exception exc)
                {
                    Utils.WriteErrorLogAsync(Utils.ErrorCategory.Image.ToString(), exc.Message, "LoadImgsAsync: Failed to load images for patient");
                    return;
                }

                // ImgTypes receives one ModalityName per image, duplicates included.
                if( mImgs != null )
                    foreach (Img vImg in mImgs)
                        ImgTypes.Add(vImg.ModalityName);
            }
        }
        
        public async Task GetImgCountAsync()
        {
            if (mUseCloud)
            {
                Dictionary<string, string> lDictionary = new Dictionary<string, string>() 
                {
                    { "action", "countImages" },
                    { "tenantid", App.aAuth0User.Profile["tenantid"].ToString() },
                    { "locationid", App.aLocationId.ToString() },
                };

                // In cloud mode the count collection is cleared and then set to null.
                if (mImageCount != null)
                    mImageCount.Clear();
                mImageCount = null;
            }
            else
            {
                // In local mode the first entry of mDevices is added; FirstOrDefault gives null
                // when no devices are loaded.
                Device vDevice = mDevices.FirstOrDefault();
                mImageCount.Add(vDevice);
            }
        }
        
        public async Task InitializeAsync()
        {
            // Modalities are requested before devices, both for App.aLocationId.
            await Instance.CallDataStoreAsync(DataStoreMethod.LoadModalitiesAsync, new DataStoreMethodArgs() { LocationId = App.aLocationId });
            await Instance.CallDataStoreAsync(DataStoreMethod.LoadDevicesAsync, new DataStoreMethodArgs() { LocationId = App.aLocationId });
        }
    }
}
