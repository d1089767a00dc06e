/*
 * Builds the office status page from this PC's health checks and a roster of other PCs, then
 * flattens that page to clipboard text. Compose copies this PC's running check into a fresh merged
 * check. OtherPcs folds each silent peer into that copy as a raised level and an issue. Compose
 * then rewrites the copy's answer and detail from the PC counts and puts it first, ahead of this
 * PC's other checks. The page level and verdict come from all checks together. ForIt reads only
 * the finished view and its ThisPc node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Health
{
    /// <summary>
    /// Composes this PC's own health reading and what is known about the
    /// other PCs at the office into one status page, and renders that page
    /// as plain text.
    /// </summary>
    /// <remarks>
    /// Everything here is plain: no clock, no process, no file system. The
    /// caller hands it this PC's reading and the current time, and gets back
    /// lines and words. Whether the page shows, and where, is decided by the
    /// caller.
    /// </remarks>
    public static class SiteHealth
    {
        /// <summary>
        /// Silence this long, in minutes, makes another PC read as not
        /// running rather than quiet.
        /// </summary>
        public const int QuietMinutes = 60;

        /// <summary>
        /// What to do about another PC that has gone silent.
        /// </summary>
        private const string OtherPcFix = "Check the PC is on and signed in to Windows, then start DradeZa.";

        /// <summary>
        /// A PC silent this long, in days, is left off the page.
        /// </summary>
        public const int ForgetDays = 14;

        /// <summary>
        /// Puts this PC's own reading and the other PCs it knows of into the
        /// page's answer. peers is used only when peersKnown is set; when it
        /// is not, peersPending says whether the other PCs are still being
        /// checked or could not be read.
        /// </summary>
        /// <returns>The composed page.</returns>
        public static SiteHealthView Compose(
            NodeHealth thisPc,
            IReadOnlyList<PeerNode> peers,
            bool peersKnown,
            long nowUtcTicks,
            TimeSpan localOffset,
            bool peersPending = false)
        {
            // A missing reading is an error, not an empty page, because every later step reads
            // this PC's name and checks.
            if (thisPc == null)
            {
                throw new ArgumentNullException("thisPc");
            }
            // Pending means something only while the roster is unknown. With peersKnown set it is
            // forced false, so the page never shows a peer list together with "still being
            // checked".
            peersPending = peersPending && !peersKnown;
            var view = new SiteHealthView { ThisPc = thisPc, OtherPcsKnown = peersKnown, OtherPcsPending = peersPending };
            // The running check is copied rather than edited. Peer issues and level raises from
            // OtherPcs land on merged, and this PC's own reading stays as read. A PC with no
            // running check starts from a blank one.
            var running = thisPc.Check("running") ?? new HealthCheck("running", "PCs");
            var merged = new HealthCheck("running", running.Question)
            {
                Level = running.Level,
                Answer = running.Answer,
                Detail = running.Detail,
                Do = running.Do,
            };
            merged.Issues.AddRange(running.Issues);

            // This PC's line is always first in Pcs, which is why the search for a silent PC
            // further down starts at index 1.
            var name = string.IsNullOrWhiteSpace(thisPc.MachineName) ? "This PC" : thisPc.MachineName.Trim();
            view.Pcs.Add(new PcLine
            {
                Name = name,
                IsThisPc = true,
                Level = running.Level == HealthLevel.Working ? HealthLevel.Working : running.Level,
                StateWord = running.Level == HealthLevel.NeedsPerson ? "Needs a person" : "Running",
                Detail = "this PC",
                AppVersion = thisPc.AppVersion ?? "",
            });

            // othersDown counts the other PCs whose line is Working, and that is what runningTotal
            // adds below. Quiet and not-running lines are not counted.
            var othersCount = 0;
            var othersDown = 0;
            if (peersKnown)
            {
                // A null roster with peersKnown set is treated as empty, which leads to the "Only
                // PC here" branch.
                foreach (var line in OtherPcs(thisPc, peers ?? new List<PeerNode>(), nowUtcTicks, localOffset, merged))
                {
                    view.Pcs.Add(line);
                    othersCount += 1;
                    if (line.Level == HealthLevel.Working)
                    {
                        othersDown += 1;
                    }
                }
            }

            // This PC's facts are added after the peer lines are built, and the peer-status fact
            // added below comes after them.
            foreach (var fact in running.Facts)
            {
                merged.Facts.Add(fact);
            }

            // thisIsProblem means this PC's running check already carries its own detail. In that
            // case the branches below add their wording as a fact instead of overwriting that
            // detail.
            var thisIsProblem = !string.IsNullOrEmpty(running.Detail);
            // Roster unknown: the answer falls back to "This PC running" unless this PC needs a
            // person. The pending or unreadable fact also becomes the detail when this PC has none
            // of its own.
            if (!peersKnown)
            {
                var fact = peersPending ? "Checking the other PCs" : "Other PCs not readable right now";
                merged.Facts.Add(fact);
                merged.Answer = running.Level == HealthLevel.NeedsPerson ? running.Answer : "This PC running";
                if (!thisIsProblem)
                {
                    merged.Detail = fact;
                }
            }
            else if (othersCount == 0)
            {
                // Roster read but no other PC listed, including when every peer was filtered out:
                // this PC's answer stands. "Only PC here" becomes the detail, or a fact when this
                // PC already has a detail.
                if (thisIsProblem)
                {
                    merged.Facts.Add("Only PC here");
                }
                merged.Answer = running.Answer;
                if (!thisIsProblem)
                {
                    merged.Detail = "Only PC here";
                }
            }
            else
            {
                // Example: this PC at Working, peer A at Working, peer B at Quiet. Then total is
                // 3, othersDown is 1 and runningTotal is 2, so the answer is "2 of 3 running".
                // With B also at Working it reads "All 3 running".
                var total = othersCount + 1;
                var runningTotal = othersDown + (running.Level == HealthLevel.NeedsPerson ? 0 : 1);
                merged.Answer = (runningTotal == total
                    ? "All " + total.ToString(CultureInfo.InvariantCulture)
                    : runningTotal.ToString(CultureInfo.InvariantCulture) + " of " + total.ToString(CultureInfo.InvariantCulture)) + " running";

                // The line under PCs names the first PC that is quiet or not
                // running, since "2 of 3 running" does not say which.
                var downBelow = "";
                // The lines after index 0 are the peers in name order, so the first one at Slower
                // or worse is the alphabetically first. Its detail is "silent" or "silent since
                // ...".
                for (var i = 1; i < view.Pcs.Count && downBelow.Length == 0; i++)
                {
                    if (view.Pcs[i].Level >= HealthLevel.Slower)
                    {
                        downBelow = view.Pcs[i].Name + " " + view.Pcs[i].Detail;
                    }
                }

                // This PC needing a person takes precedence over any silent peer in the detail,
                // and the other-PC fix is then not set.
                if (running.Level == HealthLevel.NeedsPerson)
                {
                    merged.Detail = running.Answer + (thisIsProblem ? ", " + running.Detail : "");
                }
                else if (downBelow.Length > 0)
                {
                    merged.Detail = downBelow;
                    merged.Do = OtherPcFix;
                }
            }

            // The merged check goes first. The rest follow HealthCheckKeys.All order, skipping
            // "running" so it is not listed twice and skipping any key this PC has no check for.
            view.Checks.Add(merged);
            foreach (var key in HealthCheckKeys.All)
            {
                if (string.Equals(key, "running", StringComparison.Ordinal))
                {
                    continue;
                }
                var check = thisPc.Check(key);
                if (check != null)
                {
                    view.Checks.Add(check);
                }
            }

            var needs = 0;
            var slower = 0;
            // The page level is the highest check level. These comparisons treat a higher
            // HealthLevel as worse.
            foreach (var check in view.Checks)
            {
                if (check.Level > view.Level)
                {
                    view.Level = check.Level;
                }
                if (check.Level == HealthLevel.NeedsPerson)
                {
                    needs += 1;
                }
                else if (check.Level == HealthLevel.Slower)
                {
                    slower += 1;
                }
            }
            // Example: checks at Working, Slower and Slower give "Yes, 2 things to watch", and any
            // NeedsPerson check overrides that. With neither kind, the verdict is "Yes" only when
            // the top level is Working, otherwise "Checking".
            if (needs > 0)
            {
                view.Verdict = "Needs a person";
            }
            else if (slower > 0)
            {
                view.Verdict = slower == 1 ? "Yes, 1 thing to watch" : "Yes, " + slower.ToString(CultureInfo.InvariantCulture) + " things to watch";
            }
            else
            {
                view.Verdict = view.Level == HealthLevel.Working ? "Yes" : "Checking";
            }
            return view;
        }

        /// <summary>
        /// The other PCs, by device name, with Running, Quiet or Not running
        /// read against QuietMinutes. "silent since" is the roster's
        /// lastSeenUtcTicks rendered against the current moment. Each silent
        /// PC raises running and adds an issue to it, with the same fix
        /// wording.
        /// </summary>
        private static List<PcLine> OtherPcs(NodeHealth thisPc, IReadOnlyList<PeerNode> peers, long nowUtcTicks, TimeSpan localOffset, HealthCheck running)
        {
            // Peers are keyed by device name regardless of case, so entries that differ only in
            // case collapse into one line.
            var byName = new Dictionary<string, PeerNode>(StringComparer.OrdinalIgnoreCase);
            var own = (thisPc.MachineName ?? "").Trim();
            foreach (var peer in peers)
            {
                if (peer == null || string.IsNullOrWhiteSpace(peer.DeviceName))
                {
                    continue;
                }
                // Only the windows-app and windows-agent roles are listed. Any other role, or a
                // null one, is dropped.
                var app = string.Equals(peer.Role, "windows-app", StringComparison.OrdinalIgnoreCase);
                var agent = string.Equals(peer.Role, "windows-agent", StringComparison.OrdinalIgnoreCase);
                if (!app && !agent)
                {
                    continue;
                }
                // This PC is excluded by node id or by its trimmed machine name; either match is
                // enough.
                if (string.Equals(peer.NodeId, thisPc.NodeId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(peer.DeviceName, own, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A PC silent past ForgetDays has left the site and is not listed.
                if (peer.LastSeenUtcTicks > 0 && nowUtcTicks - peer.LastSeenUtcTicks >= TimeSpan.FromDays(ForgetDays).Ticks)
                {
                    continue;
                }

                PeerNode existing;
                if (!byName.TryGetValue(peer.DeviceName, out existing))
                {
                    byName[peer.DeviceName] = peer;
                    continue;
                }
                var existingApp = string.Equals(existing.Role, "windows-app", StringComparison.OrdinalIgnoreCase);
                // For duplicate names, an app entry replaces an agent entry whatever their times.
                // Between two entries of the same role, the later LastSeenUtcTicks wins. For
                // example, an agent seen five minutes ago loses to an app seen an hour ago.
                if ((app && !existingApp) || (app == existingApp && peer.LastSeenUtcTicks > existing.LastSeenUtcTicks))
                {
                    byName[peer.DeviceName] = peer;
                }
            }

            var names = new List<string>(byName.Keys);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            var lines = new List<PcLine>();
            foreach (var n in names)
            {
                var peer = byName[n];
                var line = new PcLine { Name = peer.DeviceName, AppVersion = peer.AppVersion ?? "" };
                // State is compared case-sensitively. "online" and "stale" both count as running,
                // and only "stale" shows how long ago the PC was seen.
                var seenOnline = string.Equals(peer.State, "online", StringComparison.Ordinal)
                    || string.Equals(peer.State, "stale", StringComparison.Ordinal);
                // Minutes come from the tick gap when LastSeenUtcTicks is set, and from
                // SecondsSinceSeen otherwise. For example, 5,400 seconds gives 90 minutes.
                var minutes = peer.LastSeenUtcTicks > 0
                    ? (nowUtcTicks - peer.LastSeenUtcTicks) / (double)TimeSpan.TicksPerMinute
                    : peer.SecondsSinceSeen / 60.0;
                if (seenOnline)
                {
                    line.Level = HealthLevel.Working;
                    line.StateWord = "Running";
                    line.Detail = string.Equals(peer.State, "stale", StringComparison.Ordinal)
                        ? HealthWords.Duration(minutes * 60) + " ago"
                        : "just now";
                    lines.Add(line);
                    continue;
                }
                var moment = peer.LastSeenUtcTicks > 0 ? HealthWords.Moment(peer.LastSeenUtcTicks, nowUtcTicks, localOffset) : "";
                // At 60 minutes or more, a silent PC is Not running at NeedsPerson with a warning
                // issue. Below that, for example at 45 minutes, it is Quiet at Slower with an info
                // issue.
                var isDown = minutes >= SiteHealth.QuietMinutes;
                line.Level = isDown ? HealthLevel.NeedsPerson : HealthLevel.Slower;
                line.StateWord = isDown ? "Not running" : "Quiet";
                line.Detail = moment.Length > 0 ? "silent since " + moment : "silent";
                // Raising the passed check is how a silent peer lifts the merged running check,
                // and through it the page level and verdict.
                running.Raise(line.Level);
                running.Issues.Add(new HealthIssue(
                    "pc_offline",
                    isDown ? "warning" : "info",
                    "DradeZa on " + peer.DeviceName + " silent" + (moment.Length > 0 ? " since " + moment : "") + ". Images taken there wait on that PC.",
                    OtherPcFix));
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// The page as plain text for the clipboard, words only, ending on a
        /// fresh line.
        /// </summary>
        public static string ForIt(SiteHealthView view, long nowUtcTicks, TimeSpan localOffset)
        {
            if (view == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            var node = view.ThisPc;
            // Local time is the UTC ticks shifted by localOffset, formatted in en-US so the
            // weekday and AM/PM read the same whatever this PC's culture.
            var nowAtPc = new DateTime(nowUtcTicks, DateTimeKind.Unspecified) + localOffset;
            sb.Append("DradeZa status, ")
                .Append(nowAtPc.ToString("ddd MM-dd h:mm tt", CultureInfo.GetCultureInfo("en-US")))
                .Append(" (this PC's time)")
                .AppendLine();
            if (node != null)
            {
                sb.Append("Read on ").Append(string.IsNullOrWhiteSpace(node.MachineName) ? "this PC" : node.MachineName);
                if (!string.IsNullOrWhiteSpace(node.AppVersion))
                {
                    sb.Append(", DradeZa ").Append(node.AppVersion);
                }
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.Append("Is it working? ").AppendLine(view.Verdict);

            // Issues are split on severity alone. Exactly "warning" goes under Needs a person;
            // every other severity, including info from quiet PCs, goes under To watch. Each list
            // keeps its check order.
            var needsLines = new List<HealthIssue>();
            var slowerLines = new List<HealthIssue>();
            foreach (var check in view.Checks)
            {
                foreach (var issue in check.Issues)
                {
                    if (string.Equals(issue.Severity, "warning", StringComparison.Ordinal))
                    {
                        needsLines.Add(issue);
                    }
                    else
                    {
                        slowerLines.Add(issue);
                    }
                }
            }

            if (needsLines.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Needs a person");
                foreach (var line in needsLines)
                {
                    sb.Append("- ").AppendLine(line.Summary);
                    if (!string.IsNullOrEmpty(line.Fix))
                    {
                        sb.Append("  Fix: ").AppendLine(line.Fix);
                    }
                }
            }
            if (slowerLines.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("To watch");
                foreach (var line in slowerLines)
                {
                    sb.Append("- ").AppendLine(line.Summary);
                    if (!string.IsNullOrEmpty(line.Fix))
                    {
                        sb.Append("  Fix: ").AppendLine(line.Fix);
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("Checks");
            foreach (var check in view.Checks)
            {
                sb.Append("- ").Append(check.Question).Append(": ").Append(check.Answer);
                if (!string.IsNullOrEmpty(check.Detail))
                {
                    sb.Append(", ").Append(check.Detail);
                }
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("PCs at this office");
            foreach (var pc in view.Pcs)
            {
                sb.Append("- ").Append(pc.Name).Append(": ").Append(pc.StateWord.ToLowerInvariant());
                if (!string.IsNullOrEmpty(pc.Detail))
                {
                    sb.Append(", ").Append(pc.Detail);
                }
                if (!string.IsNullOrEmpty(pc.AppVersion))
                {
                    sb.Append(", version ").Append(pc.AppVersion);
                }
                sb.AppendLine();
            }
            // This line follows the PC list, which in that case holds only this PC.
            if (!view.OtherPcsKnown)
            {
                sb.AppendLine(view.OtherPcsPending ? "- Other PCs: still being checked" : "- Other PCs: not readable right now");
            }

            if (node != null)
            {
                if (node.Connectors.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Devices on this PC");
                    foreach (var connector in node.Connectors)
                    {
                        sb.Append("- ").Append(connector.Label).Append(": ").Append(connector.State);
                        if (connector.Left > 0)
                        {
                            // Left counts older images still waiting; a value of zero or less
                            // prints nothing.
                            sb.Append(", ").Append(HealthWords.N(connector.Left)).Append(" older images left");
                        }
                        if (!string.IsNullOrWhiteSpace(connector.Note))
                        {
                            sb.Append(" (").Append(connector.Note.Trim()).Append(')');
                        }
                        sb.AppendLine();
                    }
                }

                // The network block shows when either a DICOM port or an address is known. The AE
                // title line needs a positive port.
                if (node.DicomPort > 0 || node.Ipv4.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("This PC on the network");
                    if (node.Ipv4.Count > 0)
                    {
                        sb.Append("- Address: ").AppendLine(string.Join(", ", node.Ipv4));
                    }
                    if (node.DicomPort > 0)
                    {
                        sb.Append("- DICOM: AE title ")
                            .Append(string.IsNullOrWhiteSpace(node.DicomAeTitle) ? "(none)" : node.DicomAeTitle)
                            .Append(", port ")
                            .AppendLine(node.DicomPort.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            // Trimming the end drops the blank line a section may leave and ends the text on
            // exactly one newline.
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }
    }
}
