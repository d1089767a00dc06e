/*
 * Fetches locations, modalities and patient lists from the cloud API into the shared fields
 * mLocations, mModalities, mPatients and mActivityFeed when mUseCloud is set, and puts fixed
 * placeholder entries in place otherwise. Patient-list loads record the tenant and location before
 * awaiting, and publish results only if the user is still in that scope. Modality loads record the
 * device-list generation in the same way and discard results once it has moved on. Modalities are
 * stamped together with their location and generation under mModalitiesStampLock, so ModalitiesFor
 * can refuse a list read for another location or an earlier generation.
 */
using Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml.Media.Imaging;
using AlbeRo.Entities;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;
using System.Threading;
using Windows.Security.Credentials;
using Microsoft.WindowsAzure.MobileServices;
using Windows.Web.Http.Headers;
using System.Net.Http;
using System.Xml.Serialization;
namespace AlbeRo.Classes
{
	public partial class StorageMgr
	{
        public async Task GetLocationsAsync()
        {
            // Only a non-empty cached list skips the fetch, so an empty list is requested again on
            // every call.
            if (mLocations != null && mLocations.Count > 0)
            {
                return;
            }
            Dictionary<string, string> queryString = new Dictionary<string, string>();
            if (mUseCloud)
            {
                queryString.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                if (mLocations != null)
                {
                    mLocations.Clear();
                }
                try
                {
                    ObservableCollection<Location> results = await ApiService.Instance.LoadLocationsAsync();
                    // Success clears any earlier failure so callers do not report a stale error.
                    LastLocationsFailure = null;
                    mLocations = results;
                }
                catch (ApiEndpointException ex)
                {
                    // The failure is kept for later inspection and then rethrown; mLocations keeps
                    // whatever it held before the request.
                    LastLocationsFailure = ex;
                    throw;
                }
            }
        }
        public async Task LoadModalitiesAsync(string locationId)
        {
            Dictionary<string, string> queryString = new Dictionary<string, string>();
            if (mUseCloud)
            {
                queryString.Add("action", "locationid");
                queryString.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                queryString.Add("locationid", locationId.ToString());
                // The generation is read before the await: if it is 4 here and 5 when the call
                // returns, the device list was reloaded meanwhile and these results are not
                // stamped.
                var requestGeneration = LORVIDEX.Core.Ingest.DeviceListLoadGate.Shared.Generation;
                var results = await ApiService.Instance.LoadModalitiesAsync(locationId);
                if (requestGeneration == LORVIDEX.Core.Ingest.DeviceListLoadGate.Shared.Generation)
                {
                    StampModalities(results, locationId, requestGeneration);
                }
                // Modality types are fetched whether or not the modalities above were stamped.
                mModalityTypes = await ApiService.Instance.GetDicomModalityTypesAsync();
            }
            else
            {
                // The offline path adds to the existing mModalities, so it needs that list to
                // exist, and each call appends another PHOTOGRAPHY entry.
                Modality m = new Modality();
                m.Name = "PHOTOGRAPHY";
                mModalities.Add(m);
            }
        }
        public async Task<Patient> GetPatientDetailsAsync(Guid patientid)
        {
            Dictionary<string, string> queryString = new Dictionary<string, string>();
            if (mUseCloud)
            {
                queryString.Add("action", "id");
                queryString.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                queryString.Add("username", App.aAuth0User.Profile["name"].ToString());
                queryString.Add("id", patientid.ToString());
                ObservableCollection<Patient> patientDetails = await ApiService.Instance.GetPatientAsync(patientid);
                // An empty result gives null, the same value returned when not in cloud mode.
                return patientDetails.FirstOrDefault();
            }
            return null;
        }
        public async Task GetPatientsBySearchAsync(Guid patientId)
        {
            Dictionary<string, string> queryString = new Dictionary<string, string>();
            if (mUseCloud)
            {
                queryString.Add("action", "search");
                queryString.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                queryString.Add("username", App.aAuth0User.Profile["name"].ToString());
                queryString.Add("patientid", patientId.ToString());
                if (mPatients != null)
                {
                    mPatients.Clear();
                }
                ObservableCollection<Patient> results = await ApiService.Instance.GetPatientAsync(patientId);
                // The result replaces mPatients only after passing through VisiblePatients.
                mPatients = VisiblePatients(results);
            }
        }
        public async Task GetPatientsForRecentActivityAsync()
        {
            Dictionary<string, string> queryString = new Dictionary<string, string>();
            if (mUseCloud)
            {
                // Scope is recorded before the await so a switch of tenant or location during the
                // request can be detected.
                int requestTenantId = App.aTenantId.GetValueOrDefault();
                string requestLocationId = App.aLocationId;
                queryString.Add("action", "recentactivity");
                queryString.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                queryString.Add("locationid", App.aLocationId.ToString());
                if (mActivityFeed != null)
                {
                    mActivityFeed.Clear();
                }
                // The call runs through Task.Run; if it returns null or the scope has changed,
                // mActivityFeed stays cleared and is not replaced.
                ObservableCollection<Patient> results = await Task.Run(() => ApiService.Instance.GetPatientRecentActivityAsync());
                if (results != null && IsCurrentPatientListScope(requestTenantId, requestLocationId))
                {
                    mActivityFeed = results;
                }
            }
        }
        public async Task GetPatientsForDeviceAsync(Guid deviceId)
        {
            // The list always ends up non-null and empty here, and nothing refills it in either
            // mode; cloud mode only writes a diagnostic.
            if (mPatients != null)
            {
                mPatients.Clear();
            }
            else
            {
                mPatients = new ObservableCollection<Patient>();
            }

            if (mUseCloud)
            {
                _ = await App.AppendSupportDiagnosticAsync(
                    "SelectPatient",
                    $"Device patient filter requested for device {deviceId}, but the modern API does not expose a patient-by-device endpoint. The legacy MobileService bydevice path was skipped.");
            }
        }
        public async Task GetPatientsFromQueryAsync(string firstName, string lastName, string emrId, string locationId)
        {
            if (mUseCloud)
            {
                if (mPatients != null)
                {
                    mPatients.Clear();
                }
                ObservableCollection<Patient> results = await ApiService.Instance.LoadPatientsFromQueryAsync(firstName, lastName, emrId, locationId);
                mPatients = VisiblePatients(results);
            }
        }

        /// <summary>
        /// The caller must already hold a slot of loadThrottle; finally returns it even if setting
        /// the status throws, so other queued loads are not blocked.
        /// </summary>
        static async Task LoadImgWithThrottleAsync(Img img, SemaphoreSlim loadThrottle)
        {
            try
            {
                img.IsInProgress = true;
                ImgLoadMgr loader = new ImgLoadMgr();
                try
                {
                    await loader.LoadBitmapWithDecryptionAndCacheingAsync(img, true);
                    img.Status = string.Empty;
                }
                catch
                {
                    // A failed load is not rethrown; the image is marked "Refresh" and the
                    // in-progress flag is still cleared.
                    img.Status = "Refresh";
                }
                img.IsInProgress = false;
            }
            finally
            {
                loadThrottle.Release();
            }
        }

        public async Task GetPatientsAsync()
        {
            if (mUseCloud)
            {
                int requestTenantId = App.aTenantId.GetValueOrDefault();
                string requestLocationId = App.aLocationId;
                if (mPatients != null)
                {
                    mPatients.Clear();
                }
                // The recorded tenant and location are passed explicitly, so the request matches
                // the scope checked afterwards.
                ObservableCollection<Patient> results = await Task.Run(() => ApiService.Instance.LoadPatientsForScopeAsync(requestTenantId, requestLocationId));
                if (results != null && IsCurrentPatientListScope(requestTenantId, requestLocationId))
                {
                    mPatients = results;
                }
            }
            else
            {
                // Offline mode shows one placeholder patient and expects mPatients to be non-null
                // already.
                Patient p = new Patient();
                p.Firstname = "";
                p.Lastname = "";
                p.DOB = 0L;
                p.EMRId = "123";
                mPatients.Clear();
                mPatients.Add(p);
            }
        }

        public async Task<LORVIDEX.Core.Queueing.UploadingResumePolicy.RecordLocation> LocateSerializedImageAsync(Guid imageId)
        {
            // Both folders are always checked; Locate turns the two presence flags into the
            // record's location.
            bool inUploading = await TryGetSerializedImageAsync(aUploadingFolder, imageId) != null;
            bool inUnsaved = await TryGetSerializedImageAsync(aUnsavedFolder, imageId) != null;
            return LORVIDEX.Core.Queueing.UploadingResumePolicy.Locate(inUploading, inUnsaved);
        }
        /// <summary>
        /// Location the stamped modalities belong to; read and written only under
        /// mModalitiesStampLock.
        /// </summary>
        private string mModalitiesLocationId;

        /// <summary>True while the user is still in the tenant and location a patient-list request was made for.</summary>
        private static bool IsCurrentPatientListScope(int tenantId, string locationId)
        {
            // A missing tenant counts as 0 and a null location as empty, compared
            // case-insensitively: a request for tenant 7 and "LOC-A" still matches once the app is
            // at tenant 7 and "loc-a".
            return App.aTenantId.GetValueOrDefault() == tenantId
                && string.Equals(App.aLocationId ?? string.Empty, locationId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Publishes the modalities read for a location under the device-list generation the load started at.</summary>
        private void StampModalities(ObservableCollection<Modality> modalities, string locationId, int generation)
        {
            // The list, its location and its generation are set under one lock so ModalitiesFor
            // never sees a mix of two loads.
            lock (mModalitiesStampLock)
            {
                // A null result is stored as an empty list, so "none found" stays distinct from
                // "not loaded".
                mModalities = modalities ?? new ObservableCollection<Modality>();
                mModalitiesLocationId = locationId;
                mModalitiesGeneration = generation;
            }
        }

        /// <summary>The modalities on hand when they were read for this location in the current generation, else null.</summary>
        private ObservableCollection<Modality> ModalitiesFor(string locationId)
        {
            lock (mModalitiesStampLock)
            {
                // Modalities stamped for "A" at generation 3 return null once the generation is 4
                // or the request is for "B".
                if (mModalities == null
                    || mModalitiesGeneration != LORVIDEX.Core.Ingest.DeviceListLoadGate.Shared.Generation
                    || !string.Equals(mModalitiesLocationId, locationId, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                return mModalities;
            }
        }

        /// <summary>A copy to read without holding the list (null when there is none or it changed during the copy).</summary>
        private static List<Modality> SnapshotModalities(ObservableCollection<Modality> modalities)
        {
            if (modalities == null)
            {
                return null;
            }
            try
            {
                // ToList enumerates at once and drops null entries; if the collection changes
                // during enumeration, the InvalidOperationException is turned into null.
                return modalities.Where(m => m != null).ToList();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Gives each device of a freshly published list its export folder (ConfigService's rule: the cached one, else the inbox sub folder's namesake).</summary>
        internal static async System.Threading.Tasks.Task ResolveDeviceFoldersAsync(IEnumerable<Device> devices)
        {
            // The sequence is copied before looping so it is not enumerated across the awaits;
            // null devices are skipped and folders are set one device at a time, with
            // continuations not bound to the calling context.
            foreach (Device device in devices.Where(d => d != null).ToList())
            {
                await ConfigService.SetDeviceExportFolderFromImportFolder(device).ConfigureAwait(false);
            }
        }
	}
}
