using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlbeRo.Entities;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The capture pipeline's diagnostics (the support log lines, the alerts to the support team) and the book of
    /// DICOMs the receiver put in the working folder (which ones, from which calling AE).
    /// </summary>
    public static partial class CaptureMgr
    {
        /// <summary>One support-log line for a received DICOM the duplicate/conflict check stopped.</summary>
        private static string BuildReceivePreflightDiagnosticMessage(StorageFile sourceDicomFile, string originalFileName, LocalDicomRepositoryReceivePreflightResult preflight)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "stage=receive-preflight-stopped outcome={0} branch={1} sopInstanceUid={2} existingAppImageId={3} keepWorkingFile={4} quarantine={5} workingFile={6} originalFile={7} detail={8}",
                preflight?.Outcome ?? "(unknown)",
                preflight?.Branch ?? "(none)",
                preflight?.SopInstanceUid ?? "(unknown)",
                preflight?.ExistingAppImageId ?? "(none)",
                preflight != null && preflight.KeepWorkingFile,
                string.IsNullOrWhiteSpace(preflight?.QuarantinePath) ? "(none)" : PayloadDiagnostics.Fingerprint(Path.GetFileName(preflight.QuarantinePath), preflight.QuarantinePath),
                sourceDicomFile == null ? "(none)" : PayloadDiagnostics.Fingerprint(sourceDicomFile.Name, sourceDicomFile.Path),
                string.IsNullOrWhiteSpace(originalFileName) ? "(none)" : PayloadDiagnostics.Fingerprint(originalFileName, string.Empty),
                string.IsNullOrWhiteSpace(preflight?.FailureDetail) ? "(none)" : PayloadDiagnostics.Truncate(preflight.FailureDetail, 192));
        }

        /// <summary>The short pipeline state written with a connector's (local capture's) diagnostic line; it lists no folder.</summary>
        private static string BuildOptosLocalDiagnosticSnapshot()
        {
            int originMapCount;
            lock (sWorkingFileOriginLock)
            {
                originMapCount = workingFilesOrigins.Count;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "autoSave={0} tenantStatus={1} workerWorking={2} watchQueryActive={3} workingFolderSet={4} originMapCount={5} historyWaiting={6}",
                App.aAutoSave, App.aTenantStatus, sWorkingPassGate.IsWorkerWorking, newFileQuery != null, aWorkingFolder != null, originMapCount, sWorkingHistoryBacklog.Value);
        }

        /// <summary>
        /// An alert to the support team for the stages that need one (<see cref="CapturePipelineSlackAlertStages"/>), when
        /// the alerts are on, at most once per stage every <see cref="CapturePipelineSlackThrottle"/>.
        /// </summary>
        private static void SendCapturePipelineSlackAlert(string stage, string detail, string supportResult)
        {
            if (!App.aAutosavePipelineSlackAlertsEnabled || string.IsNullOrWhiteSpace(stage) || !CapturePipelineSlackAlertStages.Contains(stage))
            {
                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            lock (sCapturePipelineSlackLock)
            {
                if (sLastCapturePipelineSlackAlertAt.TryGetValue(stage, out DateTimeOffset last) && now - last < CapturePipelineSlackThrottle)
                {
                    return;
                }
                sLastCapturePipelineSlackAlertAt[stage] = now;
            }

            App.LogSlack(string.Format(CultureInfo.InvariantCulture, "stage={0} detail={1} supportLog={2}", stage, PayloadDiagnostics.Truncate(detail, 512), supportResult ?? "(none)"),
                "Capture pipeline: " + stage);
        }

        /// <summary>A connector's capture that was taken in without a patient: one telemetry event per connector, limited per hour.</summary>
        private static void LogConnectorHandoffUnassignedCore(string connectorStagePrefix, string reason, Img img, StorageFile sourceImgFile, string originalFileName, Dictionary<string, string> extracted)
        {
            string prefix = string.IsNullOrWhiteSpace(connectorStagePrefix) ? "connector" : connectorStagePrefix.Trim();
            OwedEventLimiter limiter;
            lock (sHandoffUnassignedEvents)
            {
                if (!sHandoffUnassignedEvents.TryGetValue(prefix, out limiter))
                {
                    limiter = new OwedEventLimiter();
                    sHandoffUnassignedEvents[prefix] = limiter;
                }
            }
            if (!limiter.TryTake(DateTimeOffset.UtcNow.UtcTicks))
            {
                return;
            }

            App.LogTelemetry("ConnectorHandoffUnassigned", null, new Dictionary<string, string>
            {
                { "connector", prefix },
                { "reason", reason ?? string.Empty },
                { "imageId", img?.Id.ToString() ?? "(none)" },
                { "deviceName", img?.DeviceName ?? "(none)" },
                { "file", sourceImgFile == null ? "(none)" : PayloadDiagnostics.Fingerprint(sourceImgFile.Name, sourceImgFile.Path) },
                { "originalFile", string.IsNullOrWhiteSpace(originalFileName) ? "(none)" : PayloadDiagnostics.Fingerprint(originalFileName, string.Empty) },
                { "extractedKeys", FormatDictionaryKeys(extracted) },
                { "suppressed", limiter.Suppressed.ToString(CultureInfo.InvariantCulture) }
            });
        }

        /// <summary>The type and HRESULT of a failed file access, as the working-file probes report it.</summary>
        private static void DescribeIngestFileAccessError(Exception ex, out string exceptionType, out int hResult)
        {
            PayloadDiagnostics.DescribeException(ex, out exceptionType, out hResult, out _);
        }

        /// <summary>Notes that the DICOM receiver put <paramref name="workingFileName"/> in the working folder.</summary>
        private static void TrackCStoreReceivedWorkingDicom(string workingFileName, string sopInstanceUid)
        {
            lock (sCStoreReceivedWorkingDicomLock)
            {
                foreach (string key in BuildWorkingDicomKeys(workingFileName, sopInstanceUid))
                {
                    sCStoreReceivedWorkingDicomKeys.Add(key);
                }
            }
            RecountReceiveStage();
        }

        /// <summary>Notes the calling AE a received working DICOM came from.</summary>
        private static void TrackCStoreSourceKey(string workingFileName, string requestorAETitle)
        {
            if (string.IsNullOrWhiteSpace(requestorAETitle))
            {
                return;
            }
            lock (sCStoreReceivedWorkingDicomLock)
            {
                foreach (string key in BuildWorkingDicomKeys(workingFileName, null))
                {
                    sCStoreSourceKeys[key] = requestorAETitle.Trim();
                }
            }
        }

        /// <summary>Forgets a received working DICOM (it was saved, or stopped as a duplicate).</summary>
        private static void RemoveCStoreReceivedWorkingDicom(string workingFileName, string alternateKey)
        {
            lock (sCStoreReceivedWorkingDicomLock)
            {
                foreach (string key in BuildWorkingDicomKeys(workingFileName, alternateKey).ToList())
                {
                    sCStoreReceivedWorkingDicomKeys.Remove(key);
                    sCStoreSourceKeys.Remove(key);
                }
            }
            RecountReceiveStage();
        }

        /// <summary>
        /// The working name of a retained DICOM taken in from a retrieve: "REMOTEGET_" (the save pass skips its
        /// duplicate check, the retained store already did it), the trigger, and the retained file's name.
        /// </summary>
        private static string BuildAcceptedDicomWorkingFileName(StorageFile retainedDicomFile, string trigger)
        {
            string stem = Path.GetFileNameWithoutExtension(retainedDicomFile.Name);
            string label = new string((trigger ?? "remote-get").Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            string name = "REMOTEGET_" + (label.Length == 0 ? "remote-get" : label) + "_" + stem;
            string path = Path.Combine(aWorkingFolder?.Path ?? string.Empty, name + ".dcm");
            if (path.Length > UnsupportedWorkingFile.MaxFullPathLength)
            {
                name = name.Substring(0, Math.Max(10, name.Length - (path.Length - UnsupportedWorkingFile.MaxFullPathLength)));
            }
            return name + ".dcm";
        }
    }
}
