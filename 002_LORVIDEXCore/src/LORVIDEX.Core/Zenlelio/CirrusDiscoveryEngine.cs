using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The CIRRUS discovery scheduler. One tick lists the archive's bucket folders, relists the buckets that are new,
    /// changed or due, reads the headers of the files not read yet, and decides for each acquisition whether it is owed:
    /// live scans first, history within the chosen window while the save lane keeps up, analyses that came after their
    /// scan as follow-ups. Each owed acquisition that the cloud does not already hold becomes a work item; the host
    /// copies, converts and stages it and reports the hand-over back. The catalog (what is in the archive) and the ledger
    /// (what was decided) are kept in journals in the state store. The archive is only listed and read.
    /// </summary>
    public sealed class CirrusDiscoveryEngine
    {
        private const string CatalogName = "cirrus-catalog";
        private const string LedgerName = "cirrus-ledger";
        private const string RootDocument = "cirrus-engine-root";

        private readonly ICirrusStateStore mStore;
        private readonly ICirrusFileSystem mFs;
        private readonly ICirrusCloudCheck mCloud;
        private readonly ICirrusClock mClock;
        private readonly string mRoot;
        private readonly object mLock = new object();
        private readonly DateTime mStartedLocal;

        private CirrusJournal mCatalogJournal, mLedgerJournal;
        private CirrusCatalog mCatalog;
        private CirrusLedger mLedger;
        private bool mLoaded;

        /// <summary>Bucket -> its folder stamp at its last listing.</summary>
        private readonly Dictionary<string, long> mListedStamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Bucket -> when it was last listed.</summary>
        private readonly Dictionary<string, long> mListedAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Bucket -> failed listings in a row and when it may be tried again.</summary>
        private readonly Dictionary<string, int> mBucketFailures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> mBucketRetryAt = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Work items handed to the host and not reported back yet.</summary>
        private readonly Dictionary<string, CirrusWorkItem> mInFlight = new Dictionary<string, CirrusWorkItem>(StringComparer.Ordinal);

        private long mTicks, mMaxTickMs, mTotalTickMs, mBytesReadTotal, mHeaderReadsTotal;
        private DateTime? mLastNewFileUtc;
        private DateTime? mLastLiveHandedUtc;

        public CirrusDiscoveryEngine(ICirrusStateStore store, ICirrusFileSystem fs, ICirrusCloudCheck cloud,
            ICirrusClock clock, CirrusDiscoveryOptions options, string root)
        {
            mStore = store ?? throw new ArgumentNullException(nameof(store));
            mFs = fs ?? throw new ArgumentNullException(nameof(fs));
            mCloud = cloud;
            mClock = clock ?? CirrusSystemClock.Instance;
            Options = options ?? new CirrusDiscoveryOptions();
            mRoot = root ?? string.Empty;
            mStartedLocal = mClock.ToLocal(mClock.UtcNow);
        }

        /// <summary>The scheduler's settings; the host may adjust them between ticks.</summary>
        public CirrusDiscoveryOptions Options { get; }

        // ------------------------------------------------------------------ state

        /// <summary>Loads the catalog and the ledger once; a catalog kept for another archive folder starts over.</summary>
        private void EnsureLoaded()
        {
            if (mLoaded)
            {
                return;
            }
            long now = mClock.UtcNow.Ticks;
            mCatalogJournal = new CirrusJournal(mStore, CatalogName, CirrusCatalog.VersionHeader);
            mLedgerJournal = new CirrusJournal(mStore, LedgerName, CirrusLedger.VersionHeader);
            string keptRoot = mStore.Read(RootDocument);
            if (keptRoot != null && !string.Equals(keptRoot.Trim(), mRoot, StringComparison.OrdinalIgnoreCase))
            {
                mCatalog = new CirrusCatalog();
                mCatalogJournal.StartNew();
                mCatalogJournal.Compact(mCatalog.AllRecords());
            }
            else
            {
                mCatalog = CirrusCatalog.Load(mCatalogJournal, now);
            }
            mLedger = CirrusLedger.Load(mLedgerJournal, now);
            mStore.Replace(RootDocument, mRoot);
            mLoaded = true;
        }

        /// <summary>Writes what changed since the last write; compacts a journal that grew past its floor.</summary>
        public void Flush()
        {
            lock (mLock)
            {
                if (!mLoaded)
                {
                    return;
                }
                PersistLocked();
            }
        }

        private long PersistLocked()
        {
            long chars = 0;
            mCatalog.DrainChangesTo(mCatalogJournal);
            mLedger.DrainChangesTo(mLedgerJournal);
            chars += mCatalogJournal.CompactionDue(Options.CatalogCompactFloor)
                ? mCatalogJournal.Compact(mCatalog.AllRecords()) : mCatalogJournal.Flush();
            chars += mLedgerJournal.CompactionDue(Options.LedgerCompactFloor)
                ? mLedgerJournal.Compact(mLedger.AllRecords()) : mLedgerJournal.Flush();
            return chars;
        }

        // ------------------------------------------------------------------ tick

        /// <summary>One tick: listing, header reads, the plan, and the work items it owes; never throws but for cancellation.</summary>
        public async Task<CirrusTickResult> TickAsync(CirrusTickInput input, CancellationToken ct)
        {
            input = input ?? new CirrusTickInput();
            CirrusDiscoverySettings settings = input.Settings ?? new CirrusDiscoverySettings();
            var metrics = new CirrusTickMetrics { Ran = true };
            var progress = new CirrusProgress { HistoryWindowKey = settings.HistoryWindow, TransferWindow = settings.HistoryWindow, NewestFirst = settings.NewestFirst };
            Stopwatch watch = Stopwatch.StartNew();
            var items = new List<CirrusWorkItem>();
            lock (mLock)
            {
                EnsureLoaded();
            }

            // ---- the bucket folders
            IReadOnlyList<CirrusFolderStamp> buckets;
            Stopwatch step = Stopwatch.StartNew();
            try
            {
                buckets = await CirrusGuard.RunAsync(t => mFs.ListBucketsAsync(t), Options.ListingTimeout, "bucket list", ct).ConfigureAwait(false)
                    ?? new CirrusFolderStamp[0];
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                metrics.Problem = "bucket list " + CirrusIoFailure.Describe(ex);
                progress.State = StateFor(CirrusIoFailure.Classify(ex));
                return Finish(progress, metrics, items, watch, false);
            }
            metrics.ListBucketsMs = step.ElapsedMilliseconds;
            long now = mClock.UtcNow.Ticks;

            // ---- listings: new, changed, failed-and-due, the newest bucket, and a slow safety round
            step.Restart();
            foreach (string bucket in BucketsToList(buckets, now))
            {
                ct.ThrowIfCancellationRequested();
                if (step.Elapsed > Options.InlineListingWaitPerTick)
                {
                    metrics.ListingsDeferred++;
                    continue;
                }
                try
                {
                    IReadOnlyList<CirrusFileStamp> entries = await CirrusGuard.RunAsync(t => mFs.ListBucketAsync(bucket, t),
                        Options.ListingTimeout, "bucket listing", ct).ConfigureAwait(false);
                    CirrusListingDiff diff;
                    lock (mLock)
                    {
                        diff = mCatalog.ApplyListing(bucket, entries ?? new CirrusFileStamp[0], now);
                    }
                    metrics.BucketsRelisted++;
                    metrics.ListingEntries += diff.Entries;
                    metrics.FilesAdded += diff.Added;
                    metrics.FilesChanged += diff.Changed;
                    metrics.FilesGone += diff.Gone;
                    if (diff.Added > 0 && diff.NewestAddedWriteTicks > 0)
                    {
                        mLastNewFileUtc = new DateTime(diff.NewestAddedWriteTicks, DateTimeKind.Utc);
                    }
                    mListedAt[bucket] = now;
                    mListedStamps[bucket] = StampOf(buckets, bucket);
                    mBucketFailures.Remove(bucket);
                    mBucketRetryAt.Remove(bucket);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    int failures;
                    mBucketFailures.TryGetValue(bucket, out failures);
                    failures++;
                    mBucketFailures[bucket] = failures;
                    long wait = Math.Min(Options.BucketRetryMax.Ticks, Options.BucketRetryBase.Ticks * (1L << Math.Min(failures - 1, 10)));
                    mBucketRetryAt[bucket] = now + wait;
                    metrics.ListingFailures++;
                    progress.BucketProblem = bucket + ": " + CirrusIoFailure.Describe(ex);
                }
            }
            metrics.ListingMs = step.ElapsedMilliseconds;

            // ---- headers of the files not read yet, newest first
            step.Restart();
            List<CirrusCatalogRow> reads;
            lock (mLock)
            {
                reads = mCatalog.NextHeaderReads(Options.MaxHeaderReadsPerTick, now);
            }
            foreach (CirrusCatalogRow row in reads)
            {
                ct.ThrowIfCancellationRequested();
                if (step.Elapsed > Options.HeaderTimeBudget)
                {
                    metrics.MoreWork = true;
                    break;
                }
                await ReadHeaderAsync(row, now, metrics, ct).ConfigureAwait(false);
            }
            metrics.HeaderMs = step.ElapsedMilliseconds;

            // ---- the plan
            step.Restart();
            await PlanAsync(input, settings, now, items, metrics, progress, ct).ConfigureAwait(false);
            metrics.PlanMs = step.ElapsedMilliseconds;

            lock (mLock)
            {
                bool complete = mCatalog.IsComplete(buckets.Select(b => b.Name));
                if (complete)
                {
                    mCatalog.MarkBaselineDone();
                }
                progress.CatalogComplete = complete;
                progress.Buckets = buckets.Count;
                progress.BucketsListedThisRun = buckets.Count(b => mCatalog.WasListedThisRun(b.Name));
                progress.BucketsFailing = mBucketFailures.Count;
                progress.State = !complete ? CirrusHealthState.ReadingArchive
                    : items.Any(i => i.Lane == CirrusLane.History) ? CirrusHealthState.BringingHistory
                    : input.HistoryPaused && CirrusPlanner.IsHistoryEnabled(settings) ? CirrusHealthState.HistoryPaused
                    : CirrusHealthState.Watching;
            }
            return Finish(progress, metrics, items, watch, true);
        }

        /// <summary>The buckets this tick lists, in order: never listed this run, changed since their listing, due again after a failure, the newest, then the oldest listings while the safety round allows.</summary>
        private List<string> BucketsToList(IReadOnlyList<CirrusFolderStamp> buckets, long now)
        {
            var first = new List<string>();
            var changed = new List<string>();
            var safety = new List<KeyValuePair<string, long>>();
            CirrusFolderStamp newest = null;
            foreach (CirrusFolderStamp b in buckets)
            {
                if (b == null || string.IsNullOrEmpty(b.Name))
                {
                    continue;
                }
                long retryAt;
                if (mBucketRetryAt.TryGetValue(b.Name, out retryAt) && retryAt > now)
                {
                    continue;
                }
                if (newest == null || b.LastWriteUtcTicks > newest.LastWriteUtcTicks)
                {
                    newest = b;
                }
                long listedAt, stamp;
                if (!mListedAt.TryGetValue(b.Name, out listedAt))
                {
                    first.Add(b.Name);
                }
                else if (mListedStamps.TryGetValue(b.Name, out stamp) && stamp != b.LastWriteUtcTicks)
                {
                    changed.Add(b.Name);
                }
                else if (now - listedAt > Options.FullRelistPeriod.Ticks)
                {
                    safety.Add(new KeyValuePair<string, long>(b.Name, listedAt));
                }
            }
            var list = new List<string>();
            list.AddRange(first.OrderByDescending(n => StampOf(buckets, n)).Take(Options.MaxFirstListingsPerTick));
            list.AddRange(changed.Take(Options.MaxBurstRelistsPerTick + Options.MaxFirstListingsPerTick));
            long newestAt;
            if (newest != null && !list.Contains(newest.Name, StringComparer.OrdinalIgnoreCase)
                && mListedAt.TryGetValue(newest.Name, out newestAt) && now - newestAt > Options.NewestBucketRelistPeriod.Ticks)
            {
                list.Add(newest.Name);
            }
            list.AddRange(safety.OrderBy(p => p.Value).Select(p => p.Key)
                .Where(n => !list.Contains(n, StringComparer.OrdinalIgnoreCase)).Take(Options.MaxSafetyRelistsPerTick));
            return list;
        }

        private static long StampOf(IReadOnlyList<CirrusFolderStamp> buckets, string name)
        {
            CirrusFolderStamp b = buckets.FirstOrDefault(x => x != null && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return b == null ? 0L : b.LastWriteUtcTicks;
        }

        /// <summary>Reads one file's header into the catalog; a file in use is held, another failure climbs the retry ladder.</summary>
        private async Task ReadHeaderAsync(CirrusCatalogRow row, long now, CirrusTickMetrics metrics, CancellationToken ct)
        {
            try
            {
                CirrusReadResult read = await ReadObjectAsync(row.Bucket, row.Name, ct).ConfigureAwait(false);
                metrics.HeaderReads++;
                mHeaderReadsTotal++;
                if (read != null)
                {
                    metrics.BytesRead += read.BytesRead;
                    mBytesReadTotal += read.BytesRead;
                }
                lock (mLock)
                {
                    if (read == null)
                    {
                        mCatalog.ApplyStat(row, null, now);
                    }
                    else if (read.Object != null)
                    {
                        mCatalog.ApplyHeader(row, CirrusFileFacts.From(read.Object));
                    }
                    else
                    {
                        mCatalog.ApplyHeaderProblem(row, read.Failure + " " + read.Detail, false, TimeSpan.Zero, now);
                    }
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                CirrusIoFailureKind kind = CirrusIoFailure.Classify(ex);
                lock (mLock)
                {
                    if (kind == CirrusIoFailureKind.Gone)
                    {
                        mCatalog.ApplyStat(row, null, now);
                    }
                    else
                    {
                        bool hold = kind == CirrusIoFailureKind.InUse || kind == CirrusIoFailureKind.NotAnswering || kind == CirrusIoFailureKind.Unreachable;
                        mCatalog.ApplyHeaderProblem(row, CirrusIoFailure.Describe(ex), hold, Options.HoldLookAgain, now);
                    }
                }
            }
        }

        /// <summary>One archive file's header; null when the file is no longer there.</summary>
        private async Task<CirrusReadResult> ReadObjectAsync(string bucket, string name, CancellationToken ct)
        {
            Stream stream = await CirrusGuard.RunAsync(t => mFs.OpenReadAsync(bucket, name, t), Options.LookupTimeout, "header open", ct).ConfigureAwait(false);
            if (stream == null)
            {
                return null;
            }
            using (stream)
            {
                return await CirrusGuard.RunAsync(t => Task.Run(() => CirrusArchiveReader.ReadHeader(stream, name, Options.ReadOptions), t),
                    Options.ReadTimeout, "header read", ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Decides, acquisition by acquisition, what is owed: live scans (newer than the live floor, or newly appeared),
        /// then follow-ups of analyses written after their scan was handed, then history inside the chosen window while the
        /// save lane keeps up. What the cloud already holds is recorded as such; the rest becomes work items.
        /// </summary>
        private async Task PlanAsync(CirrusTickInput input, CirrusDiscoverySettings settings, long now,
            List<CirrusWorkItem> items, CirrusTickMetrics metrics, CirrusProgress progress, CancellationToken ct)
        {
            DateTime nowLocal = mClock.ToLocal(new DateTime(now, DateTimeKind.Utc));
            DateTime liveFloor = CirrusPlanner.LiveFloorLocal(nowLocal, mStartedLocal);
            DateTime historyFloor = CirrusPlanner.HistoryFloorLocal(settings, nowLocal, mStartedLocal);
            bool historyOn = CirrusPlanner.IsHistoryEnabled(settings) && !input.HistoryPaused
                && input.WaitingInSaveLane < Options.MaxWaitingInSaveLane && !input.OtherFastLaneBusy;
            progress.LiveFloorLocal = liveFloor;
            progress.HistoryEnabled = CirrusPlanner.IsHistoryEnabled(settings);

            var live = new List<CirrusAcquisitionGroup>();
            var history = new List<CirrusAcquisitionGroup>();
            var followUps = new List<KeyValuePair<CirrusAcquisitionGroup, List<CirrusCatalogRow>>>();
            int liveWaiting = 0, historyWaiting = 0, outsideWindow = 0;
            lock (mLock)
            {
                foreach (CirrusAcquisitionGroup group in mCatalog.Index.Groups)
                {
                    if (group == null || group.Members.Count == 0 || mInFlight.ContainsKey(group.Key))
                    {
                        continue;
                    }
                    CirrusLedgerAcquisition row;
                    bool known = mLedger.TryGet(group.Key, out row);
                    if (known && row.IsDone)
                    {
                        if (row.Outcome == CirrusOutcome.Handed)
                        {
                            List<CirrusCatalogRow> fresh = mCatalog.Index.AnalysesOf(group)
                                .Where(a => !a.Gone && a.HeaderState == CirrusHeaderState.Read
                                    && !mLedger.IsAnalysisResolved(a.Key, a.Size, a.WriteTicks)
                                    && !mInFlight.ContainsKey(FollowUpKey(group, a))
                                    && !mInFlight.Values.Any(w => w.IsFollowUp
                                        && string.Equals(w.AcquisitionKey, group.Key, StringComparison.Ordinal)
                                        && w.Analyses.Any(f => string.Equals(f.Key, a.Key, StringComparison.Ordinal))))
                                .ToList();
                            if (fresh.Count > 0)
                            {
                                followUps.Add(new KeyValuePair<CirrusAcquisitionGroup, List<CirrusCatalogRow>>(group, fresh));
                            }
                        }
                        continue;
                    }
                    if (known && row.RetryAtTicks > now
                        && (row.Outcome == CirrusOutcome.Retrying || row.Outcome == CirrusOutcome.Held))
                    {
                        continue;
                    }
                    if (group.Members.Any(m => m.HeaderState != CirrusHeaderState.Read && !m.Gone)
                        || now - group.NewestWriteTicks < Options.LiveQuiet.Ticks)
                    {
                        continue;
                    }
                    DateTime appeared = group.FirstAppearedTicks > 0
                        ? mClock.ToLocal(new DateTime(group.FirstAppearedTicks, DateTimeKind.Utc)) : nowLocal;
                    DateTime appearedFloor = CirrusPlanner.AppearedFloorLocal(group.FirstAppearedTicks > 0 ? appeared : null, nowLocal, Options.MaxLiveCatchUp);
                    if (CirrusPlanner.IsLive(group, liveFloor, appearedFloor))
                    {
                        bool analysisDue = Options.AnalysisWait <= TimeSpan.Zero
                            || mCatalog.Index.AnalysesOf(group).Count > 0
                            || now - group.NewestWriteTicks >= Options.AnalysisWait.Ticks;
                        if (analysisDue)
                        {
                            live.Add(group);
                        }
                        liveWaiting++;
                    }
                    else if (group.CapturedLocal.HasValue && group.CapturedLocal.Value >= historyFloor)
                    {
                        history.Add(group);
                        historyWaiting++;
                    }
                    else
                    {
                        outsideWindow++;
                    }
                }
            }
            progress.LiveWaiting = liveWaiting;
            progress.HistoryWaiting = historyWaiting;
            progress.OutsideWindow = outsideWindow;
            progress.FollowUpsWaiting = followUps.Count;

            foreach (CirrusAcquisitionGroup group in live.OrderByDescending(g => g.NewestWriteTicks).Take(Options.MaxLivePerTick))
            {
                CirrusWorkItem item = await EmitAsync(group, CirrusLane.Live, now, metrics, ct).ConfigureAwait(false);
                if (item != null)
                {
                    items.Add(item);
                    metrics.EmittedLive++;
                }
            }
            foreach (KeyValuePair<CirrusAcquisitionGroup, List<CirrusCatalogRow>> followUp in followUps.Take(Options.MaxFollowUpsPerTick))
            {
                items.Add(EmitFollowUp(followUp.Key, followUp.Value, now));
                metrics.EmittedFollowUp++;
            }
            if (historyOn)
            {
                IEnumerable<CirrusAcquisitionGroup> ordered = settings.NewestFirst
                    ? history.OrderByDescending(g => g.CapturedLocal)
                    : history.OrderBy(g => g.CapturedLocal);
                int historyBudget = Options.MaxHistoryPerTick;
                metrics.HistoryBudget = historyBudget;
                foreach (CirrusAcquisitionGroup group in ordered)
                {
                    if (historyBudget <= 0)
                    {
                        break;
                    }
                    CirrusWorkItem item = await EmitAsync(group, CirrusLane.History, now, metrics, ct).ConfigureAwait(false);
                    if (item != null)
                    {
                        items.Add(item);
                        metrics.EmittedHistory++;
                        historyBudget--;
                    }
                }
            }
        }

        /// <summary>
        /// One acquisition: its upload, analysis and skipped files, the patient read from a member's header, and the
        /// cloud's verdict; null when nothing is owed (nothing to upload, or the cloud holds it all).
        /// </summary>
        private async Task<CirrusWorkItem> EmitAsync(CirrusAcquisitionGroup group, CirrusLane lane, long now, CirrusTickMetrics metrics, CancellationToken ct)
        {
            var uploads = new List<CirrusWorkFile>();
            var skipped = new List<CirrusWorkFile>();
            var analyses = new List<CirrusWorkFile>();
            int oct = 0, photo = 0;
            lock (mLock)
            {
                foreach (CirrusCatalogRow member in group.Members.Where(m => !m.Gone))
                {
                    CirrusRole role = group.RoleOf(member);
                    if (group.IsUploaded(member))
                    {
                        uploads.Add(new CirrusWorkFile(member, role, null));
                        if (CirrusUploadPolicy.IsOct(member.Facts)) oct++; else photo++;
                    }
                    else
                    {
                        skipped.Add(new CirrusWorkFile(member, role, CirrusUploadPolicy.SkipReason(member.Facts, role)));
                    }
                }
                foreach (CirrusCatalogRow analysis in mCatalog.Index.AnalysesOf(group).Where(a => !a.Gone))
                {
                    analyses.Add(new CirrusWorkFile(analysis, CirrusRole.Analysis, null));
                }
                if (uploads.Count == 0)
                {
                    mLedger.MarkSkipped(group.Key, group.PatientHash, group.Eye, group.CaptureDay, lane, "nothing to upload", now);
                    return null;
                }
            }

            CirrusPatientIdentity patient = null;
            try
            {
                CirrusCatalogRow first = group.Members.First(m => !m.Gone);
                CirrusReadResult read = await ReadObjectAsync(first.Bucket, first.Name, ct).ConfigureAwait(false);
                patient = read == null || read.Object == null ? null : CirrusPatientIdentity.FromObject(read.Object);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
            {
                patient = null;
            }

            var planned = new CirrusUploadCounts(oct, photo);
            CirrusCloudFacts facts = null;
            if (mCloud != null && patient != null)
            {
                try
                {
                    metrics.CloudChecks++;
                    facts = await CirrusGuard.RunAsync(t => mCloud.GetFactsAsync(patient, t), Options.CloudTimeout, "cloud check", ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
                {
                    facts = null;
                }
            }
            else
            {
                metrics.CloudLookupsSkipped++;
            }

            lock (mLock)
            {
                CirrusUploadCounts claimed = mLedger.ClaimedBy(group.PatientHash, group.Eye, group.CaptureDay, group.Key);
                CirrusCloudVerdict verdict = CirrusCloudMatch.Decide(facts, group.Eye, group.CaptureDay, planned, claimed, Options.TrustCountOnlyCloudMatch);
                if (verdict.Decision == CirrusCloudDecision.Skip)
                {
                    mLedger.MarkAlreadyInCloud(group.Key, group.PatientHash, group.Eye, group.CaptureDay, lane, planned, verdict.Reason, now);
                    metrics.CloudSkipped++;
                    return null;
                }
                var item = new CirrusWorkItem
                {
                    Key = group.Key,
                    AcquisitionKey = group.Key,
                    Lane = lane,
                    Patient = patient,
                    Eye = group.Eye,
                    CapturedLocal = group.CapturedLocal,
                    CaptureDay = group.CaptureDay,
                    Protocol = group.Protocol,
                    Cloud = verdict,
                    Uploads = uploads,
                    Analyses = analyses,
                    Skipped = skipped
                };
                mLedger.MarkEmitted(group.Key, group.PatientHash, group.Eye, group.CaptureDay, lane, planned, now);
                mInFlight[item.Key] = item;
                return item;
            }
        }

        /// <summary>Analyses written after their acquisition was handed: a work item of the analyses alone.</summary>
        private CirrusWorkItem EmitFollowUp(CirrusAcquisitionGroup group, List<CirrusCatalogRow> fresh, long now)
        {
            lock (mLock)
            {
                var item = new CirrusWorkItem
                {
                    Key = FollowUpKey(group, fresh[0]),
                    AcquisitionKey = group.Key,
                    Lane = CirrusLane.AnalysisFollowUp,
                    Eye = group.Eye,
                    CapturedLocal = group.CapturedLocal,
                    CaptureDay = group.CaptureDay,
                    Protocol = group.Protocol,
                    Analyses = fresh.Select(a => new CirrusWorkFile(a, CirrusRole.Analysis, null)).ToList()
                };
                mInFlight[item.Key] = item;
                return item;
            }
        }

        private static string FollowUpKey(CirrusAcquisitionGroup group, CirrusCatalogRow analysis)
        {
            return group.Key + "#" + analysis.Key;
        }

        private CirrusTickResult Finish(CirrusProgress progress, CirrusTickMetrics metrics, List<CirrusWorkItem> items, Stopwatch watch, bool persist)
        {
            lock (mLock)
            {
                if (persist)
                {
                    Stopwatch persistWatch = Stopwatch.StartNew();
                    try
                    {
                        metrics.PersistChars = PersistLocked();
                    }
                    catch (Exception ex)
                    {
                        metrics.Problem = "persist " + CirrusIoFailure.Describe(ex);
                        progress.State = CirrusHealthState.CannotSave;
                    }
                    metrics.PersistMs = persistWatch.ElapsedMilliseconds;
                }
                FillCounts(progress);
                metrics.TotalMs = watch.ElapsedMilliseconds;
                mTicks++;
                mTotalTickMs += metrics.TotalMs;
                mMaxTickMs = Math.Max(mMaxTickMs, metrics.TotalMs);
                progress.Ticks = mTicks;
                progress.LastTickMs = metrics.TotalMs;
                progress.MaxTickMs = mMaxTickMs;
                progress.AverageTickMs = mTicks == 0 ? 0d : (double)mTotalTickMs / mTicks;
                progress.BytesReadLastTick = metrics.BytesRead;
                progress.BytesReadTotal = mBytesReadTotal;
                progress.HeaderReadsTotal = mHeaderReadsTotal;
                progress.LastNewFileUtc = mLastNewFileUtc;
                progress.LastLiveHandedUtc = mLastLiveHandedUtc;
                progress.LaneLastRanUtc = mClock.UtcNow;
                progress.Sentence = CirrusProgress.SentenceFor(progress, mClock);
                progress.Reason = metrics.Problem ?? string.Empty;
                return new CirrusTickResult
                {
                    Ran = true,
                    WorkItems = items,
                    MoreWork = metrics.MoreWork,
                    Progress = progress,
                    Metrics = metrics,
                    OwedChanges = mLedger == null ? new CirrusOwedChange[0] : mLedger.DrainOwedChanges(),
                    Retrying = mLedger == null ? 0 : mLedger.RetryingCount
                };
            }
        }

        private void FillCounts(CirrusProgress progress)
        {
            if (mCatalog != null)
            {
                progress.FilesKnown = mCatalog.FileCount;
                progress.HeadersPending = mCatalog.PendingHeaders;
                progress.HeadersRetrying = mCatalog.RetryingHeaders;
                progress.FilesParked = mCatalog.ParkedHeaders;
                progress.AcquisitionsTotal = mCatalog.Index.Count;
                progress.UnlinkedAnalyses = mCatalog.Index.Unlinked.Count;
            }
            if (mLedger != null)
            {
                progress.Handed = mLedger.CountOf(CirrusOutcome.Handed);
                progress.HandedLive = mLedger.Acquisitions.Count(a => a.Outcome == CirrusOutcome.Handed && a.Lane == CirrusLane.Live);
                progress.HandedHistory = mLedger.Acquisitions.Count(a => a.Outcome == CirrusOutcome.Handed && a.Lane == CirrusLane.History);
                progress.AlreadyInCloud = mLedger.CountOf(CirrusOutcome.AlreadyInCloud);
                progress.SkippedNothingToUpload = mLedger.CountOf(CirrusOutcome.Skipped);
                progress.Parked = mLedger.CountOf(CirrusOutcome.Parked);
                progress.ParkedTotal = progress.Parked + progress.FilesParked;
                progress.RetryWaiting = mLedger.CountOf(CirrusOutcome.Retrying);
                progress.Held = mLedger.CountOf(CirrusOutcome.Held);
                progress.Gone = mLedger.CountOf(CirrusOutcome.Gone);
                progress.InFlight = mInFlight.Count;
                progress.TransferCame = progress.Handed;
                progress.TransferInCloud = progress.AlreadyInCloud;
                progress.TransferNothingToUpload = progress.SkippedNothingToUpload;
                progress.TransferGone = progress.Gone;
                progress.TransferPending = progress.HistoryWaiting + progress.LiveWaiting;
                progress.TransferListed = progress.AcquisitionsTotal;
            }
        }

        private static CirrusHealthState StateFor(CirrusIoFailureKind kind)
        {
            switch (kind)
            {
                case CirrusIoFailureKind.NotAllowed:
                    return CirrusHealthState.NotAllowed;
                case CirrusIoFailureKind.NotAnswering:
                case CirrusIoFailureKind.InUse:
                    return CirrusHealthState.ShareNotAnswering;
                default:
                    return CirrusHealthState.FolderUnreachable;
            }
        }

        // ------------------------------------------------------------------ hand-over

        /// <summary>What the host did with one work item: handed, failed (retried on the ladder, then parked), in use (held), gone, or not started (held, looked at again soon).</summary>
        public void ReportHandoff(string key, CirrusHandoffStatus status, string reason)
        {
            ReportHandoff(key, status, reason, 0L);
        }

        public void ReportHandoff(string key, CirrusHandoffStatus status, string reason, long uploadedBytes)
        {
            lock (mLock)
            {
                if (!mLoaded)
                {
                    return;
                }
                CirrusWorkItem item;
                mInFlight.TryGetValue(key ?? string.Empty, out item);
                mInFlight.Remove(key ?? string.Empty);
                long now = mClock.UtcNow.Ticks;
                string acquisition = item == null ? key : item.AcquisitionKey;
                CirrusLedgerAcquisition row;
                mLedger.TryGet(acquisition, out row);
                string hash = row == null ? null : row.PatientHash;
                string eye = item == null ? null : item.Eye;
                string day = item == null ? null : item.CaptureDay;
                CirrusLane lane = item == null ? CirrusLane.History : item.Lane;
                if (item != null && item.IsFollowUp)
                {
                    if (status == CirrusHandoffStatus.Handed)
                    {
                        RecordFiles(item.Analyses, CirrusOutcome.Handed, reason, acquisition, now);
                    }
                    return;
                }
                switch (status)
                {
                    case CirrusHandoffStatus.Handed:
                        mLedger.MarkHanded(acquisition, now);
                        if (item != null)
                        {
                            RecordFiles(item.Uploads, CirrusOutcome.Handed, reason, acquisition, now);
                            RecordFiles(item.Analyses, CirrusOutcome.Handed, reason, acquisition, now);
                            if (item.Lane == CirrusLane.Live)
                            {
                                mLastLiveHandedUtc = mClock.UtcNow;
                            }
                        }
                        break;
                    case CirrusHandoffStatus.Failed:
                        mLedger.Fail(acquisition, hash, eye, day, lane, reason, now);
                        break;
                    case CirrusHandoffStatus.Gone:
                        mLedger.MarkGone(acquisition, hash, eye, day, lane, now);
                        break;
                    default:
                        mLedger.Hold(acquisition, hash, eye, day, lane, reason, now, Options.HoldLookAgain);
                        break;
                }
            }
        }

        /// <summary>Handed, but some of its files were not converted: those are parked (see <see cref="ParkedItems"/>).</summary>
        public void ReportHandoff(string key, IReadOnlyList<string> notConverted, string reason, long uploadedBytes)
        {
            ReportHandoff(key, CirrusHandoffStatus.Handed, reason, uploadedBytes);
            lock (mLock)
            {
                if (!mLoaded || notConverted == null)
                {
                    return;
                }
                long now = mClock.UtcNow.Ticks;
                foreach (string fileKey in notConverted)
                {
                    CirrusCatalogRow row = FindRow(fileKey);
                    mLedger.RecordFile(fileKey, row == null ? 0L : row.Size, row == null ? 0L : row.WriteTicks,
                        CirrusOutcome.Parked, reason ?? "not converted", CirrusLedger.ParentOf(key ?? string.Empty), now);
                }
            }
        }

        private void RecordFiles(IReadOnlyList<CirrusWorkFile> files, CirrusOutcome outcome, string reason, string acquisition, long now)
        {
            if (files == null)
            {
                return;
            }
            foreach (CirrusWorkFile file in files)
            {
                mLedger.RecordFile(file.Key, file.Size, file.LastWriteUtcTicks, outcome, reason, acquisition, now, file.SopHash);
            }
        }

        private CirrusCatalogRow FindRow(string fileKey)
        {
            if (string.IsNullOrEmpty(fileKey))
            {
                return null;
            }
            int slash = fileKey.IndexOf('/');
            CirrusCatalogRow row;
            return slash > 0 && mCatalog.TryGet(fileKey.Substring(0, slash), fileKey.Substring(slash + 1), out row) ? row : null;
        }

        // ------------------------------------------------------------------ parked

        /// <summary>The parked acquisitions, and the files whose header never read or that were not converted.</summary>
        public IReadOnlyList<CirrusParkedItem> ParkedItems
        {
            get
            {
                lock (mLock)
                {
                    var parked = new List<CirrusParkedItem>();
                    if (!mLoaded)
                    {
                        return parked;
                    }
                    foreach (CirrusLedgerAcquisition a in mLedger.Parked)
                    {
                        parked.Add(new CirrusParkedItem { Key = a.Key, IsFile = false, Reason = a.Reason, Day = a.Day, Eye = a.Eye });
                    }
                    foreach (CirrusCatalogRow row in mCatalog.ParkedRows)
                    {
                        parked.Add(new CirrusParkedItem { Key = row.Key, IsFile = true, Reason = row.Reason });
                    }
                    foreach (CirrusLedgerFile file in mLedger.AllFiles.Where(f => f.Outcome == CirrusOutcome.Parked))
                    {
                        parked.Add(new CirrusParkedItem { Key = file.Key, IsFile = true, Reason = file.Reason });
                    }
                    return parked;
                }
            }
        }

        /// <summary>Forgets one parked acquisition or file so the next tick takes it as new; false when there was nothing to reset.</summary>
        public bool Reset(string key)
        {
            lock (mLock)
            {
                if (!mLoaded)
                {
                    return false;
                }
                bool reset = mLedger.Reset(key);
                reset |= mLedger.ForgetFile(key);
                CirrusCatalogRow row = FindRow(key);
                reset |= row != null && mCatalog.ResetHeader(row);
                return reset;
            }
        }

        /// <summary>Every parked acquisition and file is taken as new on the next tick; returns how many were freed.</summary>
        public int RetryParkedNow()
        {
            lock (mLock)
            {
                if (!mLoaded)
                {
                    return 0;
                }
                int freed = 0;
                foreach (string key in mLedger.Parked.Select(a => a.Key).ToList())
                {
                    if (mLedger.Reset(key)) freed++;
                }
                foreach (string key in mLedger.AllFiles.Where(f => f.Outcome == CirrusOutcome.Parked).Select(f => f.Key).ToList())
                {
                    if (mLedger.ForgetFile(key)) freed++;
                }
                foreach (CirrusCatalogRow row in mCatalog.ParkedRows.ToList())
                {
                    if (mCatalog.ResetHeader(row)) freed++;
                }
                return freed;
            }
        }
    }
}
