/*
 * Resumes uploads for serialized image records left in the uploading folder, and retries unsaved
 * patients and saves dirty images. Each resume tick lists the folder, drops in-memory clocks and
 * decisions for records no longer present, filters out records that are in flight, already
 * attempted or unreadable, then reads the background upload list once. That list is used to
 * decide, record by record, whether to attempt a resume. A tick makes at most two attempts and
 * stops early on a hold, a failed listing, a lost claim or an auth stop. State shared across ticks
 * lives in static sets and counters that last for the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.Storage.FileProperties;

using Newtonsoft.Json;


using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Queueing;
using AlbeRo.Entities;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace AlbeRo.Classes
{
    // This class will serve as a single point of communication with the Azure table and
    //   queue and the app's local database and cache.
    // It was created to assist in switching out one database for another with minimal
    //   changes to the pages and controls that use this for data access.
    public partial class StorageMgr
    {
        /// <summary>
        /// Runs one retry pass and always clears the running flag in the finally block, so a later
        /// trigger can start a new pass even after a failure. The evidence nudge is checked after
        /// the flag is cleared, whether or not the pass threw.
        /// </summary>
        private async Task RunUnsavedPatientRetryTaskAsync()
        {
            try
            {
                await RunUnsavedPatientRetryPassAsync(false);
            }
            catch (Exception ex)
            {
                // Telemetry is wrapped in its own try so a logging failure cannot escape the task.
                try { App.LogTelemetry("UnsavedPatientRetry failed", ex); } catch { }
            }
            finally
            {
                Volatile.Write(ref sUnsavedPatientRetryRunning, 0);
            }

            StartEvidenceNudgePassIfPending();
        }

        private async Task RunUploadingResumePassAsync()
        {
            // These per-tick counters feed the summary telemetry in the outer finally block,
            // including on early returns.
            int scanned = 0, busy = 0, young = 0, dupes = 0;
            int twins = 0, attempted = 0, started = 0, gatedDeferred = 0;
            int operationCount = 0;
            long listingMs = 0;
            // The quarantine pass is opened before any work and completed in the outer finally
            // block, so every return path closes it.
            LocalQueueQuarantinePass quarantinePass = BeginLocalQueueQuarantinePass();
            try
            {
                // Returning here still runs the finally block; all counters are zero, so no tick
                // telemetry is sent.
                if (aUploadingFolder == null || aUnsavedFolder == null || aImgInboxFolder == null)
                    return;

                var fileList = await aUploadingFolder.GetFilesAsync();
                // Only files that pass the canonical-name filter count as records; other files in
                // the folder are ignored throughout.
                var files = fileList.Where(IsCanonicalSerializedImageFile).ToList();
                // Pruning needs a fresh listing, not the startup list: a record that ended
                // since startup must stop clocking.
                var liveIds = new HashSet<Guid>(files.Select(GetLocalQueueImageId));
                // Retain keeps only the ids in the current listing. A record that left the folder
                // loses its quiet-clock and decision state here.
                sUploadingResumeQuietClock.Retain(liveIds);
                sUploadingResumeDecisions.Retain(liveIds);
                // The found count is published before the empty check, so an empty folder records
                // zero.
                Volatile.Write(ref sUploadingResumeRecordsFound, files.Count);
                if (files.Count == 0)
                    return;

                var candidates = new List<KeyValuePair<StorageFile, Img>>();
                var inFlightThisTick = new HashSet<Guid>();
                foreach (var file in files)
                {
                    var id = GetLocalQueueImageId(file);
                    // An empty id means the file yielded no usable id; it is not counted as
                    // scanned.
                    if (id == Guid.Empty) continue;
                    scanned++;

                    // A record gets one resume attempt per session, so ids already tried are only
                    // counted as duplicates.
                    if (sUploadingResumeAttempted.Contains(id))
                    {
                        dupes++;
                        continue;
                    }

                    if (IsUploadInFlight(id))
                    {
                        // A record in flight is observed as busy on the quiet clock.
                        sUploadingResumeQuietClock.Observe(id, true, DateTimeOffset.UtcNow);
                        busy++;
                        inFlightThisTick.Add(id);
                        // A record seen in flight for the first time while the ingest worker runs
                        // is not logged yet. Because it is added to this tick's set, it will be
                        // logged on the next tick if it is still in flight.
                        if (CaptureMgr.IsWorkerWorking && !sUploadingResumeInFlightLastTick.Contains(id))
                            continue;  // expected idle overlap; logged next tick if it persists
                        LogUploadingRecordBusyOnce(id, file, null, DateTimeOffset.UtcNow);
                        continue;
                    }

                    try
                    {
                        var img = await DeserializeImgAsync(file);
                        // A record whose content id differs from the id taken from its file is
                        // skipped.
                        if (img == null || img.Id != id) continue;
                        if (!ShouldProcessLocalQueueImage(img, UploadingResumeConsumer, "uploading", quarantinePass))
                            continue;
                        if (IsPendingTrialImage(img.Id)) continue;

                        candidates.Add(new KeyValuePair<StorageFile, Img>(file, img));
                    }
                    catch (Exception)
                    {
                        // Unreadable record: skipped this tick.
                    }
                }

                // This tick's set replaces the previous one, so the overlap check above only looks
                // back one tick.
                sUploadingResumeInFlightLastTick = inFlightThisTick;

                if (candidates.Count == 0)
                    return;

                // One transfer listing for the whole tick, and only when there is anyone
                // to ask about.
                var listingTimer = System.Diagnostics.Stopwatch.StartNew();
                // A null result means the listing failed, as opposed to an empty list.
                var operations = await TryGetActiveBackgroundUploadsAsync();
                listingMs = listingTimer.ElapsedMilliseconds;
                if (operations == null)
                {
                    // Listing failed: nothing was read, so nothing may start this tick.
                    NoteUploadingResumeHeld("transfer-list-failed", DateTimeOffset.UtcNow);
                    return;
                }
                operationCount = operations.Count;

                // This listing is the freshest full enumeration there is; progress
                // readers consume it.
                sUploadingTransferProgress.Retain(new HashSet<Guid>(
                    operations.Select(UploadOperationGuid)));

                foreach (var candidate in candidates)
                {
                    // At most two attempts per tick; attempted also counts attempts that threw.
                    if (attempted >= 2)
                        break;
                    // The hold is checked before each candidate, so a hold raised mid-tick stops
                    // the remaining candidates.
                    var takeStopReason = UploadingResumeHeldBy();
                    if (takeStopReason != null)
                    {
                        NoteUploadingResumeHeld(takeStopReason, DateTimeOffset.UtcNow);
                        break;
                    }

                    var file = candidate.Key;
                    var img = candidate.Value;
                    var now = DateTimeOffset.UtcNow;

                    // One observation per record per tick, carried through the attempt.
                    UploadingTransferView observation = null;
                    // These default to now and are overwritten only when the record can be read.
                    // For example, a busy record keeps modified equal to now because its
                    // properties are not fetched.
                    DateTimeOffset effectiveQuietSince = now;
                    DateTimeOffset modified = now;
                    DateTimeOffset created = now;
                    UploadingResumePolicy.Decision decision;
                    try
                    {
                        observation = ObserveRecordTransfers(img, operations, now);
                        bool busyNow = UploadingResumePolicy.IsBusy(observation.Verdict);
                        if (busyNow)
                            LogUploadingRecordBusyOnce(img.Id, file, observation, now);

                        // The quiet clock is observed here once per record per tick, with the busy
                        // flag from this observation, and is then combined with the stall time
                        // from the transfer view.
                        effectiveQuietSince = UploadingResumePolicy.EffectiveQuietSince(
                            observation.Verdict,
                            sUploadingResumeQuietClock.Observe(img.Id, busyNow, now),
                            observation.StalledSinceUtc);

                        // Short-circuit: the unsaved-folder lookup runs only when the record is
                        // not busy.
                        bool isCapturedTrialImage = !busyNow
                            && await TryGetSerializedImageAsync(aUnsavedFolder, img.Id) != null;

                        // The ingest's file timestamps, for the eligibility floor.
                        if (!busyNow)
                            modified = (await file.GetBasicPropertiesAsync()).DateModified;

                        created = file.DateCreated;

                        decision = UploadingResumePolicy.Decide(
                            busyNow,
                            false,
                            isCapturedTrialImage,
                            modified,
                            effectiveQuietSince,
                            now);
                    }
                    catch (Exception)
                    {
                        // Any failure while observing or deciding logs the record as unreadable
                        // and moves on without consuming an attempt.
                        LogUploadingResumeDecision(img.Id, file, "unreadable",
                            observation, effectiveQuietSince, now);
                        continue;
                    }

                    // Every non-attempt decision is logged before the branches below count it.
                    if (decision != UploadingResumePolicy.Decision.Attempt)
                        LogUploadingResumeDecision(img.Id, file,
                            UploadingResumePolicy.DecisionName(decision), observation,
                            effectiveQuietSince, now);

                    if (decision == UploadingResumePolicy.Decision.SkipBusy)
                    { busy++; continue; }

                    // Twin: another local copy of this record; a second upload would be
                    // a duplicate. One log line per studyId.
                    if (decision == UploadingResumePolicy.Decision.SkipDuplicateCopies)
                    {
                        twins++;
                        // Add returns true only the first time, so each twin id is logged once per
                        // session.
                        if (sUploadingResumeTwinReported.Add(img.Id))
                            LogUploadingResume(img, file, "skippedDuplicateCopies", null, null,
                                modified, effectiveQuietSince, now, 0L, null, null, false, 0);
                        continue;
                    }

                    // Any other non-attempt decision is counted as young.
                    if (decision != UploadingResumePolicy.Decision.Attempt)
                    { young++; continue; }

                    // Claim the image against a start-sync squat before spending the
                    // pass's attempt.
                    if (!TryClaimForUploadingResume(img.Id))
                    {
                        LogUploadingResumeDecision(img.Id, file, "heldByStartSync", observation,
                            effectiveQuietSince, now);
                        break;
                    }
                    // One attempt per session: success or failure, this studyId is done.
                    sUploadingResumeAttempted.Add(img.Id);

                    // The first qualification for this studyId this session is marked for
                    // the drain's first phase.
                    bool drainPhaseOne = sDrainPhaseOneAttempted.Add(img.Id);

                    CaptureMgr.BeginQuietResumeScope(CaptureMgr.IsWorkerWorking);
                    try
                    {
                        try
                        {
                            // The listing is reused early in a tick. Refresh it after more than
                            // the configured freshness window before another adoption decision.
                            if (listingTimer.Elapsed >= UploadingResumePolicy.TransferListingFreshFor)
                            {
                                operations = await TryGetActiveBackgroundUploadsAsync();
                                if (operations == null)
                                {
                                    NoteUploadingResumeHeld("transfer-list-failed", DateTimeOffset.UtcNow);
                                    // The guard claimed the image for us; hand it back so
                                    // no one waits out the hold on an attempt that never ran.
                                    sUploadingResumeAttempted.Remove(img.Id);
                                    if (drainPhaseOne) sDrainPhaseOneAttempted.Remove(img.Id);
                                    break;       // nothing may start on an unread listing
                                }
                                listingTimer.Restart();
                            }

                            // The cap flag is computed from the session API attempt count before
                            // this call; the count is bumped afterwards only when the call reached
                            // the API.
                            var move = await AttemptUploadingResumeAsync(img, operations,
                                created, now,
                                !UploadingResumePolicy.SessionCapReached(
                                    sUploadingResumeApiAttempts), file, effectiveQuietSince, modified);
                            if (move.Attempted)
                            {
                                attempted++;
                                if (move.CalledApi)
                                    sUploadingResumeApiAttempts++;
                                // Only inserted or re-uploaded outcomes count as started; other
                                // attempted outcomes count only toward attempted.
                                if (move.Outcome == UploadingResumePolicy.Outcome.Inserted ||
                                    move.Outcome == UploadingResumePolicy.Outcome.Reuploaded)
                                    started++;
                                if (move.AuthStopSignal != null)
                                {
                                    // An auth stop signal ends the tick after recording the stop.
                                    StopUploadingResume("auth", move.AuthStopSignal, img.Id);
                                    break;
                                }
                            }
                            else
                            {
                                LogUploadingResumeDecision(img.Id, file, "deferred-" + move.SkipReason,
                                    observation, effectiveQuietSince, now);
                                // A stopped sign-in or a reached session cap is not counted
                                // as a deferral.
                                bool gateDeferral =
                                    string.Equals(move.SkipReason, "authStopped", StringComparison.Ordinal) ||
                                    string.Equals(move.SkipReason, "sessionCap", StringComparison.Ordinal);
                                // Reaching the session cap also triggers the once-only API stop.
                                if (string.Equals(move.SkipReason, "sessionCap", StringComparison.Ordinal))
                                    StopUploadingResumeApiOnce();
                                // A busy skip counts as busy. Auth-stopped and session-cap skips
                                // are counted nowhere. Any other skip reason counts toward the
                                // deferred total.
                                if (string.Equals(move.SkipReason, "busy", StringComparison.Ordinal))
                                    busy++;
                                else if (!gateDeferral)
                                    gatedDeferred++;
                                // A record that never ran its attempt keeps it: the claim
                                // is handed back for a later tick.
                                sUploadingResumeAttempted.Remove(img.Id);
                                if (drainPhaseOne) sDrainPhaseOneAttempted.Remove(img.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A thrown attempt still uses up one of the tick's two attempts, and
                            // its id stays in the attempted set, so it is not retried this
                            // session.
                            attempted++;
                            try
                            {
                                App.LogTelemetry("UploadingResume failed", ex,
                                    new Dictionary<string, string> { { "imageId", img.Id.ToString("D") } });
                            }
                            catch { }
                        }
                    }
                    finally
                    {
                        CaptureMgr.ExitQuietHistoryScope();
                        // The claim is released on every exit from the attempt block, including
                        // the break paths above.
                        ReleaseUploadingResumeClaim();
                    }
                }
            }
            catch (Exception ex)
            {
                try { App.LogTelemetry("UploadingResume failed", ex); } catch { }
            }
            finally
            {
                CompleteLocalQueueQuarantinePass(quarantinePass);

                // A tick that only found busy, duplicate or twin records sends no summary.
                if (attempted > 0 || young > 0 || gatedDeferred > 0)
                {
                    try
                    {
                        string stopReason = Volatile.Read(ref sUploadingResumeStopReason);
                        // Stop properties are attached when a stop reason exists or the API cap
                        // was reported; "cap" is used when only the cap applies.
                        var props = stopReason != null || sUploadingResumeApiCapReported
                            ? new Dictionary<string, string> { { "uploadingResumeStopped", stopReason ?? "cap" } }
                            : null;

                        App.LogTelemetry("UploadingResumeTick", null, props, new Dictionary<string, double>
                        {
                            { "scanned", scanned },
                            { "busy", busy },
                            { "young", young },
                            { "alreadyAttempted", dupes },
                            { "duplicateCopies", twins },
                            { "attempted", attempted },
                            { "completed", started },
                            { "deferred", gatedDeferred },
                            { "sessionApiAttempts", sUploadingResumeApiAttempts },
                            { "ingestRunning", CaptureMgr.IsWorkerWorking ? 1 : 0 },
                            { "operationsListed", operationCount },
                            { "listingMs", listingMs },
                        });
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Exports all images, then upserts a snapshot of the dirty set, with the busy indicator
        /// shown around the work.
        /// </summary>
        private async Task SaveDirtyImgsAsync()
        {
            App.LogTelemetry("SaveDirtyImgsAsync");
            App.PostLiveTower(true, "Saving...");

            // Export failures are swallowed so the upserts still run.
            try { await ExportAllImgs(); } catch { }

            // ToList takes a snapshot, so changes to the dirty set during the upserts do not
            // disturb the loop.
            var snapshot = mDirtyImgs.ToList();
            var tasks = new List<Task>();

            foreach (var img in snapshot)
            {
                // Each upsert is started without awaiting, so all of them run concurrently and are
                // awaited together below.
                var t = CallDataStoreAsync(
                    DataStoreMethod.UpsertImgAsync,
                    new DataStoreMethodArgs { Img = img }).AsAsyncAction().AsTask();
                tasks.Add(t);
            }

            await Task.WhenAll(tasks);

            // The busy indicator is cleared only after every upsert has completed.
            App.PostLiveTower(false, "");
        }
    }
}
