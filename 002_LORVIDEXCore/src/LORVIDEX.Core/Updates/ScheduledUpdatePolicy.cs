/*
 * Decides when an installed client may check for updates, when it may apply one, and when to show
 * an update banner. Every method is a static, side-effect-free function of the times, settings and
 * idle signals that callers pass in, so the same inputs always give the same answer.
 * EvaluateApplyGate runs an ordered series of checks and returns the first blocking reason.
 * ReasonTag turns that reason into a short text tag. ResolveMode picks the update mode from the
 * stored setting, the keep-app-open toggle and the result of AgentCanRelaunch. Throughout,
 * DateTimeOffset.MinValue stands for "never recorded".
 */
using System;
using System.Globalization;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Core.Updates
{
    public static class ScheduledUpdatePolicy
    {
        public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
        /// <summary>
        /// Upper bound, inclusive, of the per-machine offset that ComputeCheckJitter returns.
        /// </summary>
        public static readonly TimeSpan MaxCheckJitter = TimeSpan.FromMinutes(45);
        public static readonly TimeSpan StartupCheckDelay = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan DefaultUserQuietThreshold = TimeSpan.FromMinutes(30);
        /// <summary>
        /// EvaluateApplyGate blocks while the last productive ingest is younger than this.
        /// </summary>
        public static readonly TimeSpan IngestQuietThreshold = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan ApplyRetryBackoff = TimeSpan.FromMinutes(30);
        /// <summary>
        /// An upload whose newest progress stamp is younger than this still blocks applying.
        /// </summary>
        public static readonly TimeSpan UploadInFlightCap = TimeSpan.FromMinutes(60);
        /// <summary>
        /// An upload that has a start stamp but no recent progress blocks only for this long after
        /// it started.
        /// </summary>
        public static readonly TimeSpan UploadStartGrace = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Together with the end value this window wraps midnight (21:00 to 06:00), which the wrap
        /// branch of IsInsideApplyWindow handles.
        /// </summary>
        public static readonly TimeSpan DefaultApplyWindowStart = new TimeSpan(21, 0, 0);
        public static readonly TimeSpan DefaultApplyWindowEnd = new TimeSpan(6, 0, 0);
        public static readonly TimeSpan BannerEscalationAfter = TimeSpan.FromHours(24);
        /// <summary>
        /// Local clock time at which a snooze from ComputeSnoozeUntil ends on the following day.
        /// </summary>
        public static readonly TimeSpan SnoozeWakeLocalTime = new TimeSpan(9, 0, 0);

        /// <summary>
        /// AgentCanRelaunch rejects a supervision decision older than this many minutes; the
        /// comparison uses TotalMinutes, so the value is 15.
        /// </summary>
        public static readonly TimeSpan MaxSupervisionDecisionAge = TimeSpan.FromMinutes(15);

        public static bool IsInApplyBackoff(DateTimeOffset utcNow, DateTimeOffset lastApplyFailureUtc)
        {
            // The comparison is strict, so with a failure at 02:00 the backoff is active at 02:20
            // and over at 02:30.
            return lastApplyFailureUtc != DateTimeOffset.MinValue && utcNow - lastApplyFailureUtc < ApplyRetryBackoff;
        }

        /// <summary>
        /// Checks run in order, and passing any one of them is enough to block. A zero or negative
        /// counter never blocks. If the counter is positive but neither clock has been stamped, the
        /// method blocks. Otherwise fresh progress blocks, and failing that a recent start blocks.
        /// </summary>
        public static bool IsUploadInFlightBlocking(
            DateTimeOffset utcNow,
            int uploadsInFlight,
            DateTimeOffset newestUploadProgressUtc,
            DateTimeOffset newestUploadStartedUtc)
        {
            if (uploadsInFlight <= 0)
            {
                return false;
            }
            bool hasProgress = newestUploadProgressUtc != DateTimeOffset.MinValue;
            bool hasStart = newestUploadStartedUtc != DateTimeOffset.MinValue;
            if (!hasProgress && !hasStart)
            {
                // Counter says a transfer is in flight but nobody has stamped the clock yet:
                // hold off until the next tick stamps it.
                return true;
            }
            // Stale progress does not end the block by itself. If progress is 70 minutes old but a
            // newer upload started 3 minutes ago, the start check below still returns true.
            if (hasProgress && utcNow - newestUploadProgressUtc < UploadInFlightCap)
            {
                return true;
            }
            // With no progress stamp at all, an upload blocks only for the start grace period. One
            // that started 6 minutes ago and never reported progress no longer blocks.
            return hasStart && utcNow - newestUploadStartedUtc < UploadStartGrace;
        }

        // Deterministic offset in [0, MaxCheckJitter] so a site's PCs don't all hit the feed at once.
        public static TimeSpan ComputeCheckJitter(string stableMachineKey)
        {
            // These are the 32-bit FNV-1a offset basis and prime. A null key skips the loop and
            // hashes to the offset basis, so every null-key machine gets the same offset.
            uint hash = 2166136261u;
            if (stableMachineKey != null)
            {
                foreach (char c in stableMachineKey)
                {
                    // The uint multiply wraps modulo 2^32 in the default unchecked context, which
                    // is what the hash relies on.
                    hash = (hash ^ c) * 16777619u;
                }
            }
            // hash / 2^32 lies in [0, 1), so after truncation the largest result is rangeTicks -
            // 1. The +1 makes exactly MaxCheckJitter reachable.
            long rangeTicks = MaxCheckJitter.Ticks + 1L;
            // Adding 1.0 makes the divisor the double 4294967296 and avoids uint overflow. For
            // example, a hash of 2^31 gives 0.5 × 27,000,000,001 ticks, about 22.5 minutes.
            return TimeSpan.FromTicks((long)(hash / (uint.MaxValue + 1.0) * rangeTicks));
        }

        /// <summary>
        /// The startup delay takes priority over everything else. An app started 5 minutes ago with
        /// a 10-minute delay is not due, even if its last check is days old. A machine that has
        /// never checked becomes due as soon as the delay has passed.
        /// </summary>
        public static bool IsCheckDue(
            DateTimeOffset utcNow,
            DateTimeOffset appStartUtc,
            DateTimeOffset lastCheckUtc,
            TimeSpan startupDelay,
            TimeSpan checkInterval)
        {
            if (utcNow - appStartUtc < startupDelay)
            {
                return false;
            }
            if (lastCheckUtc == DateTimeOffset.MinValue)
            {
                return true;
            }
            return utcNow - lastCheckUtc >= checkInterval;
        }

        /// <summary>
        /// The start is inclusive and the end exclusive, and equal bounds mean the whole day. With
        /// 21:00 to 06:00, the times 23:30 and 05:59 are inside, while 06:00 and 12:00 are outside.
        /// </summary>
        public static bool IsInsideApplyWindow(TimeSpan localTimeOfDay, TimeSpan windowStart, TimeSpan windowEnd)
        {
            if (windowStart == windowEnd)
            {
                return true;
            }
            if (windowStart < windowEnd)
            {
                return localTimeOfDay >= windowStart && localTimeOfDay < windowEnd;
            }
            return localTimeOfDay >= windowStart || localTimeOfDay < windowEnd;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. That order decides which
        /// reason gets reported when several conditions hold at once, so reordering them changes
        /// the logged tags and what users are shown.
        /// </summary>
        public static ScheduledUpdateBlockReason EvaluateApplyGate(
            ScheduledUpdateMode mode,
            TimeSpan localTimeOfDay,
            TimeSpan windowStart,
            TimeSpan windowEnd,
            DateTimeOffset utcNow,
            DateTimeOffset snoozeUntilUtc,
            TimeSpan userQuietThreshold,
            ScheduledUpdateIdleSignals signals)
        {
            if (mode == ScheduledUpdateMode.Off)
            {
                return ScheduledUpdateBlockReason.UpdaterOff;
            }
            if (mode == ScheduledUpdateMode.NotifyOnly)
            {
                return ScheduledUpdateBlockReason.NotifyOnlyMode;
            }
            // A snooze is only reported here, outside the window. Inside the window this method
            // does not consult snoozeUntilUtc.
            if (!IsInsideApplyWindow(localTimeOfDay, windowStart, windowEnd))
            {
                return utcNow < snoozeUntilUtc
                    ? ScheduledUpdateBlockReason.Snoozed
                    : ScheduledUpdateBlockReason.OutsideApplyWindow;
            }
            // Missing signals are treated as blocking rather than idle, and are reported under the
            // ingest-pass reason.
            if (signals == null)
            {
                return ScheduledUpdateBlockReason.IngestPassActive;
            }
            if (IsInApplyBackoff(utcNow, signals.LastApplyFailureUtc))
            {
                return ScheduledUpdateBlockReason.ApplyBackoff;
            }
            if (signals.DicomReceivesInFlight > 0)
            {
                return ScheduledUpdateBlockReason.DicomReceiveInFlight;
            }
            if (IsUploadInFlightBlocking(
                    utcNow,
                    signals.UploadsInFlight,
                    signals.NewestUploadProgressUtc,
                    signals.NewestUploadStartedUtc))
            {
                return ScheduledUpdateBlockReason.UploadInFlight;
            }
            // The ingest-pass flag only selects which reason is reported while ingest is recent.
            // An active pass with no productive ingest in the last 10 minutes does not block here.
            if (signals.LastProductiveIngestUtc != DateTimeOffset.MinValue
                && utcNow - signals.LastProductiveIngestUtc < IngestQuietThreshold)
            {
                return signals.IngestPassActive
                    ? ScheduledUpdateBlockReason.IngestPassActive
                    : ScheduledUpdateBlockReason.IngestRecentlyActive;
            }
            if (signals.TrialDrainInFlight)
            {
                return ScheduledUpdateBlockReason.TrialDrainInFlight;
            }
            // Either count being positive is enough to block.
            if (signals.PendingTrialSubjectCount > 0 || signals.PendingTrialImageCount > 0)
            {
                return ScheduledUpdateBlockReason.TrialQueuePending;
            }
            // A never-recorded interaction (MinValue) gives a very large elapsed time, so it never
            // blocks.
            if (utcNow - signals.LastUserInteractionUtc < userQuietThreshold)
            {
                return ScheduledUpdateBlockReason.UserRecentlyActive;
            }
            return ScheduledUpdateBlockReason.None;
        }

        /// <summary>
        /// Off mode and no pending update never show the banner, and an active snooze hides it in
        /// every mode. NotifyOnly shows it at once. Any other mode shows it only once the update
        /// has been pending 24 hours, so an update pending since 10:00 gets a banner from 10:00 the
        /// next day.
        /// </summary>
        public static bool ShouldShowBanner(
            ScheduledUpdateMode mode,
            DateTimeOffset utcNow,
            DateTimeOffset pendingSinceUtc,
            DateTimeOffset snoozeUntilUtc)
        {
            if (mode == ScheduledUpdateMode.Off || pendingSinceUtc == DateTimeOffset.MinValue)
            {
                return false;
            }
            if (utcNow < snoozeUntilUtc)
            {
                return false;
            }
            if (mode == ScheduledUpdateMode.NotifyOnly)
            {
                return true;
            }
            return utcNow - pendingSinceUtc >= BannerEscalationAfter;
        }

        public static DateTimeOffset ComputeSnoozeUntil(DateTimeOffset localNow)
        {
            // Date drops the time of day. The offset from the cast is discarded on the next line,
            // where only the clock value is kept and localNow's offset is reapplied.
            DateTimeOffset nextDayLocal = ((DateTimeOffset)localNow.Date).AddDays(1);
            // Always 09:00 on the next calendar day. Snoozing at 23:40 waits about 9 hours, while
            // snoozing at 00:10 waits nearly 33.
            return new DateTimeOffset(nextDayLocal.DateTime + SnoozeWakeLocalTime, localNow.Offset);
        }

        /// <summary>
        /// All inputs are status strings, and every check must pass. A null or unrecognised value
        /// fails its check, so missing data always means "cannot relaunch".
        /// </summary>
        public static bool AgentCanRelaunch(
            string agentStatusState,
            string supervisionEnabled,
            string supervisionMode,
            string supervisionState,
            string supervisionObservedAgeMinutes)
        {
            if (!string.Equals(agentStatusState, "fresh", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.Equals(supervisionEnabled, "true", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The mode is compared against the enum member's name as text, ignoring case.
            if (!string.Equals(supervisionMode, ClientSupervisionMode.Active.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            ClientSupervisionObservedState state;
            if (!Enum.TryParse(supervisionState, true, out state))
            {
                return false;
            }
            // Only these six observed states count as able to relaunch; any other parsed state
            // fails.
            if (state != ClientSupervisionObservedState.Healthy
                && state != ClientSupervisionObservedState.Starting
                && state != ClientSupervisionObservedState.WaitingForNetwork
                && state != ClientSupervisionObservedState.SignInRequired
                && state != ClientSupervisionObservedState.LaunchProposed
                && state != ClientSupervisionObservedState.LaunchGrace)
            {
                return false;
            }
            int observedAgeMinutes;
            // The invariant culture keeps parsing independent of the machine's regional settings.
            if (!int.TryParse(supervisionObservedAgeMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out observedAgeMinutes))
            {
                return false;
            }
            // Both bounds are inclusive: "0" and "15" pass, while "16" and "-1" fail.
            if (observedAgeMinutes < 0 || observedAgeMinutes > MaxSupervisionDecisionAge.TotalMinutes)
            {
                return false;
            }
            return true;
        }

        // The plain-English reason behind the fields above, for the few debug lines that need one.
        public static string DescribeRelaunchGap(
            string agentVersion,
            string agentStatusState,
            string supervisionEnabled,
            string supervisionMode,
            string supervisionState,
            string supervisionObservedAgeMinutes)
        {
            // Returns null when relaunch is possible. Otherwise it returns the first matching
            // explanation, checked in roughly the same order as AgentCanRelaunch.
            if (AgentCanRelaunch(agentStatusState, supervisionEnabled, supervisionMode, supervisionState, supervisionObservedAgeMinutes))
            {
                return null;
            }
            if (string.Equals(agentStatusState, "missing", StringComparison.OrdinalIgnoreCase))
            {
                return "no agent status has been written on this computer";
            }
            if (!string.Equals(agentStatusState, "fresh", StringComparison.OrdinalIgnoreCase))
            {
                return "the agent's status is stale";
            }
            // The agent version is only examined here; AgentCanRelaunch does not look at it.
            if (string.IsNullOrEmpty(agentVersion) || string.Equals(agentVersion, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                return "this is an older agent with no Keep-app-open support";
            }
            if (!string.Equals(supervisionEnabled, "true", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(supervisionMode, ClientSupervisionMode.Active.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return "the agent reports Keep-app-open as off (" + (supervisionState ?? "unknown") + ")";
            }
            int observedAgeMinutes;
            // Only an age that parses and is over the limit gets its own message. An unparseable
            // or negative age falls through to the generic message below.
            if (int.TryParse(supervisionObservedAgeMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out observedAgeMinutes)
                && observedAgeMinutes > MaxSupervisionDecisionAge.TotalMinutes)
            {
                return "the agent's last Keep-app-open decision is " + observedAgeMinutes.ToString() + " minutes old";
            }
            return "the agent reports " + (supervisionState ?? "unknown") + " and cannot relaunch the app right now";
        }

        /// <summary>
        /// The stored value is trimmed and matched ignoring case, so " AUTO " means true. "notify"
        /// and "off" mean false, while null or any other text, such as "manual", defers to the
        /// toggle.
        /// </summary>
        public static bool WantsAuto(string storedMode, bool keepAppOpenToggle)
        {
            if (storedMode != null)
            {
                string stored = storedMode.Trim().ToLowerInvariant();
                if (stored == "auto")
                {
                    return true;
                }
                if (stored == "notify" || stored == "off")
                {
                    return false;
                }
            }
            return keepAppOpenToggle;
        }

        public static ScheduledUpdateMode ResolveMode(
            string storedMode,
            bool keepAppOpenToggle,
            bool agentCanRelaunch)
        {
            // Explicit "off" or "notify" wins before the toggle or the relaunch capability is
            // considered.
            if (storedMode != null)
            {
                string stored = storedMode.Trim().ToLowerInvariant();
                if (stored == "off")
                {
                    return ScheduledUpdateMode.Off;
                }
                if (stored == "notify")
                {
                    return ScheduledUpdateMode.NotifyOnly;
                }
            }
            // Auto is granted only when it is wanted and the agent can relaunch. For example, a
            // null setting with the toggle on but no relauncher resolves to NotifyOnly.
            if (!WantsAuto(storedMode, keepAppOpenToggle) || !agentCanRelaunch)
            {
                return ScheduledUpdateMode.NotifyOnly;
            }
            return ScheduledUpdateMode.Auto;
        }

        public static string ReasonTag(ScheduledUpdateBlockReason reason)
        {
            // These strings are stable short tags suitable for logs.
            switch (reason)
            {
                case ScheduledUpdateBlockReason.None:
                    return "none";
                case ScheduledUpdateBlockReason.UpdaterOff:
                    return "updater-off";
                case ScheduledUpdateBlockReason.NotifyOnlyMode:
                    return "notify-mode";
                case ScheduledUpdateBlockReason.NoRelauncher:
                    return "no-relauncher";
                case ScheduledUpdateBlockReason.Snoozed:
                    return "snoozed";
                case ScheduledUpdateBlockReason.OutsideApplyWindow:
                    return "outside-window";
                case ScheduledUpdateBlockReason.ApplyBackoff:
                    return "apply-backoff";
                case ScheduledUpdateBlockReason.DicomReceiveInFlight:
                    return "dicom-receive";
                case ScheduledUpdateBlockReason.UploadInFlight:
                    return "upload-in-flight";
                case ScheduledUpdateBlockReason.IngestPassActive:
                    return "ingest-pass";
                case ScheduledUpdateBlockReason.IngestRecentlyActive:
                    return "ingest-recent";
                case ScheduledUpdateBlockReason.TrialDrainInFlight:
                    return "trial-drain";
                case ScheduledUpdateBlockReason.TrialQueuePending:
                    return "trial-queue";
                case ScheduledUpdateBlockReason.UserRecentlyActive:
                    return "user-recent";
                // Any value without a mapping, including a numeric cast, yields "unknown".
                default:
                    return "unknown";
            }
        }

        // "HH:mm" or "HH:mm:ss" local time-of-day, or the fallback.
        public static TimeSpan ParseTimeOfDayOverride(string value, TimeSpan fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }
            TimeSpan parsed;
            if (!TimeSpan.TryParse(value.Trim(), out parsed))
            {
                return fallback;
            }
            // Only values in [00:00, 24:00) are accepted as a time of day.
            if (parsed < TimeSpan.Zero || parsed >= TimeSpan.FromHours(24))
            {
                return fallback;
            }
            return parsed;
        }

        // Whole minutes within [minMinutes, maxMinutes], or the fallback.
        public static TimeSpan ClampMinutesOverride(int? minutes, int minMinutes, int maxMinutes, TimeSpan fallback)
        {
            // Both bounds are inclusive. With a range of 5 to 120, a value of 4 or null gives the
            // fallback, and 120 gives 120 minutes.
            if (!minutes.HasValue || minutes.Value < minMinutes || minutes.Value > maxMinutes)
            {
                return fallback;
            }
            return TimeSpan.FromMinutes(minutes.Value);
        }
    }

    /// <summary>
    /// A snapshot of activity that EvaluateApplyGate reads in one pass. An unset DateTimeOffset
    /// property defaults to MinValue, which the policy reads as "never happened".
    /// </summary>
    public sealed class ScheduledUpdateIdleSignals
    {
        /// <summary>
        /// Consulted only while a productive ingest is recent, to choose between the ingest-pass
        /// and ingest-recent reasons.
        /// </summary>
        public bool IngestPassActive { get; set; }

        public DateTimeOffset LastProductiveIngestUtc { get; set; }

        /// <summary>
        /// Any positive count blocks applying, regardless of age.
        /// </summary>
        public long DicomReceivesInFlight { get; set; }

        /// <summary>
        /// A positive count blocks only together with the two upload timestamps below, as
        /// IsUploadInFlightBlocking decides.
        /// </summary>
        public int UploadsInFlight { get; set; }

        public DateTimeOffset NewestUploadProgressUtc { get; set; }

        public DateTimeOffset NewestUploadStartedUtc { get; set; }

        /// <summary>
        /// Starts the 30-minute retry backoff; MinValue means no failure has been recorded.
        /// </summary>
        public DateTimeOffset LastApplyFailureUtc { get; set; }

        public int PendingTrialSubjectCount { get; set; }

        public int PendingTrialImageCount { get; set; }

        public bool TrialDrainInFlight { get; set; }

        /// <summary>
        /// Compared against the caller's quiet threshold. Left unset, it never blocks.
        /// </summary>
        public DateTimeOffset LastUserInteractionUtc { get; set; }
    }
}
