using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The CIRRUS connector's host side of the discovery engine (made, retired and flushed here, its work items run
    /// live first), the acquisition bundling of the copied files, and the pachymetry numbers lane's answers.
    /// </summary>
    public sealed partial class CirrusConnectorService
    {
        /// <summary>The recognizable station every CIRRUS result wears (the export options' origin, "IA CIRRUS").</summary>
        private const string StationName = "IA CIRRUS";

        /// <summary>The cloud annotation type the pachymetry numbers are written as.</summary>
        private const string NumbersAnnotationType = "DEVICE_MEASUREMENTS";

        /// <summary>How long the numbers lane rests when the cloud does not take the block type yet.</summary>
        private static readonly TimeSpan NumbersServerNotReadyWait = TimeSpan.FromHours(1);

        /// <summary>How long one numbers entry waits after a failed send.</summary>
        private static readonly TimeSpan NumbersFailedWait = TimeSpan.FromMinutes(15);

        private static string sNumbersAppVersion;

        private readonly CirrusCloudCheckAdapter mCloud = new CirrusCloudCheckAdapter();
        private CirrusStateStoreAdapter mStore;
        private CirrusDiscoveryEngine mEngine;
        private CirrusPachymetryNumbersLedger mNumbers;

        // ------------------------------------------------------------------ engine

        /// <summary>The discovery engine over the resolved archive, made on first use with its state in the app's folder.</summary>
        private CirrusDiscoveryEngine EnsureEngine()
        {
            CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
            if (engine != null)
            {
                return engine;
            }
            lock (mStateLock)
            {
                if (mEngine == null)
                {
                    if (mStore == null)
                    {
                        mStore = new CirrusStateStoreAdapter();
                    }
                    mEngine = new CirrusDiscoveryEngine(mStore, mFs, mCloud, CirrusSystemClock.Instance, new CirrusDiscoveryOptions(), mFs.RootPath);
                }
                return mEngine;
            }
        }

        /// <summary>
        /// The archive folder changed: the engine of the old folder is flushed and let go, so the next one starts its
        /// catalog on the new folder (what was handed stays handed). False when the old state could not be written.
        /// </summary>
        private bool RetireEngineForNewRoot()
        {
            CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
            if (engine != null && !FlushEngine("root-switch"))
            {
                return false;
            }
            Volatile.Write(ref mEngine, null);
            mRootSwitchPending = false;
            _ = RecordStageAsync("cirrus-engine-retired",
                "The CIRRUS folder changed; its catalog starts over on the new folder, what was handed stays handed. path="
                + SafeText(mFs.RootPath, 300));
            return true;
        }

        /// <summary>Writes what the engine still holds; a failure is recorded and returned as false.</summary>
        private bool FlushEngine(string reason)
        {
            CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
            if (engine == null)
            {
                return true;
            }
            try
            {
                engine.Flush();
                return true;
            }
            catch (Exception ex)
            {
                _ = RecordStageAsync("cirrus-engine-flush-failed", "reason=" + reason + " " + CirrusIoFailure.Describe(ex));
                return false;
            }
        }

        /// <summary>
        /// A new scan waits for the device's analysis to be written next to it only while a report page built from
        /// analyses is chosen on the CIRRUS card; otherwise it travels at once. The same for every history window.
        /// </summary>
        private void ApplyLiveAnalysisWait(string historyWindow)
        {
            CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
            if (engine == null)
            {
                return;
            }
            bool wantsAnalyses = App.CirrusWantsReport(CirrusReport.OpticDisc) || App.CirrusWantsReport(CirrusReport.Pachymetry);
            engine.Options.AnalysisWait = wantsAnalyses ? CirrusSettlePolicy.DefaultAnalysisWait : TimeSpan.Zero;
        }

        /// <summary>The tick's work items, live scans first, then analysis follow-ups, then history; each lane in the engine's order.</summary>
        private static List<CirrusWorkItem> LiveFirst(IReadOnlyList<CirrusWorkItem> items)
        {
            var ordered = new List<CirrusWorkItem>();
            if (items == null)
            {
                return ordered;
            }
            ordered.AddRange(items.Where(i => i != null && i.Lane == CirrusLane.Live));
            ordered.AddRange(items.Where(i => i != null && i.Lane == CirrusLane.AnalysisFollowUp));
            ordered.AddRange(items.Where(i => i != null && i.Lane == CirrusLane.History));
            return ordered;
        }

        /// <summary>Runs one work item (copy, bundle, convert, stage); an item of an engine retired meanwhile is given back unstarted.</summary>
        private async Task HandleItemAsync(CirrusDiscoveryEngine engine, CirrusWorkItem item, int generation, CancellationToken ct)
        {
            if (!ReferenceEquals(engine, Volatile.Read(ref mEngine)))
            {
                engine.ReportHandoff(item.Key, CirrusHandoffStatus.NotStarted, "the CIRRUS folder changed before hand-over");
                return;
            }
            App.WorkSection = "cirrus:item " + item.AcquisitionKey;
            await RunItemCoreAsync(item, ct, generation).ConfigureAwait(false);
        }

        /// <summary>The parked scans and files of the current engine, for the settings page; empty before it ran.</summary>
        public IReadOnlyList<CirrusParkedItem> ParkedItems
        {
            get
            {
                CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
                return engine == null ? new CirrusParkedItem[0] : engine.ParkedItems;
            }
        }

        /// <summary>One parked scan or file is tried again on the next tick.</summary>
        public void ResetParked(string key)
        {
            CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
            if (engine != null && engine.Reset(key))
            {
                _ = RecordStageAsync("cirrus-parked-reset", "One parked CIRRUS scan is tried again.");
            }
        }

        /// <summary>Every parked scan and file is tried again on the next tick; returns how many were freed.</summary>
        public Task<int> RetryParkedNowAsync()
        {
            return Task.Run(() =>
            {
                CirrusDiscoveryEngine engine = Volatile.Read(ref mEngine);
                int freed = engine == null ? 0 : engine.RetryParkedNow();
                _ = RecordStageAsync("cirrus-parked-retry", "Parked CIRRUS scans are tried again. count=" + freed.ToString(CultureInfo.InvariantCulture));
                return freed;
            });
        }

        /// <summary>The chosen folder changed on the settings page: it is resolved again on the next tick.</summary>
        public void InvalidateRoot()
        {
            lock (mStateLock)
            {
                mRootResolvedUtcTicks = 0L;
                mNextRootAttemptUtcTicks = 0L;
            }
            mFs.InvalidateBuckets();
        }

        // ------------------------------------------------------------------ bundling

        /// <summary>The acquisitions the copied files make up, and the files whose header could not be read after the copy.</summary>
        private sealed class BundlePlan
        {
            public IReadOnlyList<CirrusAcquisition> Acquisitions = new CirrusAcquisition[0];
            public readonly HashSet<string> UnreadableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Reads the header of every copied file and groups the readable ones into acquisitions.</summary>
        private static BundlePlan BuildBundlePlan(CirrusWorkItem item, Dictionary<string, string> localToKey,
            Dictionary<string, CirrusWorkFile> keyToFile, CancellationToken ct)
        {
            var plan = new BundlePlan();
            var objects = new List<CirrusObject>();
            foreach (KeyValuePair<string, string> pair in localToKey)
            {
                ct.ThrowIfCancellationRequested();
                CirrusReadResult read = CirrusArchiveReader.ReadHeader(pair.Key);
                if (read == null || read.Object == null)
                {
                    plan.UnreadableKeys.Add(pair.Value);
                    continue;
                }
                objects.Add(read.Object);
            }
            plan.Acquisitions = CirrusBundleBuilder.Build(objects).Acquisitions ?? new CirrusAcquisition[0];
            return plan;
        }

        /// <summary>A pachymetry acquisition: the instrument's own protocol name says so.</summary>
        internal static bool IsPachymetryItem(CirrusWorkItem item)
        {
            return item != null
                && item.Protocol != null
                && item.Protocol.IndexOf("pachymetry", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ------------------------------------------------------------------ numbers lane

        /// <summary>One eye's numbers block and the identity it was read with, waiting to be queued.</summary>
        private sealed class PendingNumbers
        {
            public CirrusNumbersEntry Entry;
            public CirrusPatientIdentity Identity;
        }

        /// <summary>What one send of a numbers block came to.</summary>
        private sealed class NumbersAttempt
        {
            private CirrusNumbersStore.Result mResult;

            /// <summary>The numbers store's answer, when the send went through it; sets the kind and outcome it stands for.</summary>
            public CirrusNumbersStore.Result Result
            {
                get { return mResult; }
                set
                {
                    mResult = value;
                    switch (value)
                    {
                        case CirrusNumbersStore.Result.Sent:
                            Kind = NumbersOutcomeKind.Sent;
                            Outcome = "ok";
                            break;
                        case CirrusNumbersStore.Result.AlreadyThere:
                            Kind = NumbersOutcomeKind.AlreadyThere;
                            Outcome = "already-there";
                            break;
                        case CirrusNumbersStore.Result.Refused:
                            Kind = NumbersOutcomeKind.ServerNotReady;
                            Outcome = CirrusPachymetryNumbersLedger.RefusedOutcome;
                            break;
                        default:
                            Kind = NumbersOutcomeKind.NotYet;
                            Outcome = "try-later";
                            break;
                    }
                }
            }

            public NumbersOutcomeKind Kind;
            public string Outcome;
            public string Detail;
            public Guid? ImageId;
            public Guid? CloudPatientId;
            public bool UsedKeptIds;
            public int Candidates;
            public Guid? AnnotationId;
            public int? HttpStatus;
        }

        private static NumbersAttempt Outcome(NumbersAttempt attempt, NumbersOutcomeKind kind, string outcome, string detail)
        {
            attempt.Kind = kind;
            attempt.Outcome = outcome;
            attempt.Detail = detail;
            return attempt;
        }

        /// <summary>A numbers block this connector wrote for the entry's eye.</summary>
        private static bool IsNumbersAnnotationFor(ImageAnnotationInfo annotation, CirrusNumbersEntry entry)
        {
            return annotation != null
                && string.Equals(annotation.Type, NumbersAnnotationType, StringComparison.OrdinalIgnoreCase)
                && CirrusPachymetryMeasurements.IsOurBlock(annotation.Data, entry.Eye);
        }

        /// <summary>Opens the analysis file a numbers entry was read from, in the archive.</summary>
        private Task<Stream> OpenNumbersSourceAsync(CirrusNumbersEntry entry, CancellationToken ct)
        {
            return mFs.OpenReadAsync(entry.AnalysisBucket, entry.AnalysisName, ct);
        }

        /// <summary>The archive header of the analysis file (its patient fields).</summary>
        private static Task<CirrusReadResult> ReadNumbersHeaderAsync(Stream stream, CirrusNumbersEntry entry, CancellationToken ct)
        {
            return Task.Run(() => CirrusArchiveReader.ReadHeader(stream, entry.AnalysisName), ct);
        }

        /// <summary>
        /// Writes one send's answer into the numbers list: sent (or already there) is done; not in the cloud yet (or
        /// still in Working, or unclear) waits longer each time; a cloud that does not take the block type rests the
        /// whole lane; a failure is tried again later, and a kept picture that fails three times running is looked up
        /// afresh. The answer is reported.
        /// </summary>
        private void ApplyNumbersAttempt(CirrusNumbersEntry sent, NumbersAttempt attempt)
        {
            DateTime now = DateTime.UtcNow;
            lock (mNumbersLock)
            {
                CirrusPachymetryNumbersLedger ledger = EnsureNumbersLedgerLocked();
                CirrusNumbersEntry row;
                if (!ledger.TryGet(sent.MapSop, out row))
                {
                    return;
                }
                if (attempt.ImageId.HasValue && attempt.CloudPatientId.HasValue)
                {
                    row.ImageId = attempt.ImageId;
                    row.CloudPatientId = attempt.CloudPatientId;
                }
                switch (attempt.Kind)
                {
                    case NumbersOutcomeKind.Sent:
                    case NumbersOutcomeKind.AlreadyThere:
                        ledger.KeptPictureAnswered(row);
                        ledger.MarkSent(row, attempt.AnnotationId ?? Guid.Empty, attempt.Outcome, now);
                        mNumbersIdentity.Remove(row.MapSop);
                        Interlocked.Exchange(ref mNumbersServerNotReady, 0);
                        break;
                    case NumbersOutcomeKind.ServerNotReady:
                        Interlocked.Exchange(ref mNumbersServerNotReady, 1);
                        Interlocked.Exchange(ref mNumbersLaneWaitUntilUtcTicks, now.Ticks + NumbersServerNotReadyWait.Ticks);
                        ledger.RetryAfter(row, attempt.Outcome, NumbersServerNotReadyWait, now);
                        break;
                    case NumbersOutcomeKind.Failed:
                        if (attempt.UsedKeptIds)
                        {
                            ledger.KeptPictureRefused(row, now);
                        }
                        ledger.RetryAfter(row, attempt.Outcome, NumbersFailedWait, now);
                        break;
                    default:
                        ledger.NotYet(row, attempt.Outcome, now);
                        break;
                }
                ledger.Save();
            }
            ReportNumbers(sent, attempt.Outcome, attempt.Detail, attempt.Candidates, attempt);
        }

        /// <summary>One numbers answer in the telemetry and the support log (no patient values).</summary>
        private void ReportNumbers(CirrusNumbersEntry entry, string outcome, string detail, int candidates, NumbersAttempt attempt)
        {
            try
            {
                var properties = new Dictionary<string, string>
                {
                    ["connector"] = ConnectorName,
                    ["outcome"] = outcome ?? string.Empty,
                    ["eye"] = entry.Eye ?? string.Empty,
                    ["tries"] = entry.Tries.ToString(CultureInfo.InvariantCulture),
                    ["keptIds"] = attempt != null && attempt.UsedKeptIds ? "true" : "false",
                    ["http"] = attempt != null && attempt.HttpStatus.HasValue ? attempt.HttpStatus.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    ["detail"] = SafeText(detail, 200)
                };
                App.LogTelemetry("CirrusPachymetryNumbers", null, properties, new Dictionary<string, double> { ["candidates"] = candidates });
                _ = RecordThrottledStageAsync("cirrus-pachy-numbers-" + (outcome ?? "none"),
                    "outcome=" + (outcome ?? string.Empty) + " tries=" + entry.Tries.ToString(CultureInfo.InvariantCulture)
                    + " detail=" + SafeText(detail, 200));
            }
            catch
            {
            }
        }

        /// <summary>The numbers lane's figures for the heartbeat.</summary>
        private void AppendNumbersMetrics(IDictionary<string, double> metrics)
        {
            metrics["numbersQueued"] = Interlocked.Read(ref mNumbersQueued);
            metrics["numbersNotLanded"] = Interlocked.Read(ref mNumbersNotLanded);
            metrics["numbersServerNotReady"] = Volatile.Read(ref mNumbersServerNotReady);
            lock (mNumbersLock)
            {
                if (mNumbers != null)
                {
                    metrics["numbersPending"] = mNumbers.PendingCount;
                    metrics["numbersSent"] = mNumbers.SentCount;
                    metrics["numbersGaveUp"] = mNumbers.GaveUpCount;
                }
            }
        }

        /// <summary>The packaged app's own version, read once per process, as the numbers block's sender names it.</summary>
        private static string NumbersAppVersion()
        {
            string version = sNumbersAppVersion;
            if (version != null)
            {
                return version;
            }
            try
            {
                Windows.ApplicationModel.PackageVersion package = Windows.ApplicationModel.Package.Current.Id.Version;
                version = string.Join(".", package.Major, package.Minor, package.Build, package.Revision);
            }
            catch
            {
                version = "unknown";
            }
            sNumbersAppVersion = version;
            return version;
        }
    }
}
