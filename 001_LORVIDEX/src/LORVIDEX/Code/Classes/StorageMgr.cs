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
        public async Task CallDataStoreAsync(StorageMgr.DataStoreMethod method, DataStoreMethodArgs args)
        {
            if (mUseCloud)
            {
                bool connected = await Task.Run(() => App.IsConnectedToInternet());
                if (!connected)
                {
                    await Utils.ShowOKDialogAsync("Internet connectivity appears to have been lost.  Please check your connection and try again", "Internet Connection Lost");
                    return;
                }
                if (await StorageMgr.LogoutIfUnauthenticated())
                    return;
            }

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
                        await InsertPatientAutoAsync(args.Patient, null, null).ConfigureAwait(false);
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

            if (StorageMgr.IsSessionRefreshedRetryException(failure) && Interlocked.CompareExchange(ref StorageMgr.sDataStoreRefreshRetrying, 1, 0) == 0)
            {
                try
                {
                    await App.AppendAuthDiagnosticAsync("StorageMgr.CallDataStoreAsync", string.Format("Retrying method {0} after silent session refresh.", (object)method), null);
                    await CallDataStoreAsync(method, args);
                }
                finally
                {
                    Interlocked.Exchange(ref StorageMgr.sDataStoreRefreshRetrying, 0);
                }
                return;
            }

            if (StorageMgr.IsExpiredSessionException(failure))
            {
                await StorageMgr.HandleSessionTimeoutAsync("StorageMgr.CallDataStoreAsync", string.Format("Method {0} observed an expired-session exception: {1}", (object)method, (object)failure.Message), true);
            }
        }

        public static async Task CancelBackgroundUploads()
        {
            IReadOnlyList<UploadOperation> uploads = await BackgroundUploader.GetCurrentUploadsAsync();
            await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Network.ToString(), (Exception)null, string.Format("Cancelling {0} background uploads", (object)uploads.Count));
            foreach (UploadOperation upload in uploads)
            {
                IAsyncOperationWithProgress<UploadOperation, UploadOperation> uploadOperation = upload.AttachAsync();
                uploadOperation.Cancel();
                uploadOperation.Close();
            }
        }
    }
}
