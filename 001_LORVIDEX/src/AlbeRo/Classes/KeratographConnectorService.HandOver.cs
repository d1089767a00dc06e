/*
 * Moves a verified copy of a picture read from a Keratograph export into the app's working folder,
 * and holds export files, maps and printouts that are not ready for a later look. Before any file
 * is written, the handoff records a reservation on disk and registers the extracted data, using
 * the ownership scope captured at the start. It stages and verifies the bytes in the temporary
 * folder and checks run, auto-save, sign-in and scope twice. It undoes the reservation on an early
 * exit or a failure. The hold methods set a state, schedule the next look from now plus a recheck
 * interval, and report the reason only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using LORVIDEX.Core.Identity;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.Queueing;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.FileProperties;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Reserves the handoff durably, stages the picture in the app's temporary folder, checks the
        /// staged copy's size and hash against what was read, and copies it into the working folder.
        /// </summary>
        private async Task<SendOutcome> HandOverToWorkingFolderAsync(HandOver handOver, int generation)
        {
            // Without a working folder there is nowhere to copy to, so it fails before any
            // reservation exists.
            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "keratograph-copy-failed", "phase=working-folder-missing").ConfigureAwait(false);
                return SendOutcome.Failed;
            }

            // The snapshot taken here is compared with the current scope later, so a scope change
            // during the awaits stops the handoff.
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp ownership))
            {
                await SetFailureAsync("copy failed", "keratograph-copy-failed", "phase=authenticated-scope-unavailable").ConfigureAwait(false);
                return SendOutcome.Failed;
            }

            // The reservation and the registry both get this new ordinal-keyed dictionary built
            // from the handover's extracted data.
            var extracted = new Dictionary<string, string>(handOver.ExtractedData, StringComparer.Ordinal);
            string workingName = handOver.WorkingName;
            // The reservation key is the working name without its extension, for example
            // "exam.jpg" gives "exam". Assigning by indexer replaces an earlier reservation with
            // the same key.
            string reservationName = Path.GetFileNameWithoutExtension(workingName);
            // With no database fingerprint, the hex hash of an empty byte array is stored in its
            // place.
            mHandoffReservations[reservationName] = new DurableHandoffReservation(
                reservationName,
                handOver.Key,
                Path.Combine(handOver.OriginFolderPath ?? string.Empty, handOver.OriginFileName ?? string.Empty),
                ownership.TenantId,
                ownership.LocationId,
                mDatabaseFingerprint ?? Sha256Hex(new byte[0]),
                extracted);
            // The reservation is persisted before any bytes are staged, so it is on disk before
            // the picture can reach the working folder.
            await PersistHandoffReservationsAsync().ConfigureAwait(false);
            ConnectorHandoffRegistry.Register(reservationName, extracted, ownership);

            StorageFile? staged = null;
            bool alreadyWaiting = false;
            try
            {
                try
                {
                    // If the run generation has ended, auto-save is off, the user is signed out or
                    // the scope changed, the reservation and registry entry are undone and NotYet
                    // is returned.
                    if (!IsRunActive(generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated() || !OwnershipMatchesCurrentScope(ownership))
                    {
                        ConnectorHandoffRegistry.Discard(reservationName);
                        await RemoveHandoffReservationAsync(reservationName).ConfigureAwait(false);
                        return SendOutcome.NotYet;
                    }

                    // FailIfExists makes a clash with an existing staging name throw into the
                    // failure path rather than overwrite that file.
                    staged = await ApplicationData.Current.TemporaryFolder.CreateFileAsync(sStaging.Next(handOver.StageSuffix), CreationCollisionOption.FailIfExists);
                    await FileIO.WriteBufferAsync(staged, CryptographicBuffer.CreateFromByteArray(handOver.Bytes));

                    BasicProperties properties = await staged.GetBasicPropertiesAsync();
                    // A size mismatch throws into the catch below, which undoes the reservation
                    // and reports a copy failure.
                    if (CheckedSize(properties.Size) != handOver.Bytes.Length)
                    {
                        throw new IOException("The app-owned staging copy size did not match the picture that was read.");
                    }

                    IBuffer readBack = await FileIO.ReadBufferAsync(staged);
                    CryptographicBuffer.CopyToByteArray(readBack, out byte[] stagedBytes);
                    // The hash comparison ignores case, so upper- and lower-case hex strings
                    // match. A null read-back is hashed as empty bytes.
                    if (!string.Equals(Sha256Hex(stagedBytes ?? new byte[0]), handOver.Sha, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("The app-owned staging copy hash did not match the picture that was read.");
                    }

                    // The same checks run again because the staging awaits above can outlast a
                    // run, a sign-in or a scope change.
                    if (!IsRunActive(generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated() || !OwnershipMatchesCurrentScope(ownership))
                    {
                        ConnectorHandoffRegistry.Discard(reservationName);
                        await RemoveHandoffReservationAsync(reservationName).ConfigureAwait(false);
                        return SendOutcome.NotYet;
                    }

                    CaptureMgr.TrackWorkingFileOrigin(null, workingName, handOver.OriginFolderPath, handOver.OriginFileName, null);
                    try
                    {
                        // FailIfExists keeps an existing working file intact. That case is caught
                        // below and kept as a reservation, not treated as a failure.
                        StorageFile copied = await staged.CopyAsync(App.aWorkingFolder, workingName, NameCollisionOption.FailIfExists);
                        CaptureMgr.NoteTodayWorkingArrival(handOver.ExamDate, copied, true);
                    }
                    catch (Exception ex) when (ex.HResult == unchecked((int)0x800700B7))
                    {
                        // The working folder already holds a file under this name.
                        alreadyWaiting = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception undoes the registry entry, the origin record and the
                    // reservation before reporting the failure.
                    ConnectorHandoffRegistry.Discard(reservationName);
                    CaptureMgr.RemoveFromWorkingFolderOrigins(reservationName);
                    await RemoveHandoffReservationAsync(reservationName).ConfigureAwait(false);
                    await SetFileFailureAsync("copy", ex).ConfigureAwait(false);
                    return SendOutcome.Failed;
                }
            }
            finally
            {
                // The finally block runs on every return above. The staged file is emptied and
                // then deleted, and errors are swallowed so cleanup never changes the outcome.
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

            // The ledger is reached only after a new copy or a name clash.
            await TryWriteLedgerAsync(handOver.Key, handOver.RecordLedger, true, handOver.LogText).ConfigureAwait(false);

            if (alreadyWaiting)
            {
                // A name clash is reported through the throttled stage record and returns Handled,
                // not HandedOver.
                await RecordThrottledStageAsync(
                    "keratograph-already-waiting",
                    "A Keratograph picture was already waiting in DradeZa's save area under the same name; it was not copied again. " + handOver.LogText).ConfigureAwait(false);
                return SendOutcome.Handled;
            }

            // Only new copies are counted, and the counter is incremented atomically.
            Interlocked.Increment(ref mSentPictureCount);
            return SendOutcome.HandedOver;
        }

        /// <summary>Holds an export file for a later look and reports why, once.</summary>
        private async Task HoldExportAsync(string fileName, ExportLook look, string reason, long size, long lastWrite)
        {
            // State, reason, size and last-write time are refreshed on every call, even when the
            // hold was already reported.
            look.State = ExportFileState.Held;
            look.Reason = reason;
            look.Size = size;
            look.LastWriteUtcTicks = lastWrite;
            // The next look is now plus ExportHeldRecheck, counted in UTC ticks.
            look.NextTryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + ExportHeldRecheck.Ticks;
            if (look.HeldTold)
            {
                return;
            }

            look.HeldTold = true;
            // The over-cap reason gets its own wording with a limit of 500. Any other reason is
            // shown in brackets.
            string why = reason == "over-cap"
                ? "more than " + 500.ToString(CultureInfo.InvariantCulture) + " Keratograph maps wait for their exams"
                : "it does not read as a Keratograph map export (" + reason + ")";
            await RecordExportHeldAsync(why, fileName, reason, look.Flat).ConfigureAwait(false);
        }

        /// <summary>Holds a pending map for a later look and reports why, once.</summary>
        private async Task<SendOutcome> HoldMapAsync(PendingMap map, string reason, string why)
        {
            map.State = MapState.Held;
            map.Reason = reason;
            map.NextTryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + ExportHeldRecheck.Ticks;
            // A map's hold is reported once. Later holds only change its reason and push back its
            // next look.
            if (!map.HeldTold)
            {
                map.HeldTold = true;
                await RecordExportHeldAsync(why, map.SourceFile, reason, map.Flat).ConfigureAwait(false);
            }

            // The map is always reported as Skipped.
            return SendOutcome.Skipped;
        }

        /// <summary>Puts a printout in the given state, schedules its next look and reports why.</summary>
        private async Task<SendOutcome> HoldPrintoutAsync(string fileName, PrintoutLook look, KeratographPrintoutState state, TimeSpan recheck, string why)
        {
            look.State = state;
            look.NextTryUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + recheck.Ticks;
            // The caller chooses the state and the recheck interval, and the helper decides
            // whether the reason is reported.
            await TellHeldOnceAsync(look, fileName, why).ConfigureAwait(false);
            return SendOutcome.Skipped;
        }
    }
}
