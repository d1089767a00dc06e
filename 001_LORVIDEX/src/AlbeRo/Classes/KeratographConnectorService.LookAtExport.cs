/*
 * Decides what happens to one file from the Keratograph export folder. It stats the file and
 * rejects oversized ones, then feeds size and write time to the settle tracker until the tracker
 * reports the file ready. It then reads the bytes and re-stats to confirm the file did not change
 * during the read. A flat export is parsed together with the separate map file it names, and any
 * other export is parsed as a zip. Failures either mark the file not-topography or hold it with a
 * reason. A successful parse either merges into an existing PendingMap in mMaps under the same key
 * or adds a new one, and that entry then goes to StoreMapAsync.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Oculus;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Reads the whole file through GuardAsync, which applies ExamFileReadTimeout and the
        /// caller's token; the what argument labels the operation for GuardAsync.
        /// </summary>
        async Task<Byte[]> ReadAllAsync (StorageFile file, CancellationToken ct, String what)
        {
            IBuffer buffer = await GuardAsync (FileIO.ReadBufferAsync (file), ExamFileReadTimeout, ct, what).ConfigureAwait (false);
            CryptographicBuffer.CopyToByteArray (buffer, out Byte[] bytes);
            return (bytes);
        }

        static async Task<Byte[]> ReadWholeFileAsync (StorageFile file)
        {
            IBuffer buffer = await FileIO.ReadBufferAsync (file);
            CryptographicBuffer.CopyToByteArray (buffer, out Byte[] bytes);
            return (bytes);
        }

        /// <summary>
        /// Looks once at one export file: waits for it to settle, reads it, and either sets it aside
        /// with a reason or records the map it carries and stores it.
        /// </summary>
        async Task LookAtExportAsync (
            KeratographConnectorService.ExportLook look,
            String fileName,
            Int64 now,
            CancellationToken ct)
        {
            StorageFile file = look.File;
            // This is set before the first await, so the file counts as looked at even if a stat
            // or read below throws.
            look.Looked = true;
            BasicProperties props = await GuardAsync (file.GetBasicPropertiesAsync (), ExamFileReadTimeout, ct, "export stat").ConfigureAwait (false);
            Int64 size = CheckedSize (props.Size);
            // The write time is kept in UTC ticks, the same unit as now and NextTryUtcTicks.
            Int64 lastWrite = props.DateModified.UtcDateTime.Ticks;
            String settleKey = "exp|" + fileName;

            // Flat exports are capped at 32 MiB (33,554,432 bytes) and zip exports at
            // MaxPrintoutBytes. The cap is checked before settling, so an oversized file is held
            // without ever being read.
            if (size > (look.Flat ? 32L * 1024 * 1024 : MaxPrintoutBytes))
            {
                await HoldExportAsync (fileName, look, "too-big", size, lastWrite).ConfigureAwait (false);
                return;
            }

            // Observe compares this size and write time with earlier observations under the same
            // "exp|" key, and only Ready lets the read go ahead.
            KeratographSettleVerdict verdict = mSettle.Observe (settleKey, size, lastWrite, now);
            if (verdict == KeratographSettleVerdict.GaveUp)
            {
                // If the tracker gives up on a zero-length file, the reason is "empty"; any other
                // size gives "never-settled".
                await HoldExportAsync (fileName, look, size == 0 ? "empty" : "never-settled", size, lastWrite).ConfigureAwait (false);
                return;
            }
            if (verdict != KeratographSettleVerdict.Ready)
            {
                // While the file is still settling, a file already in the Held state is rechecked
                // after ExportHeldRecheck, and any other file after MinPollGap.
                TimeSpan wait = look.State == KeratographConnectorService.ExportFileState.Held ? ExportHeldRecheck : KeratographExamFileSettle.MinPollGap;
                look.NextTryUtcTicks = now + wait.Ticks;
                return;
            }

            Byte[] bytes = await ReadAllAsync (file, ct, "export read").ConfigureAwait (false);
            BasicProperties after = await GuardAsync (file.GetBasicPropertiesAsync (), ExamFileReadTimeout, ct, "export stat").ConfigureAwait (false);
            // The byte count, the new size and the new modified time must all match the first
            // stat. Any mismatch means a writer touched the file during the read.
            if (bytes == null || bytes.Length != size || CheckedSize (after.Size) != size || after.DateModified != props.DateModified)
            {
                // It changed while being read; look again later.
                look.NextTryUtcTicks = now + KeratographExamFileSettle.MinPollGap.Ticks;
                return;
            }

            KeratographExportRead read;
            if (look.Flat)
            {
                // A flat export names its map file inside its own bytes, and that name is looked
                // up in mExportFolder.
                String mapName = KeratographExports.MapFileNameOf (bytes);
                Byte[] map = null;
                if (mapName != null && mExportFolder != null)
                {
                    IStorageItem item = await GuardAsync (mExportFolder.TryGetItemAsync (mapName), FolderLookupTimeout, ct, "export map lookup").ConfigureAwait (false);
                    StorageFile mapFile = item as StorageFile;
                    if (mapFile != null)
                    {
                        BasicProperties mapProps = await GuardAsync (mapFile.GetBasicPropertiesAsync (), ExamFileReadTimeout, ct, "export map stat").ConfigureAwait (false);
                        // If the map is larger than 32 MiB or not found, map stays null, so the
                        // parser gets no bytes for that name.
                        if (CheckedSize (mapProps.Size) <= 32L * 1024 * 1024)
                        {
                            map = await ReadAllAsync (mapFile, ct, "export map read").ConfigureAwait (false);
                        }
                    }
                }

                // The resolver hands back the map bytes only when the name asked for matches
                // mapName, ignoring case.
                read = KeratographExports.Read (bytes, name => String.Equals (name, mapName, StringComparison.OrdinalIgnoreCase) ? map : null);
                // A missing map or a map checksum failure within FlatExportSettle of first sight
                // restarts settling and retries after FlatExportRetry. Once that window has
                // passed, the failure falls through and the file is held.
                if (!read.IsRead &&
                    (read.Reason == "map-checksum" || read.Reason == "map-missing") &&
                    now - look.FirstSeenUtcTicks < FlatExportSettle.Ticks)
                {
                    // The map may still be on its way; give it time before setting the file aside.
                    mSettle.Forget (settleKey);
                    look.NextTryUtcTicks = now + FlatExportRetry.Ticks;
                    return;
                }
            }
            else
            {
                read = KeratographExports.ReadZip (bytes);
                // An incomplete zip modified less than QuietAge ago is reported to the tracker via
                // NotWhole and retried after MinPollGap. An older incomplete zip falls through and
                // is held with reason "incomplete".
                if (read.Reason == "incomplete" && DateTimeOffset.UtcNow - props.DateModified < KeratographExamFileSettle.QuietAge)
                {
                    mSettle.NotWhole (settleKey);
                    look.NextTryUtcTicks = now + KeratographExamFileSettle.MinPollGap.Ticks;
                    return;
                }
            }

            // From here on the outcome is final for this content, so the settle history for the
            // key is dropped.
            mSettle.Forget (settleKey);

            if (!read.IsRead)
            {
                // A not-topography file is recorded on the look itself rather than through
                // HoldExportAsync.
                if (read.Reason == "not-topography")
                {
                    look.State = KeratographConnectorService.ExportFileState.NotTopography;
                    look.Reason = read.Reason;
                    look.Size = size;
                    look.LastWriteUtcTicks = lastWrite;
                    return;
                }
                await HoldExportAsync (fileName, look, read.Reason, size, lastWrite).ConfigureAwait (false);
                return;
            }

            look.State = KeratographConnectorService.ExportFileState.Read;
            look.Reason = null;
            look.Size = size;
            look.LastWriteUtcTicks = lastWrite;

            String mapSha = Sha256Hex (read.Package.MapPng);
            // The key includes the SHA-256 hex of the map PNG, so the same map arriving from
            // another file reaches the same entry.
            String key = MapKeyOf (read.Package, mapSha);
            // A file counts as baseline only if the look is baseline and, when a baseline start is
            // set, the file was modified before it in local time.
            Boolean inBaseline = look.InBaseline &&
                (!look.BaselineSinceLocal.HasValue || props.DateModified.LocalDateTime < look.BaselineSinceLocal.Value);

            if (mMaps.TryGetValue (key, out KeratographConnectorService.PendingMap pending))
            {
                pending.SourceFile = fileName;
                // Combining with AND means a later sighting can clear the baseline flag but never
                // set it again.
                pending.InBaseline = pending.InBaseline & inBaseline;
                pending.NextTryUtcTicks = 0;
                DateTime writtenLocal = props.DateModified.LocalDateTime;
                // The entry is replaced only for a different patient whose file is no older than
                // the stored one. For example, stored at 10:00 and new at 10:05 replaces it, while
                // new at 09:55 keeps the stored entry.
                Boolean replaced = !pending.Package.SamePatientAs (read.Package) &&
                    (!pending.WrittenLocal.HasValue || writtenLocal >= pending.WrittenLocal.Value);
                if (replaced)
                {
                    pending.Package = read.Package;
                    pending.Xml = read.Package.PatientExportXml;
                    pending.WrittenLocal = writtenLocal;
                    pending.State = KeratographConnectorService.MapState.Waiting;
                    pending.Reason = null;
                    pending.HeldTold = false;
                }
                // The entry is stored again only when it was replaced or an earlier store has not
                // succeeded.
                if (replaced || !pending.Stored)
                {
                    await StoreMapAsync (pending).ConfigureAwait (false);
                }
                return;
            }

            // At most 500 maps may be pending. A new key beyond that is counted, logged through a
            // throttled stage, and held as "over-cap" in its file.
            if (mMaps.Count >= 500)
            {
                Interlocked.Increment (ref mMapsOverCap);
                await RecordThrottledStageAsync (
                    "keratograph-export-over-cap",
                    "More than " + 500.ToString (CultureInfo.InvariantCulture) +
                    " Keratograph maps wait for their exams; this one waits in its file. file=" + fileName).ConfigureAwait (false);
                await HoldExportAsync (fileName, look, "over-cap", size, lastWrite).ConfigureAwait (false);
                return;
            }

            KeratographConnectorService.PendingMap added = new KeratographConnectorService.PendingMap
            {
                Key = key,
                Package = read.Package,
                Xml = read.Package.PatientExportXml,
                MapSha = mapSha,
                SourceFile = fileName,
                Flat = look.Flat,
                FirstSeenUtcTicks = look.FirstSeenUtcTicks,
                InBaseline = inBaseline,
                WrittenLocal = props.DateModified.LocalDateTime,
            };
            // The entry goes into mMaps before storing, so a later sighting of the same key merges
            // into it.
            mMaps[key] = added;
            await StoreMapAsync (added).ConfigureAwait (false);
        }
    }
}
