/*
 * Creates and saves patient records through the cloud API and reports whether images still wait to
 * upload. Each create goes through ApiService, and a MobileServiceInvalidOperationException is
 * read as the server's answer: its response drives the duplicate-patient dialog or the autosave
 * error log. A successful manual create updates mPatients and CurrentPatient, notifies
 * DuplicatePatientAlertService and adds a local worklist entry. InsertOrUpdatePatientAsync runs on
 * the UI thread and, with the cloud flag off, tries an online update and then an insert before
 * falling back to a per-user JSON file. The upload helpers check empty ids, in-flight uploads,
 * background transfers and the unsaved and uploading folders.
 */
using Microsoft.Data.Sqlite;
using AlbeRo.Entities;
using AlbeRo.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using LORVIDEX.Core.Dicom;
using LORVIDEX.Core.Export;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Scheduling;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Manual create. It does nothing unless mUseCloud is true. A call with only a patient
        /// argument binds to this overload rather than the one below, because C# prefers the
        /// candidate that needs no omitted optional parameters.
        /// </summary>
        public async Task InsertPatientAsync(Patient patient)
        {
            if (mUseCloud == true)
            {
                // Cleared before the server call, so after a duplicate that the user declines, or
                // a failed lookup, no patient is selected.
                CurrentPatient = null;

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                parameters.Add("username", App.aAuth0User.Profile["name"].ToString());
                parameters.Add("test", "1");

                HttpResponseMessage httpResponse = null;

                try
                {
                    // On success no exception is thrown and httpResponse stays null, which selects
                    // the new-patient branch below. Any MobileServiceInvalidOperationException is
                    // handled as "patient already exists".
                    await ApiService.Instance.InsertPatientAsync(patient, "manual");
                }
                catch (MobileServiceInvalidOperationException ex)
                {
                    httpResponse = ex.Response;
                }

                if (httpResponse != null)
                {
                    // The response body is taken to be the existing patient's id, serialized as a
                    // JSON string.
                    string patientGuid = await httpResponse.Content.ReadAsStringAsync();
                    // Without this step, new Guid below would get the quoted text and throw a
                    // FormatException, which would end in the lookup-error dialog instead of
                    // opening the patient.
                    patientGuid = patientGuid.Replace("\"", ""); // remove double quotes from return value
                    var continueToPatient = await Utils.ShowContinueDialogAsync("Patient '" + patient.Firstname + " " + patient.Lastname + "' with DOB '" + patient.GetShortDOB2String() + "' already exists." + "\n\nContinue to this patient?", "Patient Already Exists");
                    if (continueToPatient == true)
                    {
                        string errStr = string.Empty;
                        try
                        {
                            // Any body that is not a Guid throws here and is handled by the catch,
                            // the same way as a failed GetPatient call.
                            var patGuid = new Guid(patientGuid);
                            var existingPatient = await GetPatient(patGuid, true);
                            CurrentPatient = null;
                            CurrentPatient = existingPatient;
                        }
                        catch (Exception err)
                        {
                            errStr = err.Message;
                            CurrentPatient = null;
                        }

                        // errStr is only non-empty when the parse or the lookup threw, so the
                        // dialog appears only on failure.
                        if (!string.IsNullOrEmpty(errStr))
                        {
                            await Utils.ShowOKDialogAsync("Sorry! Unable to find existing patient. Try refreshing.", "Error: Existing Patient Lookup");
                        }
                        errStr = null;
                    } 
                }
                else
                {
                    // The local list and the selection change only after the server accepted the
                    // patient, so a rejected duplicate never enters mPatients.
                    mPatients.Add(patient); // Append new Patient to existing ObservableCollection list
                    CurrentPatient = patient; // Set CurrentPatient
                    // Notify the duplicate-patient alerter of the new patient.
                    DuplicatePatientAlertService.Instance.NotifyPatientCreated(patient);
                    // The worklist step has its own try. A failure here leaves the patient created
                    // and selected and is only written to the support diagnostics.
                    try
                    {
                        bool worklistAdded = await LocalDicomModalityWorklistService.Instance.AddScheduleEntryAsync(
                            patient,
                            source: "auto-created",
                            createdBy: App.aAuth0User?.Profile["name"]?.ToString(),
                            reason: "StorageMgr.InsertPatientAsync");
                        // No activity message is posted when AddScheduleEntryAsync returns false.
                        if (worklistAdded)
                        {
                            // The wording depends on the EMRId. When IsServeableIdentity rejects
                            // it, the user is told that cameras won't see the entry until an MRN
                            // is set.
                            string worklistMessage = WorklistScheduleRules.IsServeableIdentity(patient.EMRId)
                                ? "Added to today's worklist"
                                : "Added to today's worklist - won't appear on cameras until this patient has a Patient ID (MRN)";
                            App.PostActivityMessage(true, worklistMessage, $"{patient.Firstname} {patient.Lastname}", patient.Id);
                        }
                    }
                    catch (Exception scheduleEx)
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "DicomMwl",
                            "stage=schedule-auto-add-failed detail=manual-create-hook",
                            scheduleEx);
                    }
                } 
            }
        }

        /// <summary>
        /// Autosave create. It returns null on success or when mUseCloud is false, and returns the
        /// failure text otherwise, so callers can tell success from failure by the return value
        /// alone. No UI state such as mPatients or CurrentPatient is touched here.
        /// </summary>
        public async Task<string> InsertPatientAsync(Patient patient, string mintReason = null, AutoSaveCreateGateMetrics gateMetrics = null)
        {
            if (mUseCloud == true)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("tenantid", App.aAuth0User.Profile["tenantid"].ToString());
                parameters.Add("username", App.aAuth0User.Profile["name"].ToString());
                parameters.Add("test", "0");
                // A null EMRId is normalized to an empty string before the patient is sent.
                if (string.IsNullOrEmpty(patient.EMRId))
                {
                    patient.EMRId = string.Empty;
                }

                HttpResponseMessage httpResponse = null;
                try
                {
                    await ApiService.Instance.InsertPatientAsync(patient, "autosave", mintReason, gateMetrics);
                }
                catch (MobileServiceInvalidOperationException ex)
                {
                    httpResponse = ex.Response;
                }

                if (httpResponse != null)
                {
                    // HttpResponseMessage.ToString gives the status line and headers, not the
                    // body. That summary is what gets logged and returned.
                    string message = httpResponse.ToString();
                    string operation = $"Patient {patient.Firstname} {patient.Lastname} failed to Autosave";
                    await Utils.WriteErrorLogAsync("AutoSave", message, operation);
                    return message;
                }
                else
                {
                    // Notify the duplicate-patient alerter of the new patient.
                    DuplicatePatientAlertService.Instance.NotifyPatientCreated(patient);
                    return null;
                }
            }
            return null;
        }


        /// <summary>
        /// Returns true once the patient has been written somewhere: to the server in cloud mode,
        /// or online or to the local file otherwise. valid is set inside the UI-thread lambda and
        /// read after RunOnUiThreadAsync is awaited.
        /// </summary>
        public async Task<bool> InsertOrUpdatePatientAsync(Patient patient, Img img)
        {
            bool valid = false;
            await RunOnUiThreadAsync(async () =>
            {
                if (mUseCloud == true)
                {
                    // Starts as true. When the first insert succeeds, the flag stays true and
                    // ManagePatientAsync still runs for the same patient.
                    bool patientGuidExistsOnServer = true;
                    try
                    {
                        await ApiService.Instance.InsertPatientAsync(patient, "manual", img.DateTimeTaken.ToString());
                    }
                    catch (MobileServiceInvalidOperationException ex)
                    {
                        // test if patient guid on server
                        var result_return = string.Empty;
                        // Only a failed insert triggers this existence check.
                        result_return = await ApiService.Instance.PatientGuidExistsAsync(patient.Id, "subscriptionid", patient.TenantId.ToString());
                        // The comparison ignores case. Any reply other than "true", such as
                        // "false" or an empty string, counts as missing and leads to a second
                        // insert attempt.
                        patientGuidExistsOnServer = result_return.ToLower() == "true" ? true : false;
                    }

                    if (patientGuidExistsOnServer == false)
                    {
                        // This retry has no catch, so a second failure propagates out of the
                        // lambda.
                        await ApiService.Instance.InsertPatientAsync(patient, "manual", img.DateTimeTaken.ToString());
                    }
                    else
                    {
                        await ApiService.Instance.ManagePatientAsync(patient); // upsert:: if existing patient.guid, this will update vs insert
                    }

                    // Set even though the server calls return nothing that is checked. Reaching
                    // this line without an exception counts as success.
                    valid = true;
                }
                else
                {
                    var guid_str = patient.Id;
                    int rowaffected = 0;
                    // Without a connection, rowaffected stays 0 and control drops straight to the
                    // local-file fallback.
                    if (Utils.IsConnectedToInternet() == true)  // has internet connection?
                    {
                        rowaffected = await ApiService.Instance.UpdatePatientAsync(patient);
                        if (rowaffected >= 1)
                        {
                            valid = true;
                            // This return leaves the lambda, not the method. The method still
                            // returns valid afterwards.
                            return;
                        }
                        else
                        {
                            // The insert result is reduced to a count: any non-null result counts
                            // as one row.
                            rowaffected = await ApiService.Instance.InsertPatientAsync(patient, "manual", img.DateTimeTaken.ToString()) != null ? 1 : 0;
                            if (rowaffected >= 1)
                            {
                                valid = true;
                                return;
                            }
                        }
                    }

                    // has internet connection but likely NOT authenticated - WebException
                    // OR
                    // no internet connection - HttpRequestException
                    if (rowaffected == 0)
                    {
                        // The local store is one JSON array per user, named after CurrentUser. The
                        // same name is read and rewritten below.
                        bool exists = await LocalFileStoreService.Instance.IsFileExistAsync(directory_DataStore, "file_patients_" + CurrentUser + ".txt");
                        if (exists == true)
                        {
                            string contents = await LocalFileStoreService.Instance.ReadFileAsync(directory_DataStore, "file_patients_" + CurrentUser + ".txt");
                            List<Patient> patientList = JsonConvert.DeserializeObject<List<Patient>>(contents);
                            if (patientList != null)
                            {
                                int indx = 0;
                                // A linear search by Id. indx tracks the position, so a match is
                                // replaced at the same index and the file order is kept.
                                foreach (Patient pat in patientList)
                                {
                                    if (pat.Id == patient.Id)
                                    {
                                        Patient foundPatient = patientList[indx];
                                        if (foundPatient != null)
                                        {
                                            patientList.RemoveAt(indx);
                                            patientList.Insert(indx, patient); // update
                                            await LocalFileStoreService.Instance.WriteFileAsync(directory_DataStore, "file_patients_" + CurrentUser + ".txt", JsonConvert.SerializeObject(patientList));
                                            rowaffected = 1;
                                            // The break is required: RemoveAt and Insert change
                                            // the list, and advancing the foreach enumerator after
                                            // that would throw.
                                            break;
                                        }
                                    }
                                    indx += 1;
                                }

                                // Still 0 after the loop means no stored patient had this Id, so
                                // the patient is appended.
                                if (rowaffected == 0)
                                {
                                    // insert new
                                    patientList.Add(patient);
                                    await LocalFileStoreService.Instance.WriteFileAsync(directory_DataStore, "file_patients_" + CurrentUser + ".txt", JsonConvert.SerializeObject(patientList));
                                    rowaffected = 1;
                                }
                            }
                            else
                            {
                                // This covers a file whose content deserializes to null, such as
                                // the text null. The file is rewritten with just this patient.
                                patientList = new List<Patient>();
                                patientList.Add(patient);
                                await LocalFileStoreService.Instance.WriteFileAsync(directory_DataStore, "file_patients_" + CurrentUser + ".txt", JsonConvert.SerializeObject(patientList));
                                rowaffected = 1;
                            }
                        }
                        else
                        {
                            // insert new
                            List<Patient> patientList = new List<Patient>();
                            // With no file yet, the first save creates it with a one-element
                            // array.
                            patientList.Add(patient);
                            await LocalFileStoreService.Instance.WriteFileAsync(directory_DataStore, "file_patients_" + CurrentUser + ".txt", JsonConvert.SerializeObject(patientList));
                            rowaffected = 1;
                        }
                    }

                    if (rowaffected >= 1)
                    {
                        valid = true;
                    }
                }
            });
            return valid;
        }

        // True while any background upload is running and has bytes left to send.
        public static async Task<bool> HasRunningUploadsAsync()
        {
            // An upload still marked Running but with, say, 500 of 500 bytes sent is not counted,
            // because its BytesSent equals TotalBytesToSend.
            var uploads = await BackgroundUploader.GetCurrentUploadsAsync();
            return uploads.Any(upload =>
                upload.Progress.Status == BackgroundTransferStatus.Running &&
                upload.Progress.BytesSent != upload.Progress.TotalBytesToSend);
        }

        // True if a serialized copy of the image sits in the unsaved or uploading folder.
        public async Task<bool> HasSerializedImageAsync(Guid imageId)
        {
            // Guid.Empty never matches a stored image, so the search skips folder I/O entirely.
            if (imageId == Guid.Empty)
            {
                return false;
            }

            // The unsaved folder is checked first, and the uploading folder only when no copy is
            // found there. This method has no catch, so lookup exceptions reach the caller.
            if (await TryGetSerializedImageAsync(aUnsavedFolder, imageId) != null)
            {
                return true;
            }

            return await TryGetSerializedImageAsync(aUploadingFolder, imageId) != null;
        }

        // True if the image is still being prepared for upload or is waiting
        // in the unsaved or uploading folder. Lookup failures count as false.
        public async Task<bool> IsImagePendingUploadAsync(Guid imageId)
        {
            try
            {
                if (imageId == Guid.Empty)
                {
                    return false;
                }

                // The in-memory in-flight check comes before any folder lookup, so an image being
                // prepared returns true without touching storage.
                if (IsUploadInFlight(imageId))
                {
                    return true;
                }

                // A null folder counts as "not found" instead of being passed to the lookup.
                bool pending = aUnsavedFolder != null && await TryGetSerializedImageAsync(aUnsavedFolder, imageId) != null;
                if (!pending)
                {
                    pending = aUploadingFolder != null && await TryGetSerializedImageAsync(aUploadingFolder, imageId) != null;
                }

                return pending;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // True if a serialized copy of the image sits in the unsaved folder.
        public async Task<bool> IsImageUnsavedAsync(Guid imageId)
        {
            try
            {
                // The && chain short-circuits, so an empty id or a null folder returns false
                // without calling TryGetSerializedImageAsync.
                return imageId != Guid.Empty && aUnsavedFolder != null && await TryGetSerializedImageAsync(aUnsavedFolder, imageId) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Returns true if the image is owned by an upload that is still active.
        private async Task<bool> IsImageBusyAsync(Img img)
        {
            if (img == null)
            {
                return false;
            }

            var uploads = await TryGetActiveBackgroundUploadsAsync();
            if (uploads == null)
            {
                // When the active uploads can't be obtained, the image is reported as not busy.
                return false;
            }

            return IsUploadingRecordBusy(img, uploads);
        }
    }
}
