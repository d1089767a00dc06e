/*
 * Runs a self-update of the packaged app from an AppInstaller descriptor fetched from a fixed URI.
 * ApplyAsync reads the descriptor and builds a plan through FeedlessSelfUpdate. It downloads and
 * identity-checks each package into a per-version cache folder, then installs either through
 * PackageManager's AppInstaller-file call or from the downloaded files, logging each stage as
 * UpdateAutoApply telemetry. Progress is kept as strings in LocalSettings: a hop record written
 * before each deployment and read by ReportHopOnStartup on the next launch, plus landing-failure
 * and nightly-failure records that BuildPlan uses to refuse further attempts. A static flag, set
 * when a deployment call never ends, makes every later ApplyAsync in the same process fail at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Updates;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Updates the app without a publish feed. It reads the AppInstaller descriptor and
    /// plans the update. It then downloads the packages and checks their identity. Last,
    /// it installs them through the Windows feed or from the downloaded files.
    /// </summary>
    internal static class FeedlessUpdateInstaller
    {
        /// <summary>
        /// A new Uri is built on each read; ApplyAsync captures it once, so the descriptor fetch,
        /// the plan, the telemetry and the Windows feed install all use the same instance.
        /// </summary>
        public static Uri FeedUri
        {
            get { return new Uri("https://updates.example/lorvidex/pilot/latest/LORVIDEX.appinstaller"); }
        }

        /// <summary>
        /// Holds the feed version last handed to the Windows feed install. It is written after each
        /// such attempt and by ReportHopOnStartup when a windows-feed hop did not land, and
        /// ShouldTryWindowsFeedInstall receives it.
        /// </summary>
        const string RefusedFeedVersionSettingKey = "autoUpdateFeedlessRefusedVersion";
        const string HopSettingKey = "autoUpdateFeedlessHop";
        /// <summary>
        /// An opaque record kept by FeedlessSelfUpdate.RecordLandingFailure; it is cleared once the
        /// app starts on the hop's target.
        /// </summary>
        const string LandingFailuresSettingKey = "autoUpdateFeedlessLandingFailures";
        /// <summary>
        /// An opaque record built by FeedlessSelfUpdate.RecordFailure and keyed with NightKey;
        /// PreflightBlock expects three '|' fields with a four-part version first.
        /// </summary>
        const string FailuresTodaySettingKey = "autoUpdateFeedlessFailuresToday";
        /// <summary>
        /// This class only removes this key, after a hop that did not land.
        /// </summary>
        const string AppliedViaSettingKey = "autoUpdateAppliedVia";
        /// <summary>
        /// Downloads go to LocalCacheFolder/feedless-update/&lt;target version&gt;/, one subfolder
        /// per version, so PruneDownloads can judge each folder by its name.
        /// </summary>
        const string DownloadFolderName = "feedless-update";

        /// <summary>
        /// Used both as HttpClient.Timeout and as a per-file cancellation timer in
        /// DownloadOneAsync, so each file gets its own 20 minutes rather than the whole set sharing
        /// them.
        /// </summary>
        static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(20);
        /// <summary>
        /// These are the deadlines RunDeploymentAsync waits before it cancels a deployment call.
        /// </summary>
        static readonly TimeSpan WindowsFeedInstallTimeout = TimeSpan.FromMinutes(5);
        static readonly TimeSpan LocalInstallTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// This is the extra wait after Cancel; a call that has not ended by then is marked
        /// Unsettled, so a local install can hold ApplyAsync for up to 10 + 2 = 12 minutes.
        /// </summary>
        static readonly TimeSpan CancelSettleTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Returned means the deployment call finished successfully while this process was still
        /// running. Deferred means the caller's gate blocked an install after the download. Failed
        /// covers every other stop, including a refusal by the plan.
        /// </summary>
        internal enum ApplyOutcome
        {
            Failed,
            Deferred,
            Returned
        }

        /// <summary>Nonempty when this install can never run, whatever the feed says.</summary>
        public static string ReadEligibilityBlock()
        {
            try
            {
                // The signature kind's enum name is passed as text; FeedlessSelfUpdate decides
                // which kinds block.
                return FeedlessSelfUpdate.EligibilityBlock(Package.Current.SignatureKind.ToString());
            }
            catch (Exception ex)
            {
                // A failure to read the package is itself a block, with the exception type
                // appended, e.g. unknown-signature:InvalidOperationException.
                return "unknown-signature:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// The pure part of the plan: parses, compares, checks identity and architecture.
        /// Downloads nothing, resolves nothing, changes nothing.
        /// </summary>
        public static string CheckPlan(string descriptorText, out string detail)
        {
            detail = null;
            try
            {
                // Passing false skips the daily pause, so this preview can report did-not-land but
                // never paused-today.
                FeedlessUpdatePlan plan = BuildPlan(descriptorText, FeedUri, false);
                detail = plan.Detail;
                return plan.BlockReason;
            }
            catch (Exception ex)
            {
                // Any exception from parsing or from reading package data becomes plan-failed,
                // with the full exception text in detail.
                detail = ex.ToString();
                return "plan-failed";
            }
        }

        // ---------------------------------------------------------------- apply path

        /// <summary>
        /// One update attempt. recheckBeforeClose is the caller's last gate; a null gate
        /// defers the install.
        /// </summary>
        public static async Task<ApplyOutcome> ApplyAsync(string appliedVia, string methodOverride, Func<string> recheckBeforeClose)
        {
            // A deployment call left running earlier in this process blocks every further attempt,
            // without logging and without fetching the feed.
            if (HasUnsettledCall)
            {
                return ApplyOutcome.Failed;
            }
            Uri feedUri = FeedUri;
            // The descriptor fetch belongs to ScheduledUpdateService; a null DescriptorText is the
            // only failure signal checked here.
            ScheduledUpdateService.FeedCheckOutcome fetched = await ScheduledUpdateService.ReadFeedAvailabilityAsync(feedUri);
            if (fetched.DescriptorText == null)
            {
                Log("feedless-plan-refused", appliedVia, new Dictionary<string, string>
                {
                    { "reason", "feed-unreadable" },
                    { "detail", fetched.Detail ?? "no descriptor" },
                    { "feedUrl", feedUri.AbsoluteUri }
                });
                return ApplyOutcome.Failed;
            }

            // Passing true adds the three-failures-per-night pause on top of the plan's own
            // checks.
            FeedlessUpdatePlan plan = BuildPlan(fetched.DescriptorText, feedUri, true);
            if (!plan.CanRun)
            {
                // paused-today returns quietly, so a paused version does not log a refusal on
                // every attempt during the pause.
                if (plan.BlockReason != "paused-today")
                {
                    Log("feedless-plan-refused", appliedVia, new Dictionary<string, string>
                    {
                        { "reason", plan.BlockReason },
                        { "detail", plan.Detail ?? string.Empty },
                        { "feedUrl", feedUri.AbsoluteUri },
                        { "feedVersion", plan.TargetVersion == null ? "unknown" : plan.TargetVersion.ToString() }
                    });
                }
                return ApplyOutcome.Failed;
            }
            string feedVersion = plan.TargetVersion.ToString();
            string folder = Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, DownloadFolderName, feedVersion);
            DownloadResult downloaded = await DownloadAsync(plan, appliedVia, folder);
            if (downloaded == null)
            {
                // A failed download counts toward the nightly pause. The folder is left in place,
                // so files that were already verified can be reused on the next attempt.
                RecordFailure(plan.TargetVersion);
                return ApplyOutcome.Failed;
            }

            // The caller's gate is checked again before anything is installed.
            string gate0 = Recheck(recheckBeforeClose);
            // Any non-null string from Recheck blocks, including no-gate when the caller gave no
            // gate; the verified download stays cached for the next attempt.
            if (gate0 != null)
            {
                LogDeferred(appliedVia, feedVersion, gate0, "before-install");
                return ApplyOutcome.Deferred;
            }

            // Only the scheduler tries the Windows feed install, and only while no attempt
            // has been refused before for this exact version; every other caller installs
            // from the downloaded files directly.
            bool tryWindowsFeed =
                string.Equals(appliedVia, "scheduled-auto", StringComparison.Ordinal) &&
                FeedlessSelfUpdate.ShouldTryWindowsFeedInstall(methodOverride, ReadSetting(RefusedFeedVersionSettingKey), plan.TargetVersion);
            if (tryWindowsFeed)
            {
                string feedUrl = feedUri.AbsoluteUri;
                Log("feedless-feed-install-started", appliedVia, new Dictionary<string, string>
                {
                    { "feedUrl", feedUrl },
                    { "feedVersion", feedVersion }
                });
                // Queued telemetry is sent before the call, because ForceTargetAppShutdown can
                // close this process before anything after the call runs.
                await FlushAsync();
                PackageManager manager = new PackageManager();
                // The hop is recorded before the call so the next start can report whether
                // it landed.
                WriteHop(feedVersion, "windows-feed");
                Dictionary<string, string> properties = new Dictionary<string, string>
                {
                    { "feedUrl", feedUrl },
                    { "feedVersion", feedVersion }
                };
                // The Windows feed install gets five minutes before it is cancelled; the null
                // argument names no target volume.
                DeploymentFacts facts = await RunDeploymentAsync(
                    () => manager.AddPackageByAppInstallerFileAsync(feedUri, AddPackageByAppInstallerOptions.ForceTargetAppShutdown, null),
                    WindowsFeedInstallTimeout);
                EndHop(facts, feedVersion, "windows-feed");
                // The version is recorded after every Windows feed attempt, whatever its result,
                // so ShouldTryWindowsFeedInstall sees it as already tried on later runs for the
                // same version.
                WriteSetting(RefusedFeedVersionSettingKey, feedVersion);
                facts.AddTo(properties);
                // Unsettled means the call neither finished nor ended after cancellation;
                // MarkUnsettled sets the flag that stops every later install in this process.
                if (facts.Unsettled)
                {
                    MarkUnsettled(appliedVia, properties);
                    RecordFailure(plan.TargetVersion);
                    return ApplyOutcome.Failed;
                }
                if (facts.Succeeded)
                {
                    // Reports whether the update feed is wired after the install.
                    bool wired = false;
                    try
                    {
                        // Any exception from GetAppInstallerInfo is read as not wired.
                        wired = Package.Current.GetAppInstallerInfo() != null;
                    }
                    catch
                    {
                    }
                    properties["wiredNow"] = wired ? "true" : "false";
                    Log("feedless-feed-install-returned", appliedVia, properties);
                    RecordFailure(plan.TargetVersion);
                    return ApplyOutcome.Returned;
                }
                // A feed install that ended in failure falls through to the local install from the
                // same download, after telemetry is flushed and the gate is checked again.
                properties["next"] = "app-download";
                Log("feedless-feed-refused", appliedVia, properties);
                await FlushAsync();
                string gate1 = Recheck(recheckBeforeClose);
                if (gate1 != null)
                {
                    LogDeferred(appliedVia, feedVersion, gate1, "after-windows-feed");
                    return ApplyOutcome.Deferred;
                }
            }

            // Install from the downloaded files.
            List<Uri> dependencyUris = new List<Uri>();
            foreach (string path in downloaded.DependencyPaths)
            {
                // Each absolute local path becomes a file URI, the form AddPackageAsync takes.
                dependencyUris.Add(new Uri(path));
            }
            Uri mainUri = new Uri(downloaded.MainPath);
            Log("feedless-local-install-started", appliedVia, new Dictionary<string, string>
            {
                { "feedVersion", feedVersion },
                { "mainFile", Path.GetFileName(downloaded.MainPath) },
                { "dependencyFiles", DescribeFiles(downloaded.DependencyPaths) },
                { "folder", folder }
            });
            await FlushAsync();
            PackageManager localManager = new PackageManager();
            WriteHop(feedVersion, "app-download");
            // The local install uses ForceApplicationShutdown with a ten-minute limit. EndHop then
            // either clears the hop or rewrites it as app-download-unsettled.
            DeploymentFacts localFacts = await RunDeploymentAsync(
                () => localManager.AddPackageAsync(mainUri, dependencyUris.Count == 0 ? null : dependencyUris, DeploymentOptions.ForceApplicationShutdown),
                LocalInstallTimeout);
            EndHop(localFacts, feedVersion, "app-download");
            // When Windows reports that the dependencies were provided but not used, the
            // install is retried once without them.
            if (!localFacts.Succeeded && !localFacts.Unsettled && dependencyUris.Count > 0 && LooksLikeDependencyNotUsed(localFacts))
            {
                Dictionary<string, string> retryProperties = new Dictionary<string, string>
                {
                    { "feedVersion", feedVersion },
                    { "retry", "without-dependencies" }
                };
                // The first attempt's failure is logged here, because localFacts is about to be
                // replaced by the retry's facts.
                localFacts.AddTo(retryProperties);
                Log("feedless-local-install-failed", appliedVia, retryProperties);
                await FlushAsync();
                string gate2 = Recheck(recheckBeforeClose);
                if (gate2 != null)
                {
                    LogDeferred(appliedVia, feedVersion, gate2, "before-retry");
                    return ApplyOutcome.Deferred;
                }
                // A fresh hop record is written, because EndHop has already cleared the previous
                // one.
                WriteHop(feedVersion, "app-download");
                localFacts = await RunDeploymentAsync(
                    () => localManager.AddPackageAsync(mainUri, null, DeploymentOptions.ForceApplicationShutdown),
                    LocalInstallTimeout);
                EndHop(localFacts, feedVersion, "app-download");
            }
            Dictionary<string, string> localProperties = new Dictionary<string, string>
            {
                { "feedVersion", feedVersion },
                { "mainFile", Path.GetFileName(downloaded.MainPath) },
                { "dependencyFiles", DescribeFiles(downloaded.DependencyPaths) }
            };
            localFacts.AddTo(localProperties);
            RecordFailure(plan.TargetVersion);
            // An unsettled local install sets the session flag and keeps the cached files.
            if (localFacts.Unsettled)
            {
                MarkUnsettled(appliedVia, localProperties);
                return ApplyOutcome.Failed;
            }
            // A successful install keeps the download folder; PruneDownloads on a later start
            // deletes it once the installed version is no longer older than the folder's version.
            if (localFacts.Succeeded)
            {
                Log("feedless-local-install-returned", appliedVia, localProperties);
                return ApplyOutcome.Returned;
            }
            Log("feedless-local-install-failed", appliedVia, localProperties);
            // The downloaded files are removed only after a failed install.
            DeleteFolderQuietly(folder);
            return ApplyOutcome.Failed;
        }

        /// <summary>
        /// Reports at startup whether the last recorded hop landed on its target version,
        /// counts landing failures, and prunes the download cache.
        /// </summary>
        public static void ReportHopOnStartup()
        {
            try
            {
                string currentVersion = App.version;
                string hop = ReadSetting(HopSettingKey);
                if (!string.IsNullOrEmpty(hop))
                {
                    // Missing fields fall back to unknown, so a truncated record still produces a
                    // report.
                    string[] parts = hop.Split('|');
                    string fromVersion = parts.Length != 0 ? parts[0] : "unknown";
                    string target = parts.Length > 1 ? parts[1] : "unknown";
                    string method = parts.Length > 2 ? parts[2] : "unknown";
                    string minutesSinceStart = "unknown";
                    DateTimeOffset started;
                    // Minutes are whole and floored at zero: a hop that started 90.7 minutes ago
                    // reports 90, and a timestamp in the future reports 0.
                    if (parts.Length > 3 && DateTimeOffset.TryParse(parts[3], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out started))
                    {
                        minutesSinceStart = ((int)Math.Max(0d, (DateTimeOffset.UtcNow - started).TotalMinutes)).ToString(CultureInfo.InvariantCulture);
                    }
                    bool landed = string.Equals(currentVersion, target, StringComparison.Ordinal);
                    string landingFailures = "0";
                    Version targetVersion;
                    // A target that does not parse as a four-part version is reported as not
                    // landed, but it adds no landing failure.
                    if (!landed && AppInstallerFeed.TryParseFourPart(target, out targetVersion))
                    {
                        // The updated record is stored and this target's count is read back from
                        // it; two such failures make BuildPlan return did-not-land.
                        string record = FeedlessSelfUpdate.RecordLandingFailure(ReadSetting(LandingFailuresSettingKey), targetVersion);
                        WriteSetting(LandingFailuresSettingKey, record);
                        landingFailures = FeedlessSelfUpdate.LandingFailures(record, targetVersion).ToString(CultureInfo.InvariantCulture);
                        // Only the exact method windows-feed marks the version refused. A hop
                        // rewritten as windows-feed-unsettled does not match here, though
                        // ApplyAsync already stored that version after the call.
                        if (string.Equals(method, "windows-feed", StringComparison.Ordinal))
                        {
                            WriteSetting(RefusedFeedVersionSettingKey, target);
                        }
                        WriteSetting(AppliedViaSettingKey, null);
                    }
                    else if (landed)
                    {
                        // Landing on the target removes the whole landing-failure record.
                        WriteSetting(LandingFailuresSettingKey, null);
                    }
                    bool wired = false;
                    try
                    {
                        wired = Package.Current.GetAppInstallerInfo() != null;
                    }
                    catch
                    {
                    }
                    App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
                    {
                        { "result", landed ? "feedless-applied" : "feedless-not-applied" },
                        { "fromVersion", fromVersion },
                        { "toVersion", target },
                        { "method", method },
                        { "appVersion", currentVersion },
                        { "minutesSinceStart", minutesSinceStart },
                        { "landingFailures", landingFailures },
                        { "updateFeedWired", wired ? "true" : "false" }
                    }, null);
                    // Each hop is reported once: it is cleared after its telemetry is queued,
                    // whether or not it landed.
                    ClearHop();
                }
                // This runs on every start, with or without a hop; with no version to keep, only
                // folders newer than the running version survive.
                PruneDownloads(null);
            }
            catch (Exception ex)
            {
                // Failures anywhere above are logged and swallowed so startup goes on; the hop can
                // then remain for the next start.
                App.LogTelemetry("FeedlessUpdate startup report failed", ex, null, null);
            }
        }

        /// <summary>
        /// The hop is left in place while a deployment call is unsettled, so the next start can
        /// still report it.
        /// </summary>
        public static void ClearHopAfterApply()
        {
            if (!HasUnsettledCall)
            {
                ClearHop();
            }
        }

        /// <summary>
        /// The checks run in order: descriptor parse, then FeedlessSelfUpdate.Plan against the
        /// running package's name, publisher, version, architecture and dependencies, then the
        /// landing-failure limit, then the optional daily pause. The first block found is returned.
        /// </summary>
        static FeedlessUpdatePlan BuildPlan(string descriptorText, Uri feedUri, bool applyDailyPause)
        {
            AppInstallerDescriptor descriptor;
            string parseError;
            if (!AppInstallerDescriptor.TryParse(descriptorText, out descriptor, out parseError))
            {
                return new FeedlessUpdatePlan { BlockReason = "descriptor-unreadable", Detail = parseError };
            }
            PackageId id = Package.Current.Id;
            List<InstalledDependency> installedDependencies = new List<InstalledDependency>();
            // If enumerating dependencies throws, planning goes on with whatever was collected
            // before the failure, possibly nothing.
            try
            {
                foreach (Package dependency in Package.Current.Dependencies)
                {
                    PackageVersion version = dependency.Id.Version;
                    installedDependencies.Add(new InstalledDependency
                    {
                        Name = dependency.Id.Name,
                        Version = new Version(version.Major, version.Minor, version.Build, version.Revision)
                    });
                }
            }
            catch
            {
            }
            // The PackageVersion fields are copied into a four-part System.Version for
            // FeedlessSelfUpdate.
            PackageVersion installed = id.Version;
            FeedlessUpdatePlan plan = FeedlessSelfUpdate.Plan(
                descriptor,
                feedUri,
                id.Name,
                id.Publisher,
                new Version(installed.Major, installed.Minor, installed.Build, installed.Revision),
                id.Architecture.ToString(),
                installedDependencies);
            if (!plan.CanRun)
            {
                return plan;
            }
            int failures = FeedlessSelfUpdate.LandingFailures(ReadSetting(LandingFailuresSettingKey), plan.TargetVersion);
            // Two landing failures counted for this target stop it. A different target in the feed
            // is judged by the count LandingFailures returns for that version.
            if (failures >= 2)
            {
                return new FeedlessUpdatePlan
                {
                    BlockReason = "did-not-land",
                    TargetVersion = plan.TargetVersion,
                    Detail = failures.ToString(CultureInfo.InvariantCulture) + " hops to " + plan.TargetVersion + " closed the app and it came back on " + App.version + "; waiting for the next release or a person"
                };
            }
            if (applyDailyPause)
            {
                int today = FeedlessSelfUpdate.FailuresToday(ReadSetting(FailuresTodaySettingKey), plan.TargetVersion, NightKey());
                // Three failures counted for this target within the current NightKey pause it
                // until the key changes at noon; PreflightBlock applies the same limit without
                // fetching the feed.
                if (today >= 3)
                {
                    return new FeedlessUpdatePlan
                    {
                        BlockReason = "paused-today",
                        TargetVersion = plan.TargetVersion,
                        Detail = today.ToString(CultureInfo.InvariantCulture) + " failed attempts at " + plan.TargetVersion + " today"
                    };
                }
            }
            return plan;
        }

        static void RecordFailure(Version target)
        {
            // Adds one attempt for target to the per-night record and stores the result.
            WriteSetting(FailuresTodaySettingKey, FeedlessSelfUpdate.RecordFailure(ReadSetting(FailuresTodaySettingKey), target, NightKey()));
        }

        // A night runs from noon to noon, so the failure counter resets at noon rather
        // than at midnight.
        static DateTime NightKey()
        {
            // At 09:00, subtracting 12 hours gives 21:00 the day before, so the key is the
            // previous date; at 13:00 it gives 01:00 the same day, so the key is today's date.
            return DateTime.Now.AddHours(-12).Date;
        }

        // Once Windows has decided, the hop record is cleared; a deployment that did not
        // end keeps it, marked unsettled.
        static void EndHop(DeploymentFacts facts, string target, string method)
        {
            // An unsettled call rewrites the hop with a fresh timestamp and a -unsettled suffix,
            // e.g. app-download-unsettled, which ReportHopOnStartup then reports as the method.
            if (facts.Unsettled)
            {
                WriteHop(target, method + "-unsettled");
            }
            else
            {
                ClearHop();
            }
        }

        /// <summary>
        /// Returns null only when the caller's gate returns null. A missing gate or a gate that
        /// throws yields a reason, so either one defers the install.
        /// </summary>
        static string Recheck(Func<string> recheckBeforeClose)
        {
            if (recheckBeforeClose == null)
            {
                return "no-gate";
            }
            try
            {
                return recheckBeforeClose();
            }
            catch (Exception ex)
            {
                return "gate-check-failed:" + ex.GetType().Name;
            }
        }

        static void LogDeferred(string appliedVia, string target, string blockedBy, string stage)
        {
            // The stage says where the gate blocked: before-install, after-windows-feed or
            // before-retry.
            Log("feedless-install-deferred", appliedVia, new Dictionary<string, string>
            {
                { "feedVersion", target },
                { "blockedBy", blockedBy },
                { "stage", stage }
            });
        }

        // Set once a deployment call did not end; no further install runs this session.
        static int sDeploymentUnsettled;

        public static bool HasUnsettledCall
        {
            // The flag is read with Volatile.Read to pair with the Interlocked.Exchange in
            // MarkUnsettled. Nothing in this class clears it, so it lasts for the life of the
            // process.
            get { return Volatile.Read(ref sDeploymentUnsettled) != 0; }
        }

        /// <summary>
        /// Null when an update may start now; "unsettled" or "paused-today" otherwise.
        /// </summary>
        public static string PreflightBlock()
        {
            if (HasUnsettledCall)
            {
                return "unsettled";
            }
            string failures = ReadSetting(FailuresTodaySettingKey);
            if (!string.IsNullOrEmpty(failures))
            {
                string[] parts = failures.Split('|');
                // The record is split here only to find its version, which FailuresToday needs.
                // Any other shape, or a version that does not parse, lets the update start.
                if (parts.Length == 3)
                {
                    Version version;
                    if (AppInstallerFeed.TryParseFourPart(parts[0], out version) &&
                        FeedlessSelfUpdate.FailuresToday(failures, version, NightKey()) >= 3)
                    {
                        return "paused-today";
                    }
                }
            }
            return null;
        }

        static void MarkUnsettled(string appliedVia, Dictionary<string, string> properties)
        {
            // Setting the flag to 1 again changes nothing. From now on ApplyAsync refuses,
            // PreflightBlock reports unsettled, and ClearHopAfterApply keeps the hop.
            Interlocked.Exchange(ref sDeploymentUnsettled, 1);
            properties["next"] = "no-more-installs-this-session";
            Log("feedless-operation-unsettled", appliedVia, properties);
            // Asks for the queued telemetry, including this event, to be sent soon.
            App.SendTelemetrySoon();
        }

        // ---------------------------------------------------------------- download

        sealed class DownloadResult
        {
            /// <summary>
            /// The full local path of the verified main package, set only when the main item passes
            /// its identity check.
            /// </summary>
            public string MainPath;
            /// <summary>
            /// The verified dependency paths, in the plan's order.
            /// </summary>
            public List<string> DependencyPaths = new List<string>();
        }

        /// <summary>
        /// Downloads the main package and the dependencies the plan names, reusing files
        /// already verified, and checks each package's identity. Null on failure.
        /// </summary>
        static async Task<DownloadResult> DownloadAsync(FeedlessUpdatePlan plan, string appliedVia, string folder)
        {
            string feedVersion = plan.TargetVersion.ToString();
            List<FeedlessDownloadItem> items = new List<FeedlessDownloadItem>();
            // The main package always comes first, so a failure on it stops before any dependency
            // is fetched.
            items.Add(plan.Main);
            items.AddRange(plan.Dependencies);
            DownloadResult result = new DownloadResult();
            Stopwatch watch = Stopwatch.StartNew();
            long totalBytes = 0;
            int reused = 0;
            // Tracks the item in progress so the catch block can name the file that threw.
            FeedlessDownloadItem current = null;
            try
            {
                // Folders for every other version are removed before this one is filled.
                PruneDownloads(feedVersion);
                Directory.CreateDirectory(folder);
                Log("feedless-download-started", appliedVia, new Dictionary<string, string>
                {
                    { "feedVersion", feedVersion },
                    { "files", items.Count.ToString(CultureInfo.InvariantCulture) },
                    { "mainFile", plan.Main.FileName },
                    { "dependencyFiles", DescribeItems(plan.Dependencies) },
                    { "satisfiedDependencies", string.Join("; ", plan.SatisfiedDependencies) },
                    { "folder", folder },
                    { "diskLevel", DiskSpaceGuard.Level.ToString() }
                });
                using (HttpClientHandler handler = new HttpClientHandler())
                {
                    // Redirects are not followed, so a 3xx reply fails with its status and
                    // Location, and every file comes only from the URI the plan named.
                    handler.AllowAutoRedirect = false;
                    using (HttpClient client = new HttpClient(handler))
                    {
                        client.Timeout = DownloadTimeout;
                        foreach (FeedlessDownloadItem item in items)
                        {
                            current = item;
                            string path = Path.Combine(folder, item.FileName);
                            string failure = null;
                            long length;
                            // A reused file still goes through CheckIdentity below, so the length
                            // record alone never admits a package.
                            if (TryReuse(path, out length))
                            {
                                reused++;
                            }
                            else
                            {
                                failure = await DownloadOneAsync(client, item.Uri, path);
                                if (failure == null)
                                {
                                    length = new FileInfo(path).Length;
                                }
                            }
                            if (failure == null)
                            {
                                // An identity mismatch deletes both the file and its length
                                // record, so the next attempt downloads it again instead of
                                // reusing it.
                                failure = CheckIdentity(item, path);
                                if (failure != null)
                                {
                                    DeleteQuietly(path);
                                    DeleteQuietly(path + ".len");
                                }
                            }
                            if (failure != null)
                            {
                                Log("feedless-download-failed", appliedVia, new Dictionary<string, string>
                                {
                                    { "feedVersion", feedVersion },
                                    { "file", item.FileName },
                                    { "uri", item.Uri.AbsoluteUri },
                                    { "detail", failure },
                                    { "seconds", Seconds(watch) }
                                });
                                // Returns on the first bad file; files already verified stay in
                                // the folder with their length records for reuse.
                                return null;
                            }
                            // totalBytes includes reused files, so bytes reports the size of the
                            // whole set, not the traffic.
                            totalBytes += length;
                            if (item.IsMain)
                            {
                                result.MainPath = path;
                            }
                            else
                            {
                                result.DependencyPaths.Add(path);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions not turned into a reason, such as disk or I/O errors, land here;
                // current names the file that was being handled.
                DiskSpaceGuard.ReportIfDiskFull("FeedlessUpdate download", ex);
                Log("feedless-download-failed", appliedVia, new Dictionary<string, string>
                {
                    { "feedVersion", feedVersion },
                    { "file", current == null ? "none" : current.FileName },
                    { "uri", current == null ? "none" : current.Uri.AbsoluteUri },
                    { "hresult", FeedlessSelfUpdate.FormatHResult(ex.HResult) },
                    { "detail", ex.ToString() },
                    { "seconds", Seconds(watch) }
                });
                return null;
            }
            Log("feedless-download-complete", appliedVia, new Dictionary<string, string>
            {
                { "feedVersion", feedVersion },
                { "files", items.Count.ToString(CultureInfo.InvariantCulture) },
                { "reusedFiles", reused.ToString(CultureInfo.InvariantCulture) },
                { "bytes", totalBytes.ToString(CultureInfo.InvariantCulture) },
                { "seconds", Seconds(watch) }
            });
            return result;
        }

        /// <summary>
        /// Returns null when the package's own identity matches the plan item, otherwise a reason.
        /// Any exception, including a missing file, becomes identity check failed with its type and
        /// message.
        /// </summary>
        static string CheckIdentity(FeedlessDownloadItem item, string path)
        {
            try
            {
                // The file is opened read-only with FileShare.Read, so it cannot be written while
                // its identity is read.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    AppInstallerPackageRef identity;
                    bool isBundle;
                    string readError;
                    if (!FeedlessSelfUpdate.TryReadPackageIdentity(stream, out identity, out isBundle, out readError))
                    {
                        return "not a readable package: " + readError;
                    }
                    string mismatch = FeedlessSelfUpdate.IdentityMismatch(item, identity, isBundle);
                    return mismatch == null ? null : "identity mismatch: " + mismatch;
                }
            }
            catch (Exception ex)
            {
                return "identity check failed: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        static bool TryReuse(string path, out long length)
        {
            length = 0;
            // Reused only when the length the downloader verified is still recorded beside
            // the file and still equals it: a file with no record is one it never checked.
            try
            {
                long verified;
                // A 5000-byte file with a record of 5000 is reused. A record of 4800, a missing
                // record, or text such as -5 or 5,000 (rejected by NumberStyles.None) makes it
                // download again.
                if (File.Exists(path) && File.Exists(path + ".len") && long.TryParse(File.ReadAllText(path + ".len").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out verified) && verified > 0 && new FileInfo(path).Length == verified)
                {
                    length = verified;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Removes cached downloads except the version about to be installed; without a
        /// version to keep, folders for versions newer than the running one stay.
        /// </summary>
        static void PruneDownloads(string keepVersion)
        {
            try
            {
                string root = Path.Combine(ApplicationData.Current.LocalCacheFolder.Path, DownloadFolderName);
                if (!Directory.Exists(root))
                {
                    return;
                }
                Version installed;
                // If App.version does not parse, installed stays null; with no version to keep,
                // every folder is then deleted.
                AppInstallerFeed.TryParseFourPart(App.version, out installed);
                foreach (string directory in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(directory);
                    // With a version to keep, every other folder goes, including folders for newer
                    // versions.
                    if (keepVersion != null && string.Equals(name, keepVersion, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Version folderVersion;
                    // Folder names that are not four-part versions are deleted as well.
                    if (keepVersion == null && installed != null && AppInstallerFeed.TryParseFourPart(name, out folderVersion) && folderVersion > installed)
                    {
                        continue;
                    }
                    DeleteFolderQuietly(directory);
                }
            }
            catch
            {
            }
        }

        // Null on success and a reason otherwise.
        static async Task<string> DownloadOneAsync(HttpClient client, Uri uri, string path)
        {
            // The file is written under .part and renamed only after its size checks out, so the
            // final name never holds a partial download.
            string partPath = path + ".part";
            // Any earlier copy and its length record are removed first, so a failure below leaves
            // nothing that TryReuse would accept.
            DeleteQuietly(partPath);
            DeleteQuietly(path);
            DeleteQuietly(path + ".len");
            using (CancellationTokenSource timeout = new CancellationTokenSource(DownloadTimeout))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // no-cache asks caches on the way for a fresh copy. Accept-Encoding identity keeps
                // the body unencoded, so Content-Length can be compared with the bytes written.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                try
                {
                    // ResponseHeadersRead streams the body to disk instead of buffering the whole
                    // package in memory; the timeout token covers both the headers and the copy.
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            string redirectTo = response.Headers.Location == null ? string.Empty : " to " + response.Headers.Location;
                            // With redirects off, a redirect reply ends here, e.g. HTTP 302 Found
                            // to <location>.
                            return "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + response.ReasonPhrase + redirectTo;
                        }
                        long? expected = response.Content.Headers.ContentLength;
                        using (Stream source = await response.Content.ReadAsStreamAsync())
                        using (FileStream destination = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            await source.CopyToAsync(destination, 81920, timeout.Token);
                        }
                        long received = new FileInfo(partPath).Length;
                        // IsCompleteDownload judges the received size against the Content-Length
                        // the server sent, which may be absent.
                        if (!FeedlessSelfUpdate.IsCompleteDownload(expected, received))
                        {
                            DeleteQuietly(partPath);
                            return "size mismatch: server said " + (expected.HasValue ? expected.Value.ToString(CultureInfo.InvariantCulture) : "nothing") + ", received " + received.ToString(CultureInfo.InvariantCulture) + " bytes";
                        }
                        File.Move(partPath, path);
                        // The length record is written only after the rename and holds the size
                        // just checked; TryReuse requires it.
                        File.WriteAllText(path + ".len", received.ToString(CultureInfo.InvariantCulture));
                        return null;
                    }
                }
                catch (OperationCanceledException)
                {
                    DeleteQuietly(partPath);
                    return "no complete download within " + ((int)DownloadTimeout.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes";
                }
            }
        }

        // ---------------------------------------------------------------- deployment

        sealed class DeploymentFacts
        {
            /// <summary>
            /// Filled by RunDeploymentAsync and by ReadCompletion from the completion callback;
            /// Succeeded is set only for AsyncStatus.Completed.
            /// </summary>
            public bool Succeeded;
            /// <summary>
            /// Set when the first deadline passed, even if cancellation then ended the call.
            /// </summary>
            public bool TimedOut;
            /// <summary>
            /// Set when the call had not ended even after cancellation, or when its completion
            /// handler could not be attached.
            /// </summary>
            public bool Unsettled;
            public string HResult;
            public string Message;
            public string ErrorText;
            public string ExtendedErrorCode;
            public string ExtendedErrorMessage;
            public string ActivityId;
            public string Status;
            public string Exception;
            public string ResultsReadError;

            public void AddTo(IDictionary<string, string> properties)
            {
                // Only what is known is written: TimedOut and Unsettled only when true and strings
                // only when nonempty, so other keys already in properties are left alone.
                properties["deploySucceeded"] = Succeeded ? "true" : "false";
                if (TimedOut)
                {
                    properties["timedOut"] = "true";
                }
                if (Unsettled)
                {
                    properties["unsettled"] = "true";
                }
                Put(properties, "hresult", HResult);
                Put(properties, "message", Message);
                Put(properties, "errorText", ErrorText);
                Put(properties, "extendedErrorCode", ExtendedErrorCode);
                Put(properties, "extendedErrorMessage", ExtendedErrorMessage);
                Put(properties, "activityId", ActivityId);
                Put(properties, "operationStatus", Status);
                Put(properties, "detail", Exception);
                Put(properties, "resultsReadError", ResultsReadError);
            }

            static void Put(IDictionary<string, string> properties, string key, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    properties[key] = value;
                }
            }
        }

        /// <summary>
        /// Starts the operation and waits up to timeout for its completion callback. A late call is
        /// cancelled and given CancelSettleTimeout more. Every path returns facts rather than
        /// throwing.
        /// </summary>
        static async Task<DeploymentFacts> RunDeploymentAsync(Func<IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>> start, TimeSpan timeout)
        {
            DeploymentFacts facts = new DeploymentFacts();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises Completed.
            TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation;
            try
            {
                // If start throws, no deployment began, so the call counts as settled and
                // Unsettled stays false.
                operation = start();
            }
            catch (Exception ex)
            {
                facts.HResult = FeedlessSelfUpdate.FormatHResult(ex.HResult);
                facts.Message = ex.Message;
                facts.Exception = ex.ToString();
                facts.Status = "not-started";
                return facts;
            }
            try
            {
                operation.Completed = delegate (IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> op, AsyncStatus status)
                {
                    try
                    {
                        ReadCompletion(op, status, facts);
                    }
                    catch (Exception ex)
                    {
                        facts.ResultsReadError = ex.GetType().Name + " " + FeedlessSelfUpdate.FormatHResult(ex.HResult) + ": " + ex.Message;
                    }
                    finally
                    {
                        ended.TrySetResult(true);
                    }
                };
            }
            catch (Exception ex)
            {
                // Without a handler, the end of the call can never be seen, so it is treated as
                // unsettled after a best-effort Cancel.
                facts.ResultsReadError = "Completed handler not set: " + ex.GetType().Name + ": " + ex.Message;
                facts.Unsettled = true;
                try
                {
                    operation.Cancel();
                }
                catch
                {
                }
                return facts;
            }
            Task first = await Task.WhenAny(ended.Task, Task.Delay(timeout));
            if (first != ended.Task)
            {
                facts.TimedOut = true;
                try
                {
                    operation.Cancel();
                }
                catch
                {
                }
                // Cancel alone does not end the call; the completion callback is awaited for up to
                // two more minutes.
                Task second = await Task.WhenAny(ended.Task, Task.Delay(CancelSettleTimeout));
                if (second != ended.Task)
                {
                    facts.Unsettled = true;
                    facts.Message = "Windows' deployment call did not finish in " + ((int)timeout.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes and had not ended " + ((int)CancelSettleTimeout.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes after it was cancelled";
                    try
                    {
                        // Status is read best effort, to show what state the call was in when the
                        // wait was given up.
                        facts.Status = operation.Status.ToString();
                    }
                    catch
                    {
                    }
                    return facts;
                }
                // If the call ended after cancellation without any error code, the HResult is
                // labelled timeout.
                if (facts.HResult == null)
                {
                    facts.HResult = "timeout";
                }
            }
            return facts;
        }

        /// <summary>
        /// Runs inside the Completed callback. Completed sets Succeeded and the activity id; other
        /// statuses gather the error code and the DeploymentResult details, each read guarded so
        /// one failing read does not lose the others.
        /// </summary>
        static void ReadCompletion(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> op, AsyncStatus status, DeploymentFacts facts)
        {
            facts.Status = status.ToString();
            if (status == AsyncStatus.Completed)
            {
                facts.Succeeded = true;
                DeploymentResult result = op.GetResults();
                if (result != null)
                {
                    facts.ActivityId = result.ActivityId.ToString();
                }
                return;
            }
            if (status == AsyncStatus.Canceled)
            {
                // Canceled is labelled timeout first; an error code read below replaces HResult
                // and Message.
                facts.HResult = "timeout";
                facts.Message = "cancelled after the time limit";
            }
            Exception error = null;
            try
            {
                error = op.ErrorCode;
            }
            catch
            {
            }
            if (error != null)
            {
                facts.HResult = FeedlessSelfUpdate.FormatHResult(error.HResult);
                facts.Message = error.Message;
                facts.Exception = error.ToString();
            }
            try
            {
                DeploymentResult result = op.GetResults();
                if (result != null)
                {
                    facts.ErrorText = result.ErrorText;
                    facts.ActivityId = result.ActivityId.ToString();
                    if (result.ExtendedErrorCode != null)
                    {
                        facts.ExtendedErrorCode = FeedlessSelfUpdate.FormatHResult(result.ExtendedErrorCode.HResult);
                        facts.ExtendedErrorMessage = result.ExtendedErrorCode.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                facts.ResultsReadError = ex.GetType().Name + " " + FeedlessSelfUpdate.FormatHResult(ex.HResult) + ": " + ex.Message;
            }
        }

        static bool LooksLikeDependencyNotUsed(DeploymentFacts facts)
        {
            string text = (facts.ErrorText ?? string.Empty) + " " + (facts.Message ?? string.Empty);
            // Matches one fixed code in either the main or the extended code, ignoring case so the
            // hex letter case from FormatHResult does not matter, or the phrase provided but not
            // used in the error text or message.
            return string.Equals(facts.HResult, "0x80073CF9", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(facts.ExtendedErrorCode, "0x80073CF9", StringComparison.OrdinalIgnoreCase) ||
                text.IndexOf("provided but not used", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------------------------------------------------------------- helpers

        static void Log(string result, string appliedVia, Dictionary<string, string> properties)
        {
            // The shared fields overwrite same-named keys in properties, which is changed in
            // place; dictionaries reused across calls get their result and method replaced each
            // time.
            properties["result"] = result;
            properties["appliedVia"] = appliedVia ?? "unknown";
            properties["appVersion"] = App.version;
            properties["method"] = "feedless";
            App.LogTelemetry("UpdateAutoApply", null, properties, null);
        }

        static Task FlushAsync()
        {
            // Called before each step that may close the app; App.TelemetrySendBeforeCloseBound
            // limits how long the send may take.
            return App.SendTelemetryAsync(App.TelemetrySendBeforeCloseBound);
        }

        static string DescribeFiles(List<string> paths)
        {
            // Both describers join the file names with '; ', or give none for an empty list.
            List<string> names = new List<string>();
            foreach (string path in paths)
            {
                names.Add(Path.GetFileName(path));
            }
            return names.Count == 0 ? "none" : string.Join("; ", names.ToArray());
        }

        static string DescribeItems(List<FeedlessDownloadItem> items)
        {
            List<string> names = new List<string>();
            foreach (FeedlessDownloadItem item in items)
            {
                names.Add(item.FileName);
            }
            return names.Count == 0 ? "none" : string.Join("; ", names.ToArray());
        }

        static string Seconds(Stopwatch watch)
        {
            // Whole seconds, truncated: 12.9 seconds reports 12.
            return ((int)watch.Elapsed.TotalSeconds).ToString(CultureInfo.InvariantCulture);
        }

        static void DeleteQuietly(string path)
        {
            // Errors are swallowed, so a failed cleanup never stops the update flow.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        static void DeleteFolderQuietly(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        static void WriteHop(string target, string method)
        {
            // Stamps the hop with the running version and the current UTC time in round-trip
            // format, which ReportHopOnStartup parses back with RoundtripKind.
            WriteSetting(HopSettingKey, App.version + "|" + target + "|" + method + "|" + DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        static void ClearHop()
        {
            WriteSetting(HopSettingKey, null);
        }

        static string ReadSetting(string key)
        {
            // Returns null for a missing key, a value that is not a string, or any settings error,
            // so callers treat all three as no record.
            try
            {
                object value;
                return ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out value) ? value as string : null;
            }
            catch
            {
                return null;
            }
        }

        static void WriteSetting(string key, string value)
        {
            // A null value removes the key; errors are swallowed, so a lost write only means the
            // record is missing on the next read.
            try
            {
                if (value == null)
                {
                    ApplicationData.Current.LocalSettings.Values.Remove(key);
                }
                else
                {
                    ApplicationData.Current.LocalSettings.Values[key] = value;
                }
            }
            catch
            {
            }
        }
    }
}
