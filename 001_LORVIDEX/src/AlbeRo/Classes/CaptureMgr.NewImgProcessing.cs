/*
 * Turns new capture images into working files and decides whether an unassigned image is held for
 * patient identity. A multi-page TIFF is split into one working file per page, named from per-page
 * extracted metadata when that is available, and the source file is then deleted. For an
 * unassigned image, ProcessNewImgAsync gathers a device profile, a web-reach answer, carried
 * identity and the exam day, and passes them to NoPatientHoldPolicy. It stores the resulting
 * hold-until time on the image and records telemetry and a pipeline diagnostic. The remaining
 * helpers check a DICOM study's reconciliation verdict against its patient identity and mark an
 * unsent save in the local index with one retry.
 */
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Reconciliation;
using AlbeRo;
using AlbeRo.Classes;
using AlbeRo.Entities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System.Threading;
using File = System.IO.File;
using Path = System.IO.Path;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        private static async Task ProcessMultiImgAsync(StorageFile newTifFile, Dictionary<int, Dictionary<string, string>> ExtractedData, BitmapDecoder bitmapDecoder, uint totalPages)
        {
            App.PostLiveTower(false, "Splitting pages...");

            var result = string.Empty;
            for (var page = 1; page <= totalPages; page++)
            {
                App.PostLiveTower(true, "Page " + page);
                // Default page path is the working key of the source name plus "_Page_" and the
                // 1-based page number, keeping the source extension, so page 2 of a .tif becomes
                // "<key>_Page_2.tif".
                var pageFilePath = Path.Combine(aWorkingFolder.Path, LORVIDEX.Core.Ingest.WorkingFileKey.Of(newTifFile.Name) + "_Page_" + page + newTifFile.FileType);
                if (ExtractedData != null)
                {
                    // ExtractedData is keyed by 1-based page number; a missing page or field makes
                    // the indexer throw, which is swallowed so the default path from above is
                    // kept.
                    try
                    {
                        // Builds a name such as "lastname_firstname_dob_emrid_eye_capturedate";
                        // after the two appends below, page 3 reads
                        // "..._capturedate_-extracted-__Page_3" with a double underscore before
                        // Page.
                        var multiFileName = string.Join("_", new string[] { ExtractedData[page]["lastname"], ExtractedData[page]["firstname"], ExtractedData[page]["dob"], ExtractedData[page]["emrid"], ExtractedData[page]["eye"], ExtractedData[page]["capturedate"] });
                        multiFileName += "_-extracted-_";
                        multiFileName = multiFileName + "_Page_" + page;
                        pageFilePath = Path.Combine(aWorkingFolder.Path, multiFileName + newTifFile.FileType);
                    }
                    catch (Exception) { }

                }
                // Decoder frames are zero-based, so page 1 maps to frame 0.
                await ConvertTiffPage(bitmapDecoder, (uint)(page - 1), newTifFile, pageFilePath, ExtractedData);
                App.PostLiveTower(false, String.Empty);
            }

            if (string.IsNullOrEmpty(result))
            {
                // Reached once every page has been converted, removing the multi-page source.
                await newTifFile.DeleteAsync();
            }
            else
            {
                Utils.ShowOKDialogAsync(result, "ProcessNewImgAsync: Error splitting new multi-page file " + newTifFile.Name);
                await HandleNewImgFileAsync(newTifFile).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Analyzes and does something with the new image file.
        /// </summary>
        public static async Task<string> ProcessNewImgAsync(AlbeRo.Entities.Img img, bool isConnectorHandoff = false, string fileOriginFolderPath = null, Dictionary<string, string> parsedFileName = null, StorageFile workingFile = null)
        {
            // Returns an empty string when the hold check does not apply, the decision's Why label
            // when it does, and "error" if anything throws.
            try
            {
                // The hold check runs only for images that are unassigned, were not a connector
                // handoff, and came with an origin folder.
                if (img != null && !isConnectorHandoff && !string.IsNullOrWhiteSpace(fileOriginFolderPath) && img.IsUnassigned())
                {
                    // Trailing slashes are trimmed and the comparison ignores case, so "C:\Watch\"
                    // and "c:\watch" both count as the watch folder.
                    var originKey = fileOriginFolderPath.TrimEnd('\\', '/');
                    var originKeyIsWatch = mWatchFolder != null && string.Equals(
                        originKey,
                        (mWatchFolder.Path ?? string.Empty).TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase);

                    DeviceInterpretationProfile earlyProfile = null;
                    // A profile tied to the image's device takes priority over one found by folder
                    // name.
                    if (img.DeviceId != Guid.Empty && StorageMgr.Instance.Devices != null)
                    {
                        earlyProfile = DeviceInterpretationProfileService.TryGetProfileForDevice(
                            StorageMgr.Instance.Devices.FirstOrDefault(d => d != null && d.Id == img.DeviceId));
                    }
                    // Falls back to a profile named after the origin folder's last segment, e.g.
                    // "OCT1" for "D:\Inbox\OCT1"; skipped for the watch folder itself.
                    if (earlyProfile == null && !originKeyIsWatch)
                    {
                        earlyProfile = DeviceInterpretationProfileService.TryGetProfile(Path.GetFileName(originKey));
                    }

                    // The INBOX profile acts as the site default that the policy compares the
                    // folder profile against.
                    var inboxProfile = DeviceInterpretationProfileService.TryGetProfile("INBOX");
                    var earlyWeb = false;
                    // Telemetry label for the web lookup: "not-asked", "yes", "no", or "threw"
                    // plus the exception type.
                    var earlyLookup = "not-asked";
                    // The web-reach question is asked only when the policy says this profile
                    // follows the site default; a failure leaves earlyWeb false.
                    if (NoPatientHoldPolicy.FollowsSiteDefault(earlyProfile, inboxProfile))
                    {
                        try
                        {
                            earlyWeb = StorageMgr.Instance.WouldReachWebUnassigned(img);
                            earlyLookup = earlyWeb ? "yes" : "no";
                        }
                        catch (Exception lookupReadEx)
                        {
                            earlyLookup = "threw " + lookupReadEx.GetType().Name;
                        }
                    }

                    var handoffRead = parsedFileName != null ? "ingest" : "not-needed";
                    // Identity is read from the file only when none was passed in, auto-save is
                    // off, a working file exists, the policy needs the exam day without identity,
                    // and the image itself carries none.
                    if (parsedFileName == null && !App.aAutoSave && workingFile != null
                        && NoPatientHoldPolicy.NeedsExamDay(earlyProfile, inboxProfile, false, earlyWeb)
                        && !NoPatientHoldPolicy.CarriesPatientIdentity(img.PatientFirstName, img.PatientLastName, img.PatientEmrId))
                    {
                        try
                        {
                            // DICOM files (extension matched case-insensitively) are read for
                            // tags; any other type goes through file-name extraction.
                            if (string.Equals(workingFile.FileType, ".dcm", StringComparison.OrdinalIgnoreCase))
                                parsedFileName = DicomReader.ExtractDicom(workingFile);
                            else
                                parsedFileName = await DataExtraction.ExtractByFileName(workingFile).ConfigureAwait(false);
                            handoffRead = parsedFileName != null ? "read" : "read-nothing";
                        }
                        catch (Exception nameReadEx)
                        {
                            handoffRead = "threw " + nameReadEx.GetType().Name;
                        }
                    }

                    // TryGetValue leaves each value null when its key is absent.
                    string carriedFirst = null, carriedLast = null, carriedEmr = null;
                    if (parsedFileName != null)
                    {
                        parsedFileName.TryGetValue("firstname", out carriedFirst);
                        parsedFileName.TryGetValue("lastname", out carriedLast);
                        parsedFileName.TryGetValue("emrid", out carriedEmr);
                    }
                    // Identity counts as carried if either the image fields or the values read
                    // from the file supply it.
                    var recordCarried = NoPatientHoldPolicy.CarriesPatientIdentity(img.PatientFirstName, img.PatientLastName, img.PatientEmrId, carriedFirst, carriedLast, carriedEmr);

                    var examDayKnownOldWhenRead = false;
                    var examDayLabel = string.Empty;
                    // The exam day is read only when the policy needs it for the identity state
                    // just computed.
                    if (workingFile != null
                        && NoPatientHoldPolicy.NeedsExamDay(earlyProfile, inboxProfile, recordCarried, earlyWeb))
                    {
                        var examRead = await ReadExamDayAsync(workingFile).ConfigureAwait(false);
                        // True when the read exam day falls in the History tier relative to now;
                        // an exam day that is not old leaves this false.
                        examDayKnownOldWhenRead = WorkingFilePriority.TierOf(examRead.Day, DateTime.Now) == WorkingFileTier.History;
                        // Written as invariant-culture yyyy-MM-dd for logs, or empty when no day
                        // was read.
                        examDayLabel = examRead.Day.HasValue ? examRead.Day.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                    }

                    var holdDecision = NoPatientHoldPolicy.Decide(earlyProfile, inboxProfile, recordCarried, examDayKnownOldWhenRead, earlyWeb);
                    // The hold-until time is stored on the image for every decision, held or not.
                    img.PatientHoldUntilUtcMillis = NoPatientHoldPolicy.ComputeHoldUntilUtcMillis(holdDecision, DateTimeOffset.UtcNow);

                    if (holdDecision.Held)
                    {
                        // The profile label is the folder profile's SourceKey when the folder
                        // setting decided, otherwise "INBOX".
                        App.LogTelemetry("UnsavedHeldForPatient", properties: new Dictionary<string, string> { { "imageId", img.Id.ToString() }, { "folder", fileOriginFolderPath }, { "profile", holdDecision.Rule == NoPatientHoldRule.FolderSetting ? (earlyProfile?.SourceKey ?? string.Empty) : "INBOX" }, { "rule", holdDecision.Why }, { "examDay", examDayLabel }, { "nameRead", handoffRead }, { "web", earlyLookup } });
                    }
                    else if (holdDecision.Why == "older-exam")
                    {
                        // A skipped hold is logged only when the reason is an older exam.
                        App.LogTelemetry("UnsavedHoldSkipped", properties: new Dictionary<string, string> { { "imageId", img.Id.ToString() }, { "folder", fileOriginFolderPath }, { "reason", holdDecision.Why }, { "examDay", examDayLabel } });
                    }

                    await AppendCapturePipelineDiagnosticAsync("no-patient-hold", string.Format("hold={0} held={1} file={2} folder={3} examDay={4} nameRead={5} autoSave={6} web={7}", holdDecision.Why, holdDecision.Held, workingFile?.Name ?? string.Empty, fileOriginFolderPath, examDayLabel, handoffRead, App.aAutoSave, earlyLookup)).ConfigureAwait(false);
                    // The Why label is returned to the caller whether or not the image was held.
                    return holdDecision.Why;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("UnsavedHeldForPatient failed", ex);
                return "error";
            }
        }

        /// <summary>
        /// Deletes permanently, bypassing the recycle bin; any failure yields false rather than an
        /// exception.
        /// </summary>
        static async Task<bool> WithdrawUnsentToFolderLegacyAsync(Windows.Storage.StorageFile stagedCopy)
        {
            try
            {
                await stagedCopy.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns "needs-review" or "dismissed" when the stored verdict for this study applies to
        /// the same device patient; returns null in every other case, including read or lookup
        /// failures.
        /// </summary>
        static async Task<string> ConsultPatientReconciliationAsync(string retainedFilePath)
        {
            try
            {
                string studyInstanceUid = null, patientId = null, patientName = null;
                // A file that cannot be opened as DICOM yields null before any index lookup.
                try
                {
                    var outcome = FellowOakDicom.DicomFile.Open(retainedFilePath);
                    var dicomDataset = outcome.Dataset;
                    studyInstanceUid = dicomDataset.GetSingleValueOrDefault(FellowOakDicom.DicomTag.StudyInstanceUID, (string)null);
                    patientId = dicomDataset.GetSingleValueOrDefault(FellowOakDicom.DicomTag.PatientID, (string)null);
                    patientName = dicomDataset.GetSingleValueOrDefault(FellowOakDicom.DicomTag.PatientName, (string)null);
                }
                catch { return null; }

                // Without a StudyInstanceUID there is no key for the reconciliation lookup.
                if (string.IsNullOrWhiteSpace(studyInstanceUid)) return null;
                var decision = await LocalDicomIndexStore.Instance.TryGetPatientReconciliationAsync(studyInstanceUid.Trim()).ConfigureAwait(false);
                if (decision == null) return null;

                var isHoldVerdict = string.Equals(decision.Verdict, "needs-review", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(decision.Verdict, "dismissed", StringComparison.OrdinalIgnoreCase);
                // A hold verdict recorded for a different device patient must not hold this file,
                // so the mismatch is logged and null returned.
                if (isHoldVerdict
                    && !StudyVerdictIdentityGuard.SameDevicePatient(decision.DevicePatientId, decision.DevicePatientName, patientId, patientName))
                {
                    await App.AppendSupportDiagnosticAsync("PatientReconciliation", string.Format(
                        "stage=accept-hold-skipped study={0} reason=identity-differs verdict={1} decidedId={2} incomingId={3} file={4}",
                        studyInstanceUid.Trim(), decision.Verdict, decision.DevicePatientId ?? "(none)", patientId ?? "(none)", retainedFilePath)).ConfigureAwait(false);
                    App.LogTelemetry("PatientReconciliationIdentityDiffers", null, new Dictionary<string, string>
                    {
                        { "gate", "accept-hold" }, { "studyInstanceUid", studyInstanceUid.Trim() },
                        { "verdict", decision.Verdict ?? "(none)" },
                        { "decidedPatientId", decision.DevicePatientId ?? "(none)" }, { "incomingPatientId", patientId ?? "(none)" }
                    });
                    return null;
                }

                // Verdicts other than the two hold values do not hold the file.
                return isHoldVerdict ? decision.Verdict : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Makes up to two attempts with a 250 ms pause after each one that returns false or, on
        /// the first attempt, throws. Two false results mean two pauses, then the telemetry after
        /// the loop and false. A throw on the second attempt logs the exception and returns false
        /// at once.
        /// </summary>
        static async Task<bool> MarkUnsentSavedAsync(Guid imageId, string workingName)
        {
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    if (await LocalDicomIndexStore.Instance.TryMarkUnsentSaveAsync(imageId, workingName).ConfigureAwait(false))
                        return true;
                }
                catch (Exception markEx)
                {
                    if (attempt == 2)
                    {
                        App.LogTelemetry("UnsentMarkFailed", markEx, new Dictionary<string, string> { { "appImageId", imageId.ToString("D") }, { "file", workingName ?? "(unknown)" } });
                        return false;
                    }
                }
                await Task.Delay(250).ConfigureAwait(false);
            }
            // Reached when both attempts returned false without throwing.
            App.LogTelemetry("UnsentMarkFailed", properties: new Dictionary<string, string> { { "appImageId", imageId.ToString("D") }, { "file", workingName ?? "(unknown)" } });
            return false;
        }
    }
}
