/*
 * These ConfigPage members collect data for a card view, refresh network details on the UI thread,
 * and open a CellChek patient's chart from DradeZa. Each slow call is raced against a delay, so
 * the page keeps going when a service is slow or fails. Opening a patient has three routes. A
 * known cloud id opens the chart directly. A patient without a usable identity is refused. Any
 * other patient is first looked up by name and birth date. Failures are reported through a status
 * callback or logged.
 */
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using AlbeRo.Entities;
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region OptosAdvance

        private async Task<OptosAdvanceCardView> LoadOptosAdvanceCardViewAsync()
        {
            // If no look exists yet, a refresh starts, but the method goes on once the delay
            // passes even if the refresh hasn't finished.
            if (CurrentOptosAdvanceLook() == null)
                await Task.WhenAny(RefreshOptosAdvanceLookAsync(), Task.Delay(OptosAdvanceLookWaitBeforePick));

            string storeFolderPath = null;
            bool storeFolderUnavailable = false;
            // Task.Run keeps the folder lookup off the calling thread, so the delay below can win
            // the race.
            Task<StorageFolder> storeFolder = Task.Run(() => ConfigService.GetOptosAdvanceStoreFolder());
            if (await Task.WhenAny(storeFolder, Task.Delay(OptosAdvanceLookWaitBeforePick)) == storeFolder)
            {
                try
                {
                    StorageFolder folder = await storeFolder;
                    // A null folder gives a null path but doesn't set the unavailable flag; only a
                    // fault or a timeout does.
                    storeFolderPath = folder?.Path;
                }
                catch
                {
                    storeFolderUnavailable = true;
                }
            }
            else
            {
                storeFolderUnavailable = true;
                // A late failure is observed so it does not surface as an unobserved task exception.
                _ = storeFolder.ContinueWith(late => late.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }

            // The card is built in every case, with a null path whenever the folder couldn't be
            // read.
            return BuildOptosAdvanceCardView(storeFolderPath, storeFolderUnavailable);
        }

        #endregion

        #region Network

        private async void ShowNetworkFactsOnUi()
        {
            try
            {
                // Low priority queues this behind more urgent UI work.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Low, () =>
                {
                    // The flag is checked inside the callback because the subscription may end
                    // between queuing and running.
                    if (!mNetworkFactsSubscribed)
                        return;

                    // ShowNetworkFactsOnUi is async void, so the empty catch stops dispatcher
                    // failures from reaching the caller.
                    ShowKeepAddress(NetworkFactsService.Current);
                    ShowDicomDeviceHost();
                });
            }
            catch
            {
            }
        }

        #endregion

        #region CellChek

        private async void OfferEyeSuiteConfirm()
        {
            try
            {
                await ConfirmEyeSuiteOfficeAsync();
            }
            catch (Exception ex)
            {
                // Failures are only logged, since an async void caller cannot observe them.
                App.LogTelemetry("EyeSuite confirm offer failed", ex, null, null);
            }
        }

        #region DradeZa

        private async Task OpenCellChekCloudPatientAsync(Guid patientId, Guid? imgId, Action<string> say)
        {
            try
            {
                Task<Patient> patientLoad;
                // Dirty and selected images and the current patient are cleared before the load
                // starts, inside the UI section; the load is awaited outside it.
                using (App.EnterUiSection("ConfigPage.CellChek.OpenPatient"))
                {
                    StorageMgr.Instance.ClearDirtyImgs();
                    StorageMgr.Instance.ClearSelectedImgs();
                    StorageMgr.Instance.CurrentPatient = null;
                    patientLoad = StorageMgr.Instance.GetPatient(patientId, true);
                }

                StorageMgr.Instance.CurrentPatient = await patientLoad;
                // Navigation happens only for a non-null patient with a non-empty Id; an Empty
                // image id is passed on as no image.
                if (StorageMgr.Instance.CurrentPatient != null && StorageMgr.Instance.CurrentPatient.Id != Guid.Empty)
                {
                    Guid? image = imgId.HasValue && imgId.Value != Guid.Empty ? imgId : null;
                    GlobalHandlers.GlobalNavToPage(Frame, typeof(GalleryGridPage), true, image);
                    return;
                }

                say("Couldn't open that patient: DradeZa didn't return them just now. Try again in a moment.");
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CellChek open-in-DradeZa link failed", ex, null, null);
                // The exception type name is shown so a user's report can tell failures apart.
                say("Couldn't open that patient (" + ex.GetType().Name + "). Try again in a moment.");
            }
        }

        private async Task OpenCellChekPatientInDradeZaAsync(CellChekPatientVm vm, Guid? imgId)
        {
            var patient = vm.Patient;
            Action<string> say = text => SetCellChekCloudStatus(patient, text);

            // A patient already linked to the cloud skips the name and birth-date lookup.
            if (patient.CloudPatientId.HasValue)
            {
                await OpenCellChekCloudPatientAsync(patient.CloudPatientId.Value, imgId, say);
                return;
            }

            if (!patient.HasUsableIdentity)
            {
                say("DradeZa cannot look this patient up: CellChek has no usable name and birth date. Fix it in CellChek.");
                return;
            }

            say("Looking up this patient in DradeZa…");
            Task<CellChekPersonCloudFacts> lookup = InUiSection("ConfigPage.CellChek.OpenPatient", () => OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(patient.LastName, patient.FirstName, patient.DateOfBirth));
            // On timeout the lookup keeps running; its fault is read so it isn't left unobserved.
            if (await Task.WhenAny(lookup, Task.Delay(CellChekOpenPatientTimeout)) != lookup)
            {
                _ = lookup.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                say("DradeZa did not answer in time. Try again in a moment.");
                return;
            }

            CellChekPersonCloudFacts facts = await lookup;
            if (facts.PatientFound && facts.PatientId.HasValue)
            {
                using (App.EnterUiSection("ConfigPage.CellChek.CloudShow"))
                {
                    // Cloud facts are applied and the row refreshed before the status is cleared
                    // and the chart opened.
                    CellChekBrowse.ApplyCloud(patient, facts, CellChekConnectorService.Instance.TableDeviceName);
                    vm.Refresh();
                }

                say(string.Empty);
                await OpenCellChekCloudPatientAsync(facts.PatientId.Value, imgId, say);
                return;
            }

            // Only a PatientNotFound status gets the Send hint; any other status is treated as
            // unreachable.
            say(facts.Status == OptosAdvanceCloudPresence.PatientNotFound
                ? "This patient is not in DradeZa yet. Press Send now and the save will find or create the chart by name and birth date."
                : "Couldn't reach DradeZa just now. Try again in a moment.");
        }

        #endregion

        #endregion
    }
}
