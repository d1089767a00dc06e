/*
 * Resets and probes the OptosAdvance database connection state, applies a one-time removal of
 * cloud-skipped ledger entries, reads store files fully into memory and rate-limits diagnostic
 * stage records. The index fields are guarded by mStateLock, the ledger by mLedgerLock, and the
 * per-stage timestamps by their own dictionary used as a lock. The cloud-skip pass is gated by a
 * stored rule value and only marks itself done after the ledger has been saved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using LORVIDEX.Core;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>
        /// Resets the index state to the folder lane, clears the cached
        /// unavailability of the database and probes its reachability in the
        /// background.
        /// </summary>
        private async Task<bool> ProbeIndexReachabilityAsync()
        {
            // Settings are read once, so the status line and the probe target come from the same
            // values.
            OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();

            // All index fields are reset together under mStateLock, so a reader never sees a
            // half-reset state.
            lock (mStateLock)
            {
                mIndexCursor = -1L;
                mIndexLane = "folder";
                mIndexIssue = OptosAdvanceIndexIssue.None;
                mIndexStatusLine = "Checking OptosAdvance's database at " + settings.TargetLabel + "...";
                mIndexUnreachableRecorded = false;
            }

            // Zero ends any stored unavailability window. Volatile.Write makes this visible to
            // other threads without taking mStateLock.
            Volatile.Write(ref mIndexUnavailableUntilUtcTicks, 0L);
            // The probe runs on the thread pool so a slow connect does not block the caller. With
            // transport encryption it targets SqlReadonlyWhitelist.TlsProbeHost instead of
            // settings.Host, and it uses EffectivePort in both cases.
            bool reachable = await Task.Run(delegate
            {
                return CheckSqlTcpReachable(settings.UsesTransportEncryption
                    ? SqlReadonlyWhitelist.TlsProbeHost
                    : settings.Host, settings.EffectivePort);
            }).ConfigureAwait(false);
            return reachable;
        }

        /// <summary>
        /// Applies the cloud-skip forget once: removes the skipped entries from the
        /// ledger, restarts the backfill walk when any were forgotten and records
        /// the outcome. The marker setting is written last, so an interrupted run
        /// is repeated.
        /// </summary>
        private async Task RecheckCloudSkipGateAsync()
        {
            // The pass runs only while the stored rule is below 2. For example, 0 or 1 runs it,
            // and 2 skips it.
            if (ReadLongSetting(CloudSkipRuleSetting, 0L) < 2L)
            {
                int forgotten = 0;
                try
                {
                    // Forget changes the ledger, so it runs under mLedgerLock and returns how many
                    // entries it removed.
                    lock (mLedgerLock)
                    {
                        forgotten = OptosAdvanceCloudSkips.Forget(mLedger);
                    }

                    // Clearing the backfill window setting and the walk key restarts the walk.
                    // Marking the ledger dirty lets the save persist the removals.
                    if (forgotten > 0)
                    {
                        // Restart the backfill walk and persist the cleared ledger.
                        WriteStringSetting(IndexBackfillWindowSetting, string.Empty);
                        mIndexBackfillWalkKey = null;
                        mLedgerDirty = true;
                        await SaveLedgerAtomicallyAsync();
                    }

                    // The marker is written only after a successful save. If the save throws, the
                    // catch returns first, so the next call retries the pass.
                    WriteLongSetting(CloudSkipRuleSetting, 2L);
                }
                catch (Exception ex)
                {
                    // On failure, the stage records the count and the exception type, with the
                    // HResult as eight hex digits. mCloudSkipsForgotten and telemetry are left
                    // untouched.
                    await RecordStageAsync(
                        "optos-advance-cloud-skips-recheck-failed",
                        "forgotten=" + forgotten.ToString(CultureInfo.InvariantCulture)
                        + " exceptionType=" + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                    return;
                }

                // The count is published atomically for readers on other threads.
                Interlocked.Exchange(ref mCloudSkipsForgotten, forgotten);
                await RecordStageAsync(
                    "optos-advance-cloud-skips-rechecked",
                    "forgotten=" + forgotten.ToString(CultureInfo.InvariantCulture)
                    + " rule=" + 2.ToString(CultureInfo.InvariantCulture));
                // walkRestarted is true only when entries were forgotten and the backfill window
                // is not "off". A null window counts as "today", and the check trims and ignores
                // case. For example, forgotten=3 with " OFF " gives false.
                App.LogTelemetry(
                    "OptosAdvanceCloudSkipsRechecked",
                    null,
                    new Dictionary<string, string>
                    {
                        { "route", "optos-advance" },
                        { "rule", 2.ToString(CultureInfo.InvariantCulture) },
                        {
                            "walkRestarted",
                            (forgotten > 0
                                && !string.Equals(
                                    (App.aOptosAdvanceBackfillWindow ?? "today").Trim(),
                                    "off",
                                    StringComparison.OrdinalIgnoreCase))
                                .ToString()
                        },
                        { "backfillWindow", App.aOptosAdvanceBackfillWindow ?? String.Empty }
                    },
                    new Dictionary<string, double>
                    {
                        { "forgotten", forgotten }
                    });
            }
        }

        /// <summary>
        /// Reads a storage file completely into memory.
        /// </summary>
        private static async Task<byte[]> ReadAllBytesAsync(Windows.Storage.StorageFile file)
        {
            using (Stream stream = await file.OpenStreamForReadAsync())
            {
                // The buffer is int-indexed, so a longer stream throws instead of being truncated
                // by the cast.
                if (stream.Length > int.MaxValue)
                {
                    throw new IOException("The store file exceeds the supported copy size.");
                }

                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                // ReadAsync may return fewer bytes than asked, so the loop continues until the
                // buffer is full. For example, a length of 100 with reads of 60 then 0 throws.
                while (offset < bytes.Length)
                {
                    int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                    {
                        throw new IOException("The store file could not be read completely.");
                    }

                    offset += read;
                }

                return bytes;
            }
        }

        /// <summary>
        /// Reads an observed file completely into memory, through its storage file
        /// when it has one and from its path otherwise.
        /// </summary>
        private static async Task<byte[]> ReadAllBytesAsync(
            OptosAdvanceConnectorService.ObservedFile source)
        {
            // A storage file is used when present; otherwise the path is opened directly.
            if (source.File != null)
            {
                return await ReadAllBytesAsync(source.File);
            }

            // FileShare ReadWrite and Delete let other processes keep writing to or deleting the
            // file during the read.
            using (FileStream stream = new FileStream(
                source.FilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous))
            {
                // The size and short-read checks match the storage-file overload.
                if (stream.Length > int.MaxValue)
                {
                    throw new IOException("The store file exceeds the supported copy size.");
                }

                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = await stream.ReadAsync(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                    {
                        throw new IOException("The store file could not be read completely.");
                    }

                    offset += read;
                }

                return bytes;
            }
        }

        /// <summary>
        /// Records a pipeline diagnostic stage at most once per stage within the
        /// throttle interval.
        /// </summary>
        private async Task RecordThrottledStageAsync(String stage, String detail)
        {
            System.DateTimeOffset now = System.DateTimeOffset.UtcNow;
            long ticks = now.UtcDateTime.Ticks;
            // The dictionary is its own lock, so the check and update are atomic and concurrent
            // calls for one stage record only once.
            lock (mLastStageUtcTicks)
            {
                long lastTicks;
                // The first call for a stage always records. A later call records only after at
                // least StageThrottle has passed since the last recorded call.
                if (mLastStageUtcTicks.TryGetValue(stage, out lastTicks) && ticks - lastTicks < StageThrottle.Ticks)
                {
                    return;
                }

                // The timestamp is stored before recording, so a failed record still starts the
                // throttle interval.
                mLastStageUtcTicks[stage] = ticks;
            }

            // Recording happens outside the lock so slow diagnostic I/O does not hold other stages
            // back.
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        private static async Task RecordStageAsync(String stage, String detail)
        {
            await CaptureMgr.AppendCapturePipelineDiagnosticAsync(stage, detail);
        }
    }
}
