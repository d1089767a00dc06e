/*
 * Runs a staged connection check against TrialKit and returns a TrialKitTestReport of user-facing
 * steps, while a shared StringBuilder collects a parallel technical log. TestConnectionAsync
 * clears the stored host URL and cached context and flags trial-preset problems. It then signs in
 * and calls a series of host endpoints, each through RunStepAsync, which turns the call's outcome
 * into a passed, skipped or failed step. With a sample ID, RunSubjectLookupChecksAsync resolves
 * the subject and reads each configured form and the visit schedule. Without one, it lists
 * subjects at the configured site. Steps are appended in call order, and a failed sign-in ends the
 * check early.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.TrialKit;
using Newtonsoft.Json.Linq;

namespace AlbeRo.Classes
{
    public sealed partial class TrialKitService
    {
        /// <summary>
        /// Awaits the step and records an Ok step whose Detail is "N found" when FirstArrayCount
        /// gives a non-negative count (3 gives "3 found"); a negative count leaves Detail null. Any
        /// exception returns null instead of a token, so callers read null as "failed or skipped"
        /// and skip work that depends on the payload.
        /// </summary>
        private static async Task<JToken> RunStepAsync(TrialKitTestReport report, StringBuilder tech, string label, string endpoint, Func<Task<JToken>> step, bool optionalWhenUngranted = false)
        {
            try
            {
                JToken result = await step();
                int count = sParser.FirstArrayCount(result);
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = true,
                    Label = label,
                    Detail = ((count >= 0) ? $"{count} found" : null)
                });
                tech.AppendLine(endpoint + ": OK. " + DescribeToken(result));
                return result;
            }
            catch (Exception ex)
            {
                TrialKitApiException apiException = ex as TrialKitApiException;
                // Only a TrialKitApiException carrying Facts with status 401 or 403 on an optional
                // step is treated as a pass. Any other exception, or an API error without Facts,
                // falls through to the failure branch.
                if (optionalWhenUngranted && apiException != null && apiException.Facts != null && (apiException.Facts.HttpStatus == 401 || apiException.Facts.HttpStatus == 403))
                {
                    // The label verb is swapped by plain case-sensitive substring replacement, so
                    // "Read the visit schedule" becomes "Skipped the visit schedule (optional)".
                    report.Steps.Add(new TrialKitTestStep
                    {
                        Ok = true,
                        Label = label.Replace("Found", "Skipped").Replace("Checked", "Skipped")
                            .Replace("Opened", "Skipped")
                            .Replace("Read", "Skipped") + " (optional)",
                        Detail = "the access key doesn't include " + endpoint + " — fine; sending photos doesn't need it"
                    });
                    tech.AppendLine(endpoint + ": 401 (optional; not granted on the access key — not required for sending).");
                    return null;
                }

                // The same verb rewriting turns "Found your sites" into "Couldn't find your
                // sites"; the diagnosis supplies the user message and the technical detail.
                TrialKitDiagnosis trialKitDiagnosis = Diagnose(ex);
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = label.Replace("Found", "Couldn't find").Replace("Checked", "Couldn't check").Replace("Opened", "Couldn't open")
                        .Replace("Read", "Couldn't read"),
                    Detail = trialKitDiagnosis.Message
                });
                AppendFailureTech(tech, endpoint, ex, trialKitDiagnosis);
                return null;
            }
        }

        /// <summary>
        /// Needs sign-in to have succeeded, because every lookup and form read goes through
        /// HostCallAsync against the host API.
        /// </summary>
        private async Task RunSubjectLookupChecksAsync(TrialKitTestReport report, StringBuilder tech, string sampleEmrId)
        {
            TrialKitSubjectResolution resolution;
            try
            {
                // An exception during resolution adds one failed step and returns, so no form or
                // visit reads run without a subject key.
                resolution = await ResolveSubjectAsync(sampleEmrId);
            }
            catch (Exception ex)
            {
                TrialKitDiagnosis trialKitDiagnosis = Diagnose(ex);
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "Couldn't look up subject “" + sampleEmrId + "”",
                    Detail = trialKitDiagnosis.Message
                });
                AppendFailureTech(tech, "subject lookup", ex, trialKitDiagnosis);
                return;
            }

            if (!resolution.Found)
            {
                // The not-found case is passed through Diagnose only to get the fix owner for the
                // technical log; the user-facing detail comes from DescribeProbeNotFound.
                TrialKitDiagnosis notFoundDiagnosis = Diagnose(SubjectNotFound(resolution));
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "Couldn't find subject “" + resolution.RawId + "”",
                    Detail = TrialKitEnrollmentWait.DescribeProbeNotFound(resolution.RawId, resolution.DescribeTriedIds(), string.Join(" and ", resolution.TriedSites))
                });
                tech.AppendLine("Subject lookup: no match. Tried " + resolution.DescribeTriedIds() + " at site(s) " + string.Join(" and ", resolution.TriedSites) + ". [fixOwner: " + notFoundDiagnosis.Owner.ToString() + "]");
                return;
            }

            // The "(as …)" suffix appears only when the matched ID differs from the raw ID beyond
            // letter case. Raw "abc-01" matched as "ABC-01" adds nothing, while raw "01" matched
            // as "S-01" adds " (as S-01)". When the site name is blank, the label falls back to
            // the bare site key.
            string matchedAs = (string.Equals(resolution.MatchedId, resolution.RawId, StringComparison.OrdinalIgnoreCase) ? string.Empty : (" (as " + resolution.MatchedId + ")"));
            string siteLabel = ((!string.IsNullOrWhiteSpace(resolution.SiteNameUsed)) ? (resolution.SiteKeyUsed + " (" + resolution.SiteNameUsed + ")") : resolution.SiteKeyUsed);
            report.Steps.Add(new TrialKitTestStep
            {
                Ok = true,
                Label = "Found subject “" + resolution.RawId + "”" + matchedAs,
                Detail = "record " + resolution.SubjectKey + " at site " + siteLabel
            });
            tech.AppendLine("Subject lookup: '" + resolution.RawId + "' -> sub_id " + resolution.SubjectKey + " via '" + resolution.MatchedId + "' at site " + resolution.SiteKeyUsed + ".");

            // Each form check reads that subject's records for its form. Name readback runs only
            // when the read returned a payload.
            foreach (TrialKitFormCheck check in BuildFormChecks())
            {
                string formId = check.FormId;
                JToken records = await RunStepAsync(report, tech, check.Label, "subject/3/" + resolution.SubjectKey + "/" + formId, () => HostCallAsync(HttpMethod.Get, TrialKitWire.FormRecordsPath(resolution.SubjectKey, formId)));
                if (records != null)
                {
                    List<KeyValuePair<long, string>> list = sParser.CollectRecordStubsForForm(records, formId);
                    // RunStepAsync has just appended this form's step. Its generic count is
                    // replaced only if the last step is an Ok step with this check's label, so
                    // skipped or failed steps keep their own detail.
                    TrialKitTestStep trialKitTestStep = ((report.Steps.Count <= 0) ? null : report.Steps[report.Steps.Count - 1]);
                    if (trialKitTestStep != null && trialKitTestStep.Ok && trialKitTestStep.Label == check.Label)
                    {
                        // The count covers records whose form_id really equals this form. For
                        // example, 5 records returned with 2 on this form gives "2 on this form".
                        // A count of zero adds the note that reads can't confirm a form number.
                        trialKitTestStep.Detail = list.Count + " on this form" + ((list.Count != 0) ? "" : " — none yet. Normal for a new study; note reads can't verify a form number, only sending can");
                    }
                    tech.AppendLine("Form " + formId + ": " + list.Count + " record(s) actually carry form_id " + formId + " in the response.");
                    await TryAddNameReadbackAsync(report, tech, check, records);
                }
            }

            // The visit schedule read is optional: a 401 or 403 becomes a skipped step rather than
            // a failure.
            await RunStepAsync(report, tech, "Read the visit schedule", "subject/4/" + resolution.SubjectKey, () => HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectVisitsPath(resolution.SubjectKey)), optionalWhenUngranted: true);
        }

        public async Task<TrialKitTestReport> TestConnectionAsync(string sampleEmrId)
        {
            TrialKitTestReport report = new TrialKitTestReport();
            StringBuilder tech = new StringBuilder();
            // Clearing the host URL and the cached context makes this check start with no stored
            // host. The host-name step below dereferences mHostApiBaseUrl, so it relies on
            // EnsureSignedInAsync having set it again.
            mHostApiBaseUrl = null;
            InvalidateCachedContext("connection-check");
            AddSubjectIdUnderstandingStep(report, tech, sampleEmrId);
            // Push enabled while the trial preset is missing or disabled gets its own failed step.
            // The pattern check below only runs when the preset exists and is enabled, push is on
            // and a sample ID is given. Neither step stops the check.
            if (App.aTrialKitEnabled && (App.aTrialSubjectPreset == null || !App.aTrialSubjectPreset.IsEnabled))
            {
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "Clinical trial mode is OFF",
                    Detail = "Push to TrialKit is on, but trial mode is off — exports will NOT queue and the gallery's \"Send to TrialKit\" stays hidden. Flip \"Clinical trial mode\" on in the Trial subjects section above (the switch applies immediately), then run this check again."
                });
                tech.AppendLine("Trial subject preset: DISABLED while TrialKit push is enabled — send paths are dead ends.");
            }
            else if (App.aTrialKitEnabled && !string.IsNullOrWhiteSpace(sampleEmrId) && App.aTrialSubjectPreset != null && !App.aTrialSubjectPreset.MatchesCode(sampleEmrId))
            {
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "This ID doesn't count as a trial subject",
                    Detail = "\"" + sampleEmrId.Trim() + "\" doesn't match the trial subject ID pattern (" + (App.aTrialSubjectPreset.CodePattern ?? "?") + ") — this patient's exports won't push. Fix the pattern in the trial section, or the ID."
                });
                tech.AppendLine("Trial preset pattern " + (App.aTrialSubjectPreset.CodePattern ?? "(null)") + " does not match sample '" + sampleEmrId.Trim() + "' — pushes for this subject would be skipped.");
            }

            try
            {
                await EnsureSignedInAsync();
                string hostName = mHostApiBaseUrl.Replace("https://", string.Empty).Replace("/api", string.Empty).TrimEnd('/');
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = true,
                    Label = "Signed in to TrialKit",
                    Detail = hostName
                });
                string tocOverrideHostInUse = TocOverrideHostInUse;
                tech.AppendLine("toc/11 sign-in OK. Host API: " + mHostApiBaseUrl + ((!string.IsNullOrEmpty(tocOverrideHostInUse)) ? (" (harness directory " + TocBaseUrlInUse + ")") : string.Empty));
            }
            catch (Exception ex)
            {
                // A failed sign-in is recorded as a health failure, and the report is finished and
                // returned at once because every later step needs the host API.
                TrialKitDiagnosis trialKitDiagnosis = Diagnose(ex);
                MarkHealthFailure(trialKitDiagnosis);
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "Couldn't sign in to TrialKit",
                    Detail = trialKitDiagnosis.Message
                });
                AppendFailureTech(tech, "toc/11 sign-in", ex, trialKitDiagnosis);
                FinishTestReport(report, tech);
                return report;
            }

            // The acting-as result and the study list are both fetched before AddActingStudyStep,
            // which receives both tokens; either may be null after a failed step.
            JToken actingAs = await RunActingAsStepAsync(report, tech);
            JToken studies = await RunStepAsync(report, tech, "Found your studies", "study/12", () => HostCallAsync(HttpMethod.Get, TrialKitWire.ListStudiesPath()));
            AddActingStudyStep(report, tech, actingAs, studies);
            JToken sites = await RunStepAsync(report, tech, "Found your sites", "site/1", () => HostCallAsync(HttpMethod.Get, TrialKitWire.ListSitesPath()));
            // CacheSiteDirectory returns null for a site/1 payload it doesn't recognise. The
            // site-match step then runs only when a directory was cached.
            List<TrialKitSiteRecord> list = ((sites == null) ? null : CacheSiteDirectory(sites));
            if (sites != null && list == null)
            {
                tech.AppendLine("site/1 shape unrecognized — site directory not cached; raw payload above is the schema probe.");
            }
            if (list != null)
            {
                AddSiteMatchStep(report, tech, list, sampleEmrId);
            }

            // A sample ID gets the full subject lookup. Failing that, a configured site ID gets a
            // plain subject listing for that site. With neither, a failed "missing site" step is
            // recorded.
            if (!string.IsNullOrWhiteSpace(sampleEmrId))
            {
                await RunSubjectLookupChecksAsync(report, tech, sampleEmrId);
            }
            else if (!string.IsNullOrWhiteSpace(App.aTrialKitSiteId))
            {
                // The listing runs inside the "resolve-subject" phase via WithPhase, unlike the
                // other direct host calls.
                await RunStepAsync(report, tech, "Found subjects at your site", "subject/1/" + App.aTrialKitSiteId, () => WithPhase("resolve-subject", () => HostCallAsync(HttpMethod.Get, TrialKitWire.SubjectsForSitePath(App.aTrialKitSiteId))));
            }
            else
            {
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "Site number is missing",
                    Detail = "add it above — or fill in the subject ID examples so the site comes from each ID — then run the check again"
                });
                tech.AppendLine("Site not configured and no sample/example ID to derive one from — subject checks skipped.");
            }

            // Device routes only cover the devices they name, so a missing default form ID or
            // field ID is flagged whenever at least one route parses.
            if (TrialKitDeviceRouting.Parse(App.aTrialKitDeviceRoutes).Count > 0 && (string.IsNullOrWhiteSpace(App.aTrialKitFormId) || string.IsNullOrWhiteSpace(App.aTrialKitFieldId)))
            {
                report.Steps.Add(new TrialKitTestStep
                {
                    Ok = false,
                    Label = "Default form and photo field are missing",
                    Detail = "your device rules only cover the devices they name — fill in the imaging form number and photo field number above so images from any other device still have somewhere to go"
                });
                tech.AppendLine("Device routes configured but default form/field blank — unmatched devices would fail at export.");
            }

            // File storage access is optional like the visit schedule. FinishTestReport runs last
            // to close the report with the collected technical log.
            await RunStepAsync(report, tech, "Checked the study's file storage", "study/17", () => HostCallAsync(HttpMethod.Get, TrialKitWire.FileRepositoryListPath()), optionalWhenUngranted: true);
            FinishTestReport(report, tech);
            return report;
        }
    }
}
