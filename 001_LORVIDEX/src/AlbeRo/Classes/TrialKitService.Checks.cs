using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The Config > Clinical Trials connection check: the steps it shows, the technical report it
    /// saves, and the subject-ID and site understanding it explains.
    /// </summary>
    public sealed partial class TrialKitService
    {
        /// <summary>The outcome of the connection check: the plain steps plus the technical report.</summary>
        public sealed class TrialKitTestReport
        {
            public List<TrialKitTestStep> Steps { get; } = new List<TrialKitTestStep>();
            public List<TrialKitHostChoice> HostChoices { get; } = new List<TrialKitHostChoice>();
            public string ActingAsSummary { get; set; }
            public string TechnicalReport { get; set; }
            public string SavedReportPath { get; set; }
            public bool AllOk { get { return Steps.Count > 0 && Steps.All(s => s.Ok); } }
            public string FirstFailedStep
            {
                get
                {
                    TrialKitTestStep failed = Steps.FirstOrDefault(s => !s.Ok);
                    return failed == null ? null : failed.Label;
                }
            }
        }

        private static void MarkHealthFailure(TrialKitDiagnosis diagnosis)
        {
            App.LogTelemetry("TrialKitSync health failure", null, new Dictionary<string, string>
            {
                { "fixOwner", diagnosis.Owner.ToString() },
                { "coordinatorMessage", diagnosis.Message ?? string.Empty }
            }, null);
        }

        /// <summary>Closes the report: the technical text, saved beside the journal for support.</summary>
        private static void FinishTestReport(TrialKitTestReport report, StringBuilder tech)
        {
            tech.AppendLine("Result: " + (report.AllOk ? "all checks passed" : "first failed step: " + (report.FirstFailedStep ?? "?")));
            report.TechnicalReport = Scrub(tech.ToString());
            try
            {
                string path = Path.Combine(EdcFolderPath(), "trialkit-check-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, report.TechnicalReport);
                report.SavedReportPath = path;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("TrialKit test report save failed", ex, null, null);
            }
        }

        private static void AddSubjectIdUnderstandingStep(TrialKitTestReport report, StringBuilder tech, string sampleEmrId)
        {
            string ruleText;
            TrialKitSubjectIdRule rule = BuildIdRule(out ruleText);
            tech.AppendLine("Subject ID rule: " + (ruleText ?? "(none: IDs are used as scanned)"));
            if (string.IsNullOrWhiteSpace(sampleEmrId))
                return;
            IList<string> candidates = TrialKitSubjectIdRule.BuildCandidates(rule, sampleEmrId);
            TrialKitSubjectIdParse parse = rule == null ? null : rule.Parse(sampleEmrId);
            report.Steps.Add(new TrialKitTestStep
            {
                Ok = true,
                Label = "Understood subject ID “" + sampleEmrId.Trim() + "”",
                Detail = "looks for " + string.Join(" or ", candidates.Select(c => "“" + c + "”"))
                    + (parse != null && !string.IsNullOrEmpty(parse.SiteNumber) ? " at site " + parse.SiteNumber : string.Empty)
            });
        }

        private Task<JToken> RunActingAsStepAsync(TrialKitTestReport report, StringBuilder tech)
        {
            return CheckActingAsAsync(tech, report);
        }

        private static void AddActingStudyStep(TrialKitTestReport report, StringBuilder tech, JToken actingAs, JToken studies)
        {
            if (studies == null)
                return;
            List<TrialKitStudyEntry> entries = sParser.GetStudyEntries(studies);
            string actingStudy = actingAs == null ? null : sParser.GetDefaultStudyId(actingAs);
            string configured = (App.aTrialKitStudyId ?? string.Empty).Trim();
            string wanted = configured.Length > 0 ? configured : actingStudy;
            if (string.IsNullOrEmpty(wanted))
            {
                tech.AppendLine("Study: none configured and no acting study reported; " + entries.Count + " visible.");
                return;
            }
            TrialKitStudyEntry match = entries.FirstOrDefault(e => string.Equals((e.Id ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase));
            report.Steps.Add(new TrialKitTestStep
            {
                Ok = match != null,
                Label = match != null ? "Found study " + wanted : "Couldn't find study " + wanted,
                Detail = match != null ? (match.Name ?? string.Empty) : "this sign-in sees " + entries.Count + " stud" + (entries.Count == 1 ? "y" : "ies") + ": "
                    + string.Join(", ", entries.Take(8).Select(e => e.Id + (string.IsNullOrEmpty(e.Name) ? string.Empty : " (" + e.Name + ")")))
                    + ". Fix the study number above."
            });
            tech.AppendLine("Study " + wanted + (match != null ? ": visible." : ": NOT among the visible studies."));
        }

        private static void AddSiteMatchStep(TrialKitTestReport report, StringBuilder tech, List<TrialKitSiteRecord> sites, string sampleEmrId)
        {
            string ruleText;
            TrialKitSubjectIdRule rule = BuildIdRule(out ruleText);
            TrialKitSubjectIdParse parse = rule == null || string.IsNullOrWhiteSpace(sampleEmrId) ? null : rule.Parse(sampleEmrId);
            string wanted = parse != null && !string.IsNullOrEmpty(parse.SiteNumber) ? parse.SiteNumber : (App.aTrialKitSiteId ?? string.Empty).Trim();
            if (wanted.Length == 0)
                return;
            TrialKitSiteRecord site = TrialKitSiteDirectory.FindByNumberOrKey(sites, wanted);
            report.Steps.Add(new TrialKitTestStep
            {
                Ok = site != null,
                Label = site != null ? "Found site " + wanted : "Couldn't find site " + wanted,
                Detail = site != null ? DescribeSite(site) : "the study lists " + string.Join(", ", sites.Take(10).Select(DescribeSite)) + ". Fix the site number above."
            });
            tech.AppendLine("Site " + wanted + (site != null ? " -> " + DescribeSite(site) : ": not in the site list."));
        }

        /// <summary>The forms to check: the default form plus every device rule's form.</summary>
        private static List<TrialKitFormCheck> BuildFormChecks()
        {
            List<TrialKitFormCheck> checks = new List<TrialKitFormCheck>();
            Action<string, string> add = (form, field) =>
            {
                if (string.IsNullOrWhiteSpace(form) || checks.Any(c => c.FormId == form.Trim()))
                    return;
                checks.Add(new TrialKitFormCheck { FormId = form.Trim(), FieldId = (field ?? string.Empty).Trim(), Label = "Opened form " + form.Trim() });
            };
            add(App.aTrialKitFormId, App.aTrialKitFieldId);
            foreach (TrialKitDeviceRoute route in TrialKitDeviceRouting.Parse(App.aTrialKitDeviceRoutes))
                add(route.FormId, route.FieldId);
            return checks;
        }

        private Task TryAddNameReadbackAsync(TrialKitTestReport report, StringBuilder tech, TrialKitFormCheck check, JToken records)
        {
            return ConfirmFormByNameAsync(records, check, tech, report);
        }
    }

    public sealed class TrialKitTestStep
    {
        public bool Ok { get; set; }
        public string Label { get; set; }
        public string Detail { get; set; }
    }

    internal sealed class TrialKitFormCheck
    {
        public string FormId { get; set; }
        public string FieldId { get; set; }
        public string Label { get; set; }
    }

    /// <summary>How one scanned ID was looked up: what was tried where, and what matched.</summary>
    internal sealed class TrialKitSubjectResolution
    {
        public string RawId { get; set; }
        public string TranslatedId { get; set; }
        public string SubjectKey { get; set; }
        public string MatchedId { get; set; }
        public string SiteKeyUsed { get; set; }
        public string SiteNameUsed { get; set; }
        public List<string> TriedIds { get; } = new List<string>();
        public List<string> TriedSites { get; } = new List<string>();
        public bool Found { get { return !string.IsNullOrWhiteSpace(SubjectKey); } }

        public string DescribeTriedIds()
        {
            List<string> ids = TriedIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return ids.Count == 0 ? "'" + (RawId ?? "?") + "'" : string.Join(" and ", ids.Select(i => "'" + i + "'"));
        }
    }

    internal sealed class CachedSubject
    {
        public string SubjectKey { get; set; }
        public string MatchedId { get; set; }
        public string SiteKey { get; set; }
        public string SiteName { get; set; }
        public DateTime WhenUtc { get; set; }
    }

    internal sealed class CachedVisitSchedule
    {
        public List<TrialKitScheduledForm> Rows { get; set; }
        public DateTime WhenUtc { get; set; }
    }

    internal sealed class TrialKitVisitPeekReadResult
    {
        public bool SubjectFound { get; set; }
        public List<TrialKitScheduledForm> Rows { get; set; }
    }

    internal sealed class TrialKitSubjectIdParse
    {
        public string TranslatedId { get; set; }
        public string SiteNumber { get; set; }
    }

    /// <summary>
    /// How a scanned ID becomes the TrialKit subject ID, learned from one pair of examples
    /// ("1234" scanned is "101-1234" in TrialKit): the scanned ID inside the TrialKit one gives a
    /// prefix and suffix; the TrialKit ID's first dash-separated part is the site number.
    /// </summary>
    internal sealed class TrialKitSubjectIdRule
    {
        private string mPrefix;
        private string mSuffix;
        private string mScannedExample;
        private string mTrialKitExample;

        public static string Normalize(string rawId)
        {
            return string.Concat((rawId ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));
        }

        public static TrialKitSubjectIdRule FromExamples(string scannedExample, string trialKitExample)
        {
            string scanned = Normalize(scannedExample);
            string trialKit = Normalize(trialKitExample);
            if (scanned.Length == 0 || trialKit.Length == 0 || string.Equals(scanned, trialKit, StringComparison.OrdinalIgnoreCase))
                return null;
            int at = trialKit.IndexOf(scanned, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                return null;
            return new TrialKitSubjectIdRule
            {
                mPrefix = trialKit.Substring(0, at),
                mSuffix = trialKit.Substring(at + scanned.Length),
                mScannedExample = scanned,
                mTrialKitExample = trialKit
            };
        }

        public string Describe()
        {
            return "scanned “" + mScannedExample + "” is “" + mTrialKitExample + "” in TrialKit";
        }

        public TrialKitSubjectIdParse Parse(string rawId)
        {
            string id = Normalize(rawId);
            if (id.Length == 0)
                return null;
            string translated = id.StartsWith(mPrefix, StringComparison.OrdinalIgnoreCase) && id.EndsWith(mSuffix, StringComparison.OrdinalIgnoreCase)
                && id.Length > mPrefix.Length + mSuffix.Length
                ? id
                : mPrefix + id + mSuffix;
            int dash = translated.IndexOf('-');
            string site = dash > 0 ? translated.Substring(0, dash) : null;
            return new TrialKitSubjectIdParse
            {
                TranslatedId = translated,
                SiteNumber = site != null && site.Any(char.IsDigit) ? site : null
            };
        }

        /// <summary>The IDs to look for, best first: the translated ID, then the ID as scanned.</summary>
        public static IList<string> BuildCandidates(TrialKitSubjectIdRule rule, string rawId)
        {
            List<string> candidates = new List<string>();
            TrialKitSubjectIdParse parse = rule == null ? null : rule.Parse(rawId);
            if (parse != null && !string.IsNullOrEmpty(parse.TranslatedId))
                candidates.Add(parse.TranslatedId);
            string normalized = Normalize(rawId);
            if (normalized.Length > 0 && !candidates.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                candidates.Add(normalized);
            return candidates;
        }
    }

    /// <summary>The study's site list as kept in the setting (JSON), looked up by number or key.</summary>
    internal static class TrialKitSiteDirectory
    {
        public static List<TrialKitSiteRecord> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<TrialKitSiteRecord>();
            try
            {
                return JsonConvert.DeserializeObject<List<TrialKitSiteRecord>>(json) ?? new List<TrialKitSiteRecord>();
            }
            catch (JsonException)
            {
                return new List<TrialKitSiteRecord>();
            }
        }

        public static TrialKitSiteRecord FindByNumberOrKey(List<TrialKitSiteRecord> sites, string numberOrKey)
        {
            if (sites == null || string.IsNullOrWhiteSpace(numberOrKey))
                return null;
            string wanted = numberOrKey.Trim();
            return sites.FirstOrDefault(s => string.Equals((s.SiteNumber ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                ?? sites.FirstOrDefault(s => string.Equals((s.SiteKey ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>A host the signed-in account can act through.</summary>
    public sealed class TrialKitHostChoice
    {
        public string HostId { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Name) ? HostId : HostId + " (" + Name + ")";
        }
    }

    internal sealed class TrialKitActingAsInfo
    {
        public string HostId { get; set; }
        public string HostName { get; set; }
        public string StudyId { get; set; }
        public List<TrialKitHostChoice> HostChoices { get; } = new List<TrialKitHostChoice>();

        public string Describe()
        {
            if (HostId == null && StudyId == null)
                return "(the sign-in reported no current host or study)";
            return "host " + (HostId ?? "?") + (string.IsNullOrEmpty(HostName) ? string.Empty : " (" + HostName + ")")
                + ", study " + (StudyId ?? "?");
        }
    }

    /// <summary>Reads the toc/10 answer (the sign-in's current defaults) into host, study and host choices.</summary>
    internal static class TrialKitActingAs
    {
        public static TrialKitActingAsInfo FromLeaves(List<TrialKitPayloadLeaf> leaves)
        {
            TrialKitActingAsInfo info = new TrialKitActingAsInfo();
            if (leaves == null)
                return info;
            foreach (TrialKitPayloadLeaf leaf in leaves)
            {
                string name = (leaf.Name ?? string.Empty).ToLowerInvariant();
                string value = (leaf.Value ?? string.Empty).Trim();
                if (value.Length == 0)
                    continue;
                if (leaf.ArrayGroup != null && (name == "host_id" || name == "hostid"))
                {
                    if (!info.HostChoices.Any(h => SameId(h.HostId, value)))
                        info.HostChoices.Add(new TrialKitHostChoice { HostId = value });
                    continue;
                }
                if (leaf.ArrayGroup != null && (name == "host_name" || name == "hostname") && info.HostChoices.Count > 0 && info.HostChoices[info.HostChoices.Count - 1].Name == null)
                {
                    info.HostChoices[info.HostChoices.Count - 1].Name = value;
                    continue;
                }
                if (leaf.ArrayGroup == null && info.HostId == null && (name == "curr_host_id" || name == "host_id" || name == "hostid"))
                    info.HostId = value;
                else if (leaf.ArrayGroup == null && info.HostName == null && (name == "curr_host_name" || name == "host_name"))
                    info.HostName = value;
                else if (leaf.ArrayGroup == null && info.StudyId == null && (name == "curr_study_id" || name == "study_id" || name == "studyid"))
                    info.StudyId = value;
            }
            return info;
        }

        public static bool SameId(string left, string right)
        {
            return string.Equals((left ?? string.Empty).Trim().TrimStart('0'), (right ?? string.Empty).Trim().TrimStart('0'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
