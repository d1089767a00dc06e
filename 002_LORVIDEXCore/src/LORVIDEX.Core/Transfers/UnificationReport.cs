using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// What DradeZa has moved into Unified so far, ready to show someone who was not at the
    /// PC: QA, the office's owner, or the person asking whether the transfer has finished.
    ///
    /// THE ONLY RULE THAT MATTERS: every number must name its own meaning. The device's own
    /// numbers are therefore printed beside each device, unfiltered, and every headline number is
    /// introduced in words ("34,600 of 40,800 images in Unified"), never as a bare figure under a
    /// label.
    ///
    /// This is built as TEXT: a sentence needs no UI type, copies onto a clipboard without a
    /// converter that can lose information, and reads straight into the unit tests.
    ///
    /// Everything here is arithmetic over facts the transfer kept anyway. Nothing opens a device
    /// or touches Unified.
    /// </summary>
    public sealed class UnificationReport
    {
        public const string Schema = "unification-report-v1";

        public const string LevelNothing = "nothing";
        public const string LevelRunning = "running";
        public const string LevelComplete = "complete";
        public const string LevelGaps = "gaps";

        /// <summary>
        /// What the headline shows in place of 0 over 0 when the devices hold nothing yet.
        /// </summary>
        public const string NothingYetHeadline = "Nothing to transfer yet";

        private UnificationReport()
        {
            Devices = new List<UnificationDeviceLine>();
            Notes = new List<string>();
        }

        /// <summary>This PC, today, and the name the office's manager is looking for.</summary>
        public UnificationReportContext Context { get; private set; }

        /// <summary>One per enabled lane: the accountant's tie-out lines, one for each place it is expected.</summary>
        public List<UnificationDeviceLine> Devices { get; }

        /// <summary>
        /// Where the headline stands: <see cref="LevelNothing"/>, <see cref="LevelRunning"/>,
        /// <see cref="LevelComplete"/> or <see cref="LevelGaps"/>.
        /// </summary>
        public string Level { get; private set; }

        /// <summary>
        /// One sentence answering "how much is in Unified", in the words the manager will use.
        /// Composed from <see cref="OnDevices"/>/<see cref="InUnified"/>, so there is no second
        /// place for either to be typed.
        /// </summary>
        public string Headline { get; private set; }

        /// <summary>The sentence under the headline: what is running, waiting or unexplained, if anything.</summary>
        public string Detail { get; private set; }

        /// <summary>Small print under the devices ("Counted by this PC, not read back from Unified.").</summary>
        public List<string> Notes { get; }

        /// <summary>Rows the devices hold, summed over the enabled lanes.</summary>
        public int OnDevices { get; private set; }

        /// <summary>Rows in Unified, summed over the enabled lanes.</summary>
        public int InUnified { get; private set; }

        /// <summary>Sent and not yet resolved.</summary>
        public int Waiting { get; private set; }

        /// <summary>Not reached - left on the device by choice or not fit to move.</summary>
        public int NotInUnified { get; private set; }

        /// <summary>See <see cref="UnificationDeviceLine.Unexplained"/>.</summary>
        public int Unexplained { get; private set; }

        /// <summary>The headline share, as words: "98%", "99.9%", or empty when there is nothing to divide by.</summary>
        public string PercentWords { get; private set; }

        /// <summary>
        /// Builds the report from the transfer's own snapshots. <paramref name="records"/> are one
        /// per enabled lane; <paramref name="context"/> supplies the PC and the clock. Nothing is
        /// reread from disk and no device is opened.
        /// </summary>
        public static UnificationReport Build(IEnumerable<HistoryTransferRecord> records, UnificationReportContext context)
        {
            UnificationReport report = new UnificationReport
            {
                Context = context ?? new UnificationReportContext()
            };

            bool anyIncomplete = false;
            double worstEta = 0;
            bool anyIncompleteWithoutEta = false;
            long latestFinishUtc = 0;
            bool anyIncompleteWithoutFinish = false;

            foreach (HistoryTransferRecord record in records ?? new HistoryTransferRecord[0])
            {
                if (record == null)
                {
                    continue;
                }

                UnificationDeviceLine line = LineFor(record, report.Context);
                report.Devices.Add(line);

                report.OnDevices += line.OnDevice;
                report.InUnified += line.InUnified;
                report.Waiting += line.Waiting;
                report.NotInUnified += line.NotInUnified;
                report.Unexplained += line.Unexplained;

                if (!line.IsComplete)
                {
                    anyIncomplete = true;
                    if (line.Waiting > 0 && line.EtaMinutes < 0)
                    {
                        anyIncompleteWithoutEta = true;
                    }
                    worstEta = Math.Max(worstEta, line.EtaMinutes);
                    if (line.Waiting > 0)
                    {
                        if (line.FinishUtcTicks > 0)
                        {
                            latestFinishUtc = Math.Max(latestFinishUtc, line.FinishUtcTicks);
                        }
                        else
                        {
                            anyIncompleteWithoutFinish = true;
                        }
                    }
                }
            }

            report.PercentWords = Percent(report.InUnified, report.OnDevices);

            if (report.Devices.Count == 0)
            {
                report.Level = LevelNothing;
                report.Headline = "No history transfer yet";
                report.Detail = string.Empty;
                return report;
            }

            report.Headline = report.OnDevices > 0
                ? N(report.InUnified) + " of " + N(report.OnDevices) + " images in Unified"
                : NothingYetHeadline;

            List<string> parts = new List<string>();
            if (anyIncomplete)
            {
                report.Level = LevelRunning;
                parts.Add(!anyIncompleteWithoutFinish && latestFinishUtc > 0
                    ? "Running, done about " + HistoryFinishEstimate.When(latestFinishUtc, report.Context.GeneratedUtcTicks, report.Context.LocalOffset)
                    : anyIncompleteWithoutEta || worstEta <= 0
                        ? "Running"
                        : "Running, about " + Duration(worstEta) + " left");
            }
            else if (report.NotInUnified == 0 && report.Unexplained == 0 && report.Waiting == 0)
            {
                report.Level = LevelComplete;
            }
            else
            {
                report.Level = LevelGaps;
                if (report.Waiting > 0)
                {
                    parts.Add(N(report.Waiting) + " waiting");
                }
            }

            if (report.NotInUnified > 0)
            {
                parts.Add(N(report.NotInUnified) + " not sent");
            }
            if (report.Unexplained > 0)
            {
                parts.Add(N(report.Unexplained) + " unaccounted for");
            }
            else if (report.Unexplained < 0)
            {
                // More rows were reached than the device holds. The two sides are counted at
                // different moments, the link can double-skip a row, and the report is built
                // while the copy is still landing - so this is expected and worth one honest
                // phrase, but it is never worth hiding.
                parts.Add("counts overlap by " + N(-report.Unexplained));
            }

            report.Detail = Capital(string.Join(", ", parts));

            report.Notes.Add("Counted by this PC, not read back from Unified.");
            return report;
        }

        /// <summary>
        /// One device's line, reading only its own snapshot: no condition here consults another
        /// lane or another summary.
        ///
        /// <para>Every reason the device's list names with a count above zero gets a line, in the
        /// order the fixed list names them, followed by any reason this build has no fixed line
        /// for.</para>
        /// </summary>
        private static UnificationDeviceLine LineFor(HistoryTransferRecord record, UnificationReportContext context)
        {
            TimeSpan offset = context.LocalOffset;
            long asOf = context.GeneratedUtcTicks > 0 ? context.GeneratedUtcTicks : record.NowUtcTicks;

            UnificationDeviceLine line = new UnificationDeviceLine
            {
                Connector = record.Connector,
                Lane = record.Lane,
                Name = NameFor(record.Connector, record.Lane),
                State = record.State ?? "snapshot",
                IsComplete = record.IsComplete,
                Window = record.Window ?? string.Empty,
                RangeWords = RangeWords(record.Window),
                IsWholeHistory = string.Equals(record.Window, "all", StringComparison.OrdinalIgnoreCase),
                Source = record.Source ?? string.Empty,
                SourceRows = record.SourceRows,
                OnDevice = Math.Max(0, record.Listed),
                SentByThisPc = Math.Max(0, record.Came),
                AlreadyThere = Math.Max(0, record.AlreadyThere),
                InUnified = Math.Max(0, record.InUnified),
                Waiting = Math.Max(0, record.Pending),
                NotInUnified = Math.Max(0, record.NotInUnified),
                Unexplained = record.Unexplained,
                Parked = Math.Max(0, record.Parked),
                Errors = Math.Max(0, record.Errors),
                StartedUtcTicks = record.StartedUtcTicks,
                EndedUtcTicks = record.EndedUtcTicks,
                AsOfUtcTicks = record.NowUtcTicks,
                RatePerMinute = record.RatePerMinute,
                EtaMinutes = record.EtaMinutes,
                FinishUtcTicks = record.FinishUtcTicks,
                FinishWords = HistoryFinishEstimate.Words(record, asOf, offset, context.LiveFirst),
                RateWords = HistoryFinishEstimate.RateWords(record),
                SourceBytes = record.SourceBytes,
                InUnifiedBytes = record.InUnifiedBytes,
                UploadedBytes = record.UploadedBytes,
                UploadedBytesRows = Math.Max(0, record.UploadedBytesRows)
            };

            line.PercentWords = Percent(line.InUnified, line.OnDevice);

            // Files the device listed but this PC could not find on its disk come first.
            if (record.MissingFiles > 0)
            {
                line.Reasons.Add(ReasonLine("fileMissing", record.MissingFiles));
            }

            // The rest of the fixed reasons, in the order the fixed list names them.
            for (int i = 0; i < TransferReasons.All.Count; i++)
            {
                string reason = TransferReasons.All[i];
                int count = record.SkippedFor(reason);
                if (count > 0 && !string.Equals(reason, "fileMissing", StringComparison.Ordinal))
                {
                    line.Reasons.Add(ReasonLine(reason, count));
                }
            }

            // Reasons the device counted that this build does not have a line for: kept,
            // because nothing is folded away, and phrased the way the fixed lines are.
            foreach (KeyValuePair<string, int> unknown in record.Skipped)
            {
                if (unknown.Value > 0 && !TransferReasons.IsFixed(unknown.Key))
                {
                    line.Reasons.Add(ReasonLine(unknown.Key, unknown.Value));
                }
            }

            if (line.IsComplete)
            {
                line.StateWords = line.EndedUtcTicks > 0
                    ? "Finished " + Moment(line.EndedUtcTicks, offset)
                    : "Finished";
            }
            else
            {
                string finishWords = line.Waiting > 0 ? line.FinishWords : string.Empty;
                line.StateWords = string.Equals(line.State, "started", StringComparison.Ordinal)
                    ? "Just started"
                    : finishWords.Length > 0
                        ? Capital(finishWords)
                        : line.Waiting > 0 && line.EtaMinutes > 0
                            ? "Running, about " + Duration(line.EtaMinutes) + " left"
                            : "Running";
            }

            return line;
        }

        private static UnificationReasonLine ReasonLine(string reason, int count)
        {
            return new UnificationReasonLine
            {
                Reason = reason,
                Count = count,
                Words = ShortReason(reason, count)
            };
        }

        /// <summary>A skip reason and its count in short words, e.g. "3 unreadable".</summary>
        public static string ShortReason(string reason, int count)
        {
            string n = N(count);
            bool one = count == 1;
            switch (reason)
            {
                case "fileMissing": return n + " not on this PC's disk";
                case "archiveFolderNotSet": return n + " archived, no archive folder set";
                case "archiveFileMissing": return n + " not in the archive folder";
                case "noPatientIdentity": return n + " with no patient match";
                case "identityMismatch": return n + " where file and record name different patients";
                case "notAnImage": return n + (one ? " not an image" : " not images");
                case "ownedByOtherLane": return n + " counted elsewhere on this device";
                case "outsideWindow": return n + " outside the range";
                case "decodeFailed": return n + " unreadable";
                case "notSupported": return n + " of a kind not supported yet";
                case "duplicate": return n + (one ? " duplicate" : " duplicates");
                case "notListable": return n + " with no date or file name";
                case "rootUnreadable": return n + " not checked, folder unreadable";
                default: return n + " " + (reason ?? "other");
            }
        }

        /// <summary>The name an office knows a connector by. Public so the dialog can label a device that has no snapshot in this run at all.</summary>
        public static string NameFor(string connector, string lane)
        {
            lane = (lane ?? string.Empty).Trim();
            switch (connector)
            {
                case "OptosLocal": return "Optos camera";
                case "OptosAdvance": return "Optos Advance";
                case "ImageNet5":
                    return string.Equals(lane, "oct", StringComparison.OrdinalIgnoreCase)
                        ? "IMAGEnet OCT scans"
                        : "IMAGEnet photos";
                case "CellChek": return "CellChek";
                case "EyeSuite":
                    return string.Equals(lane, "photo", StringComparison.OrdinalIgnoreCase)
                        ? "EyeSuite photos"
                        : "EyeSuite exams";
                case "Heyex": return "HEYEX";
                case "Cirrus": return "CIRRUS";
                case "Keratograph": return "Keratograph";
                default:
                    string c = (connector ?? string.Empty).Trim();
                    return lane.Length > 0 && !string.Equals(lane, "default", StringComparison.OrdinalIgnoreCase)
                        ? c + " " + lane
                        : c;
            }
        }

        /// <summary>The window as an office word: "Last 30 days", or the word itself when it is unfamiliar.</summary>
        public static string RangeWords(string window)
        {
            window = (window ?? string.Empty).Trim().ToLowerInvariant();
            if (window.Length == 0)
            {
                return "Range not recorded";
            }
            if (window == "all")
            {
                return "Whole history";
            }
            if (window == "today")
            {
                return "Today only";
            }
            if (window == "off")
            {
                return "History off";
            }

            int number;
            if (window.Length > 1 && int.TryParse(window.Substring(0, window.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0)
            {
                char unit = window[window.Length - 1];
                if (unit == 'd') return "Last " + N(number) + (number == 1 ? " day" : " days");
                if (unit == 'm') return "Last " + N(number) + (number == 1 ? " month" : " months");
                if (unit == 'y') return "Last " + N(number) + (number == 1 ? " year" : " years");
            }

            return "Range: " + window;
        }

        /// <summary>
        /// The share of <paramref name="part"/> in <paramref name="whole"/> as words; empty when
        /// there is nothing to divide by.
        ///
        /// <para>Rounding notes: the share is truncated to a decimal place rather than rounded to
        /// nearest, because a transfer stuck on its last few rows must print "99.9%" and never
        /// "100.0%". Below 1% and from 99% one decimal is kept; in between, whole percent.</para>
        /// </summary>
        public static string Percent(int part, int whole)
        {
            if (whole <= 0)
            {
                return string.Empty;
            }
            if (part >= whole)
            {
                return "100%";
            }
            if (part <= 0)
            {
                return "0%";
            }

            double percent = Math.Floor(part * 1000.0 / whole) / 10.0;
            if (percent >= 99.0)
            {
                return percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            }
            if (percent < 1.0)
            {
                return percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            }
            return Math.Floor(percent).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Thousands-separated, the way every number in this report is written.</summary>
        public static string N(int value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One byte size: kilobytes rounded up below a megabyte, whole megabytes below a gigabyte,
        /// one decimal below ten gigabytes or terabytes and whole numbers above; empty when negative.
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes < 0)
            {
                return string.Empty;
            }
            const long GB = 1024L * 1024L * 1024L;
            const long TB = GB * 1024L;
            if (bytes >= TB)
            {
                double tb = bytes / (double)TB;
                return tb.ToString(bytes >= TB * 10L ? "0" : "0.0", CultureInfo.InvariantCulture) + " TB";
            }
            if (bytes >= GB)
            {
                double gb = bytes / (double)GB;
                return gb.ToString(bytes >= GB * 10L ? "0" : "0.0", CultureInfo.InvariantCulture) + " GB";
            }
            if (bytes >= 1024L * 1024L)
            {
                return Math.Floor(bytes / (1024.0 * 1024.0)).ToString("0", CultureInfo.InvariantCulture) + " MB";
            }
            return Math.Ceiling(bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
        }

        /// <summary>A duration in words: minutes below 90 minutes, hours below 48 hours, then days.</summary>
        private static string Duration(double minutes)
        {
            if (minutes < 90)
            {
                return Math.Max(1, (int)Math.Round(minutes, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + " min";
            }
            double hours = minutes / 60.0;
            if (hours < 48)
            {
                return Math.Round(hours, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + " h";
            }
            return Math.Round(hours / 24.0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + " days";
        }

        /// <summary>"May 30, 2026, 5:29 PM" from UTC ticks shifted by the local offset; empty for ticks that are not positive.</summary>
        private static string Moment(long utcTicks, TimeSpan localOffset)
        {
            if (utcTicks <= 0)
            {
                return string.Empty;
            }
            DateTime local = new DateTime(utcTicks, DateTimeKind.Utc).Add(localOffset);
            return local.ToString("MMM d, yyyy, h:mm tt", CultureInfo.InvariantCulture);
        }

        private static string Lower(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        private static string Capital(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static string Iso(long utcTicks)
        {
            return utcTicks <= 0
                ? string.Empty
                : new DateTimeOffset(utcTicks, TimeSpan.Zero).ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>When the report was made, in the PC's own clock - so a manager reading it at home knows which day the numbers are from.</summary>
        public string GeneratedWords
        {
            get { return Moment(Context.GeneratedUtcTicks, Context.LocalOffset); }
        }

        /// <summary>The report as indented JSON, with every instant in ISO-8601 UTC.</summary>
        public string ToJson()
        {
            JArray devices = new JArray();
            foreach (UnificationDeviceLine line in Devices)
            {
                JArray reasons = new JArray();
                foreach (UnificationReasonLine reason in line.Reasons)
                {
                    reasons.Add(new JObject
                    {
                        ["reason"] = reason.Reason,
                        ["count"] = reason.Count,
                        ["words"] = reason.Words
                    });
                }

                devices.Add(new JObject
                {
                    ["connector"] = line.Connector,
                    ["lane"] = line.Lane,
                    ["name"] = line.Name,
                    ["state"] = line.State,
                    ["complete"] = line.IsComplete,
                    ["range"] = line.Window,
                    ["wholeHistory"] = line.IsWholeHistory,
                    ["source"] = line.Source,
                    ["deviceRows"] = line.SourceRows,
                    ["onDevice"] = line.OnDevice,
                    ["inUnified"] = line.InUnified,
                    ["sentByThisPc"] = line.SentByThisPc,
                    ["alreadyThere"] = line.AlreadyThere,
                    ["waiting"] = line.Waiting,
                    ["notInUnified"] = line.NotInUnified,
                    ["noReasonOnRecord"] = line.Unexplained,
                    ["sentToUnassigned"] = line.Parked,
                    ["errors"] = line.Errors,
                    ["percentInUnified"] = line.PercentWords,
                    ["reasons"] = reasons,
                    ["startedUtc"] = Iso(line.StartedUtcTicks),
                    ["endedUtc"] = Iso(line.EndedUtcTicks),
                    ["countedUtc"] = Iso(line.AsOfUtcTicks),
                    ["perMinute"] = line.RatePerMinute,
                    ["minutesLeft"] = line.EtaMinutes,
                    ["finishUtc"] = Iso(line.FinishUtcTicks),
                    ["finish"] = line.FinishWords ?? string.Empty,
                    ["bytesHere"] = line.SourceBytes,
                    ["bytesInUnified"] = line.InUnifiedBytes,
                    ["bytesUploaded"] = line.UploadedBytes,
                    ["uploadedBytesCoverSent"] = line.UploadedBytesRows,
                    // The same size words a person reads, so a support package is
                    // self-explanatory. The raw numbers stay above for anyone who wants bytes.
                    ["sizes"] = line.SizeWords
                });
            }

            JArray notes = new JArray();
            foreach (string note in Notes)
            {
                notes.Add(note);
            }

            return new JObject
            {
                ["schema"] = Schema,
                ["generatedUtc"] = Iso(Context.GeneratedUtcTicks),
                ["pc"] = Context.PcName ?? string.Empty,
                ["office"] = Context.Office ?? string.Empty,
                ["appVersion"] = Context.AppVersion ?? string.Empty,
                ["level"] = Level,
                ["headline"] = Headline,
                ["detail"] = Detail ?? string.Empty,
                ["totals"] = new JObject
                {
                    ["onDevices"] = OnDevices,
                    ["inUnified"] = InUnified,
                    ["waiting"] = Waiting,
                    ["notInUnified"] = NotInUnified,
                    ["noReasonOnRecord"] = Unexplained,
                    ["percentInUnified"] = PercentWords,
                    // Each byte figure sums the lanes that were measured, and is -1 when
                    // none of them was.
                    ["bytesHere"] = SumKnown(Devices.Select(d => d.SourceBytes)),
                    ["bytesInUnified"] = SumKnown(Devices.Select(d => d.InUnifiedBytes)),
                    ["bytesUploaded"] = SumKnown(Devices.Select(d => d.UploadedBytes))
                },
                ["devices"] = devices,
                ["notes"] = notes
            }.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Sum of the values that are known (zero or more); -1 when none of them is. A negative
        /// value means "not measured" and is left out of the sum.
        /// </summary>
        private static long SumKnown(IEnumerable<long> values)
        {
            long sum = -1;
            foreach (long value in values)
            {
                if (value >= 0)
                {
                    sum = Math.Max(0, sum) + value;
                }
            }
            return sum;
        }

        /// <summary>
        /// The paper copy: one line per device as its own share of its own number. Plain text has
        /// no bar to draw, so there is no caption either: the sentence above it already carries the
        /// same two numbers.
        /// </summary>
        public string ToText()
        {
            StringBuilder text = new StringBuilder();
            text.Append("Transfer report");
            if (!string.IsNullOrWhiteSpace(Context.Office))
            {
                text.Append(" - ").Append(Context.Office);
            }
            if (!string.IsNullOrWhiteSpace(Context.PcName))
            {
                text.Append(" - PC ").Append(Context.PcName);
            }
            text.AppendLine();
            text.AppendLine(GeneratedWords);
            text.AppendLine();
            text.AppendLine(Headline);
            if (!string.IsNullOrEmpty(Detail))
            {
                text.AppendLine(Detail);
            }
            // Nothing to tie out yet, so no per-device lines follow: the
            // headline above is already the whole sentence.
            if (Devices.Count > 0)
            {
                text.AppendLine();
            }
            foreach (UnificationDeviceLine line in Devices)
            {
                text.Append(line.Name);
                if (!line.IsWholeHistory)
                {
                    text.Append(" (").Append(line.RangeWords).Append(")");
                }
                text.Append(": ").Append(N(line.InUnified)).Append(" of ").Append(N(line.OnDevice));
                if (line.PercentWords.Length > 0)
                {
                    text.Append(" (").Append(line.PercentWords).Append(")");
                }

                string note = line.NoteWords;
                if (note.Length > 0)
                {
                    text.Append(", ").Append(Lower(note));
                }
                text.AppendLine();

                string size = line.SizeWords;
                if (size.Length > 0)
                {
                    text.Append("  ").AppendLine(size);
                }

                // Every reason the device's list names, in full. Nothing is cut off at a
                // count: the whole point of a block the device writes is that the reason
                // is on record.
                foreach (string skipped in line.GapWords)
                {
                    text.Append("  ").AppendLine(skipped);
                }
            }

            text.AppendLine();
            foreach (string note in Notes)
            {
                text.AppendLine(note);
            }
            return text.ToString();
        }

        /// <summary>
        /// The report as a page someone can read in a browser, print and file: one bar per device
        /// as its own share of its own count, because that is the only honest way to draw two
        /// numbers with different denominators.
        ///
        /// Self-contained: no script, no external stylesheet, no fonts.
        /// </summary>
        public string ToHtml()
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Transfer report</title><style>");
            // One accent, one radius, one set of greys and type sizes.
            html.Append("body{font-family:Inter,'Segoe UI',system-ui,sans-serif;color:#0E1726;background:#fff;margin:0;padding:56px 32px;font-size:14px;line-height:1.45}");
            html.Append(".page{max-width:760px;margin:0 auto}");
            html.Append(".top{display:flex;justify-content:space-between;align-items:baseline;gap:24px;color:rgba(14,23,38,.62);font-size:13px}");
            html.Append("h1{font-size:13px;font-weight:600;margin:0;color:#0E1726;white-space:nowrap}.top div{text-align:right}");
            html.Append(".total{font-size:40px;font-weight:600;letter-spacing:-.02em;margin:40px 0 14px;line-height:1.1}");
            html.Append(".total span{font-size:16px;font-weight:400;letter-spacing:0;color:rgba(14,23,38,.62);margin-left:10px}");
            html.Append(".bar{display:flex;height:8px;border-radius:4px;overflow:hidden;background:#E6ECF2}");
            html.Append(".bar i{display:block}.in{background:#1E8ECF}.w{background:#1E8ECF;opacity:.35}");
            html.Append(".sum{margin:12px 0 0;color:rgba(14,23,38,.62)}");
            html.Append("table{width:100%;border-collapse:collapse;margin:44px 0 0}");
            html.Append("td{padding:14px 20px 14px 0;border-top:1px solid rgba(14,23,38,.1);vertical-align:top}td:last-child{padding-right:0}");
            html.Append(".name{font-weight:600;width:26%}.name small{display:block;font-weight:400}.n{white-space:nowrap;width:1%}");
            html.Append(".track{width:34%;padding-top:20px}.track .bar{height:6px;border-radius:3px}");
            html.Append("small,.gap{font-size:13px;color:rgba(14,23,38,.62)}.gap{margin:2px 0 0}");
            html.Append(".notes{margin:28px 0 0;font-size:12px;color:rgba(14,23,38,.5)}");
            html.Append("@media print{body{padding:0}}");
            html.Append("</style></head><body><div class=\"page\">");

            html.Append("<div class=\"top\"><h1>Transfer report</h1><div>");
            List<string> heading = new List<string>();
            if (!string.IsNullOrWhiteSpace(Context.Office))
            {
                heading.Add(E(Context.Office));
            }
            if (!string.IsNullOrWhiteSpace(Context.PcName))
            {
                heading.Add("PC " + E(Context.PcName));
            }
            heading.Add(E(GeneratedWords));
            if (!string.IsNullOrWhiteSpace(Context.AppVersion))
            {
                heading.Add("DradeZa " + E(Context.AppVersion));
            }
            html.Append(string.Join(", ", heading)).Append("</div></div>");

            // Nothing has been looked at yet, so there is no progress number to draw.
            if (Devices.Count == 0)
            {
                html.Append("<p class=\"total\">").Append(E(Headline)).Append("</p></div></body></html>");
                return html.ToString();
            }

            if (OnDevices > 0)
            {
                html.Append("<p class=\"total\">").Append(N(InUnified)).Append(" of ").Append(N(OnDevices))
                    .Append("<span>images in Unified</span></p>");
            }
            else
            {
                html.Append("<p class=\"total\">").Append(E(Headline)).Append("</p>");
            }

            // The headline's bar: images in Unified and those waiting. A total of 0 sizes the
            // bar off a floor of 1 so nothing divides by zero.
            html.Append("<div class=\"bar\">");
            Segment(html, "in", InUnified, Math.Max(1, OnDevices));
            Segment(html, "w", Waiting, Math.Max(1, OnDevices));
            html.Append("</div>");

            if (!string.IsNullOrEmpty(Detail))
            {
                html.Append("<p class=\"sum\">").Append(E(Detail)).Append("</p>");
            }

            // Every device gets the same four things: a name, its own count, a bar drawn inside
            // its own count, and a grey sentence with its percentage and notes.
            html.Append("<table>");
            foreach (UnificationDeviceLine line in Devices)
            {
                html.Append("<tr><td class=\"name\">").Append(E(line.Name));
                if (!line.IsWholeHistory)
                {
                    html.Append("<small>").Append(E(line.RangeWords)).Append("</small>");
                }
                html.Append("</td><td class=\"n\">").Append(N(line.InUnified)).Append(" of ").Append(N(line.OnDevice));

                // The device's own size, under its own count.
                if (line.SizeWords.Length > 0)
                {
                    html.Append("<div class=\"gap\">").Append(E(line.SizeWords)).Append("</div>");
                }

                // Every reason the device's list names, under the count they explain and in full.
                foreach (string skipped in line.GapWords)
                {
                    html.Append("<div class=\"gap\">").Append(E(skipped)).Append("</div>");
                }

                // Drawn against the device's own number and nothing else.
                html.Append("</td><td class=\"track\"><div class=\"bar\">");
                int width = Math.Max(1, line.OnDevice);
                Segment(html, "in", line.InUnified, width);
                Segment(html, "w", line.Waiting, width);
                html.Append("</div></td><td><small>").Append(E(line.PercentWords));
                string note = line.NoteWords;
                if (note.Length > 0)
                {
                    html.Append(line.PercentWords.Length > 0 ? ", " + E(Lower(note)) : E(note));
                }

                // What the device's database holds, where that is more than was listed - stated in
                // words beside the bar instead of by subtracting.
                if (line.SourceRows > line.OnDevice)
                {
                    html.Append("<br>").Append(N(line.SourceRows)).Append(" rows in the device's database");
                }
                html.Append("</small></td></tr>");
            }
            html.Append("</table><div class=\"notes\">");
            foreach (string note in Notes)
            {
                html.Append("<p>").Append(E(note)).Append("</p>");
            }
            html.Append("</div></div></body></html>");
            return html.ToString();
        }

        private static void Segment(StringBuilder html, string css, int part, int whole)
        {
            if (part <= 0)
            {
                return;
            }
            double width = Math.Min(100.0, part * 100.0 / whole);
            html.Append("<i class=\"").Append(css).Append("\" style=\"width:")
                .Append(width.ToString("0.###", CultureInfo.InvariantCulture)).Append("%\"></i>");
        }

        private static string E(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }
    }
}
