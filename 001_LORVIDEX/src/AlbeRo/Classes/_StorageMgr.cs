/*
 * Keeps the local queue of unsaved images in line with the serialized files on disk. It recognises
 * `<id>.SER` files and `<id>.SER.tmp` staging files by their Guid names, and it counts the queued
 * rows a patient merge would move. It also checks the queue for unreadable rows or stray files,
 * recovers a torn save from its temp file, serializes and restamps images, and runs the
 * timer-driven scheduler for drains, uploading resume, patient retry and evidence-waiter nudges.
 * Writers take, in order, the recovery lock, the frozen-coordination lock, the journal lock and
 * then the local-queue write lease, and they release them in reverse. Static flags switched with
 * Interlocked, single-slot claimed ids and the evidence-waiter register coordinate UI-thread ticks
 * with background tasks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using Windows.Storage;
using Windows.Storage.Search;
using Windows.UI.Popups;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using LORVIDEX.Core.Serialization;
using System.Threading;
using System.Net.Http;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Newtonsoft.Json;
using System.Linq.Expressions;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// True only for a non-null file whose extension is ".SER" in any case and whose display
        /// name parses as a non-empty Guid. For example, "&lt;guid&gt;.SER" passes, while
        /// "&lt;guid&gt;.SER.tmp" fails because its FileType is ".tmp".
        /// </summary>
        internal static bool IsCanonicalSerializedImageFile(StorageFile file) =>
            file != null &&
            string.Equals(file.FileType, ".SER", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(file.DisplayName, out var imageId) &&
            imageId != Guid.Empty;

        /// <summary>
        /// Recognises a staging file by its full name rather than by FileType, because the Guid
        /// sits behind two extensions.
        /// </summary>
        internal static bool IsSerializedImageStagingFile(StorageFile file)
        {
            // The suffix test ignores case, so "<guid>.ser.TMP" also qualifies. A null file is
            // rejected before Name is read.
            if (file == null || !file.Name.EndsWith(".SER.tmp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Strips one extension at a time: "<guid>.SER.tmp" becomes "<guid>.SER" here and
            // "<guid>" on the next line. A name such as "x.SER.tmp" leaves "x", which fails the
            // Guid parse.
            var canonical = Path.GetFileNameWithoutExtension(file.Name);
            var imageIdText = Path.GetFileNameWithoutExtension(canonical);
            // The all-zero Guid is rejected, so a staging file never yields Guid.Empty as an id.
            return Guid.TryParse(imageIdText, out var imageId) && imageId != Guid.Empty;
        }

        /// <summary>
        /// Maps a queue file to its image id. Guid.Empty means "not a queue file", and the
        /// durability check and the temp lookup use that signal to flag stray files and reject
        /// mismatches.
        /// </summary>
        internal static Guid GetLocalQueueImageId(StorageFile file)
        {
            if (IsCanonicalSerializedImageFile(file))
            {
                // IsCanonicalSerializedImageFile has already parsed DisplayName successfully, so
                // the Empty fallback here is never reached in practice.
                return Guid.TryParse(file.DisplayName, out var imageId) ? imageId : Guid.Empty;
            }

            if (IsSerializedImageStagingFile(file))
            {
                // Uses the same double extension strip as IsSerializedImageStagingFile, so both
                // accept exactly the same names.
                var imageIdText = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(file.Name));
                return Guid.TryParse(imageIdText, out var imageId) ? imageId : Guid.Empty;
            }

            // Any other file, including null, maps to Guid.Empty.
            return Guid.Empty;
        }

        // How many Unsaved rows merging patientIdA+patientIdB would move (inclusive undone count).
        // A row is inside a carrier guard: plain sender FKs, or the envelope-only EyeSuite
        // OldImageDataIds member (one token across local JSON/.SER, *.tmp, broadcast backup, and
        // ServerSync import). Distinct image ids only.
        internal async Task<int> CountLocalQueueImagesForMergeAsync(Guid patientIdA, Guid patientIdB, string emrIdA, string emrIdB)
        {
            // The owner patient ids and the EyeSuite photo keys come from the carrier-sender rules
            // for both merge sides. Sets make the membership checks below constant-time.
            var ownerPatientIds = new HashSet<Guid>(LORVIDEX.Core.Queueing.CarrierSenderFk.RetentionPatientIdsForMerge(patientIdA, patientIdB));
            var eyeSuitePhotoKeys = new HashSet<string>(LORVIDEX.Core.Queueing.CarrierSenderFk.RetentionPhotoKeysForMerge(emrIdA, emrIdB));
            // With no owners and no photo keys, no row can match, so the method returns zero
            // without reading the database.
            if (ownerPatientIds.Count == 0 && eyeSuitePhotoKeys.Count == 0)
            {
                return 0;
            }

            // A set keeps the result a count of distinct image ids: two rows that resolve to the
            // same id count once.
            var imageIds = new HashSet<Guid>();

            try
            {
                // Each record is tested in two stages: first as a ServerSync envelope that may
                // retain a photo key, then as plain JSON whose sender or loaded image decides
                // ownership.
                foreach (var record in await LocalQueueDatabase.GetLocalQueueRecordsAsync().ConfigureAwait(false))
                {
                    Guid imgId;

                    bool envelopeRetained;
                    // A record that fails to parse as an envelope is not an error here. It simply
                    // falls through to the JSON path below.
                    try
                    {
                        using (var stream = new MemoryStream(record.ImageBytes))
                        {
                            envelopeRetained = (await ServerSyncUnsavedEnvelope.LoadAsync(stream).ConfigureAwait(false))
                                ?.RetainsEyeSuitePhotoKey(eyeSuitePhotoKeys) == true;
                        }
                    }
                    catch
                    {
                        envelopeRetained = false;
                    }

                    // An envelope that retains one of the photo keys counts under the record's own
                    // Id, with no owner-patient check.
                    if (envelopeRetained)
                    {
                        imgId = record.Id;
                        imageIds.Add(imgId);
                        continue;
                    }

                    try
                    {
                        using (var stream = new MemoryStream(record.ImageBytes))
                        {
                            // Reads the row text once; both the PHI lookup and the sender lookup
                            // use it.
                            var imgSystemText = await stream.LoadStringAsync();
                            var retained = LORVIDEX.Core.Queueing.CarrierSenderFk.RetainsEyeSuitePhotoKey(await UnsavedPatientRepairService.GetPhi(imgSystemText), eyeSuitePhotoKeys);
                            // Picks the owner to test. If the PHI retains a photo key and the row
                            // has a .SER path, the owner is the PatientId of the loaded Img, or
                            // Guid.Empty when it does not load. Otherwise the sender patient id
                            // parsed from the text is used. The row counts only if that id is in
                            // the owner set.
                            if (ownerPatientIds.Contains(retained && !string.IsNullOrWhiteSpace(record.SerializedFilepath)
                                    ? (await UnsavedPatientRepairService.GetImg(record.SerializedFilepath).ConfigureAwait(false))?.PatientId ?? Guid.Empty
                                    : await UnsavedPatientRepairService.GetSenderPatientId(imgSystemText)))
                            {
                                // A matching row whose id cannot be derived is parked on
                                // App.aMergeCount instead of being counted, so it still reaches
                                // the merge reminder.
                                imgId = GetIdFromLocalQueueRecord(record);
                                if (imgId == Guid.Empty)
                                {
                                    // Adding to the reminder list is best-effort; a failure there
                                    // must not end the count.
                                    try { App.aMergeCount.Add(record); } catch { }
                                }
                                else
                                {
                                    imageIds.Add(imgId);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Malformed row (PHI unreadable, or not JSON at all): it can be
                        // neither carrier nor owner for the survivors. Keep its FileTime
                        // on the merge reminder until the photographer decides.
                        try { App.aMergeCount.Add(record); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Best-effort count: the explicit fences (snapshot / sync lease /
                // queue-running) still gate the mutation; log the skip instead of
                // swallowing the whole count.
                try { App.LogTelemetry("MergeMulti::CountLocalQueueImages", ex, new Dictionary<string, string> { { "outIdA", patientIdA.ToString() }, { "outIdB", patientIdB.ToString() } }, null); } catch { }
            }

            // If the outer enumeration throws part-way, the ids gathered so far are still
            // returned, so the count can be lower than the true total.
            return imageIds.Count;
        }

        /// <summary>
        /// Reports whether the local queue holds an unreadable row or a file it cannot account for.
        /// A caller that already holds the local-queue lease (the flag or the lease state) runs the
        /// check directly, because taking the locks again would wait on itself.
        /// </summary>
        internal async Task<bool> HasLocalQueueDurabilityFailureAsync(bool localQueueMutationLeaseHeld = false)
        {
            if (localQueueMutationLeaseHeld || KeepSync.LeaseState.HoldsLease(KeepSync.LeaseState.Context.LocalQueue))
            {
                return await HasLocalQueueDurabilityFailureCoreAsync().ConfigureAwait(false);
            }
            // A caller without the lease waits on the recovery lock first, as the outermost lock
            // of the chain.
            var recovery = App.aLocalQueueRecoveryLock;
            await recovery.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checks the lease again after the wait, because another path may have entered the
                // lease while this call was queued on the recovery lock.
                if (localQueueMutationLeaseHeld || KeepSync.LeaseState.HoldsLease(KeepSync.LeaseState.Context.LocalQueue))
                {
                    return await HasLocalQueueDurabilityFailureCoreAsync().ConfigureAwait(false);
                }
                // A fresh sweep must hold the one frozen-coordination grant and the one App journal write lane.
                // New Archive moves wait in Enqueue/MoveWriter once a sweep request is queued; active phases may finish.
                await (App.aFrozenCoordinationLock ?? throw new InvalidOperationException("Frozen-coordination lock is unavailable during local-queue recovery writes.")).WaitAsync().ConfigureAwait(false);
                try
                {
                    // The journal lock is always taken after the frozen-coordination lock. The
                    // save path uses the same order, so two sweeps cannot each hold one lock while
                    // waiting for the other.
                    await (App.aUpdateConfigFileLock ?? throw new InvalidOperationException("Journal lock is unavailable during local-queue recovery writes.")).WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // The write lease is the innermost step. It is disposed before the journal
                        // and frozen locks are released, which keeps the release order the reverse
                        // of acquisition.
                        using (KeepSync.Lease.OpenWriteLocal(KeepSync.LeaseState.Context.LocalQueue))
                        {
                            return await HasLocalQueueDurabilityFailureCoreAsync().ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        App.aUpdateConfigFileLock.Release();
                    }
                }
                finally
                {
                    App.aFrozenCoordinationLock.Release();
                }
            }
            finally
            {
                recovery.Release();
            }
        }

        private async Task<bool> HasLocalQueueDurabilityFailureCoreAsync()
        {
            // A row counts as a failure when its bytes are null or empty, or when they neither
            // start with '{' (raw JSON) nor yield a study image from a ServerSync envelope.
            var failureRecords = await LocalQueueDatabase.GetLocalQueueRecordsAsync().ConfigureAwait(false);
            // A row whose bytes start with '{' passes without any envelope check, so only non-JSON
            // rows pay for the extraction.
            if (failureRecords.Any(record => record.ImageBytes == null || record.ImageBytes.Length == 0
                    || (record.ImageBytes[0] != (byte)'{'
                            && ServerSyncUnsavedEnvelope.TryExtractStudyImage(record.ImageBytes) == null)))
            {
                return true;
            }

            // Opens the serialized-images subfolder, creating it if it is absent, so a fresh
            // install checks an empty folder rather than throwing.
            var folder = await LocalStorageHelper.LocalSerializedUnsavedImgFolder.CreateFolderAsync("Serialized Unsaved Imgs", CreationCollisionOption.OpenIfExists);
            foreach (var file in await folder.GetFilesAsync(CommonFileQuery.DefaultQuery))
            {
                // Any file that is neither `<id>.SER` nor `<id>.SER.tmp` (for example
                // "<guid>.SER.bak" or "notes.txt") is reported as a failure. The first such file
                // ends the scan.
                if (GetLocalQueueImageId(file) == Guid.Empty)
                {
                    return true;
                }
            }

            // No bad row and no stray file: the queue is considered durable.
            return false;
        }

        // Resolve a queued image's .SER. The DB delete (RecordLocalQueueDeletionStartedAsync) hard-deletes
        // the row but the .SER still unlinks afterwards. A crash between that delete and its file delete,
        // or the older targeted-move callers' missing .SER delete, left a file older than the
        // garbage-collect backstop that no queued record claimed. Serialize and rollback now publish only
        // `<id>.SER`; a `<id>.SER.tmp` file is therefore interrupted-save evidence. Keep it for the exact
        // explicit recover image id.
        private async Task<StorageFile> TryGetSerializedImageTempAsync(Guid imageId)
        {
            // Chooses how to look up the serialized file. With Android scoped storage, a priority
            // flag picks either the stored paths or the folder listing. Otherwise both candidates
            // go to ImgSerializer.BestAvailableSerializedFile, which chooses between them.
            var folder = LocalStorageHelper.LocalSerializedUnsavedImgFolder;
            StorageFile found =
                App.aHasAndroidScopedSerializedImgStorage ?
                (App.aSerializedAndroidFolderPriority ?
                    GetSerializedImageFileFromStoredPaths(folder) :
                    await GetSerializedImageFileFromFolder(folder).ConfigureAwait(false)) :
                LORVIDEX.Core.Serialization.ImgSerializer.BestAvailableSerializedFile(
                    GetSerializedImageFileFromFolder(folder),
                    GetSerializedImageFileFromStoredPaths(folder));
            // A file found by the ordinary lookups must carry the requested id. A mismatch returns
            // null at once, without falling back to the temp search.
            if (found != null)
            {
                return GetLocalQueueImageId(found) == imageId ? found : null;
            }

            // The temp and Android fallbacks run only for the single id held in
            // App.aRecoverQueuedImageId. Every other id stops here.
            if (imageId != App.aRecoverQueuedImageId)
            {
                return null;
            }

            // Builds "<id in D format>" + NewImg.NewImgExt + ".tmp". When NewImgExt is ".SER",
            // this is the staging name IsSerializedImageStagingFile accepts.
            var temp = await folder.TryGetItemAsync(imageId.ToString("D") + NewImg.NewImgExt + ".tmp")
                .AsTask()
                .ConfigureAwait(false);
            // If the name belongs to a folder rather than a file, the `as` cast yields null.
            if (temp != null) return temp as StorageFile;

            // Android serialized storage has two coexisting conventions: a MEDIA_IMAGE row under
            // DCIM (scoped sharing) and, for files written before scoped sharing existed, the
            // conventional Android/media root. ResolveAndroidItemPathAsync can confirm which side
            // owns the id.
            if (App.aHasAndroidScopedSerializedImgStorage &&
                SettingsSystemInfoHelper.IsAndroid() &&
                IAHelper.SafetyValve.IsRunning(key: "UNSAVED." + imageId.ToString("D")))
            {
                // The temp name is tried before the canonical name, so interrupted-save evidence
                // takes priority over a published file.
                string[] androidFileNames =
                {
                    imageId.ToString("D") + NewImg.NewImgExt + ".tmp",
                    imageId.ToString("D") + NewImg.NewImgExt
                };
                // The first name that resolves to a path ends the search, even when the file then
                // fails the id check and null is returned.
                foreach (var androidFileName in androidFileNames)
                {
                    var androidPath = await SettingsSystemInfoHelper.ResolveAndroidItemPathAsync(
                            androidFileName,
                            App.aExternalMediaStoreSerializedDir)
                        .ConfigureAwait(false);
                    if (androidPath != null)
                    {
                        // The resolved file is returned only if its name parses back to the
                        // requested id.
                        return GetLocalQueueImageId(await StorageFile.GetFileFromPathAsync(androidPath)
                            .AsTask()
                            .ConfigureAwait(false)) == imageId ? await StorageFile.GetFileFromPathAsync(androidPath).AsTask().ConfigureAwait(false) : null;
                    }
                }
            }
            return null;
        }

        // The selected recovery row's temp .SER exists but its record is missing. The temp is a
        // COMPLETE prior save: re-commit its bytes as a fresh row before any "image missing" broadcast.
        // Any read/parse/commit error (torn temp) fails closed -> false -> the truthful broadcast.
        private async Task<bool> TryRecoverSerializedImageTempAsync(StorageFile tempFile)
        {
            // Reads the whole temp file into a buffer. A missing or empty buffer cannot be a
            // complete save, so it fails closed.
            var bytesOnDisk = await tempFile.LoadAsBufferAsync().ConfigureAwait(false);
            if (bytesOnDisk == null || bytesOnDisk.Length == 0) return false;

            // Copies the buffer to an array because the envelope extractor, the '{' test and UTF-8
            // decoding all work on byte arrays.
            var bytes = new byte[bytesOnDisk.Length];
            bytesOnDisk.CopyTo(bytes, 0);

            // Dual-format recovery: the crashed save may have been the OLD Save (raw Img JSON, no
            // DEVICE_TAG envelope) exactly as readily as the new Save. Try the envelope first; a
            // raw-JSON temp parses as Img and commits as a revision.
            try
            {
                // Tries the DEVICE_TAG envelope first. A null result means the bytes are not an
                // envelope and must pass the raw-JSON checks.
                var envelope = ServerSyncUnsavedEnvelope.TryExtractStudyImage(bytes);
                if (envelope == null)
                {
                    // The buffer is known to be non-empty here, so reading its first byte is safe.
                    // Only text that starts with '{' is decoded.
                    var text = bytes[0] == (byte)'{' ? System.Text.Encoding.UTF8.GetString(bytes) : null;
                    // Because && binds tighter than ||, a raw temp is rejected when it has no
                    // text, when it contains neither " _hasValue" nor " _value", or when it
                    // deserializes to a null Img.
                    if (text == null
                        || !text.Contains(" _hasValue") && !text.Contains(" _value")
                        || JsonConvert.DeserializeObject<Img>(text) == null)
                    {
                        return false;
                    }
                }

                // StorageFile.Path is used as it stands; it must not be prefixed twice.
                var commitResult = envelope != null
                    ? await LocalQueueDatabase.CommitLocalQueueRecordAsync(
                        new LocalQueueRecord() { SerializedFilepath = tempFile.Path, ImageBytes = bytes },
                        PtsHelper.GetDeviceId(),
                        BroadcastMessage.ImageLocationFile + tempFile.Path).ConfigureAwait(false)
                    : await LocalQueueDatabase.CommitLocalQueueRevisionAsync(
                        new LocalQueueRecord() { SerializedFilepath = tempFile.Path, ImageBytes = bytes },
                        BroadcastMessage.ImageLocationFile + tempFile.Path).ConfigureAwait(false);
                // Any result other than Committed clears the "s_recover_temp_<id>" SafetyValve
                // entry and reports failure, so the caller falls back to the "image missing"
                // broadcast.
                if (commitResult != LocalQueueCommitResult.Committed)
                {
                    IAHelper.SafetyValve.TryRemove(key: "s_recover_temp_" + GetLocalQueueImageId(tempFile), forceRemove: true);
                    return false;
                }
                // The logging is wrapped on its own, so a failing diagnostic cannot turn a row
                // that is already committed into a false result.
                try
                {
                    Debug.WriteLine("SER temp recovery: committed " + GetLocalQueueImageId(tempFile) +
                        (envelope != null ? " (DEVICE_TAG envelope)" : " (raw Img, pre-tag format)"));
                    await App.AppendSupportDiagnosticAsync(
                        "RecoveredSave",
                        "Recovered unsaved row from temp " + tempFile.Name + " imageId=" + GetLocalQueueImageId(tempFile).ToString("D")).ConfigureAwait(false);
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                // A parse or commit exception clears the same SafetyValve entry as a refused
                // commit and records the error before failing closed.
                IAHelper.SafetyValve.TryRemove(key: "s_recover_temp_" + GetLocalQueueImageId(tempFile), forceRemove: true);
                App.TryErrorHistoryNow("RecoverSerializedImgTempAsync", ex);
                return false;
            }
        }

        // Collect unsaved imgs into the queue and serialize if it isn't already, them push the same file onto the queue
        public async Task<bool> SerializeUnsavedImgAsync(Img img, bool localQueueMutationLeaseHeld = false)
        {
            // A caller that already holds the local-queue lease serializes directly. Unlike the
            // durability check, the lease is not checked again after the recovery lock is taken.
            if (localQueueMutationLeaseHeld || KeepSync.LeaseState.HoldsLease(KeepSync.LeaseState.Context.LocalQueue))
            {
                return await SerializeUnsavedImgCoreAsync(img).ConfigureAwait(false);
            }
            // One sweep owns the whole window: it acquires recovery mutex,
            // frozen-coordination (BEFORE journal), journal, then the local queue write
            // lease, then releases exactly once in reverse order.
            var recovery = App.aLocalQueueRecoveryLock;
            // The locks below are taken in the same order as in
            // HasLocalQueueDurabilityFailureAsync, and each one has its own finally, so a throw at
            // any level releases only the locks already taken.
            await recovery.WaitAsync().ConfigureAwait(false);
            try
            {
                // A null lock throws InvalidOperationException before the save begins. The
                // recovery lock is still released by its finally.
                await (App.aFrozenCoordinationLock ?? throw new InvalidOperationException("Frozen-coordination lock is unavailable before an automatic local save.")).WaitAsync().ConfigureAwait(false);
                try
                {
                    await (App.aUpdateConfigFileLock ?? throw new InvalidOperationException("Journal lock is unavailable before an automatic local save.")).WaitAsync().ConfigureAwait(false);
                    try
                    {
                        using (KeepSync.Lease.OpenWriteLocal(KeepSync.LeaseState.Context.LocalQueue))
                        {
                            return await SerializeUnsavedImgCoreAsync(img).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        App.aUpdateConfigFileLock.Release();
                    }
                }
                finally
                {
                    App.aFrozenCoordinationLock.Release();
                }
            }
            finally
            {
                recovery.Release();
            }
        }

        // Re-render a carrier's ORIGINAL pixels through App.aAtomStudyFidelity and overwrite the .SER
        // artifact in place, so the next picker pass uploads the copy. A failed render leaves the old
        // carrier in place.
        private async Task<StorageFile> RestampUploadingSerializedImageAsync(Img img)
        {
            // Returns null, leaving the file untouched, when there is no serialized file or no
            // fidelity renderer is installed.
            var file = await GetSerializedImageFileFromImg(img);
            if (file == null || App.aAtomStudyFidelity == null)
            {
                return null;
            }
            var source = await ImgSerializer.LoadAsync(file);
            // A restamp needs the source's hash, its bytes and the path of its original image.
            // Without any of them there is nothing to re-render from.
            if (source == null || source.StudyImageHash == null || source.ImgBytes == null ||
                string.IsNullOrWhiteSpace(source.ImageSharingAttributes?.OriginalImageFilePath))
            {
                return null;
            }

            // The renderer produces the replacement bytes. Null means the render failed, so the
            // existing carrier stays as it is.
            var bytes = await App.aAtomStudyFidelity(source);
            if (bytes == null)
            {
                return null;
            }

            try
            {
                var snapshot = await file.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
                // Both the file's modified time and its size must still equal the values recorded
                // on img. If either has changed, the file was rewritten since img was read, and
                // the restamp is skipped.
                if (await App.AndroidModifiedDateTimeOf(file).ConfigureAwait(false) != img.FileModifiedDateTime ||
                    Convert.ToUInt64(snapshot.Size) != CommonOps.ConvertBytesToBytesUIntDouble(img.FileSize))
                {
                    return null;
                }

                // Records the expected modified time on the local-queue lease before the file is
                // overwritten.
                await KeepSync.Lease.WriteAsync(
                    KeepSync.LeaseState.Context.LocalQueue,
                    CommonOps.ConvertBytesToBytesUIntDouble(img.FileModifiedDateTime)).ConfigureAwait(false);
                using (var stream = await file.OpenStreamForWriteAsync())
                {
                    // Rewinds and truncates before writing, so a shorter replacement leaves none
                    // of the old bytes behind.
                    stream.Position = 0;
                    stream.SetLength(0);
                    await stream.WriteAsync(bytes);
                    await stream.FlushAsync();
                    stream.Position = 0;
                    // Reads the bytes back from the same stream, capped at
                    // ImgSerializerOptions.MaximumJsonCharacters, to confirm that what was written
                    // parses.
                    var verified = await ImgSerializer.LoadAsync(new KeepSync.ByteBudgetStream(stream, ImgSerializerOptions.MaximumJsonCharacters), null);
                    // The written copy must load with bytes, report itself usable, replay
                    // identically to the source, and have an item date that, formatted as
                    // yyyyMMddHHmmssff, equals the recorded modified time. Any mismatch throws and
                    // is caught below.
                    if (verified?.ImgBytes == null ||
                        verified?.IsUsable() != true ||
                        !Img.AreReplayIdentical(source, verified) ||
                        UInt64.Parse((await file.GetBasicPropertiesAsync()).ItemDate.ToString("yyyyMMddHHmmssff")) !=
                            CommonOps.ConvertBytesToBytesUIntDouble(img.FileModifiedDateTime))
                    {
                        throw new InvalidDataException("The restamped file is not the source replay tree.");
                    }
                }
                // Confirms the file with the new-image exclusions while keeping it on disk
                // (RetainFile true). A failed result rethrows its error into the catch, which
                // returns null.
                var exclusionResult = await KeepSync.NewImgExclusions.ExcludeConfirmedCleanupAsync(
                    file,
                    ImageId: GetIdFromUnsavedImgFile(file),
                    RetainFile: true).ConfigureAwait(false);
                if (!exclusionResult.IsSuccess)
                {
                    throw exclusionResult.Error;
                }
                return file;
            }
            catch (Exception ex)
            {
                App.TryErrorHistoryNow("RestampUploadingSerializedImageAsync", ex);
                return null;
            }
        }

        /// <summary>
        /// Rearms the single one-shot timer for the next due error-log post. The lock keeps the
        /// read of the due time and the timer change together when callers race.
        /// </summary>
        private static void ArmErrorLogPostTimer()
        {
            lock (sErrorLogPostTimerSync)
            {
                var nextDueUtc = sErrorLogPostCoalescer.GetNextDueUtc();
                // Nothing is due, so an existing timer is disabled with Infinite for both due time
                // and period. If no timer exists yet, none is created.
                if (!nextDueUtc.HasValue)
                {
                    if (sErrorLogPostTimer != null)
                    {
                        sErrorLogPostTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    return;
                }

                // Clamps the delay to zero or more, so an overdue post fires at once, and rounds
                // up so the timer never fires a fraction early. For example, 12.3 ms becomes 13.
                var delayMs = Math.Max(0d, (nextDueUtc.Value - DateTimeOffset.UtcNow).TotalMilliseconds);
                // Delays at or beyond int.MaxValue milliseconds are capped, because Timer due
                // times are int.
                var dueTime = delayMs >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(delayMs);
                if (sErrorLogPostTimer == null)
                {
                    // The timer is created on the first arm only. A period of Infinite makes it
                    // one-shot, so every firing must be rearmed explicitly.
                    sErrorLogPostTimer = new System.Threading.Timer(ErrorLogPostTimerElapsed, null, dueTime, Timeout.Infinite);
                    return;
                }

                sErrorLogPostTimer.Change(dueTime, Timeout.Infinite);
            }
        }

        private static void ErrorLogPostTimerElapsed(object state)
        {
            // Only the call that switches the flag from 0 to 1 starts a flush. A tick that finds a
            // flush already running returns without queuing another.
            if (System.Threading.Interlocked.CompareExchange(ref sErrorLogPostFlushRunning, 1, 0) != 0)
            {
                return;
            }

            // The flush is fire-and-forget: the timer callback returns at once.
            _ = FlushDueErrorLogPostsCoreAsync();
        }

        internal Task<int> ArchiveSentToWebUnassignedBacklogOncePerSessionAsync(string trigger)
        {
            // The lock makes the first caller in a session the only one to start the backlog
            // sweep.
            lock (sSentToWebBacklogSweepLock)
            {
                if (sSentToWebBacklogSweptThisSession == 0)
                {
                    sSentToWebBacklogSweptThisSession = 1;
                    return ArchiveSentToWebUnassignedBacklogAsync(trigger);
                }

                // Later calls return the stored sweep task when one is set, and otherwise a
                // completed task with zero.
                return sSentToWebBacklogSweepTask ?? Task.FromResult(0);
            }
        }

        internal static void NoteUploadingResumeSessionTimeout()
        {
            // Only an attempt scope that exists and is active is marked. Outside a resume attempt
            // the call does nothing.
            var scope = sUploadingResumeAttemptScope.Value;
            if (scope != null && scope.Active)
            {
                scope.SessionTimeout = true;
            }
        }

        internal static bool IsUnsavedPersonChoicePending(Guid imageId)
        {
            // Guid.Empty is never reported as pending, which matches the note method ignoring it.
            return imageId != Guid.Empty && sPersonChoiceNotWritten.ContainsKey(imageId);
        }

        internal static void NoteUnsavedPersonChoiceNotWritten(Guid imageId)
        {
            if (imageId == Guid.Empty)
                return;
            // The value is only a marker. Noting the same id twice leaves a single entry.
            sPersonChoiceNotWritten[imageId] = 1;
        }

        private static UnsavedPatientRetryTrace ActiveUnsavedPatientRetryTrace
        {
            get
            {
                // Only an active trace is returned, so the note methods below do nothing outside a
                // retry pass.
                var trace = sUnsavedPatientRetryTrace.Value;
                return trace != null && trace.Active ? trace : null;
            }
        }

        internal static bool IsInUnsavedPatientRetry => ActiveUnsavedPatientRetryTrace != null;

        internal static void NoteUnsavedPatientRetry401(string request)
        {
            var trace = ActiveUnsavedPatientRetryTrace;
            // The first 401 of the pass wins. Later ones do not overwrite it, and a blank request
            // name is stored as "(unnamed request)".
            if (trace != null && trace.Unauthorized == null)
            {
                trace.Unauthorized = string.IsNullOrWhiteSpace(request) ? "(unnamed request)" : request;
            }
        }

        internal static void NoteUnsavedPatientRetrySessionTimeout(string source)
        {
            var trace = ActiveUnsavedPatientRetryTrace;
            if (trace == null)
            {
                return;
            }

            // A session timeout always marks the session dead, but it fills Unauthorized only when
            // no 401 was recorded. For example, after a 401 for "X", Unauthorized stays "X".
            trace.SessionDead = true;
            if (trace.Unauthorized == null)
            {
                trace.Unauthorized = "session-timeout " + (source ?? string.Empty);
            }
        }

        // Inside the retry pass itself the record is never reported as held.
        internal static bool IsHeldByUnsavedPatientRetry(Guid imageId)
        {
            // Guid.Empty is never held, and inside the retry pass nothing is reported as held, so
            // the pass does not block on its own claim.
            if (imageId == Guid.Empty || IsInUnsavedPatientRetry)
            {
                return false;
            }

            lock (sUnsavedPatientRetryRecordLock)
            {
                // A record is held when it is the current retry record or the EyeSuite record
                // being withdrawn.
                return sUnsavedPatientRetryRecordId == imageId || sEyeSuiteWithdrawingImageId == imageId;
            }
        }

        private static bool TryClaimUnsavedPatientRetryRecord(Guid imageId)
        {
            lock (sUnsavedPatientRetryRecordLock)
            {
                // A claim is refused for Guid.Empty and for the record being withdrawn, so retry
                // and withdrawal never own the same image.
                if (imageId == Guid.Empty || sEyeSuiteWithdrawingImageId == imageId)
                {
                    return false;
                }

                // There is one slot: a new claim replaces any earlier retry record id.
                sUnsavedPatientRetryRecordId = imageId;
                return true;
            }
        }

        private static void ReleaseUnsavedPatientRetryClaim(Guid imageId)
        {
            lock (sUnsavedPatientRetryRecordLock)
            {
                // Clears the slot only if it still holds this id, so a late release cannot drop a
                // newer claim.
                if (sUnsavedPatientRetryRecordId == imageId)
                {
                    sUnsavedPatientRetryRecordId = Guid.Empty;
                }
            }
        }

        internal static void NoteUnsavedPatientRetryError(UnsavedPatientRetryErrorStep step, Exception ex)
        {
            var trace = ActiveUnsavedPatientRetryTrace;
            if (trace == null || ex == null)
            {
                return;
            }

            // Keeps the first exception of each step. Insert and any step value not listed fall
            // into the default slot.
            switch (step)
            {
                case UnsavedPatientRetryErrorStep.Lookup:
                    if (trace.LookupError == null) trace.LookupError = ex;
                    break;
                case UnsavedPatientRetryErrorStep.Create:
                    if (trace.CreateError == null) trace.CreateError = ex;
                    break;
                case UnsavedPatientRetryErrorStep.Persist:
                    if (trace.PersistError == null) trace.PersistError = ex;
                    break;
                default:
                    if (trace.InsertError == null) trace.InsertError = ex;
                    break;
            }
        }

        internal static bool UnsavedPatientRetryLookupFailed()
        {
            var trace = ActiveUnsavedPatientRetryTrace;
            // True only during an active pass that has recorded a lookup error.
            return trace != null && trace.LookupError != null;
        }

        private static void EnterUploadingSyncPass()
        {
            lock (sUploadingDriveLock)
            {
                // Counts the sync passes in progress. While the count is above zero, the uploading
                // resume may not claim a record.
                sUploadingSyncPasses++;
            }
        }

        private static void ExitUploadingSyncPass()
        {
            lock (sUploadingDriveLock)
            {
                // Each Enter must be paired with one Exit, or the resume stays denied for the rest
                // of the session.
                sUploadingSyncPasses--;
            }
        }

        private static bool IsHeldByUploadingResume(Guid imageId)
        {
            lock (sUploadingDriveLock)
            {
                // Guid.Empty is never reported as held, even while the slot is empty.
                return imageId != Guid.Empty && sUploadingResumeRecordId == imageId;
            }
        }

        private static bool TryClaimForUploadingResume(Guid imageId)
        {
            lock (sUploadingDriveLock)
            {
                // Drive only when no other writer counts are active — the first sync pass re-reads its scope when this denial clears.
                if (sUploadingSyncPasses > 0)
                {
                    return false;
                }

                // One slot: a successful claim replaces any previous resume record id.
                sUploadingResumeRecordId = imageId;
                return true;
            }
        }

        private static void ReleaseUploadingResumeClaim()
        {
            lock (sUploadingDriveLock)
            {
                // Clears the slot whichever id it held.
                sUploadingResumeRecordId = Guid.Empty;
            }
        }

        /// <summary>
        /// Called on the UI thread each host tick. It checks cheap gates in order (signed in,
        /// online, not on the unsaved page, no update pending, no live ingest), then decides which
        /// drains are due and starts at most one drain run.
        /// </summary>
        public static void NudgeUnsavedAutoSaveDrainIfDue(TimeSpan minInterval)
        {
            try
            {
                var hostNowUtc = DateTimeOffset.UtcNow;

                // Cheap gates only — this body runs on the UI thread per tick. A condition that
                // flips to true re-runs on a later tick.
                if (!CheckIfAuthenticated())
                {
                    // The queue waits for a sign-in; count the tick so a long wait leaves a trace.
                    NoteUnsavedPatientRetryBlockedTick("signed-out", hostNowUtc, minInterval);
                    NoteUploadingResumeHeld("signed-out", hostNowUtc);
                    return;
                }

                var connected = App.IsConnectedToInternet();
                if (!connected)
                {
                    NoteUnsavedPatientRetryBlockedTick("offline", hostNowUtc, minInterval);
                    NoteUploadingResumeHeld("offline", hostNowUtc);
                    return;
                }

                if (App.aCurrentView == typeof(ManageImgsPage))
                {
                    // The (Un)Saved page owns local-queue processing while it's open.
                    NoteUnsavedPatientRetryBlockedTick("unsaved-page", hostNowUtc, minInterval);
                    NoteUploadingResumeHeld("unsaved-page", hostNowUtc);
                    return;
                }
                // When an update is pending, the retry reason names live ingest if the capture
                // worker is busy, so that case is reported under its own reason.
                if (ScheduledUpdateService.HistoryYieldsForUpdate)
                {
                    NoteUnsavedPatientRetryBlockedTick(
                        CaptureMgr.IsWorkerWorking ? "live-ingest" : "update-waiting",
                        hostNowUtc,
                        minInterval);
                    NoteUploadingResumeHeld("update-waiting", hostNowUtc);
                    return;
                }
                // During live ingest only the uploading resume may run. The unsaved drain and the
                // patient retry are skipped, and the resume is throttled by its own last-attempt
                // time.
                if (CaptureMgr.IsWorkerWorking)
                {
                    NoteUnsavedPatientRetryBlockedTick("live-ingest", hostNowUtc, minInterval);
                    if (hostNowUtc - sLastUploadingResumeAttemptUtc >= minInterval)
                    {
                        // The shared drain flag is taken from 0 to 1 before the resume starts. If
                        // it is already set, the tick records "drain-busy" and does not advance
                        // the throttle.
                        if (System.Threading.Interlocked.CompareExchange(ref sUnsavedDrainRunning, 1, 0) == 0)
                        {
                            sLastUploadingResumeAttemptUtc = hostNowUtc;
                            // The drain task is not awaited. Its own try and finally clear the
                            // drain flag.
                            Instance.RunLocalQueueDrainsAsync(unsavedDue: false, uploadingDue: true);
                        }
                        else
                        {
                            NoteUploadingResumeHeld("drain-busy", hostNowUtc);
                        }
                    }
                    return;
                }

                // The unsaved drain is due only off the gallery page, when unassigned images are
                // saved (by the setting or by any device profile), and when at least minInterval
                // has passed since the last attempt. For example, with a 30 s interval, a tick 20
                // s after the last attempt is not due.
                bool unsavedDue = !(App.aCurrentView == typeof(GalleryGridPage))
            && (App.aSaveUnassigned || DeviceInterpretationProfileService.AnyProfileAlwaysPushesUnassigned())
            && (hostNowUtc - sLastUnsavedDrainAttemptUtc) >= minInterval;
                // Throttle by attempt, not success.
                bool uploadingDue = (hostNowUtc - sLastUploadingResumeAttemptUtc)
                    >= minInterval;
                // Failed patient retention rides the same host seam with its own single-flight —
                // never suppressed by the shared-lane guard below.
                if (App.aAutoSave &&
                    (hostNowUtc - sLastUnsavedPatientRetryAttemptUtc) >= minInterval &&
                    System.Threading.Interlocked.CompareExchange(ref sUnsavedPatientRetryRunning, 1, 0) == 0)
                {
                    sLastUnsavedPatientRetryAttemptUtc = hostNowUtc;
                    _ = Instance.RunUnsavedPatientRetryTaskAsync();
                }
                if (!unsavedDue && !uploadingDue)
                {
                    return;   // both throttled; nothing for this tick to do
                }

                // Whether or not a drain starts, the patient retry above has already been
                // considered. Here only one drain run may hold the shared flag.
                if (System.Threading.Interlocked.CompareExchange(ref sUnsavedDrainRunning, 1, 0) != 0)
                {
                    if (uploadingDue)
                    {
                        NoteUploadingResumeHeld("drain-busy", hostNowUtc);
                    }
                    return;   // a drain is already running; no attempt consumed
                }
                // Record the attempt only once a run actually starts (skip branch above
                // leaves the flags BEHIND the throttle, so a busy lane retries promptly).
                if (unsavedDue) sLastUnsavedDrainAttemptUtc = hostNowUtc;
                if (uploadingDue) sLastUploadingResumeAttemptUtc = hostNowUtc;
                // Not awaited. The run releases the shared flag in its finally.
                Instance.RunLocalQueueDrainsAsync(unsavedDue, uploadingDue);
            }
            catch
            {
                // never let the host throw out of an App entry point
            }
        }

        // One running drain at a time. The drains inside still run in order (unsaved move wave
        // first, then uploading resume) and the latch goes back in one settle.
        private async Task RunLocalQueueDrainsAsync(bool unsavedDue, bool uploadingDue)
        {
            // The SafetyValve entry is the cross-path lane. It is separate from
            // sUnsavedDrainRunning, which only stops host ticks from overlapping one another.
            const string laneKey = "unsaved.drain.lane";
            // If another path holds the lane, the drain flag is handed back at once, so a later
            // tick can try again instead of waiting for a run that never started.
            if (!IAHelper.SafetyValve.TryAdd(value: 1, key: laneKey))
            {
                NoteEvidenceNudgeStop(false, "lane busy — the next pass re-arms the nudge");
                NoteUploadingResumeHeld("lane-busy", DateTimeOffset.UtcNow);
                System.Threading.Interlocked.Exchange(ref sUnsavedDrainRunning, 0);
                return;
            }
            try
            {
                if (unsavedDue)
                {
                    var unsavedBegin = DateTimeOffset.UtcNow;
                    await RunUnsavedAutoSaveDrainAsync();
                    App.AppendHostDiagnosticIfSlow(
                        "UnsavedQueueDrain",
                        unsavedBegin,
                        DateTimeOffset.UtcNow,
                        "Unsaved archive phase");
                    // After the unsaved wave, pending evidence nudges run in the same lane, but
                    // only when the retry gate allows a nudge pass.
                    if (AnyEvidenceNudge() && MayRunUnsavedPatientRetryNow(evidenceNudge: true))
                    {
                        var nudgeBegin = DateTimeOffset.UtcNow;
                        await App.AsyncTryCatchAllHandler(
                            async () => await RunUnsavedPatientRetryPassAsync(evidenceNudge: true),
                            exThrownCatchBy: new Func<Exception, Task>(ex =>
                            {
                                App.TryErrorHistoryNow("RunEvidenceWaiverNudgeAsync", ex);
                                NoteEvidenceNudgeStop(true, "pass failed");
                                return Task.CompletedTask;
                            }));
                        App.AppendHostDiagnosticIfSlow(
                            "EvidenceWaveNudge",
                            nudgeBegin,
                            DateTimeOffset.UtcNow,
                            "Evidence re-check nudge phase");
                    }
                    else
                    {
                        // Passing AnyEvidenceNudge() as the flag means the stop reason is
                        // journaled only while nudges are actually waiting.
                        NoteEvidenceNudgeStop(AnyEvidenceNudge(), "a plain pass or another retry driver holds the lane");
                    }
                }
                if (uploadingDue)
                {
                    var uploadingBegin = DateTimeOffset.UtcNow;
                    // The uploading resume runs after the unsaved wave, so both never run at once
                    // within one drain.
                    await TryRunUploadingDriveResumeAsync();
                    App.AppendHostDiagnosticIfSlow(
                        "UploadingResume",
                        uploadingBegin,
                        DateTimeOffset.UtcNow,
                        "Last Image Carrier resume phase");
                }

                // A close-out retry pass runs when waiters remain that have no plan and the retry
                // gate is open.
                if (CloseEvidenceWaitersWithoutPlan() && MayRunUnsavedPatientRetryNow())
                {
                    var closeoutBegin = DateTimeOffset.UtcNow;
                    await App.AsyncTryCatchAllHandler(
                        async () => await RunUnsavedPatientRetryPassAsync(evidenceNudge: false),
                        exThrownCatchBy: ex =>
                        {
                            App.TryErrorHistoryNow("RunEvidenceCloseoutPassAsync", ex);
                            return Task.CompletedTask;
                        });
                    App.AppendHostDiagnosticIfSlow(
                        "EvidenceWaiverCloseout",
                        closeoutBegin,
                        DateTimeOffset.UtcNow,
                        "Evidence re-check close-out phase");
                }
            }
            catch (Exception ex)
            {
                App.TryErrorHistoryNow("RunUnsavedAutoSaveDrainAsync", ex);
            }
            finally
            {
                // The lane is torn down before the drain flag is cleared, so a tick that sees the
                // flag free never finds the lane still taken by this run.
                await App.RespectfulLaneTeardownAsync(laneKey);
                sUnsavedDrainRunning = 0;
            }
        }

        // Evidence-waiver bridge. A waiter's proof only lives in this process's memory; the register
        // lasts a session. Keyed by image id: only waiters enter, the nudge path is scoped by id, and
        // ForgetEvidenceWaiter answers the picker close-out.
        public static void NoteEvidenceWaiter(Img img)
        {
            // Only images that still need identity evidence, have no patient assigned and carry a
            // positive exam time become waiters. Everything else is ignored.
            if (img == null || !img.PatientIdentityNeedsEvidence || img.PatientId != Guid.Empty || img.PatientEvidenceExamMillis <= 0L)
            {
                return;
            }

            lock (sEvidenceWaitersLock)
            {
                // A later call for the same image replaces its waiter with the newer name, exam
                // time and device.
                sEvidenceWaiters[img.Id] = new EvidenceWaiter
                {
                    First = img.PatientFirstName,
                    Last = img.PatientLastName,
                    ExamMillis = img.PatientEvidenceExamMillis,
                    DeviceId = img.DeviceId
                };
            }
        }

        private static void ForgetEvidenceWaiter(Guid imageId)
        {
            lock (sEvidenceWaitersLock)
            {
                // Drops both the waiter and any pending nudge for it, so a closed image cannot be
                // nudged again.
                sEvidenceWaiters.Remove(imageId);
                sEvidenceNudged.Remove(imageId);
            }
        }

        private static Dictionary<Guid, long> TakeEvidenceNudges()
        {
            lock (sEvidenceWaitersLock)
            {
                // Snapshots the pending nudges with their exam times, using 0 when the waiter is
                // gone, and empties the pending set, so every nudge is handed out once.
                var nudges = new Dictionary<Guid, long>();
                foreach (var imageId in sEvidenceNudged)
                {
                    nudges[imageId] = sEvidenceWaiters.TryGetValue(imageId, out var waiter) ? waiter.ExamMillis : 0L;
                }
                sEvidenceNudged.Clear();
                return nudges;
            }
        }

        private static void ReturnEvidenceNudges(IEnumerable<Guid> untried)
        {
            lock (sEvidenceWaitersLock)
            {
                foreach (var imageId in untried)
                {
                    // Untried nudges go back only if their waiter still exists. A waiter forgotten
                    // in the meantime is not revived.
                    if (sEvidenceWaiters.ContainsKey(imageId))
                    {
                        sEvidenceNudged.Add(imageId);
                    }
                }
            }
        }

        private static bool AnyEvidenceNudge()
        {
            lock (sEvidenceWaitersLock)
            {
                return sEvidenceNudged.Count > 0;
            }
        }

        /// <summary>
        /// Called after an image is saved. The saved image stops being a waiter, and each remaining
        /// waiter that the name-and-same-day rule says the save could prove is marked for a
        /// re-check.
        /// </summary>
        public void RecheckEvidenceWaitersAfterSave(Img saved)
        {
            try
            {
            if (saved == null) return;
            bool nudged;
            int nudgedCount;
            lock (sEvidenceWaitersLock)
            {
                sEvidenceWaiters.Remove(saved.Id);
                sEvidenceNudged.Remove(saved.Id);
                foreach (var candidate in sEvidenceWaiters)
                {
                    // Compares the waiter's name, exam time and device with the saved image's
                    // name, capture date and device, using local time for the same-day test.
                    if (LORVIDEX.Core.Patients.NameAndSameDayRule.CouldProve(
                        candidate.Value.First, candidate.Value.Last, candidate.Value.ExamMillis, candidate.Value.DeviceId,
                        saved.PatientFirstName, saved.PatientLastName, saved.CaptureDate, saved.DeviceId,
                        TimeZoneInfo.Local))
                    {
                        sEvidenceNudged.Add(candidate.Key);   // next host-timer pass re-checks it now
                    }
                }
                // The count covers every pending nudge, including ones left from earlier saves,
                // not only those this save added.
                nudged = sEvidenceNudged.Count > 0;
                nudgedCount = sEvidenceNudged.Count;
            }
            if (nudged)
            {
                // Starts a nudge pass now if the retry lane is free. Otherwise a follow-up is
                // scheduled, so the marked waiters still get a pass.
                var start = StartEvidenceNudgePass();   // genuinely new identity information while the lane is free
                if (!start) ScheduleEvidenceNudgeFollowUp();   // lane busy: make sure the nudge still has a driver
                // The diagnostic is not awaited, so journaling cannot delay the save path.
                App.AppendSupportDiagnosticAsync("AutoSave",
                    $"Evidence re-check: nudged={nudgedCount} after imageId={saved.Id:D} start={(start ? "started" : "lane-busy")}", null);
            }
            }
            catch (Exception ex)
            {
                try { App.LogTelemetry("AutoSaveEvidenceRecheck failed", ex, null, null); } catch { }
            }
        }

        // A tiny delayed task (no second timer subsystem) guarantees a waiting nudge has a consumer
        // within seconds; the swap clears the flag so a later save can arm the next one.
        private void ScheduleEvidenceNudgeFollowUp()
        {
            // At most one follow-up is pending at a time. Later saves do nothing until the flag is
            // cleared.
            if (System.Threading.Interlocked.CompareExchange(ref sEvidenceNudgeFollowUpScheduled, 1, 0) != 0)
            {
                return;
            }
            Task.Run(async () =>
            {
                await App.AsyncTryCatchAllHandler(
                    async () =>
                    {
                        // Waits the configured number of seconds off the UI thread, then moves the
                        // decision onto the main dispatcher.
                        await Task.Delay(TimeSpan.FromSeconds(Constants.Options.kEvidenceWaiterNudgeFollowUpSeconds));
                        App.MainDispatcher.TryEnqueue(new Windows.System.DispatcherQueueHandler(() =>
                        {
                            // The flag is cleared as soon as the follow-up runs, so a save made
                            // during this run can schedule the next follow-up.
                            Interlocked.Exchange(ref sEvidenceNudgeFollowUpScheduled, 0);
                            // A close-out takes priority when waiters have no plan and the retry
                            // gate is open. Otherwise a nudge pass starts only if nudges are still
                            // pending.
                            if (CloseEvidenceWaitersWithoutPlan() && MayRunUnsavedPatientRetryNow())
                            {
                                _ = Instance.RunUnsavedPatientRetryTaskAsync();
                            }
                            else
                            {
                                Instance.StartEvidenceNudgePassIfPending();
                            }
                        }));
                    },
                    exThrownCatchBy: ex =>
                    {
                        // The error path also clears the flag, so a failed follow-up does not stop
                        // later ones from being scheduled.
                        Interlocked.Exchange(ref sEvidenceNudgeFollowUpScheduled, 0);
                        App.TryErrorHistoryNow("EvidenceWaveFollowUp", ex);
                        return Task.CompletedTask;
                    });
            });
        }

        private bool StartEvidenceNudgePass()
        {
            // Shares the single-flight flag with the host-timer retry. Returning false tells the
            // caller to schedule a follow-up.
            if (System.Threading.Interlocked.CompareExchange(ref sUnsavedPatientRetryRunning, 1, 0) != 0)
            {
                return false;   // another retry driver owns the lane
            }
            Task.Run(async () =>
            {
                await App.AsyncTryCatchAllHandler(
                    async () => await RunUnsavedPatientRetryPassAsync(evidenceNudge: true),
                    exThrownCatchBy: ex =>
                    {
                        App.TryErrorHistoryNow("RunEvidenceWaveNudgeAsync", ex);
                        return Task.CompletedTask;
                    });
            });
            return true;
        }

        // Start the nudge pass now if the lane is free.
        private void StartEvidenceNudgePassIfPending()
        {
            // Does nothing when no nudge is pending, so idle follow-ups do not claim the retry
            // lane.
            if (AnyEvidenceNudge())
            {
                StartEvidenceNudgePass();
            }
        }

        // Why the evidence re-check chain ended — journal only when a nudge chain may be in
        // progress so ordinary held-row passes stay silent.
        private static void NoteEvidenceNudgeStop(bool evidenceNudge, string why)
        {
            // Silent unless a nudge chain may be running, so routine passes add no journal lines.
            if (evidenceNudge)
            {
                App.AppendSupportDiagnosticAsync("AutoSave", "Evidence re-check stopped: " + why, null);
            }
        }

        // The re-check's shared lane can be held by a slow drain/send pass, so a nudge then finds no
        // free lane. Journal a rate-limited line so "why didn't my held row move?" is answerable.
        private static void NoteEvidenceNudgeBlocked(string blockedBy)
        {
            var now = DateTimeOffset.UtcNow;
            // Rate-limited to one report per 30 minutes, and the time is stamped before logging,
            // so a failing logger cannot cause repeated attempts.
            if (now - sEvidenceNudgeBlockedReportedUtc < TimeSpan.FromMinutes(30d))
            {
                return;
            }

            sEvidenceNudgeBlockedReportedUtc = now;
            try
            {
                App.LogTelemetry("AutoSaveEvidenceRecheckBlocked", null, new Dictionary<string, string>
                {
                    { "blockedBy", blockedBy ?? string.Empty }
                }, null);
            }
            catch { }
        }

        private static bool MayRunUnsavedPatientRetryNow(bool evidenceNudge = false)
        {
            // A null block reason means the retry may run. The nudge flag is passed on so the
            // reason check can treat nudge passes differently.
            return UnsavedPatientRetryBlockReason(evidenceNudge) == null;
        }

        private static bool IsUnsavedPatientRetryStoppedNow()
        {
            // When the retry book reports that its stop has just lifted, the 401 counter is reset
            // and the lift is logged with the session attempt count. The stopped state is returned
            // either way.
            var stopped = sUnsavedPatientRetryBook.IsStopped(DateTimeOffset.UtcNow, out var stopLifted);
            if (stopLifted)
            {
                sUnsavedPatientRetryRecord401s = 0;
                try
                {
                    App.LogTelemetry("UnsavedPatientRetryStopLifted", null, null, new Dictionary<string, double>
                    {
                        { "sessionAttempts", sUnsavedPatientRetryBook.Attempts }
                    });
                }
                catch { }
            }
            return stopped;
        }

        private static void NoteUnsavedPatientRetryBlockedTick(string reason, DateTimeOffset nowUtc, TimeSpan minInterval)
        {
            // Counts only with auto-save on and at most once per minInterval. It shares the
            // timestamp used by real retry attempts, so blocked ticks and runs use the same
            // throttle.
            if (!App.aAutoSave || nowUtc - sLastUnsavedPatientRetryAttemptUtc < minInterval)
            {
                return;
            }

            sLastUnsavedPatientRetryAttemptUtc = nowUtc;
            CountUnsavedPatientRetryBlocked(reason);
        }

        // Reported once per session after a dozen blocked ticks.
        private static void CountUnsavedPatientRetryBlocked(string blockedBy)
        {
            // Each counted tick increments the total. Only the twelfth and later ticks can report,
            // and the report is sent once per session with the reason of the tick that reached the
            // threshold.
            sUnsavedPatientRetryBlockedTicks++;
            if (sUnsavedPatientRetryBlockedTicks >= 12 && !sUnsavedPatientRetryBlockedReported)
            {
                sUnsavedPatientRetryBlockedReported = true;
                try
                {
                    App.LogTelemetry("UnsavedPatientRetryBlocked", null,
                        new Dictionary<string, string> { { "blockedBy", blockedBy } },
                        new Dictionary<string, double> { { "blockedTicks", sUnsavedPatientRetryBlockedTicks } });
                }
                catch { }
            }
        }
    }
}
