namespace LORVIDEX.Core.Edc
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// How the waiting states see enrollment, and how they check.
    ///
    /// Every participant enrolls separately, so a photo for an enrolled participant uploads
    /// while this one waits alongside it. A fault stops only the participant that named it.
    ///
    /// A RAW ID sits here without error: it may be real and simply not enrolled yet. Reported
    /// as a problem it would be wrong, and it would never heal itself.
    ///
    /// The wait is BOUNDED: a raw ID that never matches would otherwise be checked for the
    /// rest of its life. Once the window has passed it stops being checked and reports once.
    public static class TrialKitEnrollmentWait
    {
        public const int MaxSubjectsPerPass = 10;

        /// The reason written into the lastError envelope of a waiting row.
        public const string ReasonCode = "subject-not-found";

        /// Fix hints the envelope may carry.
        public const string FixSiteId = "site-id";
        public const string FixIdExamples = "id-examples";

        /// The trigger the web UI sends when a human asks for a retry.
        public const string WebRetryTrigger = "web-retry";

        /// Replaces the default schedule in memory with the given settings.
        public static void Configure(TrialKitEnrollmentWaitSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Re-check the ranges: a garbled value must never become a zero spacing or an
            // enormous window.
            if (settings.WindowDays < 1 || settings.WindowDays > 365)
                throw new ArgumentOutOfRangeException(nameof(settings.WindowDays));
            if (settings.CheckSpacingMinutes < 15 || settings.CheckSpacingMinutes > 1440)
                throw new ArgumentOutOfRangeException(nameof(settings.CheckSpacingMinutes));
            if (settings.FirstCheckSpacingMinutes < 5 || settings.FirstCheckSpacingMinutes > 1440 || settings.FirstCheckSpacingMinutes > settings.CheckSpacingMinutes)
                throw new ArgumentOutOfRangeException(nameof(settings.FirstCheckSpacingMinutes));
            if (settings.FastWindowHours < 1 || settings.FastWindowHours > 720)
                throw new ArgumentOutOfRangeException(nameof(settings.FastWindowHours));
            Window = TimeSpan.FromDays(settings.WindowDays);
            CheckSpacing = TimeSpan.FromMinutes(settings.CheckSpacingMinutes);
            FirstCheckSpacing = TimeSpan.FromMinutes(settings.FirstCheckSpacingMinutes);
            FastWindow = TimeSpan.FromHours(settings.FastWindowHours);
        }

        /// Back to defaults.
        public static void ResetToDefaults()
        {
            Window = TimeSpan.FromDays(30);
            CheckSpacing = TimeSpan.FromMinutes(240);
            FirstCheckSpacing = TimeSpan.FromMinutes(15);
            FastWindow = TimeSpan.FromHours(4);
        }

        /// The configured window. Default 30 days. A raw ID that never matches a real
        /// participant must eventually stop being checked and show up as the problem it is.
        public static TimeSpan Window { get; private set; } = TimeSpan.FromDays(30);

        /// The steady interval between checks once the fast window has passed.
        /// Default 240 minutes (four hours).
        public static TimeSpan CheckSpacing { get; private set; } = TimeSpan.FromMinutes(240);

        /// The interval of the first retries of a fresh wait. Default 15 minutes.
        public static TimeSpan FirstCheckSpacing { get; private set; } = TimeSpan.FromMinutes(15);

        /// How long after a wait starts it stays in the fast tier. Default four hours.
        public static TimeSpan FastWindow { get; private set; } = TimeSpan.FromHours(4);

        /// How long since the last check before an expired wait gets one final lookup.
        public static readonly TimeSpan FinalLookupStaleness = TimeSpan.FromHours(24);

        /// The least spacing between two network events that wake the loop; a resume this
        /// soon after a suspend wakes nothing.
        public static readonly TimeSpan NetworkEventFloor = TimeSpan.FromMinutes(15);

        /// How long a transport-class answer suppresses retries. Operator triggers bypass
        /// it; the window itself still bounds such a wait.
        public static readonly TimeSpan TransportBackoff = TimeSpan.FromMinutes(15);

        /// The largest random delay added before a jittered check.
        public static readonly TimeSpan MaxCheckJitter = TimeSpan.FromSeconds(60);

        /// A failed row that has used up its attempts is parked for a human. Resetting
        /// Attempts to zero lifts the cap.
        public static bool IsParked(EdcUploadIntent intent, int maxAttempts)
            => intent != null
            && intent.Status == "failed"
            && maxAttempts > 0
            && intent.Attempts >= maxAttempts;

        /// Parked while still carrying a wait.
        public static bool IsExpiredAndParked(EdcUploadIntent intent, int maxAttempts)
            => IsWaiting(intent) && IsParked(intent, maxAttempts);

        /// A failed row whose wait has started.
        public static bool IsWaiting(EdcUploadIntent intent)
            => intent != null && intent.Status == "failed" && intent.EnrollmentWaitStartedUtc.HasValue;

        /// When the wait runs out, or null when the row has none.
        public static DateTime? ExpiresUtc(EdcUploadIntent intent)
            => intent?.EnrollmentWaitStartedUtc is DateTime started ? started.Add(Window) : null;

        public static bool IsExpired(EdcUploadIntent intent, DateTime nowUtc)
            => IsWaiting(intent) && nowUtc - intent.EnrollmentWaitStartedUtc.Value >= Window;

        /// What to do with this row now. An event trigger checks at once but never reopens
        /// an expired wait.
        public static TrialKitEnrollmentWaitVerdict Decide(EdcUploadIntent intent, DateTime nowUtc, bool eventTrigger)
        {
            if (!IsWaiting(intent)) return TrialKitEnrollmentWaitVerdict.NotWaiting;
            if (nowUtc - intent.EnrollmentWaitStartedUtc.Value >= Window) return TrialKitEnrollmentWaitVerdict.Expired;
            if (eventTrigger) return TrialKitEnrollmentWaitVerdict.CheckNow;
            if (!(intent.EnrollmentLastCheckedUtc is DateTime lastChecked)) return TrialKitEnrollmentWaitVerdict.CheckNow;
            if (nowUtc < lastChecked) return TrialKitEnrollmentWaitVerdict.CheckNow; // clock stepped back
            return nowUtc - lastChecked >= SpacingFor(intent, lastChecked)
                ? TrialKitEnrollmentWaitVerdict.CheckNow
                : TrialKitEnrollmentWaitVerdict.Skip;
        }

        /// Whether a waiting row is due its final lookup: never checked, or not checked for
        /// FinalLookupStaleness.
        public static bool NeedsFinalLookup(EdcUploadIntent intent, DateTime nowUtc)
        {
            if (!IsWaiting(intent)) return false;
            if (!(intent.EnrollmentLastCheckedUtc is DateTime lastChecked)) return true;
            return nowUtc - lastChecked >= FinalLookupStaleness;
        }

        /// Records an enrollment refusal: the wait start is stamped once, the last check
        /// every time.
        public static void RecordRefusal(EdcUploadIntent intent, DateTime nowUtc)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (!intent.EnrollmentWaitStartedUtc.HasValue)
                intent.EnrollmentWaitStartedUtc = nowUtc;
            intent.EnrollmentLastCheckedUtc = nowUtc;
            intent.EnrollmentChecks++;
            intent.TransitionUtc = nowUtc;
        }

        /// Drops the row's wait history.
        public static void Clear(EdcUploadIntent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            intent.EnrollmentWaitStartedUtc = null;
            intent.EnrollmentLastCheckedUtc = null;
            intent.EnrollmentChecks = 0;
        }

        public static bool HasWaitHistory(EdcUploadIntent intent)
            => intent?.EnrollmentWaitStartedUtc != null;

        /// Telemetry for the first three checks of a wait, then every sixth.
        public static bool ShouldSampleCheckTelemetry(int checks)
            => checks <= 3 || checks % 6 == 0;

        /// Puts a row whose participant is now enrolled back in the queue, fresh.
        public static void TakeAlongAfterEnrollment(EdcUploadIntent intent)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            intent.Status = "pending";
            intent.Attempts = 0;
            intent.LastError = null;
            Clear(intent);
        }

        // ------------------------------------------------------------------
        // Event triggers — what wakes the loop besides the clock
        // ------------------------------------------------------------------

        /// Whether a failure should be written to the failure journal. A waiting row journals
        /// only when something new happened: the wait ended, its transition stamp moved, or
        /// the message changed.
        public static bool ShouldJournalFailure(EdcUploadIntent intent, string scrubbedMessage)
        {
            if (intent == null) return false;

            // A row that has never waited has no wait story to carry.
            if (!HasWaitHistory(intent)) return true;

            // The wait ended some other way.
            if (intent.Status != "failed") return true;

            // The transition stamp moved since the last journal row.
            if (CheckStampMoved(intent)) return true;

            // The message changed: an answer the worker has not given before.
            return !string.Equals(
                TrialKitFailureClassifier.StableKey(intent.LastError),
                TrialKitFailureClassifier.StableKey(scrubbedMessage),
                StringComparison.Ordinal);
        }

        /// Whether a row's transition stamp differs from the one its latest journal row
        /// carries. Judged on the two stamps, never on the wall clock; a row missing either
        /// stamp has not moved.
        public static bool CheckStampMoved(EdcUploadIntent intent)
            => intent?.TransitionUtc is DateTime now && intent.JournaledTransitionUtc is DateTime last
                && now != last;

        /// Counts one attempt, never past the cap.
        public static int ChargeAttempt(EdcUploadIntent intent, int maxAttempts)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            if (maxAttempts > 0 && intent.Attempts >= maxAttempts)
            {
                intent.Attempts = maxAttempts;
                return intent.Attempts;
            }

            intent.Attempts++;
            return intent.Attempts;
        }

        /// Whether an attempt counts against the attempt cap. An enrollment refusal never
        /// does; a found subject always does; otherwise only a row that has not waited yet.
        public static bool ShouldChargeAttempt(EdcUploadIntent intent, bool subjectFound,
            bool enrollmentRefusal)
        {
            if (enrollmentRefusal) return false;
            // A listed subject proved enrolled: charge it.
            if (subjectFound) return true;
            return !HasWaitHistory(intent);
        }

        // ------------------------------------------------------------------
        // Decisions — pure logic
        // ------------------------------------------------------------------

        /// The interval to apply between checks after `waited` total wait. Within the fast
        /// window every gap is FirstCheckSpacing; past it the gap doubles once per fast window
        /// waited, up to CheckSpacing.
        public static TimeSpan SpacingAfter(TimeSpan waited)
        {
            if (FastWindow <= TimeSpan.Zero || waited < FastWindow) return FirstCheckSpacing;

            // `guard` counts the fast windows already waited; each doubles the spacing
            // until the steady spacing is reached.
            var guard = Math.Floor((double)waited.Ticks / FastWindow.Ticks);
            var spacing = FirstCheckSpacing;
            for (var i = 0; i < guard && spacing < CheckSpacing; i++)
            {
                spacing = TimeSpan.FromTicks(spacing.Ticks * 2);
            }
            return spacing > CheckSpacing ? CheckSpacing : spacing;
        }

        /// The spacing in effect for this wait at this moment.
        public static TimeSpan SpacingFor(EdcUploadIntent intent, DateTime nowUtc)
            => intent != null && intent.EnrollmentWaitStartedUtc is DateTime since
                ? SpacingAfter(nowUtc - since)
                : FirstCheckSpacing;

        /// When the next check is DUE, as far as the interval alone is concerned.
        ///
        /// Null when the row has no wait history; `nowUtc` when it has waited but was never
        /// checked; otherwise the last check plus the spacing in effect at that check.
        public static DateTime? NextCheckUtc(EdcUploadIntent intent, DateTime nowUtc)
        {
            if (!HasWaitHistory(intent)) return null;
            if (!(intent.EnrollmentLastCheckedUtc is DateTime lastChecked)) return nowUtc;
            return lastChecked.Add(SpacingFor(intent, lastChecked));
        }

        /// A human sentence for the spacing settings, so changing the numbers shows at once
        /// what a collector using them does.
        public static string DescribeSchedule(TrialKitEnrollmentWaitSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var text = new System.Text.StringBuilder();
            text.Append("Checks every ").Append(Minutes(settings.FirstCheckSpacingMinutes))
                .Append(" for the first ").Append(Hours(settings.FastWindowHours));

            // The spacings the ladder passes through between the first and the steady one.
            var between = new List<int>();
            for (var guard = settings.FirstCheckSpacingMinutes; guard > 0 && guard < settings.CheckSpacingMinutes;)
            {
                guard = Math.Min(guard * 2, settings.CheckSpacingMinutes);
                if (guard < settings.CheckSpacingMinutes) between.Add(guard);
            }

            if (between.Count > 0)
            {
                text.Append(", then every ");
                for (var i = 0; i < between.Count; i++)
                {
                    if (i > 0) text.Append(i == between.Count - 1 ? " and " : ", ");
                    text.Append(Minutes(between[i]));
                }
                text.Append(", settling at every ").Append(Minutes(settings.CheckSpacingMinutes));
            }
            else if (settings.CheckSpacingMinutes > settings.FirstCheckSpacingMinutes)
            {
                text.Append(", then every ").Append(Minutes(settings.CheckSpacingMinutes));
            }

            return text.Append(", for up to ").Append(settings.WindowDays)
                .Append(settings.WindowDays == 1 ? " day." : " days.").ToString();
        }

        static string Minutes(int minutes) => minutes % 60 == 0 ? Hours(minutes / 60) : minutes + " min";

        static string Hours(int hours) => hours + " h";

        // ------------------------------------------------------------------
        // Presentation — the same window, read back by the person waiting
        // ------------------------------------------------------------------

        /// A random delay of up to MaxCheckJitter, so machines woken together do not all
        /// check at once. `random` is injected so tests can fix it.
        public static TimeSpan CheckJitter(Random random)
            => random is null
                ? throw new ArgumentNullException(nameof(random))
                : TimeSpan.FromMilliseconds(random.NextDouble() * MaxCheckJitter.TotalMilliseconds);

        /// Whether the next pass will look this row's participant up: a pending row with wait
        /// history, or a waiting row that is not parked and either still inside its window or
        /// due its final lookup.
        public static bool WillLookUpEnrollment(EdcUploadIntent intent, DateTime nowUtc, int maxAttempts)
        {
            if (!HasWaitHistory(intent)) return false;
            if (intent.Status == "pending") return true;
            if (!IsWaiting(intent) || IsParked(intent, maxAttempts)) return false;
            return !IsExpired(intent, nowUtc) || NeedsFinalLookup(intent, nowUtc);
        }

        /// Startup, reconnect and resume triggers get a jitter before they check.
        public static bool IsJitteredTrigger(string trigger)
            => trigger != null
            && (trigger.StartsWith("startup:", StringComparison.Ordinal) || trigger == "reconnect" || trigger == "resume");

        public static bool IsTransportFailure(TrialKitFixOwner owner)
            => owner == TrialKitFixOwner.Network || owner == TrialKitFixOwner.TrialKitService;

        public static bool IsInTransportBackoff(DateTime? lastTransportFailureUtc, DateTime nowUtc)
            => lastTransportFailureUtc is DateTime failed && nowUtc >= failed
                && nowUtc - failed < TransportBackoff;

        public static bool TransportBackoffBypassed(string trigger) => IsOperatorTrigger(trigger);

        /// A human (or the web UI on a human's behalf) asked for this. Every other trigger
        /// is the machine going about its scheduled work.
        public static bool IsOperatorTrigger(string trigger)
            => trigger == "config-save" || trigger == "manual-retry" || trigger == WebRetryTrigger;

        /// Whether a resume should wake the loop: not while the suspend is more recent than
        /// NetworkEventFloor, and otherwise only when a network event is due.
        public static bool ShouldKickOnResume(DateTime? suspendedUtc, DateTime? lastNetworkEventUtc, DateTime nowUtc)
        {
            // Suspended only moments ago: nothing to kick.
            if (suspendedUtc is DateTime sleptAt && nowUtc >= sleptAt
                && nowUtc - sleptAt < NetworkEventFloor)
                return false;

            return IsNetworkEventDue(lastNetworkEventUtc, nowUtc);
        }

        /// Whether a network event may wake the loop. The NetworkEventFloor only filters
        /// repeated observations.
        public static bool IsNetworkEventDue(DateTime? lastNetworkEventUtc, DateTime nowUtc)
        {
            if (!(lastNetworkEventUtc is DateTime last)) return true;
            if (nowUtc < last) return true; // clock stepped back: never deferred on its account
            return nowUtc - last >= NetworkEventFloor;
        }

        /// The sentence for a participant the lookup did not find.
        public static string DescribeProbeNotFound(string rawId, string triedIds, string triedSites)
        {
            var label = string.IsNullOrWhiteSpace(rawId) ? "this ID" : rawId.Trim();
            var text = new System.Text.StringBuilder();
            text.Append("Participant ").Append(label).Append(" was not found in TrialKit");
            if (!string.IsNullOrWhiteSpace(triedIds))
            {
                text.Append(" (looked for ").Append(triedIds.Trim());
                if (!string.IsNullOrWhiteSpace(triedSites)) text.Append(" at site ").Append(triedSites.Trim());
                text.Append(")");
            }
            text.Append(". If this ID is a real participant, they are simply not enrolled yet — photos for them will wait and send themselves once the study team enrolls them. ");
            text.Append("If the ID looks wrong, fix the subject ID examples or the site number on Config > Clinical Trials.");
            return text.ToString();
        }

        public static bool ShouldReportResolutionFailure(EdcUploadIntent intent, bool enrollmentRefusal)
            => !enrollmentRefusal || !HasWaitHistory(intent);

        /// The sentence a waiting row shows.
        public static string Describe(EdcUploadIntent intent, DateTime nowUtc, bool online)
        {
            var text = new System.Text.StringBuilder();
            text.Append("Waiting for ").Append(SubjectLabel(intent)).Append(" to be enrolled in TrialKit — ");
            text.Append(DescribeLastChecked(intent, nowUtc));
            var next = DescribeNextCheck(intent, nowUtc);
            if (next != null) text.Append("; ").Append(next);
            if (ExpiresUtc(intent) is DateTime expires)
                text.Append("; keeps checking until ").Append(ShortDate(expires));
            text.Append(". Nothing to do here; enroll the participant in TrialKit.");
            if (!online) text.Append(" Checks again when this computer is back online.");
            return text.ToString();
        }

        /// The sentence a row shows once its wait has run out.
        public static string DescribeExpired(EdcUploadIntent intent)
        {
            var text = new System.Text.StringBuilder();
            text.Append("Waited ").Append((int)Window.TotalDays).Append(" days for ")
                .Append(SubjectLabel(intent)).Append(" to be enrolled in TrialKit");
            if (intent?.EnrollmentWaitStartedUtc is DateTime started)
            {
                text.Append(" (first tried ").Append(ShortDate(started));
                if (intent.EnrollmentLastCheckedUtc is DateTime lastChecked)
                    text.Append(", last checked ").Append(ShortDate(lastChecked));
                text.Append(")");
            }
            text.Append(" and it still isn't there. Enroll the participant in TrialKit, then press Try again here — or Dismiss if this photo should not go to the study.");
            return text.ToString();
        }

        /// When the next check happens, in words; null for a row never checked.
        public static string DescribeNextCheck(EdcUploadIntent intent, DateTime nowUtc)
        {
            if (intent?.EnrollmentLastCheckedUtc == null) return null;
            if (!(NextCheckUtc(intent, nowUtc) is DateTime next)) return null;

            var until = next - nowUtc;
            if (until <= TimeSpan.FromMinutes(2)) return "checks again any minute now";
            if (until < TimeSpan.FromHours(1))
                return "checks again in about " + (int)Math.Ceiling(until.TotalMinutes) + " minutes";
            if (until < TimeSpan.FromHours(48))
            {
                var hours = (int)Math.Round(until.TotalHours);
                return "checks again in about " + hours + (hours == 1 ? " hour" : " hours");
            }
            return "checks again on " + ShortDate(next);
        }

        /// When the row was last checked, in words.
        public static string DescribeLastChecked(EdcUploadIntent intent, DateTime nowUtc)
        {
            if (intent?.EnrollmentLastCheckedUtc == null) return "not checked yet";

            var ago = nowUtc - intent.EnrollmentLastCheckedUtc.Value;
            if (ago < TimeSpan.FromMinutes(2)) return "last checked just now";
            if (ago < TimeSpan.FromHours(1))
            {
                var minutes = (int)ago.TotalMinutes;
                return "last checked " + minutes + (minutes == 1 ? " minute ago" : " minutes ago");
            }
            if (ago < TimeSpan.FromDays(1))
            {
                var hours = (int)ago.TotalHours;
                return "last checked " + hours + (hours == 1 ? " hour ago" : " hours ago");
            }
            var days = (int)ago.TotalDays;
            return "last checked " + days + (days == 1 ? " day ago" : " days ago");
        }

        // ------------------------------------------------------------------
        // Wording — what the row says about itself, and what its file carries
        // ------------------------------------------------------------------

        /// The lastError envelope of a waiting row, with the sentence from Describe.
        public static string BuildLastError(EdcUploadIntent intent, DateTime nowUtc, bool online, string tried, string fix = null)
            => BuildLastError(Describe(intent, nowUtc, online), intent, nowUtc, tried, fix);

        /// As above, with the SENTENCE supplied.
        public static string BuildLastError(string message, EdcUploadIntent intent,
            DateTime nowUtc, string tried, string fix = null)
        {
            var error = new System.Text.StringBuilder();
            error.Append("{\"message\":\"").Append(JsonEscape(message)).Append('"');
            error.Append(",\"reason\":\"").Append(ReasonCode).Append('"');
            error.Append(",\"utc\":\"").Append(Iso(nowUtc)).Append('"');
            if (intent != null)
            {
                if (intent.EnrollmentWaitStartedUtc is DateTime started)
                {
                    error.Append(",\"waitStartedUtc\":\"").Append(Iso(started)).Append('"');
                    error.Append(",\"waitUntilUtc\":\"").Append(Iso(started.Add(Window))).Append('"');
                    if (intent.EnrollmentLastCheckedUtc.HasValue && NextCheckUtc(intent, nowUtc) is DateTime next)
                        error.Append(",\"nextCheckUtc\":\"").Append(Iso(next)).Append('"');
                }
            }
            error.Append(",\"checks\":").Append(intent?.EnrollmentChecks ?? 0);
            if (!string.IsNullOrEmpty(tried)) error.Append(",\"tried\":\"").Append(JsonEscape(tried)).Append('"');
            if (fix == FixSiteId || fix == FixIdExamples)
                error.Append(",\"fix\":\"").Append(fix).Append('"');
            return error.Append('}').ToString();
        }

        static string SubjectLabel(EdcUploadIntent intent)
            => string.IsNullOrWhiteSpace(intent?.ExternalSubjectId) ? "this participant" : intent.ExternalSubjectId.Trim();

        static string ShortDate(DateTime utc) => utc.ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture);

        internal static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        // The message names a raw ID someone typed, and a '"' or '\' in it must not break
        // the envelope.
        internal static string JsonEscape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var escaped = new System.Text.StringBuilder(value.Length + 8);
            foreach (var character in value)
            {
                switch (character)
                {
                    case '"': escaped.Append("\\\""); break;
                    case '\\': escaped.Append("\\\\"); break;
                    case '\n': escaped.Append("\\n"); break;
                    case '\r': escaped.Append("\\r"); break;
                    case '\t': escaped.Append("\\t"); break;
                    default:
                    if (character < ' ') escaped.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else escaped.Append(character);
                    break;
                }
            }
            return escaped.ToString();
        }
    }
}
