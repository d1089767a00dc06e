/*
 * Turns image-pool candidates into series index entries and rechecks quiet drive images whose
 * source files may have changed. TryBuildEntryFromCandidateAsync finds the pool folder and its
 * DICOM file, then reads a growing prefix until the header parse finishes, and builds an entry on
 * top of any previous index entry. RecheckQuietDriveImagesAsync runs at most once per
 * RecheckInterval and marks ledger rows due again when their SDB file changed since the last
 * decision. mStateLock guards mIndex, mLedger and the schedule-dirty flag, so reads and updates
 * happen under it and no awaits occur inside it.
 */
using AlbeRo;
using LORVIDEX.Core.Heidelberg;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Returns null rather than throwing when the folder is missing, no DICOM name is picked,
        /// the file is empty, or the header stays incomplete; store timeouts from GuardAsync still
        /// propagate.
        /// </summary>
        private async Task<HeyexSeriesIndexEntry> TryBuildEntryFromCandidateAsync(PoolImageRef r, HeyexRootLayout layout, CancellationToken ct)
        {
            string folderName = HeyexImagePoolLayout.ImageFolderName(r.Pool, r.Patient, r.Study, r.Image);
            StorageFolder folder = await ResolvePoolFolderAsync(layout, folderName, ct);
            if (folder == null)
            {
                return null;
            }

            // The picker works on names only, so the list is searched again below to recover the
            // matching StorageFile.
            IReadOnlyList<StorageFile> files = await GuardAsync(folder.GetFilesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool files " + folderName);
            List<string> names = new List<string>(files.Count);
            foreach (StorageFile candidate in files)
            {
                names.Add(candidate.Name);
            }

            string dicomName = HeyexImagePoolLayout.PickDicomFileName(names);
            if (dicomName == null)
            {
                return null;
            }

            StorageFile dicomFile = null;
            foreach (StorageFile candidate in files)
            {
                if (string.Equals(candidate.Name, dicomName, StringComparison.OrdinalIgnoreCase))
                {
                    dicomFile = candidate;
                    break;
                }
            }
            if (dicomFile == null)
            {
                return null;
            }

            BasicProperties properties = await GuardAsync(dicomFile.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool stat " + dicomName);
            // A size of zero or less means there is nothing to parse.
            long size = CheckedSize(properties.Size);
            if (size <= 0L)
            {
                return null;
            }

            // The stamp is taken from the stat before any bytes are read, so the entry records the
            // size and write time that the read was based on.
            HeyexFileStamp stamp = new HeyexFileStamp(size, properties.DateModified.UtcDateTime.Ticks);
            // The first read takes at most 16 KiB; a 5000-byte file is read whole, and the parser
            // is told it has the full file.
            int count = (int)Math.Min(size, 16384L);
            byte[] head = await ReadPrefixAsync(dicomFile, count, ct);
            bool needMore = false;
            HeyexImagePoolDicomHeader header = HeyexImagePoolDicom.TryReadHeader(head, head.Length, head.Length >= size, out needMore);
            // Each retry rereads from offset zero, taking eight times the last prefix, capped at 4
            // MiB and at the file size: 16384, then 131072, 1048576 and 4194304 bytes. It stops
            // once the parser needs no more, the file is fully read, or PoolHeadReadCapBytes is
            // reached.
            while (header != null && needMore && head.Length < size && head.Length < PoolHeadReadCapBytes)
            {
                count = (int)Math.Min(size, Math.Min(4194304L, head.Length * 8L));
                head = await ReadPrefixAsync(dicomFile, count, ct);
                header = HeyexImagePoolDicom.TryReadHeader(head, head.Length, head.Length >= size, out needMore);
            }

            // Leaving the loop at the cap with needMore still set also lands here.
            if (header == null || (needMore && head.Length < size) || !header.Complete)
            {
                return null;
            }

            // The previous entry is read under the lock and handed to the builder so it can build
            // on what was indexed before.
            HeyexSeriesIndexEntry previous = null;
            lock (mStateLock)
            {
                if (mIndex != null)
                {
                    mIndex.TryGet(r.Image, out previous);
                }
            }

            return HeyexIndex.EntryFromImagePool(header, r.Pool, r.Patient, r.Study, r.Image, dicomName, stamp, LocalToUtc, previous);
        }

        /// <summary>
        /// Opens a new stream on each call and issues one read of count bytes, raced against
        /// StoreReadTimeout; the returned array holds whatever the read delivered.
        /// </summary>
        private static async Task<byte[]> ReadPrefixAsync(StorageFile file, int count, CancellationToken ct)
        {
            using (IRandomAccessStreamWithContentType stream = await GuardAsync(file.OpenReadAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool open " + file.Name))
            {
                Windows.Storage.Streams.Buffer buffer = new Windows.Storage.Streams.Buffer((uint)count);
                Task<IBuffer> read = stream.ReadAsync(buffer, (uint)count, InputStreamOptions.None).AsTask(ct);
                Task finished = await Task.WhenAny(read, Task.Delay(HeyexSettlePolicy.StoreReadTimeout, ct));
                if (finished != read)
                {
                    throw new HeyexStoreTimeoutException("pool head " + file.Name, HeyexSettlePolicy.StoreReadTimeout);
                }

                byte[] bytes;
                CryptographicBuffer.CopyToByteArray(await read, out bytes);
                return bytes;
            }
        }

        /// <summary>
        /// The next run time is moved forward before any work, so a pass that ends early through a
        /// break or an exception is not repeated until the interval passes.
        /// </summary>
        private async Task RecheckQuietDriveImagesAsync(HeyexRootLayout layout, CancellationToken ct)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (nowTicks < mNextRecheckUtcTicks)
            {
                return;
            }
            mNextRecheckUtcTicks = nowTicks + RecheckInterval.Ticks;

            IReadOnlyList<HeyexSeriesIndexEntry> candidates;
            lock (mStateLock)
            {
                // At most 20 candidates are taken per pass, chosen from a snapshot of the index
                // and ledger under the lock.
                candidates = HeyexCursorPolicy.RecheckCandidates(mIndex, mLedger, nowTicks, 20);
            }

            foreach (HeyexSeriesIndexEntry entry in candidates)
            {
                App.WorkSection = "heyex:recheck " + entry.Sid.ToString(CultureInfo.InvariantCulture);

                HeyexFileStamp? stamp;
                try
                {
                    StorageFolder folder = await TryGetSeriesFolderAsync(entry, layout, ct);
                    if (folder == null)
                    {
                        continue;
                    }
                    stamp = await TryStampAsync(folder, entry.SdbFileName, ct);
                }
                catch (HeyexStoreTimeoutException timeout)
                {
                    // One store timeout ends the whole pass; the remaining candidates wait for the
                    // next interval.
                    LogStoreTimeout(timeout, entry.Sid, 0);
                    break;
                }

                if (!stamp.HasValue)
                {
                    continue;
                }

                bool marked = false;
                string previousReason = null;
                lock (mStateLock)
                {
                    HeyexLedgerRow row;
                    // The row is checked again under the lock because it may have changed during
                    // the awaits; only rows whose retry still lies in the future are pulled
                    // forward.
                    if (mLedger.TryGet(entry.Sid, out row) && HeyexCursorPolicy.IsRecheckable(row) && row.NextRetryUtcTicks > nowTicks)
                    {
                        if (HeyexCursorPolicy.FileChangedSinceDecision(row, stamp.Value.SizeBytes, stamp.Value.LastWriteUtcTicks))
                        {
                            // Failed outcomes are prefixed, so telemetry shows "failed:<reason>"
                            // apart from other outcomes.
                            previousReason = row.Outcome == HeyexLedgerOutcome.Failed ? "failed:" + row.Reason : row.Reason;
                            marked = mLedger.MarkDue(entry.Sid, nowTicks);
                            // OR-ing leaves a flag that was already set untouched.
                            mLedgerScheduleDirty |= marked;
                        }
                    }
                }

                if (marked)
                {
                    Dictionary<string, string> properties = new Dictionary<string, string>
                    {
                        { "sid", entry.Sid.ToString(CultureInfo.InvariantCulture) },
                        { "was", previousReason ?? "(none)" },
                        { "sdbBytes", stamp.Value.SizeBytes.ToString(CultureInfo.InvariantCulture) }
                    };
                    App.LogTelemetry("HeyexSeriesRechecked", null, properties, null);
                }
            }
        }

        /// <summary>
        /// Records a failed ledger decision whose reason is the exception type, for example
        /// "stage:IOException". It prefers a fresh stamp of the SDB file and falls back to the
        /// entry's stored size and time if stamping fails or returns nothing.
        /// </summary>
        private async Task FinishAtClockAsync(HeyexSeriesIndexEntry entry, StorageFolder folder, Exception ex)
        {
            HeyexFileStamp stamp = new HeyexFileStamp(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks);
            try
            {
                // CancellationToken.None lets the stamp run even when the caller's work was
                // cancelled.
                HeyexFileStamp? current = await TryStampAsync(folder, entry.SdbFileName, CancellationToken.None);
                if (current.HasValue)
                {
                    stamp = current.Value;
                }
            }
            catch (Exception)
            {
            }

            // The series is released from the held set before the decision is recorded.
            mHeldNow.TryRemove(entry.Sid, out _);
            lock (mStateLock)
            {
                RecordLedgerDecision(entry.Sid, stamp.SizeBytes, stamp.LastWriteUtcTicks, null, HeyexLedgerOutcome.Failed, "stage:" + ex.GetType().Name, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
        }

        private async Task AppendCaptureDiagnosticAsync(string stage, string detail)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // The dictionary itself is the lock; a stage is skipped if it was recorded less than
            // StageThrottle ago, so two calls one tick apart write only once.
            lock (mLastStageUtcTicks)
            {
                long lastTicks;
                if (mLastStageUtcTicks.TryGetValue(stage, out lastTicks) && nowTicks - lastTicks < StageThrottle.Ticks)
                {
                    return;
                }
                mLastStageUtcTicks[stage] = nowTicks;
            }

            // The await sits outside the lock because C# does not allow await inside a lock block.
            await RecordStageAsync(stage, detail);
        }

        private static async Task RecordStageAsync(string stage, string detail)
        {
            await CaptureMgr.AppendCapturePipelineDiagnosticAsync(stage, detail);
        }
    }
}
