using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What the working pass does with a file after its type handler: set aside what nothing handles, forget what was handed on.</summary>
    public static partial class CaptureMgr
    {
        /// <summary>
        /// Sets a working file no device type handles aside as UNSUP_{name}.err (UnsupportedWorkingFile), so the pass no
        /// longer tries it and the operator sees it; each name is reported once.
        /// </summary>
        private static async Task SetAsideUnsupportedWorkingFileAsync(StorageFile workingFile)
        {
            if (workingFile == null)
            {
                return;
            }

            string folderPath = Path.GetDirectoryName(workingFile.Path) ?? string.Empty;
            string setAsideName = UnsupportedWorkingFile.BuildSetAsideName(folderPath, workingFile.Name);
            string gateKey = UnsupportedWorkingFile.GateKey(workingFile.Name);
            try
            {
                string originalName = workingFile.Name;
                await workingFile.RenameAsync(setAsideName, NameCollisionOption.GenerateUniqueName);
                RemoveFromWorkingFolderOrigins(originalName);
                if (sUnsupportedFileLogged.First(gateKey))
                {
                    App.LogTelemetry("WatchUnsupportedFile", null, new Dictionary<string, string>
                    {
                        { "fileType", (Path.GetExtension(originalName) ?? string.Empty).ToLowerInvariant() },
                        { "setAsideAs", workingFile.Name },
                        { "shortened", UnsupportedWorkingFile.IsShortened(setAsideName, originalName).ToString() }
                    });
                }
                else
                {
                    System.Threading.Interlocked.Increment(ref sUnsupportedRepeats);
                }
                ReportUnsupportedGateFull(sUnsupportedFileLogged, "unsupported-file", ref sUnsupportedFileGateFullLogged);
            }
            catch (Exception ex)
            {
                if (sUnsupportedRenameFailedLogged.First(gateKey))
                {
                    App.LogTelemetry("WatchUnsupportedRenameFailed", ex, new Dictionary<string, string>
                    {
                        { "fileType", (workingFile.FileType ?? string.Empty).ToLowerInvariant() }
                    });
                }
                ReportUnsupportedGateFull(sUnsupportedRenameFailedLogged, "unsupported-rename-failed", ref sUnsupportedRenameFailedGateFullLogged);
                NoteWorkingFileKept(workingFile, null, failing: true);
            }
        }

        /// <summary>True when the pass needs nothing more of the file: it is gone, or its type is one the pass takes in (it waits for its turn).</summary>
        private static bool IsHandledWorkingFile(StorageFile workingFile)
        {
            return workingFile == null
                || !File.Exists(workingFile.Path)
                || IngestFileCatalog.IsSupportedExtension(workingFile.FileType);
        }

        /// <summary>A file handed to its connector: the origin and inbox-copy books no longer keep it under its working (or inbox fallback) name.</summary>
        private static Task TryResetImportedFallbackFromDispatchedFiles(StorageFile workingFile)
        {
            if (workingFile != null)
            {
                RemoveFromWorkingFolderOrigins(workingFile.Name);
                sInboxCopyLedger.ForgetWorkingName(workingFile.Name);
            }
            return Task.CompletedTask;
        }

        /// <summary>Forgets the resend count of an unsent working image (its key: name and arrival).</summary>
        internal static void ForgetUnsentRetryMark(string retryKey)
        {
            if (!string.IsNullOrWhiteSpace(retryKey))
            {
                sUnsentImageRetry.Forget(retryKey);
            }
        }
    }
}
