/*
 * Opens patients in the DradeZa gallery from the EyeSuite, Heyex and ImageNet5 browse views.
 * EyeSuite requests first resolve a cloud patient id, from a matching browsed photo or patient, a
 * stored cloud id, or a name-and-birth-date lookup through OptosAdvanceConnectorService bounded by
 * EyeSuiteOpenPatientTimeout. They then hand that id to OpenCellChekCloudPatientAsync. Status text
 * goes through a say callback, so each entry point reports to its own text box. Heyex and
 * ImageNet5 requests reset StorageMgr's selection and current patient, load the patient, and move
 * to GalleryGridPage when a real patient comes back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using AlbeRo.Entities;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        /// <summary>Opens the patient a first-photo note is about. A browsed patient holding that photo
        /// opens on it, a browsed patient matching the note opens as is, and otherwise DradeZa is
        /// asked for the patient by name and birth date.</summary>
        private async Task OpenEyeSuiteFirstPhotoAsync(EyeSuiteFirstPhotoNote note)
        {
            // Nested calls get this callback too, so every message from this path lands in the
            // first-photo status rather than the browse status.
            Action<string> say = this.SayEyeSuiteFirstPhoto;
            say(null);

            // The first pass searches every visit's photos of each browsed patient, and the first
            // photo that matches the note wins. That patient then opens on the photo's cloud image
            // id.
            foreach (var vm in this.mEyeSuitePatients)
            {
                var photo = vm.PhotoVisits
                    .SelectMany(visit => visit.Photos)
                    .FirstOrDefault(line => note.Matches(line.Line));
                if (photo == null)
                { continue; }
                await this.OpenEyeSuitePatientAsync(vm, photo.Line.CloudImageId, say);
                return;
            }

            // This second pass runs only when no photo matched, and it opens the matching patient
            // without a target image.
            var patientVm = this.mEyeSuitePatients.FirstOrDefault(p => note.Matches(p.Patient));
            if (patientVm != null)
            {
                await this.OpenEyeSuitePatientAsync(patientVm, null, say);
                return;
            }

            // The lookup needs both names and a birth date, so if any of them is missing the
            // method stops before calling the cloud service.
            if (string.IsNullOrWhiteSpace(note.LastName) || string.IsNullOrWhiteSpace(note.FirstName)
                || !note.DateOfBirth.HasValue)
            {
                say("DradeZa cannot look this patient up: EyeSuite has no usable name and birth date. Fix it in EyeSuite.");
                return;
            }

            say("Looking up this patient in DradeZa…");
            var cloudTask = InUiSection("ConfigPage.EyeSuite.OpenFirstPhoto",
                () => OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(
                    note.LastName,
                    note.FirstName,
                    note.DateOfBirth));
            // This races the lookup against a delay. If the delay finishes first the user is told
            // to retry, and the lookup is left running in the background.
            if (await Task.WhenAny(cloudTask, Task.Delay(EyeSuiteOpenPatientTimeout)) != cloudTask)
            {
                // Reading Exception on the abandoned task marks any later fault as observed, so it
                // does not surface as an unobserved task exception.
                cloudTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                say("DradeZa did not answer in time. Try again in a moment.");
                return;
            }
            var found = await cloudTask;

            // A null answer is treated as Failed, so it produces the "couldn't reach" message
            // rather than the not-found one.
            EyeSuitePersonCloudFacts result = found != null
                ? new EyeSuitePersonCloudFacts(found.Status, found.PatientId, found.Facts)
                : new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null);
            if (result.PatientFound && result.PatientId != null)
            {
                say(string.Empty);
                // No image id is passed, because this branch only runs when no browsed photo
                // matched the note.
                await this.OpenCellChekCloudPatientAsync(result.PatientId.Value, null, say);
            }
            else
            {
                say(result.Status == OptosAdvanceCloudPresence.PatientNotFound
                    ? "This patient is not in DradeZa yet: the save may still be running. Try again in a minute."
                    : "Couldn't reach DradeZa just now. Try again in a moment.");
            }
        }

        /// <summary>Opens a browsed EyeSuite patient in DradeZa: directly when the patient already
        /// carries a cloud id, otherwise after looking the patient up by name and birth date.</summary>
        private async Task OpenEyeSuitePatientAsync(EyeSuitePatientVm vm, Guid? imgId, Action<string> say)
        {
            var patient = vm.Patient;
            // When the caller passes no callback, messages go to txtEyeSuiteBrowseStatus through
            // the dispatcher, so say can be called from any thread. The returned operation is
            // discarded.
            say ??= (msg => _ = this.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () => this.txtEyeSuiteBrowseStatus.Text = msg));

            // A patient that already carries a cloud id skips the lookup and the timeout entirely.
            if (patient.CloudPatientId is Guid eyeSuiteUuid)
            { await this.OpenCellChekCloudPatientAsync(eyeSuiteUuid, imgId, say); return; }

            if (!patient.HasUsableIdentity)
            {
                say("DradeZa cannot look this patient up: EyeSuite has no usable name and birth date. Fix it in EyeSuite.");
                return;
            }

            say("Looking up this patient in DradeZa…");
            var cloudTask = InUiSection("ConfigPage.EyeSuite.OpenPatient",
                () => OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(
                    patient.LastName,
                    patient.FirstName,
                    patient.DateOfBirth));
            // This uses the same timeout race as the first-photo path, and the abandoned task is
            // observed the same way.
            if (await Task.WhenAny(cloudTask, Task.Delay(EyeSuiteOpenPatientTimeout)) != cloudTask)
            {
                cloudTask.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                say("DradeZa did not answer in time. Try again in a moment.");
                return;
            }
            var found = await cloudTask;

            EyeSuitePersonCloudFacts result = found != null
                ? new EyeSuitePersonCloudFacts(found.Status, found.PatientId, found.Facts)
                : new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null);
            // Both a found status and a non-null id are required, so a found status without an id
            // falls through to the failure message.
            if (result.PatientFound && result.PatientId != null)
            {
                using (App.EnterUiSection("ConfigPage.EyeSuite.CloudShow"))
                {
                    // The result is cached under the row's key and applied to the patient before
                    // Refresh. This lets the browse row show its cloud state before navigation
                    // starts.
                    this.RememberEyeSuiteCloud(vm.Key, result);
                    EyeSuiteBrowse.ApplyCloud(vm.Patient, result,
                        AlbeRo.Classes.EyeSuiteConnectorService.Instance.TableDeviceName, EyeSuitePhotoDeviceOf);
                    vm.Refresh();
                }
                say(string.Empty);
                await this.OpenCellChekCloudPatientAsync(result.PatientId.Value, imgId, say);
            }
            else
            {
                // Unlike the first-photo path, this message points the user to Send now, which
                // creates or finds the chart by name and birth date.
                say(result.Status == OptosAdvanceCloudPresence.PatientNotFound
                    ? "This patient is not in DradeZa yet. Press Send now and the save will find or create the chart by name and birth date."
                    : "Couldn't reach DradeZa just now. Try again in a moment.");
            }
        }

        /// <summary>Opens the reports box for a patient and loads that patient's exams. A different
        /// patient's request empties the stale list first.</summary>
        private async Task ShowEyeSuiteReportsAsync(string patientKey, string name, string dob)
        {
            // ItemsSource is bound once, and later calls change the same collection in place.
            if (!this.mEyeSuiteReportsWired)
            {
                this.mEyeSuiteReportsWired = true;
                this.listEyeSuiteReports.ItemsSource = this.mEyeSuiteReports;
            }

            // The list is emptied only when the patient key changes under ordinal comparison.
            // Reopening the same patient keeps the old rows visible while the reload runs.
            if (!string.Equals(this.mEyeSuiteReportsKey, patientKey, StringComparison.Ordinal))
            {
                this.mEyeSuiteReports.Clear();
            }
            this.mEyeSuiteReportsKey = patientKey;
            // The birth-date suffix is left out when dob is null or empty, so the title then holds
            // just "Reports for " and the name.
            this.txtEyeSuiteReportsTitle.Text = "Reports for " + name
                + (string.IsNullOrEmpty(dob) ? string.Empty : " · " + dob);
            this.txtEyeSuiteReportsExams.Text = "Loading this patient's exams…";
            this.txtEyeSuiteReportsStatus.Text = string.Empty;
            this.panelEyeSuiteReports.Visibility = Visibility.Visible;
            this.panelEyeSuiteReports.StartBringIntoView();
            await this.LoadEyeSuiteReportsAsync(false);
        }

        /// <summary>Opens a Heyex-linked DradeZa patient in the gallery, on the given image when
        /// there is one.</summary>
        private async Task OpenHeyexCloudPatientAsync(Guid patientId, Guid? imgId)
        {
            try
            {
                Task<Patient> load;
                using (App.EnterUiSection("ConfigPage.Heyex.OpenPatient"))
                {
                    // Dirty and selected images are cleared, and CurrentPatient is nulled, before
                    // the load starts. Nothing from the previous patient stays current while the
                    // new one loads. The load begins inside the UI section but is awaited outside
                    // it.
                    StorageMgr.Instance.ClearDirtyImgs();
                    StorageMgr.Instance.ClearSelectedImgs();
                    StorageMgr.Instance.CurrentPatient = null;
                    load = StorageMgr.Instance.GetPatient(patientId, true);
                }
                StorageMgr.Instance.CurrentPatient = await load;

                // A null patient and a patient with an empty Id both count as a failed load and
                // lead to the retry message.
                if (StorageMgr.Instance.CurrentPatient != null && StorageMgr.Instance.CurrentPatient.Id != Guid.Empty)
                {
                    GlobalHandlers.GlobalNavToPage(this.Frame, typeof(GalleryGridPage), true,
                        imgId.HasValue && imgId.Value != Guid.Empty ? imgId : null);
                    return;
                }
                this.txtHeyexBrowseStatus.Text = "Couldn't open that patient — DradeZa didn't return them just now. Try again in a moment.";
            }
            catch (Exception ex)
            {
                // Any failure in the load or in navigation is logged and then shown in the Heyex
                // status box with the exception's message.
                App.LogTelemetry("HEYEX open-in-DradeZa link failed", ex, null, null);
                this.txtHeyexBrowseStatus.Text = "Couldn't open that patient — " + ex.Message;
            }
        }

        /// <summary>Opens an ImageNet5-linked DradeZa patient in the gallery, on the given image
        /// when there is one.</summary>
        private async Task OpenImageNet5CloudPatientAsync(Guid patientId, Guid? imgId)
        {
            // This follows the same steps as the Heyex method, with its own UI section name,
            // telemetry text and status box.
            try
            {
                Task<Patient> load;
                using (App.EnterUiSection("ConfigPage.ImageNet.OpenPatient"))
                {
                    StorageMgr.Instance.ClearDirtyImgs();
                    StorageMgr.Instance.ClearSelectedImgs();
                    StorageMgr.Instance.CurrentPatient = null;
                    load = StorageMgr.Instance.GetPatient(patientId, true);
                }
                StorageMgr.Instance.CurrentPatient = await load;

                // As with Heyex, a null patient or an empty Id counts as not loaded.
                if (StorageMgr.Instance.CurrentPatient != null && StorageMgr.Instance.CurrentPatient.Id != Guid.Empty)
                {
                    GlobalHandlers.GlobalNavToPage(this.Frame, typeof(GalleryGridPage), true,
                        imgId.HasValue && imgId.Value != Guid.Empty ? imgId : null);
                    return;
                }
                this.txtImageNet5BrowseStatus.Text = "Couldn't open that patient — DradeZa didn't return them just now. Try again in a moment.";
            }
            catch (Exception ex)
            {
                App.LogTelemetry("ImageNet5 open-in-DradeZa link failed", ex, null, null);
                this.txtImageNet5BrowseStatus.Text = "Couldn't open that patient — " + ex.Message;
            }
        }
    }
}
