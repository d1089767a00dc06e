/*
 * This part of the Optos local connector turns a listed companion file into pipeline work and
 * keeps the connector's durable state. A listing is built from database manifest rows. Each
 * candidate is then read with a short retry, checked against its observed size, hashed with
 * SHA-256 and physically validated. It is copied to a randomly named retained file and handed to
 * StorageMgr while a cloud intake lease is held. Poll timings and counters go out as heartbeat
 * telemetry, and the per-window listing and handoff counters are reset after each beat. The
 * baseline and the handoff journal are stored as line-based, tab-separated text in the local
 * folder, with names and extracted data Base64-encoded so separators inside values cannot break a
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CoreSDK.Generated;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Upload;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Diagnostics;
using Microsoft.Data.Sqlite;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Search;
using LocalQueueOwnershipStamp = LORVIDEX.Core.Queueing.LocalQueueOwnershipStamp;
using WinRtRawStream = Windows.Storage.Streams.IRandomAccessStream;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Exposes the discovery decision stored by the most recent BuildDatabaseListing call.
        /// </summary>
        public OptosLocalDiscoveryDecision LastDiscoveryDecision => mLastDiscoveryDecision;

        /// <summary>
        /// Runs work and logs its elapsed milliseconds as OptosLocalPoll.&lt;step&gt;, tagged with
        /// the optos-local connector. The finally block logs the timing even when work throws, and
        /// the exception still propagates to the caller.
        /// </summary>
        private async Task TimedAsync(string step, Func<Task> work)
        {
            var sw = Stopwatch.StartNew();
            try { await work(); }
            finally { App.LogPerformance($"OptosLocalPoll.{step}", sw.ElapsedMilliseconds, new Dictionary<string, string> { { "connector", "optos-local" } }); }
        }

        /// <summary>
        /// Value-returning form of the method above. The result is returned from inside the try, so
        /// the duration is logged after work completes, whether it returns or throws.
        /// </summary>
        private async Task<T> TimedAsync<T>(string step, Func<Task<T>> work)
        {
            var sw = Stopwatch.StartNew();
            try { return await work(); }
            finally { App.LogPerformance($"OptosLocalPoll.{step}", sw.ElapsedMilliseconds, new Dictionary<string, string> { { "connector", "optos-local" } }); }
        }

        /// <summary>
        /// Poll heartbeat telemetry: cumulative counters, the backfill disposition and the listing and
        /// handoff snapshots of the current poll window. A terminal beat is gated on
        /// IntakeHeartbeat.TryBegin; a mid-pass beat fires at most once per MidPassHeartbeatInterval and
        /// carries the in-progress pass age. Nothing is emitted for a stale generation, and a logging
        /// defect never escapes to the caller.
        /// </summary>
        private void ReportPollTelemetry(long pollMs, bool failed, int generation, PollTelemetryWindow telemetry, bool midPass)
        {
            // Beats for one window are serialized on that window object. This makes the throttle
            // check, the read of the window's listing counters and their reset run as one unit, so
            // one beat cannot clear counters another beat is still reporting.
            lock (telemetry)
            {
                ReportPollTelemetryCore(pollMs, failed, generation, telemetry, midPass);
            }
        }

        private void ReportPollTelemetryCore(long pollMs, bool failed, int generation, PollTelemetryWindow telemetry, bool midPass)
        {
            // A generation that is no longer the active run emits nothing, so a superseded poll
            // cannot publish a heartbeat or reset the current window.
            if (!IsRunActive(generation)) return;
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (midPass)
            {
                // Mid-pass throttle: if the last mid-pass beat was at tick T, the next one fires
                // only once now reaches T plus the interval's ticks. The stamp is advanced before
                // logging, so a beat that then fails inside the catch still uses up its slot.
                if (nowTicks - telemetry.LastMidPassReportUtcTicks < MidPassHeartbeatInterval.Ticks) return;
                telemetry.LastMidPassReportUtcTicks = nowTicks;
            }
            else if (!IntakeHeartbeat.TryBegin(ref telemetry.LastReportUtcTicks, nowTicks)) return;
            // Terminal beats are gated by IntakeHeartbeat.TryBegin, which receives
            // LastReportUtcTicks by reference. Everything below sits inside a catch-all, so a
            // telemetry defect never reaches the poll loop.
            try
            {
                string healthState;
                string lastFailureStage;
                // Health state and failure stage are copied together under mStateLock, so both
                // come from the same moment.
                lock (mStateLock)
                {
                    healthState = mCurrentHealthState;
                    lastFailureStage = mLastFailureStage;
                }
                // A beat is reported as failed when the caller says so or when the current health
                // state is itself a failure state.
                bool failedState = failed || IsFailureHealthState(healthState);
                // -1 means no backfill status exists yet, which keeps it distinct from a real zero
                // count for each backfill measure.
                int pending = -1;
                int inWindowTotal = -1, alreadySynced = -1, skippedUnresolvable = -1, notOnDisk = -1;
                lock (mBackfillStatusLock)
                {
                    if (mBackfillStatus != null)
                    {
                        pending = mBackfillStatus.PendingCount;
                        inWindowTotal = mBackfillStatus.InWindowTotal;
                        alreadySynced = mBackfillStatus.AlreadySynced;
                        skippedUnresolvable = mBackfillStatus.SkippedUnresolvable;
                        notOnDisk = mBackfillStatus.NotOnDisk;
                    }
                }
                // ReadMemoryMetrics supplies the base measurement dictionary. The connector's
                // values are added on top and overwrite any key with the same name.
                var metrics = App.ReadMemoryMetrics(null);
                metrics["pollMs"] = pollMs;
                // Unit-explicit aliases for the same cumulative pass-time (whole-pass for a terminal
                // beat, in-flight for a mid-pass beat — see the schema comments in IntakeHeartbeat):
                metrics["passMs"] = pollMs;
                // The same elapsed time in seconds: a pollMs of 2500 is reported as passAgeSeconds
                // 2.5.
                metrics["passAgeSeconds"] = pollMs / 1e3;
                metrics["files"] = mLastListingFiles;
                metrics["pending"] = pending;
                metrics["owed"] = OwedCount;
                metrics["owedMissingOnDisk"] = MissingOnDiskCount;
                metrics["owedEventsSuppressed"] = mOwedEventLimiter.Suppressed;
                metrics["inWindowTotal"] = inWindowTotal;
                metrics["alreadySynced"] = alreadySynced;
                metrics["skippedUnresolvable"] = skippedUnresolvable;
                metrics["notOnDisk"] = notOnDisk;
                // Cumulative counters that other code paths update are read with Volatile.Read, so
                // the beat sees a recent write rather than a cached value.
                metrics["probeErrorsSinceStart"] = Volatile.Read(ref mProbeErrorCount);
                metrics["ingested"] = Volatile.Read(ref mIngestedCount);
                metrics["parked"] = Volatile.Read(ref mParkedCount);
                metrics["noImageRow"] = Volatile.Read(ref mNoImageRowCount);
                metrics["cloudSkipped"] = Volatile.Read(ref mCloudSkipCount);
                metrics["rowMatchedIgnoringCase"] = Volatile.Read(ref mCaseBlindMatchCount);
                metrics["retryWaiting"] = RetryWaitingCount;
                // Per-window listing counters and then handoff counters are merged last, so their
                // keys win over any earlier key with the same name.
                foreach (var pair in telemetry.Listings.Snapshot())
                    metrics[pair.Key] = pair.Value;
                foreach (var pair in mHandoffMetrics.Snapshot())
                    metrics[pair.Key] = pair.Value;
                // The window start is the time of the previous reset, and the window end is this
                // beat's timestamp. Both are written as round-trip ISO 8601 UTC strings with
                // invariant culture.
                var properties = new Dictionary<string, string>
                {
                    { "route", "optos-local" },
                    { "connector", "optos-local" },
                    { "state", healthState ?? "" },
                    { "listingMode", mLastListingMode ?? "" },
                    { "database", mSelectedDatabaseFileName ?? "" },
                    { "discoverySetting", OptosLocalDiscoveryModes.Normalize(App.aOptosLocalDiscoveryMode) },
                    { "listingWindowStartUtc", new DateTimeOffset(telemetry.StartedUtcTicks, TimeSpan.Zero).ToString("O", CultureInfo.InvariantCulture) },
                    { "listingWindowEndUtc", new DateTimeOffset(nowTicks, TimeSpan.Zero).ToString("O", CultureInfo.InvariantCulture) },
                    { "failed", failedState ? bool.TrueString : bool.FalseString },
                    { "failureStage", lastFailureStage ?? "" },
                    { "pickProvisional", mDatabasePickProvisional ? bool.TrueString : bool.FalseString },
                    { "midPass", midPass ? bool.TrueString : bool.FalseString }
                };
                App.LogTelemetry("OptosLocalPoll", properties: properties, measurements: metrics);
                EmitTransferSnapshotIfRunning();
                // After the log and the transfer snapshot call, the listing and handoff counters
                // are cleared and the window restarts at this beat's time. Each beat therefore
                // reports only the activity since the previous beat.
                telemetry.Listings.Reset();
                mHandoffMetrics.Reset();
                telemetry.StartedUtcTicks = nowTicks;
            }
            catch { }
        }

        // ---- Database discovery ----
        private SecondaryListing BuildDatabaseListing(StorageFolder secondaryFolder, long databaseReadMs)
        {
            // seen dedupes secondary file names case-insensitively across manifest rows and folder
            // entries; the first occurrence of a name wins.
            var entries = new List<SecondaryEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string requestedMode = OptosLocalDiscoveryModes.Normalize(App.aOptosLocalDiscoveryMode);
            var files = new List<SecondaryEntry>();
            long folderListingMs = 0;
            // The policy is resolved from the normalized setting with downtime reconstruction off.
            // The decision is stored for LastDiscoveryDecision before any row is read.
            var decision = OptosLocalDiscoveryPolicy.Resolve(requestedMode,
                downtimeReconstructionActive: false);
            mLastDiscoveryDecision = decision;

            // Manifest rows from the database, when the resolved mode reads them. A capture time
            // without a kind is taken as local time; an unconvertible one leaves the stamp at zero.
            IReadOnlyList<VantageManifestEntry> manifestRows;
            // Database rows are read only when the decision asks for them and an adapter is open;
            // otherwise the listing starts from an empty manifest.
            if (decision.ReadDatabaseRows && mDatabaseAdapter != null)
                manifestRows = mDatabaseAdapter.ListSecondaryManifest();
            else
                manifestRows = new List<VantageManifestEntry>();
            foreach (var manifest in manifestRows)
            {
                // Null rows and rows with a blank file name are skipped. A repeated name keeps
                // only its first row.
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.SecondaryFileName))
                    continue;
                if (!seen.Add(manifest.SecondaryFileName))
                    continue;
                long created;
                try
                {
                    // Example: an Unspecified capture at 09:00 on a UTC+2 machine is treated as
                    // local time and stored as 07:00 UTC ticks. A value already marked Utc
                    // converts unchanged.
                    var captured = manifest.CapturedLocal.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(manifest.CapturedLocal, DateTimeKind.Local)
                        : manifest.CapturedLocal;
                    created = captured.ToUniversalTime().Ticks;
                }
                catch
                {
                    // A conversion failure stores 0 ticks instead of dropping the entry, so the
                    // file still appears in the listing.
                    created = 0;
                }
                // Manifest entries are marked HasStamp false; only the database capture time is
                // known for them, not a file stamp.
                entries.Add(new SecondaryEntry
                {
                    Name = manifest.SecondaryFileName,
                    HasStamp = false,
                    CreatedUtcTicks = created
                });
            }

            // A folder entry is appended only when no manifest row already supplied its name.
            foreach (var row in files)
            {
                if (seen.Add(row.Name)) entries.Add(row);
            }

            // Deterministic processing order: secondary file name, case-insensitive ordinal.
            entries.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));

            // ElapsedMs adds the caller's database read time to the folder listing time tracked
            // here.
            return new SecondaryListing
            {
                Entries = entries,
                Mode = decision.ListingMode,
                ElapsedMs = databaseReadMs + folderListingMs
            };
        }

        /// <summary>
        /// Snapshot of the recently seen file names (insertion order).
        /// </summary>
        private IReadOnlyList<string> CoverageSampleSnapshot()
        {
            // The copy is taken under the same lock RememberCoverageSample uses, so callers get a
            // stable read-only list that later additions do not change.
            lock (mCoverageSample)
                return mCoverageSample.ToList().AsReadOnly();
        }

        /// <summary>
        /// Remember the file names from one listing into the bounded sample: first-seen
        /// insertion order, deduplicated, capped at 25 entries (oldest evicted).
        /// </summary>
        private void RememberCoverageSample(IReadOnlyList<OptosLocalFileObservation> observations)
        {
            // Null or empty input returns without taking the lock.
            if (observations == null || observations.Count == 0) return;
            lock (mCoverageSample)
            {
                foreach (var observation in observations)
                {
                    if (observation == null || string.IsNullOrEmpty(observation.FileName)) continue;
                    // A name already present keeps its original position rather than moving to the
                    // end. The Contains check is a linear scan, bounded by the cap.
                    if (mCoverageSample.Contains(observation.FileName)) continue;
                    mCoverageSample.Add(observation.FileName);
                    // Trimming after each add keeps at most 25 names. The 26th distinct name
                    // evicts index 0, which is the oldest first-seen name.
                    if (mCoverageSample.Count > 25) mCoverageSample.RemoveAt(0);
                }
            }
        }

        private async Task<byte[]> ReadStableDatabaseBytesAsync(StorageFile file)
        {
            // Retry budget in milliseconds, measured from the first read attempt.
            const int ABruteLoopMs = 5;
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // A successful attempt returns the bytes at once.
                    return await ReadAllBytesAsync(file);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is reported and rethrown; it is never retried.
                    await ExceptionManager.ReportCancellationAsync("OptosLocalConnectorService.OptosLocalDatabaseRead");
                    throw;

                }
                catch (IOException)
                {
                    // IO and access errors are retried only while under the budget. Each retry
                    // first waits 150 ms, so a second failure is already past 5 ms. A locked file
                    // therefore gets at most one retry before OptosLocalMirrorTimeoutException is
                    // thrown.
                    if (sw.ElapsedMilliseconds >= ABruteLoopMs)
                        throw new LORVIDEX.Core.OptosLocal.OptosLocalMirrorTimeoutException(
                            $"An Optos database is not yet stably readable: {sw.ElapsedMilliseconds} ms after the bounded stability read began; local name={file.Name}.");
                }
                catch (UnauthorizedAccessException)
                {
                    if (sw.ElapsedMilliseconds >= ABruteLoopMs)
                        throw new LORVIDEX.Core.OptosLocal.OptosLocalMirrorTimeoutException(
                            $"An Optos database is not yet stably readable: {sw.ElapsedMilliseconds} ms after the bounded stability read began; local name={file.Name}.");
                }
                await Task.Delay(150);
            }
        }

        /// <summary>
        /// Immutable record that pairs the extracted image evidence with the name, byte size and
        /// uppercase SHA-256 hex of the buffer it was taken from. It ties the evidence to exactly
        /// those bytes.
        /// </summary>
        private readonly struct SecondaryImageProof
        {
            public SecondaryImageProof(
                LORVIDEX.Core.OptosLocal.VantageCompanionDiscovery.PdfImageEvidence evidence,
                string fileName,
                long sizeBytes,
                string shaHex)
            {
                Evidence = evidence;
                FileName = fileName;
                SizeBytes = sizeBytes;
                ShaHex = shaHex;
            }

            public LORVIDEX.Core.OptosLocal.VantageCompanionDiscovery.PdfImageEvidence Evidence { get; }

            public string FileName { get; }

            public long SizeBytes { get; }

            public string ShaHex { get; }
        }

        /// <summary>
        /// Result of ValidateDecodeAndHashAsync, read by CopyIntoPipelineAsync. That method may
        /// replace it with the snapshot StorageMgr binds for elected work, and from then on the
        /// retained path, stamp, size and hash drive the handoff.
        /// </summary>
        private sealed class ValidatedSecondarySnapshot
        {
            public ValidatedSecondarySnapshot(
                string path,
                long sizeBytes,
                string shaHex,
                string retentionPath,
                long retentionStamp,
                int decodePixelArea,
                bool decodeIsCmyk,
                bool isPhysicallyValid,
                SecondaryImageProof imageProof,
                FileScanEvidence physicalScanEvidence)
            {
                Path = path;
                SizeBytes = sizeBytes;
                ShaHex = shaHex;
                RetentionPath = retentionPath;
                RetentionStamp = retentionStamp;
                DecodePixelArea = decodePixelArea;
                DecodeIsCmyk = decodeIsCmyk;
                IsPhysicallyValid = isPhysicallyValid;
                ImageProof = imageProof;
                PhysicalScanEvidence = physicalScanEvidence;
            }

            public string Path { get; }

            public long SizeBytes { get; }

            public string ShaHex { get; }

            public string RetentionPath { get; }

            public long RetentionStamp { get; }

            public int DecodePixelArea { get; }

            public bool DecodeIsCmyk { get; }

            public bool IsPhysicallyValid { get; }

            public SecondaryImageProof ImageProof { get; }

            public FileScanEvidence PhysicalScanEvidence { get; }
        }

        /// <summary>
        /// Reads the file once and checks the bytes against the listing observation. It then hashes
        /// them, runs the physical PDF scan, and extracts and range-checks the sole embedded image.
        /// Finally it writes a verified copy under a random name and confirms the copy's hash.
        /// Every failed check throws, so a returned snapshot always has IsPhysicallyValid true.
        /// </summary>
        private async Task<ValidatedSecondarySnapshot> ValidateDecodeAndHashAsync(
            StorageFile file,
            OptosLocalFileObservation observation)
        {
            // The scanner and the verified copy both work from this temp-folder path, while the
            // hash comes from the bytes read through the StorageFile.
            string sourcePath = IStorage.tempFolderPath + file.Name;
            byte[] snapshot = await ReadStableDatabaseBytesAsync(file);
            // Two cases raise OptosLocalMirrorTimeoutException rather than InvalidDataException.
            // One is a byte count that differs from the observed size. The other is an observation
            // whose creation file time does not convert to its recorded UTC ticks.
            if (snapshot.LongLength != observation.SizeBytes
                || DateTimeOffset.FromFileTime(observation.CreationFileTime).UtcTicks != observation.CreatedUtcTicks)
                throw new LORVIDEX.Core.OptosLocal.OptosLocalMirrorTimeoutException(
                    $"The companion bytes changed during the single-buffer validation, clone, and decode snapshot; local name={file.Name}.");

            // The decode limiter is held across hashing, scanning, extraction and copying, and is
            // disposed on every exit, including throws.
            using (var limiter = VantageCompanionDiscovery.BeginImageDecode())
            {
                byte[] buffer = snapshot;
                // Uppercase hex SHA-256 of the snapshot. It becomes the identity compared against
                // the retained copy's accepted content hash and carried through the handoff.
                string shaHex = Convert.ToHexString(SHA256.HashData(buffer)).ToUpperInvariant();

                var scanEvidence = FreshPdfScanner.ClassifyFile(
                    sourcePath,
                    MaxAllowedFileSize);
                // The scanner must accept the file, find it physically valid and establish an
                // access key; any one failing rejects the file as invalid data.
                if (scanEvidence.Outcome != FreshPdfScanner.AcceptedOutcome
                    || !scanEvidence.IsPhysicallyValid
                    || !scanEvidence.HasAccessKey)
                    throw new InvalidDataException(
                        "A destination-owned fresh PDF failed full physical validation, or its key-bearing exact candidate could not be established.");

                if (buffer.LongLength != observation.SizeBytes)
                    throw new LORVIDEX.Core.OptosLocal.OptosLocalMirrorTimeoutException(
                        $"The validated companion snapshot changed before its paired fresh-PDF proof at the shared working destination; local name={file.Name}.");

                var imageProof = VantageCompanionDiscovery.ExtractSoleDirectOpaqueImageProof(buffer);
                var imageEvidence = imageProof.Evidence;
                // The decoded pixel area must lie within the minimum and maximum bounds,
                // inclusive; an image at exactly either bound passes.
                if (imageEvidence.DecodedPixelArea < VantageCompanionDiscovery.AMinSecondaryDecodedArea
                    || imageEvidence.DecodedPixelArea > VantageCompanionDiscovery.AMaxSecondaryDecodedPixels)
                    throw new InvalidDataException(
                        "The strictly extracted companion image is outside the reviewed decoded-pixel range.");

                byte[] retentionBuffer = new byte[buffer.Length];
                System.Buffer.BlockCopy(buffer, 0, retentionBuffer, 0, buffer.Length);

                // The GUID in N format gives 32 hex digits, so the retained name looks like <32
                // hex>_-optoslocal-_.pdf, since FileType includes the leading dot.
                string retentionRandom = Guid.NewGuid().ToString("N");
                string retentionFileName = retentionRandom + "_-optoslocal-_" + file.FileType;
                string retentionPath = Path.Combine(IStorage.tempFolderPath, retentionFileName);
                var acceptedPdf = FreshPdfScanner.WriteVerifiedCopy(
                    sourcePath,
                    retentionPath);
                // The retained copy is used only if the scanner's accepted content hash equals the
                // snapshot hash under ordinal string equality.
                if (acceptedPdf.Evidence.AcceptedContentSha256 != shaHex)
                    throw new InvalidDataException(
                        "The destination-owned retained PDF did not match the validated source snapshot.");
                // The stamp is computed after the copy is written, from the retained file name
                // rather than the source.
                long retentionStamp = ComputeWriteUtcFileTimeStamp(retentionFileName);
                return new ValidatedSecondarySnapshot(
                    sourcePath,
                    buffer.LongLength,
                    shaHex,
                    retentionPath,
                    retentionStamp,
                    imageEvidence.DecodedPixelArea,
                    imageEvidence.IsCmyk,
                    true,
                    new SecondaryImageProof(
                        imageEvidence,
                        file.Name,
                        buffer.LongLength,
                        shaHex),
                    acceptedPdf.Evidence);
            }
        }

        /// <summary>
        /// Stay-ahead intake: hand the validated Optos PDF copy from the working store to the
        /// pipeline and queue it.
        /// </summary>
        private async Task<bool> CopyIntoPipelineAsync(
            StorageFile sourceFile,
            StorageFolder secondaryFolder,
            ValidatedSecondarySnapshot snapshot,
            bool isRevision,
            int generation,
            bool bypassCloudGate = false)
        {
            // Every call counts as an attempt, including calls that leave at the cloud gate.
            mHandoffMetrics.RecordAttempt();
            // A null lease is counted as a cloud skip; statuses refresh and false is returned
            // before any ownership wait or storage work.
            var guard = CloudIntakeGateLease.TryBegin();
            if (guard == null)
            {
                mCloudSkipCount++;
                mHandoffMetrics.RecordCloudSkipped();
                await RefreshStatusesAsync();
                return false;
            }

            // The lease is disposed on every exit path below, including exceptions.
            using (guard)
            {
                string sourcePath = snapshot.Path;
                bool mcOwnsNow = await WaitForMCToCompleteAsync();

                // Storage ownership can return while delete cleanup is still publishing its ledger outside
                // storage scope; re-attest current supersession before the handoff can consume retained work.
                if (!IsRunActive(generation) || SupersedenceGate.IsSuppressed(ConnectorId.IntelligentPix))
                {
                    mHandoffMetrics.RecordSuperseded();
                    return false;
                }

                // Even with ownership back, the handoff is skipped unless the round trip is Ready,
                // no crashed uploads exist and stale uploads are quiescent. These checks
                // short-circuit, so the awaited quiescence check runs only when the others pass.
                if (!mcOwnsNow || mRoundTripState != RoundTripState.Ready
                    || StorageMgr.Instance.HasCrashedUploads
                    || !await IsLocalStaleUploadQuiescentAsync())
                {
                    mCloudSkipCount++;
                    mHandoffMetrics.RecordCloudSkipped();
                    await RefreshStatusesAsync();
                    return false;
                }
                string electedOriginalName = null;
                // When StorageMgr can produce new work, it elects an original name. A non-blank
                // election rebinds the snapshot to StorageMgr's work source, keyed by the retained
                // file name, stamp, size and hash, and sourcePath follows the new snapshot.
                if (StorageMgr.Instance.CanProduceIntelligentPixWork)
                {
                    electedOriginalName = StorageMgr.Instance.ElectNextIntelligentPixOriginalName();
                    if (!string.IsNullOrWhiteSpace(electedOriginalName))
                    {
                        snapshot = StorageMgr.Instance.BindIntelligentPixWorkSource(
                            electedOriginalName,
                            Path.GetFileName(snapshot.RetentionPath),
                            snapshot.RetentionStamp,
                            snapshot.SizeBytes,
                            snapshot.ShaHex);
                        sourcePath = snapshot.Path;
                    }
                }

                // With no election, any stored PDF whose CloudSet is false stops the handoff with
                // an exception rather than a false return.
                if (string.IsNullOrWhiteSpace(electedOriginalName)
                    && StorageMgr.Instance.GetAllPdfs().Any(document => !document.CloudSet))
                    throw new InvalidOperationException(
                        "Optos work could not be accepted over an unresolved retained or signing backlog.");
                // The retained copy is verified again against the snapshot's size and hash, and
                // the verified path is the one that is opened.
                var workingEvidence = await VerifyArtifactEvidenceAsync(
                    snapshot.RetentionPath,
                    snapshot.SizeBytes,
                    snapshot.ShaHex,
                    "the candidate-validated working store copy");
                var retentionFile = await StorageFile.GetFileFromPathAsync(workingEvidence.Path);

                bool accepted;
                // There are two commit routes. With work production available, the working copy
                // and the handoff source are both verified and committed together as one
                // WorkProof. Otherwise the working copy alone is committed as a reserved adoption.
                if (StorageMgr.Instance.CanProduceIntelligentPixWork)
                {
                    var workEvidence = await VerifyArtifactEvidenceAsync(
                        snapshot.Path,
                        snapshot.SizeBytes,
                        snapshot.ShaHex,
                        "the handoff source");
                    var acceptProof = new WorkProof(
                        VerifiedFileEvidence.From(workingEvidence),
                        VerifiedFileEvidence.From(workEvidence),
                        isRevision,
                        false,
                        ElectedOriginalName: electedOriginalName);
                    accepted = StorageMgr.Instance.TryCommitIntelligentPixWorkFromProofedWorking(acceptProof);
                }
                else
                {
                    accepted = StorageMgr.Instance.TryCommitIntelligentPixReservedAdoptionFromProofedWorking(
                        workingEvidence.Path,
                        workingEvidence.FileName,
                        workingEvidence.FileSizeBytes,
                        electedOriginalName,
                        isRevision,
                        workingEvidence.Sha256);
                }

                if (accepted)
                {
                    // On acceptance the source path is remembered, temp-folder cleanup is
                    // triggered, and statuses refresh before true is returned.
                    RememberAcceptedOriginalWork(sourcePath);
                    StorageMgr.Instance.CleandirTrigger(IStorage.tempFolderPath, false);
                    await RefreshStatusesAsync();
                    return true;
                }
                // On rejection the retained copy is preserved before statuses refresh and false is
                // returned.
                await PreserveRejectedCopyAsync(retentionFile);
                await RefreshStatusesAsync();
                return false;
            }
        }

        /// <summary>
        /// Any identity that is not a VantageResolvedIdentity, null included, sets parked true and
        /// returns the parked extracted data built from the file name.
        /// </summary>
        private static Dictionary<string, string> BuildExtractedData(string sourceFileName, LORVIDEX.Core.OptosLocal.VantageIdentityResult identity, out bool parked)
        {
            var resolved = identity as LORVIDEX.Core.OptosLocal.VantageResolvedIdentity;
            parked = resolved == null;
            if (resolved == null)
                return LORVIDEX.Core.OptosLocal.VantageIdentityResult.BuildParkedExtractedData(sourceFileName);

            var data = resolved.ToExtractedData();

            // Map the resolved sex onto the pipeline's gender key: M is true, F is false.
            if (data.TryGetValue("sex", out var sex))
            {
                // Matching ignores case, so m and f map too. Any other value leaves gender unset
                // while sex stays in the map.
                if (string.Equals(sex, "M", StringComparison.OrdinalIgnoreCase))
                    data["gender"] = bool.TrueString;
                else if (string.Equals(sex, "F", StringComparison.OrdinalIgnoreCase))
                    data["gender"] = bool.FalseString;
            }

            return data;
        }

        private static bool OwnershipMatchesCurrentScope(LocalQueueOwnershipStamp expected)
        {
            // True only when a stamp is given, the current ownership snapshot succeeds, and both
            // tenant and location match. A null stamp or a failed snapshot returns false.
            return expected != null
                && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var current)
                && current.TenantId == expected.TenantId
                && current.LocationId == expected.LocationId;
        }

        /// <summary>
        /// Builds the name from the source name and a new GUID alone and returns a completed task.
        /// For example, scan.pdf becomes scan_&lt;32 hex&gt;_-optoslocal-_.pdf.
        /// </summary>
        private static Task<string> ChooseAvailableWorkingNameAsync(StorageFile sourceFile)
        {
            string random = Guid.NewGuid().ToString("N"),
            fileName = Path.GetFileNameWithoutExtension(sourceFile.Name) + "_" + random + "_-optoslocal-_" + sourceFile.FileType;

            return Task.FromResult(fileName);
        }

        private async Task EnsureLedgerLoadedAsync()
        {
            // Loads once per instance. mLedgerLoaded is set only at the end of a full load, so a
            // missing folder, a missing file or a swallowed exception leaves it false, and the
            // next call tries again.
            if (mLedgerLoaded) return;
            try
            {
                // The load runs inside mFileLoadContext.Guarded under a label. Errors that escape
                // it are swallowed by the outer catch.
                await mFileLoadContext.Guarded("SECONDARY-53 durable Optos ledger load", async () =>
                {
                    StorageFolder folder;
                    try
                    {
                        folder = await GetLocalFolderAsync();
                    }
                    catch (FileNotFoundException) { return; }
                    var file = await folder.TryGetItemAsync(LedgerFileName) as StorageFile;
                    if (file == null) return;
                    var loaded = await FileIO.ReadTextAsync(file);
                    TryDeserializeLedger(loaded, out var seen);
                    // The in-memory fingerprint set is replaced with the file's contents rather
                    // than merged into it.
                    mSeenFingerprints.Clear();
                    foreach (var snapshot in seen) mSeenFingerprints.Add(snapshot);
                    // Load persisted park-family raw paths so a retry can distinguish retry-safe
                    // losses from the case where the original PDF was already consumed, across restarts.
                    TryDeserializeLedgerExtras(loaded, out var pathHashes);
                    if (pathHashes != null)
                        foreach (var entry in pathHashes)
                            mLedgerRawPathByFamilyHash[entry.Key] = entry.Value;
                    // Fingerprints are then added from the current owner file names. SHA-256 proof
                    // owners add a SHA-256 fingerprint. Otherwise, a legacy lease owner that
                    // decodes and builds a proof adds a legacy fingerprint. Owners matching
                    // neither form are ignored.
                    foreach (var owner in mFingerprintOwnerFileNames)
                    {
                        string fileName;
                        long stamp;
                        string sha;
                        ulong size;
                        if (FileProofIdentity.IsSha256FingerprintProof(owner)
                            && FileProofIdentity.TryDecodeSha256FingerprintProof(
                                owner, out fileName, out stamp, out sha, out size))
                        {
                            mSeenFingerprints.Add(FileProofIdentity.MakeSha256Fingerprint(fileName, sha, stamp, size));
                            continue;
                        }
                        if (FileProofIdentity.TryDecodeLegacyFileLeaseOwner(
                                owner, out fileName, out stamp)
                            && FileProofIdentity.TryBuild(fileName, stamp, out var legacyProof))
                            mSeenFingerprints.Add(FileProofIdentity.MakeLegacyFingerprint(fileName, legacyProof.Stamp));
                    }
                    mLedgerLoaded = true;
                });
            }
            catch { }
        }

        /// <summary>
        /// Unlike the ledger, there is no loaded flag, so each call rereads the file. Cutoff and
        /// baseline are replaced together only when the file parses for the current store path; any
        /// failure keeps the current values.
        /// </summary>
        private async Task EnsureBaselineLoadedAsync()
        {
            try
            {
                StorageFolder folder;
                try
                {
                    folder = await GetLocalFolderAsync();
                }
                catch (FileNotFoundException)
                {
                    return;
                }

                var file = await folder.TryGetItemAsync(BaselineFileName) as StorageFile;
                if (file == null)
                    return;

                var serialized = await FileIO.ReadTextAsync(file);
                // A baseline written for a different store path fails the header hash check and is
                // ignored.
                if (TryDeserializeBaseline(serialized, StorePath, out var baseline, out var cutoff))
                {
                    mBaselineCutoffUtcTicks = cutoff;
                    mIngestBaseline = baseline;
                }
            }
            catch
            {
            }
        }

        private Task PersistBaselineAsync() => TimedAsync("persist", PersistBaselineUntimedAsync);

        /// <summary>
        /// The baseline is serialized first, then the whole file is replaced. A missing local
        /// folder skips the write silently, while other write errors reach the caller.
        /// </summary>
        private async Task PersistBaselineUntimedAsync()
        {
            string serialized = SerializeBaseline(StorePath, mBaselineCutoffUtcTicks, mIngestBaseline);
            StorageFolder folder;
            try
            {
                folder = await GetLocalFolderAsync();
            }
            catch (FileNotFoundException)
            {
                return;
            }

            var file = await folder.CreateFileAsync(BaselineFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, serialized);
        }

        private async Task EnsureHandoffReservationsLoadedAsync()
        {
            // The finally in the lambda marks the journal loaded even when reading or parsing
            // fails. An unreadable journal is therefore tried once per instance and then left
            // alone.
            if (mHandoffReservationsLoaded) return;
            await TimedAsync("journal", async () =>
            {
            try
            {
                StorageFolder folder;
                try { folder = await GetLocalFolderAsync(); }
                catch (FileNotFoundException) { return; }
                if (await folder.TryGetItemAsync(HandoffJournalFileName) is not StorageFile file)
                    return;
                string serialized = await FileIO.ReadTextAsync(file);
                // A journal that fails to parse is skipped as a whole, because a single bad line
                // makes the parser return false.
                if (!TryDeserializeHandoffReservations(serialized, out var loaded) || loaded == null)
                    return;
                // Only reservations accepted by IsLiveHandoffReservation are merged into the
                // in-memory map, overwriting any entry with the same key.
                foreach (var item in loaded.Where(IsLiveHandoffReservation))
                    mDurableHandoffReservations[item.Key] = item.Value;
            }
            catch { }
            finally { mHandoffReservationsLoaded = true; }
            });
        }

        private async Task RemoveHandoffReservationAsync(string workingDisplayName)
        {
            await TimedAsync("journal", async () =>
            {
            // The journal is rewritten only when a reservation was actually removed.
            if (!mDurableHandoffReservations.Remove(workingDisplayName))
                return;
            await PersistHandoffReservationsAsync();
            });
        }

        private Task PersistHandoffReservationsAsync() => TimedAsync("journal", PersistHandoffReservationsUntimedAsync);

        private async Task PersistHandoffReservationsUntimedAsync()
        {
            StorageFolder folder = await GetLocalFolderAsync();
            // An empty map deletes the journal rather than writing a header-only file; otherwise
            // the file is replaced in full. A missing local folder is not caught here, unlike the
            // baseline and ledger writes.
            if (mDurableHandoffReservations.Count == 0)
            {
                if (await folder.TryGetItemAsync(HandoffJournalFileName) is IStorageItem existing)
                    await existing.DeleteAsync(StorageDeleteOption.PermanentDelete);
                return;
            }
            var file = await folder.CreateFileAsync(HandoffJournalFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, SerializeHandoffReservations(mDurableHandoffReservations));
        }

        private static string SerializeHandoffReservations(IDictionary<string, DurableHandoffReservation> reservations)
        {
            // The header is OPTOS_HANDOFFS, a tab and version 1. Each reservation follows on one
            // line, sorted case-insensitively by working name. A line holds six tab-separated
            // fields: the Base64 UTF-8 working name, the Base64 original name, the tenant integer,
            // the location GUID in D format, the store fingerprint as stored, and the encoded
            // extracted data.
            var sb = new StringBuilder();
            sb.Append("OPTOS_HANDOFFS\t1\n");
            foreach (var item in reservations.Values.OrderBy(value => value.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(item.WorkingDisplayName))).Append('\t')
                .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(item.OriginalFileName))).Append('\t')
                .Append(item.TenantId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(item.LocationId.ToString("D")).Append('\t')
                .Append(item.StoreFingerprintSha256).Append('\t')
                .Append(SerializeExtractedData(item.ExtractedData)).Append('\n');
            }
            return sb.ToString();
        }

        private static bool TryDeserializeHandoffReservations(string serialized, out Dictionary<string, DurableHandoffReservation> reservations)
        {
            reservations = null;
            if (serialized == null) return false;
            // Splitting on \n and trimming \r from each line accepts both LF and CRLF files. Blank
            // lines are skipped.
            var lines = serialized.Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), "OPTOS_HANDOFFS\t1", StringComparison.Ordinal))
                return false;
            var map = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                var fields = line.Split('\t');
                // Base64 never contains a tab, so a valid line always splits into exactly six
                // fields.
                if (fields.Length != 6) return false;
                string workingName, originalName;
                try
                {
                    workingName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0]));
                    originalName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]));
                }
                catch { return false; }
                // A line fails, and with it the whole journal, on any of these: a blank name, a
                // tenant that is not a positive plain integer (NumberStyles.None rejects +5 and
                // spaces), an invalid or empty GUID, a fingerprint not 64 characters long,
                // unreadable extracted data, or a working name repeated case-insensitively.
                if (string.IsNullOrWhiteSpace(workingName) || string.IsNullOrWhiteSpace(originalName)
                    || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var tenant)
                    || tenant <= 0 || !Guid.TryParse(fields[3], out var location) || location == Guid.Empty
                    || fields[4].Length != 64 || !TryDeserializeExtractedData(fields[5], out var ext)
                    || map.ContainsKey(workingName)) return false;
                map.Add(workingName, new DurableHandoffReservation(workingName, originalName, tenant, location, fields[4], ext));
            }
            reservations = map;
            return true;
        }

        private static string SerializeExtractedData(IDictionary<string, string> extractedData)
        {
            // Pairs are sorted by key ordinally and written as base64(key):base64(value), joined
            // by commas. Base64 has no commas or colons, so the split on read is unambiguous. A
            // null value becomes an empty string. Example: {a: b} becomes YQ==:Yg==.
            return string.Join(",", extractedData.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Key)) + ":" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value ?? string.Empty))));
        }

        private static bool TryDeserializeExtractedData(string serialized, out Dictionary<string, string> extractedData)
        {
            extractedData = null;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Blank input and an empty result both return false, so every loaded reservation
            // carries at least one key.
            if (string.IsNullOrWhiteSpace(serialized)) return false;
            foreach (var entry in serialized.Split(','))
            {
                // Each entry must be exactly key:value. Keys are case-sensitive, and a blank or
                // repeated key rejects the whole string; empty values are allowed.
                var parts = entry.Split(':');
                if (parts.Length != 2) return false;
                try
                {
                    string key = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                    string value = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                    if (string.IsNullOrWhiteSpace(key) || map.ContainsKey(key)) return false;
                    map.Add(key, value);
                }
                catch { return false; }
            }
            extractedData = map;
            return map.Count > 0;
        }

        private static string SerializeBaseline(
            string storePath,
            long cutoffUtcTicks,
            IDictionary<string, BaselineFileStamp> baseline)
        {
            // The header holds OPTOS_BASELINE, version 2, a hash of the store path and the cutoff
            // ticks, tab-separated. Each following line holds a Base64 file name, its size and its
            // last-write ticks, sorted case-insensitively by name.
            var builder = new StringBuilder();
            builder.Append("OPTOS_BASELINE")
                .Append('\t').Append("2")
                .Append('\t').Append(HashDiagnosticText(storePath))
                .Append('\t').Append(cutoffUtcTicks.ToString(CultureInfo.InvariantCulture))
                .Append('\n');
            foreach (var pair in baseline.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Key)))
                    .Append('\t').Append(pair.Value.SizeBytes.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(pair.Value.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture))
                    .Append('\n');
            }
            return builder.ToString();
        }

        private static bool TryDeserializeBaseline(
            string serialized,
            string storePath,
            out Dictionary<string, BaselineFileStamp> baseline,
            out long cutoffUtcTicks)
        {
            baseline = null; cutoffUtcTicks = 0;
            if (serialized == null) return false;
            var lines = serialized.Split('\n');
            var header = lines.Length == 0 ? new string[0] : lines[0].TrimEnd('\r').Split('\t');
            // The header must have four fields: the exact tag, version 2, the hash of the store
            // path being loaded, and a positive unsigned cutoff. Anything else returns false with
            // a null baseline.
            if (header.Length != 4
                || !string.Equals(header[0], "OPTOS_BASELINE", StringComparison.Ordinal)
                || !string.Equals(header[1], "2", StringComparison.Ordinal)
                || !string.Equals(header[2], HashDiagnosticText(storePath), StringComparison.Ordinal)
                || !long.TryParse(header[3], NumberStyles.None, CultureInfo.InvariantCulture, out cutoffUtcTicks)
                || cutoffUtcTicks <= 0)
                return false;

            var map = new Dictionary<string, BaselineFileStamp>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                var fields = line.Split('\t');
                if (fields.Length != 3) return false;
                string fileName;
                long size, stamp;
                try { fileName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0])); }
                catch { return false; }
                // Size and stamp may be negative only down to -1, and only together. A pair of -1
                // and -1 is accepted, while size -1 with stamp 500 fails. A duplicate name under
                // case-insensitive comparison also rejects the whole file.
                if (string.IsNullOrWhiteSpace(fileName)
                    || !long.TryParse(fields[1], NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out size)
                    || !long.TryParse(fields[2], NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out stamp)
                    || size < -1 || stamp < -1
                    || (size < 0) != (stamp < 0) || map.ContainsKey(fileName))
                    return false;
                map.Add(fileName, new BaselineFileStamp(size, stamp));
            }
            baseline = map;
            return true;
        }

        private Task PersistLedgerAsync() => TimedAsync("persist", PersistLedgerUntimedAsync);

        /// <summary>
        /// The fingerprint set is serialized before the folder is resolved. As with the baseline, a
        /// missing local folder skips the write, and otherwise the ledger file is replaced in full.
        /// </summary>
        private async Task PersistLedgerUntimedAsync()
        {
            string serialized = SerializeLedger(mSeenFingerprints);
            StorageFolder folder;
            try
            {
                folder = await GetLocalFolderAsync();
            }
            catch (FileNotFoundException)
            {
                return;
            }
            var file = await folder.CreateFileAsync(LedgerFileName, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(file, serialized);
        }
    }
}
