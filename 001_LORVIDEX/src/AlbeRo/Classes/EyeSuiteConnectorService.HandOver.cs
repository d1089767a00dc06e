/*
 * Takes one matched EyeSuite file and puts it into the Working folder together with its patient
 * data. It first checks the sign-in office, the Working folder and the queue ownership scope. It
 * then records a reservation, journals it, and registers the patient data. The bytes go to a
 * temporary staging file, which is verified by size and SHA-256 before being copied into the
 * Working folder. Any failure undoes the registry entry, the origin tracking and the reservation.
 * On success it marks the hand-off copied, writes the ledger and updates the sent counters.
 * ImageCloudCheckFailedAsync separately holds an image whose cloud check failed and counts it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.Queueing;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Copies a matched EyeSuite file into the Working folder with its patient data, via a
        /// verified app-owned staging copy. The staging copy is always emptied and deleted.
        /// </summary>
        private async Task<SendOutcome> HandOverAsync(EyeSuiteHandOver handOver, int generation)
        {
            if (SignInOfficeDiffers())
            {
                await ReportOfficeMismatchAsync("hand-over").ConfigureAwait(false);
                return SendOutcome.Refused;
            }
            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "eyesuite-copy-failed", "phase=working-folder-missing").ConfigureAwait(false);
                return SendOutcome.Failed;
            }
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership))
            {
                await SetFailureAsync("copy failed", "eyesuite-copy-failed", "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return SendOutcome.Failed;
            }
            // A scope that changed since this pass was planned returns NotYet rather than Failed,
            // so the file stays eligible for a later pass.
            if (!string.Equals(ScopeKeyOf(ownership), mStateScope, StringComparison.Ordinal))
            {
                await RecordThrottledStageAsync("eyesuite-scope-changed-before-hand-over",
                    "The sign-in or Options office changed after this pass was planned; nothing was handed over. " + handOver.LogText).ConfigureAwait(false);
                return SendOutcome.NotYet;
            }

            // Copies the extracted data with an ordinal comparer, so adding "gender" leaves
            // handOver.ExtractedData unchanged.
            var data = new Dictionary<string, string>(handOver.ExtractedData, StringComparer.Ordinal);
            if (data.TryGetValue("sex", out string sex))
            {
                // Only an exact "M" maps to "True". Any other value, including "m" or "F", maps to
                // "False".
                data["gender"] = string.Equals(sex, "M", StringComparison.Ordinal) ? bool.TrueString : bool.FalseString;
            }
            string workingName = handOver.WorkingName;
            // The base name keys the reservation, the registry entry and the origin tracking. For
            // example, "scan.pdf" gives "scan".
            string baseName = Path.GetFileNameWithoutExtension(workingName);
            // The indexer replaces any earlier reservation with the same base name. A null
            // database id is hashed as the prefix alone.
            mHandoffReservations[baseName] = new EyeSuiteHandoffReservation(
                baseName,
                handOver.Key,
                Path.Combine(handOver.OriginFolderPath ?? string.Empty, handOver.OriginFileName ?? string.Empty),
                ownership.TenantId,
                ownership.LocationId,
                Sha256Hex(Encoding.UTF8.GetBytes("eyesuite-database|" + (mDatabaseId ?? string.Empty))),
                data);
            TouchSnapshot();

            StorageFile staged = null;
            bool alreadyWaiting = false;
            // Names the step that was running for the failure detail: "journal" until registration
            // succeeds, then "copy".
            string phase = "journal";
            try
            {
                try
                {
                    // The reservation is journaled before Register. If persisting throws, the
                    // catch below discards and releases it.
                    await PersistHandoffJournalAsync().ConfigureAwait(false);
                    ConnectorHandoffRegistry.Register(baseName, data, ownership);
                    phase = "copy";
                    // Rechecked after the awaits above. If the run ended, auto-save is off, or
                    // sign-in or scope changed, the registration and reservation are undone. The
                    // staged file is still null here, so the finally does nothing.
                    if (!(IsRunActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated() && OwnershipMatchesCurrentScope(ownership)))
                    {
                        ConnectorHandoffRegistry.Discard(baseName);
                        await ReleaseHandoffReservationAsync(baseName).ConfigureAwait(false);
                        return SendOutcome.NotYet;
                    }

                    // FailIfExists makes a name collision throw, which lands in the catch with
                    // phase "copy".
                    staged = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                        sStaging.Next(StageSuffixOf(workingName)), CreationCollisionOption.FailIfExists);
                    await FileIO.WriteBufferAsync(staged, CryptographicBuffer.CreateFromByteArray(handOver.Bytes));
                    BasicProperties properties = await staged.GetBasicPropertiesAsync();
                    // A size mismatch throws, so the failure detail records phase "copy" and an
                    // IOException.
                    if (CheckedSize(properties.Size) != handOver.Bytes.Length)
                    {
                        throw new IOException("The app-owned staging copy size did not match the printout.");
                    }
                    IBuffer buffer = await FileIO.ReadBufferAsync(staged);
                    CryptographicBuffer.CopyToByteArray(buffer, out byte[] readBack);
                    // A null read-back is hashed as an empty array. The comparison is ordinal, so
                    // the hex letter case must match handOver.Sha.
                    if (!string.Equals(Sha256Hex(readBack ?? new byte[0]), handOver.Sha, StringComparison.Ordinal))
                    {
                        throw new IOException("The app-owned staging copy hash did not match the printout.");
                    }
                    // Checked a second time because the write and read-back awaits give the run or
                    // the sign-in time to change.
                    if (!(IsRunActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated() && OwnershipMatchesCurrentScope(ownership)))
                    {
                        ConnectorHandoffRegistry.Discard(baseName);
                        await ReleaseHandoffReservationAsync(baseName).ConfigureAwait(false);
                        return SendOutcome.NotYet;
                    }

                    // Origin tracking is set before the copy. The outer catch removes it again if
                    // anything throws.
                    CaptureMgr.TrackWorkingFileOrigin(null, workingName, handOver.OriginFolderPath, handOver.OriginFileName, null);
                    try
                    {
                        StorageFile copied = await staged.CopyAsync(App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                        CaptureMgr.NoteTodayWorkingArrival(handOver.ExamDate, copied, true);
                    }
                    catch (Exception ex) when (ex.HResult == unchecked((int)0x800700B7))
                    {
                        // Only the filtered HRESULT is treated as a file already waiting under
                        // this name. The reservation is kept, and the flow continues to mark it
                        // copied and write the ledger. NoteTodayWorkingArrival is not called on
                        // this path.
                        alreadyWaiting = true;
                    }
                }
                catch (Exception ex)
                {
                    // Undoes the registry entry, origin tracking and reservation that the failed
                    // steps may have left behind.
                    ConnectorHandoffRegistry.Discard(baseName);
                    CaptureMgr.RemoveFromWorkingFolderOrigins(baseName);
                    try
                    {
                        await ReleaseHandoffReservationAsync(baseName).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // If releasing fails, the in-memory reservation is dropped anyway so it
                        // does not linger.
                        mHandoffReservations.Remove(baseName);
                    }
                    // The HRESULT is formatted as eight hex digits; for example, -1 gives
                    // "hresult=0xFFFFFFFF".
                    await SetFailureAsync("copy failed", "eyesuite-copy-failed",
                        "phase=" + phase
                        + " exceptionType=" + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.Failed;
                }
            }
            finally
            {
                // Stays null when the staging file was never created. The file is emptied before
                // deletion, and errors are swallowed so cleanup cannot replace the outcome already
                // chosen.
                if (staged != null)
                {
                    try
                    {
                        await FileIO.WriteBytesAsync(staged, new byte[0]);
                    }
                    catch
                    {
                    }
                    try
                    {
                        await staged.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch
                    {
                    }
                }
            }

            // Reached after a completed copy or an already-waiting file. NotYet and Failed return
            // earlier, after this finally has run.
            await MarkHandoffCopiedAsync(baseName).ConfigureAwait(false);
            // The note is cleared and the scope remembered only when the ledger write reports
            // success. The outcome below is returned either way.
            if (await TryWriteLedgerAsync(handOver.Key, handOver.LogText, handOver.RecordLedger, true).ConfigureAwait(false))
            {
                ClearNote(handOver.Key);
                RememberSentFromThisScope(handOver.DatabaseId);
            }
            // Returns before the counters change, so an already-waiting file is not counted as
            // sent.
            if (alreadyWaiting)
            {
                await RecordThrottledStageAsync("eyesuite-already-waiting",
                    (handOver.IsPhoto ? "An EyeSuite photo" : "An EyeSuite printout")
                    + " was already waiting in DradeZa's save area under the same name; it was not copied again. "
                    + handOver.LogText).ConfigureAwait(false);
                return SendOutcome.AlreadyWaiting;
            }
            if (handOver.IsPhoto)
            {
                // Interlocked returns the new total. For example, a fourth photo logs "total=4".
                long imagesSent = Interlocked.Increment(ref mImagesSent);
                await RecordThrottledStageAsync("eyesuite-image-ingested",
                    "EyeSuite photos copied into the Working pipeline with their patient. total="
                    + imagesSent.ToString(CultureInfo.InvariantCulture)
                    + " last=" + handOver.LogText).ConfigureAwait(false);
                return SendOutcome.HandedOver;
            }
            long sent = Interlocked.Increment(ref mSentCount);
            await RecordThrottledStageAsync("eyesuite-ingested",
                "EyeSuite printouts copied into the Working pipeline with their patient. total="
                + sent.ToString(CultureInfo.InvariantCulture)
                + " own=" + SentOwnCount.ToString(CultureInfo.InvariantCulture)
                + " recreated=" + SentRecreatedCount.ToString(CultureInfo.InvariantCulture)
                + " last=" + handOver.LogText).ConfigureAwait(false);
            return SendOutcome.HandedOver;
        }

        /// <summary>
        /// Holds an image after its cloud check failed and records the failure.
        /// </summary>
        private async Task<SendOutcome> ImageCloudCheckFailedAsync(string key, string detail)
        {
            // The image is held as a slow cloud check with no file problem recorded.
            ImageHoldAfterFailure(key, EyeSuiteImageNoteKind.CloudSlow, EyeSuiteImageFileProblem.None);
            long slowSoFar = Interlocked.Increment(ref mCloudSlowCount);
            await RecordThrottledStageAsync("eyesuite-image-cloud-check-failed",
                detail + " slowSoFar=" + slowSoFar.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            // Failed is returned on every call, after the hold and the log entry.
            return SendOutcome.Failed;
        }
    }
}
