/*
 * Turns one failed TrialKit call, described by call facts plus a snapshot of the setup settings,
 * into a diagnosis: an owner, a short owner label, an optional setting field to point at, and a
 * plain message. Classify runs ClassifyCore and then appends a bracketed call-details tail built
 * from the same facts. StableKey later cuts that tail off again at CallDetailsMarker, so the
 * marker text ties the two together. ClassifyCore tests the cases in a fixed order: missing
 * setting, network error, subject not found, local refusal, sign-in and permission statuses, rate
 * limit, server errors, 404 or vendor error by phase, then a catch-all. The class holds no mutable
 * state.
 */
using System;
using System.Text;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// The Clinical Trials diagnostic brain. Pure C#: takes the
    /// connector's call-shaped trial facts, human-readable setup settings, and
    /// returns ONE plain message plus the single owner who can fix it.
    /// </summary>
    public static class TrialKitFailureClassifier
    {
        /// <summary>
        /// Written at the start of every details tail and searched for by StableKey, so changing
        /// this text changes how stored messages group.
        /// </summary>
        public const string CallDetailsMarker = " [Call details: ";

        /// <summary>
        /// Every branch of ClassifyCore builds a new diagnosis, so the result is never null, even
        /// for null facts or config.
        /// </summary>
        public static TrialKitDiagnosis Classify(TrialKitCallFacts facts, TrialKitConfigSnapshot config)
        {
            // The null facts given to Classify are still passed unchanged to AppendCallDetails,
            // which returns the message untouched when facts is null.
            TrialKitDiagnosis diagnosis = ClassifyCore(facts, config);
            // The tail is added after classification, so the branch text ends before the marker
            // and StableKey can recover it.
            diagnosis.Message = AppendCallDetails(diagnosis.Message, facts);
            return diagnosis;
        }

        private static TrialKitDiagnosis ClassifyCore(TrialKitCallFacts facts, TrialKitConfigSnapshot config)
        {
            // Nulls are replaced with fresh objects so that later property reads do not need null
            // checks; this replacement is local to ClassifyCore.
            if (facts == null) facts = new TrialKitCallFacts();
            if (config == null) config = new TrialKitConfigSnapshot();

            // A missing setting wins over every other fact, including a network error or an HTTP
            // status recorded on the same call.
            if (!string.IsNullOrEmpty(facts.MissingSetting))
            {
                // The comparison is exact and case-sensitive. Only "password", "accesskey" and
                // "email" count as fixable in the app; any other name, for example "siteid", goes
                // to StudySetup, although the label is the same for both.
                bool appFixable = facts.MissingSetting == "password"
                    || facts.MissingSetting == "accesskey"
                    || facts.MissingSetting == "email";
                return new TrialKitDiagnosis
                {
                    Owner = appFixable ? TrialKitFixOwner.AppSetup : TrialKitFixOwner.StudySetup,
                    OwnerLabel = "Fix in DradeZa settings",
                    SettingField = facts.MissingSetting,
                    Message = "The " + TrialKitSettingFields.FriendlyName(facts.MissingSetting)
                              + " isn't filled in. Open Config > Clinical Trials, add it, then try again.",
                };
            }

            // A network error is checked before the enrollment gate, so a call that failed to
            // connect is never reported as waiting for enrollment.
            if (facts.NetworkError)
            {
                return new TrialKitDiagnosis
                {
                    Owner = TrialKitFixOwner.Network,
                    OwnerLabel = "Check this computer's internet",
                    Message = "Couldn't reach TrialKit — the internet connection looks down or blocked. "
                              + "Your images stay queued and are sent automatically once the connection is back.",
                };
            }

            // Enrollment gate: the participant has not been found at this site. That is the
            // CRO's (or site coordinator's) action, not a fault in anything DradeZa or the vendor did,
            // so it is held as "Waiting for enrollment". Checked BEFORE the generic HTTP branches because a
            // not-enrolled subject can surface as any HTTP shape, and a plain "HTTP 404" would otherwise
            // bucket it as a vendor fault or a setup problem.
            if (facts.SubjectNotFound)
            {
                // Name what WE looked for and where.
                string triedIds = !string.IsNullOrEmpty(facts.TriedSubjectIds)
                    ? facts.TriedSubjectIds
                    : "'" + (facts.SubjectId ?? "?") + "'";
                // The list of sites actually tried is preferred. Otherwise the single site is
                // used, falling back from the facts to the config to "?".
                string triedSites;
                if (!string.IsNullOrEmpty(facts.TriedSites))
                {
                    triedSites = facts.TriedSites;
                }
                else
                {
                    // The ?? operator only skips null, so an empty facts.SiteId is used as it is
                    // rather than falling back to config.SiteId.
                    triedSites = facts.SiteId ?? config.SiteId ?? "?";
                    // For example, SiteId "12" with SiteName "North" gives "12 (North)"; without a
                    // name it is just "12".
                    if (!string.IsNullOrEmpty(facts.SiteName)) triedSites += " (" + facts.SiteName + ")";
                }
                // Point the staff at the setting to corroborate against their own system:
                // when the identifier was a translation, the likely mistake is in the translation setting;
                // when no translation applied, the site number.
                bool fromTranslation = !string.IsNullOrEmpty(facts.TranslatedSubjectId);
                // A blank subject id becomes the words "this participant". Otherwise the trimmed
                // id is named, while triedIds keeps the untrimmed value in quotes.
                string who = string.IsNullOrWhiteSpace(facts.SubjectId) ? "this participant" : facts.SubjectId.Trim();
                // SettingField points at "idexamples" when a translated id was used and at
                // "siteid" otherwise, and the last sentence of the message follows the same
                // choice.
                return new TrialKitDiagnosis
                {
                    Owner = TrialKitFixOwner.Enrollment,
                    OwnerLabel = "Waiting for enrollment in TrialKit",
                    SettingField = fromTranslation ? "idexamples" : "siteid",
                    Message = "Waiting for " + who + " to be enrolled in TrialKit — the photo sends itself once "
                              + "the participant exists. Nothing to do here; enroll the participant in TrialKit. "
                              + "Looked for " + triedIds + " at site " + triedSites + ". "
                              + (fromTranslation
                                    ? "If that ID looks wrong, fix the subject ID examples on Config > Clinical Trials."
                                    : "If the site looks wrong, correct the site number on Config > Clinical Trials."),
                };
            }

            // Local refusals are emitted by the connector's own safety gates (window / visit resolution).
            // Most are a named tech-ops setup fix (a visit to open in TrialKit, an ambiguous window to ask
            // site staff about)... except a created record that then never appeared on re-read, which is a
            // vendor service fault with the call trail as evidence — routed to support, not to the CRO.
            if (!string.IsNullOrEmpty(facts.LocalRefusal))
            {
                // Any non-empty refusal code goes to the refusal table before HTTP status is
                // looked at, so a status recorded on the same call is shown only in the details
                // tail.
                return ClassifyLocalRefusal(facts, config);
            }

            // The status is nullable, and comparisons with null are false. So a call with no
            // status skips every status branch below and reaches the 404/vendor branch only when
            // VendorError is set.
            int? status = facts.HttpStatus;

            // Both 401 and 403 share this branch. An endpoint starting with "toc/11" (any case),
            // or a call with no endpoint, falls through to the sign-in diagnosis at the bottom of
            // the branch; any other endpoint is treated as one operation the key lacks.
            if (status == 401 || status == 403)
            {
                // Operation-specific authorization: the CRO's access key can carry a narrower
                // operation grant than the signed-in account's full set, so a denial of a specific study
                // operation (a photo upload, a record write) with a fine sign-in means the key lacks that one
                // grant. Ask CDS to widen the key — the same credentials read other study data fine.
                if (!string.IsNullOrEmpty(facts.Endpoint)
                    && !facts.Endpoint.StartsWith("toc/11", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, Method " post " and Endpoint "image/3/40299/7/55" give
                    // httpMethod "POST", family "image/3" and verb "POST image/3", which is the
                    // grant named in the message.
                    string httpMethod = string.IsNullOrWhiteSpace(facts.Method) ? null : facts.Method.Trim().ToUpperInvariant();
                    // The full endpoint is quoted in the message, but only the first two segments
                    // become the grant to ask for.
                    string family = EndpointFamily(facts.Endpoint);
                    string verb = (httpMethod == null ? "" : httpMethod + " ") + family;
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.StudySetup,
                        OwnerLabel = "Ask CDS to grant an endpoint",
                        Message = "Blocked by a missing permission: " + (httpMethod == null ? "" : httpMethod + " ")
                                  + "\"" + facts.Endpoint + "\" returned HTTP " + status + " (not authorized). "
                                  + DescribeOperation(family, facts)
                                  + "The same key and password sign in and read study data fine, so the CDS "
                                  + "From access key doesn't have this specific operation on its grant list. "
                                  + "Ask CDS to add \"" + verb + "\" to the key — no setting in DradeZa "
                                  + "can fix this.",
                    };
                }
                // The sign-in diagnosis always points the setting field at the password, even
                // though the message also names the email.
                return new TrialKitDiagnosis
                {
                    Owner = TrialKitFixOwner.Credentials,
                    OwnerLabel = "Fix the TrialKit sign-in",
                    SettingField = "password",
                    Message = "TrialKit didn't accept the sign-in (HTTP " + status + "). Check the TrialKit email "
                              + "and password on Config > Clinical Trials. If those are right, ask your CRO to "
                              + "confirm the Crucial Data Solutions access key is still active.",
                };
            }

            // Rate limiting is owned by the service and names no setting field, since no local
            // setting changes it.
            if (status == 429)
            {
                return new TrialKitDiagnosis
                {
                    Owner = TrialKitFixOwner.TrialKitService,
                    OwnerLabel = "TrialKit is busy",
                    Message = "TrialKit is limiting requests right now. Wait a minute and try again. If it keeps "
                              + "happening, send the details to Unified support.",
                };
            }

            // Any status of 500 or above lands here, for example 502 or 503; the exact status is
            // quoted in the message.
            if (status >= 500)
            {
                return new TrialKitDiagnosis
                {
                    Owner = TrialKitFixOwner.TrialKitService,
                    OwnerLabel = "TrialKit outage",
                    Message = "TrialKit's servers reported a problem (HTTP " + status + ") — nothing to fix "
                              + "on your side. Try again later; if it keeps happening, your CRO should contact "
                              + "Crucial Data Solutions.",
                };
            }

            // HTTP 404 = "not found" or a vendor-reported error: the owner depends on which phase failed.
            if (status == 404 || !string.IsNullOrEmpty(facts.VendorError))
            {
                // A vendor error text, quoted, takes precedence over the generic 404 wording. This
                // branch is also reached by a status such as 400 whenever VendorError is filled
                // in.
                string detail = !string.IsNullOrEmpty(facts.VendorError) ? "\"" + facts.VendorError + "\"" : "HTTP 404 — not found";
                // The phase strings must match exactly. A null or unknown phase leaves the switch
                // and reaches the generic support diagnosis below it.
                switch (facts.Phase)
                {
                    // A failure in the sign-in phase points at the email field, unlike the 401/403
                    // sign-in case, which points at the password.
                    case "sign-in":
                        return new TrialKitDiagnosis
                        {
                            Owner = TrialKitFixOwner.Credentials,
                            OwnerLabel = "Fix the TrialKit sign-in",
                            SettingField = "email",
                            Message = "TrialKit rejected the sign-in: " + detail + ". Check the TrialKit email and "
                                      + "password on Config > Clinical Trials; if they're right, ask your CRO about the access key.",
                        };

                    // These numbers come only from the config snapshot, because this phase is
                    // about the study and site selection that setup supplied.
                    case "set-defaults":
                        return new TrialKitDiagnosis
                        {
                            Owner = TrialKitFixOwner.StudySetup,
                            OwnerLabel = "Check the study numbers with your CRO",
                            SettingField = "studyid",
                            Message = "TrialKit didn't accept the study/site selection (study " + ValueOr(config.StudyId)
                                      + ", site " + ValueOr(config.SiteId) + ", host " + ValueOr(config.HostId)
                                      + "): " + detail + ". Confirm those numbers with your CRO — they must match "
                                      + "what TrialKit shows for this study.",
                        };

                    // The site shown prefers the facts' site over the config and prints "(not
                    // set)" when both are null.
                    case "resolve-subject":
                        return new TrialKitDiagnosis
                        {
                            Owner = TrialKitFixOwner.StudySetup,
                            OwnerLabel = "Check the site number with your CRO",
                            SettingField = "siteid",
                            Message = "TrialKit couldn't list subjects for site " + ValueOr(facts.SiteId ?? config.SiteId) + ": " + detail + ". "
                                      + "Confirm the site number with your CRO and that this TrialKit login belongs to that site.",
                        };

                    // FirstFilled prefers the ids used on the call and, unlike ??, also skips
                    // empty strings. So an empty facts.FormId shows config.FormId.
                    case "ensure-record":
                        return new TrialKitDiagnosis
                        {
                            Owner = TrialKitFixOwner.StudySetup,
                            OwnerLabel = "Check the form numbers with your CRO",
                            SettingField = "formid",
                            Message = "TrialKit couldn't find or create the imaging record (form " + ValueOr(FirstFilled(facts.FormId, config.FormId))
                                      + ", visit " + ValueOr(FirstFilled(facts.IntervalId, config.IntervalId)) + "): " + detail
                                      + ". Confirm the imaging form number and visit number with your CRO.",
                        };

                    // The upload phase points at the photo field setting, because form and field
                    // ids make up the upload target.
                    case "upload":
                        return new TrialKitDiagnosis
                        {
                            Owner = TrialKitFixOwner.StudySetup,
                            OwnerLabel = "Check the form and field numbers with your CRO",
                            SettingField = "fieldid",
                            Message = "TrialKit refused the image upload (form " + ValueOr(FirstFilled(facts.FormId, config.FormId))
                                      + ", photo field " + ValueOr(FirstFilled(facts.FieldId, config.FieldId)) + "): " + detail
                                      + ". Confirm those numbers with your CRO — they describe the study's imaging form in TrialKit.",
                        };
                }

                // This is reached for 404 or a vendor error in a phase not named above. AtEndpoint
                // adds " at <endpoint>" only when an endpoint is known.
                return new TrialKitDiagnosis
                {
                    Owner = TrialKitFixOwner.UnifiedSupport,
                    OwnerLabel = "Send to Unified support",
                    Message = "TrialKit reported a problem" + AtEndpoint(facts) + ": " + detail + ". Save the "
                              + "details and send them to Unified support — we'll take it from there.",
                };
            }

            // This is the catch-all. For example, status 400 with no vendor error reads "...
            // talking to TrialKit at X (HTTP 400)", and a null status adds no parenthetical
            // because null > 0 is false.
            return new TrialKitDiagnosis
            {
                Owner = TrialKitFixOwner.UnifiedSupport,
                OwnerLabel = "Send to Unified support",
                Message = "Something unexpected went wrong talking to TrialKit" + AtEndpoint(facts)
                          + (status > 0 ? " (HTTP " + status + ")" : "") + ". Save the details and send them to "
                          + "Unified support — we'll take it from there.",
            };
        }

        /// <summary>
        /// Connector-side refusals. The setup statements name what TrialKit is actually
        /// offering for this subject — those names came from TrialKit itself, so the Details are evidence,
        /// not guesses. Only created-record-invisible points at the vendor's service instead.
        /// </summary>
        private static TrialKitDiagnosis ClassifyLocalRefusal(TrialKitCallFacts facts, TrialKitConfigSnapshot config)
        {
            // These pieces are shared by the refusal messages. An empty capture day or visit list
            // turns into an empty string, so the sentence still reads cleanly without it.
            string form = ValueOr(FirstFilled(facts.FormId, config.FormId));
            string captureDay = string.IsNullOrEmpty(facts.CaptureDay) ? "" : " (" + facts.CaptureDay + ")";
            string visits = string.IsNullOrEmpty(facts.CandidateVisits) ? "" : " Visits checked: " + facts.CandidateVisits + ".";

            // Refusal codes are matched exactly. An unrecognized code is not dropped; the default
            // case echoes it into the message.
            switch (facts.LocalRefusal)
            {
                // Cases whose fix is choosing or opening a visit point at "intervalid", the visit
                // number setting entered under the CRO section.
                case "visit-out-of-window":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.StudySetup,
                        OwnerLabel = "Open the visit in TrialKit",
                        SettingField = "intervalid",
                        Message = "The photos' capture day" + captureDay + " isn't inside any visit that offers form " + form
                                  + " for this subject right now." + visits
                                  + " If their visit isn't open in TrialKit yet, have site staff open it (complete the "
                                  + "visit's entry form) — the held photos attach on Try again or the next automatic retry. "
                                  + "If your CRO gave you a visit number instead, enter it under \"Only if your CRO gave you these\" "
                                  + "on Config > Clinical Trials.",
                    };

                // Overlap differs from out-of-window: the day matches several visits rather than
                // none, so the message asks for a decision instead of an opened visit.
                case "visit-window-overlap":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.StudySetup,
                        OwnerLabel = "Ask which visit — windows overlap",
                        SettingField = "intervalid",
                        Message = "The photos' capture day" + captureDay + " falls inside more than one visit's window for "
                                  + "form " + form + "." + visits + " Sending would be a guess. Ask site staff which visit "
                                  + "these photos belong to, then enter that visit number under \"Only if your CRO gave "
                                  + "you these\" on Config > Clinical Trials and Try again.",
                    };

                // This steers toward naming the visit or dismissing the photos, not toward
                // creating another record.
                case "visit-candidates-taken":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.StudySetup,
                        OwnerLabel = "Ask which visit these photos belong to",
                        SettingField = "intervalid",
                        Message = "Every visit that offers form " + form + " already has a record and none matches the photos' "
                                  + "capture day" + captureDay + "." + visits + " Attaching to a guessed visit is a data-integrity "
                                  + "risk. Ask site staff which visit these photos belong to and enter it under \"Only if your CRO "
                                  + "gave you these\" on Config > Clinical Trials — or Dismiss them from Sync activity if they "
                                  + "were test data.",
                    };

                // This uses its own "The subject's visits" wording instead of the shared visits
                // piece, because no visit qualified at all.
                case "form-not-offered":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.StudySetup,
                        OwnerLabel = "Open the visit in TrialKit",
                        SettingField = "intervalid",
                        Message = "No visit currently offers form " + form + " for this subject, so there is nowhere safe "
                                  + "to put the photos" + captureDay + "."
                                  + (string.IsNullOrEmpty(facts.CandidateVisits) ? "" : " The subject's visits: " + facts.CandidateVisits + ".")
                                  + " In this study the imaging log appears on a visit once site staff open that visit in "
                                  + "TrialKit (complete its scheduled-visit entry form) — the held photos attach on Try again "
                                  + "or the next automatic retry. If your CRO gave you a visit number instead, enter it under "
                                  + "\"Only if your CRO gave you these\" on Config > Clinical Trials.",
                    };

                // The middle sentence depends on whether a capture day was known: without one,
                // nothing could choose between the visits.
                case "visit-several-open":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.StudySetup,
                        OwnerLabel = "Ask which visit is current",
                        SettingField = "intervalid",
                        Message = "More than one visit could take a new record on form " + form
                                  + (string.IsNullOrEmpty(facts.CaptureDay) ? " and nothing decides between them." : " and the photos' capture day" + captureDay + " doesn't pick one.")
                                  + visits + " Enter the visit number under \"Only if your CRO gave you these\" on Config > "
                                  + "Clinical Trials, or ask site staff which visit is current and Try again once its form "
                                  + "has been started.",
                    };

                // This is the only refusal owned by AppSetup, because an app setting (automatic
                // record creation) can clear it.
                case "record-creation-disabled":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.AppSetup,
                        OwnerLabel = "Fix in DradeZa settings",
                        Message = "This subject has no record on form " + form + " for this visit yet, and automatic "
                                  + "record creation is turned off. Ask site staff to open the form on the subject's visit in "
                                  + "TrialKit and save it, or turn on \"Create the imaging record when it's missing\" on "
                                  + "Config > Clinical Trials.",
                    };

                // This is the only named refusal routed to support, and it has no setting field
                // because no setting can fix it.
                case "created-record-invisible":
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.UnifiedSupport,
                        OwnerLabel = "Send to Unified support",
                        Message = "TrialKit accepted the new imaging record on form " + form + " but never showed it back "
                                  + "(no record id in the response, and it isn't listed on the subject). Nothing was uploaded. "
                                  + "Save the details and send them to Unified support — we'll take it from there.",
                    };

                // The raw refusal code is put into the message so that support can see exactly
                // which gate held the photos.
                default:
                    return new TrialKitDiagnosis
                    {
                        Owner = TrialKitFixOwner.UnifiedSupport,
                        OwnerLabel = "Send to Unified support",
                        Message = "DradeZa held these photos (" + facts.LocalRefusal + ")." + visits
                                  + " Save the details and send them to Unified support — we'll take it from there.",
                    };
            }
        }

        /// <summary>
        /// This returns an empty string when no endpoint is known, so the sentence it is spliced
        /// into stays grammatical.
        /// </summary>
        private static string AtEndpoint(TrialKitCallFacts facts)
        {
            return String.IsNullOrEmpty(facts.Endpoint) ? "" : " at " + facts.Endpoint;
        }

        /// <summary>
        /// Normalized issue key: the held message minus the per-call "Call details" tail, so
        /// one study problem counts once toward the cohort-issue threshold instead of once per image.
        /// </summary>
        public static string StableKey(string message)
        {
            // Null becomes an empty string and empty stays empty, so callers always get a non-null
            // key.
            if (string.IsNullOrEmpty(message)) return message ?? string.Empty;
            // LastIndexOf finds the appended tail even if the marker text also appears earlier in
            // the message, and Ordinal keeps the match exact.
            int markerAt = message.LastIndexOf(CallDetailsMarker, StringComparison.Ordinal);
            // For example, "The site number isn't filled in. ... [Call details: GET U.]" gives
            // everything before " [Call details: ". A message without the marker is returned
            // whole.
            return markerAt < 0 ? message : message.Substring(0, markerAt);
        }

        /// <summary>
        /// The one line that turns a triage report from guesswork into evidence: HTTP method, exact URL,
        /// when, as whom, what went in the request and the HTTP status. Appended whenever the call has a URL.
        /// </summary>
        private static string AppendCallDetails(string message, TrialKitCallFacts facts)
        {
            // Without a URL nothing is appended, so StableKey returns such a message unchanged.
            if (facts == null || string.IsNullOrEmpty(facts.Url)) return message;
            StringBuilder details = new StringBuilder();
            details.Append(CallDetailsMarker);
            // The method is trimmed and upper-cased just as in the 401/403 branch, so both show
            // "POST" for an input of " post ".
            if (!string.IsNullOrEmpty(facts.Method)) details.Append(facts.Method.Trim().ToUpperInvariant()).Append(" ");
            details.Append(facts.Url);
            if (!string.IsNullOrEmpty(facts.WhenUtc)) details.Append(" at ").Append(facts.WhenUtc);
            if (!string.IsNullOrEmpty(facts.AuthIdentity)) details.Append(", as ").Append(facts.AuthIdentity);
            if (!string.IsNullOrEmpty(facts.PayloadSummary)) details.Append(", sending ").Append(facts.PayloadSummary);
            // For example, Method "get", Url "U" and HttpStatus 404 with nothing else give " [Call
            // details: GET U -> HTTP 404.]".
            if (facts.HttpStatus != null) details.Append(" -> HTTP ").Append(facts.HttpStatus.Value);
            details.Append(".]");
            // The tail is appended directly, and the marker's leading space separates it from the
            // message.
            return message + details;
        }

        /// <summary>
        /// "post/image/3/40299/..." → "image/3": the operation family a credential's grant list would name.
        /// </summary>
        private static string EndpointFamily(string endpoint)
        {
            // A missing endpoint returns placeholder text instead of throwing, and that text is
            // what appears in the "Ask CDS to add" wording.
            if (string.IsNullOrEmpty(endpoint)) return "(unknown endpoint)";
            // The split is literal, so a leading slash produces an empty first segment and shifts
            // the family by one position.
            string[] segments = endpoint.Split('/');
            // An endpoint with no slash, such as "image", is returned whole as its own family.
            return segments.Length < 2 ? endpoint : segments[0] + "/" + segments[1];
        }

        /// <summary>
        /// A plain-words sentence saying what the denied operation WAS meant to do (the endpoint family
        /// plus the subject's captured form/field), so triage can see the exact operation in the message
        /// and not only in the Details tail. Empty for a family we cannot describe.
        /// </summary>
        private static string DescribeOperation(string family, TrialKitCallFacts facts)
        {
            // Only these three family strings get a sentence, and they are matched exactly and
            // case-sensitively.
            if (family == "image/3")
            {
                // Path positions are fixed: family in segments 0–1, then form, field and record at
                // indexes 2, 3 and 4.
                string[] parts = (facts.Endpoint ?? "").Split('/');
                // Ids from the facts take precedence over path segments. For example,
                // "image/3/40299/12/88" with no facts ids gives form 40299, field 12 and record
                // 88.
                string form = FirstFilled(facts.FormId, parts.Length > 2 ? parts[2] : null);
                string field = FirstFilled(facts.FieldId, parts.Length > 3 ? parts[3] : null);
                // The record comes only from the path, so a shorter endpoint shows "(not set)" for
                // it.
                string record = parts.Length > 4 ? parts[4] : null;
                return "This is the photo upload itself — form " + ValueOr(form) + ", photo field "
                       + ValueOr(field) + ", record " + ValueOr(record) + ". ";
            }
            if (family == "form/17")
            {
                return "This call creates or updates the subject's form record that the photos attach to. ";
            }
            if (family == "form/716")
            {
                return "This call registers a new subject in the study. ";
            }
            // Returning an empty string lets the caller concatenate the result without adding a
            // stray sentence or spacing.
            return "";
        }

        private static string ValueOr(string value)
        {
            // Both null and empty strings display as "(not set)", so a blank setting is visible in
            // the message rather than silently missing.
            return !String.IsNullOrEmpty(value) ? value : "(not set)";
        }

        private static string FirstFilled(string preferred, string fallback)
        {
            // This differs from ?? because an empty preferred value also falls through to the
            // fallback.
            return !String.IsNullOrEmpty(preferred) ? preferred : fallback;
        }
    }
}
