using CSJ2K;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Trial;
using AlbeRo.Entities;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Profile;

namespace AlbeRo.Classes
{
    public partial class StorageMgr
    {
        /// <summary>
        /// Guards the blocked-processing read in IsPendingTrialRegistryProcessingBlocked and the
        /// add to pendingTrialBlockedOperationsLogged in TrackPendingTrialRegistryOperationBlocked.
        /// </summary>
        private readonly object pendingTrialRegistryLock = new object();
        /// <summary>
        /// Initial and maximum count are both 1, so at most one holder can be inside the gate at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim pendingTrialReplayGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used as a concurrent set keyed by image id; the byte value carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> pendingTrialImageClaims =
            new ConcurrentDictionary<Guid, byte>();
        /// <summary>
        /// Stays "not-loaded" until the first SetPendingTrialRegistryStateUnsafe call, and is sent
        /// as the "reason" in every blocked-operation telemetry event.
        /// </summary>
        private string pendingTrialRegistryStateReason = "not-loaded";
        /// <summary>
        /// MinValue stands for "no replay attempt recorded yet".
        /// </summary>
        private DateTimeOffset pendingTrialLastReplayAttemptUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Holds "operation|consumer" keys compared ordinally, so each blocked pair is reported
        /// once until the state becomes unblocked and the set is cleared.
        /// </summary>
        private readonly HashSet<string> pendingTrialBlockedOperationsLogged =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Every path ends in FinalizePendingTrialRegistryLoadUnsafe, so the caller always gets a
        /// non-null registry, possibly empty, and the blocked flags tell whether it is trustworthy.
        /// Any exception thrown along the way, including one from healing, ends up in the catch
        /// below.
        /// </summary>
        private PendingTrialWorkRegistry LoadPendingTrialRegistryUnsafe()
        {
            var root = ApplicationData.Current.LocalFolder.Path;
            var filePath = Path.Combine(root, PendingTrialWorkFileName);
            var backupPath = Path.Combine(root, PendingTrialWorkBackupFileName);
            // Same naming as in SavePendingTrialRegistryUnsafe, so a temp file left by an
            // interrupted save is the one found here.
            var temporaryPath = filePath + ".tmp";

            try
            {
                var primary = ProbePendingTrialRegistryCandidate(filePath);
                // A valid primary short-circuits the load: the backup is never probed, and only
                // the stale temp file is removed.
                if (primary.State == PendingTrialRegistryCandidateState.Valid)
                {
                    // Clearing the leftover temp file keeps an older temp copy from being chosen
                    // by the recovery policy on a later load.
                    TryDeleteStalePendingTrialRegistryTempUnsafe(temporaryPath);
                    SetPendingTrialRegistryStateUnsafe(false, "primary-valid", "primary");
                    return FinalizePendingTrialRegistryLoadUnsafe(primary.Registry);
                }

                // Both remaining candidates are probed before the policy runs; probing reports
                // read failures as Invalid instead of throwing.
                var backup = ProbePendingTrialRegistryCandidate(backupPath);
                var temporary = ProbePendingTrialRegistryCandidate(temporaryPath);
                var decision = PendingTrialRegistryRecoveryPolicy.Select(
                    primary.State,
                    backup.State,
                    temporary.State);
                // The backup registry is returned even if rewriting the primary fails; then
                // blocked = !repaired is true and the state reason becomes "backup-repair-failed".
                if (decision.SelectedSource == PendingTrialRegistryRecoverySource.Backup)
                {
                    var repaired = TryHealPendingTrialRegistryUnsafe(
                        backup.Registry,
                        PendingTrialRegistryRecoverySource.Backup,
                        filePath,
                        backupPath,
                        temporaryPath);
                    SetPendingTrialRegistryStateUnsafe(!repaired,
                        repaired ? "backup-recovered" : "backup-repair-failed",
                        "backup");
                    return FinalizePendingTrialRegistryLoadUnsafe(backup.Registry);
                }

                // Healing from temp rewrites the backup and then the primary, and deletes the temp
                // file only after both commits succeed.
                if (decision.SelectedSource == PendingTrialRegistryRecoverySource.Temp)
                {
                    var repaired = TryHealPendingTrialRegistryUnsafe(
                        temporary.Registry,
                        PendingTrialRegistryRecoverySource.Temp,
                        filePath,
                        backupPath,
                        temporaryPath);
                    SetPendingTrialRegistryStateUnsafe(!repaired,
                        repaired ? "temp-recovered" : "temp-repair-failed",
                        "temp");
                    return FinalizePendingTrialRegistryLoadUnsafe(temporary.Registry);
                }

                // The settings key is read again here, since the policy only saw file states and
                // the legacy value may be null or missing.
                if (decision.SelectedSource == PendingTrialRegistryRecoverySource.NewEmpty)
                {
                    if (!ApplicationData.Current.LocalSettings.Values.TryGetValue(
                            PendingTrialWorkSettingsKey, out var legacyValue) ||
                        legacyValue == null)
                    {
                        // The value disappeared between policy selection and
                        // this synchronous migration; there is nothing to lose.
                        SetPendingTrialRegistryStateUnsafe(false, "new-empty", "new-empty");
                        return FinalizePendingTrialRegistryLoadUnsafe(new PendingTrialWorkRegistry());
                    }
                    // An unparseable legacy value blocks writes with a reason such as
                    // "legacy-json-invalid", and the value is left in settings.
                    if (!TryDeserializePendingTrialRegistry(
                            legacyValue.ToString(), out var legacyRegistry, out var legacyReason))
                    {
                        SetPendingTrialRegistryStateUnsafe(true, "legacy-" + legacyReason, "legacy");
                        return FinalizePendingTrialRegistryLoadUnsafe(new PendingTrialWorkRegistry());
                    }
                    // No backup path is passed, so the migration only writes the primary through
                    // the canonical temp file.
                    var migrated = TryCommitPendingTrialRegistryFileUnsafe(
                        legacyRegistry, filePath, temporaryPath, null, "legacy-migration");
                    // The legacy setting is removed only after the committed primary probes as
                    // valid, so a failed migration can be retried on the next load.
                    if (migrated)
                    {
                        ApplicationData.Current.LocalSettings.Values.Remove(PendingTrialWorkSettingsKey);
                    }
                    SetPendingTrialRegistryStateUnsafe(!migrated,
                        migrated ? "legacy-migrated" : "legacy-migration-failed",
                        "legacy");
                    // The migrated registry is returned even when the file commit failed; the
                    // state is then blocked with "legacy-migration-failed".
                    return FinalizePendingTrialRegistryLoadUnsafe(legacyRegistry);
                }

                // Any other policy outcome yields an empty, blocked registry whose reason lists
                // the three probe states, for example Invalid, Absent, Absent becomes
                // "primary-invalid_backup-absent_temp-absent".
                var reason = string.Format(
                    "primary-{0}_backup-{1}_temp-{2}",
                    primary.State.ToString().ToLowerInvariant(),
                    backup.State.ToString().ToLowerInvariant(),
                    temporary.State.ToString().ToLowerInvariant());
                SetPendingTrialRegistryStateUnsafe(true, reason, "none");
                return FinalizePendingTrialRegistryLoadUnsafe(new PendingTrialWorkRegistry());
            }
            catch (Exception ex)
            {
                // The exception type name becomes part of the reason, for example
                // "load-unexpected-IOException".
                SetPendingTrialRegistryStateUnsafe(
                    true, "load-unexpected-" + ex.GetType().Name, "none");
                return FinalizePendingTrialRegistryLoadUnsafe(new PendingTrialWorkRegistry());
            }
        }

        /// <summary>
        /// Returns true only when the registry file has been committed and re-probed as valid;
        /// every false return leaves the file on disk as it was before the call, apart from
        /// whatever the commit itself left.
        /// </summary>
        private bool SavePendingTrialRegistryUnsafe(PendingTrialWorkRegistry registry)
        {
            // Once blocked, this method returns early on every call until something sets the state
            // back to unblocked, as the successful load paths do.
            if (pendingTrialRegistryWritesBlocked)
            {
                TrackPendingTrialRegistryOperationBlocked("registry-write", "save");
                return false;
            }
            // A null registry is saved as an empty one rather than rejected.
            registry = registry ?? new PendingTrialWorkRegistry();
            if (!registry.TryValidateForPersistence(out var rejectReason))
            {
                // The rejection reason is kept for later reading and cleared only by a successful
                // save.
                pendingTrialRegistryLastWriteRejectedReason = rejectReason;
                App.LogTelemetry("PendingTrialRegistryWriteRejected", null,
                    new Dictionary<string, string> { { "reason", rejectReason } }, null);
                return false;
            }
            // Normalization runs before the second check, so a registry that becomes invalid only
            // after normalizing is rejected with a "post-normalize-" prefix, e.g.
            // "post-normalize-" plus the validator's reason.
            registry.NormalizeAfterLoad();
            if (!registry.TryValidateForPersistence(out rejectReason))
            {
                pendingTrialRegistryLastWriteRejectedReason = "post-normalize-" + rejectReason;
                App.LogTelemetry("PendingTrialRegistryWriteRejected", null,
                    new Dictionary<string, string>
                    {
                        { "reason", "post-normalize-" + rejectReason }
                    }, null);
                return false;
            }

            var root = ApplicationData.Current.LocalFolder.Path;
            var filePath = Path.Combine(root, PendingTrialWorkFileName);
            var backupPath = Path.Combine(root, PendingTrialWorkBackupFileName);
            var temporaryPath = filePath + ".tmp";
            // The current primary is offered as the backup source only when it exists, so the very
            // first save passes null and no backup is involved.
            var committed = TryCommitPendingTrialRegistryFileUnsafe(
                registry,
                filePath,
                temporaryPath,
                File.Exists(filePath) ? backupPath : null,
                "normal-write");
            if (!committed)
            {
                // A failed commit blocks both writes and processing, and the early return at the
                // top then refuses further saves.
                SetPendingTrialRegistryStateUnsafe(true, "write-commit-failed", "primary");
                return false;
            }

            // Once the file write is verified, any legacy settings copy of the registry is
            // dropped.
            ApplicationData.Current.LocalSettings.Values.Remove(PendingTrialWorkSettingsKey);
            pendingTrialRegistryLastWriteRejectedReason = null;
            SetPendingTrialRegistryStateUnsafe(false, "write-committed", "primary");
            // Counts are refreshed from the registry just written, matching what a later load
            // would report.
            UpdatePendingTrialQueueHealthUnsafe(registry);
            return true;
        }

        /// <summary>
        /// Classifies one path as Absent when no file exists, Invalid with the deserializer's
        /// reason code or "read-failed" when reading throws, or Valid with the parsed registry.
        /// </summary>
        private PendingTrialRegistryCandidate ProbePendingTrialRegistryCandidate(string path)
        {
            if (!File.Exists(path))
            {
                return new PendingTrialRegistryCandidate
                {
                    State = PendingTrialRegistryCandidateState.Absent,
                    ReasonCode = "absent"
                };
            }
            try
            {
                var raw = File.ReadAllText(path);
                if (!TryDeserializePendingTrialRegistry(
                        raw, out var registry, out var reasonCode))
                {
                    return new PendingTrialRegistryCandidate
                    {
                        State = PendingTrialRegistryCandidateState.Invalid,
                        ReasonCode = reasonCode
                    };
                }
                return new PendingTrialRegistryCandidate
                {
                    State = PendingTrialRegistryCandidateState.Valid,
                    Registry = registry,
                    ReasonCode = "valid"
                };
            }
            catch
            {
                return new PendingTrialRegistryCandidate
                {
                    State = PendingTrialRegistryCandidateState.Invalid,
                    ReasonCode = "read-failed"
                };
            }
        }

        /// <summary>
        /// Deserializes one pending-trial registry file, validates it,
        /// normalizes it and validates it again before exposing it to the caller.
        /// </summary>
        private static bool TryDeserializePendingTrialRegistry(
            string raw,
            out PendingTrialWorkRegistry registry,
            out string reasonCode)
        {
            // Defaults cover every early return: the registry is null and the reason is "invalid"
            // unless a more specific code is set.
            registry = null;
            reasonCode = "invalid";
            if (string.IsNullOrWhiteSpace(raw))
            {
                reasonCode = "empty";
                return false;
            }
            try
            {
                var payload = JObject.Parse(raw);
                // The Subjects property is matched case-insensitively and must be a JSON array, so
                // "{}" or a Subjects value of null is rejected as "subjects-array-missing" before
                // binding.
                var subjectsProperty = payload.Properties().FirstOrDefault(
                    property => string.Equals(
                        property.Name, nameof(PendingTrialWorkRegistry.Subjects),
                        StringComparison.OrdinalIgnoreCase));
                if (subjectsProperty == null || subjectsProperty.Value.Type != JTokenType.Array)
                {
                    reasonCode = "subjects-array-missing";
                    return false;
                }
                registry = payload.ToObject<PendingTrialWorkRegistry>();
                // TryValidateForPersistence supplies the reason code on failure, so no code is
                // assigned here.
                if (registry == null || !registry.TryValidateForPersistence(out reasonCode))
                {
                    return false;
                }
                registry.NormalizeAfterLoad();
                // Validation runs again after normalization, so the result reflects the registry
                // the caller will actually use.
                return registry.TryValidateForPersistence(out reasonCode);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                reasonCode = "json-invalid";
                registry = null;
                return false;
            }
            catch
            {
                reasonCode = "semantic-invalid";
                registry = null;
                return false;
            }
        }

        /// <summary>
        /// Rewrites the damaged files from the chosen recovery source and returns true only if
        /// every commit succeeded. Separate ".repair.tmp" staging files are used so the canonical
        /// ".tmp" file, which may itself be the source, is not overwritten during the repair.
        /// </summary>
        private bool TryHealPendingTrialRegistryUnsafe(
            PendingTrialWorkRegistry registry,
            PendingTrialRegistryRecoverySource source,
            string filePath,
            string backupPath,
            string canonicalTemporaryPath)
        {
            var repairTemporaryPath = filePath + ".repair.tmp";
            var backupRepairTemporaryPath = backupPath + ".repair.tmp";
            try
            {
                // For a temp source the backup is written first, so a valid backup exists before
                // the primary is replaced.
                if (source == PendingTrialRegistryRecoverySource.Temp &&
                    !TryCommitPendingTrialRegistryFileUnsafe(
                        registry, backupPath, backupRepairTemporaryPath, null,
                        "temp-recovery-backup"))
                {
                    return false;
                }

                if (!TryCommitPendingTrialRegistryFileUnsafe(
                        registry, filePath, repairTemporaryPath, null,
                        source == PendingTrialRegistryRecoverySource.Backup
                            ? "backup-recovery-primary" : "temp-recovery-primary"))
                {
                    return false;
                }

                // The canonical temp file is removed only after both commits succeed; a
                // File.Delete exception here propagates to the caller's catch.
                if (source == PendingTrialRegistryRecoverySource.Temp &&
                    File.Exists(canonicalTemporaryPath))
                {
                    File.Delete(canonicalTemporaryPath);
                }
                App.LogTelemetry("PendingTrialRegistryRecovered", null,
                    new Dictionary<string, string>
                    {
                        { "source", source.ToString().ToLowerInvariant() }
                    }, null);
                return true;
            }
            finally
            {
                // Staging files are removed whether the repair succeeded, returned false or threw.
                TryDeletePendingTrialRepairFile(repairTemporaryPath);
                TryDeletePendingTrialRepairFile(backupRepairTemporaryPath);
            }
        }

        /// <summary>
        /// Serializes the registry once and uses that exact string both for writing and for
        /// checking what was written. Returns true only when the commit completed and the
        /// destination then probes as a valid registry; any exception from the commit is logged
        /// with the operation name and turned into false.
        /// </summary>
        private bool TryCommitPendingTrialRegistryFileUnsafe(
            PendingTrialWorkRegistry registry,
            string destinationPath,
            string temporaryPath,
            string backupPath,
            string operation)
        {
            var raw = Newtonsoft.Json.JsonConvert.SerializeObject(registry);
            try
            {
                ValidatedAtomicFile.Commit(
                    destinationPath,
                    temporaryPath,
                    backupPath,
                    stream =>
                    {
                        // UTF-8 without a byte-order mark, and the final true keeps the stream
                        // open, leaving its disposal to ValidatedAtomicFile.
                        using (var writer = new StreamWriter(
                                   stream, new System.Text.UTF8Encoding(false),
                                   1024, true))
                        {
                            writer.Write(raw);
                            writer.Flush();
                        }
                    },
                    stream =>
                    {
                        string written;
                        // The reader may detect a byte-order mark, and it also leaves the stream
                        // open for ValidatedAtomicFile.
                        using (var reader = new StreamReader(
                                   stream, System.Text.Encoding.UTF8,
                                   true, 1024, true))
                        {
                            written = reader.ReadToEnd();
                        }
                        // The read-back text must equal the serialized text ordinally and must
                        // also pass the full deserialize, validate and normalize check.
                        return string.Equals(written, raw, StringComparison.Ordinal) &&
                            TryDeserializePendingTrialRegistry(
                                written, out _, out _);
                    });
                // This second check reads the destination path itself, and only tests that it
                // parses as a valid registry, not that it equals raw.
                return ProbePendingTrialRegistryCandidate(destinationPath).State ==
                    PendingTrialRegistryCandidateState.Valid;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("PendingTrialRegistryCommitFailed", null,
                    new Dictionary<string, string>
                    {
                        { "operation", operation ?? "unknown" },
                        { "errorType", ex.GetType().Name }
                    }, null);
                return false;
            }
        }

        /// <summary>
        /// Best-effort removal of a repair staging file; any exception is swallowed.
        /// </summary>
        private static void TryDeletePendingTrialRepairFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // A leftover repair file is ignored.
            }
        }

        /// <summary>
        /// Null is replaced with an empty registry so callers never get null, and the queue counts
        /// are recomputed from whatever is returned.
        /// </summary>
        private PendingTrialWorkRegistry FinalizePendingTrialRegistryLoadUnsafe(
            PendingTrialWorkRegistry registry)
        {
            registry = registry ?? new PendingTrialWorkRegistry();
            UpdatePendingTrialQueueHealthUnsafe(registry);
            return registry;
        }

        /// <summary>
        /// Reads the processing-blocked flag under pendingTrialRegistryLock.
        /// </summary>
        internal bool IsPendingTrialRegistryProcessingBlocked()
        {
            lock (pendingTrialRegistryLock)
            {
                return pendingTrialRegistryProcessingBlocked;
            }
        }

        /// <summary>
        /// Best-effort removal of the canonical temp file; blank paths are skipped and any
        /// exception is swallowed.
        /// </summary>
        private static void TryDeleteStalePendingTrialRegistryTempUnsafe(string temporaryPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(temporaryPath) && File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // Cleanup failures are ignored.
            }
        }

        /// <summary>
        /// Sets both blocked flags to the same value and stores the reason, but sends telemetry
        /// only when the blocked flag or the reason differs from before. Example: two saves that
        /// both fail to commit set "write-commit-failed" twice, and only the first one is logged.
        /// </summary>
        private void SetPendingTrialRegistryStateUnsafe(
            bool blocked, string reason, string source)
        {
            // The change test runs before the fields are overwritten, comparing the incoming
            // values with the previous ones.
            var changed = pendingTrialRegistryProcessingBlocked != blocked ||
                !string.Equals(pendingTrialRegistryStateReason, reason, StringComparison.Ordinal);
            pendingTrialRegistryWritesBlocked = blocked;
            pendingTrialRegistryProcessingBlocked = blocked;
            pendingTrialRegistryStateReason = reason ?? "unknown";
            // Clearing on unblock lets each blocked operation be reported again the next time the
            // registry degrades.
            if (!blocked)
            {
                pendingTrialBlockedOperationsLogged.Clear();
            }
            if (!changed)
            {
                return;
            }

            App.LogTelemetry(
                blocked ? "PendingTrialRegistryDegraded" : "PendingTrialRegistryHealthy",
                null,
                new Dictionary<string, string>
                {
                    { "reason", pendingTrialRegistryStateReason },
                    { "source", source ?? "unknown" },
                    { "writesBlocked", blocked ? "true" : "false" }
                },
                null);
            if (blocked)
            {
                // The error-log task is discarded rather than awaited, so this method does not
                // wait for the log write and its outcome is never observed here.
                _ = Utils.WriteErrorLogAsync(
                    Utils.ErrorCategory.FileSystem.ToString(),
                    pendingTrialRegistryStateReason,
                    "Trial queue needs attention; new trial work is paused. Existing images are retained.");
            }
        }

        /// <summary>
        /// Sends at most one telemetry event per operation and consumer pair; the set add is done
        /// under the lock, and the telemetry call is made outside it.
        /// </summary>
        private void TrackPendingTrialRegistryOperationBlocked(string operation, string consumer)
        {
            var key = (operation ?? "unknown") + "|" + (consumer ?? "unknown");
            lock (pendingTrialRegistryLock)
            {
                if (!pendingTrialBlockedOperationsLogged.Add(key))
                {
                    return;
                }
            }
            App.LogTelemetry("PendingTrialRegistryOperationBlocked", null,
                new Dictionary<string, string>
                {
                    { "operation", operation ?? "unknown" },
                    { "consumer", consumer ?? "unknown" },
                    { "reason", pendingTrialRegistryStateReason }
                }, null);
        }

        /// <summary>
        /// Recomputes three counts from the subjects owned by the current tenant; a tenant id of
        /// zero or less, or a missing subjects list, zeroes all three.
        /// </summary>
        private void UpdatePendingTrialQueueHealthUnsafe(PendingTrialWorkRegistry registry)
        {
            var tenantId = CurrentPendingTrialTenantId;
            if (tenantId <= 0 || registry?.Subjects == null)
            {
                pendingTrialSubjectCount = 0;
                pendingTrialImageCount = 0;
                pendingTrialActionableSubjectCount = 0;
                return;
            }

            // Only the current tenant's subjects are counted.
            var owned = registry.Subjects.Where(
                x => x != null && x.TenantId == tenantId).ToList();
            pendingTrialSubjectCount = owned.Count;
            // Null image lists count as zero. Example: owned subjects with 2, null and 4 images
            // give 6.
            pendingTrialImageCount = owned.Sum(
                x => x.Images == null ? 0 : x.Images.Count);
            // A subject counts as actionable unless it is in NeedsReview and cannot self-heal.
            // Example: three owned subjects with one NeedsReview subject that cannot self-heal
            // give 2.
            pendingTrialActionableSubjectCount = owned.Count(
                x => x.State != PendingTrialWorkState.NeedsReview ||
                     IsSelfHealablePendingTrialSubject(x));
        }

        private void RaisePendingTrialQueueChanged()
        {
            // Subscribers are notified first; the health publish is then started without awaiting
            // its task.
            PendingTrialQueueChanged?.Invoke(this, EventArgs.Empty);
            ClientHealthService.Instance.PublishCurrentAsync();
        }

        public Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<ConnectKit, ConnectKit> ConnectKits { get { return mConnectKits; } }
        public void SetCacheSizeLimit(UInt64 size) { maxCacheMb = size; }
        public void SetCacheMaxDays(int days) { maxCacheDays = days; }

        /// <summary>
        /// The instance is created on first access and reused afterwards.
        /// </summary>
        public static StorageMgr Instance
        {
            get
            {
                if (sStorageMgr == null)
                {
                    sStorageMgr = new StorageMgr();
                }

                return sStorageMgr;
            }
        }

        /// <summary>
        /// Starts true, so the constructor body below always sees it set and wires up the mobile
        /// service.
        /// </summary>
        bool mUseCloud = true;
        /// <summary>
        /// Default age limit, replaced by SetCacheMaxDays.
        /// </summary>
        int maxCacheDays = 60;
        /// <summary>
        /// Default size limit, replaced by SetCacheSizeLimit.
        /// </summary>
        UInt64 maxCacheMb = 300;

        public System.Collections.ObjectModel.ObservableCollection<Patient> Patients { get { return mPatients; } }
        public System.Collections.ObjectModel.ObservableCollection<Patient> PatientSearchResults { get { return mPatientSearchResults; } }
        public System.Collections.ObjectModel.ObservableCollection<Img> Imgs { get { return mImgs; } }
        public System.Collections.ObjectModel.ObservableCollection<Device> Devices { get { return mDevices; } }
        public System.Collections.ObjectModel.ObservableCollection<Location> Locations { get { return mLocations; } }
        public ApiEndpointException LastLocationsFailure { get; private set; }
        public Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<Provider, Provider> Providers { get { return mProviders; } }
        public System.Collections.ObjectModel.ObservableCollection<Modality> Modalities { get { return mModalities; } }
        public List<ModalityType> ModalityTypes { get { return mModalityTypes; } }

        private ObservableCollection<Img> mSelectedImgs = new ObservableCollection<Img>();

        public System.Collections.ObjectModel.ObservableCollection<Img> SelectedImgs { get { return mSelectedImgs; } }


        private ObservableCollection<Img> mTransferImgs = new ObservableCollection<Img>();
        public System.Collections.ObjectModel.ObservableCollection<Img> TransferImgs { get { return mTransferImgs; } }

        private ObservableCollection<Img> mChangedImgs = new ObservableCollection<Img>();
        public System.Collections.ObjectModel.ObservableCollection<Img> ChangedImgs { get { return mChangedImgs; } }

        private ObservableCollection<Img> mUnsavedImgs = new ObservableCollection<Img>();
        public System.Collections.ObjectModel.ObservableCollection<Img> UnsavedImgs { get { return mUnsavedImgs; } }

        public int LocalQueueQuarantinedCount { get; private set; }
        public int LocalQueueUnreadableCount { get; private set; }

        private readonly SemaphoreSlim localQueueMutationGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Waits for the single-slot gate and returns a lease whose disposal releases it; a caller
        /// that never disposes the lease keeps every other caller waiting.
        /// </summary>
        internal async Task<IDisposable> AcquireLocalQueueMutationLeaseAsync()
        {
            await localQueueMutationGate.WaitAsync().ConfigureAwait(false);
            return Disposable.Create(() => localQueueMutationGate.Release());
        }

        private ObservableCollection<Img> mDirtyImgs = new ObservableCollection<Img>();
        public System.Collections.ObjectModel.ObservableCollection<Img> DirtyImgs { get { return mDirtyImgs; } }

        private ObservableCollection<Img> mPrintImgs = new ObservableCollection<Img>();
        public System.Collections.ObjectModel.ObservableCollection<Img> PrintImgs { get { return mPrintImgs; } }

        /// <summary>
        /// Builds a new collection on every get from the image entries whose upper-cased modality
        /// name is one of three values, so later changes to mImgs are not reflected in an instance
        /// already returned, and edits to it do not touch mImgs.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Img> FundusImgs
        {
            get
            {
                List<Img> fundiTmp = mImgs.Where(x => x.ModalityName.ToUpper() == "FUNDUS"
                                                    || x.ModalityName.ToUpper() == "PHOTOGRAPHY"
                                                    || x.ModalityName.ToUpper() == "POSTERIOR PHOTOGRAPHY")
                                            .ToList<Img>();

                mFundusImgs = new ObservableCollection<Img>(fundiTmp);

                return mFundusImgs;
            }
        }

        private ObservableCollection<string> mImgTypes = new ObservableCollection<string>();
        public System.Collections.ObjectModel.ObservableCollection<string> ImgTypes { get { return mImgTypes; } }

        private StorageFolder aUnsavedFolder { get { return App.aUnsavedFolder; } }
        private StorageFolder aUploadingFolder { get { return App.aUploadingFolder; } }
        private StorageFolder aImgInboxFolder { get { return App.aImgInboxFolder; } }
        private StorageFolder aAppFolder { get { return App.aAppFolder; } }

        public Microsoft.WindowsAzure.MobileServices.MobileServiceCollection<Device, Device> ImageCount { get { return mImageCount; } }

        public System.Collections.ObjectModel.ObservableCollection<Patient> ActivityFeed { get { return mActivityFeed; } }

        /// <summary>
        /// Initial and maximum count are both 2, so at most two holders at a time.
        /// </summary>
        private readonly SemaphoreSlim mGalleryPublicationSlots = new SemaphoreSlim(2, 2);

        internal event EventHandler<PatientCacheChangedEventArgs> PatientCacheChanged;

        private readonly object patientCacheMutationLock = new object();
        private Dictionary<Guid, Patient> patientCacheOverrides =
            new Dictionary<Guid, Patient>();
        private HashSet<Guid> invalidatedPatientCacheIds =
            new HashSet<Guid>();

        private readonly SemaphoreSlim mModalityCreateGate = new SemaphoreSlim(1, 1);

        private readonly object mModalityCreateRetryLock = new object();
        /// <summary>
        /// Keys are compared case-insensitively, so modality names differing only in case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ModalityCreateRetry>
            mModalityCreateRetries =
                new Dictionary<string, ModalityCreateRetry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ModalityFallbackReport>
            mModalityFallbackReports =
                new Dictionary<string, ModalityFallbackReport>(StringComparer.OrdinalIgnoreCase);

        private readonly object mModalitiesStampLock = new object();
        /// <summary>
        /// -1 means no generation has been stamped yet.
        /// </summary>
        private int mModalitiesGeneration = -1;
        /// <summary>
        /// MinValue means no retry delay is in force.
        /// </summary>
        private DateTime mDeviceTypesRetryAfterUtc = DateTime.MinValue;
        private DateTime mDeviceTypesLastReportUtc = DateTime.MinValue;

        private readonly object mLocalQueueCountCacheLock = new object();
        /// <summary>
        /// Keys are compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, LocalQueueCountRecord>
            mLocalQueueCountCache =
                new Dictionary<string, LocalQueueCountRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as Unavailable until counts have been computed.
        /// </summary>
        private LocalQueueCountSnapshot mLocalQueueCountsSnapshot =
            LocalQueueCountSnapshot.Unavailable;
        private readonly object mLocalQueueDisplayRefreshLock = new object();

        /// <summary>
        /// Pending-trial work is initialized before the mobile service and the ConnectKit table are
        /// set up.
        /// </summary>
        public StorageMgr()
        {
            InitializePendingTrialWork();
            if (mUseCloud)
            {
                MobileService = App.aMobileService;

                // Initialize tables.
                mConnectKitTable = MobileService.GetTable<ConnectKit>();
            }
        }

        /// <summary>
        /// Copies the live roster, dropping null entries. When the copy throws
        /// InvalidOperationException because the collection changed, it re-reads mPatients and
        /// tries again, at most three times; after that it logs and returns an empty list, which
        /// callers cannot tell apart from an empty roster.
        /// </summary>
        private List<Patient> SnapshotPatientRoster()
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var current = mPatients;
                if (current == null)
                    return new List<Patient>();
                try
                {
                    return current.Where(p => p != null).ToList();
                }
                catch (InvalidOperationException)
                {
                    // The collection changed during the copy; try again.
                }
            }
            App.LogTelemetry("StorageMgr.SnapshotPatientRoster gave up after concurrent mutation retries");
            return new List<Patient>();
        }

        public List<Patient> PatientRosterSnapshot()
        {
            return SnapshotPatientRoster();
        }

        /// <summary>
        /// Looks in the loaded roster first, then in the "&lt;id&gt;.json" file in the local
        /// "patients" cache folder, and asks the API only when searchCloud is true; otherwise
        /// returns null.
        /// </summary>
        public async Task<Patient> GetPatient(Guid iD, bool searchCloud)
        {
            await GetPatientsAsync();
            Patient patientItem = mPatients.FirstOrDefault(item => item.Id == iD);

            if (patientItem != null)
                return patientItem;

            var cacheFolder = await App.mLocalCacheFolder.CreateFolderAsync("patients", CreationCollisionOption.OpenIfExists);

            // The item probe avoids an exception from GetFileAsync when no cache file exists for
            // this id.
            if ((await cacheFolder.TryGetItemAsync(iD.ToString() + ".json")) != null)
            {
                var cacheFile = await cacheFolder.GetFileAsync(iD.ToString() + ".json");
                patientItem = Newtonsoft.Json.JsonConvert.DeserializeObject<Patient>(await FileIO.ReadTextAsync(cacheFile));
                if (patientItem != null)
                    return patientItem;
            }

            if (searchCloud)
            {
                return await GetPatientFromApiAsync(iD);
            }

            return null;
        }

        public void DeletePatient(Patient patient)
        {
            mPatients.Remove(patient);
        }

        /// <summary>
        /// Returns the first roster match, or null. The EMR id is tried first with a culture-aware,
        /// case-insensitive comparison; without a match, the name and birth-date rule below is
        /// applied.
        /// </summary>
        public async Task<Patient> MatchExistingPatient(string lastname, string firstname, string emrid, long dob)
        {
            Patient patient = null;

            // Scan the patient roster on a background thread.
            await Task.Run(() =>
            {
                try
                {
                    // Work on a snapshot rather than the live collection.
                    var patients = SnapshotPatientRoster();
                    // Null names become empty strings, and the upper-casing lets the Contains
                    // checks below ignore case.
                    string cleanInLast = lastname?.ToUpper() ?? "";
                    string cleanInFirst = firstname?.ToUpper() ?? "";

                    if (!string.IsNullOrEmpty(emrid))
                    {
                        patient = patients.FirstOrDefault(p => p != null &&
                                                               p.EMRId != null &&
                                                               p.EMRId.Equals(emrid, StringComparison.CurrentCultureIgnoreCase));
                        if (patient != null) return;
                    }

                    // Name matching needs both names and a positive dob; the stored names only
                    // have to contain the given ones, so a given last name "LEE" also matches a
                    // stored "Leeds".
                    if (!string.IsNullOrEmpty(lastname) && !string.IsNullOrEmpty(firstname) && dob > 0)
                    {
                        patient = patients.FirstOrDefault(p =>
                            p != null &&
                            p.DOB == dob &&
                            p.Lastname != null &&
                            p.Lastname.ToUpper().Contains(cleanInLast) &&
                            p.Firstname != null &&
                            p.Firstname.ToUpper().Contains(cleanInFirst));
                    }
                }
                catch (System.InvalidOperationException ex)
                {
                    // Do not let a collection mutation crash the caller
                    App.TelemetryClient.TrackException(ex);
                }
            }).ConfigureAwait(false);

            return patient;
        }
    }
}
