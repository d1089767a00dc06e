/*
 * Runs the app's scheduled self-update. MaybeTick starts one background tick at a time. The tick
 * checks the update feed on a jittered schedule and records in local settings when an update first
 * became pending. It then runs an apply gate. When the gate is clear the update is applied.
 * Otherwise the deferral is logged and a top-of-window banner may be shown. The apply goes through
 * either the package's AppInstaller feed with PackageManager or the feed-less installer. The
 * scheduled path, the About-page manual path and the banner buttons all meet in
 * ApplyPendingUpdateAsync, whose lock and mApplyStarted flag let only one apply run at a time. Two
 * static tick counters publish "history transfer should yield" windows through
 * HistoryYieldsForUpdate.
 */
namespace AlbeRo.Classes
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using LORVIDEX.Core.Updates;
    using Newtonsoft.Json;
    using Windows.ApplicationModel;
    using Windows.ApplicationModel.Core;
    using Windows.Storage;
    using Windows.System;
    using Windows.UI;
    using Windows.UI.Core;
    using Windows.UI.Xaml;
    using Windows.UI.Xaml.Controls;
    using Windows.UI.Xaml.Media;
    using Windows.UI.Xaml.Controls.Primitives;

    /// <summary>
    /// Process-wide singleton, reached only through Instance. Its state is shared between
    /// thread-pool ticks, apply workers and the UI dispatcher. mTickInFlight keeps ticks from
    /// overlapping. mApplyStarted, guarded by mApplyLock when it is set, keeps applies from
    /// overlapping.
    /// </summary>
    internal sealed class ScheduledUpdateService                                       
    {
        /// <summary>
        /// Holds the UTC moment an update was first seen as pending, stored as a round-trip string.
        /// Absence of the key means nothing is pending, which is what ReadSettingUtc reports as
        /// DateTimeOffset.MinValue.
        /// </summary>
        private const string PendingSinceSettingKey = "autoUpdatePendingSinceUtc";
        /// <summary>
        /// UTC moment until which the user postponed the banner through "Later". It is read both by
        /// the apply gate and by the banner decision.
        /// </summary>
        private const string SnoozeUntilSettingKey = "autoUpdateSnoozeUntilUtc";
        /// <summary>
        /// Records which trigger started an apply, such as "scheduled-auto", "banner" or
        /// "manual-about". It is written before the app may shut down and removed when an attempt
        /// ends without handing off.
        /// </summary>
        private const string AppliedViaSettingKey = "autoUpdateAppliedVia";
        public const string UpdateSettingsFileName = "update-settings.json";
        /// <summary>
        /// A deferral with the same reason as the last logged one is logged again only after this
        /// much time. Used by LogDeferralOnTransition.
        /// </summary>
        private static readonly TimeSpan DeferralRelogInterval = TimeSpan.FromHours(4);
        /// <summary>
        /// Hard floor between any two deferral logs, even when the reason changes, so a gate
        /// flapping between reasons cannot flood telemetry.
        /// </summary>
        private static readonly TimeSpan DeferralFloorInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Lazy with its default thread-safe mode, so concurrent first callers still get a single
        /// instance and the constructor runs once.
        /// </summary>
        private static readonly Lazy<ScheduledUpdateService> sInstance =
            new Lazy<ScheduledUpdateService>(() => new ScheduledUpdateService());

        public static ScheduledUpdateService Instance => sInstance.Value;

        /// <summary>
        /// True while either published yield window is open. Each 64-bit tick field is read with
        /// Interlocked.Read so the value cannot be torn on 32-bit processes. A zero field becomes
        /// MinValue, meaning no window. It is static so it can be queried without touching the
        /// singleton.
        /// </summary>
        public static bool HistoryYieldsForUpdate => HistoryYieldForUpdate.IsYielding(
            DateTimeOffset.UtcNow,
            FromTicks(
                System.Threading.Interlocked.Read(ref sNightYieldUntilUtcTicks)),
            FromTicks(
                System.Threading.Interlocked.Read(ref sApplyYieldUntilUtcTicks)));

        /// <summary>
        /// Maps the zero sentinel used in the static tick fields to MinValue. Any positive value is
        /// treated as UTC ticks.
        /// </summary>
        private static DateTimeOffset FromTicks(long utcTicks) =>
            utcTicks > 0
                ? new DateTimeOffset(utcTicks, TimeSpan.Zero)
                : DateTimeOffset.MinValue;

        /// <summary>
        /// Stores the night-yield end time and logs only when the yield turns on or off. Extending
        /// an already-open window updates the stored value silently.
        /// </summary>
        private void PublishNightYield(
            DateTimeOffset untilUtc,
            DateTimeOffset utcNow,
            ScheduledUpdateBlockReason reason)
        {
            // MinValue means "no yield" and is stored as 0, the same sentinel FromTicks maps back.
            long ticks = untilUtc == DateTimeOffset.MinValue
                ? 0
                : untilUtc.UtcTicks;
            // This parses as (previous == 0) == (ticks == 0), so it returns when the old and new
            // states match. Old 0 and new 0 is still off. Old nonzero and new nonzero is still on,
            // though the new end is already stored by the Exchange. Old 0 with new nonzero logs
            // "started". Old nonzero with new 0 logs "ended".
            if (System.Threading.Interlocked.Exchange(
                    ref sNightYieldUntilUtcTicks,
                    ticks) ==
                0 == (ticks == 0))
            {
                return;
            }

            // minutesSinceFirstYield is "-1" when the tracker has no first-yield stamp, following
            // AgeMinutes.
            App.LogTelemetry("HistoryYieldForUpdate", null, new Dictionary<string, string>
            {
                ["state"] = ticks == 0 ? "ended" : "started",
                ["blockedBy"] = ScheduledUpdatePolicy.ReasonTag(reason),
                ["appVersion"] = App.version,
                ["pendingHours"] = FormatPendingHours(),
                ["minutesSinceFirstYield"] =
                    AgeMinutes(this.mHistoryYield.FirstYieldUtc, utcNow),
            });
        }

        /// <summary>
        /// Opens the explicit-apply yield window, from now to now plus HistoryYieldForUpdate.Cap.
        /// It returns the exact tick value written, which serves as the stamp EndApplyYield needs.
        /// </summary>
        private static long BeginApplyYield()
        {
            long until = (DateTimeOffset.UtcNow +
                          HistoryYieldForUpdate.Cap).UtcTicks;
            System.Threading.Interlocked.Exchange(
                ref sApplyYieldUntilUtcTicks,
                until);
            return until;
        }

        /// <summary>
        /// Clears the apply window only if it still holds this caller's stamp. If a later
        /// BeginApplyYield has replaced it, the newer window stays open.
        /// </summary>
        private static void EndApplyYield(long stamp)
        {
            System.Threading.Interlocked.CompareExchange(
                ref sApplyYieldUntilUtcTicks,
                0,
                stamp);
        }
        /// <summary>
        /// Per-machine offset added to both the startup delay and the check interval. It is fixed
        /// for the life of the process.
        /// </summary>
        private readonly TimeSpan mCheckJitter;
        private readonly DateTimeOffset mAppStartUtc = DateTimeOffset.UtcNow;
        /// <summary>
        /// MinValue until the first feed check of this process. It is set before the check runs, so
        /// a failing check still waits a full interval.
        /// </summary>
        private DateTimeOffset mLastCheckUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// 0 or 1, changed only through Interlocked. A value of 1 means a TickCoreAsync is running.
        /// </summary>
        private int mTickInFlight;

        private ScheduledUpdateBlockReason mLastLoggedDeferralReason =
            ScheduledUpdateBlockReason.None;

        private DateTimeOffset mLastDeferralLogUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Last time an apply attempt ended, handed to the gate through GatherIdleSignals as
        /// LastApplyFailureUtc. It is stamped on failure paths and at the end of every feed-less
        /// attempt.
        /// </summary>
        private DateTimeOffset mLastApplyFailureUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Set to true only inside the lock in ApplyPendingUpdateAsync and cleared by the paths
        /// that end an attempt. MaybeTick reads it without the lock to skip ticks while an apply is
        /// underway.
        /// </summary>
        private bool mApplyStarted;
        private readonly object mApplyLock = new object();
        /// <summary>
        /// Tracks the current pending-update episode's deference. It is reset whenever the pending
        /// clock disappears.
        /// </summary>
        private readonly HistoryYieldForUpdate mHistoryYield =
            new HistoryYieldForUpdate();
        /// <summary>
        /// Created lazily on the UI thread by UpdateBannerAsync and kept for the rest of the
        /// process. It is only opened and closed after that.
        /// </summary>
        private Popup mBannerPopup;
        private TextBlock mBannerMessage;
        /// <summary>
        /// Makes FeedlessUpdateInstaller.ReportHopOnStartup run once per process, on the first
        /// tick. The tick guard keeps two ticks from racing on it.
        /// </summary>
        private bool mStartupHopReported;
        /// <summary>
        /// Zero means no night-yield window. Otherwise it holds the window end in UTC ticks,
        /// written by PublishNightYield.
        /// </summary>
        private static long sNightYieldUntilUtcTicks;
        /// <summary>
        /// Zero means no apply-yield window. Otherwise it holds the end written by BeginApplyYield,
        /// which is also the stamp EndApplyYield compares against.
        /// </summary>
        private static long sApplyYieldUntilUtcTicks;
        /// <summary>
        /// Outcome of the most recent feed-less apply. ApplyPendingUpdateAsync resets it to Failed
        /// so RunManualFeedlessUpdateAsync reads only the run it just started.
        /// </summary>
        private FeedlessUpdateInstaller.ApplyOutcome mLastFeedlessOutcome;

        /// <summary>
        /// Preflight blocker tag from the most recent feed-less apply, or null when preflight
        /// passed or no feed-less apply ran since the reset.
        /// </summary>
        private string mLastFeedlessPreflight;
        /// <summary>
        /// Initial banner text, and the fallback whenever BannerText cannot work out a more
        /// specific sentence.
        /// </summary>
        private const string BannerTextStandard = "Update ready — takes about a minute. The app will close and come back updated; sign-in and settings are kept.";
        /// <summary>
        /// Caches whether the package has AppInstaller info. It stays null until BannerText first
        /// asks, then keeps that answer for the process.
        /// </summary>
        private static bool? sBannerWired;

        private ScheduledUpdateService()
        {
            // The jitter is derived from the package family name plus the machine name, so
            // restarts on the same machine feed the same key to ComputeCheckJitter.
            this.mCheckJitter = ScheduledUpdatePolicy.ComputeCheckJitter(
                ResolveStableMachineKey());
        }

        /// <summary>
        /// Fire-and-forget entry point; it returns at once. Overlapping calls are dropped, not
        /// queued, so callers may invoke it as often as they like.
        /// </summary>
        public void MaybeTick()
        {
            // No ticks at all while an apply holds the flag. After a successful AppInstaller
            // deploy the flag is never cleared, which keeps ticks off until the process ends.
            if (this.mApplyStarted)
            {
                return;
            }

            // Atomic 0→1 claim. Only the caller that wins starts a tick; the others return.
            if (System.Threading.Interlocked.CompareExchange(
                    ref this.mTickInFlight,
                    1,
                    0) != 0)
            {
                return;
            }

            // Work runs on the thread pool. Exceptions are logged here, and the finally block
            // always releases the claim so a failing tick cannot stall later ones.
            Task.Run(async () =>
            {
                try
                {
                    await this.TickCoreAsync();
                }
                catch (Exception x)
                {
                    App.LogTelemetry("ScheduledUpdate tick failed", x);
                }
                finally
                {
                    System.Threading.Interlocked.Exchange(ref this.mTickInFlight, 0);
                }
            });
        }

        /// <summary>
        /// One tick does four things in order. It reports the startup hop once, runs a feed check
        /// if one is due, clears state when nothing is pending, and otherwise evaluates whether to
        /// apply or defer.
        /// </summary>
        private async Task TickCoreAsync()
        {
            if (!this.mStartupHopReported)
            {
                this.mStartupHopReported = true;
                FeedlessUpdateInstaller.ReportHopOnStartup();
            }

            var utcNow = DateTimeOffset.UtcNow;
            // Overrides are re-read on every tick, so edits to the settings file take effect on
            // the next tick without a restart.
            var overrides = ReadUpdateSettingsOverrides();
            // The startup delay override is clamped to 0–120 minutes. When unset, the policy
            // default plus the machine's jitter is used.
            var startupDelay = ScheduledUpdatePolicy.ClampMinutesOverride(
                overrides.StartupDelayMinutes,
                0,
                120,
                ScheduledUpdatePolicy.StartupCheckDelay + this.mCheckJitter);
            // The interval override is clamped to 15–1440 minutes, so a settings file cannot make
            // the client poll more often than every 15 minutes.
            var checkInterval = ScheduledUpdatePolicy.ClampMinutesOverride(
                overrides.CheckIntervalMinutes,
                15,
                1440,
                ScheduledUpdatePolicy.CheckInterval + this.mCheckJitter);

            if (ScheduledUpdatePolicy.IsCheckDue(
                    utcNow,
                    this.mAppStartUtc,
                    this.mLastCheckUtc,
                    startupDelay,
                    checkInterval))
            {
                // Stamped before awaiting, so a slow or failing check still counts as done for the
                // interval.
                this.mLastCheckUtc = utcNow;
                await this.RunScheduledCheckAsync(overrides, checkInterval);
            }

            // Read after the check, which may just have started or cleared the pending clock.
            if (ReadSettingUtc(PendingSinceSettingKey) == DateTimeOffset.MinValue)
            {
                // The pending clock went away — an update that was applied
                // out from under us, an explicit dismissal, or a reinstall.
                // Drop the episode's deference state so the next update
                // surfaces from zero instead of inheriting a stale hour.
                this.mHistoryYield.Reset();
                this.PublishNightYield(
                    DateTimeOffset.MinValue,
                    utcNow,
                    ScheduledUpdateBlockReason.None);
                await this.UpdateBannerAsync(false);
                return;
            }

            // Takes a fresh timestamp rather than utcNow, because the feed check above may have
            // spent up to its 20-second HTTP timeout.
            await this.EvaluatePendingUpdateAsync(DateTimeOffset.UtcNow, overrides);
        }

        /// <summary>
        /// Downloads the feed descriptor and compares it with the installed package version. It
        /// never throws: every failure comes back as Malformed with a Detail string.
        /// </summary>
        public static async Task<FeedCheckOutcome> ReadFeedAvailabilityAsync(
            Uri descriptorUri)
        {
            // Starts as Malformed so that every early return and the catch report a failure unless
            // the evaluation sets something else.
            var outcome = new FeedCheckOutcome
            {
                Availability = AppInstallerFeedAvailability.Malformed,
            };
            try
            {
                var local = Windows.ApplicationModel.Package.Current.Id.Version;
                var localVersion = new Version(
                    local.Major,
                    local.Minor,
                    local.Build,
                    local.Revision);
                // A fresh client per call, with a 20-second timeout and no-cache headers, so an
                // intermediate cache cannot hand back an old descriptor that hides a newer
                // version.
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    client.DefaultRequestHeaders.CacheControl =
                        new CacheControlHeaderValue { NoCache = true };
                    client.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");

                    using (var response = await client.GetAsync(descriptorUri))
                    {
                        // For a non-success status, Availability stays Malformed and Detail
                        // records the status code and URI, for example "feed HTTP 404 from …".
                        if (!response.IsSuccessStatusCode)
                        {
                            outcome.Detail = "feed HTTP " +
                                             ((int)response.StatusCode)
                                                 .ToString(
                                                     CultureInfo
                                                         .InvariantCulture) +
                                             " from " +
                                             descriptorUri.AbsoluteUri;
                            return outcome;
                        }

                        var text = await response.Content
                            .ReadAsStringAsync();
                        // The raw descriptor is kept so callers can pass it to
                        // FeedlessUpdateInstaller.CheckPlan without fetching it again.
                        outcome.DescriptorText = text;
                        outcome.Availability = AppInstallerFeed.Evaluate(
                            text,
                            localVersion,
                            out var feedVersion);
                        // The feed version is null when Evaluate found none. Callers use that to
                        // leave feedVersion out of telemetry.
                        outcome.FeedVersionText = feedVersion?.ToString();
                        if (outcome.Availability ==
                            AppInstallerFeedAvailability.Malformed)
                        {
                            outcome.Detail =
                                "feed descriptor unreadable from " +
                                descriptorUri.AbsoluteUri;
                        }
                        return outcome;
                    }
                }
            }
            catch (Exception x)
            {
                // Covers timeouts, network errors and version-read failures alike. Detail keeps
                // the exception type and message.
                outcome.Availability = AppInstallerFeedAvailability.Malformed;
                outcome.Detail = x.GetType().Name + ": " + x.Message;
                return outcome;
            }
        }

        /// <summary>
        /// Mutable result bag for ReadFeedAvailabilityAsync. DescriptorText is set only when the
        /// HTTP response succeeded.
        /// </summary>
        public sealed class FeedCheckOutcome
        {
            public AppInstallerFeedAvailability Availability;
            public string FeedVersionText;
            public string Detail;
            public string DescriptorText;
        }

        /// <summary>
        /// Lands on the main-window dispatcher rather than raw thread
        /// identity checks: the three popup touchpoints must marshal and the
        /// apply step then needs its own admissible thread anyway.
        /// </summary>
        private static CoreDispatcher TryGetMainDispatcher()
        {
            // Any failure to reach the main view or its window gives null. Callers treat null as
            // "no UI to touch" and skip banner work.
            try
            {
                var view = CoreApplication.MainView;
                return view == null || view.CoreWindow == null
                    ? null
                    : view.CoreWindow.Dispatcher;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Manual update from the About page. It checks eligibility and the built-in feed, starts
        /// the pending clock, runs the shared apply path and turns what happened into a
        /// ManualUpdateReport. Progress text goes to installing, which may be null.
        /// </summary>
        internal async Task<ManualUpdateReport> RunManualFeedlessUpdateAsync(
            IProgress<string> installing)
        {
            var report = new ManualUpdateReport();
            try
            {
                // A non-null string is the reason the feed-less path cannot run. It is shown as-is
                // and nothing else is attempted.
                var eligibilityBlock = FeedlessUpdateInstaller.ReadEligibilityBlock();
                if (eligibilityBlock != null)
                {
                    report.Result = ManualUpdateResult.NotEligible;
                    report.Detail = eligibilityBlock;
                    return report;
                }

                var feedUri = FeedlessUpdateInstaller.FeedUri;
                // Always uses the built-in feed URI, regardless of whether the package has
                // AppInstaller info.
                var check = await ReadFeedAvailabilityAsync(feedUri);
                report.FeedVersion = check.FeedVersionText;

                var properties = new Dictionary<string, string>
                {
                    { "trigger", "manual-about" },
                    { "method", "feed-http" },
                    { "feedSource", "built-in" },
                    { "updateFeedWired", "false" },
                    { "appVersion", App.version },
                };
                if (check.FeedVersionText != null)
                {
                    properties["feedVersion"] = check.FeedVersionText;
                }

                // No update means any pending clock is cleared, so the next tick resets yield
                // state and hides the banner.
                if (check.Availability == AppInstallerFeedAvailability.NoUpdates)
                {
                    WriteSettingUtc(PendingSinceSettingKey, DateTimeOffset.MinValue);
                    properties["result"] = "no-updates";
                    App.LogTelemetry("UpdateCheck", null, properties);
                    report.Result = ManualUpdateResult.UpToDate;
                    return report;
                }
                // For Malformed or any other state, report.Result keeps its default of Failed,
                // with the check's detail.
                if (check.Availability != AppInstallerFeedAvailability.UpdateAvailable)
                {
                    properties["result"] = "error";
                    properties["detail"] = check.Detail ?? "unknown error";
                    App.LogTelemetry("UpdateCheck", null, properties);
                    report.Detail = check.Detail;
                    return report;
                }

                // A non-null plan block means the descriptor cannot be installed by the feed-less
                // installer. It is reported without touching the pending clock.
                var planBlock = FeedlessUpdateInstaller.CheckPlan(
                    check.DescriptorText,
                    out var outcome);
                if (planBlock != null)
                {
                    properties["result"] = "feedless-blocked";
                    properties["feedlessPlan"] = planBlock;
                    properties["detail"] = outcome ?? feedUri.AbsoluteUri;
                    App.LogTelemetry("UpdateCheck", null, properties);
                    report.Detail = planBlock;
                    return report;
                }

                // The clock is only started, never moved forward, so pendingHours counts from when
                // the update was first detected.
                if (ReadSettingUtc(PendingSinceSettingKey) == DateTimeOffset.MinValue)
                {
                    WriteSettingUtc(PendingSinceSettingKey, DateTimeOffset.UtcNow);
                }
                properties["result"] = "update-available";
                App.LogTelemetry("UpdateCheck", null, properties);

                // Tell the user up front that a deliberate click itself yields
                // history transfers, so an interrupted transfer never reads as
                // corruption.
                App.aLastUserInteractionUtc = DateTimeOffset.UtcNow;
                // The message is chosen before the apply, using the same relaunch check as the
                // banner, so it tells the user whether the app will reopen by itself.
                installing?.Report(
                    "Version " + (check.FeedVersionText ?? "(new)") +
                    " is available. Downloading it now (a few minutes); " +
                    "history transfers pause until it is installed." +
                    (AgentCanRelaunchNow()
                        ? " DradeZa then closes and comes back updated; sign-in and settings are kept."
                        : " DradeZa then closes to install it: open it again afterwards. Sign-in and settings are kept."));

                // False means another apply already holds mApplyStarted. True means this call ran
                // the apply, whatever its outcome.
                bool started = await this.ApplyPendingUpdateAsync("manual-about");
                if (!started)
                {
                    report.Result = ManualUpdateResult.AlreadyRunning;
                    return report;
                }

                // Results are checked in priority order: preflight blocks first, then the
                // installer outcome, then an unsettled installer call. If none matches, Result
                // stays Failed.
                if (this.mLastFeedlessPreflight == "paused-today")
                {
                    report.Result = ManualUpdateResult.PausedToday;
                }
                else if (this.mLastFeedlessPreflight != null)
                {
                    report.Result = ManualUpdateResult.AfterNextStart;
                    report.Detail = this.mLastFeedlessPreflight;
                }
                else if (this.mLastFeedlessOutcome ==
                         FeedlessUpdateInstaller.ApplyOutcome.Deferred)
                {
                    report.Result = ManualUpdateResult.Deferred;
                }
                else if (this.mLastFeedlessOutcome ==
                         FeedlessUpdateInstaller.ApplyOutcome.Returned)
                {
                    report.Result = ManualUpdateResult.InstalledReopen;
                }
                else if (FeedlessUpdateInstaller.HasUnsettledCall)
                {
                    report.Result = ManualUpdateResult.AfterNextStart;
                }
                return report;
            }
            catch (Exception x)
            {
                App.LogTelemetry("ScheduledUpdate manual feed-less update failed", x);
                report.Result = ManualUpdateResult.Failed;
                report.Detail = x.GetType().Name + ": " + x.Message;
                return report;
            }
        }

        /// <summary>
        /// Outcomes the About page can show for a manual request. Failed is also the default when
        /// no other outcome was assigned.
        /// </summary>
        internal enum ManualUpdateResult
        {
            UpToDate,
            Deferred,
            PausedToday,
            AlreadyRunning,
            InstalledReopen,
            AfterNextStart,
            NotEligible,
            Failed,
        }

        internal sealed class ManualUpdateReport
        {
            /// <summary>
            /// Defaults to Failed so any path that forgets to set a result reports failure rather
            /// than success.
            /// </summary>
            public ManualUpdateResult Result = ManualUpdateResult.Failed;
            public string FeedVersion;
            public string Detail;
        }

        /// <summary>
        /// Scheduled feed check. It picks the feed, either the package's AppInstaller URI or the
        /// built-in feed-less one, then starts or clears the pending clock from the result and logs
        /// one UpdateCheck event with readiness facts.
        /// </summary>
        private async Task RunScheduledCheckAsync(
            UpdateSettingsOverrides overrides,
            TimeSpan checkInterval)
        {
            // Null AppInstaller info means the package was not installed through an AppInstaller
            // file, so only the built-in feed can apply.
            var info = Windows.ApplicationModel.Package.Current.GetAppInstallerInfo();
            var properties = BuildReadinessProperties(
                overrides,
                checkInterval,
                info != null);

            Uri feedUri;
            bool builtIn = info == null;
            if (builtIn)
            {
                var block = FeedlessUpdateInstaller.ReadEligibilityBlock();
                properties["feedlessSelfUpdate"] = block ?? "on";

                // Not deployed through an AppInstaller channel, but the
                // feed-less self-update can still take over after the
                // first update ever applied. Until then a quiet schedule
                // with no available update remains normal.
                if (block != null)
                {
                    // With no AppInstaller info and feed-less update ineligible, nothing can be
                    // applied. The check is logged and ends before any network access.
                    LogScheduledCheck(
                        "no-appinstaller-info",
                        null,
                        null,
                        properties);
                    return;
                }
                feedUri = FeedlessUpdateInstaller.FeedUri;
                properties["feedSource"] = "built-in";
            }
            else
            {
                feedUri = info.Uri;
                properties["feedSource"] = "windows";
            }

            var check = await ReadFeedAvailabilityAsync(feedUri);
            switch (check.Availability)
            {
                // Only this case starts the pending clock, and only if no plan block stops the
                // feed-less path.
                case AppInstallerFeedAvailability.UpdateAvailable:
                    if (builtIn)
                    {
                        var planBlock = FeedlessUpdateInstaller.CheckPlan(
                            check.DescriptorText,
                            out var planDetail);
                        // A blocked plan clears the pending clock, so this update causes neither a
                        // banner nor an apply attempt until a later check finds it installable.
                        if (planBlock != null)
                        {
                            WriteSettingUtc(
                                PendingSinceSettingKey,
                                DateTimeOffset.MinValue);
                            properties["feedlessPlan"] = planBlock;
                            LogScheduledCheck(
                                "feedless-blocked",
                                planDetail ?? feedUri.AbsoluteUri,
                                check.FeedVersionText,
                                properties);
                            break;
                        }
                    }

                    if (ReadSettingUtc(PendingSinceSettingKey) ==
                        DateTimeOffset.MinValue)
                    {
                        WriteSettingUtc(
                            PendingSinceSettingKey,
                            DateTimeOffset.UtcNow);
                    }

                    LogScheduledCheck(
                        "update-available",
                        feedUri.AbsoluteUri,
                        check.FeedVersionText,
                        properties);
                    break;

                // The feed reports nothing newer, so the pending clock is removed.
                case AppInstallerFeedAvailability.NoUpdates:
                    WriteSettingUtc(PendingSinceSettingKey, DateTimeOffset.MinValue);
                    LogScheduledCheck(
                        "no-updates",
                        null,
                        check.FeedVersionText,
                        properties);
                    break;

                // Errors leave the pending clock untouched, so an update already pending keeps
                // progressing through the gate while the feed is unreachable.
                default:
                    LogScheduledCheck(
                        "error",
                        check.Detail ?? "unknown error",
                        null,
                        properties);
                    break;
            }
        }

        /// <summary>
        /// Builds one UpdateCheck event. The readiness pairs are merged last, so a readiness key
        /// equal to one set above would replace that value.
        /// </summary>
        private static void LogScheduledCheck(
            string result,
            string detail,
            string feedVersion,
            Dictionary<string, string> readiness)
        {
            var properties = new Dictionary<string, string>
            {
                { "trigger", "scheduled" },
                { "result", result },
                { "appVersion", App.version },
                { "method", "feed-http" },
            };
            if (detail != null)
            {
                properties["detail"] = detail;
            }
            if (feedVersion != null)
            {
                properties["feedVersion"] = feedVersion;
            }
            if (readiness != null)
            {
                foreach (var pair in readiness)
                {
                    properties[pair.Key] = pair.Value;
                }
            }

            App.LogTelemetry("UpdateCheck", null, properties);
        }

        /// <summary>
        /// The facts an operator needs to tell "announced, not applied" apart
        /// from its causes — most importantly whether the manual-only switch
        /// is still up and whether the effective mode already promises
        /// product-initiated relaunch.
        /// </summary>
        private static Dictionary<string, string> BuildReadinessProperties(
            UpdateSettingsOverrides overrides,
            TimeSpan checkInterval,
            bool updateFeedWired)
        {
            // Every fact starts as "unknown". If a lookup below throws, the catch keeps whatever
            // was filled in so far and the rest stay "unknown".
            var properties = new Dictionary<string, string>
            {
                { "settingsOverride",
                  overrides.HasAnyOverride ? "true" : "false" },
                { "checkIntervalMinutes",
                  ((int)checkInterval.TotalMinutes).ToString(
                      CultureInfo.InvariantCulture) },
                { "updateFeedWired",
                  updateFeedWired ? "true" : "false" },
                { "keepAppOpen", "unknown" },
                { "resolvedMode", "unknown" },
                { "startupTaskState", "unknown" },
            };

            try
            {
                var supervision = ClientHealthService.TryReadSupervisionOverride();
                // Three-state supervision override: "unset" when not configured, otherwise "true"
                // or "false".
                properties["keepAppOpen"] = supervision == null
                    ? "unset"
                    : supervision.Value ? "true" : "false";

                var agent = AgentStatusService.ReadTelemetryProperties();
                var agentCanRelaunch = ScheduledUpdatePolicy.AgentCanRelaunch(
                    Fact(agent, "agentStatusState"),
                    Fact(agent, "supervisionEnabled"),
                    Fact(agent, "supervisionMode"),
                    Fact(agent, "supervisionState"),
                    Fact(agent, "supervisionObservedAgeMinutes"));
                // Resolves the mode with the same inputs ComputeApplyGate uses, so the logged mode
                // matches what the gate would decide now.
                properties["resolvedMode"] = ScheduledUpdatePolicy.ResolveMode(
                    overrides.Mode,
                    supervision == true,
                    agentCanRelaunch).ToString();

                properties["startupTaskState"] =
                    StartupTaskService.TryReadLastState();
            }
            catch
            {
            }
            return properties;
        }

        /// <summary>
        /// Whole minutes between a stamp and now, truncated. For example, 90.7 minutes gives "90".
        /// MinValue means the event never happened and gives "-1". A stamp in the future gives "0".
        /// </summary>
        private static string AgeMinutes(DateTimeOffset stampUtc, DateTimeOffset utcNow)
        {
            if (stampUtc == DateTimeOffset.MinValue)
            {
                return "-1";
            }
            var minutes = (utcNow - stampUtc).TotalMinutes;
            return ((int)Math.Max(0, minutes)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs a deferral only when enough time has passed. Example: reason A logged at 10:00.
        /// Reason B at 10:10 is dropped by the 15-minute floor. B at 10:20 is logged. A at 10:40 is
        /// logged, because the last logged reason is now B. A again is then suppressed until 14:40.
        /// </summary>
        private void LogDeferralOnTransition(
            ScheduledUpdateBlockReason reason,
            DateTimeOffset utcNow,
            Dictionary<string, string> agentFacts)
        {
            if (utcNow - this.mLastDeferralLogUtc < DeferralFloorInterval)
            {
                return;
            }

            if (reason == this.mLastLoggedDeferralReason &&
                utcNow - this.mLastDeferralLogUtc < DeferralRelogInterval)
            {
                return;
            }

            // The throttle state advances only when an entry is actually written. Suppressed
            // deferrals do not restart either timer.
            this.mLastLoggedDeferralReason = reason;
            this.mLastDeferralLogUtc = utcNow;

            var properties = new Dictionary<string, string>
            {
                { "result", "deferred" },
                { "blockedBy", ScheduledUpdatePolicy.ReasonTag(reason) },
                { "appVersion", App.version },
                { "pendingHours", this.FormatPendingHours() },
                { "agentVersion", Fact(agentFacts, "agentVersion") },
                { "agentStatusState", Fact(agentFacts, "agentStatusState") },
                { "supervisionEnabled", Fact(agentFacts, "supervisionEnabled") },
                { "supervisionMode", Fact(agentFacts, "supervisionMode") },
                { "supervisionState", Fact(agentFacts, "supervisionState") },
                { "supervisionObservedAgeMinutes",
                  Fact(agentFacts, "supervisionObservedAgeMinutes") },
                { "lastSaveAgeMinutes",
                  AgeMinutes(CaptureMgr.LastProductiveIngestUtc, utcNow) },
                { "lastPassAgeMinutes",
                  AgeMinutes(CaptureMgr.LastWorkingPassCompletedUtc, utcNow) },
                { "lastPassFileCount",
                  CaptureMgr.LastWorkingPassFileCount.ToString(
                      CultureInfo.InvariantCulture) },
                { "dicomReceivesInFlight",
                  DicomReceiver.PendingReceives.ToString(CultureInfo.InvariantCulture) },
                { "uploadsInFlight",
                  StorageMgr.UploadsInFlight.ToString(CultureInfo.InvariantCulture) },

                // Which yield protected this tick: the bounded night window or
                // the explicit-apply window.
                { "historyYield", HistoryYieldsForUpdate ? "on" : "off" },
                { "oldestUploadAgeMinutes",
                  AgeMinutes(StorageMgr.OldestUploadStartedUtc, utcNow) },
                { "newestUploadStartAgeMinutes",
                  AgeMinutes(StorageMgr.NewestUploadStartedUtc, utcNow) },
                { "uploadProgressAgeMinutes",
                  AgeMinutes(StorageMgr.NewestUploadProgressUtc, utcNow) },
            };

            // Only backoff deferrals carry the failure age, which shows how far the backoff has
            // run.
            if (reason == ScheduledUpdateBlockReason.ApplyBackoff)
            {
                properties["lastApplyFailureAgeMinutes"] =
                    AgeMinutes(this.mLastApplyFailureUtc, utcNow);
            }

            App.LogTelemetry("UpdateAutoApply", null, properties);
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value all become "unknown", so telemetry
        /// fields and policy inputs are never null.
        /// </summary>
        private static string Fact(Dictionary<string, string> facts, string key)
        {
            return facts == null || !facts.TryGetValue(key, out string value) || value == null
                ? "unknown"
                : value;
        }

        /// <summary>
        /// Whole hours since the pending clock started, truncated, for example 25.9 hours gives
        /// "25". It is "0" when nothing is pending and never negative.
        /// </summary>
        private string FormatPendingHours()
        {
            var since = ReadSettingUtc(PendingSinceSettingKey);
            if (since == DateTimeOffset.MinValue)
            {
                return "0";
            }
            var hours = (DateTimeOffset.UtcNow - since).TotalHours;
            return ((int)Math.Max(0, hours)).ToString();
        }

        /// <summary>
        /// Decides whether a pending update is applied now or deferred. It also keeps the
        /// night-yield window, deferral telemetry and the banner in step with the same gate result.
        /// </summary>
        private async Task EvaluatePendingUpdateAsync(
            DateTimeOffset utcNow,
            UpdateSettingsOverrides overrides)
        {
            var gateReason = this.ComputeApplyGate(
                utcNow,
                overrides,
                out var mode,
                out var wantsAuto,
                out var agentCanRelaunch,
                out var agentFacts);

            var snoozeUntil = ReadSettingUtc(SnoozeUntilSettingKey);
            // The yield tracker sees the gate's raw reason. The NoRelauncher relabel below only
            // affects logging and the banner.
            this.PublishNightYield(
                this.mHistoryYield.Evaluate(utcNow, gateReason),
                utcNow,
                gateReason);
            // A clear gate hides the banner first, then applies as "scheduled-auto". A refused
            // apply because one is already running is simply ignored here.
            if (gateReason == ScheduledUpdateBlockReason.None)
            {
                await this.UpdateBannerAsync(false);
                await this.ApplyPendingUpdateAsync("scheduled-auto");
                return;
            }

            // The gate only says the hour is outside the window. When auto-apply is wanted but no
            // agent can relaunch the app, the real obstacle is reported as NoRelauncher instead.
            if (gateReason == ScheduledUpdateBlockReason.OutsideApplyWindow &&
                wantsAuto &&
                !agentCanRelaunch)
            {
                gateReason = ScheduledUpdateBlockReason.NoRelauncher;
            }

            this.LogDeferralOnTransition(gateReason, utcNow, agentFacts);

            // The banner depends on the mode, how long the update has been pending and the snooze,
            // not on which gate reason blocked it.
            var showBanner = ScheduledUpdatePolicy.ShouldShowBanner(
                mode,
                utcNow,
                ReadSettingUtc(PendingSinceSettingKey),
                snoozeUntil);
            await this.UpdateBannerAsync(showBanner);
        }

        /// <summary>
        /// Collects everything the policy needs and evaluates the apply gate. Mode, auto
        /// preference, relaunch ability and raw agent facts are also returned so callers can log
        /// and decide on the banner without reading them again.
        /// </summary>
        private ScheduledUpdateBlockReason ComputeApplyGate(
            DateTimeOffset utcNow,
            UpdateSettingsOverrides overrides,
            out ScheduledUpdateMode mode,
            out bool wantsAuto,
            out bool agentCanRelaunch,
            out Dictionary<string, string> agentFacts)
        {
            var supervision = ClientHealthService.TryReadSupervisionOverride();
            agentFacts = AgentStatusService.ReadTelemetryProperties();
            agentCanRelaunch = ScheduledUpdatePolicy.AgentCanRelaunch(
                Fact(agentFacts, "agentStatusState"),
                Fact(agentFacts, "supervisionEnabled"),
                Fact(agentFacts, "supervisionMode"),
                Fact(agentFacts, "supervisionState"),
                Fact(agentFacts, "supervisionObservedAgeMinutes"));
            // Only an explicit true supervision override counts. Unset and false are treated
            // alike.
            wantsAuto = ScheduledUpdatePolicy.WantsAuto(
                overrides.Mode,
                supervision == true);
            mode = ScheduledUpdatePolicy.ResolveMode(
                overrides.Mode,
                supervision == true,
                agentCanRelaunch);

            // The apply window is defined in local wall-clock time, while snooze and idle
            // comparisons stay in UTC.
            var local = utcNow.ToLocalTime();
            return ScheduledUpdatePolicy.EvaluateApplyGate(
                mode,
                local.TimeOfDay,
                ScheduledUpdatePolicy.ParseTimeOfDayOverride(
                    overrides.ApplyWindowStart,
                    ScheduledUpdatePolicy.DefaultApplyWindowStart),
                ScheduledUpdatePolicy.ParseTimeOfDayOverride(
                    overrides.ApplyWindowEnd,
                    ScheduledUpdatePolicy.DefaultApplyWindowEnd),
                utcNow,
                ReadSettingUtc(SnoozeUntilSettingKey),
                ScheduledUpdatePolicy.ClampMinutesOverride(
                    overrides.UserQuietMinutes,
                    1,
                    240,
                    ScheduledUpdatePolicy.DefaultUserQuietThreshold),
                this.GatherIdleSignals());
        }

        /// <summary>
        /// Re-check taken inside the apply worker immediately before the app
        /// exits. Non-null = a block appeared since the tick: stand down, keep
        /// the pending clock, retry on a later tick.
        /// </summary>
        private string RecheckBytesInFlightBeforeShutdown()
        {
            // Only the bytes-in-flight part of the gate is checked, not the window, snooze or
            // mode. That makes this narrower than RecheckGateBeforeShutdown.
            var reason = FeedlessSelfUpdate.BytesInFlightBlocker(
                DateTimeOffset.UtcNow,
                this.GatherIdleSignals());
            return reason == ScheduledUpdateBlockReason.None
                ? null
                : ScheduledUpdatePolicy.ReasonTag(reason);
        }

        /// <summary>
        /// Re-runs the full gate with a freshly read settings file just before shutdown. It returns
        /// null to proceed, or the reason tag to stand down.
        /// </summary>
        private string RecheckGateBeforeShutdown()
        {
            var gateReason = this.ComputeApplyGate(
                DateTimeOffset.UtcNow,
                ReadUpdateSettingsOverrides(),
                out _,
                out _,
                out _,
                out _);
            return gateReason == ScheduledUpdateBlockReason.None
                ? null
                : ScheduledUpdatePolicy.ReasonTag(gateReason);
        }

        /// <summary>
        /// Snapshot of current activity counters and timestamps, taken fresh on every call so each
        /// gate evaluation sees live state.
        /// </summary>
        private ScheduledUpdateIdleSignals GatherIdleSignals()
        {
            var queue = StorageMgr.GetExistingPendingTrialQueueHealth();
            return new ScheduledUpdateIdleSignals
            {
                IngestPassActive = CaptureMgr.IsSavingNow,
                LastProductiveIngestUtc = CaptureMgr.LastProductiveIngestUtc,
                DicomReceivesInFlight = DicomReceiver.PendingReceives,
                UploadsInFlight = StorageMgr.UploadsInFlight,
                NewestUploadProgressUtc = StorageMgr.NewestUploadProgressUtc,
                NewestUploadStartedUtc = StorageMgr.NewestUploadStartedUtc,
                LastApplyFailureUtc = this.mLastApplyFailureUtc,
                PendingTrialSubjectCount = queue.SubjectCount,
                PendingTrialImageCount = queue.ImageCount,
                TrialDrainInFlight = TrialKitService.IsPushOrDrainInFlight,

                // Shared helper timestamp, deliberately: file and Browse
                // requests must also hold a queued restart off while the person
                // is at the app.
                LastUserInteractionUtc = App.aLastUserInteractionUtc,
            };
        }

        /// <summary>
        /// Shared entry for every apply trigger. It returns false only when another apply already
        /// holds the flag. The lock makes the check-and-set atomic across ticks, banner clicks and
        /// the manual path.
        /// </summary>
        private async Task<bool> ApplyPendingUpdateAsync(string appliedVia)
        {
            lock (this.mApplyLock)
            {
                if (this.mApplyStarted)
                {
                    return false;
                }
                this.mApplyStarted = true;
                // Resets the results RunManualFeedlessUpdateAsync will read, so values left over
                // from an earlier attempt cannot leak into this report.
                this.mLastFeedlessOutcome =
                    FeedlessUpdateInstaller.ApplyOutcome.Failed;
                this.mLastFeedlessPreflight = null;
            }

            // The apply-yield window opens before any work, so history transfers step aside while
            // the update runs.
            var applyYieldStamp = BeginApplyYield();
            try
            {
                await this.ApplyPendingUpdateCoreAsync(appliedVia);
                return true;
            }
            finally
            {
                // Failure paths clear mApplyStarted, and so does the end of every feed-less
                // attempt, so the yield ends at once. After a successful AppInstaller deploy the
                // flag stays set and the window lasts until its cap.
                if (!this.mApplyStarted)
                {
                    // Nothing started the update, so the apply hold drops now
                    // instead of pinning history transfer for the whole cap.
                    EndApplyYield(applyYieldStamp);
                }
            }
        }

        /// <summary>
        /// Chooses the apply route. Without AppInstaller info it runs the feed-less installer. With
        /// it, it asks PackageManager to deploy from the AppInstaller URI with forced app shutdown.
        /// </summary>
        private async Task ApplyPendingUpdateCoreAsync(string appliedVia)
        {
            Windows.ApplicationModel.AppInstallerInfo appInstaller;
            try
            {
                appInstaller = Windows.ApplicationModel.Package.Current.GetAppInstallerInfo();
            }
            catch (Exception x)
            {
                App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
                {
                    { "result", "appinstaller-info-failed" },
                    { "detail", x.ToString() },
                    { "appliedVia", appliedVia },
                    { "appVersion", App.version },
                });
                // Stamping the failure time feeds the gate's backoff, and clearing the flag lets
                // later ticks try again.
                this.mLastApplyFailureUtc = DateTimeOffset.UtcNow;
                this.mApplyStarted = false;
                return;
            }

            if (appInstaller == null)
            {
                // The feed-less apply is moved to the thread pool, so this await does not tie up
                // the caller's context while it waits.
                await Task.Run(() => this.ApplyFeedlessAsync(appliedVia));
                return;
            }

            // Persisted before the deployment may close the app, so the trigger survives the
            // shutdown.
            WriteSettingString(AppliedViaSettingKey, appliedVia);
            App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
            {
                { "result", "apply-started" },
                { "appliedVia", appliedVia },
                { "appVersion", App.version },
                { "pendingHours", this.FormatPendingHours() },
                { "method", "feed" },
            });

            // Telemetry is flushed, within the send bound, before the deployment can force the app
            // to close.
            await App.SendTelemetryAsync(App.TelemetrySendBeforeCloseBound);

            try
            {
                // AppInstaller info is read again right before deploying, in case it disappeared
                // after the telemetry flush. If it is gone, this counts as a failed attempt.
                var info = Windows.ApplicationModel.Package.Current.GetAppInstallerInfo();
                if (info == null)
                {
                    this.mLastApplyFailureUtc = DateTimeOffset.UtcNow;
                    this.mApplyStarted = false;
                    return;
                }

                // ForceTargetAppShutdown lets the deployment close this running app to replace it.
                // If the call returns normally, mApplyStarted stays set.
                var manager = new Windows.Management.Deployment.PackageManager();
                await manager.AddPackageByAppInstallerFileAsync(
                    info.Uri,
                    Windows.Management.Deployment.AddPackageByAppInstallerOptions
                        .ForceTargetAppShutdown,
                    null);
            }
            catch (Exception x)
            {
                // 0x80070005 is the Windows access-denied HRESULT. It is the one failure that
                // triggers a restart request instead of simply giving up.
                var accessDenied = x.HResult == unchecked((int)0x80070005);
                App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
                {
                    { "result", "deploy-failed" },
                    { "detail", x.ToString() },
                    { "appliedVia", appliedVia },
                    { "appVersion", App.version },
                });

                await App.SendTelemetryAsync(App.TelemetrySendBeforeCloseBound);

                // On access denied, the applied-via record is kept and a restart is requested. The
                // "refused" entry is logged whenever execution goes on past the request.
                if (accessDenied)
                {
                    await CoreApplication.RequestRestartAsync("update-staged");
                    App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
                    {
                        { "result", "deploy-restart-refused" },
                        { "appliedVia", appliedVia },
                        { "appVersion", App.version },
                    });
                }
                else
                {
                    // Any other deploy failure removes the applied-via record, since no update is
                    // carrying over into the next start.
                    WriteSettingString(AppliedViaSettingKey, null);
                }
                this.mLastApplyFailureUtc = DateTimeOffset.UtcNow;
                this.mApplyStarted = false;
            }
        }

        /// <summary>
        /// Runs one feed-less apply attempt. The banner flag is true only for "scheduled-auto"
        /// runs. It selects the full gate recheck and keeps those runs quiet, while any other
        /// trigger waits for bytes to settle and may show the banner afterwards.
        /// </summary>
        private async Task ApplyFeedlessAsync(string appliedVia)
        {
            var innerOutcome = FeedlessUpdateInstaller.ApplyOutcome.Failed;
            var banner = appliedVia == "scheduled-auto";
            this.mLastFeedlessOutcome =
                FeedlessUpdateInstaller.ApplyOutcome.Failed;

            // A blocker before anything is announced ends this pass cleanly:
            // no pending clock to abandon, no restart. Scheduled runs retry on
            // their own cadence and stay quiet; any other request shows the
            // banner with the blocker's own sentence.
            this.mLastFeedlessPreflight =
                FeedlessUpdateInstaller.PreflightBlock();
            // For a preflight block, nothing is logged as started and the pending clock stays.
            // Non-scheduled requests reopen the banner, whose text BannerText derives from the
            // same preflight result.
            if (this.mLastFeedlessPreflight != null)
            {
                this.mLastApplyFailureUtc = DateTimeOffset.UtcNow;
                this.mApplyStarted = false;
                if (!banner)
                {
                    await this.UpdateBannerAsync(true);
                }
                return;
            }

            WriteSettingString(AppliedViaSettingKey, appliedVia);
            App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
            {
                { "result", "apply-started" },
                { "appliedVia", appliedVia },
                { "appVersion", App.version },
                { "pendingHours", this.FormatPendingHours() },
                { "method", "feedless" },
            });

            await App.SendTelemetryAsync(App.TelemetrySendBeforeCloseBound);

            try
            {
                // Eligibility is checked again after the telemetry flush. If it is blocked now,
                // innerOutcome stays Failed and no install is attempted.
                if (FeedlessUpdateInstaller.ReadEligibilityBlock() == null)
                {
                    if (!banner)
                    {
                        // Requested update: wait (3 min cap) for bytes already
                        // in flight to settle before shutting down.
                        await this.WaitForBytesToSettleAsync();
                    }

                    // Overrides are read fresh here only for FeedlessMethod, which is passed
                    // straight to the installer.
                    var policy = ReadUpdateSettingsOverrides();

                    // Scheduled runs re-check the full gate right before
                    // shutdown; requested updates re-check only the bytes in
                    // flight.
                    innerOutcome = await FeedlessUpdateInstaller.ApplyAsync(
                        appliedVia,
                        policy.FeedlessMethod,
                        banner
                            ? RecheckGateBeforeShutdown
                            : this.RecheckBytesInFlightBeforeShutdown);
                }
            }
            catch (Exception x)
            {
                App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
                {
                    { "result", "feedless-failed" },
                    { "detail", x.ToString() },
                    { "hresult", FeedlessSelfUpdate.FormatHResult(x.HResult) },
                    { "appliedVia", appliedVia },
                    { "appVersion", App.version },
                    { "method", "feedless" },
                });
            }

            // The applied-via record is kept only while the installer reports a call still
            // unsettled, so the record lasts exactly as long as an install may still land.
            if (!FeedlessUpdateInstaller.HasUnsettledCall)
            {
                WriteSettingString(AppliedViaSettingKey, null);
            }
            FeedlessUpdateInstaller.ClearHopAfterApply();
            // Reaching here ends the attempt whatever the outcome. The result is recorded for the
            // manual caller, the backoff clock is stamped and the apply guard is released.
            this.mLastFeedlessOutcome = innerOutcome;
            this.mLastApplyFailureUtc = DateTimeOffset.UtcNow;
            this.mApplyStarted = false;

            // A deferred non-scheduled request brings the banner back, so the user can still act
            // on the update.
            if (innerOutcome ==
                    FeedlessUpdateInstaller.ApplyOutcome.Deferred &&
                !banner)
            {
                await this.UpdateBannerAsync(true);
            }
        }

        /// <summary>
        /// Banner "Update now". It counts as user activity, hides the banner, waits up to 30
        /// one-second steps while capture or trial push work is active, then applies as "banner"
        /// without consulting the apply gate.
        /// </summary>
        private async void OnUpdateNowClick(object s, RoutedEventArgs e)
        {
            App.aLastUserInteractionUtc = DateTimeOffset.UtcNow;
            App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
            {
                { "result", "banner-clicked" },
                { "appVersion", App.version },
            });
            await this.UpdateBannerAsync(false);

            // The deliberate click itself counts as foreground activity: give
            // the guard window to open and any in-flight ingest to settle.
            for (var i = 0;
                 i < 30 && (CaptureMgr.IsWorkerWorking ||
                            TrialKitService.IsPushOrDrainInFlight);
                 i++)
            {
                await Task
                    .Delay(TimeSpan.FromSeconds(1));
            }

            // Runs whether the wait ended early or used all 30 seconds. On the feed-less path only
            // bytes in flight are checked again before shutdown.
            await this.ApplyPendingUpdateAsync("banner");
        }

        /// <summary>
        /// Banner "Later". The snooze end is computed from local time, because the policy works on
        /// the local clock, then stored in UTC like the other setting timestamps.
        /// </summary>
        private async void OnLaterClick(object s, RoutedEventArgs e)
        {
            App.aLastUserInteractionUtc = DateTimeOffset.UtcNow;
            WriteSettingUtc(
                SnoozeUntilSettingKey,
                ScheduledUpdatePolicy.ComputeSnoozeUntil(DateTimeOffset.Now)
                    .ToUniversalTime());
            App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
            {
                { "result", "banner-snoozed" },
                { "appVersion", App.version },
            });
            await this.UpdateBannerAsync(false);
        }

        /// <summary>
        /// What the two Update buttons can truthfully say. A standard wired
        /// build restarts itself; a build without an update feed may not.
        /// </summary>
        private static string BannerText()
        {
            try
            {
                // Resolved on first use and cached for the process, so the AppInstaller lookup is
                // not repeated on every banner refresh.
                if (!sBannerWired.HasValue)
                {
                    sBannerWired = Windows.ApplicationModel.Package.Current.GetAppInstallerInfo() != null;
                }
                if (sBannerWired.Value)
                {
                    return BannerTextStandard;
                }

                // Say what will happen before, not after, the person clicks.
                var preflight = FeedlessUpdateInstaller.PreflightBlock();
                // This tag gets its own sentence. Any other non-null preflight tag gets the
                // generic "after it is next opened" sentence.
                if (preflight == "paused-today")
                {
                    return "The update could not be installed today; DradeZa tries again tonight. Nothing to do now.";
                }
                if (preflight != null)
                {
                    return "The update could not finish this time; DradeZa tries again after it is next opened. Nothing to do now.";
                }

                return AgentCanRelaunchNow()
                    ? "Update ready — takes a few minutes. The app will close and come back updated; sign-in and settings are kept."
                    : "Update ready — takes a few minutes. DradeZa closes to install it: open it again afterwards. Sign-in and settings are kept.";
            }
            catch
            {
                // Any exception falls back to the standard text rather than leaving the banner
                // empty.
                return BannerTextStandard;
            }
        }

        /// <summary>
        /// Evaluates relaunch ability from the agent's current facts. Missing facts become
        /// "unknown" before they reach the policy.
        /// </summary>
        private static bool AgentCanRelaunchNow()
        {
            var agentFacts = AgentStatusService.ReadTelemetryProperties();
            return ScheduledUpdatePolicy.AgentCanRelaunch(
                Fact(agentFacts, "agentStatusState"),
                Fact(agentFacts, "supervisionEnabled"),
                Fact(agentFacts, "supervisionMode"),
                Fact(agentFacts, "supervisionState"),
                Fact(agentFacts, "supervisionObservedAgeMinutes"));
        }

        /// <summary>
        /// Modeless, spanning the window's top edge. Click handlers are
        /// installed once, when its tree is built.
        /// </summary>
        private Popup BuildBannerPopup()
        {
            // Kept in a field so UpdateBannerAsync can change the text on later shows without
            // rebuilding the tree.
            this.mBannerMessage = new TextBlock
            {
                Text = BannerTextStandard,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
                Margin = new Thickness(12, 8, 12, 8),
            };

            var update = new Button
            {
                Content = "Update now",
                Margin = new Thickness(0, 0, 8, 0),
            };
            update.Click += this.OnUpdateNowClick;

            var later = new Button
            {
                Content = "Later",
                Margin = new Thickness(0, 0, 12, 0),
            };
            later.Click += this.OnLaterClick;

            var bannerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            bannerPanel.Children.Add(this.mBannerMessage);
            bannerPanel.Children.Add(update);
            bannerPanel.Children.Add(later);

            // Light dismiss is off, so clicking elsewhere in the app does not close the banner.
            // Only the buttons or the service close it.
            var popup = new Popup
            {
                IsLightDismissEnabled = false,
                Child = new Border
                {
                    Background = new SolidColorBrush(
                        Windows.UI.Color.FromArgb(0xF2, 0x1B, 0x4F, 0x72)),
                    Child = bannerPanel,
                },
            };

            // Subscribed each time a popup is built. Since the popup is built once and kept, this
            // runs once per process.
            Window.Current.SizeChanged += this.OnWindowSizeChanged;
            return popup;
        }

        /// <summary>
        /// Height the banner overlay currently takes from the window's top
        /// edge. Zero while the banner is hidden or has not been built — the
        /// shell's start-page layout consumes exactly this much of its own
        /// height so the content pane never goes underneath the banner.
        /// </summary>
        internal double VisibleBannerHeight
        {
            get
            {
                try
                {
                    // The popup's child is the Border built above. Its rendered height is reported
                    // only while the popup is open, and any exception gives 0.
                    return this.mBannerPopup != null && this.mBannerPopup.IsOpen
                        ? ((FrameworkElement)this.mBannerPopup.Child).ActualHeight
                        : 0d;
                }
                catch
                {
                    return 0;
                }
            }
        }

        private void PositionBanner()
        {
            // Resizes can fire before the banner exists. There is nothing to position then.
            if (this.mBannerPopup == null)
            {
                return;
            }

            // The border is stretched to the current window width and pinned at the top-left, so
            // the centred panel stays centred after resizes.
            var bounds = Window.Current.Bounds;
            ((Border)this.mBannerPopup.Child).Width = bounds.Width;
            this.mBannerPopup.HorizontalOffset = 0;
            this.mBannerPopup.VerticalOffset = 0;
        }

        /// <summary>
        /// Shows or hides the banner on the main dispatcher, building it on first show. Telemetry
        /// is logged only when the banner goes from closed to open.
        /// </summary>
        private async Task UpdateBannerAsync(bool visible)
        {
            // Hiding a banner that was never built needs no UI work and no dispatcher hop.
            if (!visible && this.mBannerPopup == null)
            {
                return;
            }

            var dispatcher = TryGetMainDispatcher();
            // Without a main window there is nothing to show or hide, so the request is dropped.
            if (dispatcher == null)
            {
                return;
            }

            // Computed before marshalling to the UI thread.
            var bannerText = visible ? BannerText() : null;

            // Low priority keeps the banner work behind other pending UI work. Exceptions inside
            // are logged instead of escaping into the dispatcher.
            await dispatcher.RunAsync(
                CoreDispatcherPriority.Low,
                () =>
                {
                    try
                    {
                        if (!visible)
                        {
                            if (this.mBannerPopup != null &&
                                this.mBannerPopup.IsOpen)
                            {
                                this.mBannerPopup.IsOpen = false;
                            }
                            return;
                        }

                        // Built here, inside the dispatcher callback, because the popup, its
                        // controls and Window.Current need the UI thread.
                        if (this.mBannerPopup == null)
                        {
                            this.mBannerPopup = this.BuildBannerPopup();
                        }

                        // The text is refreshed on every visible call, even when the banner is
                        // already open.
                        if (this.mBannerMessage != null &&
                            bannerText != null)
                        {
                            this.mBannerMessage.Text = bannerText;
                        }

                        // Positioning and logging happen only on the closed-to-open transition, so
                        // repeated ticks with the banner up do not log "banner-shown" again.
                        if (!this.mBannerPopup.IsOpen)
                        {
                            this.PositionBanner();
                            this.mBannerPopup.IsOpen = true;
                            App.LogTelemetry("UpdateAutoApply", null, new Dictionary<string, string>
                            {
                                { "result", "banner-shown" },
                                { "appVersion", App.version },
                                { "pendingHours", this.FormatPendingHours() },
                            });
                        }
                    }
                    catch (Exception x)
                    {
                        App.LogTelemetry("ScheduledUpdate banner failed", x);
                    }
                });
        }

        /// <summary>
        /// Keeps the banner matched to the window width after resizes.
        /// </summary>
        private void OnWindowSizeChanged(object s, WindowSizeChangedEventArgs e)
        {
            this.PositionBanner();
        }

        /// <summary>
        /// Best-effort pre-wait only (3 minutes, polled every 2 s).
        /// </summary>
        private async Task WaitForBytesToSettleAsync()
        {
            var stopwatch = Stopwatch.StartNew();
            // Stops as soon as no bytes are in flight, or after three minutes. Running out of time
            // raises no error, and the installer's own recheck then decides.
            while (stopwatch.Elapsed < ClickSettleWaitLimit &&
                   this.RecheckBytesInFlightBeforeShutdown() != null)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }

        private static readonly TimeSpan ClickSettleWaitLimit =
            TimeSpan.FromMinutes(3);

        /// <summary>
        /// Optional operator settings read from the JSON settings file. Null, or an absent
        /// property, means "use the built-in default". Newtonsoft maps JSON properties onto these
        /// setters by name.
        /// </summary>
        private sealed class UpdateSettingsOverrides
        {
            public string Mode { get; set; }

            public string ApplyWindowStart { get; set; }

            public string ApplyWindowEnd { get; set; }

            public int? UserQuietMinutes { get; set; }

            public int? CheckIntervalMinutes { get; set; }

            public int? StartupDelayMinutes { get; set; }

            /// <summary>
            /// Feed-less self-update method override, passed through to the
            /// installer.
            /// </summary>
            public string FeedlessMethod { get; set; }

            /// <summary>
            /// An operator wrote *some* override — even one the resolution
            /// logic will reject. Lets the check log say "your settings file
            /// is not being honored" instead of silently pretending the
            /// built-in schedule is in effect.
            /// </summary>
            [JsonIgnore]
            public bool HasAnyOverride =>
                this.Mode != null ||
                this.ApplyWindowStart != null ||
                this.ApplyWindowEnd != null ||
                this.UserQuietMinutes != null ||
                this.CheckIntervalMinutes != null ||
                this.StartupDelayMinutes != null ||
                this.FeedlessMethod != null;
        }

        /// <summary>
        /// Re-read on every call, with no caching. A missing file, a JSON null or any read or parse
        /// error all give an empty overrides object, so the built-in schedule applies.
        /// </summary>
        private static UpdateSettingsOverrides ReadUpdateSettingsOverrides()
        {
            try
            {
                // The file lives under the app's local folder, in the app-data root, then
                // client-status.
                var path = Path.Combine(
                    ApplicationData.Current.LocalFolder.Path,
                    App.aAppDataRootPath,
                    "client-status",
                    UpdateSettingsFileName);
                if (!File.Exists(path))
                {
                    return new UpdateSettingsOverrides();
                }

                return JsonConvert.DeserializeObject<UpdateSettingsOverrides>(
                           File.ReadAllText(path)) ??
                       new UpdateSettingsOverrides();
            }
            catch
            {
                return new UpdateSettingsOverrides();
            }
        }
        /// <summary>
        /// Builds "&lt;package family name&gt;|&lt;machine name&gt;" as a stable seed. If the
        /// machine name cannot be read it becomes "unknown". If the package identity fails, the
        /// machine part alone is used.
        /// </summary>
        private static string ResolveStableMachineKey()
        {
            string machine;
            try
            {
                machine = Environment.MachineName;
            }
            catch
            {
                machine = "unknown";
            }
            try
            {
                return Windows.ApplicationModel.Package.Current.Id.FamilyName +
                       "|" + machine;
            }
            catch
            {
                return machine;
            }
        }

        /// <summary>
        /// Returns null for a missing key, a non-string value or any settings-store error.
        /// </summary>
        private static string ReadSettingString(string key)
        {
            try
            {
                return ApplicationData.Current.LocalSettings.Values
                           .TryGetValue(key, out object value)
                    ? value as string
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null removes the key rather than storing an empty value. Failures are swallowed, so a
        /// write can be lost without notice.
        /// </summary>
        private static void WriteSettingString(string key, string value)
        {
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

        /// <summary>
        /// A missing or unparsable value gives MinValue, the sentinel the rest of the class uses
        /// for "not set". RoundtripKind keeps the stored offset.
        /// </summary>
        private static DateTimeOffset ReadSettingUtc(string key)
        {
            var text = ReadSettingString(key);
            return text != null &&
                   DateTimeOffset.TryParse(
                       text,
                       null,
                       DateTimeStyles.RoundtripKind,
                       out var value)
                       ? value
                       : DateTimeOffset.MinValue;
        }

        /// <summary>
        /// MinValue removes the key, so clearing and never-set read back the same. Other values are
        /// written in the ISO 8601 round-trip "o" form, which ReadSettingUtc parses back.
        /// </summary>
        private static void WriteSettingUtc(string key, DateTimeOffset value)
        {
            WriteSettingString(
                key,
                value == DateTimeOffset.MinValue ? null : value.ToString("o"));
        }
    }
}
