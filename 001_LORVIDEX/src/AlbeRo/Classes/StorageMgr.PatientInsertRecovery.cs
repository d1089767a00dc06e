/*
 * Handles three jobs for the storage manager: posting one coalesced error-log batch to the cloud,
 * staging and queuing captured images for trial-kit export, and recovering an image whose insert
 * failed because its patient record is gone. Error-log posting reports back whether draining may
 * continue and re-arms the shared post timer either way. The private queue method copies the local
 * HD image into an edc/staging folder and passes the copy to the public one, which wraps it in a
 * one-entry batch for TrialKitService. Recovery follows an exact patient merge, rewrites the
 * image's patient and review fields, restamps its serialized file and retries the insert,
 * returning the file the caller should keep.
 */
using Windows.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using AlbeRo.Entities;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Edc;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Returns true after a successful post so the caller may drain further batches, and false
        /// once a post fails.
        /// </summary>
        private static async Task<bool> DrainSerializedErrorLogPostBatchAsync(ErrorLogPostBatch batch)
        {
            bool hasMorePostableErrorLogs;
            // The batch's post description becomes the error's Desc, so the coalesced occurrence
            // details travel with the single cloud error.
            IAError error = new IAError
            {
                Category = batch.Category,
                Exception = batch.Exception,
                Desc = batch.DescriptionForPost,
                Tracefile = batch.Tracefile
            };

            try
            {
                await ApiService.Instance.InsertErrorLogAsync(error).ConfigureAwait(false);
                hasMorePostableErrorLogs = true;
            }
            catch (Exception postEx)
            {
                // Records the failed batch on the shared coalescer with the current UTC time.
                sErrorLogPostCoalescer.RecordPostFailure(batch, DateTimeOffset.UtcNow);
                string diagnostic = $"Cloud error logging failed for a coalesced batch representing {batch.Count} occurrence(s).";
                // HTTP status and response body are appended only for API failures; a null
                // response body is written as empty text.
                if (postEx is ApiRequestException apiEx)
                    diagnostic += $" httpStatus={(int)apiEx.StatusCode} response={apiEx.ResponseContent ?? string.Empty}";

                await App.AppendSupportDiagnosticAsync("WriteToErrorLogAsync", diagnostic, postEx).ConfigureAwait(false);
                hasMorePostableErrorLogs = false;
            }
            finally
            {
                // Runs on success, on failure and if the diagnostic write throws, so a post
                // attempt never leaves the timer unarmed.
                ArmErrorLogPostTimer();
            }

            return hasMorePostableErrorLogs;
        }

        /// <summary>
        /// Expects the file to already exist under exportedFileName in folder. Returns silently
        /// when trial kit is off, any argument is missing, or the patient's EMR id does not match
        /// the preset trial subject. Queue errors are logged and not rethrown.
        /// </summary>
        public async Task TryQueueTrialKitPushAsync(Entities.Img img, Entities.Patient patient, StorageFolder folder, string exportedFileName, bool explicitResend = false)
        {
            if (!App.aTrialKitEnabled || img == null || patient == null || string.IsNullOrWhiteSpace(patient.EMRId) || folder == null || string.IsNullOrWhiteSpace(exportedFileName))
                return;
            if (App.aTrialSubjectPreset == null || !App.aTrialSubjectPreset.MatchesCode(patient.EMRId))
                return;

            try
            {
                string deviceName = img.DeviceName;
                // Falls back to the device list by DeviceId; if no device matches, the entry
                // carries a null device name.
                if (string.IsNullOrWhiteSpace(deviceName))
                {
                    Entities.Device device = Devices.FirstOrDefault(d => d.Id == img.DeviceId);
                    deviceName = device == null ? null : device.Name;
                }

                List<TrialKitExportEntry> batch = new List<TrialKitExportEntry>
                {
                    new TrialKitExportEntry
                    {
                        EmrId = patient.EMRId,
                        ImageId = img.Id,
                        Folder = folder,
                        FileName = exportedFileName,
                        ExplicitResend = explicitResend,
                        DeviceName = deviceName,
                        CaptureDateUtc = img.CaptureDate <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(img.CaptureDate).UtcDateTime
                    }
                };
                await TrialKitService.QueueForDrainAsync(batch, "capture");
            }
            catch (Exception ex)
            {
                // Diagnose classifies the failure, and its Owner is logged as fixOwner to show who
                // has to act on it.
                TrialKitDiagnosis diagnosis = TrialKitService.Diagnose(ex);
                App.LogTelemetry("TrialKitSync single-image queue threw", ex, new Dictionary<string, string>
                {
                    ["emrId"] = patient.EMRId,
                    ["fileName"] = exportedFileName,
                    ["fixOwner"] = diagnosis.Owner.ToString()
                });
            }
        }

        /// <summary>
        /// Repeats the public method's eligibility checks so ineligible images are never copied to
        /// staging. Any staging failure is logged and swallowed.
        /// </summary>
        private async Task QueueTrialKitPushAsync(Entities.Img img, Entities.Patient patient, bool explicitResend = false)
        {
            if (!App.aTrialKitEnabled || img == null || patient == null || string.IsNullOrWhiteSpace(patient.EMRId))
                return;
            if (App.aTrialSubjectPreset == null || !App.aTrialSubjectPreset.MatchesCode(patient.EMRId))
                return;

            try
            {
                StorageFile localFile = await StorageFile.GetFileFromPathAsync(await GetLocalHDImgPathAsync(img, false));
                // OpenIfExists lets every call reuse the same edc and staging folders instead of
                // failing on the second image.
                StorageFolder edcFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("edc", CreationCollisionOption.OpenIfExists);
                StorageFolder stagingFolder = await edcFolder.CreateFolderAsync("staging", CreationCollisionOption.OpenIfExists);
                string exportedFileName = BuildExportFileName(img, patient, null);
                // GenerateUniqueName may rename the copy when the export name is taken, which is
                // why copiedFile.Name is passed on rather than exportedFileName.
                StorageFile copiedFile = await localFile.CopyAsync(stagingFolder, exportedFileName, NameCollisionOption.GenerateUniqueName);
                await TryQueueTrialKitPushAsync(img, patient, stagingFolder, copiedFile.Name, explicitResend);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("TrialKitSync local staging failed", ex, new Dictionary<string, string>
                {
                    ["emrId"] = patient.EMRId,
                    ["imageId"] = img.Id.ToString("D")
                });
            }
        }

        /// <summary>
        /// The outcome starts out holding the original serialized file with no successful insert.
        /// terminalUnauthorized supplies the HTTP status and telemetry exception only when no merge
        /// destination is found.
        /// </summary>
        private async Task<PatientMergeInsertRecoveryOutcome> RecoverPatientAfterPermanentInsertFailureAsync(
            Entities.Img img,
            StorageFile serializedFile,
            ApiRequestException terminalUnauthorized)
        {
            PatientMergeInsertRecoveryOutcome outcome = new PatientMergeInsertRecoveryOutcome
            {
                SerializedFile = serializedFile
            };

            Guid originalPatientId = img.PatientId;

            // Marks the attempt and the original patient before resolving. The resolved id is
            // reset here and set only when a destination is found.
            img.PatientReferenceRecoveryAttempted = true;
            img.PatientReferenceRecoveryOriginalPatientId = originalPatientId;
            img.PatientReferenceRecoveryResolvedPatientId = Guid.Empty;

            ExactPatientMergeResolution resolution = null;
            // A resolution exception is written to diagnostics and leaves resolution null, which
            // sends the image down the review path below.
            try
            {
                resolution = await PatientMergeResolutionService.Instance
                    .TryResolveExactAsync(originalPatientId)
                    .ConfigureAwait(false);
            }
            catch (Exception resolutionEx)
            {
                await App.AppendSupportDiagnosticAsync(
                    "PatientMergeResolution",
                    "Exact patient-merge resolution failed; the image will remain visible for review.",
                    resolutionEx).ConfigureAwait(false);
            }

            // An empty destination id counts as not found.
            if (resolution != null && resolution.DestinationPatientId != Guid.Empty)
            {
                // The patient is switched and the review flags cleared before restamping, so the
                // restamped file carries the destination patient.
                img.PatientId = resolution.DestinationPatientId;
                img.PatientReferenceRecoveryResolvedPatientId = resolution.DestinationPatientId;
                img.PatientMatchNeedsReview = false;
                img.PatientMatchReviewReason = null;
                img.PatientMatchReviewEvidence = null;

                StorageFile restamped = await RestampUploadingImageStampAfterPatientMergeAsync(img);
                if (restamped == null)
                {
                    // Only PatientId is reverted; ResolvedPatientId still records the destination,
                    // and the outcome keeps the original serialized file.
                    img.PatientId = originalPatientId;
                    img.PatientMatchNeedsReview = true;
                    img.PatientMatchReviewReason = "The surviving patient was found, but this computer could not safely update the queued image. The image remains safe and needs attention.";
                    img.PatientMatchReviewEvidence = $"outcome=restamp-failed sourcePatientId={originalPatientId} destinationPatientId={resolution.DestinationPatientId} evidence={resolution.EvidenceSource ?? "exact-merge"}";
                    App.LogTelemetry("PatientMergeRecoveryParked", null, new Dictionary<string, string>
                    {
                        ["imageId"] = img.Id.ToString("D"),
                        ["sourcePatientId"] = originalPatientId.ToString("D"),
                        ["destinationPatientId"] = resolution.DestinationPatientId.ToString("D"),
                        ["reason"] = "restamp-failed"
                    });
                    return outcome;
                }

                // From here on, the restamped file replaces the original as the file the caller
                // should keep.
                outcome.SerializedFile = restamped;

                try
                {
                    await ApiService.Instance.InsertImgAsync(img).ConfigureAwait(false);
                    outcome.InsertSucceeded = true;
                    App.LogTelemetry("PatientMergeRecoverySucceeded", null, new Dictionary<string, string>
                    {
                        ["imageId"] = img.Id.ToString("D"),
                        ["sourcePatientId"] = originalPatientId.ToString("D"),
                        ["destinationPatientId"] = resolution.DestinationPatientId.ToString("D"),
                        ["evidenceSource"] = resolution.EvidenceSource ?? "exact-merge",
                        ["chainLength"] = resolution.ChainLength.ToString()
                    });
                    return outcome;
                }
                catch (Exception retryEx)
                {
                    // PatientId stays on the destination patient here, unlike the restamp-failed
                    // branch; only the review fields change.
                    img.PatientMatchNeedsReview = true;
                    img.PatientMatchReviewReason = "The surviving patient was found, but the server still could not save this image. The image remains safe on this computer and needs attention.";
                    img.PatientMatchReviewEvidence = $"outcome=retry-failed sourcePatientId={originalPatientId} destinationPatientId={resolution.DestinationPatientId} evidence={resolution.EvidenceSource ?? "exact-merge"} message={retryEx.Message}";
                    // Restamps again so the stored file carries the review state; if that fails,
                    // the first restamped file remains in the outcome.
                    StorageFile parked = await RestampUploadingImageStampAfterPatientMergeAsync(img);
                    if (parked != null)
                        outcome.SerializedFile = parked;
                    App.LogTelemetry("PatientMergeRecoveryParked", retryEx, new Dictionary<string, string>
                    {
                        ["imageId"] = img.Id.ToString("D"),
                        ["sourcePatientId"] = originalPatientId.ToString("D"),
                        ["destinationPatientId"] = resolution.DestinationPatientId.ToString("D"),
                        ["reason"] = "retry-failed"
                    });
                    return outcome;
                }
            }

            // Reached when resolution threw, returned null, or gave an empty destination; the
            // evidence records the HTTP status of the original failure.
            img.PatientMatchNeedsReview = true;
            img.PatientMatchReviewReason = "This image's patient record is no longer available. The image is safe on this computer, but the exact surviving patient could not be proven automatically. Choose the patient before saving.";
            img.PatientMatchReviewEvidence = $"outcome=exact-merge-not-found sourcePatientId={originalPatientId} httpStatus={(int)terminalUnauthorized.StatusCode}";
            App.LogTelemetry("PatientMergeRecoveryParked", terminalUnauthorized, new Dictionary<string, string>
            {
                ["imageId"] = img.Id.ToString("D"),
                ["sourcePatientId"] = originalPatientId.ToString("D"),
                ["reason"] = "exact-merge-not-found"
            });

            // InsertSucceeded is still false here, and the serialized file is the one passed in.
            return outcome;
        }
    }
}
