/*
 * Takes a source file from the camera or a file picker and sends PRN files to form-data parsing
 * and every other file into the local capture queue. An image first needs a save claim. Before
 * staging, the current window content is validated, and a blocking result preserves the extract
 * for fixing and stops. Otherwise the file is copied to a temp source under a new attempt id and
 * staged with an ownership stamp, result payload, trial draft and DICOM metadata. The code reads
 * shared state from App (tenant status, queue manager, trial workflow) and from the protected
 * archive ownership.
 */
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Trial;
using albero;
using AlbeRo.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        #region CaptureCamImgAsync
        /// <summary>
        /// Opens the system camera UI in photo mode. A cancelled capture yields a null file and
        /// nothing else happens. A taken photo goes through the same claim-and-queue path as a
        /// picked image.
        /// </summary>
        public static async Task CaptureCamImgAsync(Windows.UI.Xaml.UIElement aUIContext)
        {
            CameraCaptureUI captureUI = new CameraCaptureUI();

            StorageFile photo = await captureUI.CaptureFileAsync(CameraCaptureUIMode.Photo);

            if (photo != null)
            {
                await HandleNewImgFileAsync(photo);
            }

            return;
        }
        #endregion CaptureCamImgAsync
        #region CaptureImagesAsync
        public static async Task CaptureImagesAsync()
        {
            FileOpenPicker filePicker = new FileOpenPicker();
            // Tenant statuses 1 and 2 get the image, PDF and DICOM extensions; under any other
            // status the picker offers only .prn files.
            if ((App.aTenantStatus == 1) // production
                  || (App.aTenantStatus == 2) // preprod
               )
            {
                filePicker.FileTypeFilter.Add(".jpg");
                filePicker.FileTypeFilter.Add(".jpeg");
                filePicker.FileTypeFilter.Add(".tif");
                filePicker.FileTypeFilter.Add(".tiff");
                filePicker.FileTypeFilter.Add(".pdf");
                filePicker.FileTypeFilter.Add(".png");
                filePicker.FileTypeFilter.Add(".bmp");
                filePicker.FileTypeFilter.Add(".dcm");
            }
            filePicker.FileTypeFilter.Add(".prn");

            StorageFile file = await filePicker.PickSingleFileAsync();

            if (file != null)
            {
                // The extension is upper-cased before comparing, so ".prn" and ".Prn" both reach
                // the PRN parser; every other picked type is handled as an image.
                if (file.FileType.ToUpper() == ".PRN")
                {
                    await ProcessNewPrnAsync(file);
                }
                else
                {
                    await HandleNewImgFileAsync(file);
                }
            }
        }
        #endregion CaptureImagesAsync
        #region HandleNewImgFileAsync
        /// <summary>
        /// Public entry point for image files: when no save claim can be obtained it returns
        /// quietly, with no log or note.
        /// </summary>
        public static async Task HandleNewImgFileAsync(StorageFile sourceImgFile, Dictionary<int, Dictionary<string, string>> ExtractedData = null)
        {
            SaveClaimHolder claim = await TryClaimFormSaveForCurrentCapturedAsync().ConfigureAwait(false);
            if (claim == null)
            {
                return;
            }

            await HandleNewImageFileForClaimAsync(sourceImgFile, claim, ExtractedData).ConfigureAwait(false);
        }

        private static async Task HandleNewImageFileForClaimAsync(StorageFile sourceImgFile, SaveClaimHolder claim, Dictionary<int, Dictionary<string, string>> ExtractedData)
        {
            // Picks the owner id for the timing trace: the claim's OwnerId first, then the current
            // archive owner; it stays null when both are blank.
            string attemptOwnerId = null;
            if (claim != null && !string.IsNullOrWhiteSpace(claim.OwnerId))
            {
                attemptOwnerId = claim.OwnerId;
            }
            else if (!string.IsNullOrWhiteSpace(ArchiveUploadClient.ProtectedArchiveOwnership.CurrentOwnerId))
            {
                attemptOwnerId = ArchiveUploadClient.ProtectedArchiveOwnership.CurrentOwnerId;
            }

            // The attempt id is recorded as "pending" because the real id is generated later, only
            // once a save claim for the queue is known.
            var clientAttemptStopwatch = LocalTimingTraceLog.StartOperation(
                    "ClientCaptureOCR.AttemptTotal",
                    new Dictionary<string, string>
                    {
                        { "attemptId", "pending" },
                        { "ownerId", attemptOwnerId },
                        { "sourceName", sourceImgFile == null ? "(null)" : sourceImgFile.Name },
                        { "processingPathUsed", "HandleNewImgFileAsync" }
                    });
            string localQueueTempRootPath = null;
            string localQueueAttemptId = null;
            LocalQueueOwnershipStamp localQueueOwnershipStamp = null;
            try
            {
                // Copies the current ownership stamp field by field into a queue stamp. If reading
                // it throws, the error is only logged and the stamp stays null, so capture still
                // continues.
                if (ArchiveUploadClient.ProtectedArchiveOwnership.TryGetCurrentOwnershipStamp(out var fileOwnershipStamp))
                {
                    localQueueOwnershipStamp = new LocalQueueOwnershipStamp
                    {
                        OwnerId = fileOwnershipStamp.OwnerId,
                        OwnerPrefixShort = fileOwnershipStamp.OwnerPrefixShort,
                        SourceApp = fileOwnershipStamp.SourceApp,
                        DeviceId = fileOwnershipStamp.DeviceId,
                        TenantStatus = fileOwnershipStamp.TenantStatus,
                        CreatedUtcTicks = fileOwnershipStamp.CreatedUtcTicks,
                        PolicyVersion = fileOwnershipStamp.PolicyVersion
                    };
                }
            }
            catch (Exception exAttemptOwnership)
            {
                Debug.WriteLine(exAttemptOwnership.ToString());
            }

            var trialWorkflowState = App.CurrentClinicTrialWorkflowState;
                // The trial subject flow counts as active only when the mode matches
                // ModeTrialSubject ignoring case and the selection is confirmed as exactly true.
                bool isTrialSubjectFlowActive = trialWorkflowState != null
                    && string.Equals(trialWorkflowState.CurrentMode, ClinicTrialWorkflowState.ModeTrialSubject, StringComparison.OrdinalIgnoreCase)
                    && trialWorkflowState.IsSelectionConfirmed == true;
                // The pending draft is requested only while the flow is active; otherwise it is
                // null, and no trial data or fallback claim comes from it.
                TrialSubjectDraft trialSubjectDraft = isTrialSubjectFlowActive ? App.TryConsumePendingTrialSubjectDraft() : null;
                try
                {
                    // The validation gate runs only when a queue manager and window content exist;
                    // without them the code goes straight to staging.
                    if (App.LocalQueueManager != null && Windows.UI.Xaml.Window.Current != null && Windows.UI.Xaml.Window.Current.Content != null)
                    {
                        var validation = await AlbeRo.AppContentExtractValidation.GetValidatedContentExtractAsync(
                            Windows.UI.Xaml.Window.Current.Content,
                            clearAfterRead: false,
                            displayName: "Validating before local queue...");
                        // On a blocking result the package is serialized (null when there is no
                        // package) and saved under a hint. The hint is the trimmed FormID, or
                        // "HandleNewImgFileAsync:" plus the file name, then "_blocked" is
                        // appended; a FormID of " F12 " gives "F12_blocked". Nothing is staged
                        // after this.
                        if (AlbeRo.AppContentExtractValidation.ShouldBlockArchiveUpload(validation))
                        {
                            string packageJson = validation?.Package == null
                                ? null
                                : Newtonsoft.Json.JsonConvert.SerializeObject(
                                    validation.Package,
                                    AlbeRo.UpdateFormDataMgr.CreateJsonSerializerSettings());
                            string entryHint = validation?.Package == null
                                ? ("HandleNewImgFileAsync:" + sourceImgFile.Name)
                                : (string.IsNullOrWhiteSpace(validation.Package.FormID) ? ("HandleNewImgFileAsync:" + sourceImgFile.Name) : validation.Package.FormID.Trim());
                            await AlbeRo.AppContentExtractValidation.PreserveExtractDataForFix(packageJson, entryHint + "_blocked");
                            return;
                        }
                    }
                }
                catch (Exception exValidationGate)
                {
                    // Any exception from validation is only logged, so a failing validator does
                    // not stop the file from being staged.
                    Debug.WriteLine(exValidationGate.ToString());
                }

                // The passed-in claim wins; the draft's own SaveClaim is used only when no claim
                // was given.
                var saveClaimHolderForQueue = claim ?? trialSubjectDraft?.SaveClaim;
                if (saveClaimHolderForQueue != null)
                {
                    var localQueueStampSnapshot = trialSubjectDraft?.CreateLocalQueueStampSnapshot();
                    // When the draft yields a stamp snapshot, that snapshot replaces the
                    // archive-ownership stamp, and the draft is rebuilt for the queue so both
                    // carry the same stamp.
                    if (localQueueStampSnapshot != null)
                    {
                        trialSubjectDraft = TrialSubjectDraft.CreateForQueue(trialSubjectDraft, localQueueStampSnapshot);
                        localQueueOwnershipStamp = localQueueStampSnapshot;
                    }
                    else if (localQueueOwnershipStamp == null)
                    {
                        localQueueOwnershipStamp = trialSubjectDraft?.CreateLocalQueueStampSnapshot();
                    }

                    // Format "N" gives 32 hex digits with no hyphens. The same id names the temp
                    // copy and the staged attempt, which ties the two together.
                    localQueueAttemptId = Guid.NewGuid().ToString("N");
                    // The temp source handle is disposed once staging has been awaited. Its root
                    // path is kept in a local before the path check, so it is recorded even when
                    // nothing is staged.
                    using (var localCaptureTempSourceHandle = await LocalQueueHelpers.CreateTempSourceHandleFromFileAsync(sourceImgFile, localQueueAttemptId, "capture-source"))
                    {
                        localQueueTempRootPath = localCaptureTempSourceHandle.TempRootPath;
                        // An empty source path after copying means the attempt is silently
                        // skipped, with no staging and no note.
                        if (!string.IsNullOrWhiteSpace(localCaptureTempSourceHandle.SourceFilePath))
                        {
                            await App.LocalQueueManager.StageCaptureAttemptAsync(
                                localCaptureTempSourceHandle.SourceFilePath,
                                saveClaimHolderForQueue,
                                localQueueAttemptId,
                                LocalQueueHelpers.BuildClientResultPayloadJson(saveClaimHolderForQueue?.LatestPreview, saveClaimHolderForQueue),
                                localCaptureTempSourceHandle.TempRootPath,
                                trialSubjectDraft,
                                localQueueOwnershipStamp,
                                LocalQueueHelpers.BuildLocalQueueDicomMetadataJson(trialSubjectDraft));
                        }
                    }
                }
                else
                {
                    // With no claim from either source, the skip is logged and a persistent note
                    // is recorded, carrying ExtractedData, which this path uses only here.
                    Debug.WriteLine("ArchivePreFail:HandleNewImageFileForClaimAsync:missing-save-claim file=" + (sourceImgFile == null ? "(null)" : sourceImgFile.Name));
                    StorageMgr.ArchiveDebugTailCapture.RecordPersistentNote(
                        "ArchivePreFail",
                        "HandleNewImageFileForClaimAsync",
                        "missing-save-claim",
                        "missing-save-claim",
                        ExtractedData);
                }
        }
        #endregion HandleNewImgFileAsync
        #region ProcessNewPrnAsync
        /// <summary>
        /// Reads the whole PRN file in one load sized by the stream length. The text is decoded
        /// with the DataReader's default UTF-8 encoding and passed to the form-data parser under a
        /// timing trace.
        /// </summary>
        public static async Task ProcessNewPrnAsync(StorageFile prnDataFile)
        {
            try
            {
                using (var dataInputStream = await prnDataFile.OpenReadAsync())
                using (var dataReader = new DataReader(dataInputStream))
                {
                    uint numBytesInData = (uint)dataInputStream.Size;
                    await dataReader.LoadAsync(numBytesInData);
                    var prnText = dataReader.ReadString(numBytesInData);
                    // The trace records the file name and the text length in characters, formatted
                    // with the invariant culture so the number looks the same on every locale.
                    await LocalTimingTraceLog.TimeOperationAsync(
                        "ClientCaptureOCR.ZplParse",
                        () => DataMgr.PRNDataToFormDataItemsAsync(prnText),
                        new Dictionary<string, string>
                        {
                            { "sourceName", prnDataFile == null ? "(null)" : prnDataFile.Name },
                            { "sourceLength", (prnText == null ? 0 : prnText.Length).ToString(CultureInfo.InvariantCulture) }
                        });
                }
            }
            catch (Exception exInfo)
            {
                // Any failure while opening, reading or parsing is shown to the user as a dialog
                // with the full exception text, and the method then completes normally.
                await new Windows.UI.Popups.MessageDialog(exInfo.ToString(), "ProcessNewPrnAsync error").ShowAsync();
            }
            return;
        }
        #endregion ProcessNewPrnAsync
        #region Helper Classes
        /// <summary>
        /// Carries the result of claiming a form save. LatestPreview feeds the client result
        /// payload when staging, and OwnerId is preferred for tagging the timing trace.
        /// </summary>
        private sealed class SaveClaimHolder
        {
            public FormDataPackageV1 LatestPreview;
            public string ClaimToken;
            public string OwnerId;
            public string StorageMode;
            public string SourceProfile;
            public string VersionToken;
            public TrialSubjectProvenanceSnapshot TrialProvenance;
        }

        /// <summary>
        /// Reports the outcome of stopping retained DICOM work. Completed leaves both flags false
        /// and the message null, Pending sets only IsPending, and Failed sets only HasFailure; each
        /// of the last two carries a status message.
        /// </summary>
        private sealed class RetainedDicomStopResult
        {
            public static RetainedDicomStopResult Completed()
            {
                return new RetainedDicomStopResult();
            }

            public static RetainedDicomStopResult Pending(string statusMessage)
            {
                return new RetainedDicomStopResult
                {
                    IsPending = true,
                    StatusMessage = statusMessage
                };
            }

            public static RetainedDicomStopResult Failed(string statusMessage)
            {
                return new RetainedDicomStopResult
                {
                    HasFailure = true,
                    StatusMessage = statusMessage
                };
            }

            public bool HasFailure { get; set; }
            public bool IsPending { get; set; }
            public string StatusMessage { get; set; }
        }
        #endregion Helper Classes
    }
}
