using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Topcon;
using LORVIDEX.Dicom.Topcon;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The IMAGEnet lanes' per-row work that the page walkers call: a photo page and one OCT dataset
    /// (.fda read, written as an OPT DICOM object and handed to Working), the manual OCT import, the
    /// OCT archive folder's handle, and the history hold's source guard.
    /// </summary>
    public sealed partial class ImageNet5ConnectorService
    {
        // Settings kept beside the OCT archive pick: the OCT DATA root and its access token the database
        // declared when the folder was picked, the picked folder's own access token, and where its grant
        // was found.
        private readonly string mOctDatabaseRootSetting = "imagenet5-oct-database-root";
        private readonly string mOctDatabaseTokenSetting = "imagenet5-oct-database-token";
        private readonly string mOctPickedTokenSetting = "imagenet5-oct-archive-token";
        private readonly string mOctPickedGrantedSetting = "imagenet5-oct-archive-granted";
        private string mOctArchiveRootFingerprint;

        // The history hold's state as last written, and when.
        private const string HistoryGateStateSetting = "imagenet5-history-gate-state";
        private static readonly TimeSpan HistoryGateStatePersistInterval = TimeSpan.FromMinutes(10);
        private string mHistoryBacklogGateState = ReadSetting(HistoryGateStateSetting);
        private long mLastHistoryGateStatePersistUtcTicks;

        // The source guard of IMAGEnet's scanning and the key it is gated under.
        private readonly string mScanGateKey = ConnectorTelemetry.SourceGuardImg;
        private readonly LORVIDEX.Core.O5.SourceGuard mSourceGuard = new LORVIDEX.Core.O5.SourceGuard();

        /// <summary>Raised on every history check while IMAGEnet's scanning is gated.</summary>
        public event Action OnScanGatedTick;

        /// <summary>This connector's handoffs still waiting in Working to be uploaded.</summary>
        private IReadOnlyCollection<string> mUploadQueue
        {
            get
            {
                return mHandoffReservations.Keys
                    .Where(name => ConnectorHandoffRegistry.Has(name) && !ConnectorHandoffRegistry.HasScopeMismatch(name))
                    .ToList();
            }
        }

        /// <summary>
        /// One page of photo rows: each row's file is found under its storage root and evaluated against
        /// the photo ledger; ready or changed files are then copied in row order, up to
        /// <paramref name="pageLimit"/>. <paramref name="scanLaneFirst"/> is the history walk (its rows are
        /// kept to the backfill window); <paramref name="markDayDecided"/> marks owed retries, whose day was
        /// already decided and which settle under their own policy.
        /// </summary>
        private async Task<PageOutcome> ProcessPhotoPageAsync(
            ImageNet5SqlReader reader,
            IReadOnlyList<MediaRow> rows,
            bool scanLaneFirst,
            OptosLocalBackfillWindow window,
            long nowLocalTicks,
            int pageLimit,
            int generation,
            bool markDayDecided)
        {
            bool isBackfill = scanLaneFirst;
            bool owedRetry = markDayDecided;
            var outcome = new PageOutcome();
            if (rows == null || rows.Count == 0)
                return outcome;

            OptosLocalScanPolicy policy = owedRetry ? OwedSettlePolicy(LedgerKey(rows[0].MediaUid)) : mPhotoScanPolicy;
            var candidates = new List<PhotoCandidate>(rows.Count);
            foreach (MediaRow row in rows)
            {
                var candidate = new PhotoCandidate(row);
                candidates.Add(candidate);
                string key = LedgerKey(row.MediaUid);

                if (!row.IsPhoto || !row.IsLive)
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mPhotoSkippedTypeCount);
                    NoteWalkPassed(isBackfill, key, "notAnImage");
                    continue;
                }
                if (!owedRetry && !InScope(isBackfill, row.CreateDate, window, nowLocalTicks))
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mPhotoSkippedWindow);
                    NoteWalkPassed(isBackfill, key, "outsideWindow");
                    continue;
                }

                ResolvedFileRow resolved = await reader.ResolveAsync(row.MediaUid);
                if (resolved == null || string.IsNullOrWhiteSpace(resolved.Location) || string.IsNullOrWhiteSpace(resolved.FileName))
                {
                    candidate.Skip = true;
                    Interlocked.Increment(ref mPhotoFileMissingCount);
                    NoteWalkPassed(isBackfill, key, "fileMissing");
                    continue;
                }

                RootHandle root = await ResolveRootAsync(resolved.Location);
                if (root.State == ImageNet5RootState.NeedsGrant)
                {
                    await SetFailureAsync("store root missing", "imagenet5-store-root-missing",
                        "A photo's storage root is neither granted nor directly reachable; the photo page stopped without advancing. location="
                        + SafeDiagnosticText(resolved.Location, 300), false);
                    candidate.Blocked = true;
                    break;
                }

                string path = ImageNet5PathResolver.Resolve(resolved.Location, resolved.FileName, resolved.FileExt,
                    new[] { new ImageNet5GrantedRoot(root.GrantedLocation, root.Folder.Path) });
                StorageFile file;
                try
                {
                    file = await TryGetFileUnderRootAsync(root, path);
                    if (file != null)
                    {
                        BasicProperties properties = await file.GetBasicPropertiesAsync();
                        candidate.Observation = new OptosLocalFileObservation
                        {
                            FileName = key,
                            SizeBytes = CheckedSize(properties.Size),
                            LastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks
                        };
                    }
                }
                catch (Exception ex)
                {
                    await SetPathFailureAsync(ex);
                    candidate.Blocked = true;
                    break;
                }

                if (file == null)
                {
                    candidate.Skip = true;
                    bool owed = await OweIfMissingAsync(OwedPhotoLane, key, "photo-file-missing", isBackfill, owedRetry,
                        row.CreateDate, nowLocalTicks, mPhotoLedger);
                    if (!owed)
                    {
                        Interlocked.Increment(ref mPhotoFileMissingCount);
                        NoteWalkPassed(isBackfill, key, "fileMissing");
                    }
                    continue;
                }

                candidate.File = file;
                candidate.Root = root;
                candidate.SourceFolderPath = Path.GetDirectoryName(path);
                candidate.SourceFileName = Path.GetFileName(path);
            }

            List<OptosLocalFileObservation> observations = candidates
                .Where(candidate => candidate.Observation != null && candidate.File != null)
                .Select(candidate => candidate.Observation)
                .ToList();
            var ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unchanged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (observations.Count != 0)
            {
                OptosLocalScanDecision decision = policy.Evaluate(observations, mPhotoLedger, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                foreach (OptosLocalFileObservation observation in decision.ReadyToIngest) ready.Add(observation.FileName);
                foreach (OptosLocalFileObservation observation in decision.PendingStability) pending.Add(observation.FileName);
                foreach (OptosLocalFileObservation observation in decision.AlreadySeenUnchanged) unchanged.Add(observation.FileName);
                foreach (OptosLocalFileObservation observation in decision.SeenButChanged) changed.Add(observation.FileName);
            }

            int copies = 0;
            foreach (PhotoCandidate candidate in candidates)
            {
                if (!IsRunActive(generation))
                    break;
                if (candidate.Blocked)
                {
                    outcome.Failed = true;
                    break;
                }
                if (candidate.Skip)
                {
                    outcome.AdvancedTo = candidate.Row.Cursor;
                    continue;
                }

                string fileName = candidate.Observation.FileName;
                if (pending.Contains(fileName))
                {
                    outcome.StoppedPending = true;
                    break;
                }
                if (unchanged.Contains(fileName))
                {
                    await MarkOwedSavedAsync(fileName, "ledger");
                    outcome.AdvancedTo = candidate.Row.Cursor;
                    continue;
                }
                bool seenButChanged = changed.Contains(fileName);
                if (!seenButChanged && !ready.Contains(fileName))
                {
                    outcome.StoppedPending = true;
                    break;
                }
                if (copies >= pageLimit)
                    break;

                ValidatedSnapshot snapshot;
                try
                {
                    snapshot = await ReadValidatedSnapshotAsync(candidate.File, candidate.Observation);
                }
                catch (Exception ex) when (IsPhotoDecodeFailure(ex))
                {
                    Interlocked.Increment(ref mPhotoDecodeFailedCount);
                    await OweAsync(OwedPhotoLane, fileName, "photo-decode-failed", true, candidate.Row.CreateDate);
                    NoteWalkPassed(isBackfill, fileName, "decodeFailed");
                    await RecordThrottledStageAsync("imagenet5-photo-decode-failed",
                        "An IMAGEnet photo is not a readable picture; it is owed and retried on the slow back-off. total="
                        + PhotoDecodeFailedCount.ToString(CultureInfo.InvariantCulture));
                    outcome.AdvancedTo = candidate.Row.Cursor;
                    continue;
                }
                catch (IOException)
                {
                    // It changed during its final settle gate: look again next pass.
                    outcome.StoppedPending = true;
                    break;
                }

                if (!await IngestPhotoAsync(generation, candidate, reader, snapshot, seenButChanged))
                {
                    if (IsRunActive(generation))
                        outcome.Failed = true;
                    break;
                }

                long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                bool marked = false;
                if (seenButChanged)
                {
                    marked = policy.HasEvaluated
                        ? policy.MarkRevision(fileName, candidate.Observation.SizeBytes, candidate.Observation.LastWriteUtcTicks, snapshot.ContentSha256, nowUtcTicks)
                        : mPhotoLedger.MarkRevision(fileName, candidate.Observation.SizeBytes, candidate.Observation.LastWriteUtcTicks, snapshot.ContentSha256, nowUtcTicks);
                }
                if (!marked && !mPhotoLedger.TryGet(fileName, out _))
                    mPhotoLedger.Add(fileName, candidate.Observation.SizeBytes, candidate.Observation.LastWriteUtcTicks, snapshot.ContentSha256, nowUtcTicks);
                await PersistPhotoLedgerAsync();
                await MarkOwedSavedAsync(fileName, owedRetry ? "retry" : "lane");

                copies++;
                if (isBackfill)
                {
                    Interlocked.Exchange(ref mLastBackfillItemUtcTicks, nowUtcTicks);
                    CaptureMgr.NoteHistoryHandedToWorking(1);
                }
                else
                {
                    Interlocked.Exchange(ref mLastLiveIngestUtcTicks, nowUtcTicks);
                }
                outcome.AdvancedTo = candidate.Row.Cursor;
            }

            outcome.Copies = copies;
            return outcome;
        }

        /// <summary>
        /// Converts one OCT dataset: reads its .fda whole, writes it as an OPT DICOM object (and the fundus
        /// as an OP object when the file carries one) with the patient the database names, hands them to
        /// Working under a durable reservation, and ledgers the dataset. Unchanged content is only confirmed.
        /// </summary>
        private async Task<OctResult> ConvertOneOctAsync(
            ImageNet5SqlReader reader,
            OctCandidate candidate,
            bool isRevision,
            int generation,
            bool manual,
            OptosLocalScanPolicy policy,
            string via)
        {
            if (!IsGenerationActive(generation) || (!manual && !App.aImageNet5OctEnabled) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
                return OctResult.Retry;
            if (App.aWorkingFolder == null)
            {
                await SetFailureAsync("copy failed", "imagenet5-copy-failed", "phase=working-folder-missing", false);
                return OctResult.Failed;
            }
            LocalQueueOwnershipStamp ownership;
            if (!StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out ownership))
            {
                await SetFailureAsync("copy failed", "imagenet5-copy-failed", "phase=authenticated-scope-unavailable", false);
                return OctResult.Failed;
            }

            OctDatasetRow row = candidate.Row;
            OptosLocalFileObservation observation = candidate.Observation;
            string key = observation.FileName;
            if (observation.SizeBytes > MaxOctFileBytes)
                return await OctDecodeFailedAsync(candidate, string.Empty, "size", new InvalidDataException("The .fda is larger than the connector reads."));

            Windows.Storage.Streams.IBuffer buffer = await FileIO.ReadBufferAsync(candidate.File);
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
            bytes = bytes ?? new byte[0];
            BasicProperties after = await candidate.File.GetBasicPropertiesAsync();
            if (bytes.Length != observation.SizeBytes || CheckedSize(after.Size) != observation.SizeBytes
                || after.DateModified.UtcDateTime.Ticks != observation.LastWriteUtcTicks)
                return OctResult.Retry;

            string sha;
            using (SHA256 hash = SHA256.Create())
                sha = string.Concat(hash.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));

            OptosLocalSeenLedgerRow seen;
            if (isRevision && mOctLedger.TryGet(key, out seen) && string.Equals(seen.ContentSha256, sha, StringComparison.Ordinal))
            {
                if (!policy.ConfirmUnchanged(key, observation.SizeBytes, observation.LastWriteUtcTicks))
                    mOctLedger.ConfirmUnchanged(key, observation.SizeBytes, observation.LastWriteUtcTicks);
                await PersistOctLedgerAsync();
                await MarkOwedSavedAsync(key, "ledger");
                return OctResult.Unchanged;
            }

            FdaFile fda;
            try
            {
                fda = FdaReader.Read(bytes);
            }
            catch (Exception ex)
            {
                return await OctDecodeFailedAsync(candidate, sha, "read", ex);
            }

            PatientIdentityRow identityRow = row.PatientUid.HasValue ? await reader.ReadIdentityAsync(row.PatientUid.Value) : null;
            ImageNet5IdentityResult identity = ImageNet5Identity.Resolve(identityRow, row, ImageNet5DeviceNaming.MaestroDeviceName);
            ImageNet5ResolvedIdentity resolved = identity as ImageNet5ResolvedIdentity;
            string sex = resolved != null ? resolved.Sex : fda.Patient?.Sex;
            if (sex != "M" && sex != "F" && sex != "O")
                sex = null;
            var topconIdentity = resolved != null
                ? new TopconPatientIdentity(resolved.Mrn, resolved.LastName, resolved.FirstName, sex, resolved.BirthDate)
                : new TopconPatientIdentity(fda.Patient?.PatientId, fda.Patient?.LastName, fda.Patient?.FirstName, sex, fda.Patient?.BirthDate);

            string datasetIdent = row.DatasetIdent.HasValue
                ? row.DatasetIdent.Value.ToString(CultureInfo.InvariantCulture)
                : Path.GetFileNameWithoutExtension(candidate.SourceFileName ?? key);
            TopconConversionResult converted;
            try
            {
                converted = TopconFdaConverter.Convert(fda, topconIdentity, BuildExportOptions(), new Jp2FrameDecoder(),
                    new WinRtJpegFrameEncoder(), datasetIdent, StationName);
            }
            catch (Exception ex)
            {
                return await OctDecodeFailedAsync(candidate, sha, "convert", ex);
            }
            if (converted == null || converted.Opt == null)
                return await OctDecodeFailedAsync(candidate, sha, "convert", new InvalidDataException("The .fda holds no B-scan stack."));

            byte[] opt = SaveDicomToBytes(converted.Opt);
            byte[] fundus = converted.OpFundus != null ? SaveDicomToBytes(converted.OpFundus) : null;
            Dictionary<string, string> extractedData = identity.ToExtractedData();
            extractedData["modality"] = "OPT";

            string baseName = row.OctDatasetUid.ToString("N") + (isRevision ? "-r" + sha.Substring(0, 8) : string.Empty) + WorkingNameMarker;
            var names = new List<KeyValuePair<string, byte[]>> { new KeyValuePair<string, byte[]>(baseName + OctStageOptSuffix, opt) };
            if (fundus != null)
                names.Add(new KeyValuePair<string, byte[]>(baseName + OctStageOpSuffix, fundus));

            foreach (KeyValuePair<string, byte[]> item in names)
            {
                string handoffKey = Path.GetFileNameWithoutExtension(item.Key);
                mHandoffReservations[handoffKey] = new DurableHandoffReservation(handoffKey,
                    Path.Combine(candidate.SourceFolderPath ?? string.Empty, candidate.SourceFileName ?? string.Empty),
                    ownership.TenantId, ownership.LocationId, mFingerprint, extractedData);
            }
            await PersistHandoffReservationsAsync();
            foreach (KeyValuePair<string, byte[]> item in names)
                ConnectorHandoffRegistry.Register(Path.GetFileNameWithoutExtension(item.Key), extractedData, ownership);

            try
            {
                if (!IsGenerationActive(generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated() || !OwnershipMatchesCurrentScope(ownership))
                    throw new OperationCanceledException("The run, sign-in or location changed before the OCT went to Working.");
                foreach (KeyValuePair<string, byte[]> item in names)
                    await StageWorkingFileAsync(candidate, item.Value, item.Key, ".dcm");
                candidate.HandedToWorking = true;
            }
            catch (Exception ex)
            {
                foreach (KeyValuePair<string, byte[]> item in names)
                {
                    string handoffKey = Path.GetFileNameWithoutExtension(item.Key);
                    ConnectorHandoffRegistry.Discard(handoffKey);
                    CaptureMgr.RemoveFromWorkingFolderOrigins(handoffKey);
                    await RemoveHandoffReservationAsync(handoffKey);
                }
                if (ex is OperationCanceledException)
                    return OctResult.Retry;
                await SetFileFailureAsync(isRevision ? "oct-revision-copy" : "oct-copy", ex);
                return OctResult.Failed;
            }

            try
            {
                await WriteSegmentationSidecarAsync(row.OctDatasetUid, fda);
                Interlocked.Increment(ref mSegmentationExtractedCount);
            }
            catch (Exception ex)
            {
                await RecordThrottledStageAsync("imagenet5-oct-segmentation-failed",
                    "The OCT's segmentation sidecar could not be written; the scan went on. exceptionType=" + ex.GetType().Name);
            }

            if (policy != mOctScanPolicy && isRevision && policy.MarkRevision(key, observation.SizeBytes, observation.LastWriteUtcTicks, sha, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
            {
            }
            else if (!isRevision && mOctLedger.TryGet(key, out _))
            {
                mOctLedger.MarkRevision(key, observation.SizeBytes, observation.LastWriteUtcTicks, sha, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            else
            {
                LedgerOct(key, observation, sha, isRevision);
            }
            await PersistOctLedgerAsync();
            await MarkOwedSavedAsync(key, via);
            RecordUploadSize(OwedOctLane, key, opt.Length + (fundus == null ? 0 : fundus.Length));

            Interlocked.Increment(ref mOctConvertedCount);
            Interlocked.Add(ref mOctFramesCount, converted.FrameCount);
            Interlocked.Add(ref mOctBytesCount, opt.Length);
            if (row.IsArchived)
                Interlocked.Increment(ref mOctArchivedConverted);
            if (!identity.IsResolved)
            {
                Interlocked.Increment(ref mParkedCount);
                ImageNet5ParkedIdentity parked = identity as ImageNet5ParkedIdentity;
                await RecordStageAsync("imagenet5-identity-parked", "Identity was handed to the existing Unassigned path. reason="
                    + (parked == null ? "unknown" : parked.ReasonDetail) + " lane=oct");
            }
            await RecordActivityAsync(ImageNet5BrowseItemKind.Oct, isRevision ? "converted (new version)" : "converted",
                manual ? ImageNet5ActivityEntry.SourceManual : ImageNet5ActivityEntry.SourceLane,
                IdentityMrn(identity), identity.Eye, row.OctDatasetUid, identity.CaptureDate);
            await RecordThrottledStageAsync("imagenet5-oct-converted", "IMAGEnet OCT scans written as OPT and copied into Working. total="
                + OctConvertedCount.ToString(CultureInfo.InvariantCulture) + " frames=" + converted.FrameCount.ToString(CultureInfo.InvariantCulture)
                + " via=" + (via ?? "lane"));
            return OctResult.Converted;
        }

        /// <summary>Imports one operator-chosen OCT dataset through the lane's conversion.</summary>
        private async Task<ImageNet5ImportOutcome> ImportOneOctAsync(
            ImageNet5SqlReader reader, ImageNet5BrowseItem item, bool reimportLedgered,
            Dictionary<Guid, List<OctDatasetRow>> octRowsByPatient)
        {
            string key = LedgerKey(item.Uid);
            OptosLocalSeenLedgerRow seen;
            bool alreadyLedgered = mOctLedger.TryGet(key, out seen);
            if (alreadyLedgered && !reimportLedgered)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.AlreadyImported,
                    "Already imported " + LocalStamp(seen.IngestedUtcTicks) + ".");

            List<OctDatasetRow> rows;
            if (!octRowsByPatient.TryGetValue(item.PatientUid, out rows))
            {
                rows = await reader.ReadPatientOctScansAsync(item.PatientUid, OctArchiveColumns);
                octRowsByPatient[item.PatientUid] = rows;
            }
            OctDatasetRow row = rows.FirstOrDefault(candidate => candidate.OctDatasetUid == item.Uid);
            if (row == null)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile, "No longer an OCT scan in IMAGEnet.");
            if (!row.DatasetIdent.HasValue)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile, "IMAGEnet has no file on record for this scan.");

            string ident = row.DatasetIdent.Value.ToString(CultureInfo.InvariantCulture);
            RootHandle root;
            string[] paths;
            if (row.IsArchived)
            {
                root = await ResolveOctArchiveRootAsync();
                if (root == null || root.Folder == null)
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile,
                        root == null ? "The scan is archived: pick the OCT archive folder on the card first." : "The OCT archive folder cannot be opened.");
                paths = ImageNet5PathResolver.ResolveOctArchive(root.Folder.Path, row.DiskNumber.Value, ident);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(row.OctRoot))
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile, "IMAGEnet has no OCT DATA folder on record.");
                root = await ResolveRootAsync(row.OctRoot);
                if (root.State == ImageNet5RootState.NeedsGrant)
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.NeedsGrant, "Grant the folder " + row.OctRoot + " on the card first.");
                paths = ImageNet5PathResolver.ResolveOct(row.OctRoot, ident, new[] { new ImageNet5GrantedRoot(root.GrantedLocation, root.Folder.Path) });
            }

            StorageFile file = null;
            string filePath = null;
            foreach (string path in paths ?? new string[0])
            {
                file = await TryGetFileUnderRootAsync(root, path);
                if (file != null)
                {
                    filePath = path;
                    break;
                }
            }
            if (file == null)
                return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.MissingFile, "File not found under its IMAGEnet folder (archived or purged).");

            BasicProperties properties = await file.GetBasicPropertiesAsync();
            var candidate = new OctCandidate(row)
            {
                File = file,
                Root = root,
                SourceFolderPath = Path.GetDirectoryName(filePath),
                SourceFileName = Path.GetFileName(filePath),
                Observation = new OptosLocalFileObservation
                {
                    FileName = key,
                    SizeBytes = CheckedSize(properties.Size),
                    LastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks
                }
            };

            OctResult result = await ConvertOneOctAsync(reader, candidate, alreadyLedgered, ManualGeneration, true, mOctScanPolicy, "send-now");
            switch (result)
            {
                case OctResult.Converted:
                    item.ImportedAtUtc = DateTimeOffset.UtcNow;
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Imported,
                        alreadyLedgered ? "Imported again (DradeZa's duplicate check decides)." : "Imported.");
                case OctResult.Unchanged:
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.AlreadyImported, "The same scan was imported before.");
                case OctResult.DecodeFailed:
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.DecodeFailed, "Not a readable IMAGEnet OCT file (.fda).");
                case OctResult.Retry:
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Held, "IMAGEnet was still writing this scan. Try it again in a minute.");
                default:
                    return new ImageNet5ImportOutcome(item, ImageNet5ImportResult.Failed,
                        "DradeZa did not accept the scan. Check the status line above; send support log if it repeats.");
            }
        }

        /// <summary>Imports one OCT study on a connection of its own.</summary>
        private async Task<ImageNet5ImportOutcome> ImportStudyAsync(ImageNet5BrowseItem item, bool reimportLedgered)
        {
            await EnsureOctLedgerLoadedAsync();
            using (ImageNet5SqlReader reader = await ImageNet5SqlReader.OpenAsync(ImageNet5ConnectionSettings.FromApp()))
            {
                await EnsureOctArchiveColumnsKnownAsync(reader);
                return await ImportOneOctAsync(reader, item, reimportLedgered, new Dictionary<Guid, List<OctDatasetRow>>());
            }
        }

        /// <summary>Opens the database for the connection test; null, with the reason in the result, when it cannot.</summary>
        private async Task<ImageNet5SqlReader> OpenForProbeAsync(ImageNet5ConnectionSettings settings, ImageNet5ProbeResult result)
        {
            try
            {
                return await ImageNet5SqlReader.OpenAsync(settings);
            }
            catch (ImageNet5SqlException ex)
            {
                result.Ok = false;
                result.Error = ex;
                result.FailureSentence = DescribeSqlFailure(ex, settings);
                await RecordStageAsync("imagenet5-probe", "ok=false phase=open category=" + ex.Category + " number="
                    + ex.Number.ToString(CultureInfo.InvariantCulture));
                return null;
            }
            catch (InvalidOperationException)
            {
                result.Ok = false;
                result.FailureSentence = settings.UsesWindowsAuth
                    ? "Windows sign-in to " + settings.Server + " failed. Check the server name, then Test connection again."
                    : "The SQL password is not saved. Enter it above, then Test connection.";
                return null;
            }
        }

        /// <summary>The OCT archive folder as the settings name it: trimmed, without a trailing separator.</summary>
        private static string NormalizeArchiveLabel(string label)
        {
            return (label ?? string.Empty).Trim().TrimEnd('\\', '/');
        }

        /// <summary>The folders the store-size count walks for a lane: its storage roots and the archive folder.</summary>
        private async Task<IReadOnlyList<StorageFolder>> OpenStoreSizeRootsAsync(IReadOnlyList<string> locations, string archiveFolder)
        {
            var folders = new List<StorageFolder>();
            foreach (string location in locations ?? new string[0])
            {
                RootHandle root = await ResolveRootAsync(location);
                if (root.Folder != null)
                    folders.Add(root.Folder);
            }
            if (!string.IsNullOrEmpty(archiveFolder))
            {
                RootHandle archive = await ResolveOctArchiveRootAsync();
                if (archive != null && archive.Folder != null)
                    folders.Add(archive.Folder);
            }
            return folders;
        }

        /// <summary>A handoff journal line worth keeping in the stage log.</summary>
        private void Log(string message)
        {
            _ = RecordThrottledStageAsync("imagenet5-handoff-journal", message);
        }

        /// <summary>The OCT DATA root recorded beside the archive pick, which the archive folder must then lie under; null when none is.</summary>
        private string GetContainingReaderRootFromSettings()
        {
            string root = ReadSetting(mOctDatabaseRootSetting);
            return string.IsNullOrWhiteSpace(root) ? null : root;
        }

        /// <summary>The storage roots the database declares: a folder among them is resolved as a root.</summary>
        private IReadOnlyList<string> BuildPinnedRoots()
        {
            ImageNet5DatabaseDiagnostics diagnostics = CurrentDatabaseDiagnostics;
            if (diagnostics == null)
                return new string[0];
            return diagnostics.StorageRoots
                .Where(root => !string.IsNullOrWhiteSpace(root.Location))
                .Select(root => root.Location)
                .ToList();
        }

        /// <summary>The database the OCT handles were resolved for.</summary>
        private string OctFingerprint()
        {
            lock (mStateLock)
                return mFingerprint ?? string.Empty;
        }

        /// <summary>
        /// The handle of a picked folder: the cached one while it is for the same folder and database and
        /// still open; a folder the database pins as a root resolves as that root; else the folder picked
        /// under <paramref name="pickedToken"/> when it is this folder (its location is kept under
        /// <paramref name="pickedGrantedSetting"/>), then, when <paramref name="openFolder"/>, the folder
        /// opened directly; else one that needs a grant.
        /// </summary>
        private async Task<RootHandle> ValidatedRootHandleAsync(
            string location,
            IReadOnlyList<string> pinnedRoots,
            string fingerprint,
            string pickedToken,
            string pickedGrantedSetting,
            bool openFolder,
            RootHandle cached,
            string containingRoot)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            string wanted = ImageNet5PathResolver.RewriteLocation(location, null);
            if (cached != null && cached.Folder != null
                && string.Equals(ImageNet5PathResolver.RewriteLocation(cached.DeclaredLocation, null), wanted, StringComparison.OrdinalIgnoreCase)
                && string.Equals(mOctArchiveRootFingerprint, fingerprint, StringComparison.Ordinal))
                return cached;
            mOctArchiveRootFingerprint = fingerprint;

            if (pinnedRoots != null && pinnedRoots.Any(root => string.Equals(ImageNet5PathResolver.RewriteLocation(root, null), wanted, StringComparison.OrdinalIgnoreCase)))
                return await ResolveRootAsync(location);

            string token = string.IsNullOrWhiteSpace(pickedToken) ? ConfigService.ImageNet5OctArchiveToken : pickedToken;
            StorageFolder picked = null;
            try
            {
                if (StorageApplicationPermissions.FutureAccessList.ContainsItem(token))
                    picked = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token);
            }
            catch
            {
                picked = null;
            }
            if (picked != null && string.Equals(ImageNet5PathResolver.RewriteLocation(picked.Path, null), wanted, StringComparison.OrdinalIgnoreCase))
            {
                ImageNet5PathResolver.EnsureWithinContainingRoot(containingRoot, picked.Path);
                WriteSetting(pickedGrantedSetting, picked.Path);
                return new RootHandle(location, picked.Path, picked, ImageNet5RootState.Granted, nowUtcTicks);
            }

            if (openFolder)
            {
                StorageFolder direct = await ConfigService.TryGetDirectFolderAsync(location);
                if (direct != null && !string.IsNullOrWhiteSpace(direct.Path))
                    return new RootHandle(location, location, direct, ImageNet5RootState.Direct, nowUtcTicks);
            }
            return new RootHandle(location, location, null, ImageNet5RootState.NeedsGrant, nowUtcTicks);
        }

        private sealed partial class RootHandle
        {
            /// <summary>A handle that holds no folder: why it could not be resolved, and under which root it was looked for.</summary>
            internal RootHandle(string declaredLocation, string grantedLocation, ImageNet5RootState state, bool fromCache,
                string containingRoot, string reason)
                : this(declaredLocation, grantedLocation, null, state, DateTimeOffset.UtcNow.UtcDateTime.Ticks)
            {
                FromCache = fromCache;
                ContainingRoot = containingRoot;
                Reason = reason;
            }

            internal bool FromCache { get; private set; }
            internal string ContainingRoot { get; private set; }
            internal string Reason { get; private set; }
        }

        /// <summary>The IMAGEnet handoff journal: read once into the connector's reservations.</summary>
        private sealed class ImageNet5HandoffJournal
        {
            internal static readonly ImageNet5HandoffJournal Instance = new ImageNet5HandoffJournal();

            /// <summary>Loads the journal unless it was; a journal that does not read is reported and
            /// loading stops the pass rather than forgetting reserved handoffs.</summary>
            internal async Task EnsureLoadedAsync(Action<string> report)
            {
                ImageNet5ConnectorService owner = ImageNet5ConnectorService.Instance;
                if (owner.mHandoffReservationsLoaded)
                    return;
                string text = await ReadLocalTextAsync(HandoffFileName);
                Dictionary<string, DurableHandoffReservation> loaded = null;
                if (text != null && !TryDeserializeHandoffReservations(text, out loaded))
                {
                    report?.Invoke("The IMAGEnet handoff journal could not be read; reserved handoffs are kept in it.");
                    throw new InvalidDataException("The IMAGEnet handoff journal could not be read.");
                }
                if (loaded != null)
                {
                    foreach (KeyValuePair<string, DurableHandoffReservation> entry in loaded)
                        owner.mHandoffReservations[entry.Key] = entry.Value;
                }
                owner.mHandoffReservationsLoaded = true;
            }
        }
    }

    /// <summary>What the IMAGEnet history hold last showed, for the surfaces that report it.</summary>
    internal static class OctHistoryHoldWitness
    {
        private static int sHeld;
        private static long sChangedUtcTicks;

        internal static bool Held => Volatile.Read(ref sHeld) != 0;

        /// <summary>When the hold last changed, UTC ticks; 0 before any change.</summary>
        internal static long ChangedUtcTicks => Interlocked.Read(ref sChangedUtcTicks);

        internal static void Publish(HistoryBacklogGate gate)
        {
            int held = gate != null && gate.IsHeld ? 1 : 0;
            if (Interlocked.Exchange(ref sHeld, held) != held)
                Interlocked.Exchange(ref sChangedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
        }
    }

    /// <summary>The IMAGEnet history hold as a source guard: its state words, its metrics, and where it is kept.</summary>
    internal static class ImageNet5HistoryGuardState
    {
        internal const string GuardName = "imagenet5-history";
        internal const string ActiveHold = "imagenet5-history-held-for-uploads";
        internal const string Open = "imagenet5-history-open";
        private const string StateSetting = "imagenet5-history-gate-state";

        internal static void BuildMetrics(HistoryBacklogGate gate, out string gateState, out bool guardActive, out string guardReason)
        {
            guardActive = gate != null && gate.IsHeld;
            gateState = guardActive ? ActiveHold : Open;
            guardReason = guardActive ? "uploads-backlog" : "clear";
        }

        internal static IDictionary<string, double> BuildMetrics(string gateState)
        {
            return new Dictionary<string, double>
            {
                { "held", string.Equals(gateState, ActiveHold, StringComparison.Ordinal) ? 1d : 0d },
                { "workingHistoryBacklog", CaptureMgr.WorkingHistoryBacklog }
            };
        }

        /// <summary>Keeps the state in the local settings, so a restart knows a hold was on.</summary>
        internal static void Write(string gateState)
        {
            try
            {
                ApplicationData.Current.LocalSettings.Values[StateSetting] = gateState ?? string.Empty;
            }
            catch
            {
            }
        }

        /// <summary>Whether a state is one a stage line reports: a hold, or its release.</summary>
        internal static bool AdmissionObservable(string gateState, bool guardActive)
        {
            return guardActive || string.Equals(gateState, Open, StringComparison.Ordinal);
        }
    }

    /// <summary>Sources whose scanning is held closed, by key.</summary>
    internal static class ScanGate
    {
        private static readonly HashSet<string> sBlocked = new HashSet<string>(StringComparer.Ordinal);

        internal static bool IsBlocked(string key)
        {
            lock (sBlocked)
                return key != null && sBlocked.Contains(key);
        }

        internal static void Block(string key)
        {
            lock (sBlocked)
                sBlocked.Add(key);
        }
    }

    /// <summary>The reason a source guard gives when the source cannot be reached by design.</summary>
    internal static class StructurallyInaccessibleContract
    {
        internal const string Branch = "structurally-inaccessible";
    }

    /// <summary>The connectors' source names in guard telemetry.</summary>
    internal static partial class ConnectorTelemetry
    {
        internal const string SourceGuardImg = "imagenet5";
    }
}
