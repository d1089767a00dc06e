/*
 * Flattens a NodeHealth, and optionally the office view, into string properties and numeric
 * metrics for a telemetry event named "NodeHealth". Properties gives one Level and one Answer
 * entry per check, keyed by the check's Key, plus a comma-joined list of issue codes. Metrics
 * copies raw fact numbers but leaves out unknown ones. ChangeKey is built from Properties, so the
 * key and the sent event always agree.
 */
using System.Collections.Generic;

namespace LORVIDEX.Core.Health
{
    /// What this PC's health looks like as telemetry properties and metrics.
    public static class NodeHealthTelemetry
    {
        public const string EventName = "NodeHealth";

        public static Dictionary<string, string> Properties(NodeHealth health, SiteHealthView site)
        {
            var p = new Dictionary<string, string>
            {
                { "schema", "node-health-v1" },
                { "level", NodeHealth.LevelWord(health.Level) },
                { "presenceNodeId", health.NodeId ?? "" },
                { "agentVersion", health.AgentVersion ?? "" },
            };

            var issues = new List<string>();
            foreach (var check in health.Checks)
            {
                // Keys are the check key plus a suffix, so the rules' checks yield keys such as
                // "runningLevel" and "stuckAnswer".
                p[check.Key + "Level"] = NodeHealth.LevelWord(check.Level);
                p[check.Key + "Answer"] = check.Answer ?? "";
                foreach (var issue in check.Issues) issues.Add(issue.Code);
            }
            // Codes follow check order and repeats are kept. For example, two unreadable
            // connectors give "connector_stuck" twice.
            p["issues"] = string.Join(",", issues);

            if (site != null)
            {
                p["officeLevel"] = NodeHealth.LevelWord(site.Level);
                p["otherPcsKnown"] = site.OtherPcsKnown ? "true" : "false";
                var notRunning = new List<string>();
                foreach (var pc in site.Pcs)
                    if (!pc.IsThisPc && pc.Level != HealthLevel.Working) notRunning.Add(pc.Name);
                p["otherPcsNotRunning"] = string.Join(",", notRunning);
            }
            return p;
        }

        public static Dictionary<string, double> Metrics(NodeHealthFacts facts, SiteHealthView site)
        {
            var m = new Dictionary<string, double>();
            Add(m, "liveSavedToday", facts.LiveSavedToday);
            Add(m, "liveTypicalSeconds", facts.LiveTypicalSeconds);
            Add(m, "liveSlowestSeconds", facts.LiveSlowestSeconds);
            Add(m, "unsavedCount", facts.UnsavedCount);
            Add(m, "unsavedOldestHours", facts.UnsavedOldestHours);
            Add(m, "uploadingCount", facts.UploadingCount);
            Add(m, "retryingCount", facts.RetryingCount);
            Add(m, "stuckFiles", facts.StuckFiles);
            Add(m, "failedSavesToday", facts.FailedSavesToday);
            Add(m, "historyWaiting", facts.HistoryWaiting);
            Add(m, "queueWaiting", facts.QueueWaiting);
            Add(m, "historySavedLastHour", facts.HistorySavedLastHour);
            if (site != null && site.OtherPcsKnown)
            {
                var running = 0;
                // This PC counts as running unless it needs a person, while other PCs count only
                // when Working. Both PC metrics are sent only once other PCs are known.
                foreach (var pc in site.Pcs) if (pc.Level == HealthLevel.Working || (pc.IsThisPc && pc.Level != HealthLevel.NeedsPerson)) running++;
                m["pcs"] = site.Pcs.Count;
                m["pcsRunning"] = running;
            }
            return m;
        }

        /// What has to change before another note is worth sending. The office
        /// level and the other PCs not running are in it, so a second PC going
        /// stale is not silent either.
        public static string ChangeKey(NodeHealth health, SiteHealthView site)
        {
            var p = Properties(health, site);
            // Only the level, the issue codes, the office level and the other PCs not running go
            // into the key. Answer or detail wording changes alone do not make it differ.
            return p["level"] + "|" + p["issues"] + "|" + (site == null
                ? "" : NodeHealth.LevelWord(site.Level) + "|" + p["otherPcsNotRunning"]);
        }

        static void Add(Dictionary<string, double> metrics, string key, long value)
        {
            // Negative (unknown) values are left out instead of being sent as -1.
            if (value >= 0) metrics[key] = value;
        }
    }
}
