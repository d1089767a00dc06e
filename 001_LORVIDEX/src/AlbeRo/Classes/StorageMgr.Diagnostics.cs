/*
 * Handles export and diagnostic work for images and sessions. An image's XML goes to its device's
 * export folder or, failing that, to the export root. Incoming files are copied into an associated
 * export folder. Overlong patient fields are cut down, with each distinct name combination
 * reported only once through a shared static set. Due error-log post batches are drained under a
 * running flag that is reset and the timer re-armed afterwards, and background uploads are
 * summarized or reattached to a completion handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.UI.Core;
using AlbeRo.Entities;
using LORVIDEX.Core;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Patients;
using Microsoft.Data.Sqlite;
using Windows.Foundation;
using Windows.Networking.BackgroundTransfer;
using Windows.UI.Xaml;
using Windows.Graphics.Imaging;
using Windows.UI.Notifications;

namespace AlbeRo.Classes;

public partial class StorageMgr
{
    /// <summary>
    /// If neither the device folder nor the export root can be resolved, the XML write is skipped
    /// silently rather than failing.
    /// </summary>
    private async Task AutoSave(Img img, Patient patient)
    {
        StorageFolder? dev = await GetDeviceExportFolder(img.DeviceId);
        if (dev != null)
        {
            await WriteXMLFile(dev, img, patient);
        }
    }
    /// <summary>
    /// This uses CopyAsync, so the incoming file itself stays in the import folder.
    /// </summary>
    private async Task MoveExportedFileToProtectedAssociatedFolder(StorageFolder importFolder, StorageFile incomingFile)
    {
        // resolve target export folder
        StorageFolder? exportFolder = ConfigService.GetAssociatedExportFolder(importFolder);

        // With no associated folder, the export root is used, and a DirectoryNotFoundException is
        // thrown only when that is missing too.
        if (exportFolder == null)
        {
            var rootFolder = await ConfigService.GetExportRootFolder(false);
            if (rootFolder == null)
            {
                throw new DirectoryNotFoundException("No Export Root Folder set");
            }

            exportFolder = rootFolder;
        }

        string desiredFilename = incomingFile.Name;
        // GenerateUniqueName gives a clashing copy a new name instead of overwriting or failing.
        await incomingFile.CopyAsync(exportFolder, desiredFilename, NameCollisionOption.GenerateUniqueName);
    }

    /// <summary>
    /// Mutates the image's patient fields in place and keeps the original values in locals, so
    /// reports show the untruncated text.
    /// </summary>
    private static async Task LogPatientFieldLimitDiagnosticsAsync(Img img, string? originalFileName)
    {
        var firstName = img.PatientFirstName;
        var lastName = img.PatientLastName;
        var emrId = img.PatientEmrId;

        var fieldsNeedingTruncation = new List<string>();
        if (PatientFieldLimits.IsTooLong(lastName))
        {
            img.PatientLastName = PatientFieldLimits.Fit(lastName);
            // Records the trimmed length of the original value, for example a 63-character last
            // name adds "lastname:63".
            fieldsNeedingTruncation.Add("lastname:" + lastName.Trim().Length);
        }
        if (PatientFieldLimits.IsTooLong(firstName))
        {
            img.PatientFirstName = PatientFieldLimits.Fit(firstName);
            fieldsNeedingTruncation.Add("firstname:" + firstName.Trim().Length);
        }
        if (PatientFieldLimits.IsTooLong(emrId))
        {
            img.PatientEmrId = PatientFieldLimits.Fit(emrId);
            fieldsNeedingTruncation.Add("emrid:" + emrId.Trim().Length);
        }

        // Nothing was too long, so no telemetry or logging happens at all.
        if (fieldsNeedingTruncation.Count == 0)
        {
            return;
        }

        var fields = string.Join(",", fieldsNeedingTruncation);
        // The empty catch swallows any telemetry or logging failure, so the image keeps its
        // truncated fields either way.
        try
        {
            var telemetryKey = "PatientFieldShortened";
            App.LogTelemetry(
                telemetryKey,
                null,
                new Dictionary<string, string>
                {
                    { "imageId", img.Id.ToString() },
                    { "file", originalFileName ?? string.Empty },
                    { "fields", fields },
                    { "firstName", firstName ?? string.Empty },
                    { "lastName", lastName ?? string.Empty },
                    { "emrId", emrId ?? string.Empty }
                },
                null);

            bool firstReport;
            // The set is static and shared across concurrent saves, hence the lock. Telemetry
            // above is sent on every call, but the banner and error log below fire only the first
            // time a combination is seen.
            lock (sPatientFieldShortenedReported)
            {
                // The unit-separator character keeps field boundaries distinct, so "Ann"+"a" and
                // "An"+"na" do not produce the same key.
                var combinedKey = lastName + '\u001F' + firstName + '\u001F' + emrId;
                firstReport = sPatientFieldShortenedReported.Add(combinedKey);
            }
            if (!firstReport)
            {
                return;
            }

            App.PostLiveTower(false, "Patient name shortened to 50 characters to fit Unified", true, false);
            await Utils.WriteErrorLogAsync(
                "AutoSave",
                $"stage=patient-field-shortened imageId={img.Id} fields={fields} patient={firstName} {lastName} emrId={(string.IsNullOrWhiteSpace(emrId) ? "(none)" : emrId)} file={originalFileName}",
                "AutoSave: patient field shortened to fit Unified (50 characters)").ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Batches are drained one after another in the order TakeDue yields them. The finally block
    /// clears the running flag and re-arms the timer even if a drain throws, so later flushes are
    /// not blocked.
    /// </summary>
    private static async Task FlushDueErrorLogPostsCoreAsync()
    {
        try
        {
            foreach (var batch in sErrorLogPostCoalescer.TakeDue(DateTimeOffset.UtcNow))
            {
                _ = await DrainSerializedErrorLogPostBatchAsync(batch).ConfigureAwait(false);
            }
        }
        finally
        {
            _ = Interlocked.Exchange(ref sErrorLogPostFlushRunning, 0);
            ArmErrorLogPostTimer();
        }
    }

    /// <summary>
    /// Blanks every in-memory token that is present, then returns whatever
    /// LogoutIfUnauthenticated(false) reports for the now-unauthenticated state.
    /// </summary>
    public async Task<bool> ForceTokenFailure(string source)
    {
        await App.AppendAuthDiagnosticAsync(source, "Forcing auth timeout drill by invalidating the in-memory auth tokens.", null);

        App.aApiToken = string.Empty;

        if (App.aMobileServiceUser != null)
        {
            App.aMobileServiceUser.MobileServiceAuthenticationToken = string.Empty;
        }

        if (App.aAuth0User != null)
        {
            App.aAuth0User.IdToken = string.Empty;
        }

        return await LogoutIfUnauthenticated(false);
    }

    /// <summary>
    /// Returns diagnostics as one space-separated string and never throws. With 8 uploads, for
    /// example, indexes 0 to 4 are detailed and "backgroundUploadAdditionalCount=3" is appended.
    /// </summary>
    private static async Task<string> GetBackgroundUploadSummaryAsync()
    {
        try
        {
            IReadOnlyList<UploadOperation> uploads = await BackgroundUploader.GetCurrentUploadsAsync();
            var parts = new List<string> { $"backgroundUploadCount={uploads.Count}" };
            int index = 0;
            foreach (UploadOperation upload in uploads.Take(5))
            {
                parts.Add(BuildBackgroundUploadDiagnostic(upload, index));
                index++;
            }
            if (uploads.Count > 5)
            {
                parts.Add($"backgroundUploadAdditionalCount={uploads.Count - 5}");
            }
            return string.Join(" ", parts);
        }
        catch (Exception ex)
        {
            // A failed query becomes a descriptive string with the HResult in eight hex digits.
            return $"backgroundUploadSummaryErrorType={ex.GetType().Name} backgroundUploadSummaryHResult=0x{ex.HResult:X8} backgroundUploadSummaryMessage={ex.Message}";
        }
    }

    /// <summary>
    /// Reattaches each running upload and hooks UploadCompletedHandler only when no completion
    /// handler is set yet.
    /// </summary>
    public async Task<List<UploadOperation>> DiscoverActiveUploadsAsync()
    {
        IReadOnlyList<UploadOperation> uploads = await BackgroundUploader.GetCurrentUploadsAsync();
        if (App.aDebug)
        {
            await Utils.WriteErrorLogAsync(Utils.ErrorCategory.Network.ToString(), null, $"{uploads.Count} background uploads in progress");
        }
        foreach (UploadOperation upload in uploads)
        {
            IAsyncOperationWithProgress<UploadOperation, UploadOperation> attachedOp = upload.AttachAsync();
            if (attachedOp.Completed == null)
            {
                attachedOp.Completed = UploadCompletedHandler;
            }
        }
        return uploads.ToList();
    }

    /// <summary>
    /// A device matched by Id that has its own ExportFolder wins; otherwise the export root is
    /// returned, which may itself be null.
    /// </summary>
    private async Task<StorageFolder?> GetDeviceExportFolder(Guid deviceId)
    {
        AlbeRo.Entities.Device? device = mDevices.FirstOrDefault(x => x.Id == deviceId);
        if (device != null && device.ExportFolder != null)
        {
            return device.ExportFolder;
        }

        return await ConfigService.GetExportRootFolder(false);
    }
}
