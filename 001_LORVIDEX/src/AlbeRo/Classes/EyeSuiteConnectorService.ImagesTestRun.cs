/*
 * Runs a one-off photo check against an EyeSuite database, and reports image telemetry for the
 * connector service. RunImagesTest reads the image list over a MySQL wire connection and closes
 * that connection before touching any folders. It then samples files through a UWP folder probe
 * wrapped in a root guard, and turns the diagnostics report into a folder check, user-facing lines
 * and a stage record. Any exception becomes a failed test result instead of propagating.
 * AddImageTelemetry copies settings, the last image plan's counts and interlocked counters into
 * telemetry dictionaries. The rest of the file holds shared timing constants, the lazily created
 * singleton, a lookup result holder and the pass context constructor.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using Windows.Storage;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.EyeSuite.Report;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Static, so it reads no instance fields; everything it needs comes in through its
        /// parameters. isUnsent is handed to diagnostics so that sampling can tell unsent photos
        /// apart from already-sent ones.
        /// </summary>
        private static EyeSuiteImagesTest RunImagesTest(EyeSuiteConnectionSettings settings, StorageFolder chosen, EyeSuiteImageRoots roots,
            string chosenDevice, List<string> devices, bool quick, Func<EyeSuiteImageRecord, bool> isUnsent)
        {
            string password;
            // A missing stored credential is not an error here: the options are built with a null
            // password and the connection attempt decides the outcome.
            if (!EyeSuiteCredentials.TryGet(settings.User, out password))
            {
                password = null;
            }
            var options = settings.ToOptions(password, ConnectTimeout, SocketReadTimeout, TimeSpan.FromSeconds(60));
            // Clears the local once the options exist, so no later code in this method can reach
            // the password through it.
            password = null;
            try
            {
                EyeSuiteImageListRead list;
                // The connection lives only for the list read and is disposed before any file
                // probing, so slow folders never hold a database connection open.
                using (var client = MySqlWireClient.Connect(options, CancellationToken.None))
                {
                    list = EyeSuiteImageList.FromDatabase(client, new EyeSuiteImageListOptions(), CancellationToken.None, null);
                }
                // A database without the photo table still counts as a successful test (ok=True),
                // because there is simply nothing to send.
                if (!list.TablePresent)
                {
                    RecordStageAsync("eyesuite-images-test", "ok=True tablePresent=False server=" + settings.Describe());
                    return new EyeSuiteImagesTest(true, new[] { "This EyeSuite has no imaging module (no photo table), so there are no photos to send." })
                    {
                        Summary = "Photos: this EyeSuite has no imaging module, so there are no photos to send.",
                    };
                }
                // Each probe step is bounded by ImageStepTimeout (10 s). The guard wraps the probe
                // so roots that time out are collected in TimedOutRoots for the stage record.
                var probe = new EyeSuiteUwpFileProbe(roots, chosen, ImageStepTimeout);
                var guard = new EyeSuiteRootGuardProbe(probe, null);
                // CRC checks go through the same probe, so they obey the same folder roots and
                // timeout.
                var diagnostics = new EyeSuiteImagingDiagnosticsOptions
                {
                    CrcCheck = (image, path) => probe.CheckCrc(image, path),
                    SampleSendableOnly = true,
                    IsUnsent = isUnsent,
                };
                // Quick mode cuts sampling to one file per root and one CRC check; otherwise the
                // diagnostics defaults apply.
                if (quick)
                {
                    diagnostics.FileSamplePerRoot = 1;
                    diagnostics.CrcSampleSize = 1;
                }
                var report = EyeSuiteImagingDiagnostics.Run(list.Images, roots, guard, diagnostics);
                var check = EyeSuiteImageFolderCheck.FromReport(report, roots, DateTime.Now);
                // The first unreachable root is kept separately and returned to the caller as
                // RecordedRoot.
                var recordedRoot = check.FirstNotReachable;
                // When no photos folder was chosen, null is passed as its path.
                var summary = EyeSuiteImageCardText.TestSummary(check, chosen == null ? null : chosen.Path, report.Rows, CultureInfo.CurrentCulture);
                var lines = new List<string> { summary };
                lines.AddRange(report.Lines);
                // Only one drive-path line is ever added. The saves-on-this-PC note wins;
                // otherwise ShowsDrivePathAdvice decides from whether any files were found and
                // whether a folder was chosen.
                if (roots.SavesOnThisPc)
                {
                    lines.Add("Every PC that takes photos saves them on this PC (ticked under Advanced): drive paths EyeSuite stored are opened here.");
                }
                else if (EyeSuiteImageCardText.ShowsDrivePathAdvice(check.FilesFound > 0, chosen != null))
                {
                    lines.Add("Drive paths EyeSuite stored (C:\\...) are not opened here: choose the photos folder, or tick 'Every PC that takes photos saves them on this PC' (Advanced) only if that is true."
                        + (roots.ThisPcRoot != null
                            ? " This PC's own EyeSuite photo folder is " + roots.ThisPcRoot + " (used only to look for a moved photo, checked by its checksum)."
                            : string.Empty));
                }
                // Counts photos that are not held, have an unknown CRC and point at a drive path.
                // For example, 3 such photos give "3 photos have no checksum…", while 1 gives "1
                // photo has…".
                var noChecksum = list.Images.Count(image => !image.IsHeld && image.CrcUnknown && EyeSuiteImagePath.IsDrivePath(image.MainPath));
                if (noChecksum > 0 && !roots.SavesOnThisPc)
                {
                    lines.Add(noChecksum.ToString("N0", CultureInfo.CurrentCulture) + (noChecksum == 1 ? " photo has" : " photos have")
                        + " no checksum and a drive path: held until 'Every PC that takes photos saves them on this PC' is ticked (Advanced), if that is true.");
                }
                // Images without a capture time sort as DateTime.MinValue, so they come last. If
                // every image is held, newest is null and no device line is added.
                var newest = list.Images
                    .Where(image => !image.IsHeld)
                    .OrderByDescending(image => image.CaptureTime ?? DateTime.MinValue)
                    .FirstOrDefault();
                if (newest != null)
                {
                    lines.Add("Photos go to the DradeZa device '" + EyeSuiteImageIdentity.DeviceNameFor(newest, chosenDevice, devices) + "'.");
                    var replaced = EyeSuiteImageIdentity.DeviceReplacedNote(newest, chosenDevice, devices);
                    if (replaced != null)
                    {
                        lines.Add(replaced);
                    }
                }
                // Read after diagnostics have run, so it reflects any timeout hit during sampling
                // or CRC checks.
                if (probe.TimedOut)
                {
                    lines.Add("A folder did not answer in time. Choose the folder EyeSuite saves photos in, then test again.");
                }
                // Numbers use the invariant culture so the record parses the same on every PC.
                // SafeText caps the timed-out root list at 300 characters and the root list at
                // 1500. Each root appears as root:rows:found/sampled, for example
                // "D:\Photos:120:4/5", and an empty root string is written as "(empty)".
                RecordStageAsync("eyesuite-images-test", "ok=True server=" + settings.Describe()
                    + " rows=" + report.Rows.ToString(CultureInfo.InvariantCulture)
                    + " quick=" + quick
                    + " folderCheck=" + check.State
                    + " filesFound=" + check.FilesFound.ToString(CultureInfo.InvariantCulture) + "/" + check.FilesLooked.ToString(CultureInfo.InvariantCulture)
                    + " foldersReachable=" + check.FoldersReachable.ToString(CultureInfo.InvariantCulture)
                    + " foldersNotReachable=" + check.FoldersNotReachable.ToString(CultureInfo.InvariantCulture)
                    + " firstNotReachable=" + (check.FirstNotReachable ?? "none")
                    + " ready=" + report.Ready.ToString(CultureInfo.InvariantCulture)
                    + " videos=" + report.Videos.ToString(CultureInfo.InvariantCulture)
                    + " crcMatch=" + report.CrcMatch.ToString(CultureInfo.InvariantCulture)
                    + " crcMismatch=" + report.CrcMismatch.ToString(CultureInfo.InvariantCulture)
                    + " crcNotFound=" + report.CrcNotFound.ToString(CultureInfo.InvariantCulture)
                    + " crcZero=" + report.CrcZero.ToString(CultureInfo.InvariantCulture)
                    + " thisPc=" + settings.IsThisPc
                    + " savesOnThisPc=" + roots.SavesOnThisPc
                    + " thisPcRoot=" + (roots.ThisPcRoot ?? "none")
                    + " timedOutRoots=" + SafeText(string.Join(" | ", guard.TimedOutRoots), 300)
                    + " photosFolder=" + (chosen == null ? "off" : chosen.Path)
                    + " roots=" + SafeText(string.Join(" | ", report.Roots.Select(root =>
                        (root.Root.Length == 0 ? "(empty)" : root.Root) + ":"
                        + root.Rows.ToString(CultureInfo.InvariantCulture) + ":"
                        + root.SampledFound.ToString(CultureInfo.InvariantCulture) + "/"
                        + root.Sampled.ToString(CultureInfo.InvariantCulture))), 1500));
                return new EyeSuiteImagesTest(true, lines)
                {
                    FolderCheck = check,
                    RecordedRoot = recordedRoot,
                    Summary = summary,
                };
            }
            catch (Exception error)
            {
                // Any exception in the try block lands here, from connecting through building the
                // report. The user sees only the exception type name, and the stage record keeps
                // its message trimmed to 300 characters.
                RecordStageAsync("eyesuite-images-test", "ok=False server=" + settings.Describe()
                    + " exceptionType=" + error.GetType().Name + " message=" + SafeText(error.Message, 300));
                return new EyeSuiteImagesTest(false, new[] { "The photo test could not read EyeSuite's database (" + error.GetType().Name + "). Press Test connection first." })
                {
                    Summary = "Photos: could not be checked (" + error.GetType().Name + ").",
                };
            }
        }

        /// <summary>
        /// alsoSendImages is always written; every other image property and metric is added only
        /// when sending images is switched on.
        /// </summary>
        private void AddImageTelemetry(IDictionary<string, string> properties, IDictionary<string, double> metrics)
        {
            var alsoSend = AlsoSendImages;
            properties["alsoSendImages"] = alsoSend ? "True" : "False";
            if (!alsoSend)
            {
                return;
            }
            properties["imagesFolder"] = ConfigService.HasEyeSuiteImagesGrant() ? "set" : "off";
            properties["imagesFolderState"] = ImagesFolderState.ToString();
            // The database id is read with Volatile.Read because other threads may replace it.
            var firstSent = FirstSentFor(Volatile.Read(ref mDatabaseId));
            // Three states: "none" when no key is recorded, "seen" when it has been seen, and
            // "shown" otherwise.
            properties["imagesFirstSent"] = firstSent.Key == null ? "none" : firstSent.Seen ? "seen" : "shown";
            properties["imageDevice"] = string.IsNullOrEmpty(ImageDeviceChoice) ? "automatic" : "chosen";
            // The plan is read once, so every count below comes from the same plan object even if
            // a newer plan is published meanwhile.
            var counts = LastImagePlan;
            metrics["images"] = counts.Images;
            metrics["imagesVideo"] = counts.Videos;
            metrics["imagesAlreadySent"] = counts.AlreadySent;
            metrics["imagesTodayPending"] = counts.TodayPending;
            metrics["imagesHistoryPending"] = counts.HistoryPending;
            metrics["imagesHeld"] = counts.HeldBack;
            metrics["imagesFileWaiting"] = counts.FileWaiting;
            metrics["imagesSaveFailed"] = counts.SaveFailed;
            // Interlocked.Read gives an atomic 64-bit read of counters that other threads
            // increment, including on 32-bit processes.
            metrics["imagesUnreadable"] = Interlocked.Read(ref mImagesUnreadable);
            metrics["imagesTooLarge"] = Interlocked.Read(ref mImagesTooLarge);
            metrics["imagesCrcMismatch"] = Interlocked.Read(ref mImagesCrcMismatch);
            metrics["imagesSent"] = Interlocked.Read(ref mImagesSent);
            metrics["imagesCloudSkipped"] = Interlocked.Read(ref mImagesCloudSkipped);
            metrics["imagesChartHeld"] = Interlocked.Read(ref mImagesChartHeld);
            metrics["imagesChangedSinceSent"] = counts.ChangedSinceSent;
            metrics["imagesMoved"] = counts.HeldFor(EyeSuiteImageHold.MovedToAnotherPatient);
            metrics["imagesFileUnavailable"] = counts.HeldFor(EyeSuiteImageHold.FileUnavailable);
            metrics["imagesSettling"] = counts.Settling;
            metrics["imagesNoChecksumOnDrive"] = counts.HeldFor(EyeSuiteImageHold.NoChecksumOnDrivePath);
            // A null held-in-scope collection is reported as 0.
            metrics["imagesHeldInScope"] = mImagesHeldInScope == null ? 0 : mImagesHeldInScope.Count;
            properties["imagesSavedOnThisPc"] = ImagesSavedOnThisPc ? "True" : "False";
            properties["imagesThisPcRoot"] = Volatile.Read(ref mImagesThisPcRoot) == null ? "none" : "set";
        }

        /// <summary>
        /// Staging names for this connector: the "eyesuite-stage" prefix with an empty second
        /// array.
        /// </summary>
        internal static readonly ConnectorStagingNames sStaging =
            new ConnectorStagingNames("eyesuite-stage", new string[0]);

        /// <summary>
        /// Interval between regular polling passes.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long a database connection may be reused, and how long to wait before retrying after
        /// a failure. Stage records are throttled to one per five minutes.
        /// </summary>
        private static readonly TimeSpan DatabaseMaxAge = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DatabaseRetryAfterFailure = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StageThrottle = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Connection timeout, also used by the photo test's connection options.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Per-read socket timeout, passed into the photo test's options. QueryTimeout below bounds
        /// whole queries instead.
        /// </summary>
        private static readonly TimeSpan SocketReadTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromMinutes(2);

        private static readonly TimeSpan FolderLookupTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan FolderIndexMaxAge = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan CloudCheckTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan FailedUnitRetry = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan RepeatedFailureRetry = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan NotSupportedRetry = TimeSpan.FromHours(6);
        private static readonly TimeSpan ChartHoldRecheck = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Lazy uses its default thread-safe mode, so only one service instance is ever created,
        /// even when first accessed from several threads at once.
        /// </summary>
        private static readonly System.Lazy<EyeSuiteConnectorService> sInstance =
            new System.Lazy<EyeSuiteConnectorService>(() => { return new EyeSuiteConnectorService(); });
        /// <summary>
        /// Carries the outcome of a lookup in the connector's own folder: the file found, its bytes
        /// and size, and whether the manifest agrees.
        /// </summary>
        private sealed class OwnLookupResult
        {
            internal EyeSuiteOwnLookup Lookup;
            internal string FileName;
            internal byte[] Bytes;
            internal long Size;
            internal bool ManifestAgrees;
            internal string FolderPath;
            internal string Detail;
        }

        private static readonly TimeSpan FailureHold = TimeSpan.FromMinutes(1);

        private static readonly TimeSpan IncompleteRetryWindow = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Works out to 30 minutes plus 6 hours, so a sighting outlives the retry window by 6
        /// hours.
        /// </summary>
        private static readonly TimeSpan IncompleteSightingKeptFor = EyeSuiteConnectorService.IncompleteRetryWindow + TimeSpan.FromHours(6);

        /// <summary>
        /// Started at type initialisation. It is a monotonic clock, so intervals measured with it
        /// are unaffected by changes to the wall clock.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch sDripClock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Catch-up covers at most 30 days; its progress is saved every minute, with a 2-hour
        /// overlap margin.
        /// </summary>
        private static readonly TimeSpan CatchUpLimit = TimeSpan.FromDays(30);

        private static readonly TimeSpan CatchUpPersistEvery = TimeSpan.FromMinutes(1);

        private static readonly TimeSpan CatchUpMargin = TimeSpan.FromHours(2);

        /// <summary>
        /// Built once by BuildFailureStates when the type is initialised.
        /// </summary>
        private static readonly string[] FailureStates = BuildFailureStates();

        private static readonly TimeSpan TableCloudTimeout = TimeSpan.FromSeconds(20);

        private static readonly TimeSpan LiveBusyAfterHandOver = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan CloudDeferStep = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CloudDeferLimit = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan SnapshotStaleAfter = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan ManualRequestLifetime = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan ManualDoneShownFor = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Bounds each folder probe step in the photo test; ImageReadTimeout bounds a whole image
        /// read.
        /// </summary>
        private static readonly TimeSpan ImageStepTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ImageReadTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ImagesTestTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PhotoHandoffWatchFor = TimeSpan.FromHours(12);
        private static readonly TimeSpan SizeCountFolderTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan SaveFailureCloudBudgetPerPass = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan SaveFailureRecheckUnlisted = TimeSpan.FromHours(6);
        private static readonly TimeSpan SaveFailureRecheckRetrying = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SaveFailureRecheckNeedsPerson = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan PreviewKeptFor = TimeSpan.FromDays(1);
        private static readonly TimeSpan ProtectedFolderLookup = TimeSpan.FromSeconds(5);

        private sealed partial class EyeSuitePassContext
        {
            /// <summary>
            /// Starts with an empty trends object built from two nulls, so readers never find this
            /// property null.
            /// </summary>
            internal EyeSuiteSentTrends SentTrends { get; set; } = new EyeSuiteSentTrends(null, null);

            /// <summary>
            /// Holds everything one pass needs: the open client, settings, records, units, pause
            /// state, options, the device name, the connector's own folder and a generation number.
            /// </summary>
            internal EyeSuitePassContext(MySqlWireClient client, EyeSuiteConnectionSettings settings,
                IReadOnlyList<EyeSuiteExamRecord> records, IReadOnlyList<EyeSuitePrintoutUnit> units,
                EyeSuitePauseReason pause, EyeSuitePlanOptions options, string deviceName,
                StorageFolder ownFolder, EyeSuiteOwnFolderState ownFolderState,
                bool recreateWhenOwnUnavailable, int generation, CancellationToken ct)
            {
                RecreateWhenOwnUnavailable = recreateWhenOwnUnavailable;
                Client = client;
                Settings = settings;
                Records = records;
                // Null units become an empty array, so code using the context can enumerate Units
                // without a null check.
                Units = units ?? new EyeSuitePrintoutUnit[0];
                Pause = pause;
                Options = options;
                DeviceName = deviceName;
                OwnFolder = ownFolder;
                OwnFolderState = ownFolderState;
                Generation = generation;
                Ct = ct;
            }
        }
    }
}
