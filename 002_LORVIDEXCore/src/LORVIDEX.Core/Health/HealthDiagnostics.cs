/*
 * Gathers a node's health figures and carries them as a JSON document. Three locked counters keep
 * running figures: per-local-day counts of successful and failed saves with save timings, and a
 * rolling hour of cumulative totals. The two tallies copy their figures into NodeHealthFacts
 * through Fill, and the hour window reports through Read. HealthWords turns counts, durations and
 * instants into short en-US phrases. NodeHealth holds HealthChecks, each with a level, text, facts
 * and HealthIssues, plus connector lines and network details, and round-trips them through ToJson
 * and TryParse under the node-health-v1 schema string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Health
{
    /// <summary>Successful SDB to accepted upload completions in this node's local day.</summary>
    public sealed class LiveSaveTally
    {
        /// <summary>
        /// Cap on kept timings. Once it is exceeded the oldest are dropped, so the typical value
        /// covers at most the latest 512 timed saves of the day.
        /// </summary>
        public const int MaxTimings = 512;

        private readonly object mLock = new object();
        /// <summary>
        /// Rounded seconds for each timed save, oldest first.
        /// </summary>
        private readonly Queue<int> mSeconds = new Queue<int>();
        /// <summary>
        /// Local date the figures belong to. MinValue makes the first Note or Fill roll over and
        /// start fresh.
        /// </summary>
        private DateTime mDay = DateTime.MinValue;
        private int mCount;
        /// <summary>
        /// Largest timing noted today in seconds, -1 until one is noted.
        /// </summary>
        private int mSlowest = -1;
        private long mLastUtcTicks;

        /// <summary>
        /// Counts one save for the local date of localNow and stamps it as the latest. A negative
        /// fileToSavedMs still counts the save but adds no timing. Example: 2400 ms rounds to 2 s
        /// and is queued.
        /// </summary>
        public void Note(DateTime localNow, long utcTicks, double fileToSavedMs)
        {
            lock (mLock)
            {
                // This must come first, so a save after local midnight starts a new day's figures
                // instead of adding to yesterday's.
                Roll(localNow.Date);
                mCount++;
                mLastUtcTicks = utcTicks;
                if (fileToSavedMs >= 0)
                {
                    // Math.Min caps huge values at int.MaxValue before the cast, so the int cannot
                    // overflow.
                    int seconds = (int)Math.Min(int.MaxValue, Math.Round(fileToSavedMs / 1000d));
                    mSeconds.Enqueue(seconds);
                    while (mSeconds.Count > MaxTimings)
                        mSeconds.Dequeue();
                    // The slowest value is not lowered when old timings are trimmed, so it
                    // reflects the whole day and not just the kept 512.
                    if (seconds > mSlowest)
                        mSlowest = seconds;
                }
            }
        }

        /// <summary>
        /// Copies today's figures into facts. A null facts does nothing.
        /// </summary>
        public void Fill(DateTime localNow, NodeHealthFacts facts)
        {
            if (facts == null)
                return;
            lock (mLock)
            {
                // Rolling on read means a past day's figures read as zero and -1 rather than stale
                // values.
                Roll(localNow.Date);
                facts.LiveSavedToday = mCount;
                facts.LastLiveSavedUtcTicks = mLastUtcTicks;
                facts.LiveSlowestSeconds = mSlowest;
                if (mSeconds.Count == 0)
                {
                    // -1 marks that no timing exists yet today.
                    facts.LiveTypicalSeconds = -1;
                    return;
                }
                var ordered = new List<int>(mSeconds);
                ordered.Sort();
                // Nearest-rank median: the index is ceil(count/2) minus 1. With 5 timings
                // (250+99)/100=3 picks index 2, the middle. With 4 it picks index 1, the lower
                // middle. With 1 it picks index 0.
                facts.LiveTypicalSeconds = ordered[(ordered.Count * 50 + 99) / 100 - 1];
            }
        }

        /// <summary>
        /// Resets every figure when the date differs from the stored one. Both Note and Fill call
        /// it inside the lock.
        /// </summary>
        private void Roll(DateTime day)
        {
            if (day != mDay)
            {
                mDay = day;
                mCount = 0;
                mSlowest = -1;
                mLastUtcTicks = 0;
                mSeconds.Clear();
            }
        }
    }

    /// <summary>Failed saves in this node's local day.</summary>
    public sealed class FailedSaveTally
    {
        private readonly object mLock = new object();
        private DateTime mDay = DateTime.MinValue;
        private int mCount;
        private string mLastReason = "";

        public void Note(DateTime localNow, string reason)
        {
            lock (mLock)
            {
                Roll(localNow.Date);
                mCount++;
                // A null reason is kept as an empty string, so LastFailReason is never null.
                mLastReason = reason ?? "";
            }
        }

        /// <summary>
        /// Copies today's failure count and latest reason into facts after rolling to the current
        /// local date. A null facts does nothing.
        /// </summary>
        public void Fill(DateTime localNow, NodeHealthFacts facts)
        {
            if (facts == null)
                return;
            lock (mLock)
            {
                Roll(localNow.Date);
                facts.FailedSavesToday = mCount;
                facts.LastFailReason = mLastReason;
            }
        }

        /// <summary>
        /// Clears the count and reason when the local date changes.
        /// </summary>
        private void Roll(DateTime day)
        {
            if (day != mDay)
            {
                mDay = day;
                mCount = 0;
                mLastReason = "";
            }
        }
    }

    /// <summary>Rolling one-hour throughput.</summary>
    public sealed class HourWindow
    {
        private readonly object mLock = new object();
        /// <summary>
        /// Pairs of (UTC ticks, cumulative total) in time order. The first entry is the baseline
        /// that Read subtracts from.
        /// </summary>
        private readonly List<KeyValuePair<long, long>> mSamples = new List<KeyValuePair<long, long>>();

        /// <summary>
        /// Records a cumulative total seen at utcTicks. Samples end up roughly a minute apart and
        /// reach back just past one hour.
        /// </summary>
        public void Note(long utcTicks, long total)
        {
            lock (mLock)
            {
                // A total lower than the last one means the counter restarted. Older samples then
                // no longer share a baseline, so they are dropped.
                if (mSamples.Count > 0 && total < mSamples[mSamples.Count - 1].Value)
                    mSamples.Clear();
                // 600,000,000 ticks is one minute. If the new time is within a minute of the
                // second-to-last sample, the last sample is replaced instead of a new one being
                // added, so bursts of calls do not grow the list.
                if (mSamples.Count > 1 && utcTicks - mSamples[mSamples.Count - 2].Key < 600000000L)
                    mSamples[mSamples.Count - 1] = new KeyValuePair<long, long>(utcTicks, total);
                else
                    mSamples.Add(new KeyValuePair<long, long>(utcTicks, total));

                // 36,000,000,000 ticks is one hour.
                long cutoff = utcTicks - 36000000000L;
                // Drops the oldest sample while the next one is also at or before the cutoff. This
                // leaves the last sample before the hour mark as the baseline, and the loop never
                // trims below two samples.
                while (mSamples.Count > 2 && mSamples[1].Key <= cutoff)
                    mSamples.RemoveAt(0);
            }
        }

        /// <summary>
        /// Reports growth over the window. added is the last total minus the first, clamped to
        /// 0..int.MaxValue. observedMinutes is the whole minutes from the first sample to utcTicks,
        /// capped at 60. No samples gives added -1 and 0 minutes. Example: samples at 10:00 with
        /// 100 and 10:30 with 160, read at 10:30, give 60 added over 30 minutes.
        /// </summary>
        public void Read(long utcTicks, out int added, out int observedMinutes)
        {
            lock (mLock)
            {
                if (mSamples.Count == 0)
                {
                    added = -1;
                    observedMinutes = 0;
                    return;
                }
                long span = Math.Max(0, utcTicks - mSamples[0].Key);
                observedMinutes = (int)Math.Min(60, span / 600000000L);
                added = (int)Math.Min(int.MaxValue, Math.Max(0, mSamples[mSamples.Count - 1].Value - mSamples[0].Value));
            }
        }
    }

    public static class HealthWords
    {
        private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Whole number with en-US thousands separators, e.g. 12345 becomes 12,345.
        /// </summary>
        public static string N(long value)
        {
            return value.ToString("N0", Us);
        }

        /// <summary>
        /// Picks the unit by size. Under 90 s it shows seconds, never below 1 s, with negatives
        /// treated as 0. Under 90 min it shows minutes, under 48 h it shows hours plus leftover
        /// minutes, and beyond that rounded days. Example: 5400 s is 90 min, which gives 1 h 30
        /// min, and 7200 s gives 2 h.
        /// </summary>
        public static string Duration(double seconds)
        {
            if (seconds < 0)
                seconds = 0;
            if (seconds < 90)
                return Math.Max(1L, (long)Math.Round(seconds)).ToString(Us) + " s";
            long minutes = (long)Math.Round(seconds / 60d);
            if (minutes < 90)
                return minutes.ToString(Us) + " min";
            long hours = minutes / 60;
            long rest = minutes % 60;
            if (hours < 48)
                return rest == 0 ? hours.ToString(Us) + " h" : hours.ToString(Us) + " h " + rest.ToString(Us) + " min";
            long days = (long)Math.Round(hours / 24d);
            return days.ToString(Us) + " days";
        }

        /// <summary>
        /// Formats an instant as a local clock time followed by today, yesterday or tomorrow
        /// relative to now, and otherwise prefixes the weekday and month-day. Both ticks are
        /// shifted by the same offset with Unspecified kind, so no system time zone conversion
        /// takes part. Example: 15:05 local on the current day gives 3:05 PM today.
        /// </summary>
        public static string Moment(long utcTicks, long nowUtcTicks, TimeSpan localOffset)
        {
            DateTime local = new DateTime(utcTicks, DateTimeKind.Unspecified) + localOffset;
            DateTime today = (new DateTime(nowUtcTicks, DateTimeKind.Unspecified) + localOffset).Date;
            string clock = local.ToString("h:mm tt", Us);
            if (local.Date == today)
                return clock + " today";
            if (local.Date == today.AddDays(-1))
                return clock + " yesterday";
            if (local.Date == today.AddDays(1))
                return clock + " tomorrow";
            return local.ToString("ddd MM-dd ", Us) + clock;
        }

        /// <summary>
        /// Works like Moment but for a finish time. Today gives only the clock, tomorrow adds the
        /// word tomorrow, and any other day gives weekday and month-day without a clock.
        /// </summary>
        public static string FinishClock(long finishUtcTicks, long nowUtcTicks, TimeSpan localOffset)
        {
            DateTime finish = new DateTime(finishUtcTicks, DateTimeKind.Unspecified) + localOffset;
            DateTime today = (new DateTime(nowUtcTicks, DateTimeKind.Unspecified) + localOffset).Date;
            if (finish.Date == today)
                return finish.ToString("h:mm tt", Us);
            if (finish.Date == today.AddDays(1))
                return finish.ToString("h:mm tt", Us) + " tomorrow";
            return finish.ToString("ddd MM-dd", Us);
        }

        /// <summary>
        /// Writes the count with separators plus the singular word only when the count is exactly
        /// 1, so 0 and 1,200 take the plural.
        /// </summary>
        public static string Plural(long count, string singular, string plural)
        {
            return N(count) + " " + (count == 1 ? singular : plural);
        }
    }

    public sealed class HealthIssue
    {
        public const string Warning = "warning";
        public const string Info = "info";

        /// <summary>
        /// Nulls become empty strings and a null severity becomes Info. Any other severity string
        /// is kept as given.
        /// </summary>
        public HealthIssue(string code, string severity, string summary, string fix)
        {
            Code = code ?? "";
            Severity = severity ?? Info;
            Summary = summary ?? "";
            Fix = fix ?? "";
        }

        public string Code { get; }
        public string Severity { get; }
        public string Summary { get; }
        public string Fix { get; }
    }

    public static class HealthCheckKeys
    {
        public const string Running = "running";
        public const string NewImages = "new";
        public const string Stuck = "stuck";
        public const string Older = "older";

        /// <summary>
        /// The four check keys, in a fixed order.
        /// </summary>
        public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[] { Running, NewImages, Stuck, Older });
    }

    public sealed class HealthCheck
    {
        public HealthCheck(string key, string question)
        {
            Key = key;
            Question = question;
            Level = HealthLevel.Unknown;
            Answer = "";
            Detail = "";
            Do = "";
            Facts = new List<string>();
            Issues = new List<HealthIssue>();
        }

        public string Key { get; }
        public string Question { get; }
        public HealthLevel Level { get; set; }
        public string Answer { get; set; }
        public string Detail { get; set; }
        public string Do { get; set; }
        public List<string> Facts { get; }
        public List<HealthIssue> Issues { get; }

        /// <summary>
        /// Only ever raises the level, comparing the enum's numeric values. Several findings can
        /// therefore be applied in any order and the highest one stays.
        /// </summary>
        internal void Raise(HealthLevel level)
        {
            if (level > Level)
                Level = level;
        }
    }

    public sealed class ConnectorLine
    {
        public string Label = "";
        public string State = "";
        public string Note = "";
        /// <summary>
        /// -1 is also what TryParse uses when left is absent.
        /// </summary>
        public long Left = -1;
    }

    public sealed class NodeHealth
    {
        public const string Schema = "node-health-v1";

        public string NodeId = "";
        public string MachineName = "";
        public string AppVersion = "";
        public string AgentVersion = "";
        public long AsOfUtcTicks;
        public HealthLevel Level;
        public List<HealthCheck> Checks = new List<HealthCheck>();
        public List<ConnectorLine> Connectors = new List<ConnectorLine>();
        public List<string> Ipv4 = new List<string>();
        public string DicomAeTitle = "";
        public int DicomPort;

        /// <summary>
        /// Ordinal, case-sensitive lookup that returns the first check with the key, or null.
        /// </summary>
        public HealthCheck Check(string key)
        {
            for (int i = 0; i < Checks.Count; i++)
                if (string.Equals(Checks[i].Key, key, StringComparison.Ordinal))
                    return Checks[i];
            return null;
        }

        /// <summary>
        /// Flattens every check's issues with all warnings first, then everything else. Inside each
        /// group the order follows the checks and their issue lists. Any severity other than
        /// exactly warning counts as info.
        /// </summary>
        public List<HealthIssue> AllIssues()
        {
            var warnings = new List<HealthIssue>();
            var infos = new List<HealthIssue>();
            foreach (HealthCheck check in Checks)
                foreach (HealthIssue issue in check.Issues)
                    (string.Equals(issue.Severity, HealthIssue.Warning, StringComparison.Ordinal) ? warnings : infos).Add(issue);
            warnings.AddRange(infos);
            return warnings;
        }

        /// <summary>
        /// Maps a level to the word used in JSON. Any value other than the three named levels
        /// becomes unknown.
        /// </summary>
        public static string LevelWord(HealthLevel level)
        {
            switch (level)
            {
                case HealthLevel.Working:
                    return "working";
                case HealthLevel.Slower:
                    return "slower";
                case HealthLevel.NeedsPerson:
                    return "needs_person";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Reverse of LevelWord. Input is trimmed but matched case-sensitively, and null or
        /// unrecognized words give Unknown.
        /// </summary>
        public static HealthLevel ParseLevel(string word)
        {
            switch ((word ?? "").Trim())
            {
                case "working":
                    return HealthLevel.Working;
                case "slower":
                    return HealthLevel.Slower;
                case "needs_person":
                    return HealthLevel.NeedsPerson;
                default:
                    return HealthLevel.Unknown;
            }
        }

        /// <summary>
        /// Builds compact JSON with the schema tag first. asOfUtc uses the round-trip O format, or
        /// an empty string when ticks are not positive. An empty fix is written as JSON null.
        /// </summary>
        public string ToJson()
        {
            var root = new JObject();
            root["schema"] = Schema;
            root["nodeId"] = NodeId ?? "";
            root["machineName"] = MachineName ?? "";
            root["appVersion"] = AppVersion ?? "";
            root["agentVersion"] = AgentVersion ?? "";
            root["asOfUtc"] = AsOfUtcTicks > 0 ? new DateTime(AsOfUtcTicks, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture) : "";
            root["level"] = LevelWord(Level);
            var checks = new JArray();
            foreach (HealthCheck check in Checks)
            {
                var issues = new JArray();
                foreach (HealthIssue issue in check.Issues)
                    issues.Add(new JObject
                    {
                        ["code"] = issue.Code,
                        ["severity"] = issue.Severity,
                        ["summary"] = issue.Summary,
                        ["fix"] = string.IsNullOrEmpty(issue.Fix) ? JValue.CreateNull() : new JValue(issue.Fix)
                    });
                checks.Add(new JObject
                {
                    ["key"] = check.Key,
                    ["question"] = check.Question,
                    ["level"] = LevelWord(check.Level),
                    ["answer"] = check.Answer,
                    ["detail"] = check.Detail,
                    ["do"] = check.Do ?? "",
                    ["facts"] = new JArray(check.Facts.ToArray()),
                    ["issues"] = issues
                });
            }
            root["checks"] = checks;
            var pipe = new JArray();
            foreach (ConnectorLine item in Connectors)
                pipe.Add(new JObject
                {
                    ["label"] = item.Label,
                    ["state"] = item.State,
                    ["note"] = item.Note,
                    ["left"] = item.Left
                });
            root["connectors"] = pipe;
            root["network"] = new JObject
            {
                ["ipv4"] = new JArray(Ipv4.ToArray()),
                ["dicomAeTitle"] = DicomAeTitle ?? "",
                ["dicomPort"] = DicomPort
            };
            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Rebuilds a NodeHealth from ToJson output. It fails when the text is blank, is not a JSON
        /// object, or lacks the exact schema value. Missing arrays and fields fall back to empty
        /// strings, empty lists, 0 or -1. Any exception while reading, such as a field of the wrong
        /// shape, yields false with health left null.
        /// </summary>
        public static bool TryParse(string json, out NodeHealth health)
        {
            health = null;
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                var root = JObject.Parse(json);
                if (!string.Equals((string)root["schema"], Schema, StringComparison.Ordinal))
                    return false;
                var parsed = new NodeHealth
                {
                    NodeId = (string)root["nodeId"] ?? "",
                    MachineName = (string)root["machineName"] ?? "",
                    AppVersion = (string)root["appVersion"] ?? "",
                    AgentVersion = (string)root["agentVersion"] ?? "",
                    Level = ParseLevel((string)root["level"])
                };
                DateTime asOf;
                // An empty or missing asOfUtc fails to parse and leaves ticks at 0, matching how
                // ToJson writes 0. The style flags read the value as UTC and keep it in UTC.
                if (DateTime.TryParse((string)root["asOfUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out asOf))
                    parsed.AsOfUtcTicks = asOf.Ticks;
                foreach (JToken token in root["checks"] as JArray ?? new JArray())
                {
                    var check = new HealthCheck((string)token["key"] ?? "", (string)token["question"] ?? "")
                    {
                        Level = ParseLevel((string)token["level"]),
                        Answer = (string)token["answer"] ?? "",
                        Detail = (string)token["detail"] ?? "",
                        Do = (string)token["do"] ?? ""
                    };
                    foreach (JToken fact in token["facts"] as JArray ?? new JArray())
                        check.Facts.Add((string)fact ?? "");
                    foreach (JToken issue in token["issues"] as JArray ?? new JArray())
                        check.Issues.Add(new HealthIssue((string)issue["code"], (string)issue["severity"], (string)issue["summary"], (string)issue["fix"]));
                    parsed.Checks.Add(check);
                }
                foreach (JToken token in root["connectors"] as JArray ?? new JArray())
                    parsed.Connectors.Add(new ConnectorLine
                    {
                        Label = (string)token["label"] ?? "",
                        State = (string)token["state"] ?? "",
                        Note = (string)token["note"] ?? "",
                        Left = (long?)token["left"] ?? -1
                    });
                JToken network = root["network"];
                // Without a network object the address list stays empty and the DICOM fields keep
                // their defaults.
                if (network != null)
                {
                    foreach (JToken ip in network["ipv4"] as JArray ?? new JArray())
                        parsed.Ipv4.Add((string)ip ?? "");
                    parsed.DicomAeTitle = (string)network["dicomAeTitle"] ?? "";
                    parsed.DicomPort = (int?)network["dicomPort"] ?? 0;
                }
                health = parsed;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
