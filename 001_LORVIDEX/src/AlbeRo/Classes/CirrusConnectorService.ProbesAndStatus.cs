/*
 * Probes a chosen CIRRUS data folder, turns engine progress into the connector's health state and
 * public status, and sends telemetry and stage records about parked, owed and clock-suspect scans.
 * ProbeCoreAsync resolves the granted folder through GetChosenFolderPathAsync, checks that it
 * exists and can be listed, and counts its buckets into a CirrusProbeResult with warnings and one
 * sentence for the user. PublishFromEngine maps each engine health state to a host state. Failure
 * states go through SetFailure and the rest through SetHealthState. Both write the shared fields
 * under mStateLock and then call PublishStatus, which snapshots those fields into a fresh
 * CirrusConnectorStatus. Telemetry helpers catch their own exceptions so that a logging failure
 * never stops the caller's loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes {
    // The CIRRUS route, end to end: discover what the machine wrote, name each
    // scan by its own DICOM tags, convert the ones the PACS cannot open in
    // place, bundle what goes together (pachymetry map with its parent scan),
    // hand the finished packages to the shared acquisition path, and give every
    // scan that did not make it in a safe place to park while it retries.
    public sealed partial class CirrusConnectorService {
        /// <summary>
        /// Builds one space-separated key=value log line for a finished work item. A null Uploads
        /// or Analyses list counts as 0. Free text goes through SafeText with per-field limits of
        /// 80, 120 and 300. Flags are de-duplicated so a flag raised twice shows once. The line
        /// ends with the app's memory description.
        /// </summary>
        private static string DescribeItem(CirrusWorkItem item, ItemRun run, long totalMs) {
            return "key=" + item.Key
                + " lane=" + item.Lane
                + " protocol=" + SafeText(item.Protocol, 80)
                + " eye=" + (item.Eye ?? string.Empty)
                + " day=" + (item.CaptureDay ?? string.Empty)
                + " uploads=" + (item.Uploads == null ? 0 : item.Uploads.Count).ToString(CultureInfo.InvariantCulture)
                + " analyses=" + (item.Analyses == null ? 0 : item.Analyses.Count).ToString(CultureInfo.InvariantCulture)
                + " cloud=" + item.Cloud.Describe()
                + " cloudCountOnlyWithheld=" + item.Cloud.CountOnlyWithheld.ToString(CultureInfo.InvariantCulture)
                + " cloudReason=" + SafeText(item.Cloud.Reason, 120)
                + " status=" + run.Status
                + " copied=" + run.FilesCopied.ToString(CultureInfo.InvariantCulture)
                + " written=" + run.Written.ToString(CultureInfo.InvariantCulture)
                + " staged=" + run.Staged.ToString(CultureInfo.InvariantCulture)
                + " alreadyInWorking=" + run.AlreadyInWorking.ToString(CultureInfo.InvariantCulture)
                + " notConverted=" + run.NotConverted.Count.ToString(CultureInfo.InvariantCulture)
                + " sidecars=" + run.Sidecars.ToString(CultureInfo.InvariantCulture)
                + " pachyMaps=" + run.PachyMaps.ToString(CultureInfo.InvariantCulture)
                + " copyMs=" + run.CopyMs.ToString(CultureInfo.InvariantCulture)
                + " bundleMs=" + run.BundleMs.ToString(CultureInfo.InvariantCulture)
                + " convertMs=" + run.ConvertMs.ToString(CultureInfo.InvariantCulture)
                + " stageMs=" + run.StageMs.ToString(CultureInfo.InvariantCulture)
                + " totalMs=" + totalMs.ToString(CultureInfo.InvariantCulture)
                + " bytes=" + run.BytesCopied.ToString(CultureInfo.InvariantCulture)
                + " flags=" + string.Join(",", run.Flags.Distinct())
                + " reason=" + SafeText(run.Reason, 300)
                + " " + App.DescribeMemory();
        }
        /// <summary>
        /// Builds the string properties for an item's telemetry event. Every key is distinct, so
        /// Add never throws. Null item fields become empty strings, and uploadKeys joins the upload
        /// keys with commas, for example "a,b,c".
        /// </summary>
        private static Dictionary<string, string> ItemProperties(CirrusWorkItem item, ItemRun run) {
            var properties = new Dictionary<string, string>();
            properties.Add("route", ConnectorName);
            properties.Add("workKey", item.Key ?? string.Empty);
            properties.Add("acquisitionKey", item.AcquisitionKey ?? string.Empty);
            properties.Add("lane", item.Lane.ToString());
            properties.Add("status", run.Status.ToString());
            properties.Add("deferred", run.Deferred.ToString());
            properties.Add("protocol", item.Protocol ?? string.Empty);
            properties.Add("eye", item.Eye ?? string.Empty);
            properties.Add("captureDay", item.CaptureDay ?? string.Empty);
            properties.Add("cloud", item.Cloud.Describe());
            properties.Add("cloudPartial", item.Cloud.IsPartial.ToString());
            properties.Add("cloudCountOnlyWithheld", item.Cloud.CountOnlyWithheld.ToString(CultureInfo.InvariantCulture));
            properties.Add("cloudReason", item.Cloud.Reason ?? string.Empty);
            properties.Add("phase", run.Phase ?? string.Empty);
            properties.Add("reason", SafeText(run.Reason, 400));
            properties.Add("flags", string.Join(",", run.Flags.Distinct()));
            properties.Add("uploadKeys", item.Uploads == null ? string.Empty : string.Join(",", item.Uploads.Select(u => u.Key)));
            properties.Add("pachyMaps", run.PachyMaps.ToString(CultureInfo.InvariantCulture));
            return properties;
        }
        /// <summary>
        /// Builds the numeric metrics for an item's telemetry event. Counts are taken from both the
        /// work item and the run, and a null list counts as 0.
        /// </summary>
        private Dictionary<string, double> ItemMetrics(CirrusWorkItem item, ItemRun run, long totalMs) {
            var metrics = new Dictionary<string, double>();
            metrics.Add("uploads", item.Uploads == null ? 0 : item.Uploads.Count);
            metrics.Add("analyses", item.Analyses == null ? 0 : item.Analyses.Count);
            metrics.Add("skippedMembers", item.Skipped == null ? 0 : item.Skipped.Count);
            metrics.Add("copied", run.FilesCopied);
            metrics.Add("written", run.Written);
            metrics.Add("staged", run.Staged);
            metrics.Add("alreadyInWorking", run.AlreadyInWorking);
            metrics.Add("notConverted", run.NotConverted.Count);
            metrics.Add("sidecars", run.Sidecars);
            metrics.Add("pachyMaps", run.PachyMaps);
            metrics.Add("bytesCopied", run.BytesCopied);
            metrics.Add("copyMs", run.CopyMs);
            metrics.Add("bundleMs", run.BundleMs);
            metrics.Add("convertMs", run.ConvertMs);
            metrics.Add("stageMs", run.StageMs);
            metrics.Add("totalMs", totalMs);
            // Records the save-lane backlog last stored in mLastWaitingInSaveLane. It is read with
            // Volatile because another thread writes it.
            metrics.Add("waitingInSaveLane", Volatile.Read(ref mLastWaitingInSaveLane));
            IEnumerable<KeyValuePair<string, double>> memory = App.ReadMemoryMetrics(null);
            // Memory metrics are written through the indexer rather than Add, so a memory key that
            // matches an item key overwrites it instead of throwing.
            foreach (KeyValuePair<string, double> pair in memory) {
                metrics[pair.Key] = pair.Value;
            }
            return metrics;
        }
        /// <summary>
        /// Stores the UTC tick at which a working-folder name was staged. A repeated name only
        /// refreshes its tick.
        /// </summary>
        private void RememberStaged(string workingName) {
            lock (mStagedNames) {
                mStagedNames[workingName] = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // Bounds the map to MaxTrackedStagedNames by dropping the entry with the smallest
                // tick. It runs after the insert, so with a limit of 100 the 101st name pushes out
                // the oldest one. Finding the oldest scans every entry.
                if (mStagedNames.Count > MaxTrackedStagedNames) {
                    string oldest = mStagedNames.OrderBy(p => p.Value).First().Key;
                    mStagedNames.Remove(oldest);
                }
            }
        }

        /// <summary>
        /// Creates a unique scratch folder under the app's temporary folder, in WorkFolderName,
        /// named "&lt;utcTicks&gt;-&lt;sequence&gt;".
        /// </summary>
        private string CreateWorkDirectory() {
            // The atomic sequence keeps two calls in the same tick apart, for example "…500-7" and
            // "…500-8", so concurrent items never share a folder.
            long sequence = Interlocked.Increment(ref mWorkSequence);
            string path = Path.Combine(Windows.Storage.ApplicationData.Current.TemporaryFolder.Path, WorkFolderName,
                DateTimeOffset.UtcNow.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture) + "-"
                + sequence.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>
        /// Removes one scratch folder and its contents. A null or empty path, a missing folder and
        /// any delete error are all ignored.
        /// </summary>
        private static void DeleteWorkDirectory(string path) {
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            try {
                if (Directory.Exists(path)) {
                    Directory.Delete(path, true);
                }
            } catch {
                // The temp folder is swept wholesale when the connector stops.
            }
        }
        /// <summary>
        /// Deletes the whole WorkFolderName root, so every item's scratch folder goes at once. Any
        /// error is swallowed, and a folder that survives stays where it is.
        /// </summary>
        private static void CleanTempWork() {
            try {
                string root = Path.Combine(Windows.Storage.ApplicationData.Current.TemporaryFolder.Path, WorkFolderName);
                if (Directory.Exists(root)) {
                    Directory.Delete(root, true);
                }
            } catch {
            }
        }

        // ----------------------------------------------------------- probes

        public Task<CirrusProbeResult> TryProbeAsync() {
            // Runs the probe on the thread pool. Task.Run unwraps the inner task, so callers await
            // the CirrusProbeResult directly.
            return Task.Run(() => ProbeCoreAsync());
        }

        /// <summary>
        /// Probes in a fixed order: the chosen path, whether it exists, whether it can be listed,
        /// then the bucket contents. Each of the first three checks can return early with its own
        /// warning as the sentence. The rest of the result is then left at its defaults.
        /// </summary>
        private async Task<CirrusProbeResult> ProbeCoreAsync() {
            CirrusProbeResult result = new CirrusProbeResult();
            List<string> warnings = new List<string>();
            string chosen = null;
            try {
                // Any failure to resolve the granted folder is treated the same as no folder
                // having been chosen.
                chosen = await GetChosenFolderPathAsync().ConfigureAwait(false);
            } catch {
                chosen = null;
            }
            string driver = mFs.Driver;
            // With the Windows driver the probe uses a newly constructed adapter. For any other
            // driver it reuses the connector's own mFs.
            CirrusFileSystemAdapter probeFs = driver == CirrusArchiveShape.DriverWindows
                ? new CirrusFileSystemAdapter(driver) : mFs;
            // With no folder chosen, the result reports the adapter's root path so the user still
            // sees where the connector would look.
            if (string.IsNullOrEmpty(chosen)) {
                result.ProbedPath = probeFs.RootPath;
                warnings.Add("no CIRRUS data folder chosen yet");
                result.Sentence = warnings[0];
                return result;
            }
            result.ProbedPath = chosen;
            result.PathIsDriveAddressed = IsDriveLetterPath(chosen);
            CirrusIoFailure failure;
            // The failure kind is added in parentheses only when the adapter reported one. A plain
            // "does not exist" gives the bare message.
            if (!probeFs.DirectoryExists(chosen, out failure)) {
                warnings.Add("CIRRUS data folder not found at " + chosen
                    + (failure.Kind == CirrusIoFailureKind.None ? "" : " (" + failure.Kind.ToString() + ")"));
                // A path such as "Z:\scans" gets an extra hint, because a mapped drive letter can
                // vanish when the share disconnects.
                if (result.PathIsDriveAddressed) {
                    warnings.Add("the drive letter only exists while the network share is connected as a drive");
                }
                result.Sentence = warnings[0];
                return result;
            }
            CirrusArchiveLayout layout;
            CirrusIoFailure buckets;
            List<string> bucketNames = probeFs.ListBucketDirectoryNames(out layout, out buckets);
            // A listing failure is fatal only if it returned no names. A partial listing with some
            // names carries on and is counted.
            if (!buckets.IsNone() && bucketNames.Count == 0) {
                warnings.Add("the folder is there but its contents cannot be listed (" + buckets.Describe() + ")");
                result.Sentence = warnings[0];
                return result;
            }
            // A null layout is reported as ShapeUnrecognised, and the loop below then walks an
            // empty array.
            result.Shape = layout != null ? layout.Shape : CirrusArchiveShape.ShapeUnrecognised;
            int dataFiles = 0;
            // Counts each bucket by kind and adds up the file counts of the three recognised
            // kinds, treating a null Files list as 0. The default branch only counts unrecognised
            // directories and adds no files.
            foreach (CirrusUploadBucket bucket in layout == null ? new CirrusUploadBucket[0] : layout.UploadBuckets) {
                switch (bucket.Kind) {
                case CirrusBucketKind.BareUpscDday:
                    result.UpscDdayDirs++;
                    dataFiles += bucket.Files == null ? 0 : bucket.Files.Count;
                    break;
                case CirrusBucketKind.BareUpscSflday:
                    result.UpscSflDirs++;
                    dataFiles += bucket.Files == null ? 0 : bucket.Files.Count;
                    break;
                case CirrusBucketKind.SharedAguid:
                    result.AguidBuckets++;
                    dataFiles += bucket.Files == null ? 0 : bucket.Files.Count;
                    break;
                default:
                    result.UnrecognisedDirs++;
                    break;
                }
                // Eye letters are matched case-insensitively. Any eye value other than R or L is
                // not counted.
                if (string.Equals(bucket.Eye, "R", StringComparison.OrdinalIgnoreCase)) {
                    result.EyesR++;
                } else if (string.Equals(bucket.Eye, "L", StringComparison.OrdinalIgnoreCase)) {
                    result.EyesL++;
                }
            }
            result.DataFiles = dataFiles;
            // Keeps at most the first 8 bucket names for display.
            result.FirstBucketNames = bucketNames.Take(8).ToList();
            // Warns when neither UPSC bucket kind was found. Aguid buckets alone do not count as
            // acquisition records. If the layout identified other image kinds, it names them.
            if (result.UpscDdayDirs == 0 && result.UpscSflDirs == 0) {
                warnings.Add("no CIRRUS acquisition records were found in this folder");
                if (layout != null && layout.ActualDataKinds.Length > 0) {
                    warnings.Add("its image files appear to be " + string.Join(", ",
                        layout.ActualDataKinds.Select(k => k.ToString())) + " rather than CIRRUS records");
                }
            }
            // A null layout always adds this warning. That is why layout can be dereferenced
            // safely below when the warning list is empty.
            if (layout == null || layout.PatientBuckets.Count == 0) {
                warnings.Add("no per-patient donation buckets were found");
            }
            // Separates "records present but empty" from "no records". It fires only when at least
            // one UPSC bucket exists and the total file count is 0.
            if (dataFiles == 0 && (result.UpscDdayDirs > 0 || result.UpscSflDirs > 0)) {
                warnings.Add("the acquisition records are there but contain no image files");
            }
            // The archive shape is remembered for later telemetry only when the probe reaches this
            // point. Early returns leave the previous shape in place.
            mArchiveShape = result.Shape;
            result.Warnings = warnings;
            // With no warnings the sentence is the layout's own. Otherwise, for example, layout
            // sentence "X" with warnings a and b gives "X But: a; b.".
            result.Sentence = warnings.Count == 0
                ? layout.Sentence
                : (layout == null ? string.Empty : layout.Sentence + " But: ") + string.Join("; ", warnings) + ".";
            return result;
        }

        /// <summary>
        /// Returns true only for a letter followed by a colon, so "Z:\data" is true while
        /// "\\server\share", "C" and null are false.
        /// </summary>
        internal static bool IsDriveLetterPath(string path) {
            return !string.IsNullOrEmpty(path) && path.Length >= 2 && path[1] == ':'
                && char.IsLetter(path[0]);
        }

        // CIRRUS stamps acquisition records from its own clock, and a wrong clock is
        // a silent failure: a scan written half an hour ago carries a tomorrow date
        // folder, so it lands in no bucket named "today" and no replay window. Two
        // deliberately independent witnesses are read here: the Windows local clock
        // and the write time of the newest scan data file on the share. Disagreement
        // is a volunteer-actionable warning, not a guess.
        private static async Task ProbeClockAsync(CirrusFileSystemAdapter probeFs, string bucket, string name, long writeUtcTicks, CirrusProbeResult result, List<string> warnings) {
            // Both local times are formatted the same way with the UTC offset, for example
            // "2024-01-02 03:04:05 +01:00", so the user can compare the two on screen.
            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
            result.NowLocal = nowUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(bucket) && !string.IsNullOrEmpty(name)) {
                // The display name gets the right-eye folder as a prefix only when both R and L
                // buckets were counted. It then adds the cleaned day name and the file name,
                // joined with backslashes.
                result.NewestDataFile = (result.EyesR > 0 && result.EyesL > 0 ? CirrusArchiveShape.EyeRight + "\\" : "")
                    + CirrusArchiveShape.CleanDayName(bucket) + "\\" + name;
                // A non-positive write time is treated as unknown, so neither clock comparison
                // runs.
                if (writeUtcTicks > 0) {
                    DateTimeOffset written = new DateTimeOffset(writeUtcTicks, TimeSpan.Zero);
                    result.NewestDataFileLocal = written.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
                    string note;
                    // First comparison: the PC's current UTC time against the newest file's write
                    // time.
                    bool suspect = CirrusArchiveShape.ClockDisagrees(nowUtc.UtcDateTime.Ticks, writeUtcTicks, out note);
                    result.ClockSuspectNewestFile = suspect;
                    if (suspect) {
                        warnings.Add("your computer's clock and the CIRRUS acquisition folder's newest data file do not match ("
                            + (note ?? string.Empty) + "). That is a CIRRUS clock symptom: the machine stamps this folder from its own clock, and a wrong clock makes today's scans look like last year's to everything downstream");
                    }
                    uint attributes;
                    CirrusIoFailure failure;
                    // The full path is root\bucket\right-eye folder\bucket\name. The creation-time
                    // check below runs only if the file's attributes can be read with no failure.
                    if (probeFs.GetAttributes(probeFs.Combine(probeFs.Combine(probeFs.Combine(probeFs.Combine(
                            probeFs.RootPath, bucket), CirrusArchiveShape.EyeDirectoryNames[CirrusArchiveShape.EyeRight]), bucket), name),
                            out attributes, out failure) && failure.IsNone()) {
                        DateTimeOffset? created = null;
                        if (probeFs.GetCreationUtc(probeFs.Combine(probeFs.Combine(probeFs.Combine(probeFs.Combine(
                                probeFs.RootPath, bucket), CirrusArchiveShape.EyeDirectoryNames[CirrusArchiveShape.EyeRight]), bucket), name),
                                out created) && created != null) {
                            // Second comparison: the file's own write time against its creation
                            // time. This flags a mismatch inside the share even when the PC's
                            // clock agrees.
                            bool internalSuspect = CirrusArchiveShape.ClockDisagrees(writeUtcTicks, created.Value.UtcDateTime.Ticks, out note);
                            result.ClockSuspectNewestFileInternal = internalSuspect;
                            if (internalSuspect) {
                                warnings.Add("the newest acquisition data file's own write time and creation time disagree (" + (note ?? string.Empty) + ")");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses a storage query sorted by date and asks for just the first file, then records its
        /// display name and its last-modified time in local time.
        /// </summary>
        private static async Task ProbeNewestFileAsync(Windows.Storage.StorageFolder dataFiles, CirrusProbeResult result, List<string> warnings) {
            try {
                var newest = await dataFiles.CreateFileQuery(Windows.Storage.Search.CommonFileQuery.OrderByDate).
                    GetFilesAsync(0, 1).AsTask().ConfigureAwait(false);
                if (newest.Count > 0) {
                    // The bucket is the name of the file's parent directory, for example
                    // "D20240102" from "…\D20240102\x.dat", before it is passed to CleanDayName.
                    string bucketOfNewest = Path.GetFileName(Path.GetDirectoryName(newest[0].Path));
                    string candidateName = (result.EyesR > 0 && result.EyesL > 0 ? CirrusArchiveShape.EyeRight + "\\" : "")
                        + CirrusArchiveShape.CleanDayName(bucketOfNewest) + "\\" + newest[0].Name;
                    result.NewestDataFile = candidateName;
                    Windows.Storage.FileProperties.BasicProperties properties = await newest[0].GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
                    DateTimeOffset written = properties.DateModified;
                    result.NewestDataFileLocal = written.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
                }
            } catch (Exception ex) {
                warnings.Add("could not read the newest acquisition data file event time: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the folder the user granted through the future-access list token. It returns
        /// null when there is no token, when the lookup fails or returns nothing, or when the
        /// lookup throws.
        /// </summary>
        public Task<string> GetChosenFolderPathAsync() {
            return Task.Run(async () => {
                string token = CirrusArchiveLayout.GrantToken;
                if (string.IsNullOrEmpty(token)) {
                    return null;
                }
                try {
                    var folder = await Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.GetFolderAsync(token).AsTask().ConfigureAwait(false);
                    return folder == null ? null : folder.Path;
                } catch {
                    return null;
                }
            });
        }

        // ----------------------------------------------------------- status

        private void PublishFromEngine(LORVIDEX.Core.Zenlelio.CirrusProgress progress, LORVIDEX.Core.Zenlelio.CirrusTickMetrics metrics) {
            // A null progress is ignored, so the last published status stays as it was.
            if (progress == null) {
                return;
            }
            // The latest progress is stored first so that PublishStatus can fall back to its
            // sentence.
            lock (mStateLock) {
                mLastProgress = progress;
            }
            string state;
            string stage = null;
            // Only the four failure states set a stage. Reading, history and watching states take
            // the non-failure path below.
            switch (progress.State) {
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.FolderUnreachable:
                state = StateFolderUnreachable; stage = "cirrus-folder-unreachable"; break;
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.NotAllowed:
                state = StateAccessDenied; stage = "cirrus-access-denied"; break;
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.ShareNotAnswering:
                state = StateShareNotAnswering; stage = "cirrus-share-not-answering"; break;
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.CannotSave:
                state = StateCannotSave; stage = "cirrus-cannot-save"; break;
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.ReadingArchive:
                state = StateReadingArchive; break;
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.BringingHistory:
                state = StateBringingHistory; break;
            case LORVIDEX.Core.Zenlelio.CirrusHealthState.HistoryPaused:
                state = StateHistoryPaused; break;
            default:
                state = StateWatching; break;
            }
            // The diagnostic line always carries the engine's own words, not the calm
            // user sentence, so a support screenshot says exactly what happened.
            string detail = "reason=" + (progress.Reason ?? string.Empty) + " problem=" + (metrics == null ? string.Empty : (metrics.Problem ?? string.Empty)) + " " + progress.Describe();
            if (stage != null) {
                // For an unreachable or refused folder, the root is backed off from now and the
                // cached bucket listing is dropped, so the next listing starts over.
                if (progress.State == CirrusHealthState.FolderUnreachable || progress.State == CirrusHealthState.NotAllowed) {
                    BackOffRoot(DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    mFs.InvalidateBuckets();
                }
                // CurrentHealthState still holds the previous state at this point, so the
                // unreachable event is logged only on a change of state, not on every failing
                // tick.
                if (!string.Equals(CurrentHealthState, state, StringComparison.Ordinal)) {
                    LogUnreachable("engine", KindFor(progress.State), null, progress.Reason);
                }
                SetFailure(state, stage, detail, progress.Sentence);
            } else {
                SetHealthState(state, progress.Sentence);
            }
        }
        /// <summary>
        /// Records a failure state and publishes it. The status is refreshed on every call, but
        /// telemetry and the stage record go out only when the state or the stage differs from the
        /// last one. A failure repeated on every tick is therefore reported once.
        /// </summary>
        private void SetFailure(string state, string stage, string detail, string sentence) {
            bool newStage;
            lock (mStateLock) {
                newStage = !string.Equals(mHealthState, state, StringComparison.Ordinal) || !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);
                mHealthState = state;
                mLastFailureStage = stage;
                mHostSentence = sentence ?? string.Empty;
                mHostReason = detail ?? string.Empty;
            }
            PublishStatus();
            if (!newStage) {
                return;
            }
            ConnectorHealthTelemetry.Report(ConnectorName, state, stage, detail);
            RecordStageAsync(stage, detail);
        }

        /// <summary>
        /// Records a state that carries no failure detail and clears the reason. The failure stage
        /// is kept when the new state is itself a failure state.
        /// </summary>
        private void SetHealthState(string state, string sentence) {
            string previous;
            string previousStage;
            lock (mStateLock) {
                previous = mHealthState;
                previousStage = mLastFailureStage;
                mHealthState = state;
                if (Array.IndexOf(FailureStates, state) < 0) {
                    mLastFailureStage = null;
                }
                mHostSentence = sentence ?? string.Empty;
                mHostReason = string.Empty;
            }
            PublishStatus();
            // A recovery event is sent only on a move from a failure state to an active
            // non-failure state. Moving to stopped, disabled, stalled or starting does not count,
            // and neither does a first state with no previous one.
            if (Array.IndexOf(FailureStates, state) < 0 && state != StateStopped && state != StateDisabled
                && state != "stalled" && state != StateStarting
                && previous != null && Array.IndexOf(FailureStates, previous) >= 0) {
                // For example, "recoveredFrom=<previous state> stage=cirrus-share-not-answering",
                // or "(none)" when no stage was kept.
                string recovered = "recoveredFrom=" + previous + " stage=" + (previousStage ?? "(none)");
                ConnectorHealthTelemetry.Report(ConnectorName, state, "cirrus-recovered", recovered);
                RecordStageAsync("cirrus-recovered", recovered);
            }
        }
        /// <summary>
        /// Takes a consistent snapshot of the shared fields under the lock, then builds the status
        /// object outside it. The status is replaced as a whole rather than changed in place.
        /// </summary>
        private void PublishStatus() {
            string state;
            string sentence;
            string reason;
            LORVIDEX.Core.Zenlelio.CirrusProgress progress;
            lock (mStateLock) {
                state = mHealthState;
                sentence = mHostSentence;
                reason = mHostReason;
                progress = mLastProgress;
                string shape = mArchiveShape;
            }
            // An empty host sentence falls back to the engine's own sentence from the last
            // progress.
            if (string.IsNullOrEmpty(sentence) && progress != null) {
                sentence = progress.Sentence;
            }
            // Counters are read with Interlocked so that 64-bit values are never torn while other
            // threads increment them.
            mStatus = new CirrusConnectorStatus {
                HealthState = state,
                Sentence = sentence ?? string.Empty,
                Reason = reason ?? string.Empty,
                ArchivePath = mFs.RootPath,
                LastTickUtc = LastActivityUtc,
                Progress = progress,
                Running = IsArmed,
                IsFailure = Array.IndexOf(FailureStates, state) >= 0,
                AcquisitionsHanded = Interlocked.Read(ref mAcquisitionsHanded),
                FilesStaged = Interlocked.Read(ref mFilesStaged),
                FilesNotConverted = Interlocked.Read(ref mFilesNotConverted),
                AcquisitionsFailed = Interlocked.Read(ref mAcquisitionsFailed)
            };
        }
        /// <summary>
        /// Sends one CirrusUnreachable event carrying the phase, the failure kind, the exception
        /// type and HResult, the path, the archive shape and the adapter's stat details. A null
        /// exception leaves those exception fields empty.
        /// </summary>
        private void LogUnreachable(string phase, CirrusIoFailureKind kind, Exception ex, string reason = null) {
            try {
                const string eventName = "CirrusUnreachable";
                var properties = new Dictionary<string, string>();
                properties.Add("phase", phase ?? string.Empty);
                properties.Add("kind", kind.ToString());
                properties.Add("exceptionType", ex == null ? string.Empty : ex.GetType().Name);
                // For example, an HResult of 5 prints as "0x00000005". Negative values print as
                // their 32-bit two's-complement form.
                properties.Add("hresult", ex == null ? string.Empty : "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                properties.Add("reason", SafeText(reason, 300));
                properties.Add("archivePath", mFs.RootPath);
                properties.Add("shape", mArchiveShape ?? string.Empty);
                properties.Add("statMode", mFs.StatMode);
                properties.Add("directStatFailure", mFs.DirectStatFailure);
                App.LogTelemetry(eventName, null, properties);
            } catch {
                // Telemetry must never hold the loop.
            }
        }
        /// <summary>
        /// Reports parked items whose keys have not been seen before.
        /// </summary>
        private void ReportNewlyParked(LORVIDEX.Core.Zenlelio.CirrusDiscoveryEngine engine) {
            try {
                IReadOnlyList<LORVIDEX.Core.Zenlelio.CirrusParkedItem> parked = engine.ParkedItems ?? new LORVIDEX.Core.Zenlelio.CirrusParkedItem[0];
                List<LORVIDEX.Core.Zenlelio.CirrusParkedItem> fresh;
                lock (mStateLock) {
                    // The first call only seeds the seen-set with the items already parked and
                    // reports none of them. Only items parked afterwards produce events.
                    if (mParkedKeysSeen == null) {
                        mParkedKeysSeen = new HashSet<string>(parked.Select(p => p.Key), StringComparer.Ordinal);
                        return;
                    }
                    // Null items and items with a null key are skipped. New keys are marked seen
                    // inside the lock, so a key is never reported twice.
                    fresh = parked.Where(p => p != null && p.Key != null && !mParkedKeysSeen.Contains(p.Key)).ToList();
                    foreach (var item in fresh) {
                        mParkedKeysSeen.Add(item.Key);
                    }
                }
                // At most 20 events go out per call. Any others were already marked seen above, so
                // they are never reported.
                foreach (var item in fresh.Take(20)) {
                    const string eventName = "CirrusParked";
                    var properties = new Dictionary<string, string>();
                    properties.Add("key", item.Key);
                    properties.Add("isFile", item.IsFile.ToString());
                    properties.Add("reason", SafeText(item.Reason, 400));
                    properties.Add("day", item.Day ?? string.Empty);
                    properties.Add("eye", item.Eye ?? string.Empty);
                    App.LogTelemetry(eventName, null, properties);
                    string stage = "cirrus-parked";
                    RecordStageAsync(stage, "key=" + item.Key + " file=" + item.IsFile + " reason=" + SafeText(item.Reason, 300));
                }
            } catch {
                // A forensic write must never hold the loop.
            }
        }
        /// <summary>
        /// Returns null for null progress. This lets the caller treat missing progress and missing
        /// data the same way.
        /// </summary>
        internal static int? ClockSuspectAppearancesOf(LORVIDEX.Core.Zenlelio.CirrusProgress p) {
            return p == null ? null : p.ClockSuspectAppearances;
        }
        private void ReportClockSuspect(LORVIDEX.Core.Zenlelio.CirrusProgress progress) {
            try {
                int? suspects = ClockSuspectAppearancesOf(progress);
                // A count of zero, a negative count or no count sends nothing.
                if (suspects == null || suspects.Value <= 0) {
                    return;
                }
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                long last = Interlocked.Read(ref mLastClockSuspectTelemetryUtcTicks);
                // Throttles the event to once per hour; a stored tick of 0 means it has never been
                // sent. For example, after a send at 10:00, a call at 10:40 is skipped and a call
                // at 11:05 sends again.
                if (last != 0 && now - last < TimeSpan.FromHours(1).Ticks) {
                    return;
                }
                Interlocked.Exchange(ref mLastClockSuspectTelemetryUtcTicks, now);
                const string eventName = "CirrusClockSuspect";
                var properties = new Dictionary<string, string>();
                properties.Add("route", ConnectorName);
                // The PC's local clock is sent so the event can be set against the scan dates it
                // complains about.
                properties.Add("pcClockLocal", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                var metrics = new Dictionary<string, double>();
                metrics.Add("clockSuspectAppearances", suspects.Value);
                App.LogTelemetry(eventName, null, properties, metrics);
                RecordStageAsync("cirrus-clock-suspect", "clockSuspectAppearances=" + suspects.Value.ToString(CultureInfo.InvariantCulture)
                    + " (scans written in the last day carry a capture date more than 14 days old: the CIRRUS clock looks wrong)");
            } catch {
                // Telemetry must never hold the loop.
            }
        }

        /// <summary>
        /// The number of items currently retrying, as last written by ReportOwedChanges.
        /// </summary>
        public int OwedCount {
            get {
                return Volatile.Read(ref mOwedCount);
            }
        }

        private void ReportOwedChanges(CirrusTickResult result) {
            try {
                // The owed count is written before the null check, so it stays current even on
                // ticks that report no changes.
                Volatile.Write(ref mOwedCount, result.Retrying);
                if (result.OwedChanges == null) {
                    return;
                }
                foreach (CirrusOwedChange change in result.OwedChanges) {
                    if (change == null) {
                        continue;
                    }
                    // A change that made an item owed is "ImageOwed". A cleared item is
                    // "ImageOwedSaved" when it was emitted or already in the cloud, and
                    // "ImageOwedGone" for any other outcome.
                    string eventName = change.BecameOwed ? "ImageOwed"
                        : change.Outcome == CirrusOutcome.Emitted || change.Outcome == CirrusOutcome.AlreadyInCloud ? "ImageOwedSaved" : "ImageOwedGone";
                    var properties = new Dictionary<string, string>();
                    properties.Add("connector", ConnectorName);
                    properties.Add("lane", change.Lane == CirrusLane.Live ? "live" : "history");
                    properties.Add("key", change.Key ?? "(none)");
                    properties.Add("reason", SafeText(change.Reason, 300));
                    properties.Add("outcome", change.Outcome.ToString());
                    properties.Add("attempts", change.Failures.ToString(CultureInfo.InvariantCulture));
                    properties.Add("owedNow", result.Retrying.ToString(CultureInfo.InvariantCulture));
                    if (!change.BecameOwed) {
                        properties["via"] = change.Outcome == CirrusOutcome.AlreadyInCloud ? "alreadyIn"
                            : change.Outcome == CirrusOutcome.Emitted ? "retry" : "gone";
                        // Ticks divided by 600,000,000 gives minutes, since there are 10,000,000
                        // ticks per second. For example, 18,000,000,000 ticks owed is "30.0". A
                        // start time in the future clamps to 0, and a missing start time prints
                        // "(unknown)".
                        properties["owedMinutes"] = change.OwedSinceTicks <= 0
                            ? "(unknown)" : Math.Max(0D, Math.Round((DateTime.UtcNow.Ticks - change.OwedSinceTicks) / 600000000.0, 1))
                                .ToString("0.0", CultureInfo.InvariantCulture);
                    }
                    App.LogTelemetry(eventName, null, properties);
                    RecordStageAsync(change.BecameOwed ? "cirrus-owed" : "cirrus-owed-cleared",
                        "key=" + change.Key + " outcome=" + change.Outcome + " attempts=" + change.Failures.ToString(CultureInfo.InvariantCulture)
                        + " reason=" + SafeText(change.Reason, 200));
                }
            } catch {
                // Telemetry must never hold the loop.
            }
        }

        /// <summary>
        /// Adds one engine tick's metrics to the current window's counters and to the per-step
        /// timings. Null metrics are ignored.
        /// </summary>
        private void RecordTickWindow(LORVIDEX.Core.Zenlelio.CirrusTickMetrics metrics) {
            if (metrics == null) {
                return;
            }
            Interlocked.Increment(ref mWindowTicks);
            Interlocked.Add(ref mWindowBucketsRelisted, metrics.BucketsRelisted);
            Interlocked.Add(ref mWindowHeaderReads, metrics.HeaderReads);
            Interlocked.Add(ref mWindowCloudSkipped, metrics.CloudSkipped);
            Interlocked.Add(ref mWindowCloudChecks, metrics.CloudChecks);
            Interlocked.Add(ref mWindowCloudLookupsSkipped, metrics.CloudLookupsSkipped);
            Interlocked.Add(ref mWindowEmittedLive, metrics.EmittedLive);
            Interlocked.Add(ref mWindowEmittedHistory, metrics.EmittedHistory);
            Interlocked.Add(ref mWindowEmittedFollowUp, metrics.EmittedFollowUp);
            // Keeps the slowest tick seen in the window.
            long worst = Interlocked.Read(ref mWindowMaxTickMs);
            if (metrics.TotalMs > worst) {
                Interlocked.Exchange(ref mWindowMaxTickMs, metrics.TotalMs);
            }
            // Keeps only the latest non-empty problem text, so a tick with no problem does not
            // clear an earlier one.
            if (!string.IsNullOrEmpty(metrics.Problem)) {
                mWindowLastProblem = metrics.Problem;
            }
            mSteps.Record("engine", metrics.TotalMs);
            mSteps.Record("listing", metrics.ListingMs);
            mSteps.Record("headers", metrics.HeaderMs);
            mSteps.Record("plan", metrics.PlanMs);
            mSteps.Record("persist", metrics.PersistMs);
        }

        /// <summary>
        /// Totals the work handed to the host: acquisitions, follow-ups and staged files.
        /// </summary>
        private long HostWorkCount() {
            return Interlocked.Read(ref mAcquisitionsHanded) + Interlocked.Read(ref mFollowUpsHanded) + Interlocked.Read(ref mFilesStaged);
        }
    }
}
