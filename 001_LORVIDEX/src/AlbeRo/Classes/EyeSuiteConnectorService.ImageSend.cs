using CSJ2K;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.Queueing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        private async Task<SendOutcome> SendImageAsync(EyeSuiteImageItem item, EyeSuitePassContext pass, EyeSuiteSendMode mode,
            bool chartAcknowledged)
        {
            string key = item.Key;
            var image = item.Image;
            var images = pass.Images;
            var ct = pass.Ct;
            var imageLog = ImageLogText(key, image);
            if (images == null) return SendOutcome.NotYet;
            // Holding-off only defers the non-forced pass: a forced pass means the
            // operator asked to look again, so it checks every image at once.
            if (mode == EyeSuiteSendMode.None)
            {
                var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (IsImageBackingOff(key, nowTicks)) return SendOutcome.Skipped;
            }
            if (IsAlreadyHandled(key, mode)) return SendOutcome.Skipped;
            if (SignInOfficeDiffers())
            {
                // The operator's photos must not go to another office -- nor
                // into that office's ledger. Nothing is read yet, so the
                // wrong sign-in surfaces before any image file is touched.
                await ReportOfficeMismatchAsync("send").ConfigureAwait(false);
                return SendOutcome.Refused;
            }
            // The local queue must still belong to the office this pass started
            // for; otherwise the image is left for a later pass.
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var localOwnership) ||
                !string.Equals(ScopeKeyOf(localOwnership), mStateScope, StringComparison.Ordinal))
            {
                return SendOutcome.NotYet;
            }
            var device = images.DeviceOf(image);
            var identity = item.Identity;
            var extractedData = identity.ToExtractedData(device);
            if (extractedData == null) return SendOutcome.Skipped;
            var fileRead = await ReadImageFileAsync(image, images, mode, ct).ConfigureAwait(false);
            if (fileRead.Problem != EyeSuiteImageFileProblem.None)
                return await HoldImageForFileProblemAsync(fileRead, key, image, imageLog, images).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // ---- Already in DradeZa's cloud? ---------------------------
            // A question that does not answer -- a timeout or a lookup
            // DradeZa reports unusable -- holds the photo and tries again
            // on a later pass.
            var gateApplies = EyeSuiteImageCloudMatch.GateApplies(mode);
            // ---- Uncertain chart? HOLD --------------------------------------
            // Unless the chart was already acknowledged, an uncertain chart in
            // DradeZa holds the photo instead of sending it.
            var checkChart = EyeSuiteChartCheck.HoldWhenChartUncertain && !chartAcknowledged;
            OptosAdvanceCloudPresence? cloudPresence = null;
            EyeSuitePersonCloudFacts cloudFacts = null;
            if (gateApplies || checkChart)
            {
                try
                {
                    var cloudFactsRead = await GuardAsync<CellChekPersonCloudFacts>(
                        OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(
                            identity.LastName, identity.FirstName, identity.DateOfBirth),
                        CloudCheckTimeout, ct, "cloud check").ConfigureAwait(false);
                    cloudFacts = PersonFactsOf(cloudFactsRead);
                }
                catch (EyeSuiteFolderTimeoutException)
                {
                    // DradeZa's API did not answer inside the window; the
                    // dead call still drains on its own, this pass moves on.
                    return await ImageCloudCheckFailedAsync(key,
                        "DradeZa's already-there check did not answer in time; no photo was sent.")
                        .ConfigureAwait(false);
                }
                if (cloudFacts == null || cloudFacts.Status == OptosAdvanceCloudPresence.Failed)
                    return await ImageCloudCheckFailedAsync(key,
                        "DradeZa's already-there check could not look the patient up; no photo was sent.")
                        .ConfigureAwait(false);
                cloudPresence = cloudFacts.Status;
            }
            var recheck = await SendImageAsync(key, image, pass, imageLog).ConfigureAwait(false);
            if (recheck != SendOutcome.HandedOver) return recheck;
            if (cloudFacts != null)
            {
                if (gateApplies)
                {
                    var evaluation = images.Plan.Evaluated.FirstOrDefault(evaluated => evaluated.Key == key);
                    var slot = evaluation != null
                        ? EyeSuiteImageCloudMatch.SlotOf(evaluation, device)
                        : new EyeSuiteImageCloudSlot(key, device, identity.Eye, identity.CapturedAt, false);
                    var personSlots = EyeSuiteImageCloudMatch.SlotsOfPerson(images.Plan.Evaluated, image,
                        images.DeviceOf, images.SentKeys, mDatabaseId, PersonPatientKeys(image));
                    if (EyeSuiteImageCloudMatch.IsAlreadyInCloud(cloudFacts, slot, personSlots))
                    {
                        var foundBytes = fileRead.Bytes == null ? -1L : fileRead.Bytes.Length;
                        if (!await TryWriteLedgerAsync(key, imageLog,
                                () => RecordImageFoundInCloud(key, foundBytes), false).ConfigureAwait(false))
                            return SendOutcome.Skipped;   // the hand-over did not happen
                        ClearImageNote(key);
                        images.SentKeys.Add(key);
                        // The photo is in DradeZa now: its failure streak is
                        // over, so a later retirement of the same row starts from zero again.
                        if (EyeSuiteImageSaveFailures.ForgetPhoto(mLedger, key))
                        {
                            mImageSaveFailuresInARow.Remove(key);
                            mLedgerDirty = true;
                        }
                        var skipIndex = Interlocked.Increment(ref mImagesCloudSkipped);
                        await RecordThrottledStageAsync("eyesuite-image-cloud-skip",
                            "Photos the cloud already held were not sent again. "
                            + "skippedSoFar=" + skipIndex.ToString(CultureInfo.InvariantCulture)
                            + " last=" + imageLog).ConfigureAwait(false);
                        return SendOutcome.AlreadyInCloud;
                    }
                }
                var hold = checkChart ? EyeSuiteChartCheck.Evaluate(cloudFacts) : null;
                if (hold != null)
                {
                    // HOLD's retry backoff is counted from this write, not from
                    // 'first found', so a chart that stays uncertain is re-read later.
                    ImageHold(key, EyeSuiteImageNoteKind.ChartUncertain,
                        DateTime.UtcNow.Ticks + ChartHoldRecheck.Ticks, EyeSuiteImageFileProblem.None, hold);
                    var chartHeld = Interlocked.Increment(ref mImagesChartHeld);
                    await RecordThrottledStageAsync("eyesuite-image-chart-hold",
                        "A photo is held: its chart in DradeZa is not certain; nothing was sent. "
                        + imageLog + " " + hold.LogText + " mode=" + mode
                        + " heldSoFar=" + chartHeld.ToString(CultureInfo.InvariantCulture))
                        .ConfigureAwait(false);
                    return SendOutcome.ChartHeld;
                }
            }
            if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
                return SendOutcome.NotYet;
            {
                lock (mStateLock)
                {
                    mImageFolderState = EyeSuiteImageFolderState.Reachable;
                    mImageFolderRoot = null;
                    mImageFolderCheck = EyeSuiteImageFolderCheck.ByLane(
                        EyeSuiteImageFolderState.Reachable, DateTime.Now);
                }
                // ---- Step 1 preparation ------------------------------------
                // The connector carries the verified identity, exact source bytes
                // and destination context to the Hand-Over.
                var bytes = fileRead.Bytes;
                var sha = Sha256Hex(bytes);
                var marker = mode == EyeSuiteSendMode.Again ? sha : null;
                var databaseId = mDatabaseId;
                var handover = new EyeSuiteHandOver
                {
                    Key = key,
                    LogText = imageLog + " bytes="
                              + ((long)bytes.Length).ToString(CultureInfo.InvariantCulture)
                              + " crc=" + fileRead.Crc.Verdict,
                    WorkingName = item.WorkingName(databaseId, WorkingNameMarker, marker),
                    Bytes = bytes,
                    Sha = sha,
                    ExtractedData = extractedData,
                    // EyeSuite's inbound directory is already the canonical folder;
                    // these labels are display/log values only.
                    OriginFolderPath = "eyesuite-image://" + pass.Settings.Describe(),
                    OriginFileName = item.WorkingName(databaseId, string.Empty, marker),
                    // The identity date was captured before any digest/hand-off.
                    ExamDate = identity.CapturedAt.Value,
                    Source = EyeSuitePrintoutSource.EyeSuiteOwn,
                    DatabaseId = databaseId,
                    IsPhoto = true,
                    RecordLedger = () => RecordImageDecided(key, image, bytes.Length, sha),
                };
                // Watch first: the copy's events can begin before the Hand-Over
                // call returns.
                var watchName = System.IO.Path.GetFileNameWithoutExtension(handover.WorkingName);
                WatchPhotoHandoff(watchName, key, databaseId);
                var result = await HandOverAsync(handover, pass.Generation).ConfigureAwait(false);
                if (result != SendOutcome.HandedOver
                    && result != SendOutcome.AlreadyWaiting)
                {
                    // Hand-Over never handed this file over, or explicitly reported
                    // its named row missing: clean the watch up and close the window.
                    // AlreadyWaiting keeps both because that same file's queued row
                    // has ALREADY been watched and will finalize independently.
                    mPhotoHandoffs.TryRemove(watchName, out _);
                }
                if (result == SendOutcome.Failed)
                    // Like the eye printouts: the ledger row is NOT written, so the
                    // next pass tries again on its own.
                    ImageHoldAfterFailure(key, EyeSuiteImageNoteKind.HandOffFailed, EyeSuiteImageFileProblem.None);
                else if (result == SendOutcome.HandedOver
                         || result == SendOutcome.AlreadyWaiting)
                {
                    ClearImageNote(key);
                    images.SentKeys.Add(key);
                    if (result == SendOutcome.HandedOver)
                    {
                        NoteFirstPhotoSent(databaseId, key);
                        NotePersonHandedOver(key, identity.LastName, identity.FirstName,
                            identity.DateOfBirth, cloudPresence, pass);
                    }
                }
                return result;
            }
        }
        private async Task<bool> TryWriteLedgerAsync(string key, string logText, Action write,
            bool persistNow = true)
        {
            try
            {
                write();
                TouchSnapshot();
                if (persistNow)
                    await PersistLedgerAsync().ConfigureAwait(false);
                else
                    mLedgerDirty = true;
                return true;
            }
            catch (Exception exception)
            {
                mLedgerDirty = true;
                HoldAfterFailure(key, EyeSuiteUnitNoteKind.HandOffFailed);
                await RecordThrottledStageAsync("eyesuite-ledger-write-failed",
                    "The EyeSuite seen ledger could not be written; it is looked at again later. "
                    + logText + " exceptionType=" + exception.GetType().Name
                    + " hresult=0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture))
                    .ConfigureAwait(false);
                return false;
            }
        }
    }
}
