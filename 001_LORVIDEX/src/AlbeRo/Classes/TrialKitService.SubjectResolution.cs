/*
 * Resolves a raw patient identifier to a TrialKit subject key by trying candidate ID forms against
 * the subject lists of one or more sites, and keeps a shared memo of recent matches keyed on the
 * normalized, upper-cased ID. ResolveSubjectAsync checks that memo under sLookupMemoLock and calls
 * ResolveSubjectLiveAsync only on a miss or an expired entry. The live path signs in, builds
 * candidate IDs and sites, and writes the memo back when it finds a match. The file also re-saves
 * delivered records once per distinct transaction ID, finds the visit interval that schedules a
 * form, and runs an optional acting-as check that feeds a test report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using LORVIDEX.Core;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes {
    public sealed partial class TrialKitService {
        /// <summary>
        /// Re-saves each delivery whose TransId is non-blank and not yet seen in this batch,
        /// awaiting each call in turn rather than running them concurrently. IDs are compared
        /// case-insensitively, so "ab1" and "AB1" give one resave, using the fields of whichever
        /// delivery comes first.
        /// </summary>
        private async Task ResaveDeliveredRecordsAsync(List<TrialKitRecordDelivery> deliveries)
        {
            // An empty list returns before the stopwatch starts, so nothing is added to mResaveMs.
            if (deliveries.Count == 0)
            {
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            HashSet<string> seenTransIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrialKitRecordDelivery trialKitRecordDelivery in deliveries)
            {
                // HashSet.Add returns false for a repeat, so this one call both records a new ID
                // and skips any duplicate.
                if (string.IsNullOrWhiteSpace(trialKitRecordDelivery.TransId) || !seenTransIds.Add(trialKitRecordDelivery.TransId))
                {
                    continue;
                }
                await TryResaveRecordAsync(trialKitRecordDelivery.SubjectId, trialKitRecordDelivery.FormId, trialKitRecordDelivery.FieldId, trialKitRecordDelivery.TransId, trialKitRecordDelivery.FallbackRecordDate);
            }
            stopwatch.Stop();
            // The total accumulates across calls and is not reset here.
            mResaveMs += stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Returns the interval ID of the visit that schedules formId. It returns null when no
        /// visit is found or when the visits request is refused with 401 or 403. An ambiguous pick
        /// becomes a TrialKitApiException whose message comes from the failure classifier, so the
        /// caller gets a classified refusal instead of one of several open intervals.
        /// </summary>
        private async Task<string> FindIntervalForFormAsync(string subjectId, string formId)
        {
            JToken visits;
            try
            {
                visits = await HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectVisitsPath(subjectId), null);
            }
            catch (TrialKitApiException ex)
            {
                if (ex.Facts != null)
                {
                    // A missing status becomes 0, which is not 401 or 403 and so falls through to
                    // the rethrow.
                    int statusCode = ex.Facts.HttpStatus.GetValueOrDefault();
                    if (statusCode == 401 || statusCode == 403)
                    {
                        return null;
                    }
                }
                // The bare throw keeps the original stack trace, so every failure other than
                // 401/403 reaches the caller unchanged.
                throw;
            }
            TrialKitVisitPick trialKitVisitPick = TrialKitSchedule.PickIntervalForForm(ExtractScheduledForms(visits), formId);
            if (trialKitVisitPick.Ambiguous)
            {
                // When the pick gives no RefusalReason, the refusal is recorded as
                // "visit-several-open".
                TrialKitCallFacts facts = new TrialKitCallFacts
                {
                    Phase = "ensure-record",
                    Endpoint = TrialKitWire.SubjectVisitsPath(subjectId),
                    FormId = formId,
                    LocalRefusal = (trialKitVisitPick.RefusalReason ?? "visit-several-open"),
                    CandidateVisits = trialKitVisitPick.CandidateVisits,
                    Detail = "ambiguous visit candidates: " + trialKitVisitPick.CandidateVisits
                };
                throw new TrialKitApiException(TrialKitFailureClassifier.Classify(facts, ConfigSnapshot()).Message, facts, null);
            }
            return trialKitVisitPick.Found ? trialKitVisitPick.IntervalId : null;
        }

        /// <summary>
        /// The memo key is the normalized ID upper-cased with invariant rules, so IDs that differ
        /// only in case share one entry. A null or empty normalized ID gives an empty key, which is
        /// never looked up and never stored.
        /// </summary>
        private async Task<TrialKitSubjectResolution> ResolveSubjectAsync(string rawId)
        {
            TrialKitSubjectResolution trialKitSubjectResolution = new TrialKitSubjectResolution
            {
                RawId = TrialKitSubjectIdRule.Normalize(rawId)
            };
            string memoKey = (trialKitSubjectResolution.RawId ?? string.Empty).ToUpperInvariant();
            lock (sLookupMemoLock)
            {
                CachedSubject cached;
                // An entry counts only while it is younger than LookupMemoTtl. Expired entries
                // stay in the dictionary but are ignored until a live match overwrites them.
                if (memoKey.Length > 0 && sSubjectMemo.TryGetValue(memoKey, out cached) && DateTime.UtcNow - cached.WhenUtc < LookupMemoTtl)
                {
                    trialKitSubjectResolution.SubjectKey = cached.SubjectKey;
                    trialKitSubjectResolution.MatchedId = cached.MatchedId;
                    trialKitSubjectResolution.SiteKeyUsed = cached.SiteKey;
                    trialKitSubjectResolution.SiteNameUsed = cached.SiteName;
                    // On a memo hit, TriedIds and TriedSites hold only the cached match.
                    // TriedSites receives the bare site key, not the DescribeSite text that the
                    // live path records.
                    trialKitSubjectResolution.TriedIds.Add(cached.MatchedId);
                    trialKitSubjectResolution.TriedSites.Add(cached.SiteKey);
                    mSubjectMemoHits++;
                    return trialKitSubjectResolution;
                }
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // The live path gets the raw ID rather than the normalized one, plus memoKey so it
                // can store its match under the same key. The finally block counts elapsed time
                // even when resolution throws, while memo hits are not timed at all.
                return await ResolveSubjectLiveAsync(rawId, trialKitSubjectResolution, memoKey);
            }
            finally
            {
                stopwatch.Stop();
                mResolveSubjectMs += stopwatch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Returns only the key, which is null when no site holds a record with a sub_id for any
        /// candidate.
        /// </summary>
        public async Task<string> LookupSubjectKeyAsync(string emrId)
        {
            return (await ResolveSubjectAsync(emrId)).SubjectKey;
        }

        /// <summary>
        /// Sites are offered in this order: the directory record for the parsed site number, then
        /// that number as a bare key, then the directory record for the configured site ID, then
        /// that ID trimmed as a bare key. AddSiteCandidate decides which of these actually join the
        /// list.
        /// </summary>
        private async Task<TrialKitSubjectResolution> ResolveSubjectLiveAsync(string rawId, TrialKitSubjectResolution resolution, string memoKey)
        {
            await EnsureSignedInAsync();
            string ruleText;
            TrialKitSubjectIdRule trialKitSubjectIdRule = BuildIdRule(out ruleText);
            // Without a rule there is no parse, so neither TranslatedId nor a site number is
            // available.
            TrialKitSubjectIdParse trialKitSubjectIdParse = (trialKitSubjectIdRule == null) ? null : trialKitSubjectIdRule.Parse(rawId);
            if (trialKitSubjectIdParse != null)
            {
                resolution.TranslatedId = trialKitSubjectIdParse.TranslatedId;
            }
            IList<string> candidates = TrialKitSubjectIdRule.BuildCandidates(trialKitSubjectIdRule, rawId);
            foreach (string item in candidates)
            {
                resolution.TriedIds.Add(item);
            }
            List<TrialKitSiteRecord> directory = TrialKitSiteDirectory.Parse(App.aTrialKitSiteDirectory);
            List<TrialKitSiteRecord> sites = new List<TrialKitSiteRecord>();
            string siteNumber = (trialKitSubjectIdParse == null) ? null : trialKitSubjectIdParse.SiteNumber;
            if (!string.IsNullOrEmpty(siteNumber))
            {
                TrialKitSiteRecord trialKitSiteRecord = TrialKitSiteDirectory.FindByNumberOrKey(directory, siteNumber);
                if (trialKitSiteRecord == null)
                {
                    // A refresh is tried only when the parsed site number is missing from the
                    // current directory. A null result keeps the old directory, and the record may
                    // stay null.
                    List<TrialKitSiteRecord> refreshed = await TryRefreshSiteDirectoryAsync();
                    if (refreshed != null)
                    {
                        directory = refreshed;
                        trialKitSiteRecord = TrialKitSiteDirectory.FindByNumberOrKey(directory, siteNumber);
                    }
                }
                AddSiteCandidate(sites, trialKitSiteRecord);
                AddSiteCandidate(sites, new TrialKitSiteRecord
                {
                    SiteKey = siteNumber
                });
            }
            if (!string.IsNullOrWhiteSpace(App.aTrialKitSiteId))
            {
                AddSiteCandidate(sites, TrialKitSiteDirectory.FindByNumberOrKey(directory, App.aTrialKitSiteId));
                AddSiteCandidate(sites, new TrialKitSiteRecord
                {
                    SiteKey = App.aTrialKitSiteId.Trim()
                });
            }
            // Reached when neither a parsed site number nor a configured site ID produced a site.
            if (sites.Count == 0)
            {
                throw MissingSetting("siteid");
            }
            // The first failure is rethrown only if no site answered. For example, if site A fails
            // with 403 and site B answers without a match, the resolution is returned with a null
            // SubjectKey and the 403 is dropped.
            TrialKitApiException firstFailure = null;
            bool anySiteAnswered = false;
            foreach (TrialKitSiteRecord site in sites)
            {
                resolution.TriedSites.Add(DescribeSite(site));
                JToken subRecords;
                try
                {
                    subRecords = await WithPhase<JToken>("resolve-subject", () => FetchSiteSubjectsAsync(site));
                }
                catch (TrialKitApiException ex)
                {
                    if (firstFailure == null)
                    {
                        firstFailure = ex;
                    }
                    continue;
                }
                anySiteAnswered = true;
                foreach (string candidate in candidates)
                {
                    JObject jobject = sParser.FindSubjectRecord(subRecords, candidate);
                    if (jobject == null)
                    {
                        continue;
                    }
                    // A record without sub_id still sets MatchedId and the site fields, but the
                    // search goes on. A later candidate or site can overwrite them, and if nothing
                    // else matches they remain set while SubjectKey stays null.
                    resolution.SubjectKey = sParser.FindFirstStringValue(jobject, "sub_id");
                    resolution.MatchedId = candidate;
                    resolution.SiteKeyUsed = site.SiteKey;
                    resolution.SiteNameUsed = site.SiteName;
                    if (resolution.SubjectKey != null)
                    {
                        if (memoKey.Length > 0)
                        {
                            lock (sLookupMemoLock)
                            {
                                sSubjectMemo[memoKey] = new CachedSubject
                                {
                                    SubjectKey = resolution.SubjectKey,
                                    MatchedId = resolution.MatchedId,
                                    SiteKey = resolution.SiteKeyUsed,
                                    SiteName = resolution.SiteNameUsed,
                                    WhenUtc = DateTime.UtcNow
                                };
                            }
                        }
                        return resolution;
                    }
                }
            }
            if (!anySiteAnswered && firstFailure != null)
            {
                throw firstFailure;
            }
            return resolution;
        }

        /// <summary>
        /// Optional check that GETs the current defaults from TocBaseUrlInUse, reports which host
        /// the sign-in acts as, and compares it with the configured host ID. Every failure is added
        /// as an Ok step and returns null, so this check never fails the report. Only a host
        /// mismatch produces a step that is not Ok.
        /// </summary>
        private async Task<JToken> CheckActingAsAsync(StringBuilder tech, TrialKitTestReport report)
        {
            try
            {
                JToken subjectDefaults = await CallAsync(HttpMethod.Get, TocBaseUrlInUse, TrialKitWire.CurrentDefaultsPath(), null);
                tech.AppendLine("toc/10: OK. " + DescribeToken(subjectDefaults));
                TrialKitActingAsInfo trialKitActingAsInfo = TrialKitActingAs.FromLeaves(sParser.CollectPayloadLeaves(subjectDefaults));
                foreach (TrialKitHostChoice trialKitHostChoice in trialKitActingAsInfo.HostChoices)
                {
                    report.HostChoices.Add(trialKitHostChoice);
                }
                string text = trialKitActingAsInfo.Describe();
                report.ActingAsSummary = text;
                TrialKitTestStep trialKitTestStep = new TrialKitTestStep
                {
                    Ok = true,
                    Label = "This sign-in is currently acting as",
                    Detail = text
                };
                string text2 = (App.aTrialKitHostId ?? string.Empty).Trim();
                // The comparison runs only when both the configured host and the reported HostId
                // are present; otherwise the step stays Ok with just the description.
                if (text2.Length > 0 && trialKitActingAsInfo.HostId != null)
                {
                    // TrialKitActingAs.SameId decides whether the two IDs count as equal.
                    if (TrialKitActingAs.SameId(text2, trialKitActingAsInfo.HostId))
                    {
                        trialKitTestStep.Detail = trialKitTestStep.Detail + " — matches your Host number box (" + text2 + ")";
                    }
                    else
                    {
                        trialKitTestStep.Ok = false;
                        trialKitTestStep.Detail = string.Concat(new string[]
                        {
                            trialKitTestStep.Detail,
                            " — but your Host number box says ",
                            text2,
                            ". Photos would act through host ",
                            trialKitActingAsInfo.HostId,
                            ", not ",
                            text2,
                            ". Fix the Host number box (or clear it), or ask your CRO which host the study lives on, before sending anything."
                        });
                    }
                }
                report.Steps.Add(trialKitTestStep);
                // For example, with the description "X", no configured host and no host choices,
                // the log line is "Acting as: X. Configured host: (none)".
                tech.AppendLine(string.Concat(new string[]
                {
                    "Acting as: ",
                    text,
                    (text2.Length > 0) ? (". Configured host: " + text2) : ". Configured host: (none)",
                    (trialKitActingAsInfo.HostChoices.Count > 0) ? (". Hosts enumerated: [" + string.Join(", ", trialKitActingAsInfo.HostChoices) + "]") : string.Empty
                }));
                return subjectDefaults;
            }
            catch (Exception ex)
            {
                TrialKitApiException ex2 = ex as TrialKitApiException;
                // A 401 or 403 means this key lacks permission for the endpoint, so the check is
                // recorded as skipped rather than failed.
                if (ex2 != null && ex2.Facts != null)
                {
                    int statusCode = ex2.Facts.HttpStatus.GetValueOrDefault();
                    if (statusCode == 401 || statusCode == 403)
                    {
                        report.Steps.Add(new TrialKitTestStep
                        {
                            Ok = true,
                            Label = "Acting-as check skipped (optional)",
                            Detail = "Optional: ask CDS to grant GET toc/10 to this key — it lets DradeZa show which host and study this sign-in acts as before anything is sent."
                        });
                        tech.AppendLine("toc/10: 401 (optional; not granted). Ask CDS to grant GET toc/10 — it reports the sign-in's current default host + study.");
                        return null;
                    }
                }
                // Any other exception, including one that is not a TrialKitApiException, is
                // diagnosed and written only to the technical report, while the user-facing step
                // stays Ok.
                TrialKitDiagnosis diagnosis = Diagnose(ex);
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = true,
                    Label = "Acting-as check couldn't run (optional)",
                    Detail = "toc/10 didn't answer — fine; sending photos doesn't need it. Details are in the technical report."
                });
                AppendFailureTech(tech, "toc/10", ex, diagnosis);
                return null;
            }
        }
    }
}
