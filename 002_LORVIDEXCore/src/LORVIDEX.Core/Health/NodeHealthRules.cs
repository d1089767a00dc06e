/*
 * Turns one snapshot of a PC's reported numbers into a NodeHealth made of four checks, in this
 * order: running, new images, stuck, older images. Evaluate copies the identity and connector
 * lines, then calls the four check builders. The overall level is the highest level found among
 * the checks. Each builder fills an answer, a detail, an optional next step, fact lines and coded
 * issues. The last three builders answer "Checking" when the numbers they need are still
 * unreported (negative). Thresholds are the public constants below, and every clock wording goes
 * through HealthWords using the caller's UTC ticks and local offset.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Health
{
    public sealed class NodeHealthFacts
    {
        /// <summary>
        /// Sentinel for "not reported". The rules and the telemetry test for any negative value
        /// rather than this exact number, so every negative count reads as unknown.
        /// </summary>
        public const int Unknown = -1;

        public string NodeId = "";
        public string MachineName = "";
        public string AppVersion = "";
        public string AgentVersion = "";
        /// <summary>
        /// Defaults to signed in, so a snapshot that never sets this field raises no signed-out
        /// issue.
        /// </summary>
        public bool SignedIn = true;
        public bool Offline;
        public string AgentState = "";
        /// <summary>
        /// Read only when AgentState is "stale" and this is above zero. For example, 90 reaches
        /// HealthWords.Duration as 5400 seconds.
        /// </summary>
        public int AgentAgeMinutes = Unknown;
        /// <summary>
        /// Matched after trimming and lower-casing: "off" and "partial" add an info issue, "on"
        /// adds a fact, and any other value adds nothing.
        /// </summary>
        public string AutoSignIn = "";
        public bool DicomListening;
        /// <summary>
        /// Zero or below means no listener is expected, so neither the listener fact nor the
        /// listener issue appears.
        /// </summary>
        public int DicomPort;
        public string DicomAeTitle = "";
        public List<string> Ipv4 = new List<string>();

        public int LiveSavedToday = Unknown;
        /// <summary>
        /// Zero means no last save time is known, and the "Last at" wording is skipped.
        /// </summary>
        public long LastLiveSavedUtcTicks;
        public int LiveTypicalSeconds = Unknown;
        public int LiveSlowestSeconds = Unknown;

        public int UnsavedCount = Unknown;
        public int UnsavedOldestHours = Unknown;
        public int UploadingCount = Unknown;
        public int UploadingOldestHours = Unknown;
        public long RetryingCount = Unknown;
        public int StuckFiles = Unknown;
        /// <summary>
        /// Zero leaves the "since" wording out of the stuck-files messages.
        /// </summary>
        public long StuckSinceUtcTicks;
        public int FailedSavesToday = Unknown;
        public string LastFailReason = "";

        /// <summary>
        /// Added to QueueWaiting in Older. Only the parts that are zero or above count toward the
        /// total.
        /// </summary>
        public long HistoryWaiting = Unknown;
        public int QueueWaiting = Unknown;
        public int HistorySavedLastHour = Unknown;
        /// <summary>
        /// Minutes over which HistorySavedLastHour was gathered. Older clamps this to 1..60 when it
        /// turns the count into a per-hour rate.
        /// </summary>
        public int HistoryObservedMinutes;
        public bool HistoryCounting;
        /// <summary>
        /// Older matches this exactly after trimming, so the case matters: "disk", "offline",
        /// "update", "live" or "uploads". Any other value means not paused.
        /// </summary>
        public string HistoryPause = "";
        public string HistoryPauseNote = "";

        public List<ConnectorFacts> Connectors = new List<ConnectorFacts>();
    }

    /// <summary>
    /// One device connector as reported. Stuck reacts only when State is exactly "can't tell",
    /// while Evaluate copies Label, State, Note and Left into the result unchanged.
    /// </summary>
    public sealed class ConnectorFacts
    {
        public string Label = "";
        public string State = "";
        /// <summary>
        /// Start of the "can't tell" state. Zero makes the outage count as 0 minutes, so it always
        /// reads as short.
        /// </summary>
        public long CantTellSinceUtcTicks;
        public string Note = "";
        public long Left = NodeHealthFacts.Unknown;
    }

    /// The plain-words health of one PC.
    public static class NodeHealthRules
    {
        /// <summary>
        /// Thresholds: a typical live save above 120 s is slow, unsaved images 24 h or older need a
        /// person, and uploads are reported once the oldest is at least 1 h old. A connector out
        /// for 30 min or more needs a person, and 60 min both caps the history rate window and is
        /// the watching time needed before "not moving" is declared.
        /// </summary>
        public const int QuickSeconds = 120;
        public const int UnsavedOldHours = 24;
        public const int UploadOldHours = 1;
        public const int ConnectorStuckMinutes = 30;
        public const int NotMovingObservedMinutes = 60;

        /// <summary>
        /// Question labels passed into each HealthCheck. Checking is the shared answer used when
        /// the needed facts are still unknown.
        /// </summary>
        public const string RunningQuestion = "PCs";
        public const string NewQuestion = "New images";
        public const string StuckQuestion = "Stuck";
        public const string OlderQuestion = "Older images";
        public const string Checking = "Checking";

        /// <summary>
        /// nowUtcTicks is stored as AsOfUtcTicks and is the single clock for all ages, while
        /// localOffset only affects how moments are worded. Null facts throws, but null strings and
        /// lists inside facts are read as empty.
        /// </summary>
        public static NodeHealth Evaluate(NodeHealthFacts facts, long nowUtcTicks, TimeSpan localOffset)
        {
            if (facts == null) throw new ArgumentNullException("facts");

            var health = new NodeHealth
            {
                NodeId = facts.NodeId ?? "",
                MachineName = facts.MachineName ?? "",
                AppVersion = facts.AppVersion ?? "",
                AgentVersion = facts.AgentVersion ?? "",
                AsOfUtcTicks = nowUtcTicks,
                DicomAeTitle = facts.DicomAeTitle ?? "",
                DicomPort = facts.DicomPort,
            };
            // A null address or connector list becomes empty instead of failing.
            health.Ipv4.AddRange(facts.Ipv4 ?? new List<string>());
            foreach (var c in facts.Connectors ?? new List<ConnectorFacts>())
                health.Connectors.Add(new ConnectorLine { Label = c.Label, State = c.State, Note = c.Note, Left = c.Left });

            // This order is the order of Checks, and it is also the order in which telemetry emits
            // the per-check keys and issue codes.
            health.Checks.Add(Running(facts));
            health.Checks.Add(NewImages(facts, nowUtcTicks, localOffset));
            health.Checks.Add(Stuck(facts, nowUtcTicks, localOffset));
            health.Checks.Add(Older(facts, nowUtcTicks, localOffset));

            // Keeps the largest Level by the enum's comparison. A check that returned early keeps
            // its initial level and so cannot push the overall level past the others.
            foreach (var check in health.Checks)
                if (check.Level > health.Level) health.Level = check.Level;
            return health;
        }

        static string Pc(NodeHealthFacts facts)
        {
            // Fallback wording for messages when no machine name was reported.
            return string.IsNullOrWhiteSpace(facts.MachineName) ? "this PC" : facts.MachineName.Trim();
        }

        /// <summary>
        /// Always starts at Working and never answers Checking. The issue blocks run in a fixed
        /// order, and the answer is then picked by priority: signed out, then listener stopped,
        /// then running.
        /// </summary>
        static HealthCheck Running(NodeHealthFacts facts)
        {
            var check = new HealthCheck("running", RunningQuestion) { Level = HealthLevel.Working };
            var pc = Pc(facts);
            // why and didNext are filled in step: index 0 of each becomes Detail and, on the
            // running path, Do.
            var why = new List<string>();
            var didNext = new List<string>();
            var brokenFix = "";
            var listenerBroken = false;

            // Signing out adds an issue and a fact but no why/didNext entry, because the
            // signed-out answer carries its own Do.
            if (!facts.SignedIn)
            {
                check.Raise(HealthLevel.NeedsPerson);
                check.Issues.Add(new HealthIssue("sign_in_required", "warning",
                    "DradeZa on " + pc + " is signed out. Nothing is sent.",
                    "Sign in to DradeZa."));
                check.Facts.Add("Nothing is sent until someone signs in");
            }

            if (facts.Offline)
            {
                check.Raise(HealthLevel.Slower);
                check.Issues.Add(new HealthIssue("no_internet", "warning",
                    pc + " has no internet. Images wait on the PC.",
                    "Check the network cable or Wi-Fi."));
                check.Facts.Add("No internet. Images wait on this PC");
                why.Add("No internet");
                didNext.Add("Check the network cable or Wi-Fi.");
            }

            // The listener is judged only when a port is configured.
            if (facts.DicomPort > 0 && !facts.DicomListening)
            {
                check.Raise(HealthLevel.NeedsPerson);
                listenerBroken = true;
                // Formatted with the invariant culture, so the port reads the same on any system
                // locale.
                var port = facts.DicomPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                brokenFix = "Restart DradeZa. Still stopped: check what else uses port " + port + ".";
                check.Issues.Add(new HealthIssue("dicom_listener_stopped", "warning",
                    "DICOM listener stopped on " + pc + " (port " + port + "). Devices cannot send to it.",
                    brokenFix));
                check.Facts.Add("DICOM listener stopped (port " + port + ")");
            }
            else if (facts.DicomPort > 0)
            {
                check.Facts.Add("DICOM listener on (port " + facts.DicomPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            }

            var agent = (facts.AgentState ?? "").Trim().ToLowerInvariant();
            // "missing" wins the wording. For "stale", the silence length is shown only when
            // AgentAgeMinutes is positive, and otherwise a generic stopped-reporting line is used.
            if (agent == "stale" || agent == "missing")
            {
                check.Raise(HealthLevel.Slower);
                var said = agent == "missing" ? "No helper installed or running"
                    : facts.AgentAgeMinutes > 0 ? "Helper silent for " + HealthWords.Duration(facts.AgentAgeMinutes * 60.0)
                    : "Helper stopped reporting";
                check.Issues.Add(new HealthIssue("agent_not_reporting", "warning",
                    said + " on " + pc + ".",
                    "Restart the DradeZa helper, or reinstall it."));
                check.Facts.Add(said);
                why.Add(said);
                didNext.Add("Restart the DradeZa helper, or reinstall it.");
            }

            var auto = (facts.AutoSignIn ?? "").Trim().ToLowerInvariant();
            // "partial" counts the same as "off". The issue is info-only and does not raise the
            // level.
            if (auto == "off" || auto == "partial")
            {
                check.Issues.Add(new HealthIssue("auto_sign_in_off", "info",
                    pc + " needs a Windows sign-in after every restart. Until then DradeZa stays closed.",
                    "Turn on \"Sign in to Windows by itself\" in DradeZa setup."));
                check.Facts.Add("Manual Windows sign-in after a restart");
                why.Add("Manual Windows sign-in after a restart");
                didNext.Add("Turn on \"Sign in to Windows by itself\" in DradeZa setup.");
            }
            else if (auto == "on")
            {
                check.Facts.Add("Windows signs in after a restart");
            }

            // When signed out with the listener also broken, the listener goes to the front of
            // why/didNext. Detail then names the listener, while Do stays the sign-in step.
            if (!facts.SignedIn)
            {
                check.Answer = "Signed out";
                check.Do = "Sign in to DradeZa.";
                if (listenerBroken) { why.Insert(0, "DICOM listener stopped"); didNext.Insert(0, brokenFix); }
            }
            else if (listenerBroken)
            {
                check.Answer = "Listener stopped";
                check.Do = brokenFix;
            }
            else
            {
                check.Answer = "Running";
                // On the running path, Do is the first queued step. For example, offline plus a
                // missing helper gives "Check the network cable or Wi-Fi.", and Detail becomes "No
                // internet".
                check.Do = didNext.Count > 0 ? didNext[0] : "";
            }
            check.Detail = why.Count > 0 ? why[0] : "";
            return check;
        }

        static HealthCheck NewImages(NodeHealthFacts facts, long nowUtcTicks, TimeSpan localOffset)
        {
            var check = new HealthCheck("new", NewQuestion);

            // An unknown count returns before any Level is set, so the check keeps HealthCheck's
            // starting level.
            if (facts.LiveSavedToday < 0) { check.Answer = Checking; return check; }

            // Zero saves so far is normal and counts as Working.
            if (facts.LiveSavedToday == 0)
            {
                check.Level = HealthLevel.Working;
                check.Answer = "None yet today";
                return check;
            }

            check.Level = HealthLevel.Working;

            // The " today" wording from Moment is dropped because this check is already about
            // today.
            var last = facts.LastLiveSavedUtcTicks > 0
                ? HealthWords.Moment(facts.LastLiveSavedUtcTicks, nowUtcTicks, localOffset).Replace(" today", "")
                : "";
            if (last.Length > 0) check.Facts.Add("Last at " + last);

            if (facts.LiveTypicalSeconds >= 0)
            {
                check.Answer = "Usually " + HealthWords.Duration(facts.LiveTypicalSeconds);
                // Strictly above 120 s is slow: a typical time of 150 raises the check to Slower
                // with an info issue and no fix step, while 120 stays Working.
                if (facts.LiveTypicalSeconds > QuickSeconds)
                {
                    check.Raise(HealthLevel.Slower);
                    check.Issues.Add(new HealthIssue("new_images_slow", "info",
                        "New images on " + Pc(facts) + " take about " + HealthWords.Duration(facts.LiveTypicalSeconds) + " to save today.", ""));
                }
                // The slowest time is appended only when it was reported.
                check.Detail = HealthWords.N(facts.LiveSavedToday) + " today"
                    + (facts.LiveSlowestSeconds >= 0 ? ", slowest " + HealthWords.Duration(facts.LiveSlowestSeconds) : "");
                check.Facts.Add("Timed from the file reaching this PC to saved");
            }
            else
            {
                // Without timings, the count itself becomes the answer and the last save time
                // becomes the detail.
                check.Answer = HealthWords.N(facts.LiveSavedToday) + " today";
                check.Detail = last.Length > 0 ? "Last at " + last : "";
                check.Facts.Add("No save time recorded for these files");
            }
            return check;
        }

        /// <summary>
        /// Gathers up to five kinds of problem in fixed order: stuck files, unreadable connectors,
        /// unsaved images, old uploads and retries. Each problem appends one entry to the four
        /// parallel said lists, so the first problem found becomes Answer and Do. reported records
        /// whether any source gave a number at all, which separates "Nothing" from "Checking".
        /// </summary>
        static HealthCheck Stuck(NodeHealthFacts facts, long nowUtcTicks, TimeSpan localOffset)
        {
            var check = new HealthCheck("stuck", StuckQuestion);
            var pc = Pc(facts);
            var said = new List<string>();
            var saidDetail = new List<string>();
            var saidFacts = new List<string>();
            var saidFix = new List<string>();
            var reported = false;

            // A reported zero still counts as reported, so the check can answer "Nothing" instead
            // of Checking.
            if (facts.StuckFiles >= 0)
            {
                reported = true;
                if (facts.StuckFiles > 0)
                {
                    check.Raise(HealthLevel.NeedsPerson);
                    var since = facts.StuckSinceUtcTicks > 0
                        ? "since " + HealthWords.Moment(facts.StuckSinceUtcTicks, nowUtcTicks, localOffset)
                        : "";
                    var files = HealthWords.Plural(facts.StuckFiles, "file", "files");
                    check.Issues.Add(new HealthIssue("queue_stuck", "warning",
                        (files + " on " + pc + " not saving " + since).TrimEnd() + ".",
                        "Restart DradeZa. Still stuck: call Unified support."));
                    check.Facts.Add((files + " failed several tries " + since).TrimEnd() + ", still on this PC");
                    said.Add(files + " not saving");
                    saidDetail.Add(since);
                    saidFacts.Add("Failed several tries, still on this PC");
                    saidFix.Add("Restart DradeZa. Still stuck: call Unified support.");
                }
            }

            foreach (var connector in facts.Connectors ?? new List<ConnectorFacts>())
            {
                // Exact ordinal match: any other state, or different casing, is ignored.
                if (!string.Equals(connector.State, "can't tell", StringComparison.Ordinal)) continue;

                reported = true;
                // Minutes since the connector went out. For example, 45 minutes meets the
                // 30-minute mark, which gives NeedsPerson, a warning, and a detail of "for" plus
                // Duration(2700 s). At 10 minutes the result is only Slower with an info issue,
                // and the detail shows the note.
                var minutes = connector.CantTellSinceUtcTicks > 0
                    ? (nowUtcTicks - connector.CantTellSinceUtcTicks) / (double)TimeSpan.TicksPerMinute
                    : 0.0;
                var why = string.IsNullOrWhiteSpace(connector.Note) ? "" : " (" + connector.Note.Trim() + ")";
                var longOut = minutes >= ConnectorStuckMinutes;
                check.Raise(longOut ? HealthLevel.NeedsPerson : HealthLevel.Slower);
                var reason = longOut
                    ? " has not read its device for " + HealthWords.Duration(minutes * 60) + why
                    : " cannot read its device" + why;
                check.Issues.Add(new HealthIssue("connector_stuck", longOut ? "warning" : "info",
                    connector.Label + " on " + pc + reason + ".",
                    "Open Config, " + connector.Label + ", press Test. Check the device PC is on and its folder is shared."));
                check.Facts.Add(connector.Label + reason);
                said.Add(connector.Label + " can't read its device");
                saidDetail.Add(longOut ? "for " + HealthWords.Duration(minutes * 60) : (connector.Note ?? "").Trim());
                saidFacts.Add("New images from that device are not coming in");
                saidFix.Add("Open Config, " + connector.Label + ", press Test. Check the device PC is on and its folder is shared.");
            }

            if (facts.UnsavedCount >= 0)
            {
                reported = true;
                if (facts.UnsavedCount > 0)
                {
                    // An unknown oldest age (-1) is never "old" and also leaves the oldest wording
                    // out. For example, 3 images with the oldest at 30 h needs a person.
                    var old = facts.UnsavedOldestHours >= UnsavedOldHours;
                    check.Raise(old ? HealthLevel.NeedsPerson : HealthLevel.Slower);
                    var count = HealthWords.Plural(facts.UnsavedCount, "image", "images");
                    var oldest = facts.UnsavedOldestHours > 0 ? "oldest " + HealthWords.Duration(facts.UnsavedOldestHours * 3600.0) : "";
                    var tail = oldest.Length > 0 ? ", " + oldest : "";
                    check.Issues.Add(new HealthIssue("unsaved_waiting", old ? "warning" : "info",
                        count + " in Unsaved on " + pc + tail + ".",
                        "Open Unsaved and pick the patient."));
                    check.Facts.Add(count + " in Unsaved" + tail + ". On this PC, not sent yet");
                    said.Add(HealthWords.N(facts.UnsavedCount) + " in Unsaved");
                    saidDetail.Add(oldest);
                    saidFacts.Add("On this PC, not sent yet");
                    saidFix.Add("Open Unsaved and pick the patient.");
                }
            }

            if (facts.UploadingCount >= 0)
            {
                reported = true;
                // Uploads younger than an hour are normal and produce nothing. An unknown oldest
                // age (-1) also falls below the mark.
                if (facts.UploadingCount > 0 && facts.UploadingOldestHours >= UploadOldHours)
                {
                    check.Raise(HealthLevel.Slower);
                    var count = HealthWords.Plural(facts.UploadingCount, "upload", "uploads");
                    var oldest = "oldest " + HealthWords.Duration(facts.UploadingOldestHours * 3600.0) + " ago";
                    check.Issues.Add(new HealthIssue("upload_waiting", "info",
                        count + " on " + pc + " not finished, " + oldest + ".", ""));
                    check.Facts.Add(count + " not finished, " + oldest + ". Files still on this PC");
                    said.Add(count + " not finished");
                    saidDetail.Add(oldest);
                    saidFacts.Add("Files still on this PC");
                    // An empty fix still gets added so saidFix stays aligned with said.
                    saidFix.Add("");
                }
            }

            if (facts.RetryingCount >= 0)
            {
                reported = true;
                if (facts.RetryingCount > 0)
                {
                    check.Raise(HealthLevel.Slower);
                    var count = HealthWords.Plural(facts.RetryingCount, "device image", "device images");
                    check.Issues.Add(new HealthIssue("retrying", "info",
                        count + " on " + pc + " not in DradeZa yet. Retried at most an hour apart.", ""));
                    check.Facts.Add(count + " not in DradeZa yet. Retried at most an hour apart");
                    said.Add(HealthWords.N(facts.RetryingCount) + " being retried");
                    saidDetail.Add("");
                    saidFacts.Add("Not in DradeZa yet, retried at most an hour apart");
                    saidFix.Add("");
                }
            }

            // With exactly one problem, the fact lines are cut to that problem's short fact,
            // because Answer and Detail already carry the rest. This happens before the
            // failed-saves line, so that line is kept.
            if (said.Count == 1)
            {
                check.Facts.Clear();
                check.Facts.Add(saidFacts[0]);
            }

            // Failed saves only add a fact line: they never raise the level or become the answer.
            // The reason is flattened to one line and cut to 90 characters.
            if (facts.FailedSavesToday > 0)
            {
                var why = string.IsNullOrWhiteSpace(facts.LastFailReason)
                    ? "" : ". Last reason: " + Shorten(facts.LastFailReason, 90);
                check.Facts.Add(HealthWords.Plural(facts.FailedSavesToday, "save", "saves") + " failed today" + why);
            }

            if (said.Count == 0)
            {
                // No problem and no source reported gives Checking, and any fact lines added above
                // are kept.
                if (!reported) { check.Answer = Checking; return check; }
                check.Level = HealthLevel.Working;
                check.Answer = "Nothing";
                return check;
            }

            check.Answer = said[0];
            check.Do = saidFix[0];
            // With several problems, Detail counts the rest. For example, three problems give "and
            // 2 more".
            check.Detail = said.Count == 1 ? saidDetail[0] : "and " + HealthWords.N(said.Count - 1) + " more";
            return check;
        }

        static HealthCheck Older(NodeHealthFacts facts, long nowUtcTicks, TimeSpan localOffset)
        {
            var check = new HealthCheck("older", OlderQuestion);
            var pc = Pc(facts);
            var hasHistory = facts.HistoryWaiting >= 0;
            var hasQueue = facts.QueueWaiting >= 0;
            // Unknown parts count as zero. For example, HistoryWaiting -1 with QueueWaiting 12
            // gives 12 waiting.
            var waiting = (hasHistory ? facts.HistoryWaiting : 0) + (hasQueue ? facts.QueueWaiting : 0);

            // Checking only when neither count is known and no device is being counted.
            if (!hasHistory && !hasQueue && !facts.HistoryCounting)
            {
                check.Answer = Checking;
                return check;
            }
            check.Level = HealthLevel.Working;

            // While counting with nothing found yet, the answer is "Counting" rather than "Nothing
            // waiting".
            if (facts.HistoryCounting && waiting == 0)
            {
                check.Answer = "Counting";
                check.Detail = "what the devices hold";
                return check;
            }
            if (waiting == 0)
            {
                check.Answer = "Nothing waiting";
                return check;
            }

            check.Answer = HealthWords.N(waiting) + " left";
            // The split is shown only when both numbers are known.
            if (hasHistory && hasQueue)
                check.Facts.Add(HealthWords.N(facts.HistoryWaiting) + " on the devices, " + HealthWords.N(facts.QueueWaiting) + " in the queue");
            check.Facts.Add("New images go first");
            if (facts.HistoryCounting) check.Facts.Add("A device is still being counted, so the number can grow");

            var pause = (facts.HistoryPause ?? "").Trim();
            var pauseNote = (facts.HistoryPauseNote ?? "").Trim();

            // Pauses are tested in order and each one returns before the rate step. "disk" needs a
            // person, with an issue and a fix. "offline" is Slower with no issue. "update", "live"
            // and "uploads" stay Working and only set the detail.
            if (pause == "disk")
            {
                check.Raise(HealthLevel.NeedsPerson);
                var why = pauseNote.Length > 0 ? pauseNote : "the drive is low on space";
                check.Issues.Add(new HealthIssue("history_paused_disk", "warning",
                    "Older images paused on " + pc + ": " + why + ". New images still come in.",
                    "Free up space, or move the local data folder to a bigger drive (Config)."));
                check.Detail = "Paused, " + why;
                check.Do = "Free up space, or move the local data folder to a bigger drive (Config).";
                check.Facts.Add("New images still come in");
                return check;
            }
            if (pause == "offline")
            {
                check.Raise(HealthLevel.Slower);
                check.Detail = "Paused, no internet";
                return check;
            }
            if (pause == "update") { check.Detail = "Paused for an update, 30 min at most"; return check; }
            if (pause == "live") { check.Detail = "Waiting for today's images"; return check; }
            if (pause == "uploads")
            {
                check.Detail = "Waiting for uploads to catch up";
                check.Facts.Add("So the drive does not fill");
                return check;
            }

            if (facts.HistorySavedLastHour > 0)
            {
                // Rate is saved × 60 / minutes watched, with the minutes clamped to 1..60. For
                // example, 30 saved over 20 minutes is 90 an hour, and 450 waiting then finishes
                // about 5 hours after now. A watch time of 0 is clamped to 1, which turns 30 saved
                // into 1800 an hour.
                var observed = Math.Max(1, Math.Min(NotMovingObservedMinutes, facts.HistoryObservedMinutes));
                var perHour = facts.HistorySavedLastHour * 60.0 / observed;
                var clock = HealthWords.FinishClock(nowUtcTicks + (long)(waiting / perHour * TimeSpan.TicksPerHour), nowUtcTicks, localOffset);
                check.Detail = HealthWords.N((long)Math.Round(perHour)) + " an hour, done about " + clock;
                return check;
            }

            // Needs an explicit zero and at least 60 minutes of watching. An unknown count or a
            // shorter watch falls through to "Just started".
            if (facts.HistorySavedLastHour == 0 && facts.HistoryObservedMinutes >= NotMovingObservedMinutes)
            {
                check.Raise(HealthLevel.Slower);
                check.Issues.Add(new HealthIssue("history_not_moving", "info",
                    "No older image saved on " + pc + " in the last hour, " + HealthWords.N(waiting) + " still to bring in.", ""));
                check.Detail = "None saved in the last hour";
                check.Facts.Add("No reason given. If it stays, restart DradeZa");
                return check;
            }

            check.Detail = "Just started";
            return check;
        }

        static string Shorten(string text, int max)
        {
            // Line breaks become spaces and trailing dots are removed before the length is
            // measured. For example, a 100-character reason becomes its first 90 characters plus
            // "...".
            var one = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim().TrimEnd('.');
            return one.Length <= max ? one : one.Substring(0, max) + "...";
        }
    }
}
