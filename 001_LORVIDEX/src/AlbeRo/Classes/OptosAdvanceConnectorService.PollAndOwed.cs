/*
 * Lists the files of backup study folders, marks each as a companion or not, runs the timer-driven
 * poll, and saves the seen ledger and the owed state. Listing first reads folders directly through
 * the file system. After the first access denial it switches to brokered StorageFolder listing for
 * the rest of the run. Companion results are cached by relative path. The poll callback ignores
 * timers that are no longer current and lets only one poll run at a time. Both saves write a temp
 * file and then rename it over the live file.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.System.Threading;
using Windows.UI.Core;
using CSJ2K;
using CSJ2K.Color;
using CSJ2K.j2k.image;
using CSJ2K.j2k.image.input;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using Colors = Windows.UI.Colors;

namespace AlbeRo.Classes {
    public sealed partial class OptosAdvanceConnectorService {
        /// <summary>
        /// Returns one ObservedFile per listed file and records the listing mode and counts for
        /// diagnostics; stops early when the run generation is no longer active.
        /// </summary>
        private async Task<List<ObservedFile>> ListBackupStudyEntriesWithCompanionFlagsAsync(
            IReadOnlyList<StorageFolder> studyFolders,
            int generation) {
            var rawEntries = new List<ListedFile>();
            string source = "io";
            foreach (StorageFolder studyFolder in studyFolders) {
                if (!IsRunActive(generation)) break;
                // Once source becomes "brokered" it stays that way for every later folder. The
                // folder that raised UnauthorizedAccessException falls through to the brokered
                // listing, so it is still listed.
                if (string.Equals(source, "io", StringComparison.Ordinal)) {
                    try {
                        ListStudyFolderDirect(studyFolder, rawEntries);
                        continue;
                    }
                    catch (UnauthorizedAccessException) {
                        source = "brokered";
                    }
                    catch (IOException) {
                        // An IOException skips this folder entirely; it is not retried through the
                        // brokered path.
                        continue;
                    }
                }
                await ListStudyFilesAsync(studyFolder, rawEntries);
            }
            var entries = new List<ObservedFile>(rawEntries.Count);
            foreach (ListedFile raw in rawEntries) {
                if (!IsRunActive(generation)) break;
                bool isCompanion;
                if (!mCompanionSniffCache.TryGetValue(raw.RelativePath, out isCompanion)) {
                    OptosLocalSeenLedgerRow ledgerRow;
                    // Paths already in the seen ledger count as non-companion without being
                    // sniffed, and that result is not cached.
                    if (mLedger.TryGet(raw.RelativePath, out ledgerRow)) {
                        isCompanion = false;
                    }
                    else {
                        if (raw.File != null) {
                            isCompanion = await SniffIsCompanionAsync(raw.File);
                        }
                        else {
                            isCompanion = await SniffIsCompanionAsync(raw.FilePath);
                        }
                        // The sniff cache holds at most 8192 paths; older entries are trimmed in
                        // the order kept by mCompanionSniffOrder.
                        RememberAndTrim(
                            mCompanionSniffCache,
                            mCompanionSniffOrder,
                            raw.RelativePath,
                            isCompanion,
                            8192);
                    }
                }
                entries.Add(new ObservedFile {
                    Observation = new MonacoFileObservation(
                        raw.RelativePath,
                        raw.SizeBytes,
                        raw.LastWriteUtcTicks,
                        isCompanion),
                    FilePath = raw.FilePath,
                    File = raw.File,
                    FileName = raw.FileName,
                    SeriesFolderPath = raw.SeriesFolderPath});
            }
            // The mode reported is the one in force at the end, so a run that switched partway
            // reports "brokered".
            mLastListingMode = source;
            mLastListingFolders = studyFolders.Count;
            mLastListingFiles = entries.Count;
            return entries;
        }

        /// <summary>
        /// This is an async void timer callback, so every exception is caught here; none can escape
        /// to the thread pool.
        /// </summary>
        private async void PollTimerCoreAsync(ThreadPoolTimer timer) {
            int generation;
            lock (mTimerLock) {
                // A callback from a replaced or stopped timer exits here. The generation is read
                // under the same lock so it matches this timer.
                if (!ReferenceEquals(timer, mTimer)) return;
                generation = mRunGeneration;
            }
            // If a poll is already running, this tick returns before the stopwatch starts, so
            // skipped ticks report no telemetry.
            if (Interlocked.CompareExchange(ref mPollInFlight, 1, 0) != 0) return;
            var stopwatch = Stopwatch.StartNew();
            bool failed = false;
            try {
                if (!App.aOptosAdvanceConnectorEnabled || !StorageMgr.CheckIfAuthenticated()) {
                    StopCore(App.aOptosAdvanceConnectorEnabled ? "stopped" : "disabled");
                    StoreSizeService.Forget("OptosAdvance", "photo");
                    return;
                }
                await PollAsync(generation);
            }
            catch (Exception ex) {
                failed = true;
                await SetFailureAsync(
                    "copy failed",
                    "optos-advance-copy-failed",
                    "phase=poll-unhandled exceptionType=" + ex.GetType().Name +
                        " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
            }
            finally {
                // Clearing the flag in finally means a failed or early-returning poll never blocks
                // later ticks.
                Interlocked.Exchange(ref mPollInFlight, 0);
                ReportPollTelemetry(stopwatch.ElapsedMilliseconds, failed);
            }
        }

        /// <summary>
        /// The owed entry is updated under mStateLock. The isNew result is passed to MarkOwedAsync
        /// outside the lock so the awaited work does not hold it.
        /// </summary>
        private async Task RecordOwedAsync(OptosAdvanceIndexRow row, OwedItem item, string reason) {
            bool isNew;
            lock (mStateLock) {
                isNew = mOwed.Owe(
                    item.Key,
                    reason,
                    item.Lane,
                    row.FilePath,
                    DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            await MarkOwedAsync(row, item.Lane, reason, isNew);
        }

        /// <summary>
        /// A ledger that fails read-back validation throws before the rename. The previous ledger
        /// file stays in place and mLedgerDirty stays set.
        /// </summary>
        private async Task SaveLedgerAtomicallyAsync() {
            StorageFile temp = await ApplicationData.Current.LocalFolder
                .CreateFileAsync(LedgerTempFileName, CreationCollisionOption.ReplaceExisting);
            string serialized;
            lock (mLedgerLock) {
                serialized = mLedger.Serialize();
            }
            await FileIO.WriteTextAsync(temp, serialized);
            string verify = await FileIO.ReadTextAsync(temp);
            OptosLocalSeenLedger validation = default;
            if (!OptosLocalSeenLedger.TryDeserialize(verify, out validation)) {
                throw new InvalidDataException("The candidate OptosAdvance seen ledger failed validation.");
            }
            await temp.RenameAsync(LedgerFileName, NameCollisionOption.ReplaceExisting);
            // The dirty flag is cleared only after the rename has succeeded.
            mLedgerDirty = false;
            await PersistSizeFilesAsync();
        }

        /// <summary>
        /// Returns true when nothing needed writing or the write succeeded, and false only when the
        /// write failed.
        /// </summary>
        private async Task<bool> FlushOwedAsync() {
            bool scheduleOnlyFlush;
            DateTime now;
            long nowTicks;
            {
                now = DateTimeOffset.UtcNow.UtcDateTime;
                nowTicks = now.Ticks;
                // Schedule-only changes coalesce to at most one write per OwedSchedulePersistInterval.
                bool intervalElapsed = mOwedScheduleDirty &&
                    unchecked(nowTicks - mOwedLastPersistUtcTicks) >= OwedSchedulePersistInterval.Ticks;
                // A write happens if owed data changed, or if only the schedule changed and the
                // interval has passed since the last save. For example, with the schedule dirty
                // and the last save less than one interval ago, nothing is written.
                scheduleOnlyFlush = !mOwedDirty && intervalElapsed;
                if (!mOwedDirty && !scheduleOnlyFlush) return true;
            }
            string serialized;
            lock (mStateLock) {
                serialized = mOwed.Serialize();
                // The flags are cleared under the lock before the file is written. Changes made
                // while the write is running set them again and are picked up on the next flush.
                mOwedDirty = false;
                mOwedScheduleDirty = false;
                mOwedLastPersistUtcTicks = nowTicks;
            }
            try {
                StorageFile temp = await ApplicationData.Current.LocalFolder
                    .CreateFileAsync(OwedTempFileName, CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(temp, serialized);
                await temp.RenameAsync(OwedFileName, NameCollisionOption.ReplaceExisting);
                return true;
            }
            catch (Exception ex) {
                // Only mOwedDirty is restored on failure. That alone makes the next call write the
                // full state, including any schedule changes.
                mOwedDirty = true;
                await RecordThrottledStageAsync(
                    "optos-advance-owed-flush-failed",
                    "exceptionType=" + ex.GetType().Name +
                        " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                return false;
            }
        }
    }
}
