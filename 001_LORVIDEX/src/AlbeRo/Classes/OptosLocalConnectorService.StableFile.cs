/*
 * Copies one stable secondary-folder photo into the app's Working folder, or skips it when the
 * cloud already holds it. Before touching disk it checks the run generation, the connector and
 * auto-save settings, authentication, the Working folder, the local queue ownership and the store
 * grant, and resolves the file's database identity. The identity is reserved as a durable handoff
 * keyed by the output stem before any bytes are written. The validated snapshot bytes, not the
 * source file, are written to a temporary staging file, checked by size and SHA-256, and copied
 * into Working. The staging file is always cleaned up. Counters and throttled stage records follow
 * a successful copy.
 */
using AlbeRo;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Returns true when the file was copied or skipped as already in the cloud. Returns false
        /// when a guard fails, the run generation is no longer active, or the copy fails.
        /// </summary>
        private async Task<bool> ProcessStableFileAsync(int generation, StorageFolder secondaryFolder, StorageFile sourceFile, ValidatedSecondarySnapshot snapshot, bool isRevision = false, bool bypassCloudGate = false)
        {
            // A stale generation returns quietly, with no failure recorded and no health change.
            if (!IsRunActive(generation)) return false;
            if (!App.aOptosLocalConnectorEnabled || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
            {
                // Authentication can change between the request guard and processing,
                // so this remains an internal fail-closed boundary.
                SetHealthState("stopped");
                return false;
            }
            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync(generation, "copy failed",
                    "optos-local-copy-failed",
                    "phase=working-folder-missing", false);
                return false;
            }
            // This ownership snapshot is reused later: its tenant and location stamp the
            // reservation, and it is compared against the current scope before each disk step.
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var localQueueOwnership))
            {
                // The app's local queue ownership is no longer available, so no
                // staged copy may be written for this file.
                await SetFailureAsync(generation, "copy failed",
                    "optos-local-copy-failed",
                    "phase=authenticated-scope-unavailable", false);
                return false;
            }
            if (!await TimedAsync("grant", () =>
                    ConfigService.IsCurrentOptosStoreGrantAsync(mCurrentStorePath)))
            {
                await SetFailureAsync(generation, "path missing",
                    "optos-local-path-missing",
                    "The Optos store grant changed or became unsafe during a poll; publication was canceled.",
                    false);
                return false;
            }
            if (!IsRunActive(generation)) return false;
            // Any adapter exception leaves row null. That disables the cloud gate and makes
            // BuildExtractedData work from a null row.
            VantageIdentityResult row;
            try { row = mDatabaseAdapter.ResolveSecondary(sourceFile.Name); }
            catch { row = null; }
            // Only a resolved identity feeds the cloud gate and the later mismatch and case
            // statistics. Other result types, such as a parked identity, give null here.
            var resolvedRow = row as VantageResolvedIdentity;

            // Revision candidates and explicit bypasses skip the cloud gate. The medical
            // payload itself still comes only from the snapshot taken from the opened file.
            if (!isRevision && !bypassCloudGate && resolvedRow != null &&
                resolvedRow.CapturedUtcish.HasValue &&
                await OptosAdvanceConnectorService.Instance.IsPhotoAlreadyInCloudAsync(
                    resolvedRow.LastName, resolvedRow.FirstName,
                    resolvedRow.DateOfBirth, resolvedRow.RefCode,
                    resolvedRow.CapturedUtcish.Value, resolvedRow.DatabaseEye,
                    PhotosOfThisEyeNearby(resolvedRow)))
            {
                // The counter rises for every skip, even when the stage record below is throttled.
                var skippedSoFar = Interlocked.Increment(ref mCloudSkipCount);
                // Recall the skip so it is not counted as a lost upload.
                RecordAlreadyThere(sourceFile.Name);
                var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Logs at most once per ten minutes, using a strict greater-than. If the last
                // record was at tick T, a skip at T plus five minutes only increments the count,
                // while one just after T plus ten minutes writes a new record and moves the mark.
                if (now - Volatile.Read(ref mLastCloudSkipLogUtcTicks) >
                    TimeSpan.FromMinutes(10).Ticks)
                {
                    Volatile.Write(ref mLastCloudSkipLogUtcTicks, now);
                    await RecordStageAsync("optos-local-cloud-skip",
                        "Photos the cloud already held were not copied again. " +
                        "skippedSoFar=" +
                        skippedSoFar.ToString(
                            System.Globalization.CultureInfo.InvariantCulture));
                }
                // True tells the caller the file is handled, although nothing was written to
                // Working.
                return true;
            }
            var extracted = BuildExtractedData(sourceFile.Name, row, out var rowParked);
            // The stem of the chosen name keys the reservation, the pre-resolved identity and the
            // working-file origin, so all cleanup below uses the same key.
            var outputName = await ChooseAvailableWorkingNameAsync(sourceFile);
            var outputStem = Path.GetFileNameWithoutExtension(outputName);
            if (!IsRunActive(generation))
                return false;
            // Make the extracted metadata durable BEFORE the plaintext copy leaves the
            // app-owned snapshot.
            {
                // The indexer replaces any existing reservation with the same stem.
                mHandoffReservations[outputStem] = new DurableHandoffReservation(
                    outputStem, sourceFile.Name, localQueueOwnership.TenantId,
                    localQueueOwnership.LocationId,
                    HashDiagnosticText(mCurrentStorePath), extracted);
                await RestoreHandoffReservationsAsync();
                RegisterPreResolvedIdentity(outputStem, extracted, localQueueOwnership);
            }
            StorageFile stagingFile = null;

            // The inner catch handles every exception in the staging and copy steps. The outer
            // finally removes the staging file on every exit, including the early returns.
            try
            {
                Stopwatch stageWatch;
                Stopwatch copyWatch;
                try
                {
                    // The same guards recur because each await can let the run, sign-in, scope or
                    // grant change.
                    if (!IsRunActive(generation))
                    {
                        DiscardPreResolvedIdentity(outputStem);
                        return false;
                    }
                    if (!App.aAutoSave || !StorageMgr.CheckIfAuthenticated() ||
                        !OwnershipMatchesCurrentScope(localQueueOwnership) ||
                        !await TimedAsync("grant", () =>
                                ConfigService.IsCurrentOptosStoreGrantAsync(mCurrentStorePath)))
                    {
                        DiscardPreResolvedIdentity(outputStem);
                        // The reservation is released only while the run is still active. On a
                        // stale generation only the pre-resolved identity is discarded.
                        if (IsRunActive(generation))
                            await ReleaseHandoffReservationAsync(outputStem);
                        return false;
                    }
                    if (!IsRunActive(generation))
                    {
                        DiscardPreResolvedIdentity(outputStem);
                        return false;
                    }

                    // Write the validated snapshot to an app-owned staging file and verify
                    // both its size and its hash before handing it to Working.
                    stageWatch = Stopwatch.StartNew();
                    // FailIfExists makes a name collision throw, which lands in the catch and is
                    // reported as a copy failure.
                    stagingFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                        sStaging.Next(".jpg"), CreationCollisionOption.FailIfExists);
                    await FileIO.WriteBufferAsync(stagingFile,
                        CryptographicBuffer.CreateFromByteArray(snapshot.Bytes));
                    var stagedProperties = await stagingFile.GetBasicPropertiesAsync();
                    // A size mismatch is turned into an IOException so it follows the same cleanup
                    // and failure path as a real I/O error.
                    if (CheckedSize(stagedProperties.Size) != snapshot.Bytes.Length)
                        throw new IOException("The app-owned staging copy size did not match the validated snapshot.");
                    var stagedBuffer = await FileIO.ReadBufferAsync(stagingFile);
                    // The hex digest is lowercased and compared ordinally. It matches only if
                    // ContentSha256 is also stored as lowercase hex.
                    var stagedHash = CryptographicBuffer.EncodeToHexString(
                        HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256)
                            .HashData(stagedBuffer)).ToLowerInvariant();
                    if (!string.Equals(stagedHash, snapshot.ContentSha256, StringComparison.Ordinal))
                        throw new IOException("The app-owned staging copy hash did not match the validated snapshot.");
                    mHandoffMetrics.Record("stage", stageWatch.ElapsedMilliseconds);

                    if (!IsRunActive(generation))
                    {
                        DiscardPreResolvedIdentity(outputStem);
                        return false;
                    }
                    // This is the last check before plaintext reaches Working, because the staging
                    // writes and hashing above were awaited.
                    if (!App.aAutoSave || !StorageMgr.CheckIfAuthenticated() ||
                        !OwnershipMatchesCurrentScope(localQueueOwnership) ||
                        !await TimedAsync("grant", () =>
                                ConfigService.IsCurrentOptosStoreGrantAsync(mCurrentStorePath)))
                    {
                        DiscardPreResolvedIdentity(outputStem);
                        if (IsRunActive(generation))
                            await ReleaseHandoffReservationAsync(outputStem);
                        return false;
                    }
                    if (!IsRunActive(generation))
                    {
                        DiscardPreResolvedIdentity(outputStem);
                        return false;
                    }

                    // The origin is recorded before the copy, so the catch removes it by stem if
                    // the copy then throws.
                    CaptureMgr.TrackWorkingFileOrigin(null, outputName, secondaryFolder.Path, sourceFile.Name);
                    copyWatch = Stopwatch.StartNew();
                    // FailIfExists: if another writer took the chosen name after it was picked,
                    // the copy throws instead of overwriting.
                    var output = await stagingFile.CopyAsync(App.aWorkingFolder, outputName,
                        NameCollisionOption.FailIfExists);
                    mHandoffMetrics.Record("copy", copyWatch.ElapsedMilliseconds);
                    // The captured time is null when no resolved identity exists.
                    CaptureMgr.NoteTodayWorkingArrival(resolvedRow?.CapturedUtcish, output, true);
                    stageWatch = null;
                    copyWatch = null;
                }
                catch (Exception ex)
                {
                    var copyExc = ex;
                    // Cleanup runs in the reverse order of setup: pre-resolved identity, then
                    // origin, then reservation.
                    DiscardPreResolvedIdentity(outputStem);
                    CaptureMgr.RemoveFromWorkingFolderOrigins(outputStem);
                    if (IsRunActive(generation))
                        await ReleaseHandoffReservationAsync(outputStem);
                    // The failure is labelled "revision-copy" for revisions, so the two paths can
                    // be told apart.
                    await SetFileFailureAsync(generation, isRevision ? "revision-copy" : "copy",
                        copyExc);
                    return false;
                }
            }
            finally
            {
                // The staging copy is truncated before it is deleted.
                if (stagingFile != null)
                {
                    // Each step swallows its own error, so a failed truncation still lets the
                    // delete run and cleanup never throws out of finally.
                    try { await FileIO.WriteBytesAsync(stagingFile, new byte[0]); } catch { }
                    try { await stagingFile.DeleteAsync(StorageDeleteOption.PermanentDelete); } catch { }
                }
            }

            // Everything from here on runs only after a verified copy reached Working.
            if (resolvedRow != null && resolvedRow.EyeDisagreesWithFilename)
            {
                Interlocked.Increment(ref mEyeMismatchCount);
                await RecordStageAsync("optos-local-eye-mismatch",
                    "Database eye was used for a filename disagreement. mismatchCount=" +
                    EyeMismatchCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    );
            }
            if (resolvedRow != null && resolvedRow.MatchedIgnoringCase)
            {
                // Only the count goes into the record; no name or patient field is included.
                var caseBlinds = Interlocked.Increment(ref mCaseBlindMatchCount);
                // Details never identify a patient: these slugs are the case only.
                await RecordStageAsync("optos-local-row-matched-ignoring-case",
                    "The database spells this photo's name with different letter case than the disk; the image row's patient was used. count=" +
                    caseBlinds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // A parked identity still produced a Working copy. The record notes that identity goes
            // to the Unassigned path.
            if (rowParked)
            {
                Interlocked.Increment(ref mParkedCount);
                var vantage = row as VantageParkedIdentity;
                // Only NoMatch and InconsistentDatabase count as a missing image row. Other park
                // reasons raise only the parked count.
                if (vantage != null && (vantage.Reason == VantageParkReason.NoMatch ||
                    vantage.Reason == VantageParkReason.InconsistentDatabase))
                    Interlocked.Increment(ref mNoImageRowCount);
                // A non-null rowParked with a row that is not a parked identity, including the
                // null row left by an adapter exception, is reported as "adapter-error".
                var reasonSlug = vantage == null ? "adapter-error" : vantage.ReasonDetail;
                await RecordStageAsync("optos-local-identity-parked",
                    "Identity was handed to the existing Unassigned path. reason=" +
                    reasonSlug);
            }
            // The recorded size is the snapshot length, which the staging check showed equals the
            // copied file's size.
            mUploadSizes.Record(sourceFile.Name, snapshot.Bytes.Length);
            RecordCame(sourceFile.Name);
            Interlocked.Increment(ref mIngestedCount);
            var ingestedNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Uses greater-or-equal and a five-minute window, unlike the strict ten-minute
            // cloud-skip throttle. The counters still rise on every call.
            if (ingestedNow - Interlocked.Read(ref mLastIngestedSupportDiagnosticUtcTicks) >=
                TimeSpan.FromMinutes(5).Ticks)
            {
                Interlocked.Exchange(ref mLastIngestedSupportDiagnosticUtcTicks, ingestedNow);
                await RecordStageAsync("optos-local-ingested",
                    "Secondary images copied into the existing Working pipeline. total=" +
                    IngestedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    );
            }
            return true;
        }
    }
}
