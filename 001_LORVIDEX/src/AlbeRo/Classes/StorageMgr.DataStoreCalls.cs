/*
 * Routes the app's patient, image, location and device operations through a single entry point,
 * CallDataStoreAsync, and holds the operations it dispatches to. When the cloud is in use, that
 * entry point first checks internet connectivity and authentication, then runs the chosen
 * operation and catches any exception instead of rethrowing it. A failed call is logged to
 * telemetry and then either retried once after a session refresh, guarded by the shared static
 * flag sDataStoreRefreshRetrying, or handed to the session-timeout handler. Most operations
 * forward to ApiService.Instance or to query helpers elsewhere in the class and store their
 * results in shared fields such as mPatients, mImgs, mSelectedImgs and mImageCount.
 */
using LORVIDEX.Core.Patients;
using System.Collections.ObjectModel;
using AlbeRo.Entities;
using Microsoft.WindowsAzure.MobileServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AlbeRo.Models;
using Windows.Networking.BackgroundTransfer;
using System.Threading;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.Graphics.Imaging;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Runs the operation named by method, reading from args only the fields that operation
        /// needs. Failures are never rethrown, so callers learn of them only through the dialogs,
        /// the logs or the unchanged state. A null args throws inside the try for any case that
        /// reads it, and that exception is logged like any other. An enum value with no case does
        /// nothing.
        /// </summary>
        public async Task CallDataStoreAsync(StorageMgr.DataStoreMethod method, DataStoreMethodArgs args)
        {
            if (mUseCloud)
            {
                // The connectivity check runs through Task.Run, off the calling thread. If it
                // reports no connection, the user sees a dialog and the operation never runs.
                bool connected = await Task.Run(() => App.IsConnectedToInternet());
                if (!connected)
                {
                    await Utils.ShowOKDialogAsync("Internet connectivity appears to have been lost.  Please check your connection and try again", "Internet Connection Lost");
                    return;
                }
                // A true result means the user was logged out, so the operation is abandoned
                // without running.
                if (await StorageMgr.LogoutIfUnauthenticated())
                    return;
            }

            // Holds the caught exception so that the retry and expired-session handling below can
            // run after the try has finished.
            Exception failure = null;
            try
            {
                switch (method)
                {
                    case StorageMgr.DataStoreMethod.LoadTodaysPatientsAsync:
                        await LoadTodaysPatientsAsync().ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadRecentActivityAsync:
                        await LoadRecentActivityAsync().ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadPatientsFromQueryAsync:
                        await LoadPatientsFromQueryAsync(args.LastName, args.FirstName, args.EmrId, args.LocationId).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadPatientFromQueryAsync:
                        await LoadPatientFromQueryAsync(args.PatientId).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadPatientsByDeviceAsync:
                        await LoadPatientsByDeviceAsync(args.DeviceId).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.SuperSearchPatientsAsync:
                        await SuperSearchPatientsAsync(args.InputPatient).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.InsertPatientAsync:
                        await InsertPatientAsync(args.Patient).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.InsertPatientAutoAsync:
                        // This path reports an error as a returned string rather than an
                        // exception. Throwing it here sends it through the same logging and
                        // session checks as the other operations.
                        string autoInsertError = await InsertPatientAutoAsync(args.Patient, null, null).ConfigureAwait(false);
                        if (autoInsertError != null)
                            throw new InvalidOperationException(autoInsertError);
                        break;
                    case StorageMgr.DataStoreMethod.UpsertPatientAsync:
                        await UpsertPatientAsync(args.Patient).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.AddNewPatientEmrIdAsync:
                        await AddNewPatientEmrIdAsync(args.Patient).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadImgsAsync:
                        await LoadImgsAsync(args.PatientId);
                        break;
                    case StorageMgr.DataStoreMethod.UpsertImgAsync:
                        await UpsertImgAsync(args.Img).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.UpdateImgAsync:
                        await UpdateImgAsync(args.Img, args.Patient).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.DeleteImgAsync:
                        await DeleteImgAsync(args.Img).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadLocationsAsync:
                        await LoadLocationsAsync().ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadDevicesAsync:
                        // The flag is inverted for the callee: SkipDeviceFolderResolution set to
                        // true passes false as the second argument of LoadDevicesAsync.
                        await LoadDevicesAsync(args.LocationId, !args.SkipDeviceFolderResolution).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadModalitiesAsync:
                        await LoadModalitiesAsync(args.LocationId).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadImagesPerDeviceAsync:
                        await LoadImagesPerDeviceAsync().ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.LoadAllPatientsAsync:
                        await LoadAllPatientsAsync(args.LocationId).ConfigureAwait(false);
                        break;
                    case StorageMgr.DataStoreMethod.DeletePatientAsync:
                        await DeletePatientAsync(args.Patient).ConfigureAwait(false);
                        break;
                }
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                // Both catch blocks log and keep the exception in the same way; the
                // MobileServiceInvalidOperationException case is only matched first.
                App.LogTelemetry("CallDataStoreAsync failed. Method " + method.ToString(), ex, null, null);
                failure = ex;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CallDataStoreAsync failed. Method " + method.ToString(), ex, null, null);
                failure = ex;
            }

            if (failure == null)
                return;

            // CompareExchange sets the static flag from 0 to 1 and returns the old value, so only
            // a caller that saw 0 retries. For example, a first failure finds 0, sets 1 and calls
            // itself again. If that retry also fails with a refresh exception, it finds 1 and
            // falls through to the expired-session check instead of recursing. Any other call that
            // fails while a retry is running also skips the retry.
            if (StorageMgr.IsSessionRefreshedRetryException(failure) && Interlocked.CompareExchange(ref StorageMgr.sDataStoreRefreshRetrying, 1, 0) == 0)
            {
                try
                {
                    await App.AppendAuthDiagnosticAsync("StorageMgr.CallDataStoreAsync", string.Format("Retrying method {0} after silent session refresh.", method), null);
                    await CallDataStoreAsync(method, args);
                }
                finally
                {
                    // The flag is cleared in finally, so a retry that throws still allows later
                    // calls to retry.
                    Interlocked.Exchange(ref StorageMgr.sDataStoreRefreshRetrying, 0);
                }
                return;
            }

            // Reached only when no retry was made, including a failed attempt made inside a retry.
            if (StorageMgr.IsExpiredSessionException(failure))
            {
                await StorageMgr.HandleSessionTimeoutAsync("StorageMgr.CallDataStoreAsync", string.Format("Method {0} observed an expired-session exception: {1}", method, failure.Message), true);
            }
        }

        /// <summary>
        /// Lists the app's current background uploads, logs how many there are, then attaches to
        /// each one and cancels it. In this API, cancelling the operation returned by AttachAsync
        /// is what stops the transfer, and Close releases that operation.
        /// </summary>
        public static async Task CancelBackgroundUploads()
        {
            IReadOnlyList<UploadOperation> uploads = await BackgroundUploader.GetCurrentUploadsAsync();
            await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Network.ToString(), null, string.Format("Cancelling {0} background uploads", uploads.Count));
            foreach (UploadOperation upload in uploads)
            {
                IAsyncOperationWithProgress<UploadOperation, UploadOperation> uploadOperation = upload.AttachAsync();
                uploadOperation.Cancel();
                uploadOperation.Close();
            }
        }
        /// <summary>Today's patients of the signed-in location (Patient/today), kept when the user is still in that scope.</summary>
        public async Task LoadTodaysPatientsAsync()
        {
            // The tenant and location are read before the request so they can be compared with the
            // current scope once it returns. A null tenant id becomes 0.
            int requestTenantId = App.aTenantId.GetValueOrDefault();
            string requestLocationId = App.aLocationId;
            ObservableCollection<Patient> results = await ApiService.Instance.LoadTodaysPatientsAsync().ConfigureAwait(false);
            // If the user changed tenant or location while the request was running, or it returned
            // null, mPatients keeps its previous contents.
            if (results != null && IsCurrentPatientListScope(requestTenantId, requestLocationId))
            {
                mPatients = VisiblePatients(results);
            }
        }

        public Task LoadRecentActivityAsync()
        {
            return GetPatientsForRecentActivityAsync();
        }

        public Task LoadPatientsFromQueryAsync(string lastName, string firstName, string emrId, string locationId)
        {
            // The helper takes the first name before the last name, the reverse of this method's
            // parameter order.
            return GetPatientsFromQueryAsync(firstName, lastName, emrId, locationId);
        }

        public Task LoadPatientFromQueryAsync(Guid patientId)
        {
            return GetPatientsBySearchAsync(patientId);
        }

        public Task LoadPatientsByDeviceAsync(Guid deviceId)
        {
            return GetPatientsForDeviceAsync(deviceId);
        }

        /// <summary>The search over all locations (an empty location id) by the fields of the patient typed in.</summary>
        public Task SuperSearchPatientsAsync(Patient inputPatient)
        {
            // A null patient or any null field becomes an empty string, so the query receives no
            // nulls.
            return GetPatientsFromQueryAsync(inputPatient?.Firstname ?? string.Empty, inputPatient?.Lastname ?? string.Empty,
                inputPatient?.EMRId ?? string.Empty, string.Empty);
        }

        /// <summary>The auto-save's patient creation: null when created, else the error.</summary>
        private Task<string> InsertPatientAutoAsync(Patient patient, string mintReason, AutoSaveCreateGateMetrics gateMetrics)
        {
            // The dispatcher passes null for both mintReason and gateMetrics.
            return InsertPatientAsync(patient, mintReason, gateMetrics);
        }

        /// <summary>Creates the patient when it has no id yet, else sends the edit; the roster keeps the result.</summary>
        public async Task UpsertPatientAsync(Patient patient)
        {
            // A null patient is ignored without any error or call.
            if (patient == null)
            {
                return;
            }
            // An empty id marks a patient not yet saved. After the insert this method returns
            // without calling CachePatientAsync.
            if (patient.Id == Guid.Empty)
            {
                await InsertPatientAsync(patient).ConfigureAwait(false);
                return;
            }
            await ApiService.Instance.UpdatePatientAsync(patient).ConfigureAwait(false);
            // Caching runs only after the update completes; if the update throws, the cached
            // roster is left as it was.
            await CachePatientAsync(patient).ConfigureAwait(false);
        }

        public Task AddNewPatientEmrIdAsync(Patient patient)
        {
            return ApiService.Instance.AddNewPatientEmrIDAsync(patient);
        }

        /// <summary>Sends an image's edit, with the patient it now belongs to when one is given.</summary>
        public Task UpdateImgAsync(Img img, Patient patient)
        {
            // With a null patient the image keeps its current patient fields. Otherwise all five
            // patient fields are overwritten before sending, so img must not be null.
            if (patient != null)
            {
                img.PatientId = patient.Id;
                img.PatientEmrId = patient.EMRId;
                img.PatientFirstName = patient.Firstname;
                img.PatientLastName = patient.Lastname;
                img.PatientDob = patient.DOB;
            }
            return ApiService.Instance.UpdateImgAsync(img);
        }

        /// <summary>Deletes the image in the cloud, then takes it off the gallery's lists.</summary>
        public async Task DeleteImgAsync(Img img)
        {
            // The cloud delete comes first; if it throws, the image stays in both lists. The
            // removals run through RunOnUiThreadAsync so the lists change on the UI thread.
            await ApiService.Instance.DeleteImgAsync(img).ConfigureAwait(false);
            await RunOnUiThreadAsync(() =>
            {
                mImgs.Remove(img);
                mSelectedImgs.Remove(img);
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }

        public Task LoadLocationsAsync()
        {
            return GetLocationsAsync();
        }

        /// <summary>The signed-in location's devices with their image counts (the devices' imagecount), for ImageCount.</summary>
        public async Task LoadImagesPerDeviceAsync()
        {
            // A null device list is treated as empty and null entries are skipped. mImageCount is
            // then replaced as a whole, even when the new collection is empty.
            ObservableCollection<Device> devices = await ApiService.Instance.LoadDevicesAsync(App.aLocationId).ConfigureAwait(false);
            var counts = new Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<Device, Device>();
            foreach (Device device in (devices ?? new ObservableCollection<Device>()).Where(d => d != null))
            {
                counts.Add(device);
            }
            mImageCount = counts;
        }

        /// <summary>Deletes the patient in the cloud, then takes them off the roster.</summary>
        public async Task DeletePatientAsync(Patient patient)
        {
            // The cloud delete must succeed before the roster changes. If mPatients is null, the
            // removal is skipped.
            await ApiService.Instance.DeletePatientAsync(patient).ConfigureAwait(false);
            await RunOnUiThreadAsync(() =>
            {
                mPatients?.Remove(patient);
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
    }
}
