/*
 * Hands one file over into the Working folder in stages: a durable reservation, an app-owned
 * staging copy that is checked against the bytes that were read, then a copy under the working
 * name. An ownership snapshot taken at the start is used for the reservation and checked again at
 * two points before anything lands in Working. On the failure and not-yet paths, the registry
 * entry and the reservation are undone. The staging file is emptied and deleted on every exit
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        #region Methods

        /// <summary>Reserves the hand-over durably, writes a verified app-owned staging copy and copies it
        /// into the Working folder under its working name. The staging copy is always emptied and deleted.</summary>
        private async Task<SendOutcome> CopyToWorkingFolderAsync(CellChekHandOver handOver, int generation)
        {
            // With no Working folder, this returns before any reservation exists, so there is
            // nothing to undo.
            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "cellchek-copy-failed", "phase=working-folder-missing").ConfigureAwait(false);
                return SendOutcome.Failed;
            }
            LocalQueueOwnershipStamp ownership;
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out ownership))
            {
                await SetFailureAsync("copy failed", "cellchek-copy-failed", "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return SendOutcome.Failed;
            }

            // This works on a copy, so the hand-over's own dictionary is not changed. A "sex" of
            // "m" gives a "gender" of "True", and any other value, such as "F", gives "False".
            var extractedData = new Dictionary<string, string>(handOver.ExtractedData, StringComparer.Ordinal);
            string sex;
            if (extractedData.TryGetValue("sex", out sex))
                extractedData["gender"] = string.Equals(sex, "M", StringComparison.OrdinalIgnoreCase) ? bool.TrueString : bool.FalseString;

            string workingName = handOver.WorkingName;
            // The working name without its extension is the key for the reservation, the registry
            // entry and the origin cleanup. For example, "a1.pdf" gives "a1". A reservation
            // already stored under the same key is replaced.
            string reservationKey = Path.GetFileNameWithoutExtension(workingName);
            mHandoffReservations[reservationKey] = new DurableHandoffReservation(reservationKey, handOver.Key,
                Path.Combine(handOver.OriginFolderPath ?? string.Empty, handOver.OriginFileName ?? string.Empty),
                ownership.TenantId, ownership.LocationId, mDatabaseFingerprint ?? Sha256Hex(new byte[0]), extractedData);
            TouchSnapshot();
            // The journal is written before any staging file exists, so the reservation is on disk
            // before copying starts.
            await WriteHandoffJournalAsync().ConfigureAwait(false);
            ConnectorHandoffRegistry.Register(reservationKey, extractedData, ownership);

            StorageFile staged = null;
            bool alreadyWaiting = false;
            try
            {
                try
                {
                    // This is the first gate. If the run has been replaced, auto-save is off,
                    // authentication has lapsed or the scope has changed, the reservation is
                    // undone and the method returns NotYet, not Failed.
                    if (!(IsRunActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated() && OwnershipMatchesCurrentScope(ownership)))
                    {
                        ConnectorHandoffRegistry.Discard(reservationKey);
                        await ReleaseHandoffReservationAsync(reservationKey).ConfigureAwait(false);
                        return SendOutcome.NotYet;
                    }

                    staged = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(
                        sStaging.Next(handOver.StageSuffix), CreationCollisionOption.FailIfExists);
                    await FileIO.WriteBufferAsync(staged, CryptographicBuffer.CreateFromByteArray(handOver.Bytes));
                    BasicProperties properties = await staged.GetBasicPropertiesAsync();
                    // The size is compared before the hash is computed, so a short write fails
                    // without reading the file back.
                    if (CheckedSize(properties.Size) != handOver.Bytes.Length)
                        throw new IOException("The app-owned staging copy size did not match the file that was read.");
                    IBuffer readBack = await FileIO.ReadBufferAsync(staged);
                    byte[] stagedBytes;
                    CryptographicBuffer.CopyToByteArray(readBack, out stagedBytes);
                    // The hash comparison ignores case. A null read-back is hashed as an empty
                    // array, so it matches only if the expected hash is the hash of empty input.
                    if (!string.Equals(Sha256Hex(stagedBytes ?? new byte[0]), handOver.Sha, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("The app-owned staging copy hash did not match the file that was read.");

                    // The same gate is checked again because the awaits above may have let the
                    // run, the settings or the scope change.
                    if (!(IsRunActive(generation) && App.aAutoSave && StorageMgr.CheckIfAuthenticated() && OwnershipMatchesCurrentScope(ownership)))
                    {
                        ConnectorHandoffRegistry.Discard(reservationKey);
                        await ReleaseHandoffReservationAsync(reservationKey).ConfigureAwait(false);
                        return SendOutcome.NotYet;
                    }

                    CaptureMgr.TrackWorkingFileOrigin(null, workingName, handOver.OriginFolderPath, handOver.OriginFileName, null);
                    try
                    {
                        // An existing file with this working name is left as it is and is not
                        // overwritten.
                        StorageFile working = await staged.CopyAsync(App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                        CaptureMgr.NoteTodayWorkingArrival(handOver.ExamDate, working, true);
                    }
                    catch (Exception exc) when (exc.HResult == -2147024713)
                    {
                        // ERROR_ALREADY_EXISTS: a file with this working name is already waiting.
                        alreadyWaiting = true;
                    }
                }
                catch (Exception failure)
                {
                    // Every exception, including a size or hash mismatch, undoes the registry
                    // entry, the tracked origin and the reservation.
                    ConnectorHandoffRegistry.Discard(reservationKey);
                    CaptureMgr.RemoveFromWorkingFolderOrigins(reservationKey);
                    await ReleaseHandoffReservationAsync(reservationKey).ConfigureAwait(false);
                    await ReportCopyFailureAsync("copy", failure).ConfigureAwait(false);
                    return SendOutcome.Failed;
                }
            }
            finally
            {
                if (staged != null)
                {
                    // Cleanup errors are swallowed, so they never replace the outcome already
                    // chosen.
                    try { await FileIO.WriteBytesAsync(staged, new byte[0]); }
                    catch { }
                    try { await staged.DeleteAsync(StorageDeleteOption.PermanentDelete); }
                    catch { }
                }
            }

            // The ledger is written both for a new copy and for a file that was already waiting.
            // The note is cleared only when the ledger write reports success.
            if (await WriteLedgerAsync(handOver.Key, handOver.LogText, true, handOver.RecordLedger).ConfigureAwait(false))
                ClearNote(handOver.Key);

            if (alreadyWaiting)
            {
                await RecordStageThrottledAsync("cellchek-already-waiting",
                    "A CellChek file was already waiting in DradeZa's save area under the same name; it was not copied again. " + handOver.LogText).ConfigureAwait(false);
                return SendOutcome.AlreadyWaiting;
            }

            // The counter is incremented atomically, so concurrent hand-overs each log their own
            // total. The fourth copy logs total=4.
            long total = Interlocked.Increment(ref mSentCount);
            await RecordStageThrottledAsync("cellchek-ingested",
                "CellChek files copied into the Working pipeline with their patient. total=" + total.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return SendOutcome.HandedOver;
        }

        #endregion
    }
}
