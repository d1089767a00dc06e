using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;
using Windows.Foundation;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The files of one image handled together: the image and the versions of it kept in the inbox.</summary>
    public sealed class ImgSet
    {
        public Img Img { get; set; }
        public List<ImgFileVersion> Versions { get; } = new List<ImgFileVersion>();
    }

    /// <summary>
    /// The upload resume's handling of one Uploading record (its transfers, then upload and/or insert) and its support-log lines.
    /// </summary>
    public partial class StorageMgr
    {
        /// <summary>
        /// Drives one Uploading record: left alone while a transfer of it runs; a record waiting for review or already an
        /// unassigned cloud record goes back to Unsaved; a record whose files are all up is inserted (an unassigned one is
        /// left to the caller); otherwise its files are uploaded and it is inserted. An insert error is kept in the trace.
        /// </summary>
        private async Task<UploadingRecordStep> DriveUploadingRecordAsync(StorageFile record, Img img, List<UploadOperation> backgroundUploads,
            string consumer, UploadingDriveTrace trace)
        {
            if (IsUploadInFlight(img.Id))
            {
                return UploadingRecordStep.SkippedInFlight;
            }
            if (IsUploadingRecordBusy(img, backgroundUploads))
            {
                return UploadingRecordStep.SkippedUploadRunning;
            }
            if (img.PatientReferenceRecoveryAttempted && img.PatientMatchNeedsReview)
            {
                await TryReturnUploadingImageToUnsavedAsync(img.Id, UploadingResumePolicy.UnsavedTileReason(UploadingResumePolicy.Route.Review, true));
                return UploadingRecordStep.MovedToReview;
            }
            if (UploadingResumePolicy.IsCloudUnassignedWithPatient(img.UnassignedAutoSaveCloudRecordCreated, !img.IsUnassigned()))
            {
                await TryReturnUploadingImageToUnsavedAsync(img.Id, UploadingResumePolicy.UnsavedTileReason(UploadingResumePolicy.Route.CloudUnassigned, true));
                return UploadingRecordStep.MovedCloudUnassigned;
            }

            if (ClassifyUploadingRecordBlobs(img, backgroundUploads) == UploadingResumePolicy.BlobState.AllExpectedCompleted)
            {
                if (img.IsUnassigned())
                {
                    return UploadingRecordStep.UnassignedBlobsCompleted;
                }
                try
                {
                    await ApiService.Instance.InsertImgAsync(img);
                    img.CloudInsertCommitted = true;
                    await ClearSerializedImage(img, record, consumer);
                }
                catch (Exception ex)
                {
                    trace.InsertError = ex;
                }
                return UploadingRecordStep.InsertOnly;
            }

            await UploadThenInsertNewImgAsync(img, record, !img.IsUnassigned());
            return UploadingRecordStep.UploadThenInsert;
        }

        /// <summary>The background uploads of this image: those whose destination blob is named by its id.</summary>
        private static IEnumerable<UploadOperation> GetImgUploadOperations(IEnumerable<UploadOperation> backgroundUploads, Img img)
        {
            string id = img.Id.ToString("D");
            foreach (UploadOperation operation in backgroundUploads ?? Enumerable.Empty<UploadOperation>())
            {
                string path;
                try
                {
                    path = operation.RequestedUri?.AbsolutePath ?? string.Empty;
                }
                catch (Exception)
                {
                    continue;
                }
                if (path.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return operation;
                }
            }
        }

        /// <summary>What Core's resume policy needs of each operation: its source file's name and how its transfer ended.</summary>
        private static List<UploadingResumePolicy.UploadOperationSnapshot> SnapshotUploadOperations(IEnumerable<UploadOperation> operations)
        {
            var snapshots = new List<UploadingResumePolicy.UploadOperationSnapshot>();
            foreach (UploadOperation operation in operations)
            {
                try
                {
                    uint? httpStatus = operation.GetResponseInformation()?.StatusCode;
                    snapshots.Add(new UploadingResumePolicy.UploadOperationSnapshot(
                        operation.SourceFile?.Name,
                        UploadingResumePolicy.ClassifyTransfer(ToCoreTransferStatus(operation.Progress.Status), httpStatus)));
                }
                catch (Exception)
                {
                    // an unreadable operation counts as none
                }
            }
            return snapshots;
        }

        private static UploadingResumePolicy.TransferStatus ToCoreTransferStatus(BackgroundTransferStatus status)
        {
            switch (status)
            {
                case BackgroundTransferStatus.Idle: return UploadingResumePolicy.TransferStatus.Idle;
                case BackgroundTransferStatus.Running: return UploadingResumePolicy.TransferStatus.Running;
                case BackgroundTransferStatus.PausedByApplication:
                case BackgroundTransferStatus.PausedCostedNetwork:
                case BackgroundTransferStatus.PausedNoNetwork:
                case BackgroundTransferStatus.PausedSystemPolicy:
                case BackgroundTransferStatus.PausedRecoverableWebErrorStatus:
                    return UploadingResumePolicy.TransferStatus.Paused;
                case BackgroundTransferStatus.Completed: return UploadingResumePolicy.TransferStatus.Completed;
                case BackgroundTransferStatus.Canceled: return UploadingResumePolicy.TransferStatus.Canceled;
                case BackgroundTransferStatus.Error: return UploadingResumePolicy.TransferStatus.Error;
                default: return UploadingResumePolicy.TransferStatus.Unknown;
            }
        }

        // ---------------- support-log lines ----------------

        private static Task AppendUploadingResumeLineAsync(Guid imageId, string stage, string detail)
        {
            return App.AppendSupportDiagnosticAsync("UploadingResume", $"stage={stage} imageId={imageId:D} {detail}".TrimEnd());
        }

        private static string DescribeTransfers(UploadingTransferView transfers)
        {
            return transfers == null ? "transfers=none"
                : $"verdict={transfers.Verdict} operations={transfers.Operations} statuses={transfers.Statuses} bytes={transfers.BytesSent}/{transfers.TotalBytes}";
        }

        private static Task AppendUploadingResumeCostedAsync(Guid imageId, bool stalledTransfers)
        {
            return AppendUploadingResumeLineAsync(imageId, "held-costed-network", "stalledTransfers=" + stalledTransfers);
        }

        private static Task AppendUploadingRecordBusyAsync(Guid imageId, StorageFile record, UploadingTransferView transfers, DateTimeOffset nowUtc)
        {
            return AppendUploadingResumeLineAsync(imageId, "record-busy",
                $"ageMinutes={UploadingResumePolicy.WholeMinutes(record?.DateCreated ?? nowUtc, nowUtc)} {DescribeTransfers(transfers)}");
        }

        private static Task AppendUploadsFinishedBeforeInsertAsync(Guid imageId, bool unassigned, bool isRetrying, ulong bytesSent)
        {
            return AppendUploadingResumeLineAsync(imageId, "uploads-finished-before-insert", $"unassigned={unassigned} retrying={isRetrying} bytesSent={bytesSent}");
        }

        private static Task AppendUploadingResumeDecisionAsync(Guid imageId, StorageFile record, string decision, UploadingTransferView transfers, DateTimeOffset quietSince, DateTimeOffset nowUtc)
        {
            return AppendUploadingResumeLineAsync(imageId, "decision",
                $"decision={decision} quietMinutes={UploadingResumePolicy.WholeMinutes(quietSince, nowUtc)} ageMinutes={UploadingResumePolicy.WholeMinutes(record?.DateCreated ?? nowUtc, nowUtc)} {DescribeTransfers(transfers)}");
        }

        private static Task AppendUploadingResumeSupportLineAsync(Guid imageId, UploadingResumePolicy.Route route, bool hdFilePresent, string unsavedStamp, StorageFile record, DateTimeOffset decidedUtc)
        {
            return AppendUploadingResumeLineAsync(imageId, "left-in-uploading",
                $"route={UploadingResumePolicy.RouteName(route)} hdFilePresent={hdFilePresent} unsavedStamp={unsavedStamp} ageMinutes={UploadingResumePolicy.WholeMinutes(record?.DateCreated ?? decidedUtc, decidedUtc)}");
        }

        /// <summary>One background upload in a support line: its status, bytes and destination.</summary>
        private static string BuildBackgroundUploadDiagnostic(UploadOperation upload, int index)
        {
            try
            {
                BackgroundUploadProgress progress = upload.Progress;
                return $"backgroundUpload{index}Status={progress.Status} backgroundUpload{index}Bytes={progress.BytesSent}/{progress.TotalBytesToSend} "
                    + $"backgroundUpload{index}Blob={System.IO.Path.GetFileName(upload.RequestedUri?.AbsolutePath ?? string.Empty)}";
            }
            catch (Exception ex)
            {
                return $"backgroundUpload{index}ErrorType={ex.GetType().Name}";
            }
        }

        /// <summary>A background upload re-attached at start has ended: its progress is noted and its outcome logged.</summary>
        private static void UploadCompletedHandler(IAsyncOperationWithProgress<UploadOperation, UploadOperation> operation, AsyncStatus status)
        {
            NoteUploadProgress();
            string blob = string.Empty;
            try
            {
                blob = System.IO.Path.GetFileName(operation.GetResults()?.RequestedUri?.AbsolutePath ?? string.Empty);
            }
            catch (Exception)
            {
                // a failed or cancelled operation has no results
            }
            App.LogTelemetry("BackgroundUploadEnded", null, new Dictionary<string, string>
            {
                { "status", status.ToString() },
                { "blob", blob },
            });
        }
    }
}
