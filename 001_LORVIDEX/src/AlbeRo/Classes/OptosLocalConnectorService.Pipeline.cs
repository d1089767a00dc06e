using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;
using LocalQueueOwnershipStamp = LORVIDEX.Core.Queueing.LocalQueueOwnershipStamp;

namespace AlbeRo.Classes
{
    // Pipeline members of the Optos local connector the other pieces share: the poll timing and heartbeat, the
    // database listing, the coverage sample, the stable database read, the identity hand-off data and the journal
    // and baseline formats. They are the source/App piece's own members; that piece is left out of the build
    // because its validation, hand-off and persistence members belong to another product's pipeline.
    public sealed partial class OptosLocalConnectorService
    {
        public OptosLocalDiscoveryDecision LastDiscoveryDecision => mLastDiscoveryDecision;

        private async Task TimedAsync(string step, Func<Task> work)
        {
            var sw = Stopwatch.StartNew();
            try { await work(); }
            finally { App.LogPerformance($"OptosLocalPoll.{step}", sw.ElapsedMilliseconds, new Dictionary<string, string> { { "connector", "optos-local" } }); }
        }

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
            lock (telemetry)
            {
                ReportPollTelemetryCore(pollMs, failed, generation, telemetry, midPass);
            }
        }

        private void ReportPollTelemetryCore(long pollMs, bool failed, int generation, PollTelemetryWindow telemetry, bool midPass)
        {
            if (!IsRunActive(generation)) return;
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (midPass)
            {
                if (nowTicks - telemetry.LastMidPassReportUtcTicks < MidPassHeartbeatInterval.Ticks) return;
                telemetry.LastMidPassReportUtcTicks = nowTicks;
            }
            else if (!IntakeHeartbeat.TryBegin(ref telemetry.LastReportUtcTicks, nowTicks)) return;
            try
            {
                string healthState;
                string lastFailureStage;
                lock (mStateLock)
                {
                    healthState = mCurrentHealthState;
                    lastFailureStage = mLastFailureStage;
                }
                bool failedState = failed || IsFailureHealthState(healthState);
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
                var metrics = App.ReadMemoryMetrics(null);
                metrics["pollMs"] = pollMs;
                // Unit-explicit aliases for the same cumulative pass-time (whole-pass for a terminal
                // beat, in-flight for a mid-pass beat — see the schema comments in IntakeHeartbeat):
                metrics["passMs"] = pollMs;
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
                metrics["probeErrorsSinceStart"] = Volatile.Read(ref mProbeErrorCount);
                metrics["ingested"] = Volatile.Read(ref mIngestedCount);
                metrics["parked"] = Volatile.Read(ref mParkedCount);
                metrics["noImageRow"] = Volatile.Read(ref mNoImageRowCount);
                metrics["cloudSkipped"] = Volatile.Read(ref mCloudSkipCount);
                metrics["rowMatchedIgnoringCase"] = Volatile.Read(ref mCaseBlindMatchCount);
                metrics["retryWaiting"] = RetryWaitingCount;
                foreach (var pair in telemetry.Listings.Snapshot())
                    metrics[pair.Key] = pair.Value;
                foreach (var pair in mHandoffMetrics.Snapshot())
                    metrics[pair.Key] = pair.Value;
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
                telemetry.Listings.Reset();
                mHandoffMetrics.Reset();
                telemetry.StartedUtcTicks = nowTicks;
            }
            catch { }
        }

        // ---- Database discovery ----
        private SecondaryListing BuildDatabaseListing(StorageFolder secondaryFolder, long databaseReadMs)
        {
            var entries = new List<SecondaryEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string requestedMode = OptosLocalDiscoveryModes.Normalize(App.aOptosLocalDiscoveryMode);
            var files = new List<SecondaryEntry>();
            long folderListingMs = 0;
            var decision = OptosLocalDiscoveryPolicy.Resolve(requestedMode, false);
            mLastDiscoveryDecision = decision;

            // Manifest rows from the database, when the resolved mode reads them. A capture time
            // without a kind is taken as local time; an unconvertible one leaves the stamp at zero.
            IReadOnlyList<VantageManifestEntry> manifestRows;
            if (decision.ReadDatabaseRows && mDatabaseAdapter != null)
                manifestRows = mDatabaseAdapter.ListSecondaryManifest();
            else
                manifestRows = new List<VantageManifestEntry>();
            foreach (var manifest in manifestRows)
            {
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.SecondaryFileName))
                    continue;
                if (!seen.Add(manifest.SecondaryFileName))
                    continue;
                long created;
                try
                {
                    var captured = manifest.CapturedLocal.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(manifest.CapturedLocal, DateTimeKind.Local)
                        : manifest.CapturedLocal;
                    created = captured.ToUniversalTime().Ticks;
                }
                catch
                {
                    created = 0;
                }
                entries.Add(new SecondaryEntry
                {
                    Name = manifest.SecondaryFileName,
                    HasStamp = false,
                    CreatedUtcTicks = created
                });
            }

            foreach (var row in files)
            {
                if (seen.Add(row.Name)) entries.Add(row);
            }

            // Deterministic processing order: secondary file name, case-insensitive ordinal.
            entries.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));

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
            lock (mCoverageSample)
                return mCoverageSample.ToList().AsReadOnly();
        }

        /// <summary>
        /// Remember the file names from one listing into the bounded sample: first-seen
        /// insertion order, deduplicated, capped at 25 entries (oldest evicted).
        /// </summary>
        private void RememberCoverageSample(IReadOnlyList<OptosLocalFileObservation> observations)
        {
            if (observations == null || observations.Count == 0) return;
            lock (mCoverageSample)
            {
                foreach (var observation in observations)
                {
                    if (observation == null || string.IsNullOrEmpty(observation.FileName)) continue;
                    if (mCoverageSample.Contains(observation.FileName)) continue;
                    mCoverageSample.Add(observation.FileName);
                    if (mCoverageSample.Count > 25) mCoverageSample.RemoveAt(0);
                }
            }
        }


        /// <summary>
        /// Reads a database file in full once it reads steadily: a sharing or access failure (Optos is writing it)
        /// is read again every 150 ms, and after five seconds the read gives up.
        /// </summary>
        private async Task<byte[]> ReadStableDatabaseBytesAsync(StorageFile file)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (Stream stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
                    using (var copy = new MemoryStream())
                    {
                        await stream.CopyToAsync(copy).ConfigureAwait(false);
                        return copy.ToArray();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (sw.ElapsedMilliseconds >= 5000)
                        throw new OptosLocalMirrorTimeoutException(
                            "An Optos database is not yet stably readable: " + sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                            + " ms after the bounded stability read began; local name=" + file.Name + ".", ex);
                }
                await Task.Delay(150).ConfigureAwait(false);
            }
        }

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
                if (string.Equals(sex, "M", StringComparison.OrdinalIgnoreCase))
                    data["gender"] = bool.TrueString;
                else if (string.Equals(sex, "F", StringComparison.OrdinalIgnoreCase))
                    data["gender"] = bool.FalseString;
            }

            return data;
        }

        private static bool OwnershipMatchesCurrentScope(LocalQueueOwnershipStamp expected)
        {
            return expected != null
                && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out var current)
                && current.TenantId == expected.TenantId
                && current.LocationId == expected.LocationId;
        }

        private static Task<string> ChooseAvailableWorkingNameAsync(StorageFile sourceFile)
        {
            string random = Guid.NewGuid().ToString("N"),
            fileName = Path.GetFileNameWithoutExtension(sourceFile.Name) + "_" + random + "_-optoslocal-_" + sourceFile.FileType;

            return Task.FromResult(fileName);
        }

        private static string SerializeHandoffReservations(IDictionary<string, DurableHandoffReservation> reservations)
        {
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
            var lines = serialized.Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), "OPTOS_HANDOFFS\t1", StringComparison.Ordinal))
                return false;
            var map = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) continue;
                var fields = line.Split('\t');
                if (fields.Length != 6) return false;
                string workingName, originalName;
                try
                {
                    workingName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[0]));
                    originalName = Encoding.UTF8.GetString(Convert.FromBase64String(fields[1]));
                }
                catch { return false; }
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
            return string.Join(",", extractedData.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair =>
                Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Key)) + ":" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value ?? string.Empty))));
        }

        private static bool TryDeserializeExtractedData(string serialized, out Dictionary<string, string> extractedData)
        {
            extractedData = null;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(serialized)) return false;
            foreach (var entry in serialized.Split(','))
            {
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

        // The live observations of the secondary files (carried over from the modules/OptosTool piece, which is left
        // out of the build): baseline and ledgered files are refreshed a few at a time, the rest are stamped and
        // compared with the baseline.
        private async Task<List<OptosLocalFileObservation>> CollectLiveObservationsAsync(
            IReadOnlyList<SecondaryEntry> secondaryFiles,
            int generation,
            StorageFolder secondaryFolder)
        {
            var baselineFiles = secondaryFiles
                .Where(file => mInitialUnledgeredBaseline.ContainsKey(file.Name))
                .ToList();
            var baselineRefreshNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var baselineRefreshCount = Math.Min(25, baselineFiles.Count);
            for (var offset = 0; offset < baselineRefreshCount; offset++)
            {
                var index = (mBaselineRefreshCursor + offset) % baselineFiles.Count;
                baselineRefreshNames.Add(baselineFiles[index].Name);
            }
            if (baselineFiles.Count > 0)
                mBaselineRefreshCursor = (mBaselineRefreshCursor + baselineRefreshCount) % baselineFiles.Count;

            var discoveryFiles = secondaryFiles
                .Where(file => !mInitialUnledgeredBaseline.ContainsKey(file.Name)
                    || baselineRefreshNames.Contains(file.Name))
                .ToList();
            var activeNames = new HashSet<string>(
                discoveryFiles.Select(file => file.Name),
                StringComparer.OrdinalIgnoreCase);
            foreach (var cachedName in mLiveObservationCache.Keys.Where(name => !activeNames.Contains(name)).ToList())
                mLiveObservationCache.Remove(cachedName);

            var ledgeredFiles = discoveryFiles
                .Where(file => mLedger.TryGet(file.Name, out _))
                .ToList();
            var ledgeredRefreshNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ledgeredRefreshCount = Math.Min(25, ledgeredFiles.Count);
            for (var offset = 0; offset < ledgeredRefreshCount; offset++)
            {
                var index = (mLedgeredRefreshCursor + offset) % ledgeredFiles.Count;
                ledgeredRefreshNames.Add(ledgeredFiles[index].Name);
            }
            if (ledgeredFiles.Count > 0)
                mLedgeredRefreshCursor = (mLedgeredRefreshCursor + ledgeredRefreshCount) % ledgeredFiles.Count;

            foreach (var file in discoveryFiles)
            {
                if (!IsRunActive(generation))
                    return new List<OptosLocalFileObservation>();

                var hasLedgerRow = mLedger.TryGet(file.Name, out var ledgeredRow);
                var hasCachedObservation = mLiveObservationCache.TryGetValue(file.Name, out var cachedObservation);
                if (!hasCachedObservation && hasLedgerRow)
                {
                    cachedObservation = new OptosLocalFileObservation
                    {
                        FileName = file.Name,
                        SizeBytes = ledgeredRow.SizeBytes,
                        LastWriteUtcTicks = ledgeredRow.LastWriteUtcTicks
                    };
                    mLiveObservationCache[file.Name] = cachedObservation;
                    hasCachedObservation = true;
                }

                if (hasCachedObservation && hasLedgerRow && !ledgeredRefreshNames.Contains(file.Name))
                    continue;

                var now = DateTimeOffset.UtcNow.UtcDateTime;
                var ticks = now.Ticks;
                var shouldProbeMissing = file.HasStamp
                    || ShouldProbeMissingRow(file.Name, ticks);
                if (!shouldProbeMissing)
                {
                    mLiveObservationCache.Remove(file.Name);
                    continue;
                }

                await file.EnsureStampAsync(secondaryFolder);
                if (!StillRunning(generation))
                    return new List<OptosLocalFileObservation>();
                CountProbeError(file);

                if (file.Missing)
                {
                    MarkMissingRow(file.Name, ticks);
                    mLiveObservationCache.Remove(file.Name);
                    continue;
                }

                ClearMissingRow(file.Name);
                cachedObservation = new OptosLocalFileObservation
                {
                    FileName = file.Name,
                    SizeBytes = file.SizeBytes,
                    LastWriteUtcTicks = file.LastWriteUtcTicks
                };
                mLiveObservationCache[file.Name] = cachedObservation;
            }
            if (!IsRunActive(generation))
                return new List<OptosLocalFileObservation>();

            var refreshedBaseline = false;
            var liveFiles = new List<OptosLocalFileObservation>(discoveryFiles.Count);
            foreach (var file in discoveryFiles)
            {
                if (!mLiveObservationCache.TryGetValue(file.Name, out var observation))
                    continue;

                if (mInitialUnledgeredBaseline.TryGetValue(file.Name, out var baseline)
                    && !mLedger.TryGet(file.Name, out _))
                {
                    if (baseline.SizeBytes < 0)
                    {
                        // Old pre-cutoff entries stored only a timestamp. Keep that
                        // file out of the live batch, but persist its real
                        // content fingerprint before trusting it as the baseline.
                        if (observation.LastWriteUtcTicks >= mBaselineCutoffUtcTicks)
                        {
                            mInitialUnledgeredBaseline.Remove(file.Name);
                            refreshedBaseline = true;
                            liveFiles.Add(observation);
                        }
                        else
                        {
                            mInitialUnledgeredBaseline[file.Name] = new BaselineFileStamp(
                                observation.SizeBytes,
                                observation.LastWriteUtcTicks);
                            mBaselineDirty = true;
                        }
                        continue;
                    }

                    if (baseline.SizeBytes == observation.SizeBytes
                        && baseline.LastWriteUtcTicks == observation.LastWriteUtcTicks)
                        continue;

                    mInitialUnledgeredBaseline.Remove(file.Name);
                    refreshedBaseline = true;
                    mBaselineDirty = true;
                }
                liveFiles.Add(observation);
            }

            var flushNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            var flushIntervalTicks = TimeSpan.FromMinutes(5).Ticks;
            if (refreshedBaseline || (mBaselineDirty
                && flushNow - mLastBaselinePersistUtcTicks >= flushIntervalTicks))
            {
                await RestoreBaselineAsync();
                mBaselineDirty = false;
                mLastBaselinePersistUtcTicks = flushNow;
            }

            return liveFiles;
        }
    }
}
