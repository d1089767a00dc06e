/*
 * Moves one validated IMAGEnet photo snapshot into the app's Working folder, and lazily loads the
 * saved activity history. IngestPhotoAsync checks its run and sign-in gates, resolves device and
 * patient identity, and stores a persisted handoff reservation and a registry entry keyed by the
 * working name before any copy. It then stages the snapshot bytes in a temporary file, checks
 * their size and SHA-256, checks the gates again, and copies the file into Working. Any abort or
 * failure withdraws the reservation and registry entry, and the staging file is emptied and
 * deleted whenever one was created. EnsureActivityLoadedAsync fills mActivity from local storage
 * once, under a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Queueing;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Returns true only when the photo ends up in Working, either newly copied or already
        /// there. Every gate or failure path returns false, and the success counters and activity
        /// entries are only updated on the true path.
        /// </summary>
        private async Task<bool> IngestPhotoAsync(int generation, ImageNet5ConnectorService.PhotoCandidate candidate, ImageNet5SqlReader reader, ImageNet5ConnectorService.ValidatedSnapshot snapshot, bool isRevision)
        {
            // Manual runs skip the connector-enabled switch, and only non-manual runs set the
            // health state to stopped.
            if (!IsGenerationActive(generation) || (generation != ManualGeneration && !App.aImageNet5ConnectorEnabled) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
            {
                if (generation != ManualGeneration)
                {
                    SetHealthState("stopped");
                }
                return false;
            }

            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "imagenet5-copy-failed", "phase=working-folder-missing", false);
                return false;
            }

            // The tenant and location scope is captured once here. Later gates compare against it,
            // so a scope change partway through the ingest aborts it.
            LocalQueueOwnershipStamp ownership;
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out ownership))
            {
                await SetFailureAsync("copy failed", "imagenet5-copy-failed", "phase=authenticated-scope-unavailable", false);
                return false;
            }

            MediaRow row = candidate.Row;
            ImageNet5DeviceName device = ImageNet5DeviceNaming.ForProcedure(row.ProcedureName);
            // The result of Add gates the report, so an unknown procedure name is only recorded
            // when it is newly added to mReportedUnknownProcedures.
            if (!device.IsKnownProcedure && device.ProcedureName != null && mReportedUnknownProcedures.Add(device.ProcedureName))
            {
                await ImageNet5ConnectorService.RecordStageAsync("imagenet5-unknown-procedure", "A Media.ProcedureName outside the device table fell back to the fundus device. procedureName=" + ImageNet5ConnectorService.SafeDiagnosticText(device.ProcedureName, 64));
            }

            PatientIdentityRow identityRow = null;
            // With no PatientUid, Resolve is given a null identity row.
            if (row.PatientUid.HasValue)
            {
                identityRow = await reader.ReadIdentityAsync(row.PatientUid.Value);
            }

            ImageNet5IdentityResult identity = ImageNet5Identity.Resolve(identityRow, row, device.DeviceName);
            Dictionary<string, string> extractedData = ImageNet5ConnectorService.BuildExtractedData(identity, device);
            string workingName = ImageNet5ConnectorService.ChooseWorkingName(row.MediaUid, snapshot.ContentSha256, isRevision, snapshot.FileType);
            // For a working name such as "abc.jpg" the key is "abc". The same key ties together
            // the reservation, the registry entry and the origin cleanup in the catch.
            string handoffKey = Path.GetFileNameWithoutExtension(workingName);
            // The reservation is written and persisted before any file is created, so a record of
            // the pending handoff exists while the copy is under way.
            mHandoffReservations[handoffKey] = new ImageNet5ConnectorService.DurableHandoffReservation(handoffKey, Path.Combine(candidate.SourceFolderPath ?? string.Empty, candidate.SourceFileName ?? string.Empty), ownership.TenantId, ownership.LocationId, mFingerprint, extractedData);
            await PersistHandoffReservationsAsync();
            ConnectorHandoffRegistry.Register(handoffKey, extractedData, ownership);

            StorageFile stagingFile = null;
            bool alreadyInWorking = false;
            try
            {
                try
                {
                    // The earlier awaits may have let sign-in, auto-save or scope change. If so,
                    // the reservation and registry entry are withdrawn before anything is written.
                    if (!(IsGenerationActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated() && ImageNet5ConnectorService.OwnershipMatchesCurrentScope(ownership)))
                    {
                        ConnectorHandoffRegistry.Discard(handoffKey);
                        await RemoveHandoffReservationAsync(handoffKey);
                        return false;
                    }

                    // FailIfExists, together with the name from sStaging.Next, keeps this staging
                    // file from overwriting another one.
                    stagingFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(ImageNet5ConnectorService.sStaging.Next(snapshot.FileType), CreationCollisionOption.FailIfExists);
                    await FileIO.WriteBufferAsync(stagingFile, CryptographicBuffer.CreateFromByteArray(snapshot.Bytes));

                    BasicProperties properties = await stagingFile.GetBasicPropertiesAsync();
                    // A size mismatch throws into the catch below, which undoes the handoff and
                    // reports a file failure.
                    if (ImageNet5ConnectorService.CheckedSize(properties.Size) != snapshot.Bytes.Length)
                    {
                        throw new IOException("The app-owned staging copy size did not match the validated snapshot.");
                    }

                    // The staged bytes are read back and hashed, so Working only gets content
                    // whose SHA-256 equals the validated snapshot's.
                    IBuffer stagedBuffer = await FileIO.ReadBufferAsync(stagingFile);
                    if (!string.Equals(ImageNet5ConnectorService.HashHex(stagedBuffer), snapshot.ContentSha256, StringComparison.Ordinal))
                    {
                        throw new IOException("The app-owned staging copy hash did not match the validated snapshot.");
                    }

                    // This is the last gate before the file becomes visible in Working. It is
                    // repeated because the staging writes and reads were awaited.
                    if (!(IsGenerationActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated() && ImageNet5ConnectorService.OwnershipMatchesCurrentScope(ownership)))
                    {
                        ConnectorHandoffRegistry.Discard(handoffKey);
                        await RemoveHandoffReservationAsync(handoffKey);
                        return false;
                    }

                    // The origin is recorded before the copy. If anything later throws, the catch
                    // removes it by handoffKey.
                    CaptureMgr.TrackWorkingFileOrigin(null, workingName, candidate.SourceFolderPath, candidate.SourceFileName, default(DateTimeOffset?));
                    try
                    {
                        StorageFile workingFile = await stagingFile.CopyAsync(App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                        CaptureMgr.NoteTodayWorkingArrival(identity.CaptureDate, workingFile, true);
                    }
                    catch (Exception copyError) when (copyError.HResult == -2147024713)
                    {
                        // A copy that fails only because the working name already exists counts as
                        // success. The reservation is kept and the activity reads "already waiting
                        // in Working".
                        alreadyInWorking = true;
                    }
                }
                catch (Exception failure)
                {
                    // Any other exception from staging, checking or copying undoes the registry
                    // entry, the origin and the reservation, then reports the failure as "copy" or
                    // "revision-copy".
                    ConnectorHandoffRegistry.Discard(handoffKey);
                    CaptureMgr.RemoveFromWorkingFolderOrigins(handoffKey);
                    await RemoveHandoffReservationAsync(handoffKey);
                    await SetFileFailureAsync(isRevision ? "revision-copy" : "copy", failure);
                    return false;
                }
            }
            finally
            {
                // Cleanup runs on every exit once the staging file exists. The file is truncated
                // to zero bytes before deletion, and errors are swallowed so cleanup cannot
                // replace the method's result.
                if (stagingFile != null)
                {
                    try
                    {
                        await FileIO.WriteBytesAsync(stagingFile, new byte[0]);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await stagingFile.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch
                    {
                    }
                }
            }

            // The upload size is recorded before the identity check, so parked photos are counted
            // too.
            RecordUploadSize(OwedPhotoLane, ImageNet5ConnectorService.LedgerKey(row.MediaUid), snapshot.Bytes.Length);
            // An unresolved identity does not stop the ingest. The photo is already in Working and
            // is only counted and logged as parked.
            if (!identity.IsResolved)
            {
                Interlocked.Increment(ref mParkedCount);
                ImageNet5ParkedIdentity parked = identity as ImageNet5ParkedIdentity;
                await ImageNet5ConnectorService.RecordStageAsync("imagenet5-identity-parked", "Identity was handed to the existing Unassigned path. reason=" + (parked == null ? "unknown" : parked.ReasonDetail) + " lane=photo");
            }

            Interlocked.Increment(ref mIngestedCount);
            // The label is chosen in order: an existing working file first, then a revision, then
            // a plain copy.
            await RecordActivityAsync(ImageNet5BrowseItemKind.Photo, alreadyInWorking ? "already waiting in Working" : isRevision ? "copied (new version)" : "copied", generation == ManualGeneration ? "manual" : "lane", ImageNet5ConnectorService.IdentityMrn(identity), identity.Eye, row.MediaUid, identity.CaptureDate);
            await RecordThrottledStageAsync("imagenet5-ingested", "IMAGEnet photos copied into the existing Working pipeline. total=" + IngestedCount.ToString(CultureInfo.InvariantCulture) + " parked=" + ParkedCount.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Does nothing after the first successful run.
        /// </summary>
        private async Task EnsureActivityLoadedAsync()
        {
            if (mActivityLoaded)
            {
                return;
            }

            List<ImageNet5ActivityEntry> loaded = null;
            try
            {
                StorageFile activityFile = await ApplicationData.Current.LocalFolder.TryGetItemAsync(ActivityFileName) as StorageFile;
                if (activityFile != null)
                {
                    string json = await FileIO.ReadTextAsync(activityFile);
                    loaded = ImageNet5ConnectorService.DeserializeActivity(json);
                }
            }
            catch
            {
                loaded = null;
            }

            // The flag is checked again under the lock because two callers can both pass the first
            // check during the file await. Only the first caller to get the lock applies its
            // result, and at most 50 loaded entries are kept.
            lock (mActivity)
            {
                if (!mActivityLoaded)
                {
                    mActivity.Clear();
                    if (loaded != null)
                    {
                        mActivity.AddRange(loaded.Take(50));
                    }
                    mActivityLoaded = true;
                }
            }
        }
    }
}
