/*
 * Drains locally stored unsaved images toward the server and runs the follow-up work after an
 * unsaved-patient retry. The drain lists canonical files in the unsaved folder, deserializes and
 * filters each one, and attempts at most three saves per call through SaveNewUnassignedImgAsync.
 * Images with no cloud record yet get a single first-phase attempt per image Id; images that
 * already have one are gated by the retry policy. A local-queue quarantine pass spans the whole
 * drain and is completed in the finally block.
 */
using Windows.Storage;
using AlbeRo.Entities;
using System;
using Windows.Storage.Search;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Security.Cryptography;
using CSJ2K;
using LORVIDEX.Core.Dicom;
using LORVIDEX.Core.Queueing;
using Microsoft.Data.Sqlite;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Marks the worklist cache stale for the retry consumer, then queues trial-kit work for
        /// the image's patient only when a trial kit is enabled with a subject preset and the
        /// patient lookup returns a record.
        /// </summary>
        private async Task RunUnsavedPatientRetryTailAsync(Img img)
        {
            try
            {
                LocalDicomModalityWorklistService.Instance.MarkCacheStale(UnsavedPatientRetryConsumer, false);
                if (App.aTrialKitEnabled && App.aTrialSubjectPreset != null)
                {
                    Patient patient = await GetPatient(img.PatientId, true);
                    if (patient != null)
                    {
                        await TryQueueTrialKitFromLocalAsync(img, patient, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while logging is swallowed, so this method never throws to its caller.
                try
                {
                    App.LogTelemetry("UnsavedPatientRetry tail failed", ex, new Dictionary<string, string>
                    {
                        { "imageId", img.Id.ToString("D") }
                    }, null);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Counters feed the tick telemetry; phaseOne counts only attempts for images that have no
        /// cloud record yet.
        /// </summary>
        private async Task DrainUnsavedQueueAsync()
        {
            int scanned = 0;
            int eligible = 0;
            int attempted = 0;
            int succeeded = 0;
            int phaseOne = 0;
            // The pass is begun before the try, so the finally block completes it on every exit,
            // including the early return when the folder is null.
            LocalQueueQuarantinePass quarantinePass = BeginLocalQueueQuarantinePass();
            try
            {
                StorageFolder folder = aUnsavedFolder;
                if (folder == null)
                {
                    return;
                }

                await ArchiveSentToWebUnassignedBacklogOncePerSessionAsync("heartbeat-drain");
                IReadOnlyList<StorageFile> allFiles = await folder.GetFilesAsync();
                List<StorageFile> files = allFiles.Where(IsCanonicalSerializedImageFile).ToList();
                DateTimeOffset now = DateTimeOffset.UtcNow;

                foreach (StorageFile file in files)
                {
                    // The cap is checked before scanned is incremented, so once three saves have
                    // been attempted the remaining files are neither read nor counted.
                    if (attempted >= 3)
                    {
                        break;
                    }

                    scanned++;
                    Img img;
                    try
                    {
                        img = await DeserializeImgAsync(file);
                    }
                    catch
                    {
                        // An unreadable file is skipped but still counts as scanned, never as
                        // eligible.
                        continue;
                    }

                    if (img == null
                        || img.ignored
                        || !ShouldProcessLocalQueueImage(img, "heartbeat-drain", "unsaved", quarantinePass)
                        || IsPendingTrialImage(img.Id)
                        || img.IsHeldForOpenPatient())
                    {
                        continue;
                    }

                    // First phase: the image has no cloud record yet.
                    if (!img.UnassignedAutoSaveCloudRecordCreated)
                    {
                        // Any earlier failure, parking, review flag, assigned patient, recorded
                        // HTTP status or server reason excludes the image. Add runs last, so an Id
                        // is recorded only after passing every other check. While the Id stays in
                        // the set, later drains skip it even if its save failed: a first failed
                        // attempt on image A means the next drain bypasses A here.
                        if (img.UnassignedAutoSavePermanentFailure
                            || img.UnassignedAutoSaveRetryState == UnsavedAutoSaveRetryPolicy.RetryState.Parked
                            || img.IsUnsentOptosDemoCase
                            || img.PatientMatchNeedsReview
                            || img.PatientIdentityNeedsEvidence
                            || img.PatientId != Guid.Empty
                            || img.UnassignedAutoSaveLastHttpStatus != 0
                            || !string.IsNullOrEmpty(img.UnassignedAutoSaveLastServerReason)
                            || !sDrainPhaseOneAttempted.Add(img.Id))
                        {
                            continue;
                        }

                        eligible++;
                        attempted++;
                        phaseOne++;
                        if (await SaveNewUnassignedImgAsync(img, false))
                        {
                            succeeded++;
                        }
                        continue;
                    }

                    // Second phase: the image already has a cloud record, so the retry policy
                    // decides, using a snapshot of its retry state taken against the single time
                    // captured before the loop.
                    if (!img.ShouldApiAutoSave()
                        || !UnsavedAutoSaveRetryPolicy.ShouldAttempt(BuildUnassignedAutoSaveRetrySnapshot(img), now, false, false))
                    {
                        continue;
                    }

                    eligible++;
                    attempted++;
                    if (await SaveNewUnassignedImgAsync(img, false))
                    {
                        succeeded++;
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("UnsavedQueueDrain failed", ex, null, null);
            }
            finally
            {
                CompleteLocalQueueQuarantinePass(quarantinePass);
                // A tick is logged only when at least one save was attempted, so idle drains
                // produce no telemetry.
                if (attempted > 0)
                {
                    App.LogTelemetry("UnsavedQueueDrainTick", null, null, new Dictionary<string, double>
                    {
                        { "scanned", scanned },
                        { "eligible", eligible },
                        { "attempted", attempted },
                        { "succeeded", succeeded },
                        { "phaseOne", phaseOne }
                    });
                }
            }
        }
    }
}
