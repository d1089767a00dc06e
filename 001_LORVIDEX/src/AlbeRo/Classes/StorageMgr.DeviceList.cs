/*
 * Loads a location's devices and modalities over HTTP, fills each device's modality name and hands
 * the lists to a generation-aware gate, logging telemetry whatever the outcome. Small factories
 * build device and modality predicates and patient lookups that read a cancellation source's token
 * each time they are called. The nested scope carries auto-save patient state across three steps:
 * match resolution, the memo-validity check and patient creation. Each step that calls out first
 * re-authorizes the queued image and compares the captured tenant. Failures are stored in
 * PatientCreateFailure rather than thrown, and later steps stop early once it is set.
 */
using Microsoft.Data.Sqlite;
using Windows.Storage;
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Http;
using Windows.UI.Xaml.Controls;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;
using System.Collections.Concurrent;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using AlbeRo.Entities;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Patients;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Reads the modality list (when not yet loaded) and the device list for the
        /// location, fills each device's modality name and publishes both through the gate.
        /// Returns whether the gate holds a loaded list for the location.
        /// </summary>
        private async Task<bool> LoadGuardedDeviceList(string loadLocationId, int loadGeneration, string deviceName, DeviceListLoadGate deviceListGate)
        {
            // Started before any request so durationMs covers the whole load, including failed and
            // thrown paths.
            var stopwatch = Stopwatch.StartNew();
            // Stays "already-loaded" when mModalities was cached, so telemetry shows that no
            // modality request was made.
            string modalitiesOutcome = "already-loaded";
            int deviceCount = 0;
            Exception observedException = null;
            // Assigned in the try or in the catch, so it always holds a value by the time
            // telemetry is written.
            string outcome;
            try
            {
                // One client serves both reads and is disposed when they finish; requests pass
                // through AuthRetryHandler first.
                using (var httpClient = new HttpClient(new AuthRetryHandler(new HttpClientHandler())))
                {
                    httpClient.Timeout = NonInteractiveApiGet.DefaultTimeout;
                    var apiUri = new Uri(App.aApiUrl);

                    // Working copy of the field; the modality request below is sent only when
                    // nothing is cached.
                    System.Collections.ObjectModel.ObservableCollection<Modality> modalities = mModalities;
                    if (modalities == null)
                    {
                        var modalityRead = await NonInteractiveApiGet.GetJsonAsync<System.Collections.ObjectModel.ObservableCollection<Modality>>(
                                httpClient, NonInteractiveApiGet.BuildEntityUri(apiUri, "Modality", loadLocationId), App.aApiToken, CancellationToken.None)
                            .ConfigureAwait(false);
                        // A failed modality read does not stop the device load; the failure text
                        // goes to telemetry and modalities takes whatever Value holds.
                        modalitiesOutcome = modalityRead.Succeeded ? "loaded" : modalityRead.Failure;
                        modalities = modalityRead.Value;
                    }

                    var deviceRead = await NonInteractiveApiGet.GetJsonAsync<System.Collections.ObjectModel.ObservableCollection<Device>>(
                            httpClient, NonInteractiveApiGet.BuildEntityUri(apiUri, "Device", loadLocationId), App.aApiToken, CancellationToken.None)
                        .ConfigureAwait(false);
                    // Set before the success check so a failed device read logs its failure text;
                    // on success it is replaced by the publish result.
                    outcome = deviceRead.Succeeded ? "loaded" : deviceRead.Failure;
                    if (deviceRead.Succeeded)
                    {
                        var loadedDevices = deviceRead.Value;

                        // With no modality list, devices are published with ModalityName left as
                        // the server sent it.
                        if (modalities != null)
                        {
                            foreach (var device in loadedDevices)
                            {
                                // Matched by Id. A device whose ModalityId has no matching
                                // modality gets a null name.
                                device.ModalityName = modalities.FirstOrDefault(x => x.Id == device.ModalityId)?.Name;
                            }
                        }

                        deviceCount = loadedDevices.Count;
                        // The writes to mModalities and mDevices are passed to the gate as a
                        // callback, together with the generation and location, instead of being
                        // made here.
                        var publishResult = deviceListGate.TryPublish(loadGeneration, loadLocationId, true, () =>
                        {
                            // Re-checks the field inside the callback because another load may
                            // have filled it after the local copy was taken.
                            if (mModalities == null && modalities != null)
                            {
                                StampModalities(modalities, loadLocationId, loadGeneration);
                            }
                            mDevices = loadedDevices;
                        });
                        // Any result other than Published or AlreadyLoaded is logged as
                        // signed-out-during-load.
                        outcome = publishResult switch
                        {
                            DeviceListPublishResult.Published => "loaded",
                            DeviceListPublishResult.AlreadyLoaded => "loaded-by-sign-in",
                            _ => "signed-out-during-load",
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed and kept only for telemetry; the method still returns
                // the gate's state.
                outcome = "failed";
                observedException = ex;
            }

            // Null strings become empty so the telemetry dictionaries never hold null values.
            App.LogTelemetry("DeviceListLazyLoad", observedException, new System.Collections.Generic.Dictionary<string, string> { { "outcome", outcome ?? string.Empty }, { "modalities", modalitiesOutcome ?? string.Empty }, { "requestedDevice", deviceName ?? string.Empty } }, new System.Collections.Generic.Dictionary<string, double> { { "durationMs", stopwatch.ElapsedMilliseconds }, { "deviceCount", deviceCount } });

            // Reflects the gate rather than this call. It can be true after a failed read if
            // another load already filled the list for this location.
            return deviceListGate.IsLoadedFor(loadLocationId);
        }

        private static Func<Device, bool> DeviceForImportFolder(string importFolderPath)
        {
            // Exact string comparison, so paths that differ only in case or trailing separators do
            // not match.
            return x => x.ImportFolderPath == importFolderPath;
        }

        private static Func<Device, bool> DeviceForImage(Img img)
        {
            // An image with an empty DeviceId matches no device, even one whose own Id is empty.
            return x => img.DeviceId != Guid.Empty && x.Id == img.DeviceId;
        }

        private static Func<Modality, bool> OtherThanModality(Modality created)
        {
            return m => m.Id != created.Id;
        }

        private Func<string, string, string, long, Task<Patient>> DbPatientLookup(CancellationTokenSource budget)
        {
            // budget.Token is read when the lookup runs, not when it is built, so a later
            // cancellation still applies.
            return (lastName, firstName, emrId, dob) => MatchExistingDbPatient(lastName, firstName, emrId, dob, budget.Token);
        }

        private static Func<string, string, Task<System.Collections.ObjectModel.ObservableCollection<Patient>>> ApiPatientQuery(CancellationTokenSource budget)
        {
            // App.aLocationId is read on every call, so the query follows the location current at
            // that moment.
            return (firstName, lastName) => ApiService.Instance.LoadPatientsFromQueryAsync(firstName, lastName, string.Empty, App.aLocationId, false, false, budget.Token);
        }

        private static Func<Guid, Task<System.Collections.ObjectModel.ObservableCollection<Img>>> PatientImageActivity(CancellationTokenSource budget)
        {
            return patientId => ApiService.Instance.LoadPatientImageActivityAsync(patientId, budget.Token);
        }

        /// <summary>
        /// State shared by the auto-save patient steps: match resolution, the
        /// still-valid check and the creation of a missing patient.
        /// </summary>
        private sealed class AutoSavePatientCreateScope
        {
            /// <summary>
            /// Non-null means a step failed. CreatePatientAsync and IsMemoStillValidAsync both test
            /// it and stop.
            /// </summary>
            public AutoSaveAttemptResult PatientCreateFailure;
            public AutoSavePatientMatchResolution MatchResolution;
            public Img Image;
            public string OriginalFileName;
            public bool CreatedByThisCall;
            public StorageMgr Owner;
            /// <summary>
            /// Tenant captured for the attempt; each step compares it with
            /// CurrentPendingTrialTenantId and treats a mismatch as a different account.
            /// </summary>
            public int ResolveTenantId;
            public string PatientMintReason;
            public AutoSaveCreateGateMetrics GateMetrics;

            public void SetMatchResolution(AutoSavePatientMatchResolution resolution)
            {
                MatchResolution = resolution;
            }

            public void SetFailure(AutoSaveAttemptResult failure)
            {
                PatientCreateFailure = failure;
            }

            public async Task<Patient> ResolveMatchAsync()
            {
                // Re-authorization failure or a tenant change records Pending rather than Failure,
                // marking the image as quarantined for another account.
                if (!await Owner.ReauthorizeLocalQueueOperationAsync(Image, "generic-auto-save") || ResolveTenantId != CurrentPendingTrialTenantId)
                {
                    PatientCreateFailure = AutoSaveAttemptResult.Pending(
                        "Image is retained for another account",
                        "stage=patient-resolution-after-gate outcome=quarantined");
                    return null;
                }
                MatchResolution = await AutoSavePatientMatchService.ResolveAsync(
                    Image,
                    Owner.SnapshotPatientRoster(),
                    Owner.MatchExistingDbPatient);
                // PatientMintReason is null when there is no resolution. It is later passed to
                // AutoSavePatient.
                PatientMintReason = MatchResolution?.MintReason;
                return MatchResolution?.Patient;
            }

            public async Task<bool> IsMemoStillValidAsync(Patient patient)
            {
                // Synchronous checks come first so the async memo check runs only when nothing has
                // already ruled the memo out.
                return PatientCreateFailure == null
                    && MatchResolution?.NeedsReview != true
                    && ResolveTenantId == CurrentPendingTrialTenantId
                    && await Owner.IsAutoSaveMemoStillValidAsync(Image, patient);
            }

            public async Task<Patient> CreatePatientAsync()
            {
                // Returns null without recording a failure when review or identity evidence is
                // needed, so callers cannot tell this case apart by PatientCreateFailure.
                if (PatientCreateFailure != null || (MatchResolution?.NeedsReview ?? false) || Image.PatientIdentityNeedsEvidence)
                {
                    return null;
                }
                // On a retry whose earlier lookup failed, creation is refused and recorded as a
                // Failure.
                if (UnsavedPatientRetryLookupFailed())
                {
                    PatientCreateFailure = AutoSaveAttemptResult.Failure(
                        "AutoSave: patient lookup failed; no patient created on a retry",
                        string.Format("stage=retry-lookup-failed imageId={0} file={1}", Image.Id, OriginalFileName));
                    return null;
                }

                // Set before the create request, so it stays true even if creation throws or the
                // server reports an existing patient.
                CreatedByThisCall = true;
                Patient resolvedPatient = null;
                // Creating a patient settles the match, so earlier review flags and evidence are
                // cleared.
                Image.PatientMatchNeedsReview = false;
                Image.PatientMatchReviewReason = null;
                Image.PatientMatchReviewEvidence = null;
                // PatientLastName and PatientFirstName must be non-null for Trim. A blank EMR id
                // is stored as null.
                var patient = new Patient
                {
                    Lastname = Image.PatientLastName.Trim(),
                    Firstname = Image.PatientFirstName.Trim(),
                    EMRId = string.IsNullOrWhiteSpace(Image.PatientEmrId) ? null : Image.PatientEmrId.Trim(),
                    Gender = Image.PatientGender,
                    DOB = Image.PatientDob
                };
                App.PostLiveTower(true, string.Format("Creating patient {0} {1}", patient.Firstname, patient.Lastname), false, false);

                string duplicateResponse = null;
                try
                {
                    // Re-checked right before the create because authorization or tenant may have
                    // changed since the match step.
                    if (!await Owner.ReauthorizeLocalQueueOperationAsync(Image, "generic-auto-save") || ResolveTenantId != CurrentPendingTrialTenantId)
                    {
                        PatientCreateFailure = AutoSaveAttemptResult.Pending(
                            "Image is retained for another account",
                            "stage=patient-create outcome=quarantined");
                        return null;
                    }
                    // A null result means the patient was created. Non-null text is treated below
                    // as the Guid of an already existing patient.
                    duplicateResponse = await Owner.AutoSavePatient(patient, PatientMintReason, GateMetrics);
                }
                catch (Exception ex)
                {
                    // Reached for exceptions from both the re-authorization and the create call.
                    NoteUnsavedPatientRetryError(UnsavedPatientRetryErrorStep.Create, ex);
                    App.PostLiveTower(false, string.Format("Failed to create patient {0} {1}", patient.Firstname, patient.Lastname), true, false);
                    PatientCreateFailure = AutoSaveAttemptResult.Failure(
                        "AutoSave: Failed to create patient",
                        string.Format("stage=patient-create-exception imageId={0} patient={1} {2} emrId={3} file={4} message={5}",
                            Image.Id,
                            patient.Firstname,
                            patient.Lastname,
                            string.IsNullOrWhiteSpace(patient.EMRId) ? "(none)" : patient.EMRId,
                            OriginalFileName,
                            ex.Message));
                    return null;
                }

                if (duplicateResponse == null)
                {
                    App.PostLiveTower(false, string.Format("Patient {0} {1} created", patient.Firstname, patient.Lastname), false, false);
                    // The 60 ms pause keeps the "created" message visible before the status is
                    // cleared.
                    await Task.Delay(60).ConfigureAwait(false);
                    App.PostLiveTower(false, "", false, false);

                    // The image takes the Id held by the same Patient object that was passed to
                    // AutoSavePatient.
                    Image.PatientId = patient.Id;
                    resolvedPatient = patient;
                }
                else
                {
                    try
                    {
                        if (!await Owner.ReauthorizeLocalQueueOperationAsync(Image, "generic-auto-save") || ResolveTenantId != CurrentPendingTrialTenantId)
                        {
                            PatientCreateFailure = AutoSaveAttemptResult.Pending(
                                "Image is retained for another account",
                                "stage=patient-existing-lookup outcome=quarantined");
                            return null;
                        }
                        // new Guid throws FormatException on text that is not a Guid. The catch
                        // below then records it as a lookup failure.
                        resolvedPatient = await Owner.GetPatient(new Guid(duplicateResponse), true);
                        App.PostLiveTower(false, "", false, false);

                        if (resolvedPatient == null)
                        {
                            PatientCreateFailure = AutoSaveAttemptResult.Failure(
                                "AutoSave: Existing patient not readable after duplicate insert",
                                string.Format("stage=patient-existing-lookup-null imageId={0} patient={1} {2} duplicateResponse={3} file={4}",
                                    Image.Id,
                                    patient.Firstname,
                                    patient.Lastname,
                                    duplicateResponse,
                                    OriginalFileName));
                            return null;
                        }

                        Image.PatientId = resolvedPatient.Id;
                    }
                    catch
                    {
                        // The caught exception is not included in the recorded details, unlike the
                        // create failure above.
                        PatientCreateFailure = AutoSaveAttemptResult.Failure(
                            "AutoSave: Failed to resolve existing patient after duplicate insert",
                            string.Format("stage=patient-existing-lookup-failed imageId={0} patient={1} {2} duplicateResponse={3} file={4}",
                                Image.Id,
                                patient.Firstname,
                                patient.Lastname,
                                duplicateResponse,
                                OriginalFileName));
                        return null;
                    }
                }

                // The resolved patient, either new or existing, is reported on the main view's
                // dispatcher before it is returned.
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Owner.OnAutoSavePatientResolved(resolvedPatient));
                return resolvedPatient;
            }
        }
    }
}
