using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The working-folder pass (every file the inbox, the DICOM receiver and the connectors put in the working
    /// folder is processed by type, then saved or handed to its connector) and the origin book the connectors
    /// fill: which folder and original name each working file came from.
    /// </summary>
    public static partial class CaptureMgr
    {
        private static readonly object sWorkingPassStartLock = new object();

        /// <summary>
        /// One pass over the working folder, oldest file first. A pass asked for while one runs is latched and
        /// the running pass scans again when it ends. Files a live-lane save holds (claimed) are left to it, and so
        /// are the CIRRUS connector's staging temps.
        /// </summary>
        private static async Task ProcessWorkingFolder()
        {
            StorageFolder workingFolder = App.aWorkingFolder;
            if (workingFolder == null || !StorageMgr.CheckIfAuthenticated())
            {
                return;
            }

            lock (sWorkingPassStartLock)
            {
                if (sWorkingPassGate.TryLatchRescanIfBusy())
                {
                    return;
                }
                sWorkingPassGate.BeginPass();
            }

            try
            {
                do
                {
                    var observation = new WatchPassObservation();
                    Stopwatch watch = Stopwatch.StartNew();
                    IReadOnlyList<StorageFile> files = await workingFolder.GetFilesAsync();
                    observation.Files = files.Count;
                    foreach (StorageFile file in files.OrderBy(f => f.DateCreated))
                    {
                        if (file.Name.StartsWith(IaDeviceDiscovery.CirrusStagingTempPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // A CIRRUS copy still being staged: the connector renames it to its working name when whole.
                            continue;
                        }
                        string claim = LiveLaneRules.ClaimKey(WorkingFileKey.Of(file.Name));
                        if (!sWorkingFileClaims.TryClaim(claim))
                        {
                            continue;
                        }

                        observation.Visited++;
                        try
                        {
                            await ProcessWorkingFileByTypeAsync(file, observation);
                            observation.Processed++;
                            sWorkingPassGate.NoteProgress(DateTimeOffset.UtcNow);
                        }
                        catch (Exception ex)
                        {
                            observation.Failed = true;
                            ReportWorkingPassThrew(VisitedHistoryFile.Of(file), null, ex);
                        }
                        finally
                        {
                            sWorkingFileClaims.Release(claim);
                        }
                    }
                    observation.ElapsedMs = watch.ElapsedMilliseconds;
                    observation.CompletedUtcTicks = DateTime.UtcNow.Ticks;
                }
                while (sWorkingPassGate.TryConsumeRescanRequest());

                sWorkingPassGate.CompletePass(DateTimeOffset.UtcNow);
            }
            catch (Exception ex)
            {
                sWorkingPassGate.AbandonPass();
                App.LogTelemetry("CaptureMgr.ProcessWorkingFolder threw", ex);
            }
        }

        private static Task RunWorkingFolderProcessAsync()
        {
            return ProcessWorkingFolder();
        }

        /// <summary>A connector put <paramref name="workingFile"/> in the working folder: note it (today's work goes first) and make sure a pass runs.</summary>
        public static async Task NoteWorkingArrivalAsync(StorageFile workingFile)
        {
            if (workingFile == null)
            {
                return;
            }

            string key = Path.GetFileNameWithoutExtension(workingFile.Name);
            lock (sWorkingFileOriginLock)
            {
                if (!workingFilesFirstSeenAtUtc.ContainsKey(key))
                {
                    workingFilesFirstSeenAtUtc[key] = DateTimeOffset.UtcNow;
                }
            }
            await NoteMovedWorkingFileAsync(workingFile);
            StartWorkingFolderPass();
        }

        /// <summary>
        /// Remembers where a working file came from (<paramref name="originFolderPath"/>, <paramref name="originFileName"/>),
        /// keyed by its name without extension, for the save and the diagnostics. <paramref name="seenAtUtc"/> is when the
        /// source was first seen (now when not given).
        /// </summary>
        public static void TrackWorkingFileOrigin(StorageFile workingFile, string workingName, string originFolderPath, string originFileName, DateTimeOffset? seenAtUtc = null)
        {
            string key = Path.GetFileNameWithoutExtension(workingName ?? workingFile?.Name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            lock (sWorkingFileOriginLock)
            {
                if (!string.IsNullOrWhiteSpace(originFolderPath))
                {
                    workingFilesOrigins[key] = originFolderPath;
                }
                if (!string.IsNullOrWhiteSpace(originFileName))
                {
                    workingFilesOriginalNames[key] = originFileName;
                }
                if (!workingFilesFirstSeenAtUtc.ContainsKey(key))
                {
                    workingFilesFirstSeenAtUtc[key] = seenAtUtc ?? DateTimeOffset.UtcNow;
                }
            }
        }

        /// <summary>Forgets a working file's origin (its reservation was given up or the file is done).</summary>
        public static void RemoveFromWorkingFolderOrigins(string workingNameOrKey)
        {
            string key = Path.GetFileNameWithoutExtension(workingNameOrKey ?? string.Empty);
            lock (sWorkingFileOriginLock)
            {
                workingFilesOrigins.Remove(key);
                workingFilesOriginalNames.Remove(key);
                workingFilesFirstSeenAtUtc.Remove(key);
            }
        }

        /// <summary>The folder a working file came from; null when no connector or inbox move recorded it.</summary>
        private static string GetWorkingFolderOriginPath(string key)
        {
            lock (sWorkingFileOriginLock)
            {
                return workingFilesOrigins.TryGetValue(key ?? string.Empty, out string path) ? path : null;
            }
        }
    }
}
