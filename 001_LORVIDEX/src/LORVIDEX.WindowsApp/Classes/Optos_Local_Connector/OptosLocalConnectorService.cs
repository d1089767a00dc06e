/*
 * Tracks per-file retry clocks, upload sizes and upload outcomes for a local store connector,
 * saves them to the app's local cache folder, and reports health, stage diagnostics and transfer
 * progress. Loading is lazy and shared: each Ensure method starts at most one load task, merges
 * its result under mPersistLock, and then writes the merged state back. File and path failures
 * pass through SetFailureAsync, which drops any report whose run generation is no longer current;
 * StopCore increments that generation and cancels the timer. mFileRetryClocks holds plain
 * file-name keys and also marker keys ("#"-prefixed confirmed outcomes, the last-failure and
 * path-failure entries), and HandleStoreBoundaryAsync rebuilds it when the store changes. Transfer
 * progress is kept in local settings under a scope made of window, store hash and database file
 * name.
 */
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Writes the upload-size ledger with an empty retry list and the current mUploadSizes,
        /// replacing the cache file. It only writes when the dirty flag is set and no load task has
        /// been recorded. On any failure it pushes the next persist time out by StoreOpenTtl and
        /// sets the dirty flag again, so the write is attempted later rather than lost.
        /// </summary>
        private async Task TryPersistUploadSizesAsync()
        {
            try
            {
                // A dirty value of 0 means nothing has changed since the last write.
                if (mUploadSizesDirty == 0 || mLoadUploadSizesTask != null)
                {
                    return;
                }

                byte[] lPayload = await UploadSizeLedger.EncodeAsync(new string[0], mUploadSizes, DateTimeOffset.UtcNow.UtcDateTime.Ticks, 0L, 0L).ConfigureAwait(false);
                StorageFolder lLocalFolder = ApplicationData.Current.LocalCacheFolder;
                StorageFile lFile = await lLocalFolder.CreateFileAsync(UploadSizesFileName, CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
                await FileIO.WriteBytesAsync(lFile, lPayload).AsTask().ConfigureAwait(false);
                lock (mPersistLock)
                {
                    // After a successful write, the in-memory sizes count as loaded.
                    // EnsureUploadSizesLoadedAsync then returns early instead of merging the file
                    // over newer state.
                    mUploadSizesLoaded = true;
                }
            }
            catch
            {
                // The write is delayed by one StoreOpenTtl from now. With a TTL of T, a failure at
                // time t makes t+T the earliest retry.
                mUploadSizesPersistAfterTicks = DateTime.UtcNow.Ticks + StoreOpenTtl.Ticks;
                // Interlocked is used so that the flag set here is seen by threads that test it
                // without taking a lock.
                Interlocked.Exchange(ref mUploadSizesDirty, 1);
            }
        }

        /// <summary>
        /// Loads the upload-size ledger once and merges it into memory. Concurrent callers share a
        /// single task: the first caller creates it under mPersistLock, and later callers await the
        /// same instance. The loaded flag is checked again after the await because another caller
        /// may already have merged.
        /// </summary>
        private async Task EnsureUploadSizesLoadedAsync()
        {
            Task<HashSet<string>> lTask;
            lock (mPersistLock)
            {
                if (mUploadSizesLoaded)
                {
                    return;
                }

                if (mLoadUploadSizesTask == null)
                {
                    // The task is stored before it is awaited, so a second caller arriving during
                    // the load reuses this load instead of starting another file read.
                    mLoadUploadSizesTask = LoadUploadSizesAsync();
                }

                lTask = mLoadUploadSizesTask;
            }

            HashSet<string> lConfirmed = await lTask.ConfigureAwait(false);
            lock (mPersistLock)
            {
                // Another awaiter of the same task may have finished the merge already. Merging
                // again would remove sizes recorded since then.
                if (mUploadSizesLoaded)
                {
                    return;
                }

                // Each name confirmed by the loaded ledger is marked as uploaded, and its pending
                // size is dropped. For example, if "a.jpg" is confirmed and mUploadSizes holds
                // a.jpg→1200, the entry is removed and "a.jpg" joins mUploadConfirmedNames.
                foreach (string lName in lConfirmed)
                {
                    mUploadConfirmedNames.Add(lName);
                    mUploadSizes.Remove(lName);
                }

                // The merged state is clean at this point, so the dirty flag is cleared before the
                // write-back below.
                mUploadSizesDirty = 0;
                mUploadSizesLoaded = true;
            }

            await TryPersistUploadSizesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Saves the receipts ledger: the retry file names taken from mFileRetryClocks plus the
        /// current mUploadSizes. Marker keys starting with "#" are left out, so loaded outcome
        /// markers are not written back as pending retries. The same skip conditions and failure
        /// handling as the upload-size persist apply.
        /// </summary>
        private async Task TryPersistOutcomesAsync()
        {
            try
            {
                if (mUploadOutcomesDirty == 0 || mLoadUploadOutcomesTask != null)
                {
                    return;
                }

                string[] lRetryFileNames;
                // The names are copied under the clocks lock, and the ledger is encoded under
                // mPersistLock. This keeps the two collections from being read while another
                // thread changes them.
                lock (mFileRetryClocks)
                {
                    lRetryFileNames = mFileRetryClocks.Keys.Where(k => !k.StartsWith("#", StringComparison.Ordinal)).ToArray();
                }
                byte[] lPayload;
                lock (mPersistLock)
                {
                    lPayload = UploadSizeLedger.Encode(lRetryFileNames, mUploadSizes, DateTimeOffset.UtcNow.UtcDateTime.Ticks, 0L, 0L);
                }
                StorageFolder lLocalFolder = ApplicationData.Current.LocalCacheFolder;
                StorageFile lFile = await lLocalFolder.CreateFileAsync(UploadReceiptsFileName, CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
                await FileIO.WriteBytesAsync(lFile, lPayload).AsTask().ConfigureAwait(false);
                lock (mPersistLock)
                {
                    mUploadOutcomesLoaded = true;
                }
            }
            catch
            {
                // After a failure the next outcomes write is delayed by StoreOpenTtl, and the
                // dirty flag is set so the write happens later.
                mUploadOutcomesPersistAfterTicks = DateTime.UtcNow.Ticks + StoreOpenTtl.Ticks;
                lock (mPersistLock)
                {
                    mUploadOutcomesDirty = 1;
                }
            }
        }

        /// <summary>
        /// Writes the receipts ledger without the dirty and load-task checks or the delay after a
        /// failure. HandleStoreBoundaryAsync uses it to save the rebuilt retry clocks whatever
        /// their state. If the write fails, only the dirty flag is set and the message goes to
        /// debug output.
        /// </summary>
        private async Task PersistOutcomesUntimedAsync()
        {
            try
            {
                string[] lFileNames;
                lock (mFileRetryClocks)
                {
                    lFileNames = mFileRetryClocks.Keys.Where(k => !k.StartsWith("#", StringComparison.Ordinal)).ToArray();
                }
                byte[] lPayload;
                lock (mPersistLock)
                {
                    lPayload = UploadSizeLedger.Encode(lFileNames, mUploadSizes, DateTimeOffset.UtcNow.UtcDateTime.Ticks, 0L, 0L);
                }
                StorageFolder lLocalFolder = ApplicationData.Current.LocalCacheFolder;
                StorageFile lFile = await lLocalFolder.CreateFileAsync(UploadReceiptsFileName, CreationCollisionOption.ReplaceExisting).AsTask().ConfigureAwait(false);
                await FileIO.WriteBytesAsync(lFile, lPayload).AsTask().ConfigureAwait(false);
                lock (mPersistLock)
                {
                    mUploadOutcomesLoaded = true;
                }
            }
            catch (Exception ex)
            {
                lock (mPersistLock)
                {
                    mUploadOutcomesDirty = 1;
                }
                Debug.WriteLine("Optos-local outcomes non-timed persist failed " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the outcomes ledger once, using the same shared-task pattern as the upload sizes,
        /// and merges it. Each loaded outcome replaces any plain retry clock for that file with a
        /// "#"-prefixed marker. The marker carries the stored retry due time and write time, so the
        /// file stops counting as waiting for retry but its timing is kept.
        /// </summary>
        private async Task EnsureOutcomesLoadedAsync()
        {
            Task<UploadSizeLedger.LedgerContents> lTask;
            lock (mPersistLock)
            {
                if (mUploadOutcomesLoaded)
                {
                    return;
                }

                if (mLoadUploadOutcomesTask == null)
                {
                    mLoadUploadOutcomesTask = LoadUploadOutcomesAsync();
                }

                lTask = mLoadUploadOutcomesTask;
            }

            UploadSizeLedger.LedgerContents lContents = await lTask.ConfigureAwait(false);
            lock (mPersistLock)
            {
                if (mUploadOutcomesLoaded)
                {
                    return;
                }

                lock (mFileRetryClocks)
                {
                    foreach (string lName in lContents.Outcomes.Keys)
                    {
                        // The plain key is removed first. A file with a recorded outcome must not
                        // also appear in RetryWaitingCount.
                        mFileRetryClocks.Remove(lName);
                        mFileRetryClocks["#" + lName] = new FileRetryClock
                        {
                            SizeBytes = 0,
                            LastWriteUtcTicks = 0,
                            Attempts = 0,
                            NextAttemptUtcTicks = lContents.RetryDueTicks.TryGetValue(lName, out long lDue) ? lDue : 0,
                            Reason = "",
                            AtUtcTicks = lContents.WriteTimesTicks.TryGetValue(lName, out long lAt) ? lAt : DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                        };
                    }                  }
                // Sizes from the ledger overwrite in-memory values key by key. Sizes held only in
                // memory are kept.
                foreach (KeyValuePair<string, long> lKeptSize in lContents.Sizes)
                {
                    mUploadSizes[lKeptSize.Key] = lKeptSize.Value;
                }

                mUploadOutcomesDirty = 0;
                mUploadOutcomesLoaded = true;
            }

            await TryPersistOutcomesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Counts files currently held in a retry clock. "#"-prefixed outcome markers and the
        /// shared last-failure entry are left out, so only plain file keys are counted.
        /// </summary>
        public int RetryWaitingCount
        {
            get
            {
                lock (mFileRetryClocks) return mFileRetryClocks.Count(k => !k.Key.StartsWith("#", StringComparison.Ordinal) && !string.Equals(k.Key, OptosLocalFileRetryPolicy.LastFailureKey, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Tells whether a file is still inside its backoff window. A clock recorded for a
        /// different size or last-write time means the file has changed since it failed. That stale
        /// clock is removed and the file is treated as due at once.
        /// </summary>
        private bool IsWaitingForRetry(string fileName, long sizeBytes, long lastWriteUtcTicks, long nowUtcTicks)
        {
            lock (mFileRetryClocks)
            {
                if (!mFileRetryClocks.TryGetValue(fileName, out FileRetryClock? lClock))
                {
                    return false;
                }

                if (lClock.SizeBytes != sizeBytes || lClock.LastWriteUtcTicks != lastWriteUtcTicks)
                {
                    mFileRetryClocks.Remove(fileName);
                    return false;
                }

                // Due once the current time reaches NextAttemptUtcTicks. A clock with
                // NextAttemptUtcTicks = 0 is therefore always due.
                return nowUtcTicks < lClock.NextAttemptUtcTicks;
            }
        }

        /// <summary>
        /// Drops a file's retry clock. It then reports the file as saved if it was tracked as owed.
        /// </summary>
        private void ClearRetryClock(string fileName)
        {
            lock (mFileRetryClocks)
            {
                mFileRetryClocks.Remove(fileName);
            }

            NoteOwedSaved(fileName);
        }

        public int OwedCount => RetryWaitingCount;

        public int MissingOnDiskCount => Volatile.Read(ref mMissingRowCount);

        /// <summary>
        /// Records a file as owed the first time it fails. Later calls for the same name keep the
        /// original reason and start time. Telemetry is limited by mOwedEventLimiter, so a burst of
        /// failures does not send one event per file.
        /// </summary>
        private void NoteOwed(string fileName, string reason)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            lock (mOwedTrack)
            {
                if (mOwedTrack.ContainsKey(fileName))
                {
                    return;
                }

                mOwedTrack[fileName] = new LORVIDEX.Core.Ingest.OwedItem
                {
                    Key = fileName,
                    Reason = reason,
                    Attempts = 1,
                    OwedSinceUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                };
            }

            if (mOwedEventLimiter.TryTake(DateTimeOffset.UtcNow.UtcDateTime.Ticks))
            {
                ConnectorOwedTelemetry.Owed("optos-local", "live", fileName, reason, null, OwedCount);
            }
        }

        /// <summary>
        /// Removes a file from the owed set and reports how long it was owed, with its reason and
        /// attempt count. A null name or an untracked file returns without reporting.
        /// </summary>
        private void NoteOwedSaved(string fileName)
        {
            LORVIDEX.Core.Ingest.OwedItem? lOwed;
            lock (mOwedTrack)
            {
                if (fileName == null || !mOwedTrack.TryGetValue(fileName, out lOwed))
                {
                    return;
                }

                mOwedTrack.Remove(fileName);
            }

            if (mOwedEventLimiter.TryTake(DateTimeOffset.UtcNow.UtcDateTime.Ticks))
            {
                ConnectorOwedTelemetry.Saved("optos-local", "live", fileName, lOwed.Reason, lOwed.OwedSinceUtcTicks, lOwed.Attempts, "retry", OwedCount);
            }
        }

        /// <summary>
        /// Records a failure of one file in one phase and moves its backoff clock forward through
        /// OptosLocalFileRetryPolicy. It then saves the outcomes ledger and raises an erroring
        /// health state with a backoff message. It returns false and changes nothing when the file
        /// already has a clock for the same size and write time that is still pending, unless the
        /// current failure streak is in a file-retry phase.
        /// </summary>
        private async Task<bool> ScheduleFileRetryAsync(string phase, string fileName, long sizeBytes, long lastWriteUtcTicks, Exception ex)
        {
            long lNowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            FileFailure lFailure = new FileFailure(phase, fileName, sizeBytes, lastWriteUtcTicks, ex);
            FileRetryClock lClockSnapshot;
            TimeSpan lInterval;
            Exception? lSaveFailure;
            lock (mFileRetryClocks)
            {
                if (mFileRetryClocks.TryGetValue(fileName, out FileRetryClock lExisting)
                    && lExisting.SizeBytes == sizeBytes
                    && lExisting.LastWriteUtcTicks == lastWriteUtcTicks)
                {
                    lock (mTimerLock)
                    {
                        // This keeps repeated failures of a file that is already backing off from
                        // adding extra attempts to its clock before its due time.
                        if (!IsFileRetryPhase(mConsecutiveFailurePhase) && lExisting.NextAttemptUtcTicks > lNowUtcTicks)
                        {
                            return false;
                        }
                    }
                }

                // The policy works on a copy. The live dictionary is then cleared and refilled
                // rather than replaced, so every code path that locks the same instance keeps
                // seeing current clocks.
                FileRetryClocks lNewClocks = OptosLocalFileRetryPolicy.Update(new FileRetryClocks(mFileRetryClocks), fileName, sizeBytes, lastWriteUtcTicks, lFailure, lNowUtcTicks);
                List<KeyValuePair<string, FileRetryClock>> lUpdated = lNewClocks.ToDictionary().ToList();
                mFileRetryClocks.Clear();
                foreach (KeyValuePair<string, FileRetryClock> lPair in lUpdated)
                {
                    mFileRetryClocks[lPair.Key] = lPair.Value;
                }
                // The file's clock is read before the last-failure entry is written, so the
                // message below describes this file's own attempts and interval.
                lClockSnapshot = mFileRetryClocks[fileName];
                // The shared last-failure entry records only the failure type and time. Its zero
                // size and time mean it never matches a real file.
                mFileRetryClocks[OptosLocalFileRetryPolicy.LastFailureKey] = new FileRetryClock
                {
                    SizeBytes = 0,
                    LastWriteUtcTicks = 0,
                    Attempts = 0,
                    NextAttemptUtcTicks = 0,
                    Reason = lFailure.Type,
                    AtUtcTicks = lNowUtcTicks,
                };
                lInterval = OptosLocalFileRetryPolicy.IntervalFor(lClockSnapshot);
                NoteOwed(fileName, lFailure.Type);
            }

            lSaveFailure = null;
            try
            {
                await TryPersistOutcomesAsync().ConfigureAwait(false);
            }
            catch (Exception lPersist)
            {
                lSaveFailure = lPersist;
            }

            // A failed persist is added to the message as ": " plus its text. A successful persist
            // adds nothing.
            string lMessage = OptosLocalFileRetryPolicy.FormatBackoffMessage(fileName, phase, lClockSnapshot, lInterval, lSaveFailure == null ? "" : ": " + lSaveFailure.Message);

            int lGeneration;
            lock (mTimerLock)
            {
                // The generation is read now. If the run was stopped while the ledger was being
                // saved, SetFileFailureAsync ignores this failure.
                lGeneration = mRunGeneration;
            }
            await SetFileFailureAsync(lGeneration, phase, fileName, new Exception(lMessage, ex)).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Records a store-path failure under the path-failure and last-failure keys and reports it
        /// as a transient stage. The run is checked before and after each await, because StopCore
        /// may change the generation meanwhile. When the run has ended, the path entry is removed
        /// and the last-failure entry is reset to one found for the current generation before this
        /// failure's time, or removed if none is found.
        /// </summary>
        private async Task SetPathFailureAsync(int generation, Exception ex)
        {
            if (!IsRunActive(generation))
            {
                return;
            }

            // The policy turns the exception into a phase name. That name is both the clock's
            // reason and the first part of the reported stage.
            string lPhase = OptosLocalStoreBindingPolicy.ClassifyPathFailure(ex);
            FileRetryClock lClock = new FileRetryClock
            {
                SizeBytes = 0,
                LastWriteUtcTicks = 0,
                Attempts = 0,
                NextAttemptUtcTicks = 0,
                Reason = lPhase,
                AtUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
            };
            lock (mFileRetryClocks)
            {
                mFileRetryClocks[OptosLocalStoreBindingPolicy.PathFailureKey] = lClock;
                mFileRetryClocks[OptosLocalFileRetryPolicy.LastFailureKey] = new FileRetryClock
                {
                    SizeBytes = 0,
                    LastWriteUtcTicks = 0,
                    Attempts = 0,
                    NextAttemptUtcTicks = 0,
                    Reason = lPhase,
                    AtUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                };
            }
            if (!IsRunActive(generation))
            {
                lock (mFileRetryClocks)
                {
                    mFileRetryClocks.Remove(OptosLocalStoreBindingPolicy.PathFailureKey);
                    int lRemoveGeneration;
                    lock (mTimerLock)
                    {
                        lRemoveGeneration = mRunGeneration;
                    }
                    FileRetryClock? lRestored = FindLastFailureClockForGeneration(mFileRetryClocks, lRemoveGeneration, lClock.AtUtcTicks);
                    if (lRestored is { })
                    {
                        mFileRetryClocks[OptosLocalFileRetryPolicy.LastFailureKey] = lRestored;
                    }
                    else
                    {
                        mFileRetryClocks.Remove(OptosLocalFileRetryPolicy.LastFailureKey);
                    }
                }
                return;
            }

            // Progress and the stage detail share the form "phase|ExceptionType", for example
            // "path-denied|UnauthorizedAccessException".
            Progress(lPhase + "|" + ex.GetType().Name);
            await RecordStageAsync("optos-local-transient-inconclusive", lPhase + "|" + ex.GetType().Name).ConfigureAwait(false);
            await TryPersistOutcomesAsync().ConfigureAwait(false);

            if (!IsRunActive(generation))
            {
                lock (mFileRetryClocks)
                {
                    mFileRetryClocks.Remove(OptosLocalStoreBindingPolicy.PathFailureKey);
                    int lRemoveGeneration;
                    lock (mTimerLock)
                    {
                        lRemoveGeneration = mRunGeneration;
                    }
                    FileRetryClock? lRestored = FindLastFailureClockForGeneration(mFileRetryClocks, lRemoveGeneration, lClock.AtUtcTicks);
                    if (lRestored is { })
                    {
                        mFileRetryClocks[OptosLocalFileRetryPolicy.LastFailureKey] = lRestored;
                    }
                    else
                    {
                        mFileRetryClocks.Remove(OptosLocalFileRetryPolicy.LastFailureKey);
                    }
                }
            }
        }

        /// <summary>
        /// A file-level failure first clears any path failure, so the health report describes the
        /// file problem and not an older path problem.
        /// </summary>
        private async Task SetFileFailureAsync(int generation, string phase, Exception ex)
        {
            ClearPathFailure();
            await SetFailureAsync(generation, OptosLocalHealthStates.Erroring, phase, phase + "|" + ex.GetType().Name).ConfigureAwait(false);
        }

        private async Task SetFileFailureAsync(int generation, string phase, string fileName, Exception ex)
        {
            ClearPathFailure();
            // The stage names the file as "phase:fileName". The detail keeps only the phase and
            // the exception type name.
            await SetFailureAsync(generation, OptosLocalHealthStates.Erroring, phase + ":" + fileName, phase + "|" + ex.GetType().Name).ConfigureAwait(false);
        }

        /// <summary>
        /// A database that cannot be read is reported as Unreadable, and any other case as
        /// WatchingFileMissing. The HRESULT is written as eight uppercase hex digits; for example,
        /// -1 becomes "0xFFFFFFFF".
        /// </summary>
        private async Task SetDatabaseFailureAsync(int generation, bool unreadable, string phase, string exceptionType, int hresult)
        {
            ClearPathFailure();
            await SetFailureAsync(
                generation,
                unreadable ? OptosLocalHealthStates.Unreadable : OptosLocalHealthStates.WatchingFileMissing,
                phase,
                phase + "|" + exceptionType + "|0x" + hresult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }

        /// <summary>
        /// The shared path for every failure report. Nothing is reported once the given generation
        /// has been replaced. Otherwise it sets health, progress, connector telemetry and the stage
        /// diagnostic in that order.
        /// </summary>
        private async Task SetFailureAsync(int generation, string healthState, string stage, string detail, bool forceRecord = false)
        {
            if (!IsRunActive(generation))
            {
                return;
            }

            SetHealthState(healthState);
            Progress(stage);
            ConnectorHealthTelemetry.Report(App.kOwedConnectorOptosLocal, healthState, stage, detail, forceRecord);
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds one stage line to the connector's diagnostic totals file in the local cache folder.
        /// The current UTC hour and a zero-padded yyyy-MM-dd date are passed with it. Failures are
        /// only written to debug output, so diagnostics never interrupt the caller.
        /// </summary>
        private static async Task RecordStageAsync(string stage, string detail)
        {
            try
            {
                string localFolderPath = ApplicationData.Current.LocalCacheFolder.Path;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                int nowHour = now.UtcDateTime.Hour;
                string newestDate = now.UtcDateTime.Year.ToString("D4") + "-" + now.UtcDateTime.Month.ToString("D2") + "-" + now.UtcDateTime.Day.ToString("D2");
                DiagnosticTotalsLedger.Record(localFolderPath, DiagnosticFormat.StageFileName(OptosLocalHealthStates.ConnectorId), stage, detail, now.UtcTicks, nowHour, newestDate, DiagnosticBaseline.SafeWrite);
            }
            catch (Exception lError)
            {
                Debug.WriteLine("Optos-local stage diagnostic failed " + lError.Message);
            }
        }

        /// <summary>
        /// Increments the run generation and cancels the timer inside one lock. Every pass still
        /// holding the old generation then sees IsRunActive return false and stops reporting.
        /// </summary>
        private void StopCore(string state)
        {
            lock (mTimerLock)
            {
                mRunGeneration++;
                if (mTimer != null)
                {
                    mTimer.Cancel();
                    mTimer = null;
                }
            }

            SetHealthState(state);
        }

        /// <summary>
        /// A run is active only while a timer exists and the caller's generation is the current
        /// one. Both conditions are needed: a restarted run has a timer but a newer generation.
        /// </summary>
        private bool IsRunActive(int generation)
        {
            lock (mTimerLock)
            {
                return mTimer != null && generation == mRunGeneration;
            }
        }

        private bool StillRunning(int generation)
        {
            if (!IsRunActive(generation))
            {
                return false;
            }

            long lNowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            Volatile.Write(ref mLastProgressUtcTicks, lNowTicks);
            long lPollTicks = LastPollUtc.UtcDateTime.Ticks;
            if (lNowTicks - lPollTicks >= App.aOptosLocalMidPassHeartbeatInterval.Ticks)
            {
                if (lNowTicks - Volatile.Read(ref mLastMidPassHeartbeatUtcTicks) >= App.aOptosLocalMidPassHeartbeatInterval.Ticks)
                {
                    Volatile.Write(ref mLastMidPassHeartbeatUtcTicks, lNowTicks);
                    PollTelemetryWindow? lWindow;
                    lock (mTimerLock)
                    {
                        lWindow = mPollTelemetryWindow;
                    }
                    // The elapsed time since the poll started is converted from ticks to
                    // milliseconds for the report.
                    ReportPollTelemetry((lNowTicks - lPollTicks) / TimeSpan.TicksPerMillisecond, false, generation, lWindow, true);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads each secondary file and builds an observation with its tombstone, proven-delay and
        /// already-loaded flags. Files still backing off are skipped. A read failure schedules that
        /// file for retry and the loop goes on. Cancellation or the 30-second batch deadline ends
        /// the loop early, and the observations gathered so far are returned.
        /// </summary>
        private async Task<List<OptosLocalFileObservation>> BuildActiveObservationsAsync(IReadOnlyList<SecondaryEntry> secondaryFiles, StorageFolder secondaryFolder, int generation)
        {
            List<OptosLocalFileObservation> lActiveObservations = new List<OptosLocalFileObservation>();
            // Retry checks run against a snapshot of the clocks taken at the start, so clocks
            // added during this batch do not affect the files that follow.
            FileRetryClocks lClocks = new FileRetryClocks(mFileRetryClocks);
            List<SecondaryEntry> lDueFiles = new List<SecondaryEntry>();
            foreach (SecondaryEntry lEntry in secondaryFiles)
            {
                lDueFiles.Add(lEntry);
            }

            const double BatchDeadline = 30.0;
            DateTimeOffset tBatchStart = DateTimeOffset.UtcNow;
            DateTimeOffset tBatchEnd = tBatchStart.AddSeconds(BatchDeadline);
            for (int i = 0; i < lDueFiles.Count; i++)
            {
                if (!StillRunning(generation))
                {
                    return lActiveObservations;
                }
                long tWindowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                SecondaryEntry lEntry = lDueFiles[i];
                // After 30 seconds the remaining files are left for a later pass. The log shows
                // the stopping position; for example, stopping at index 11 of 40 prints "12/40".
                if (tWindowTicks > Volatile.Read(ref mLastProgressUtcTicks) && tWindowTicks >= tBatchEnd.UtcDateTime.Ticks)
                {
                    Debug.WriteLine($"{DiagnosticFormat.LogPrefix()} getting files stop boundary " + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" + lDueFiles.Count + ".");
                    break;
                }
                if (lClocks.IsWaitingForRetry(lEntry.File.Name, lEntry.SizeBytes, lEntry.LastWriteUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                {
                    continue;
                }
                try
                {
                    byte[] lBytes = await VantageBootstrapReader.ReadAllBytesAsync(lEntry.File).ConfigureAwait(false);
                    OptosLocalFileObservation lObservation = OptosLocalFileObservation.FromContent(lEntry.File.Name, lEntry.SizeBytes, lEntry.LastWriteUtcTicks, lBytes);
                    // A tombstone is a clock stored under TombPrefix plus the file name, looked up
                    // in the snapshot.
                    lObservation.Tombstoned = lClocks[OptosLocalFileRetryPolicy.TombPrefix + lEntry.File.Name] != null;
                    lObservation.ProvenDelayed = lClocks.IsProvenDelayed(lEntry.File.Name);
                    HashSet<string> lTombReady = lClocks.GetAlreadyQueuedKeys();
                    bool lAlreadyLoaded;
                    lock (mFileRetryClocks)
                    {
                        lAlreadyLoaded = lTombReady.Contains(lEntry.File.Name);
                    }
                    // The hash of the content just read and the already-queued names both feed the
                    // check. StillRunning is passed in so the check can stop when the run ends.
                    lObservation.Loaded = await ShellOpenPolicy.KnownAlreadyLoadedAsync(app.GetOptosLocalStorePath(), lEntry.File, lObservation.Hash(), lTombReady, lAlreadyLoaded, generation, StillRunning).ConfigureAwait(false);
                    lActiveObservations.Add(lObservation);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Only a newly recorded backoff is reported as progress. A file whose existing
                    // clock was still pending returns false and stays silent.
                    if (await ScheduleFileRetryAsync("secondary-read", lEntry.File.Name, lEntry.SizeBytes, lEntry.LastWriteUtcTicks, ex).ConfigureAwait(false))
                    {
                        Progress("secondary read failed safely:" + ex.GetType().Name);
                    }
                }
            }
            return lActiveObservations;
        }

        /// <summary>
        /// Runs when the store root changes. It clears the database selection and flushes unsaved
        /// outcomes, then rebuilds the retry clocks from the seen ledger against the new store.
        /// Missing-file clocks become missing-row marks when the ledger row gives an exact anchor.
        /// Unresolvable rows get fresh clocks due now, so they are tested again at once. The
        /// rebuilt state is saved without any delay.
        /// </summary>
        private async Task HandleStoreBoundaryAsync(string rootPath)
        {
            DateTimeOffset lNowOffset = DateTimeOffset.UtcNow;
            DateTime lNow = lNowOffset.UtcDateTime;
            try
            {
                ResetDatabaseState();
            }
            catch (Exception lError)
            {
                Debug.WriteLine("Optos-local backfill invalidate guard bookkeeping failed " + lError.Message);
            }

            try
            {
                if (Volatile.Read(ref mUploadOutcomesDirty) != 0)
                {
                    await TryPersistOutcomesAsync().ConfigureAwait(false);
                }
            }
            catch (Exception lError)
            {
                Debug.WriteLine("Optos-local backfill invalidate outcome flush failed " + lError.Message);
            }

            // A blank root ends the method after the reset and flush, and the old clocks stay in
            // place.
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                return;
            }

            lock (mTimerLock)
            {
                // A new store starts a new failure streak, so the phase check in
                // ScheduleFileRetryAsync does not carry over.
                mConsecutiveFailurePhase = null;
                mConsecutiveFailureCount = 0;
            }

            Dictionary<string, FileRetryClock> lDroppedClocks;
            int lMissingDropped = 0;
            lock (mFileRetryClocks)
            {
                lDroppedClocks = mFileRetryClocks;
                // The old clocks are taken out and a new case-insensitive dictionary replaces
                // them. Only clocks re-added below survive the change of store.
                mFileRetryClocks = new Dictionary<string, FileRetryClock>(StringComparer.OrdinalIgnoreCase);
            }
            List<OptosLocalSeenLedgerRow> lUnresolvedStickyRows = new List<OptosLocalSeenLedgerRow>();
            lock (mLedgerLock)
            {
                if (mLedger != null)
                {
                    foreach (OptosLocalSeenLedgerRow lRow in mLedger.Rows)
                    {
                        if (lRow.FileName == null)
                        {
                            continue;
                        }
                        lDroppedClocks.TryGetValue(lRow.FileName, out FileRetryClock? lClock);
                        long lRowSize = 0;
                        long lRowTime = 0;
                        // An exact anchor needs all of: a NotResolvable row, size and modified
                        // time that parse as integers, and the ledger containing that exact row.
                        // For example, size "2048" and time "637000000000000000" parse, while an
                        // empty size fails and the row gets a clock instead.
                        bool lHasMissingAnchor = lRow.StatusWireValue == OptosLocalSeenLedgerStatus.NotResolvable
                            && long.TryParse(lRow.SizeBytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out lRowSize)
                            && long.TryParse(lRow.ModifiedUtc, NumberStyles.Integer, CultureInfo.InvariantCulture, out lRowTime)
                            && mLedger.Contains(lRow.PatientId, lRow.DateTaken, lRow.Laterality, lRow.FieldMode, lRow.Location, lRow.Format, lRow.FileName, lRowSize, lRowTime);
                        // This branch covers rows with no clock, a clock without size or time, or
                        // a missing-file clock.
                        if (lClock == null || lClock.SizeBytes == 0 || lClock.LastWriteUtcTicks == 0 || lClock.Reason == OptosLocalFileRetryPolicy.MissingReason)
                        {
                            if (lHasMissingAnchor)
                            {
                                // The missing mark keeps the first time the file was seen missing,
                                // taken from the old clock, so the recheck interval is not
                                // restarted by the change of store.
                                mMissingRows[lRow.FileName] = new MissingRowMark
                                {
                                    SizeBytes = lRowSize,
                                    LastWriteUtcTicks = lRowTime,
                                    FirstMissingUtcTicks = lClock?.AtUtcTicks ?? lNow.Ticks,
                                };
                                mDueMissing.Remove(lRow.FileName);
                                lMissingDropped++;
                                continue;
                            }
                            // Rows without an exact anchor keep their old clock, or get a new
                            // missing-reason clock due now. Any missing mark for the row is
                            // cleared so the row is not tracked two ways.
                            mFileRetryClocks[lRow.FileName] = lClock ?? new FileRetryClock
                            {
                                SizeBytes = 0,
                                LastWriteUtcTicks = 0,
                                Attempts = 0,
                                NextAttemptUtcTicks = 0,
                                Reason = OptosLocalFileRetryPolicy.MissingReason,
                                AtUtcTicks = lNow.Ticks,
                            };
                            mMissingRows.Remove(lRow.FileName);
                            mDueMissing.Remove(lRow.FileName);
                            continue;
                        }
                        // The row has a real clock with size and time. Only unresolvable rows are
                        // re-seeded below; clocks on resolvable rows are not carried into the new
                        // dictionary.
                        if (lRow.StatusWireValue == OptosLocalSeenLedgerStatus.NotResolvable)
                        {
                            lock (mFileRetryClocks)
                            {
                                mFileRetryClocks.Remove(lRow.FileName);
                            }
                            lUnresolvedStickyRows.Add(lRow);
                        }
                    }

                    foreach (OptosLocalSeenLedgerRow lSticky in lUnresolvedStickyRows)
                    {
                        // The seed is due immediately, with zero attempts. Its reason records the
                        // ledger reason, for example "unresolved-noPatient", or
                        // "unresolved-unspecified" when the reason is empty.
                        FileRetryClock lSeed = new FileRetryClock
                        {
                            SizeBytes = long.Parse(lSticky.SizeBytes, NumberStyles.Integer, CultureInfo.InvariantCulture),
                            LastWriteUtcTicks = long.Parse(lSticky.ModifiedUtc, NumberStyles.Integer, CultureInfo.InvariantCulture),
                            NextAttemptUtcTicks = lNow.Ticks,
                            Reason = "unresolved-" + (string.IsNullOrEmpty(lSticky.Reason) ? "unspecified" : lSticky.Reason),
                            AtUtcTicks = lNow.Ticks,
                            Attempts = 0,
                        };
                        mFileRetryClocks[lSticky.FileName] = lSeed;
                    }
                }
            }
            if (lUnresolvedStickyRows.Count > 0)
            {
                Progress("unresolved:" + lUnresolvedStickyRows.Count.ToString(CultureInfo.InvariantCulture));
                Debug.WriteLine($"{DiagnosticFormat.LogPrefix()} Optos-local re-proving " + lUnresolvedStickyRows.Count.ToString(CultureInfo.InvariantCulture) + " previously unresolved observations against the new store.");
            }
            if (lMissingDropped > 0 || lDroppedClocks.Count > 0)
            {
                // The second count is every clock in the old dictionary, including clocks that
                // were carried over.
                Debug.WriteLine($"{DiagnosticFormat.LogPrefix()} Optos-local backfill invalidate guard dropped " + lMissingDropped.ToString(CultureInfo.InvariantCulture) + " missing-file clocks and " + lDroppedClocks.Count.ToString(CultureInfo.InvariantCulture) + " total clocks");
            }

            await PersistOutcomesUntimedAsync().ConfigureAwait(false);
            EmitTransferSnapshotIfRunning();
        }

        /// <summary>
        /// Forgets the selected database, its candidate fingerprints and stamps, and its refresh
        /// timing, so the next pass selects a database from scratch. The refresh policy object is
        /// replaced, so any backoff it held is reset.
        /// </summary>
        private void ResetDatabaseState()
        {
            mDatabaseAdapter = null;
            mDatabaseDiagnostics = null;
            mDatabaseCandidateDiagnostics = new List<OptosLocalDatabaseCandidateDiagnostic>().AsReadOnly();
            mDatabaseSelectionDetail = null;
            mDatabaseCandidateFingerprint = null;
            mDatabaseCandidateStamps = null;
            mDatabasePickProvisional = false;
            mCurrentDatabaseAttemptFingerprintSha256 = null;
            mSelectedDatabaseFileName = null;
            mSelectedDatabaseSizeBytes = 0;
            mSelectedDatabaseLastWriteUtcTicks = 0;
            mLastDatabaseRefreshUtcTicks = 0;
            mNextDatabaseRefreshAttemptUtcTicks = 0;
            mDbRefreshPolicy = new OptosLocalDbRefreshPolicy();
        }

        private static bool IsFailureHealthState(string state)
        {
            return OptosLocalHealthStates.IsFailure(state);
        }

        /// <summary>
        /// Swaps the health state under mStateLock. Moving into a non-failure state clears the
        /// stored failure stage. Moving from a failure state to "watching" reports a recovery, with
        /// detail such as "recoveredFrom=erroring stage=secondary-read", or "(none)" when no stage
        /// was stored.
        /// </summary>
        private void SetHealthState(string state)
        {
            string lPrevious;
            string lStage;
            lock (mStateLock)
            {
                lPrevious = mCurrentHealthState;
                lStage = mLastFailureStage;
                mCurrentHealthState = state;
                if (!IsFailureHealthState(state))
                {
                    mLastFailureStage = null;
                }
            }

            if (string.Equals(state, "watching", StringComparison.Ordinal) && IsFailureHealthState(lPrevious))
            {
                string lDetail = "recoveredFrom=" + lPrevious + " stage=" + (lStage ?? "(none)");
                ConnectorHealthTelemetry.Report("optos-local", state, "optos-local-recovered", lDetail);
                RecordStageAsync("optos-local-recovered", lDetail);
            }
        }

        private void SetLastPollUtc(DateTimeOffset value)
        {
            lock (mStateLock)
            {
                mLastPollUtc = value;
            }
        }

        /// <summary>
        /// Numbers the candidate evaluations from 1 and shortens each reason to 300 characters. A
        /// null sequence gives an empty list. The three snapshot fields are then published together
        /// under mStateLock.
        /// </summary>
        private void SetDatabaseSnapshot(VantageDatabaseDiagnostics diagnostics, string detail, IEnumerable<VantageStoreCandidateEvaluation> evaluations)
        {
            ReadOnlyCollection<OptosLocalDatabaseCandidateDiagnostic> lCandidates = (evaluations ?? Enumerable.Empty<VantageStoreCandidateEvaluation>()).Select((evaluation, index) => new OptosLocalDatabaseCandidateDiagnostic(
                index + 1,
                evaluation.Qualifies,
                SafeDiagnosticText(evaluation.Reason, 300),
                evaluation.Diagnostics)).ToList().AsReadOnly();
            lock (mStateLock)
            {
                mDatabaseDiagnostics = diagnostics;
                mDatabaseCandidateDiagnostics = lCandidates;
                mDatabaseSelectionDetail = detail;
            }
        }

        private async Task RecordDatabaseSnapshotAsync(VantageDatabaseDiagnostics diagnostics)
        {
            await RecordStageAsync("database-snapshot", BuildDatabaseDiagnosticSummary(diagnostics)).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds one line of diagnostics in which every free-text value is flattened and
        /// shortened. Rows appear as patient/session/image counts, for example "rows=10/25/80". It
        /// also includes the local time zone id and the current UTC offset.
        /// </summary>
        private static string BuildDatabaseDiagnosticSummary(VantageDatabaseDiagnostics diagnostics)
        {
            string lProductVersions = diagnostics.ProductVersions.Count == 0
                ? "unavailable"
                : SafeDiagnosticText(string.Join(",", diagnostics.ProductVersions), 300);
            return "jet=" + SafeDiagnosticText(diagnostics.JetVersionLabel, 80) +
                " databaseVersion=" + SafeDiagnosticText(diagnostics.DatabaseVersion, 128) +
                " productVersions=" + lProductVersions +
                " schemaFingerprint=" + SafeDiagnosticText(diagnostics.SchemaFingerprint, 128) +
                " capabilities=" + SafeDiagnosticText(diagnostics.CapabilitySummary, 400) +
                " rows=" + diagnostics.PatientRowCount.ToString(CultureInfo.InvariantCulture) + "/" + diagnostics.SessionRowCount.ToString(CultureInfo.InvariantCulture) + "/" + diagnostics.ImageRowCount.ToString(CultureInfo.InvariantCulture) +
                " coherent=" + diagnostics.CoherentImageChainCount.ToString(CultureInfo.InvariantCulture) +
                " errors=" + diagnostics.Errors.Count.ToString(CultureInfo.InvariantCulture) +
                " warnings=" + diagnostics.Warnings.Count.ToString(CultureInfo.InvariantCulture) +
                " headerRowCountDrift=" + SafeDiagnosticText(diagnostics.HeaderRowCountDrift, 300) +
                " clinicTimeZone=" + SafeDiagnosticText(TimeZoneInfo.Local.Id, 128) +
                " utcOffset=" + DateTimeOffset.Now.Offset;
        }

        /// <summary>
        /// Converts an unsigned file size to long and throws IOException when the value is larger
        /// than long.MaxValue.
        /// </summary>
        private static long CheckedSize(ulong size)
        {
            if (size > long.MaxValue)
            {
                throw new IOException("File size exceeds the supported range.");
            }

            return (long)size;
        }

        /// <summary>
        /// Joins each stamp as "name:size:ticks" with "|". A change in any file's size or write
        /// time produces a different fingerprint.
        /// </summary>
        private static string BuildCandidateFingerprint(IEnumerable<DatabaseFileStamp> files)
        {
            return string.Join("|", files.Select(file => file.File.Name + ":" + file.SizeBytes.ToString(CultureInfo.InvariantCulture) + ":" + file.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns "(none)" for null or whitespace input. Otherwise line breaks become spaces, the
        /// text is trimmed and long text is cut. For example, a 305-character value with a limit of
        /// 300 keeps 300 characters and ends in "...".
        /// </summary>
        private static string SafeDiagnosticText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(none)";
            }

            string lSummary = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (lSummary.Length > maximumLength)
            {
                return lSummary.Substring(0, maximumLength) + "...";
            }

            return lSummary;
        }

        /// <summary>
        /// Returns null when the key is absent or holds a value that is not a string.
        /// </summary>
        private static string? ReadSetting(string key)
        {
            if (!ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out object? value))
            {
                return null;
            }

            return value as string;
        }

        /// <summary>
        /// The start time applies only to the store path it was recorded for, compared ignoring
        /// case. Any other path, or a blank one, gives 0.
        /// </summary>
        private static long ReadWatchBeganFor(string storePath)
        {
            if (string.IsNullOrWhiteSpace(storePath) || !string.Equals(ReadSetting(WatchBeganStoreSetting), storePath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return ReadSettingTicks(WatchBeganSetting);
        }

        /// <summary>
        /// Blank paths and non-positive times are not written, so a stored start time always
        /// belongs to a real store.
        /// </summary>
        private static void WriteWatchBegan(string storePath, long utcTicks)
        {
            if (string.IsNullOrWhiteSpace(storePath) || utcTicks <= 0)
            {
                return;
            }
            WriteSetting(WatchBeganStoreSetting, storePath);
            WriteSetting(WatchBeganSetting, utcTicks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unparsable, missing, zero and negative values all come back as 0. Callers treat 0 as
        /// "not set".
        /// </summary>
        private static long ReadSettingTicks(string key)
        {
            return long.TryParse(ReadSetting(key) ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) && value > 0 ? value : 0;
        }

        /// <summary>
        /// Passing null removes the key. Callers use this to clear completion and adoption markers.
        /// </summary>
        private static void WriteSetting(string key, string value)
        {
            if (value == null)
            {
                ApplicationData.Current.LocalSettings.Values.Remove(key);
                return;
            }

            ApplicationData.Current.LocalSettings.Values[key] = value;
        }

        /// <summary>
        /// Normalizes the configured backfill window. " 30D " becomes "30d", and any unrecognized
        /// value such as "week" becomes "today".
        /// </summary>
        private static string WindowWord()
        {
            string raw = (App.aOptosLocalBackfillWindow ?? string.Empty).Trim().ToLowerInvariant();
            return raw == "off" || raw == "7d" || raw == "30d" || raw == "all" ? raw : "today";
        }

        /// <summary>
        /// A change in window, store or selected database file gives a new scope, which
        /// TrackTransfer treats as a new transfer.
        /// </summary>
        private string TransferScope()
        {
            return WindowWord() + "|" + StorePathHash() + "|" + (mSelectedDatabaseFileName ?? string.Empty);
        }

        private bool TransferScopeWindowUnchanged()
        {
            string lPlanned;
            lock (mBackfillStatusLock)
            {
                lPlanned = mBackfillPlanWindow;
            }
            // When no plan has recorded a window yet, the window counts as unchanged.
            return lPlanned == null || string.Equals(lPlanned, WindowWord(), StringComparison.Ordinal);
        }

        /// <summary>
        /// True while any missing-row mark has been held for less than RecheckInterval, meaning at
        /// least one missing file has not yet been checked again.
        /// </summary>
        private bool AnyMissingMarkNotYetReprobed(long nowUtcTicks)
        {
            foreach (KeyValuePair<string, MissingRowMark> lMark in mMissingRows)
            {
                long lHeldTicks = nowUtcTicks - lMark.Value.FirstMissingUtcTicks;
                if (lHeldTicks < LORVIDEX.Core.OptosLocal.OptosLocalMissingRowPolicy.RecheckInterval.Ticks)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tracks transfer start and completion in local settings. A new scope, or no start time,
        /// begins a transfer. When the connector's ledger already has ingests and no start was
        /// stored, the transfer is adopted "midway" from the earliest ingest. Completion needs
        /// listed rows, nothing pending, no file retries and no missing mark younger than the
        /// recheck interval. Failures only add a stage diagnostic.
        /// </summary>
        private void TrackTransfer(OptosLocalReconcileStatus status)
        {
            try
            {
                if (string.Equals(WindowWord(), "off", StringComparison.Ordinal))
                {
                    return;
                }
                string scope = TransferScope();
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                long started = ReadSettingTicks(TransferStartedSetting);
                long completed = ReadSettingTicks(TransferCompletedSetting);
                if (!string.Equals(ReadSetting(TransferScopeSetting), scope, StringComparison.Ordinal) || started == 0)
                {
                    long firstLedgerIngest = EarliestLedgerIngestUtcTicks();
                    // Adoption happens only when no start time was stored. A changed scope with a
                    // stored start always restarts at the current time.
                    bool adopted = started == 0 && firstLedgerIngest > 0;
                    started = adopted ? firstLedgerIngest : now;
                    // Rows counted as arrived before a restart are saved, so later counts can be
                    // read against them. Adopted transfers save 0.
                    int camedBeforeStart = adopted || status == null ? 0 : status.Came;
                    WriteSetting(TransferScopeSetting, scope);
                    WriteSetting(TransferStartedSetting, started.ToString(CultureInfo.InvariantCulture));
                    WriteSetting(TransferCompletedSetting, null);
                    WriteSetting(TransferCameAtStartSetting, camedBeforeStart.ToString(CultureInfo.InvariantCulture));
                    WriteSetting(TransferAdoptedSetting, adopted ? "midway" : null);
                    EmitTransfer("started", status, started, 0, now);
                    return;
                }
                // After completion the record is shelved again only when the history host says a
                // refresh is due, which limits how often it is rewritten.
                if (completed != 0 && status != null && HistoryTransferHost.ShelfRefreshDue("OptosLocal", now))
                {
                    HistoryTransferHost.Shelve(BuildTransferRecord("complete", status, started, completed, now));
                }
                if (completed == 0 && status != null && status.InWindowTotal > 0 && status.PendingCount <= 0 && RetryWaitingCount == 0 && !AnyMissingMarkNotYetReprobed(now))
                {
                    WriteSetting(TransferCompletedSetting, now.ToString(CultureInfo.InvariantCulture));
                    EmitTransfer("complete", status, started, now, now);
                }
            }
            catch (Exception tTrack)
            {
                RecordStageAsync("optos-local-transfer-record-failed", tTrack.GetType().Name);
            }
        }

        /// <summary>
        /// Returns the smallest positive ingest time in the ledger, or 0 when the ledger is empty
        /// or has no positive times.
        /// </summary>
        private long EarliestLedgerIngestUtcTicks()
        {
            lock (mLedgerLock)
            {
                if (mLedger == null || mLedger.Count == 0)
                {
                    return 0;
                }
                long earliest = long.MaxValue;
                foreach (OptosLocalSeenLedgerRow row in mLedger.Rows)
                {
                    if (row.IngestedUtcTicks > 0 && row.IngestedUtcTicks < earliest)
                    {
                        earliest = row.IngestedUtcTicks;
                    }
                }
                return earliest == long.MaxValue ? 0 : earliest;
            }
        }

        /// <summary>
        /// Emits a snapshot only between start and completion, and only when a backfill status is
        /// present. Failures are sent to the stage diagnostic.
        /// </summary>
        private void EmitTransferSnapshotIfRunning()
        {
            try
            {
                long started = ReadSettingTicks(TransferStartedSetting);
                if (started == 0 || ReadSettingTicks(TransferCompletedSetting) != 0)
                {
                    return;
                }
                OptosLocalReconcileStatus padded;
                lock (mBackfillStatusLock)
                {
                    padded = mBackfillStatus;
                }
                if (padded == null)
                {
                    return;
                }
                EmitTransfer("snapshot", padded, started, 0, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            catch (Exception error)
            {
                RecordStageAsync("optos-local-transfer-record-failed", error.GetType().Name);
            }
        }

        /// <summary>
        /// The record is shelved, logged as telemetry and written as a stage. Telemetry is sent
        /// early only for records marked IsSentOnce.
        /// </summary>
        private void EmitTransfer(string state, OptosLocalReconcileStatus status, long startedUtcTicks, long endedUtcTicks, long nowUtcTicks)
        {
            HistoryTransferRecord lRecord = BuildTransferRecord(state, status, startedUtcTicks, endedUtcTicks, nowUtcTicks);
            HistoryTransferHost.Shelve(lRecord);
            App.LogTelemetry(lRecord.EventName, null, lRecord.ToProperties(), lRecord.ToMetrics());
            if (lRecord.IsSentOnce)
            {
                App.SendTelemetrySoon();
            }
            RecordStageAsync("optos-local-transfer", lRecord.ToStageDetail());
        }

        /// <summary>
        /// Fills a transfer record from the backfill counters and the given status. Size totals are
        /// used only when the status is the same instance as the stored backfill status; otherwise
        /// sizes are marked as not counted. The stored came-at-start count is clamped to
        /// int.MaxValue, and errors are the current retry-waiting count.
        /// </summary>
        private HistoryTransferRecord BuildTransferRecord(string state, OptosLocalReconcileStatus status, long startedUtcTicks, long endedUtcTicks, long nowUtcTicks)
        {
            int sourceRows;
            int notListable;
            OptosLocalTransferSizes sizes;
            lock (mBackfillStatusLock)
            {
                sourceRows = mBackfillSourceRows;
                notListable = mBackfillNotListable;
                sizes = ReferenceEquals(status, mBackfillStatus) ? mBackfillSizes : null;
            }
            HistoryTransferRecord record = new HistoryTransferRecord("OptosLocal", TransferLane)
            {
                State = state,
                Window = WindowWord(),
                Order = App.aProcessNewestFirst ? "patient-newest" : "patient-oldest",
                Source = mSelectedDatabaseFileName ?? string.Empty,
                Adopted = ReadSetting(TransferAdoptedSetting) ?? string.Empty,
                StartedUtcTicks = startedUtcTicks,
                EndedUtcTicks = endedUtcTicks,
                NowUtcTicks = nowUtcTicks,
                SourceRows = sourceRows,
                NotListable = notListable,
                CameAtStart = (int)Math.Min(int.MaxValue, ReadSettingTicks(TransferCameAtStartSetting)),
                Errors = RetryWaitingCount,
            };
            if (status != null)
            {
                record.Listed = status.InWindowTotal;
                record.Came = status.Came;
                record.AlreadyThere = status.AlreadyThere;
                record.Pending = status.PendingCount;
                record.MissingFiles = status.NotOnDisk;
                record.SetSkipped("noPatientIdentity", status.SkippedUnresolvable);
                (sizes ?? OptosLocalTransferSizes.NotCounted).ApplyTo(record);
            }
            StoreSizeService.FillHere(record);
            return record;
        }

        /// <summary>
        /// Null unless the connector is running with a database, the window is not "off", and a
        /// backfill plan with its status exists. The plan time is used as the record's moment, so
        /// the record describes the state when the plan was made.
        /// </summary>
        public HistoryTransferRecord CurrentTransferRecord
        {
            get
            {
                if (!IsRunning || !HasDatabase || string.Equals(WindowWord(), "off", StringComparison.Ordinal))
                {
                    return null;
                }
                OptosLocalReconcileStatus padded;
                long plannedUtcTicks;
                lock (mBackfillStatusLock)
                {
                    padded = mBackfillStatus;
                    plannedUtcTicks = mBackfillPlanUtcTicks;
                }
                if (padded == null || plannedUtcTicks == 0)
                {
                    return null;
                }
                long started = ReadSettingTicks(TransferStartedSetting);
                long completed = ReadSettingTicks(TransferCompletedSetting);
                return BuildTransferRecord(completed != 0 ? "complete" : "snapshot", padded, started, completed, plannedUtcTicks);
            }
        }

        /// <summary>
        /// Builds a plain-language summary of the current transfer. The window is mapped to a
        /// phrase, with "today" and any unknown value both giving "taken today". Start and end
        /// times are included only when they are positive.
        /// </summary>
        public string BuildAccountedForStatement()
        {
            HistoryTransferRecord record = CurrentTransferRecord;
            if (record == null)
            {
                return null;
            }
            string scope;
            switch (record.Window)
            {
                case "all": scope = "from the clinic's whole history"; break;
                case "30d": scope = "from the last 30 days"; break;
                case "7d": scope = "from the last 7 days"; break;
                default: scope = "taken today"; break;
            }
            return AccountedForStatement.Compose(record, LocalMomentWords(record.NowUtcTicks), "the Optos database" + (string.IsNullOrEmpty(record.Source) ? string.Empty : " " + record.Source), TransferLane, scope, record.StartedUtcTicks > 0 ? LocalMomentWords(record.StartedUtcTicks) : string.Empty, record.EndedUtcTicks > 0 ? LocalMomentWords(record.EndedUtcTicks) : string.Empty);
        }

        /// <summary>
        /// Formats UTC ticks as local time with a zone label. The Windows zone id "Eastern Standard
        /// Time" is labelled "ET". Other zones show their offset, for example "UTC-5" for a
        /// whole-hour offset or "UTC+5:30" otherwise. The sign is added separately because the hour
        /// format does not print one.
        /// </summary>
        private static string LocalMomentWords(long utcTicks)
        {
            DateTime local = new DateTime(utcTicks, DateTimeKind.Utc).ToLocalTime();
            TimeZoneInfo zone = TimeZoneInfo.Local;
            string letters;
            if (string.Equals(zone.Id, "Eastern Standard Time", StringComparison.OrdinalIgnoreCase))
            {
                letters = "ET";
            }
            else
            {
                TimeSpan gap = zone.GetUtcOffset(local);
                letters = "UTC" + (gap < TimeSpan.Zero ? "-" : "+") + gap.ToString(gap.Minutes == 0 ? @"%h" : @"h\:mm", CultureInfo.InvariantCulture);
            }
            return local.ToString("d MMM yyyy h:mm tt", CultureInfo.InvariantCulture) + " " + letters;
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters. Null input is
        /// hashed as an empty string.
        /// </summary>
        private static string HashDiagnosticText(string value)
        {
            IBuffer lBuffer = CryptographicBuffer.ConvertStringToBinary(value ?? string.Empty, BinaryStringEncoding.Utf8);
            return CryptographicBuffer.EncodeToHexString(Windows.Security.Cryptography.Core.HashAlgorithmProvider.OpenAlgorithm(Windows.Security.Cryptography.Core.HashAlgorithmNames.Sha256).HashData(lBuffer)).ToLowerInvariant();
        }
    }
}
