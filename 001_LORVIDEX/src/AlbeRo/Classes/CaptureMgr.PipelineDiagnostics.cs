/*
 * These CaptureMgr members feed a retained DICOM file into the working pipeline and write support
 * diagnostics for the autosave and capture path. AcceptDicomFileFromRemoteGetAsync asks patient
 * reconciliation first. Only when no blocking verdict comes back does it copy the file into the
 * working folder and hand the copy to ProcessNewDicomAsync. The diagnostic methods build
 * space-separated key=value strings: a per-image description with an expected-sidecar probe, plus
 * a snapshot of settings, worker state and folder state. AppendCapturePipelineDiagnosticAsync logs
 * that text and passes it on to the Slack alert sender. Both append methods catch every exception,
 * so diagnostics cannot break capture.
 */
using AlbeRo.Classes;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Patients;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using Windows.UI.Core;
using Windows.UI.Notifications;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Accept a fully-retained DICOM file and inject it into the same downstream pipeline
        /// in-box files flow through. The source file is handed over directly
        /// rather than re-polled for: copied into the working folder and processed.
        /// Returns false when a blocking reconciliation verdict exists for the file.
        /// </summary>
        public static async Task<bool> AcceptDicomFileFromRemoteGetAsync(Windows.Storage.StorageFile retainedDicomFile, string sourceLabel)
        {
            // A null file throws rather than returning false, so false always means a
            // reconciliation block and never a bad argument.
            if (retainedDicomFile == null) throw new ArgumentNullException(nameof(retainedDicomFile));

            // Any non-null verdict counts as blocking. The verdict is logged and the method
            // returns before any copy, so nothing reaches the working folder or
            // ProcessNewDicomAsync.
            string blockedVerdict = await ConsultPatientReconciliationAsync(retainedDicomFile.Path).ConfigureAwait(false);
            if (blockedVerdict != null)
            {
                await App.AppendSupportDiagnosticAsync("RemoteDicomScu",
                    string.Format("stage=accept-blocked verdict={0} retainedFile={1} note=resolve-in-patient-review",
                        blockedVerdict, retainedDicomFile.Path));
                return false;
            }

            // A null, empty or whitespace label falls back to "remote-get"; any other label is
            // trimmed, so "  move " becomes "move" before it is used in the working file name and
            // the log.
            string trigger = string.IsNullOrWhiteSpace(sourceLabel) ? "remote-get" : sourceLabel.Trim();
            string workingFileName = BuildAcceptedDicomWorkingFileName(retainedDicomFile, trigger);

            // GenerateUniqueName gives the copy a new name when the working folder already holds
            // that name, instead of failing or overwriting. The retained file itself is only
            // copied, never moved.
            StorageFile workingCopy = await retainedDicomFile.CopyAsync(aWorkingFolder, workingFileName, NameCollisionOption.GenerateUniqueName);
            await App.AppendSupportDiagnosticAsync("RemoteDicomScu",
                string.Format("stage=accept-start source={0} retainedFile={1} workingCopy={2}",
                    trigger, retainedDicomFile.Path, workingCopy.Path));
            // There is no try block here, so failures in the copy or in processing reach the
            // caller as exceptions. True is returned only after processing has been awaited.
            await ProcessNewDicomAsync(workingCopy).ConfigureAwait(false);
            return true;
        }

        private static async Task AppendExpectedSidecarDiagnosticAsync(StorageFile? sourceImgFile, string? sourceImgFileName,
            string stage, string reason, AlbeRo.Entities.Img? img, string originalFileName,
            Dictionary<string, string>? dictFileNameData, Dictionary<int, Dictionary<string, string>>? extractedData,
            string? fileOriginFolderPath, string resultDetail)
        {
            try
            {
                // A null source file turns these fields into "(none)", so every format slot below
                // still gets a value.
                string sourceFileType = sourceImgFile?.FileType ?? "(none)";
                string sourceFileAvailable = sourceImgFile?.IsAvailable.ToString() ?? "(none)";

                string expectedSidecarDiag = await BuildExpectedSidecarDiagnosticAsync(sourceImgFile, sourceImgFileName);
                // The eighteen arguments must stay in index order. The origin lookup shows only
                // "missing" or "matched", depending on whether the origin path is blank, and the
                // path follows it.
                string diagnostic = string.Format("autosaveStage={0} reason={1} imageId={2} originalFileName={3} sourceDisplayName={4} sourceFileType={5} sourceFileAvailable={6} filenameDataKeys={7} extractedDataKeys={8} originLookup={9} originPath={10} deviceId={11} deviceName={12} modalityId={13} patientId={14} imgFileType={15} resultDetail={16} {17}",
                    stage,
                    reason,
                    img?.Id.ToString() ?? "(none)",
                    originalFileName,
                    sourceImgFileName,
                    sourceFileType,
                    sourceFileAvailable,
                    FormatDictionaryKeys(dictFileNameData),
                    FormatExtractedDataKeys(extractedData),
                    string.IsNullOrWhiteSpace(fileOriginFolderPath) ? "missing" : "matched",
                    string.IsNullOrWhiteSpace(fileOriginFolderPath) ? "(none)" : fileOriginFolderPath,
                    img?.DeviceId.ToString() ?? "(none)",
                    !string.IsNullOrWhiteSpace(img?.DeviceName) ? img!.DeviceName : "(none)",
                    img?.ModalityId.ToString() ?? "(none)",
                    img?.PatientId.ToString() ?? "(none)",
                    !string.IsNullOrWhiteSpace(img?.FileType) ? img!.FileType : "(none)",
                    string.IsNullOrWhiteSpace(resultDetail) ? "(none)" : resultDetail,
                    expectedSidecarDiag);
                // The stage decides which snapshot the shared appender attaches, so the stage
                // prefix matters as well as the text.
                await AppendCapturePipelineDiagnosticAsync(stage, diagnostic);
            }
            catch (Exception)
            {
                // Diagnostics must never throw back into the autosave path.
            }
        }

        internal static async Task AppendCapturePipelineDiagnosticAsync(string stage, string detail)
        {
            try
            {
                // Stages that start with one of these six prefixes, ignoring case, take the
                // lighter BuildOptosLocalDiagnosticSnapshot. For example, "HEYEX-import" matches
                // "heyex-". Every other or blank stage gets the full async snapshot, which lists
                // folders.
                bool localCaptureStage = !string.IsNullOrWhiteSpace(stage) &&
                    (stage.StartsWith("optos-local-", StringComparison.OrdinalIgnoreCase) ||
                     stage.StartsWith("imagenet5-", StringComparison.OrdinalIgnoreCase) ||
                     stage.StartsWith("heyex-", StringComparison.OrdinalIgnoreCase) ||
                     stage.StartsWith("cellchek-", StringComparison.OrdinalIgnoreCase) ||
                     stage.StartsWith("eyesuite-", StringComparison.OrdinalIgnoreCase) ||
                     stage.StartsWith("keratograph-", StringComparison.OrdinalIgnoreCase));

                string snapshot = localCaptureStage
                    ? BuildOptosLocalDiagnosticSnapshot()
                    : await BuildCapturePipelineSnapshotAsync();

                // The return value of the support-log append is passed to the Slack alert along
                // with the stage and detail.
                string supportResult = await App.AppendSupportDiagnosticAsync("AutosavePipeline",
                    string.Format("stage={0} detail={1} {2}", stage, detail, snapshot));
                SendCapturePipelineSlackAlert(stage, detail, supportResult);
            }
            catch (Exception)
            {
                // Diagnostics must never throw back into the capture path.
            }
        }

        private static async Task<string> BuildCapturePipelineSnapshotAsync()
        {
            // The origin map count is read inside sWorkingFileOriginLock, the same lock object
            // that guards workingFilesOrigins.
            int originMapCount;
            lock (sWorkingFileOriginLock)
            {
                originMapCount = workingFilesOrigins.Count;
            }

            // Each entry is a key=value pair. They are joined with single spaces at the end, so
            // values containing spaces will blur the boundaries between fields.
            List<string> parts = new List<string>
            {
                string.Format("autoSave={0}", App.aAutoSave),
                string.Format("tenantStatus={0}", App.aTenantStatus),
                string.Format("limitConcurrentUploads={0}", App.aLimitConcurrentUploads),
                string.Format("retryUploads={0}", App.aRetryUploads),
                string.Format("autosavePipelineSlackAlerts={0}", App.aAutosavePipelineSlackAlertsEnabled),
                string.Format("watcherWorking={0}", isWatcherWorking),
                string.Format("workerWorking={0}", sWorkingPassGate.IsWorkerWorking),
                string.Format("watchQueryActive={0}", newFileQuery != null),
                string.Format("workingQueryActive={0}", workingFileQuery != null),
                string.Format("originMapCount={0}", originMapCount)
            };

            // Folders are described in a fixed order (watch, working, imginbox, unsaved,
            // uploading), followed by the background upload summary.
            parts.Add(await DescribeFolderStateAsync(mWatchFolder, "watch"));
            parts.Add(await DescribeFolderStateAsync(aWorkingFolder, "working"));
            parts.Add(await DescribeFolderStateAsync(aImgInboxFolder, "imginbox"));
            parts.Add(await DescribeFolderStateAsync(aUnsavedFolder, "unsaved"));
            parts.Add(await DescribeFolderStateAsync(App.aUploadingFolder, "uploading"));
            parts.Add(await StorageMgr.Instance.GetBackgroundUploadDiagnosticSummaryAsync());

            return string.Join(" ", parts);
        }

        private static async Task<string> BuildExpectedSidecarDiagnosticAsync(StorageFile? sourceImgFile, string? sourceImgFileName)
        {
            // If any input is missing, including a null working folder, the result is the same
            // "(none)" marker used when no vendor tag matches.
            if (sourceImgFile == null || string.IsNullOrWhiteSpace(sourceImgFileName) || aWorkingFolder == null)
            {
                return "expectedSidecar=(none)";
            }

            // The tag checks run on the upper-cased display name, so a tag written in any case is
            // found. Sidecar names are built from sourceImgFile.Name, not from this string.
            string source = sourceImgFileName.ToUpper();

            // Canon is checked first, so a name carrying more than one tag is reported as Canon.
            if (source.Contains("_-CANON-_"))
            {
                // The Canon sidecar is the full file name plus ".imageinfo", so "scan.jpg" expects
                // "scan.jpg.imageinfo".
                return await BuildExpectedSidecarFileDiagnosticAsync("canonImageInfo", sourceImgFile.Name + ".imageinfo");
            }

            if (source.Contains("_-ISERIES-_"))
            {
                return await BuildExpectedSidecarFileDiagnosticAsync("iseriesXml", WorkingFileKey.Of(sourceImgFile.Name) + ".XML");
            }

            if (source.Contains("_-OPTOPOL-_"))
            {
                try
                {
                    // The Optopol check lists the working folder and compares names by prefix,
                    // ignoring case. At most three matching names are reported, and presence is
                    // true when at least one matches.
                    string matchedXmlFilenamePrefix = DataExtraction.BuildOptopolXmlFilenamePrefix(WorkingFileKey.Of(sourceImgFile.Name));
                    IReadOnlyList<StorageFile> workingFiles = await aWorkingFolder.GetFilesAsync();
                    List<string> matchingFileNames = workingFiles
                        .Where(x => x.Name.ToLowerInvariant().StartsWith(matchedXmlFilenamePrefix.ToLowerInvariant()))
                        .Select(x => x.Name)
                        .Take(3)
                        .ToList();

                    return string.Format("expectedSidecar=optopolXml expectedSidecarPrefix={0} expectedSidecarPresent={1} expectedSidecarMatches={2}",
                        matchedXmlFilenamePrefix,
                        matchingFileNames.Count > 0,
                        matchingFileNames.Count > 0 ? string.Join(",", matchingFileNames) : "(none)");
                }
                catch (Exception e)
                {
                    // Errors from building the prefix or listing the folder are reported inline as
                    // the type name, an eight-digit hex HResult and the message, instead of being
                    // thrown.
                    return string.Format("expectedSidecar=optopolXml expectedSidecarErrorType={0} expectedSidecarHResult=0x{1:X8} expectedSidecarError={2}",
                        e.GetType().Name,
                        e.HResult,
                        e.Message);
                }
            }

            return "expectedSidecar=(none)";
        }
    }
}
