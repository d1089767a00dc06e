using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest
{
    // The policy rule: which retained images a SaveImage run is allowed to
    // release the local DICOM instance of (migration 029). Evicted images
    // stay fully viewable from the cloud.
    //
    // Everything here is pure; the SQL-backed candidate scan, the file
    // delete, the meta-only downgrade and the run ledger drive it from
    // outside this class.
    //
    // The triggers:
    //   1. OVER CAP - the store holds more than its size cap; the run then
    //      frees down to 90 percent of it. The default cap is capacity/10,
    //      at most 20 GiB.
    //   2. DISK LOW - the machine's drive is low on space: evict
    //      cloud-confirmed retained images regardless of store size.
    //   3. AGED - no pressure, but retained images have passed the age hold.
    //
    // The guards, in Classify's order: retained state, not skipped this
    // session, not recently restored for storage commitment, evictable
    // source kind, an app image id, cloud-confirmed original, a readable
    // and old enough received time, no storage-commitment reference, no
    // recovery-journal entry, a conformant SOP instance UID, and a
    // store-owned file path.
    public static class DicomStoreEviction
    {
        // Hold a recently received image at least this long.
        public static TimeSpan DefaultMinAge
        {
            get { return TimeSpan.FromDays(14); }
        }

        // The GB unit, so callers never restate a bare 1073741824.
        public const long GiB = 1073741824L;

        // The default library size cap is capacity/10, at most 20 GiB.
        // A larger drive gets a larger cache, never an uncapped one.
        public const long MaxCapBytes = 20L * GiB;

        public const string RetainedState = "retained";
        public const string EvictedState = "evicted";
        public const string EvictableSourceKind = "imginbox-cache";
        public const string ConfirmedCloudOriginalState = "confirmed";

        // Disk-low and over-cap are the triggers that earn the larger
        // recovery budgets.
        public static bool IsBehind(DicomStoreEvictionTrigger trigger)
        {
            return trigger == DicomStoreEvictionTrigger.DiskLow
                || trigger == DicomStoreEvictionTrigger.OverCap;
        }

        // Per-run bounds: ordinary runs stay short so SaveImage throughput
        // does not suffer; recovery runs get a larger, still bounded, budget.
        public static TimeSpan DeleteTimeBudget(DicomStoreEvictionTrigger trigger)
        {
            return IsBehind(trigger) ? BehindMaxRunDuration : MaxRunDuration;
        }
        public static int FileBudget(DicomStoreEvictionTrigger trigger)
        {
            return IsBehind(trigger) ? BehindMaxFilesPerRun : MaxFilesPerRun;
        }
        public static TimeSpan PrepareTimeBudget(DicomStoreEvictionTrigger trigger)
        {
            return IsBehind(trigger) ? BehindMaxPrepareDuration : MaxPrepareDuration;
        }
        public static int CloudCheckBudget(DicomStoreEvictionTrigger trigger)
        {
            return IsBehind(trigger) ? BehindMaxCloudChecksPerRun : MaxCloudChecksPerRun;
        }

        public static readonly TimeSpan MaxRunDuration = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan MaxPrepareDuration = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan RunInterval = TimeSpan.FromMinutes(10);

        // How long a row restored for storage commitment stays held.
        public static readonly TimeSpan RestoredForCommitmentHold = TimeSpan.FromDays(30);

        // Over-cap hysteresis: once the store is over cap, the run keeps
        // evicting - oldest first, cloud-confirmed, through every guard -
        // until the store is back at 90 percent of the cap. The target
        // band, not the cap line, is the stop line.
        public const int OverCapTargetPercent = 90;

        // Per-run file cap for ordinary runs.
        public const int MaxFilesPerRun = 200;

        // Bounded cloud-confirmation work per ordinary run.
        public const int MaxCloudChecksPerRun = 50;

        public const int DiskLowMinAgeHours = 24;
        public const int OverCapMinAgeHours = 24;
        public const int BehindMaxFilesPerRun = 600;
        public const int BehindMaxCloudChecksPerRun = 300;
        public static readonly TimeSpan BehindMaxRunDuration = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan BehindMaxPrepareDuration = TimeSpan.FromSeconds(60);

        public static bool IsOverCap(long retainedBytes, long capBytes)
        {
            return retainedBytes >= 0L && capBytes > 0L && retainedBytes > capBytes;
        }

        // Connector-convert provenance, path form: ImgInBox GetImage responses
        // are written as .fds/.fda/.fas files; every other saved file is a
        // native DICOM file.
        public static bool IsConnectorConvertedSource(string sourceFileName)
        {
            string clean = Trim(sourceFileName);
            return clean.Length != 0
                && (clean.EndsWith(".fda", StringComparison.OrdinalIgnoreCase)
                    || clean.EndsWith(".fds", StringComparison.OrdinalIgnoreCase)
                    || clean.EndsWith(".fas", StringComparison.OrdinalIgnoreCase));
        }

        // True when the save came from a connector conversion (by file
        // extension) or carries one of the connector save-origin markers;
        // empty, dicom, manual and unknown markers charge nothing.
        public static bool SaveKeepsNoLocalCopy(string saveSource, string originalFileName)
        {
            if (IsConnectorConvertedSource(originalFileName)) return true;
            string marker = Trim(saveSource);
            if (marker.Length == 0
                || string.Equals(marker, "dicom", StringComparison.Ordinal)
                || string.Equals(marker, "manual", StringComparison.Ordinal)
                || string.Equals(marker, "unknown", StringComparison.Ordinal))
            {
                return false;
            }
            // The connector save-origin markers - the ConnectorMarkers
            // table keeps exactly one spelling of the set.
            foreach (KeyValuePair<string, string> connector in LORVIDEX.Core.Diagnostics.SaveOrigin.ConnectorMarkers)
            {
                if (string.Equals(marker, connector.Value, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static TimeSpan MinAgeFor(DicomStoreEvictionTrigger trigger)
        {
            return MinAgeFor(trigger, false);
        }

        // Disk-low runs, and over-cap runs while query/retrieve does not serve
        // local copies, hold images 24 hours; everything else the 14-day default.
        public static TimeSpan MinAgeFor(DicomStoreEvictionTrigger trigger, bool queryRetrieveServesLocalCopies)
        {
            if (trigger == DicomStoreEvictionTrigger.DiskLow)
            {
                return TimeSpan.FromHours(OverCapMinAgeHours);
            }
            if (trigger == DicomStoreEvictionTrigger.OverCap && !queryRetrieveServesLocalCopies)
            {
                return TimeSpan.FromHours(OverCapMinAgeHours);
            }
            return DefaultMinAge;
        }

        // While query/retrieve serves local copies the cap is capacity/4,
        // at most 60 GiB.
        public const long QueryRetrieveMaxCapBytes = 60L * GiB;

        public static long CapBytes(long? capacityBytes)
        {
            return CapBytes(capacityBytes, false);
        }

        public static long CapBytes(long? capacityBytes, bool queryRetrieveServesLocalCopies)
        {
            long maxCap = queryRetrieveServesLocalCopies
                ? QueryRetrieveMaxCapBytes
                : MaxCapBytes;
            if (!capacityBytes.HasValue || capacityBytes.Value <= 0L) return maxCap;
            long ceiling = queryRetrieveServesLocalCopies
                ? capacityBytes.Value / 4L
                : capacityBytes.Value / 10L;
            return ceiling >= maxCap ? maxCap : ceiling;
        }

        // A positive operator override governs; otherwise the
        // capacity-derived cap applies.
        public static long EffectiveCapBytes(long? capacityBytes, long? capOverrideBytes)
        {
            return EffectiveCapBytes(capacityBytes, capOverrideBytes, false);
        }

        public static long EffectiveCapBytes(
            long? capacityBytes,
            long? capOverrideBytes,
            bool queryRetrieveServesLocalCopies)
        {
            if (!capOverrideBytes.HasValue || capOverrideBytes.Value <= 0L)
            {
                return CapBytes(capacityBytes, queryRetrieveServesLocalCopies);
            }
            return capOverrideBytes.Value;
        }
        public const int DefaultMinAgeDays = 14;

        // Parses an operator cap override typed in GiB (invariant culture);
        // null outside 0.001 ... 1,000,000 GiB. The upper clamp keeps the
        // byte count well inside long range.
        public static long? ParseCapOverrideGiB(string text)
        {
            double gib;
            if (string.IsNullOrWhiteSpace(text)
                || !double.TryParse(text.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out gib)
                || double.IsNaN(gib) || gib < 0.001 || gib > 1e6)
            {
                return null;
            }
            return (long)(gib * GiB);
        }

        // Parses an operator cloud-check limit; null outside 1 ... 1000.
        public static int? ParseCloudCheckLimit(string text)
        {
            int limit;
            if (string.IsNullOrWhiteSpace(text)
                || !int.TryParse(text.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out limit)
                || limit < 1 || limit > 1000)
            {
                return null;
            }
            return limit;
        }

        // 90 percent of the cap, computed without overflow near long.MaxValue.
        public static long OverCapTargetBytes(long capBytes)
        {
            return capBytes > 0L
                ? capBytes / 100L * OverCapTargetPercent + capBytes % 100L * OverCapTargetPercent / 100L
                : 0L;
        }

        public static DicomStoreEvictionTrigger ChooseTrigger(
            long retainedBytes,
            long capBytes,
            DiskSpaceLevel diskLevel,
            bool continuingOverCap)
        {
            // Machine-health releases apply even when the library is below its
            // store cap: the store cap is about our own library size, not a
            // license to ignore a machine drive that is near-full.
            if (diskLevel == DiskSpaceLevel.Low)
            {
                return DicomStoreEvictionTrigger.DiskLow;
            }
            // No usable size: a failed or stale library-size measurement is
            // treated as not over cap rather than guessed at; the disk
            // condition above still protects the machine.
            if (retainedBytes < 0L || capBytes <= 0L)
            {
                return DicomStoreEvictionTrigger.None;
            }
            if (retainedBytes > capBytes)
            {
                return DicomStoreEvictionTrigger.OverCap;
            }
            // Hysteresis: once a pass has begun, keep going until retained bytes
            // are back at the 90% target.
            if (continuingOverCap && retainedBytes > OverCapTargetBytes(capBytes))
            {
                return DicomStoreEvictionTrigger.OverCap;
            }
            return DicomStoreEvictionTrigger.None;
        }

        // With no pressure trigger, some retained bytes and no query/retrieve
        // use of local copies, the run becomes an aged run.
        public static DicomStoreEvictionTrigger WithAgeLimit(
            DicomStoreEvictionTrigger trigger,
            long retainedBytes,
            bool queryRetrieveServesLocalCopies)
        {
            return (trigger == DicomStoreEvictionTrigger.None
                && retainedBytes > 0L
                && !queryRetrieveServesLocalCopies)
                ? DicomStoreEvictionTrigger.Aged
                : trigger;
        }

        // An aged run is due on the first run, right after a run that freed
        // files, or once AgedRunSpacing has passed.
        public static readonly TimeSpan AgedRunSpacing = TimeSpan.FromHours(1);

        public static bool AgedRunDue(long lastAgedRunTicks, int lastAgedFilesFreed, long nowTicks)
        {
            return lastAgedRunTicks < 0L
                || lastAgedFilesFreed > 0
                || nowTicks - lastAgedRunTicks >= AgedRunSpacing.Ticks;
        }

        // Local copies count as in use for query/retrieve unless cloud
        // discovery and materialization are both on, and only when the last
        // serve lies within this window.
        public static readonly TimeSpan QueryRetrieveInUseWindow = TimeSpan.FromDays(30);

        public static bool QueryRetrieveServesLocalCopies(
            DateTimeOffset? lastServedUtc,
            DateTimeOffset nowUtc,
            bool cloudDiscoveryEnabled,
            bool cloudMaterializationEnabled)
        {
            if (cloudDiscoveryEnabled && cloudMaterializationEnabled)
            {
                return false;
            }
            return lastServedUtc.HasValue
                && nowUtc - lastServedUtc.Value < QueryRetrieveInUseWindow;
        }

        // How many bytes the run must put back. Over-cap frees down to 90% of
        // the cap; disk-low and aged runs are bounded only by their file and
        // time budgets.
        public static long BytesToFree(
            DicomStoreEvictionTrigger trigger, long retainedBytes, long capBytes)
        {
            if (trigger == DicomStoreEvictionTrigger.OverCap)
            {
                long target = retainedBytes - OverCapTargetBytes(capBytes);
                return target > 0L ? target : 0L;
            }
            return (trigger == DicomStoreEvictionTrigger.DiskLow
                    || trigger == DicomStoreEvictionTrigger.Aged)
                ? long.MaxValue
                : 0L;
        }

        public static bool IsRetainedState(string retentionState)
        {
            return string.Equals(
                Trim(retentionState), RetainedState, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEvictedState(string retentionState)
        {
            return string.Equals(
                Trim(retentionState), EvictedState, StringComparison.OrdinalIgnoreCase);
        }

        // Structural cloud-custody proof: confirmed state, a cloud HD image
        // URL and a mapping sighting timestamp.
        public static bool IsCloudOriginalDurable(
            string cloudOriginalState, string cloudHdImgUrl, string cloudMappingLastSeenUtc)
        {
            return string.Equals(
            Trim(cloudOriginalState), ConfirmedCloudOriginalState, StringComparison.OrdinalIgnoreCase)
            && Trim(cloudHdImgUrl).Length > 0
            && Trim(cloudMappingLastSeenUtc).Length > 0;
        }
        public static bool IsSavedImageWithoutLocalCopy(
            string existingRetentionState, bool existingFilePresent, string existingSourceKind,
            string existingSopInstanceUid, string existingAppImageId, bool existingCloudOriginalDurable)
        {
            return ((IsEvictedState(existingRetentionState)
                    || (IsRetainedState(existingRetentionState) && !existingFilePresent))
                && string.Equals(
                Trim(existingSourceKind), EvictableSourceKind, StringComparison.OrdinalIgnoreCase)
                && RetainedRegistration.IsStructurallyConformantSopInstanceUid(
                Trim(existingSopInstanceUid))
                && Trim(existingAppImageId).Length != 0)
                && existingCloudOriginalDurable;
        }

        public static bool IsEvictedMetaOnlyTwin(
            string siblingRetentionState, string siblingSourceKind, string siblingSopInstanceUid,
            string siblingAppImageId, bool siblingCloudOriginalDurable,
            string siblingDatasetSha256, string incomingDatasetSha256)
        {
            string siblingSha = Trim(siblingDatasetSha256);
            string incomingSha = Trim(incomingDatasetSha256);
            return IsEvictedState(siblingRetentionState)
                && IsSavedImageWithoutLocalCopy(
                    siblingRetentionState, false, siblingSourceKind, siblingSopInstanceUid,
                    siblingAppImageId, siblingCloudOriginalDurable)
                && siblingSha.Length != 0
                && incomingSha.Length != 0
                && string.Equals(siblingSha, incomingSha, StringComparison.OrdinalIgnoreCase);
        }

        public static bool CloudIdentityConfirms(string rowSopInstanceUid, string cloudSopInstanceUid)
        {
            string expected = Trim(rowSopInstanceUid);
            return expected.Length != 0
                && string.Equals(expected, Trim(cloudSopInstanceUid), StringComparison.Ordinal);
        }

        // Storage commitment accepts an evicted copy only under a unified
        // cloud policy and with durable cloud custody.
        public static bool CommitmentAcceptsEvictedCopy(
            bool unifiedCloudPolicy, string retentionState, bool cloudOriginalDurable)
        {
            return unifiedCloudPolicy && IsEvictedState(retentionState) && cloudOriginalDurable;
        }

        // Classify one candidate: every guard, reported by name, so the
        // dry run explains each kept row and the accounting stays honest.
        public static DicomStoreEvictionVerdict Classify(
            DicomStoreEvictionCandidate candidate, DateTimeOffset nowUtc, TimeSpan minAge,
            ICollection<string> commitmentProtectedSops, ICollection<string> recoveryJournalInternalIds,
            string instancesRoot, ICollection<string> skippedInternalIds = null)
        {
            if (candidate == null || !IsRetainedState(candidate.RetentionState))
            {
                return DicomStoreEvictionVerdict.NotRetained;
            }
            if (skippedInternalIds != null
                && skippedInternalIds.Contains(Trim(candidate.InternalInstanceId)))
            {
                return DicomStoreEvictionVerdict.SkippedThisSession;
            }
            // A restore for storage commitment holds the row for
            // RestoredForCommitmentHold; an unreadable restore stamp holds it too.
            DateTimeOffset restoredAt;
            if (Trim(candidate.RestoredForCommitmentUtc).Length != 0)
            {
                if (!TryParseUtc(candidate.RestoredForCommitmentUtc, out restoredAt)
                    || nowUtc - restoredAt < RestoredForCommitmentHold)
                {
                    return DicomStoreEvictionVerdict.RecentlyRestoredForCommitment;
                }
            }
            if (!string.Equals(
                Trim(candidate.SourceKind), EvictableSourceKind, StringComparison.OrdinalIgnoreCase))
            {
                return DicomStoreEvictionVerdict.OtherSourceKind;
            }
            if (Trim(candidate.AppImageId).Length == 0)
            {
                return DicomStoreEvictionVerdict.NoAppImageId;
            }
            if (!IsCloudOriginalDurable(
                candidate.CloudOriginalState,
                candidate.CloudHdImgUrl,
                candidate.CloudMappingLastSeenUtc))
            {
                return DicomStoreEvictionVerdict.CloudOriginalNotConfirmed;
            }
            DateTimeOffset receivedUtc;
            if (!TryParseUtc(candidate.ReceivedUtc, out receivedUtc))
            {
                return DicomStoreEvictionVerdict.ReceivedTimeUnreadable;
            }
            // Hold the whole minimum age; a negative age never qualifies.
            if (minAge < TimeSpan.Zero || nowUtc - receivedUtc < minAge)
            {
                return DicomStoreEvictionVerdict.TooYoung;
            }
            // Storage-commitment work still needs the local SOP instance.
            if (commitmentProtectedSops != null
                && Trim(candidate.SopInstanceUid).Length > 0
                && commitmentProtectedSops.Contains(Trim(candidate.SopInstanceUid)))
            {
                return DicomStoreEvictionVerdict.StorageCommitmentReference;
            }
            // A row the recovery journal still holds, by internal instance id.
            if (recoveryJournalInternalIds != null
                && recoveryJournalInternalIds.Contains(Trim(candidate.InternalInstanceId)))
            {
                return DicomStoreEvictionVerdict.SharedSopRecoveryJournal;
            }
            // A non-conformant or empty SOP UID is never eligible.
            if (!RetainedRegistration.IsStructurallyConformantSopInstanceUid(
                Trim(candidate.SopInstanceUid)))
            {
                return DicomStoreEvictionVerdict.NonConformantSop;
            }
            // Only a file in the store's own layout may be deleted.
            if (!IsStoreOwnedFile(candidate.FilePath, instancesRoot, candidate.InternalInstanceId))
            {
                return DicomStoreEvictionVerdict.UnexpectedFilePath;
            }
            return DicomStoreEvictionVerdict.Evictable;
        }

        // Select a batch: evictable candidates oldest-first (received, then
        // instance id - a total order), capped by file count and by bytes;
        // the rest are counted as deferred.
        public static DicomStoreEvictionBatch SelectBatch(
            IEnumerable<DicomStoreEvictionCandidate> candidates, DateTimeOffset nowUtc, TimeSpan minAge,
            ICollection<string> commitmentProtectedSops, ICollection<string> recoveryJournalInternalIds,
            string instancesRoot, long bytesToFree, int maxFiles,
            ICollection<string> skippedInternalIds = null)
        {
            DicomStoreEvictionBatch batch = new DicomStoreEvictionBatch();
            List<KeyValuePair<DateTimeOffset, DicomStoreEvictionCandidate>> evictable =
                new List<KeyValuePair<DateTimeOffset, DicomStoreEvictionCandidate>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DicomStoreEvictionCandidate candidate in candidates ?? new DicomStoreEvictionCandidate[0])
            {
                if (candidate == null || !seen.Add(Trim(candidate.InternalInstanceId)))
                {
                    continue;
                }
                DicomStoreEvictionVerdict verdict = Classify(
                    candidate, nowUtc, minAge, commitmentProtectedSops, recoveryJournalInternalIds,
                    instancesRoot, skippedInternalIds);
                if (verdict != DicomStoreEvictionVerdict.Evictable)
                {
                    batch.CountKept(verdict);
                    continue;
                }
                DateTimeOffset received;
                TryParseUtc(candidate.ReceivedUtc, out received);
                evictable.Add(new KeyValuePair<DateTimeOffset, DicomStoreEvictionCandidate>(
                    received, candidate));
            }
            evictable.Sort((a, b) =>
            {
                int timeComparison = a.Key.CompareTo(b.Key);   // oldest first
                if (timeComparison == 0)
                {
                    return string.Compare(
                        Trim(a.Value.InternalInstanceId),
                        Trim(b.Value.InternalInstanceId),
                        StringComparison.OrdinalIgnoreCase);
                }
                return timeComparison;
            });
            foreach (KeyValuePair<DateTimeOffset, DicomStoreEvictionCandidate> item in evictable)
            {
                if (batch.Selected.Count >= maxFiles
                    || bytesToFree <= 0L
                    || batch.SelectedBytes >= bytesToFree)
                {
                    batch.DeferredEvictable++;
                    continue;
                }
                batch.Selected.Add(item.Value);
                long size = item.Value.FileSizeBytes > 0 ? item.Value.FileSizeBytes : 0L;
                batch.SelectedBytes = (size > long.MaxValue - batch.SelectedBytes)
                    ? long.MaxValue
                    : (batch.SelectedBytes + size);
            }
            return batch;
        }

        // The store-owned path shape: <instances-root>\<2 chars>\<2 chars>\
        // <internal id>.dcm, with no dots in the two prefix segments.
        public static bool IsStoreOwnedFile(string filePath, string instancesRoot, string internalInstanceId)
        {
            string path = NormalizeSeparators(filePath);
            string root = NormalizeSeparators(instancesRoot).TrimEnd('\\');
            string id = Trim(internalInstanceId);
            if (path.Length == 0 || root.Length == 0 || id.Length == 0
                || !path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string[] parts = path.Substring(root.Length + 1).Split('\\');
            if (parts.Length != 3 || parts[0].Length != 2 || parts[1].Length != 2
                || parts[0].IndexOf('.') >= 0 || parts[1].IndexOf('.') >= 0)
            {
                return false;
            }
            return string.Equals(
                parts[2], id + ".dcm", StringComparison.OrdinalIgnoreCase);
        }

        // Reads a stored timestamp as UTC; unmarked times are taken as UTC.
        public static bool TryParseUtc(string text, out DateTimeOffset value)
        {
            return DateTimeOffset.TryParse(
                Trim(text), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out value);
        }

        public static string VerdictText(DicomStoreEvictionVerdict verdict)
        {
            switch (verdict)
            {
                case DicomStoreEvictionVerdict.Evictable: return "evictable";
                case DicomStoreEvictionVerdict.NotRetained: return "notRetained";
                case DicomStoreEvictionVerdict.OtherSourceKind: return "otherSourceKind";
                case DicomStoreEvictionVerdict.NoAppImageId: return "noAppImageId";
                case DicomStoreEvictionVerdict.CloudOriginalNotConfirmed: return "cloudNotConfirmed";
                case DicomStoreEvictionVerdict.TooYoung: return "tooYoung";
                case DicomStoreEvictionVerdict.ReceivedTimeUnreadable: return "receivedUnreadable";
                case DicomStoreEvictionVerdict.StorageCommitmentReference: return "storageCommitment";
                case DicomStoreEvictionVerdict.SharedSopRecoveryJournal: return "recoveryJournal";
                case DicomStoreEvictionVerdict.UnexpectedFilePath: return "unexpectedPath";
                case DicomStoreEvictionVerdict.NonConformantSop: return "nonConformantSop";
                case DicomStoreEvictionVerdict.SkippedThisSession: return "skippedThisSession";
                case DicomStoreEvictionVerdict.RecentlyRestoredForCommitment: return "restoredForCommitment";
                default: return "unknown";
            }
        }

        public static string TriggerText(DicomStoreEvictionTrigger trigger)
        {
            switch (trigger)
            {
                case DicomStoreEvictionTrigger.OverCap: return "over-cap";
                case DicomStoreEvictionTrigger.DiskLow: return "disk-low";
                case DicomStoreEvictionTrigger.Aged: return "aged";
                default: return "none";
            }
        }

        private static string NormalizeSeparators(string value)
        {
            return Trim(value).Replace('/', '\\');
        }

        private static string Trim(string value)
        {
            return (value ?? string.Empty).Trim();
        }
    }

    // Resume point of a paged candidate scan: the last row's received time
    // and internal instance id.
    public sealed class DicomStoreEvictionCursor
    {
        public DicomStoreEvictionCursor(string receivedUtc, string internalInstanceId)
        {
            ReceivedUtc = receivedUtc;
            InternalInstanceId = internalInstanceId;
        }

        public string ReceivedUtc { get; }
        public string InternalInstanceId { get; }
    }

    // The DICOM-free selection context. Age and safety guards are configuration;
    // the callbacks keep SQL and SOP parsing outside this pure eviction class.
    public sealed class DicomStoreEvictionSelection
    {
        public int MaxFiles { get; set; } = DicomStoreEviction.MaxFilesPerRun;
        public DateTimeOffset NowUtc { get; set; }
        public TimeSpan MinAge { get; set; }
        public ICollection<string> RecoveryJournalInternalIds { get; set; }
        public ICollection<string> SkippedInternalIds { get; set; }
        public string InstancesRoot { get; set; }
        public long BytesToFree { get; set; }
    }

    public sealed class DicomStoreEvictionScanResult
    {
        public DicomStoreEvictionBatch Batch { get; set; }
        public DicomStoreEvictionCursor NextCursor { get; set; }
        public int Pages { get; set; }
        public int ScannedRows { get; set; }
    }

    public static class DicomStoreEvictionScan
    {
        // Scan bounds: at most DefaultMaxPages * DefaultPageSize rows per scan.
        public const int DefaultPageSize = 500;
        public const int DefaultMaxPages = 10;

        // Pages through candidates from the cursor, collecting protected SOPs
        // per page, until the selection is full or the page cap is reached.
        // Running off the end wraps once back to the oldest side.
        public static async Task<DicomStoreEvictionScanResult> ScanAsync(
            DicomStoreEvictionCursor start,
            Func<DicomStoreEvictionCursor, int, Task<IReadOnlyList<DicomStoreEvictionCandidate>>> fetchPage,
            Func<IReadOnlyList<DicomStoreEvictionCandidate>, Task<IEnumerable<string>>> protectedSopsForPage,
            DicomStoreEvictionSelection selection,
            int pageSize,
            int maxPages)
        {
            if (fetchPage == null) throw new ArgumentNullException(nameof(fetchPage));
            if (selection == null) throw new ArgumentNullException(nameof(selection));

            DicomStoreEvictionScanResult result = new DicomStoreEvictionScanResult();
            List<DicomStoreEvictionCandidate> candidates = new List<DicomStoreEvictionCandidate>();
            HashSet<string> protectedSops = new HashSet<string>(StringComparer.Ordinal);
            DicomStoreEvictionBatch batch = Select(candidates, protectedSops, selection);
            DicomStoreEvictionCursor cursor = start;
            bool fromOldest = start == null;
            for (int page = 0; page < maxPages; page++)
            {
                DicomStoreEvictionCursor pageStart = cursor;
                IReadOnlyList<DicomStoreEvictionCandidate> rows =
                    await fetchPage(cursor, pageSize).ConfigureAwait(false);
                rows = rows ?? new DicomStoreEvictionCandidate[0];
                result.Pages++;
                result.ScannedRows += rows.Count;
                if (rows.Count == 0)
                {
                    if (fromOldest)
                    {
                        // The whole range has been walked.
                        cursor = null;
                        break;
                    }
                    // The cursor walked off the end of the index; rescan
                    // from the oldest side.
                    cursor = null;
                    fromOldest = true;
                    continue;
                }
                if (protectedSopsForPage != null)
                {
                    foreach (string sop in await protectedSopsForPage(rows).ConfigureAwait(false)
                                ?? new string[0])
                    {
                        if (!string.IsNullOrWhiteSpace(sop))
                        {
                            protectedSops.Add(sop.Trim());
                        }
                    }
                }
                candidates.AddRange(rows);
                DicomStoreEvictionCandidate last = rows[rows.Count - 1];
                cursor = new DicomStoreEvictionCursor(last.ReceivedUtc, last.InternalInstanceId);
                batch = Select(candidates, protectedSops, selection);
                if (batch.DeferredEvictable > 0 || batch.Selected.Count >= selection.MaxFiles)
                {
                    // The selection is full; resume from this page's start so
                    // its remaining rows are examined again next time.
                    cursor = pageStart;
                    break;
                }
            }
            result.Batch = batch;
            result.NextCursor = cursor;
            return result;
        }

        private static DicomStoreEvictionBatch Select(
            List<DicomStoreEvictionCandidate> candidates,
            HashSet<string> protectedSops,
            DicomStoreEvictionSelection selection)
        {
            return DicomStoreEviction.SelectBatch(
                candidates, selection.NowUtc, selection.MinAge, protectedSops,
                selection.RecoveryJournalInternalIds, selection.InstancesRoot,
                selection.BytesToFree, selection.MaxFiles, selection.SkippedInternalIds);
        }
    }
}
