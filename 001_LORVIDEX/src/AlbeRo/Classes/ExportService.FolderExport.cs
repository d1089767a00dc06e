/*
 * Copies the chosen patients' images into a folder the user picks and can then send the same files
 * to TrialKit in one batch. Images are kept only when their modality name is in the supplied list.
 * The status callback reports progress for each patient and each image, and is cleared at the end.
 * After each run that gets past the folder picker, LastTrialKitSyncSummary and
 * LastTrialKitDiagnosis hold that run's TrialKit outcome, or stay null when nothing was queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public partial class ExportService
    {
        /// <summary>
        /// XP-style folder export: creates one sub-folder per patient inside the
        /// user-chosen root folder and writes each patient's image files there,
        /// filtered by the supplied modality list.
        /// </summary>
        public async Task ExportPatients(
            List<Entities.Patient> patients,
            List<string> modalities)
        {
            // Refresh the session up front, before any file lands on disk or is pushed to TrialKit.
            await AuthenticationService.EnsureFreshSessionAsync("ExportService.ExportPatients");

            // A null folder returns here, before the TrialKit results are reset, so any earlier
            // summary and diagnosis are kept.
            var folder = await PickExportFolder();
            if (folder == null)
                return;

            // Cleared so a result from an earlier export does not carry over into this run.
            LastTrialKitSyncSummary = null;
            LastTrialKitDiagnosis = null;
            // Entries from all patients are collected here so the push happens once, after every
            // local file has been written.
            var trialKitExportEntries = new List<TrialKitExportEntry>();

            var patientIndex = 0;
            var patientTotal = patients.Count;

            foreach (var p in patients)
            {
                patientIndex++;
                string patientHeader = $"Exporting patient {patientIndex}/{patientTotal}";
                updateStatusAction(patientHeader);

                var patientFolderName = MakeFolderNameForPatient(p);
                // OpenIfExists reuses an existing folder, so a repeat export, or two patients with
                // the same folder name, writes into the same folder.
                var patientFolder = await folder.CreateFolderAsync(
                    patientFolderName, CreationCollisionOption.OpenIfExists);

                var imgs = await GetImgsByPatientId(p.Id);
                var imgCount = imgs.Count();
                var imgIndex = 0;
                // A new case-insensitive set is made for each patient, so
                // BuildNativeExportFileName only sees suffixes already used in this patient's
                // folder.
                var exportedUidSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var img in imgs)
                {
                    // The counter goes up before the modality filter, so skipped images still
                    // count toward the status, as in "image 3/5".
                    imgIndex++;
                    string imgHeader = $"{patientHeader}: image {imgIndex}/{imgCount}";
                    updateStatusAction(imgHeader);

                    // An empty modality list still creates every patient folder but writes no
                    // files.
                    if (!modalities.Contains(img.ModalityName))
                        continue;

                    var fileName = BuildNativeExportFileName(img, p, exportedUidSuffixes);
                    await DownloadImgToFolder(patientFolder, img.HdImgUrl, fileName);

                    // Only images that were downloaded are queued, and only for patients with a
                    // non-blank EMRId.
                    if (App.aTrialKitEnabled && !string.IsNullOrWhiteSpace(p.EMRId))
                    {
                        // CaptureDate is read as Unix milliseconds, and a value of 0 or less gives
                        // a null capture date.
                        trialKitExportEntries.Add(new TrialKitExportEntry
                        {
                            EmrId = p.EMRId,
                            ImageId = img.Id,
                            Folder = patientFolder,
                            FileName = fileName,
                            DeviceName = ResolveDeviceNameForTrialRouting(img),
                            CaptureDateUtc = img.CaptureDate > 0
                                ? DateTimeOffset.FromUnixTimeMilliseconds(img.CaptureDate).UtcDateTime
                                : null
                        });
                    }
                }
            }

            // When no entry was queued, nothing is pushed and both results stay null.
            if (App.aTrialKitEnabled && trialKitExportEntries.Count > 0)
            {
                // Failures are deliberately isolated from the local file export above: on failure the error
                // is surfaced via LastTrialKitSyncSummary (a tile-subtitle-bindable property) and telemetry.
                try
                {
                    var service = new TrialKitService();
                    var summary = await service.PushBatchAsync(trialKitExportEntries, updateStatusAction);
                    LastTrialKitSyncSummary = summary.ToString();
                    LastTrialKitDiagnosis = summary.DisplayDiagnosis;
                }
                catch (Exception exc)
                {
                    // Diagnose turns the exception into a message and an owner, and both are
                    // passed to telemetry.
                    var diag = TrialKitService.Diagnose(exc);
                    LastTrialKitSyncSummary = $"TrialKit sync failed: {diag.Message}";
                    LastTrialKitDiagnosis = diag;
                    App.LogTelemetry(
                        "TrialKitSync batch threw",
                        exc,
                        new Dictionary<string, string>
                        {
                            { "fixOwner", diag.Owner.ToString() },
                            { "coordinatorMessage", diag.Message }
                        });
                }
            }

            // Clear status when done.
            updateStatusAction(string.Empty);
        }
    }
}
