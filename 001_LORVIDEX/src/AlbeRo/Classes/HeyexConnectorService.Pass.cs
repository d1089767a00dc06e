using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Reconciliation;
using LORVIDEX.Dicom.Heidelberg;
using Windows.Storage;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The pass's tail (which indexed scans are converted now), the conversion of one scan by the connector's
    /// DICOM writers, and the ImagePool listing and direct date sweep the index refresh calls.
    /// </summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>Scans converted in one pass at most; the rest follow in the next passes.</summary>
        private const int ConvertPerPass = 4;

        /// <summary>The index refresh of the store the layout is: HEYEX 1's database, or HEYEX 2's ImagePool.</summary>
        private Task<DbRefreshOutcome> RefreshIndexAsync(HeyexRootLayout layout, bool force, int generation, CancellationToken ct)
        {
            mCurrentLayout = layout;
            return layout.Kind == HeyexStoreKind.ImagePool
                ? DoRefreshAsync(layout, force, generation, ct)
                : RefreshDatabaseIndexAsync(layout, force, generation, ct);
        }

        /// <summary>
        /// Converts the indexed scans that are due, newest first: scans without a decision and owed ones whose
        /// retry fell due; history (older than the baseline) only while the whole history is chosen and uploads
        /// keep up. Returns true when the pass failed.
        /// </summary>
        private async Task<bool> RunTailAsync(HeyexRootLayout layout, int generation, CancellationToken ct)
        {
            App.WorkSection = "heyex:tail";
            bool historyHeld = await UpdateHistoryBacklogHoldAsync();
            await RecheckQuietDriveImagesAsync(layout, ct);
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long baseline = BaselineUtcTicks;
            bool withHistory = WholeHistoryChosen && !historyHeld && !CaptureMgr.HistoryLanesPaused;
            var due = new List<HeyexSeriesIndexEntry>();
            lock (mStateLock)
            {
                if (mIndex == null || mLedger == null)
                {
                    return false;
                }
                foreach (HeyexSeriesIndexEntry entry in mIndex.Entries)
                {
                    if (entry == null || !entry.IsConvertible)
                    {
                        continue;
                    }
                    HeyexLedgerRow row;
                    if (mLedger.TryGet(entry.Sid, out row) && !(HeyexOwedPolicy.IsOwed(row) && HeyexOwedPolicy.IsDue(row, nowTicks)))
                    {
                        continue;
                    }
                    if (!withHistory && HeyexCursorPolicy.IsBaseline(entry, baseline))
                    {
                        continue;
                    }
                    due.Add(entry);
                }
            }
            due.Sort((a, b) => TakenTicks(b).CompareTo(TakenTicks(a)));

            bool failed = false;
            int converted = 0;
            foreach (HeyexSeriesIndexEntry entry in due)
            {
                if (converted >= ConvertPerPass || !IsRunActive(generation))
                {
                    break;
                }
                ct.ThrowIfCancellationRequested();
                DateTime nowUtc = DateTime.UtcNow;
                HeyexFileStamp stamp = new HeyexFileStamp(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks);
                StorageFolder folder = null;
                try
                {
                    if (await TryPostponeUnchangedRetryAsync(entry, layout, ct))
                    {
                        continue;
                    }
                    folder = await TryGetSeriesFolderAsync(entry, layout, ct);
                    if (folder == null)
                    {
                        RecordSkip(entry, "noFolder", nowUtc.Ticks);
                        continue;
                    }
                    if (!entry.IsImagePool)
                    {
                        HeyexFileStamp? sdb = await TryStampAsync(folder, entry.SdbFileName, ct);
                        if (!sdb.HasValue)
                        {
                            RecordSkip(entry, "noSdb", nowUtc.Ticks);
                            continue;
                        }
                        stamp = sdb.Value;
                        if (!await IsSettledAsync(entry, folder, stamp, nowUtc, ct))
                        {
                            continue;
                        }
                    }
                    await ConvertOneAsync(folder, entry, HeyexCursorPolicy.IsBaseline(entry, baseline), generation, false, ct);
                    converted++;
                }
                catch (HeyexStoreTimeoutException timeout)
                {
                    await HandleStoreTimeoutAsync(entry, stamp, nowUtc, timeout, false);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception inUse) when (HeyexSettlePolicy.IsInUseByAnotherProcess(inUse.HResult))
                {
                    mHeldNow[entry.Sid] = HeyexSettleState.InUseByHeyex;
                }
                catch (Exception failure)
                {
                    failed = true;
                    await FinishAtClockAsync(entry, folder, failure);
                    mPending.Remove(entry.Sid);
                    await SetFailureAsync(
                        "copy failed",
                        "heyex-copy-failed",
                        "phase=convert sid=" + entry.Sid.ToString(CultureInfo.InvariantCulture)
                        + " exceptionType=" + failure.GetType().Name
                        + " hresult=0x" + failure.HResult.ToString("X8", CultureInfo.InvariantCulture),
                        false);
                }
            }
            return failed;
        }

        /// <summary>When a scan was taken: its exam time, or its file's write time when none is known.</summary>
        private static long TakenTicks(HeyexSeriesIndexEntry entry)
        {
            return entry.ExamUtcTicks > 0 ? entry.ExamUtcTicks : entry.SdbLastWriteUtcTicks;
        }

        /// <summary>
        /// Whether a HEYEX 1 scan has settled (its .sdb the same size as at the last look and its exam's .edb
        /// quiet). A scan still being written is held; one that never settles is skipped as unsettled.
        /// </summary>
        private async Task<bool> IsSettledAsync(HeyexSeriesIndexEntry entry, StorageFolder folder, HeyexFileStamp sdb, DateTime nowUtc, CancellationToken ct)
        {
            PendingSeries pending;
            if (!mPending.TryGetValue(entry.Sid, out pending))
            {
                pending = new PendingSeries { FirstSeenUtc = nowUtc };
                mPending[entry.Sid] = pending;
            }
            HeyexFileStamp? edb = await TryStampAsync(folder, HeyexDatabase.EdbFileNameFor(entry.Eid), ct);
            DateTime edbWriteUtc = edb.HasValue ? new DateTime(edb.Value.LastWriteUtcTicks, DateTimeKind.Utc) : DateTime.MinValue;
            HeyexSettleState state = HeyexSettlePolicy.Decide(sdb.SizeBytes, pending.PreviousSize, edbWriteUtc, pending.FirstSeenUtc, nowUtc);
            pending.PreviousSize = sdb.SizeBytes;
            if (state == HeyexSettleState.Ready)
            {
                return true;
            }
            if (state == HeyexSettleState.Expired)
            {
                mPending.Remove(entry.Sid);
                mHeldNow.TryRemove(entry.Sid, out _);
                RecordSkip(entry, "unsettled", nowUtc.Ticks, sdb);
                return false;
            }
            mHeldNow[entry.Sid] = state;
            return false;
        }

        /// <summary>
        /// Converts one scan with the connector's DICOM writers (HEYEX 1: <see cref="HeyexDicomConverter"/>, the OPT
        /// and its IR photo; HEYEX 2: <see cref="HeyexImagePoolConverter"/>, the object as the ImagePool holds it),
        /// hands the objects to Working and records the decision. A scan whose file changed while it was read gets
        /// no decision (it is held) and comes again.
        /// </summary>
        private async Task ConvertOneAsync(StorageFolder folder, HeyexSeriesIndexEntry entry, bool isBackfill, int generation, bool manual, CancellationToken ct)
        {
            App.WorkSection = "heyex:convert " + entry.Sid.ToString(CultureInfo.InvariantCulture) + (isBackfill ? " history" : string.Empty);
            if (entry.IsImagePool)
            {
                await ConvertPoolObjectAsync(folder, entry, ct);
                return;
            }
            LoadedFolder loaded = await LoadFolderAsync(folder, true, entry.Sid, false, ct);
            if (loaded.SdbChangedWhileReading || loaded.SdbName == null)
            {
                mHeldNow[entry.Sid] = HeyexSettleState.WaitingForSizeStable;
                return;
            }
            HeyexSeries series = loaded.Folder == null ? null : loaded.Folder.FindSeries(entry.Sid);
            if (series == null || series.Bscans == null || series.Bscans.Count == 0)
            {
                RecordSkip(entry, "notOct", DateTimeOffset.UtcNow.UtcDateTime.Ticks, loaded.SdbStamp, loaded.SdbSha256);
                return;
            }
            HeyexScanFingerprint fingerprint = HeyexTwinSeriesPolicy.FingerprintOf(entry, series, loaded.SdbStamp, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            if (!manual && await SkipTwinOrCloudDuplicateAsync(entry, loaded, fingerprint, isBackfill))
            {
                return;
            }
            HeyexConversionResult conversion = HeyexDicomConverter.Convert(series, null);
            HeyexExportBundle bundle = HeyexExportBundle.Build(series, conversion);
            byte[] optBytes = SaveDicomToBytes(conversion.Opt);
            byte[] irBytes = conversion.Op == null ? null : SaveDicomToBytes(conversion.Op);
            string stem = WorkingStem("heyex-", entry, loaded.SdbSha256);
            await StageWorkingCopyAsync(optBytes, stem + "-opt" + WorkingNameMarker + ".dcm", loaded.FolderPath, loaded.SdbName, StageOptSuffix);
            if (irBytes != null)
            {
                await StageWorkingCopyAsync(irBytes, stem + "-ir" + WorkingNameMarker + ".dcm", loaded.FolderPath, loaded.SdbName, StageIrSuffix);
            }
            RecordConverted(entry, loaded.SdbStamp, loaded.SdbSha256, optBytes.Length + (irBytes == null ? 0L : irBytes.Length), conversion.FrameCount);
            lock (mStateLock)
            {
                if (mSavedScans != null && mSavedScans.Record(fingerprint))
                {
                    mSavedScansDirty = true;
                }
            }
            await ExportTrainingBundleAsync(bundle, optBytes, irBytes);
        }

        /// <summary>
        /// The twin-series check of the ordinary pass, before a HEYEX 1 scan is converted: a scan HEYEX holds twice
        /// (another series number, every scan fact equal to one already converted) is skipped as a twin; otherwise
        /// a scan whose patient's cloud images already hold it (enough distinct captures for it and the series that
        /// compete for them) is skipped as a duplicate. Returns true when the scan was skipped.
        /// </summary>
        private async Task<bool> SkipTwinOrCloudDuplicateAsync(HeyexSeriesIndexEntry entry, LoadedFolder loaded, HeyexScanFingerprint fingerprint, bool isBackfill)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            HeyexTwinDecision twin;
            lock (mStateLock)
            {
                twin = HeyexTwinSeriesPolicy.Decide(fingerprint, mSavedScans, mLedger, isBackfill ? HeyexTwinLane.History : HeyexTwinLane.Live);
            }
            if (twin.Outcome == HeyexTwinOutcome.SkipAsTwin)
            {
                RecordTwinSkip(entry, twin.TwinOfSid, loaded, isBackfill, nowTicks);
                return true;
            }
            string cloudKey = CloudKeyOf(entry);
            if (cloudKey == null || !StorageMgr.CheckIfAuthenticated())
            {
                return false;
            }
            CloudPatientFacts facts = await GetCloudFactsAsync(cloudKey, entry);
            if (facts.Status != HeyexCloudPresence.Absent)
            {
                return false;
            }
            DateTime? examLocal = entry.ExamUtc.HasValue ? entry.ExamUtc.Value.ToLocalTime() : null;
            HeyexCloudDuplicateDecision cloud = HeyexCloudDuplicatePolicy.Decide(facts.Facts, entry.Eye, examLocal, CloudSiblingsOf(entry, cloudKey));
            if (cloud.NoFreeMatch)
            {
                Interlocked.Increment(ref mCloudDuplicateNoFreeMatchSincePoll);
            }
            if (!cloud.IsDuplicate)
            {
                return false;
            }
            Interlocked.Increment(ref mCloudDuplicateConsumedSincePoll);
            RecordSkip(entry, "duplicate", nowTicks, loaded.SdbStamp, loaded.SdbSha256);
            return true;
        }

        /// <summary>
        /// One HEYEX 2 object: read whole (an OPT with the IR photo it is paired with), written again without the
        /// vendor's private block and with its lossless JPEG frames stored plain, then handed to Working.
        /// </summary>
        private async Task ConvertPoolObjectAsync(StorageFolder folder, HeyexSeriesIndexEntry entry, CancellationToken ct)
        {
            PoolObject main = await ReadPoolObjectAsync(folder, entry.SdbFileName, ct);
            if (main == null)
            {
                RecordSkip(entry, "noSdb", DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                return;
            }
            PoolObject ir = null;
            HeyexSeriesIndexEntry irEntry = null;
            if (entry.Kind == HeyexIndexKind.ImagePoolOpt && entry.PairedSid != 0)
            {
                lock (mStateLock)
                {
                    if (mIndex != null)
                    {
                        mIndex.TryGet(entry.PairedSid, out irEntry);
                    }
                }
                StorageFolder irFolder = irEntry == null ? null : await TryGetSeriesFolderAsync(irEntry, mCurrentLayout, ct);
                ir = irFolder == null ? null : await ReadPoolObjectAsync(irFolder, irEntry.SdbFileName, ct);
            }
            if (main.ChangedWhileReading || (ir != null && ir.ChangedWhileReading))
            {
                mHeldNow[entry.Sid] = HeyexSettleState.WaitingForSizeStable;
                return;
            }
            HeyexImagePoolConversion conversion = HeyexImagePoolConverter.Convert(main.Bytes, null);
            byte[] bytes = SaveDicomToBytes(conversion.File);
            bool report = entry.Kind == HeyexIndexKind.ImagePoolPdf;
            string stem = WorkingStem(ImagePoolStem, entry, main.Sha256);
            await StageWorkingCopyAsync(bytes, stem + (report ? "-report" : "-opt") + WorkingNameMarker + ".dcm", folder.Path, main.Name, report ? StageReportSuffix : StageOptSuffix);
            long total = bytes.Length;
            if (ir != null)
            {
                byte[] irBytes = SaveDicomToBytes(HeyexImagePoolConverter.Convert(ir.Bytes, null).File);
                await StageWorkingCopyAsync(irBytes, stem + "-ir" + WorkingNameMarker + ".dcm", folder.Path, ir.Name, StageIrSuffix);
                total += irBytes.Length;
            }
            RecordConverted(entry, main.Stamp, main.Sha256, total, conversion.FrameCount);
            await ExportPoolObjectAsync(entry, main, ir);
        }

        /// <summary>The working name's stem: patient, exam and series numbers and the start of the file's SHA-256.</summary>
        private static string WorkingStem(string prefix, HeyexSeriesIndexEntry entry, string sha256)
        {
            return prefix + entry.Pid.ToString(CultureInfo.InvariantCulture)
                + "_" + entry.Eid.ToString(CultureInfo.InvariantCulture)
                + "_" + entry.Sid.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(sha256) ? string.Empty : "_" + sha256.Substring(0, Math.Min(8, sha256.Length)).ToLowerInvariant());
        }

        /// <summary>A scan handed to Working: its decision, its upload size and the counters.</summary>
        private void RecordConverted(HeyexSeriesIndexEntry entry, HeyexFileStamp stamp, string sha256, long bytes, int frames)
        {
            lock (mStateLock)
            {
                RecordLedgerDecision(entry.Sid, stamp.SizeBytes, stamp.LastWriteUtcTicks, sha256, HeyexLedgerOutcome.Converted, null, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                if (mUploadSizes != null)
                {
                    mUploadSizes.Record(entry.Sid, bytes);
                    mUploadSizesDirty = true;
                }
            }
            mPending.Remove(entry.Sid);
            mHeldNow.TryRemove(entry.Sid, out _);
            Interlocked.Increment(ref mIngestedCount);
            Interlocked.Add(ref mFramesCount, frames);
            Interlocked.Add(ref mBytesCount, bytes);
        }

        /// <summary>
        /// Lists one ImagePool folder (a pool, a patient or a study): its child folders are stamped and queued for
        /// listing (in the live lane when recently changed), a study's image folders are queued for a head read,
        /// and the walk checkpoint learns what the folder still waits on. Returns the listings done.
        /// </summary>
        private async Task<int> ListPoolChildrenAsync(HeyexRootLayout layout, string relativeFolder, bool live, CancellationToken ct, PoolListTiming timing)
        {
            Stopwatch lap = Stopwatch.StartNew();
            int depth = HeyexPoolWalkState.DepthOf(relativeFolder);
            List<PoolChild> children = await DirectPoolListing(layout, relativeFolder, ct, lap, timing);
            if (children == null)
            {
                lap.Restart();
                StorageFolder folder = await ResolvePoolFolderAsync(layout, relativeFolder, ct);
                if (folder == null)
                {
                    throw new DirectoryNotFoundException("The ImagePool folder is no longer there.");
                }
                IReadOnlyList<StorageFolder> listed = await GuardAsync(folder.GetFoldersAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool list " + relativeFolder);
                var folders = new List<StorageFolder>();
                foreach (StorageFolder child in listed)
                {
                    if (HeyexImagePoolLayout.IsIdName(child.Name))
                    {
                        folders.Add(child);
                    }
                }
                long listMs = lap.ElapsedMilliseconds;
                long[] stamps = new long[folders.Count];
                long[] statMs = timing == null ? null : new long[folders.Count];
                if (depth < 3)
                {
                    await StampPoolFoldersAsync(folders, stamps, relativeFolder, statMs, ct);
                }
                children = new List<PoolChild>(folders.Count);
                for (int i = 0; i < folders.Count; i++)
                {
                    children.Add(new PoolChild { Name = folders[i].Name, Stamp = stamps[i] });
                }
                if (timing != null)
                {
                    timing.Children = children.Count;
                    timing.ListMs = listMs;
                    timing.StatMs = lap.ElapsedMilliseconds - listMs;
                    long slowest = 0;
                    foreach (long ms in statMs)
                    {
                        slowest = Math.Max(slowest, ms);
                    }
                    timing.SlowestStatMs = slowest;
                }
            }

            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            string[] parts = relativeFolder.Split('\\');
            lock (mStateLock)
            {
                HeyexPoolWalkState walk = PoolWalkLocked();
                var pending = new List<string>();
                foreach (PoolChild child in children)
                {
                    string childFolder = relativeFolder + "\\" + child.Name;
                    if (depth < 3)
                    {
                        mPoolFolderStamps[childFolder] = child.Stamp;
                        if (walk.IsDone(childFolder, child.Stamp))
                        {
                            continue;
                        }
                        if (depth == 2 && HeyexPoolDirectStatPolicy.IsRecent(child.Stamp, nowTicks, PoolRecentStudyWindow))
                        {
                            mPoolRecentStudies[childFolder] = nowTicks;
                        }
                        EnqueueListingLocked(childFolder, HeyexPoolDirectStatPolicy.IsLiveWork(live, child.Stamp, nowTicks, PoolLiveWindow));
                        pending.Add(childFolder);
                        continue;
                    }
                    int patient, study, image;
                    if (depth != 3
                        || !HeyexImagePoolLayout.TryParseId(parts[1], out patient)
                        || !HeyexImagePoolLayout.TryParseId(parts[2], out study)
                        || !HeyexImagePoolLayout.TryParseId(child.Name, out image))
                    {
                        continue;
                    }
                    HeyexSeriesIndexEntry known;
                    if ((mIndex != null && mIndex.TryGet(image, out known)) || mPoolHeadsGivenUp.Contains(image))
                    {
                        continue;
                    }
                    if (mPoolHeadQueued.Add(image))
                    {
                        mPoolHeadQueue.Add(new PoolImageRef { Pool = parts[0], Patient = patient, Study = study, Image = image, Live = live });
                    }
                    pending.Add(childFolder);
                }
                if (depth == 1 && string.Equals(relativeFolder, mPoolActiveName, StringComparison.OrdinalIgnoreCase))
                {
                    mPoolSweepOrder.Clear();
                    foreach (PoolChild child in children)
                    {
                        mPoolSweepOrder.Add(relativeFolder + "\\" + child.Name);
                    }
                }
                long stamp;
                mPoolFolderStamps.TryGetValue(relativeFolder, out stamp);
                walk.OnListed(relativeFolder, stamp, pending);
                mPoolSweepAwaiting.Remove(relativeFolder);
            }
            return 1;
        }

        /// <summary>
        /// Starts one direct date sweep on a worker: the pools' own stamps, then the given patient folders', read
        /// one at a time with a short gap every few reads; it stops after too many failed reads in a row.
        /// </summary>
        private Task<PoolDirectSweep> StartPoolDirectSweep(string rootPath, string activeName, string[] poolNames, string[] folders, long nowUtcTicks, CancellationToken ct, out PoolDirectSweep sweep)
        {
            var running = new PoolDirectSweep { Root = rootPath, Pool = activeName, StartedUtcTicks = nowUtcTicks };
            sweep = running;
            return Task.Run(() =>
            {
                Stopwatch watch = Stopwatch.StartNew();
                running.Pools = ReadDirectStamps(rootPath, poolNames, running, ct);
                running.Folders = Volatile.Read(ref running.Aborted) != 0 ? new HeyexDirectStamp[0] : ReadDirectStamps(rootPath, folders, running, ct);
                running.ElapsedMs = watch.ElapsedMilliseconds;
                return running;
            }, ct);
        }

        private static HeyexDirectStamp[] ReadDirectStamps(string rootPath, string[] relativeFolders, PoolDirectSweep sweep, CancellationToken ct)
        {
            var stamps = new List<HeyexDirectStamp>(relativeFolders.Length);
            int failedInARow = 0;
            foreach (string folder in relativeFolders)
            {
                ct.ThrowIfCancellationRequested();
                int error;
                long stamp = DirectFolderStamp.TryRead(Path.Combine(rootPath, folder), out error);
                stamps.Add(new HeyexDirectStamp(folder, stamp, error));
                long passedId = TrailingId(folder);
                if (passedId >= 0)
                {
                    sweep.NotePassed((int)passedId);
                }
                Interlocked.Increment(ref sweep.Progress);
                failedInARow = HeyexPoolDirectStatPolicy.CountsTowardAbort(error) ? failedInARow + 1 : 0;
                if (failedInARow >= HeyexPoolDirectStatPolicy.ConsecutiveFailuresToStop)
                {
                    Volatile.Write(ref sweep.AbortError, error);
                    Volatile.Write(ref sweep.Aborted, 1);
                    break;
                }
                if (stamps.Count % HeyexPoolDirectStatPolicy.ReadGapEvery == 0)
                {
                    Thread.Sleep(HeyexPoolDirectStatPolicy.ReadGap);
                }
            }
            return stamps.ToArray();
        }

        /// <summary>
        /// The direct date reads were refused: they rest for the refusal period, the sweep in flight is dropped,
        /// and the refusal is reported at most once per report interval.
        /// </summary>
        private async Task NoteDirectRefusedAsync(int error, string where)
        {
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            mPoolDirectRefused = true;
            mPoolDirectRetryUtcTicks = nowTicks + HeyexPoolDirectStatPolicy.RetryAfterRefusal.Ticks;
            DropPoolDirectSweep();
            if (nowTicks - mPoolDirectRefusalReportedUtcTicks < HeyexPoolDirectStatPolicy.RefusalReportInterval.Ticks)
            {
                return;
            }
            mPoolDirectRefusalReportedUtcTicks = nowTicks;
            string win32 = error.ToString(CultureInfo.InvariantCulture);
            App.LogTelemetry("HeyexPoolDirectStat", null, new Dictionary<string, string>
            {
                { "state", "refused" },
                { "win32", win32 },
                { "at", where ?? string.Empty }
            }, null);
            await RecordStageAsync("heyex-pool-direct-stat-refused",
                "The direct folder date reads were refused; ImagePool folders are found by listing until they are tried again. win32="
                + win32 + " at=" + SafeDiagnosticText(where, 80));
        }

        /// <summary>Whether a patient a cloud search found is the patient of this MRN key (same normalised EMR id).</summary>
        private static bool IsCloudPatientFor(Patient patient, string mrnKey)
        {
            return patient != null && patient.Id != Guid.Empty && mrnKey != null
                && string.Equals(PatientIdentityRules.NormalizeEmrId(patient.EMRId, false), mrnKey, StringComparison.Ordinal);
        }

        /// <summary>The clinical database read of one refresh: its bytes, the index it replaces, and the parsed database.</summary>
        private sealed class DbReadContext
        {
            public byte[] bytes;
            public HeyexIndex previous;
            public HeyexDatabase db;

            public HeyexDatabase ParseDatabase()
            {
                return HeyexDatabase.Parse(bytes);
            }

            public HeyexIndex BuildIndex()
            {
                return HeyexIndex.FromDatabase(db, LocalToUtc, previous);
            }
        }

        /// <summary>The files of one series folder as <see cref="HeyexFolder.Load(IEnumerable{string}, Func{string, Stream}, bool, Func{string, DateTime?}, bool)"/> opens them.</summary>
        private sealed partial class FolderLoadScope
        {
            /// <summary>A file read whole, a file kept open for ranged reads, or (an .sdb of another series, not read) nothing.</summary>
            public Stream OpenEntry(string name)
            {
                byte[] bytes;
                if (result.Bytes.TryGetValue(name, out bytes))
                {
                    return new MemoryStream(bytes, false);
                }
                IRandomAccessStream stream;
                if (ranged.TryGetValue(name, out stream))
                {
                    return stream.GetInputStreamAt(0).AsStreamForRead();
                }
                return new MemoryStream(new byte[0], false);
            }

            public DateTime? EntryLastWrite(string name)
            {
                HeyexFileStamp? stamp = result.Stamp(name);
                return stamp.HasValue ? new DateTime(stamp.Value.LastWriteUtcTicks, DateTimeKind.Utc) : null;
            }
        }
    }
}
