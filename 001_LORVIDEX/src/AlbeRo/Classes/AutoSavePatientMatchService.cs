/*
 * Decides which patient chart an automatically saved PACS image belongs to, or why it cannot be
 * filed yet, and logs telemetry about the outcome. ResolveAsync checks the image's name, EMR id
 * and birth date against a roster, adding candidates from database lookups tier by tier: exact,
 * then swapped names, then review queue. If none of these settles it, ResolveAsync returns a mint
 * reason. ResolveByEvidenceAsync instead tries an exact match driven by the EMR id, then weighs
 * same-name charts with images from the same visit, and returns an attach, review or wait outcome.
 * Both methods convert entities into evaluator candidates through Evaluate, map results back
 * through ResolvePatient, and label the outcome with ResolveSourceKey, while the Track methods and
 * BuildEvidenceDetail turn results into telemetry payloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Patients;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Shared name/EMR/DOB resolution for automatic PACS saves.
    /// </summary>
    internal static class AutoSavePatientMatchService
    {
        /// <summary>
        /// Returns at the first stage that yields a visible patient. The stages are: an exact match
        /// on the roster alone; an exact match after adding the database owner found by name, EMR
        /// and DOB; a swapped-name match when that feature is configured; and finally a
        /// review-queue evaluation. The result carries either Patient, or NeedsReview with the
        /// match result, or a MintReason saying why no chart was chosen.
        /// </summary>
        public static async Task<AutoSavePatientMatchResolution> ResolveAsync(
            Entities.Img img,
            IEnumerable<Entities.Patient> roster,
            Func<string, string, string, long, Task<Entities.Patient>> databaseLookup)
        {
            if (img == null)
                throw new ArgumentNullException(nameof(img));
            // The roster may be null and is then treated as empty, but the lookup delegate is
            // called whenever the roster alone gives no exact match, so it is required.
            if (databaseLookup == null)
                throw new ArgumentNullException(nameof(databaseLookup));

            var sourceKey = ResolveSourceKey(img);
            var claims = new PatientIdentityClaims
            {
                FirstName = img.PatientFirstName,
                LastName = img.PatientLastName,
                DobMillis = img.PatientDob,
                EmrId = img.PatientEmrId,
                Source = sourceKey
            };
            // Copies into a new list so AddCandidate can append or replace entries without
            // touching the caller's roster; null entries are dropped because later lambdas
            // dereference each patient.
            var patients = (roster ?? Enumerable.Empty<Entities.Patient>()).Where(patient => patient != null).ToList();
            // Review stays off for all early passes so a weak candidate cannot end the search with
            // RouteToReview before the database lookups can produce an exact or swapped match.
            var result = Evaluate(claims, patients, reviewEnabled: false);
            var matched = ResolvePatient(result, patients);
            // A T1Exact tier alone is not enough: ResolvePatient returns null when the matched id
            // is hidden or not in the list, and the search then continues.
            if (result.Tier == PatientMatchTier.T1Exact && matched != null)
                return Matched(matched, result, sourceKey);

            // Argument order is last name, first name, EMR, DOB; the swapped pass below passes the
            // first name in the last-name slot.
            var owner = await databaseLookup(img.PatientLastName, img.PatientFirstName, img.PatientEmrId, img.PatientDob).ConfigureAwait(false);
            // AddCandidate replaces any roster entry with the same Id, so the re-evaluation sees
            // the database copy and no duplicate candidate.
            AddCandidate(patients, owner);
            result = Evaluate(claims, patients, reviewEnabled: false);
            matched = ResolvePatient(result, patients);
            if (result.Tier == PatientMatchTier.T1Exact && matched != null)
                return Matched(matched, result, sourceKey);

            if (ConfigService.IsPatientSwappedNameMatchingEnabled())
            {
                // Re-checks the result of the exact pass, since the evaluator may already have
                // rated a roster or database candidate as a swapped-name match before any swapped
                // lookup.
                matched = ResolvePatient(result, patients);
                if (result.Tier == PatientMatchTier.T2SwappedName && matched != null)
                    return Matched(matched, result, sourceKey);

                // Swapping the name arguments lets the database find a chart whose stored first
                // and last names are reversed relative to the image.
                owner = await databaseLookup(img.PatientFirstName, img.PatientLastName, img.PatientEmrId, img.PatientDob).ConfigureAwait(false);
                AddCandidate(patients, owner);
                result = Evaluate(claims, patients, reviewEnabled: false);
                matched = ResolvePatient(result, patients);
                if (result.Tier == PatientMatchTier.T2SwappedName && matched != null)
                    return Matched(matched, result, sourceKey);
            }

            // Review routing is on when configuration enables it globally, or when this image's
            // DOB policy or device profile asks for it.
            var reviewEnabled = ConfigService.IsPatientReviewQueueMatchingEnabled() || SourceRequestsReview(img);
            // This evaluation uses the candidate list as grown by all earlier lookups, and only
            // here may the disposition become RouteToReview.
            result = Evaluate(claims, patients, reviewEnabled);
            if (result.Disposition == PatientMatchDisposition.RouteToReview)
                return new AutoSavePatientMatchResolution { MatchResult = result, SourceKey = sourceKey, NeedsReview = true };
            // When the evaluator gives no mint reason, the tier supplies one: a T2 tier becomes
            // swapped-name-tier-disabled, a T3 tier becomes review-queue-tier-disabled, and any
            // other tier becomes no-candidate.
            var mintReason = result.Evidence?.MintReason;
            if (string.IsNullOrWhiteSpace(mintReason))
                mintReason = result.Tier == PatientMatchTier.T2SwappedName ? "swapped-name-tier-disabled"
                    : result.Tier == PatientMatchTier.T3ReviewQueue ? "review-queue-tier-disabled"
                    : "no-candidate";

            // Neither Patient nor NeedsReview is set here, so MintReason and the match result are
            // the only outcome signals.
            return new AutoSavePatientMatchResolution { MatchResult = result, SourceKey = sourceKey, MintReason = mintReason };
        }

        /// <summary>
        /// Final resolver for images that already have a durable capture receipt.
        /// The caller supplies the exam month rows because that keeps this
        /// service testable without a SQL connection.
        /// </summary>
        public static async Task<AutoSavePatientMatchResolution> ResolveByEvidenceAsync(
            Entities.Img img,
            IEnumerable<Entities.Patient> roster,
            Func<string, string, string, long, Task<Entities.Patient>> databaseLookup,
            Func<string, string, Task<ObservableCollection<Entities.Patient>>> searchByName,
            Func<Guid, Task<ObservableCollection<Entities.Img>>> loadImages)
        {
            // Only img is checked up front; a null delegate fails inside the try block below and
            // ends as a lookup-failed wait.
            if (img == null)
                throw new ArgumentNullException(nameof(img));

            var sourceKey = ResolveSourceKey(img);
            var firstName = img.PatientFirstName;
            var lastName = img.PatientLastName;
            // The guard applies only when the image has a location and the app's active location
            // parses as a Guid; if aLocationId is missing or unparsable, the image is processed
            // here regardless.
            if (img.LocationId != Guid.Empty &&
                Guid.TryParse(App.aLocationId, out var activeLocationId) &&
                activeLocationId != img.LocationId)
            {
                // DICOM Raw already persisted this image for its own clinic's
                // fallback worklist. Advancing another clinic's acquisition or
                // document-number claim here would strand it without creating
                // a visit or EMR document.
                return new AutoSavePatientMatchResolution
                {
                    SourceKey = sourceKey,
                    WaitingForEvidence = true,
                    EvidenceReason = "record-from-another-location"
                };
            }
            try
            {
                // Practice databases that file studies on EMR alone are
                // re-identified on every message before name evidence is even
                // considered. The existing matcher then only gets a name
                // fallback and cannot silently file a different patient under
                // an unusable one.
                if (!string.IsNullOrWhiteSpace(img.PatientEmrId))
                {
                    var directClaims = new PatientIdentityClaims
                    {
                        FirstName = firstName,
                        LastName = lastName,
                        DobMillis = img.PatientDob,
                        EmrId = img.PatientEmrId,
                        Source = sourceKey
                    };
                    // This pass uses its own copy of the roster, so the candidate added from the
                    // database affects only the EMR check.
                    var directRoster = (roster ?? Enumerable.Empty<Entities.Patient>()).Where(patient => patient != null).ToList();
                    var directOwner = await databaseLookup(lastName, firstName, img.PatientEmrId, img.PatientDob).ConfigureAwait(false);
                    AddCandidate(directRoster, directOwner);
                    // Only T1Exact ends the EMR pass; any weaker tier falls through to the
                    // same-name evidence path, not to swapped-name or review tiers.
                    var directEvaluation = Evaluate(directClaims, directRoster, reviewEnabled: false);
                    var directPatient = ResolvePatient(directEvaluation, directRoster);
                    if (directEvaluation.Tier == PatientMatchTier.T1Exact && directPatient != null)
                        return Matched(directPatient, directEvaluation, sourceKey);
                }

                var sameName = await searchByName(firstName, lastName).ConfigureAwait(false);
                var sameNameCount = sameName?.Count ?? 0;
                // Twenty or more rows mark the name search as possibly truncated. The flag is
                // passed to Decide and also turns off visit collection.
                var searchReachedCap = sameNameCount >= 20;
                // Narrows the search rows through the rule class, which gets selectors for first
                // name, last name and hidden flag so it can work on any row type.
                var exactNameRows = NameAndSameDayRule.ExactNameRows(
                    sameName,
                    firstName,
                    lastName,
                    row => row.Firstname,
                    row => row.Lastname,
                    row => row.IsHidden);

                var evidenceCandidates = new List<NameEvidenceCandidate>();
                // Chart images are loaded only when the search was not capped, the image has an
                // exam time, and there are at most five exact-name charts, which bounds loadImages
                // to five calls. For example, three same-name charts with an exam time of 0 still
                // become candidates, but with empty image lists.
                var collectVisits = !searchReachedCap &&
                    img.PatientEvidenceExamMillis > 0 &&
                    exactNameRows.Count <= 5;
                foreach (var row in exactNameRows)
                {
                    var visits = new List<NameEvidenceImage>();
                    // A chart whose EMR number disagrees with the image's is still added as a
                    // candidate, but with no images, so it cannot supply same-visit evidence.
                    if (collectVisits && !NameAndSameDayRule.ChartNumberDisagrees(img.PatientEmrId, row.EMRId))
                    {
                        var chartImages = await loadImages(row.Id).ConfigureAwait(false);
                        foreach (var chartImage in chartImages)
                        {
                            // Only capture time, device and hidden flag are carried over; these
                            // are the per-visit fields Decide receives.
                            visits.Add(new NameEvidenceImage
                            {
                                CaptureMillis = chartImage.CaptureDate,
                                DeviceId = chartImage.DeviceId,
                                IsHidden = chartImage.IsHidden
                            });
                        }
                    }
                    evidenceCandidates.Add(new NameEvidenceCandidate
                    {
                        Id = row.Id,
                        FirstName = row.Firstname,
                        LastName = row.Lastname,
                        IsHidden = row.IsHidden,
                        Images = visits
                    });
                }

                // The rule receives the current UTC time and the local time zone as arguments
                // instead of reading them itself.
                var decision = NameAndSameDayRule.Decide(
                    img.PatientEvidenceExamMillis,
                    img.DeviceId,
                    evidenceCandidates,
                    searchReachedCap,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    TimeZoneInfo.Local);

                // Example: a decision with ExactNames 2 and WithEvidence 1 yields "reason=...
                // sameName=2 withSameVisitImage=1", which is attached to every outcome below as
                // ReviewEvidence.
                var evidenceDetail = $"reason={decision.Reason} sameName={decision.ExactNames} withSameVisitImage={decision.WithEvidence}";
                switch (decision.Outcome)
                {
                    case NameEvidenceOutcome.Attach:
                        // Even a settled name-and-visit match goes to review when the source asks
                        // for it, as the user-facing reason explains: the device is set to ask
                        // before saving a name without a birth date.
                        if (SourceRequestsReview(img))
                        {
                            return new AutoSavePatientMatchResolution
                            {
                                SourceKey = sourceKey,
                                NeedsReview = true,
                                EvidenceReason = decision.Reason,
                                ReviewEvidence = evidenceDetail,
                                ReviewReason = $"The file names {firstName} {lastName}, and this device is set to ask before saving a name with no birth date. Choose the patient before saving."
                            };
                        }
                        // decision.PatientId must be one of exactNameRows; if it is not, First
                        // throws and the catch below returns a lookup-failed wait instead of
                        // attaching. The NameSameVisit tier distinguishes this attach from
                        // evaluator matches.
                        return new AutoSavePatientMatchResolution
                        {
                            Patient = exactNameRows.First(row => row.Id == decision.PatientId),
                            SourceKey = sourceKey,
                            EvidenceReason = decision.Reason,
                            EvidenceTier = "NameSameVisit",
                            ReviewEvidence = evidenceDetail
                        };
                    case NameEvidenceOutcome.NeedsPerson:
                        return new AutoSavePatientMatchResolution
                        {
                            SourceKey = sourceKey,
                            NeedsReview = true,
                            EvidenceReason = decision.Reason,
                            ReviewEvidence = evidenceDetail,
                            ReviewReason = $"The file names {firstName} {lastName}, and that does not settle which chart it belongs to. Choose the patient before saving."
                        };
                    // Any other outcome leaves the image waiting for more evidence rather than
                    // picking a chart.
                    default:
                        return new AutoSavePatientMatchResolution
                        {
                            SourceKey = sourceKey,
                            WaitingForEvidence = true,
                            EvidenceReason = decision.Reason,
                            ReviewEvidence = evidenceDetail
                        };
                }
            }
            catch (Exception ex)
            {
                // Failures from the lookups, the rule or result building all land here; the image
                // is left waiting, and the exception is logged with its image id and source.
                App.LogTelemetry("AutoSave evidence lookup failed", ex, new Dictionary<string, string>
                {
                    { "imageId", img.Id.ToString() },
                    { "source", sourceKey ?? string.Empty }
                });
                return new AutoSavePatientMatchResolution
                {
                    SourceKey = sourceKey,
                    WaitingForEvidence = true,
                    EvidenceReason = "lookup-failed"
                };
            }
        }

        /// <summary>
        /// Review is requested when the image's DOB policy is ReviewQueue (compared
        /// case-insensitively) or when the device profile for this source says so; Guid.Empty is
        /// passed as a null device id.
        /// </summary>
        private static bool SourceRequestsReview(Entities.Img img)
        {
            return string.Equals(img.PatientInterpretationDobPolicy, "ReviewQueue", StringComparison.OrdinalIgnoreCase)
                || DeviceInterpretationProfileService.ShouldRouteToReviewQueue(
                    img.PatientInterpretationSourceKey,
                    img.DeviceId == Guid.Empty ? null : img.DeviceId.ToString(),
                    img.DeviceName);
        }

        /// <summary>
        /// Null image or resolution fields are logged as empty strings, so this accepts partial
        /// data.
        /// </summary>
        public static void TrackWaitingForEvidence(Entities.Img img, AutoSavePatientMatchResolution resolution)
        {
            App.LogTelemetry("AutoSaveWaitingForEvidence", null, new Dictionary<string, string>
            {
                { "imageId", img?.Id.ToString() ?? string.Empty },
                { "source", resolution?.SourceKey ?? string.Empty },
                { "reason", resolution?.EvidenceReason ?? string.Empty },
                { "detail", resolution?.ReviewEvidence ?? string.Empty },
                { "name", img?.Name ?? string.Empty }
            });
        }

        /// <summary>
        /// Flattens a match result into one log string. Each candidate becomes its id, names, EMR
        /// and DOB millis separated by pipes, followed by the evaluator's flags, and candidates are
        /// joined by semicolons. For example, a candidate without EMR or DOB appears as
        /// "id|first|last|||direct=True|swapped=False|...".
        /// </summary>
        public static string BuildEvidenceDetail(PatientMatchResult result)
        {
            if (result?.Evidence == null)
                return "evidence=missing";
            var candidates = string.Join(";", result.Evidence.Candidates.Select(item =>
                $"{item.Candidate.Id}|{item.Candidate.FirstName}|{item.Candidate.LastName}|{item.Candidate.EmrId ?? string.Empty}" +
                $"|{(item.Candidate.DobMillis.HasValue ? item.Candidate.DobMillis.Value.ToString() : string.Empty)}" +
                $"|direct={item.DirectNameExact}|swapped={item.SwappedNameExact}|emr={item.EmrExact}" +
                $"|dob={item.DobDayExact}|dobConflict={item.DobContradiction}"));
            return "summary=" + (result.Evidence.Summary ?? string.Empty)
                + " tier=" + result.Tier.ToString()
                + " disposition=" + result.Disposition.ToString()
                + " source=" + (result.Evidence.Source ?? string.Empty)
                + " candidates=" + candidates;
        }

        public static void TrackMatched(
            Entities.Img img,
            Entities.Patient patient,
            PatientMatchResult matchResult,
            string sourceKey,
            AutoSaveCreateGateMetrics gateMetrics = null,
            string evidenceTier = null)
        {
            // The tier label is the explicit evidenceTier when given, such as the NameSameVisit
            // value set by ResolveByEvidenceAsync. Otherwise it is SwappedName for a T2 result and
            // Exact for anything else, including a null result.
            var swappedApplied = matchResult?.Tier == PatientMatchTier.T2SwappedName;
            var payload = new Dictionary<string, string>
            {
                { "tier", evidenceTier ?? (swappedApplied ? "SwappedName" : "Exact") },
                { "swappedApplied", swappedApplied.ToString() },
                { "source", sourceKey ?? string.Empty },
                { "imageId", img?.Id.ToString() ?? string.Empty },
                { "patientId", patient?.Id.ToString() ?? string.Empty },
                { "patientFirstName", patient?.Firstname ?? string.Empty },
                { "patientLastName", patient?.Lastname ?? string.Empty },
                { "patientEmrId", patient?.EMRId ?? string.Empty },
                { "evidence", BuildEvidenceDetail(matchResult) },
                { "unifiedDeviceId", img == null || img.DeviceId == Guid.Empty ? string.Empty : img.DeviceId.ToString() },
                { "route", string.IsNullOrEmpty(img?.SaveRoute) ? "unknown" : img.SaveRoute }
            };
            // callingAe and the gate fields are added only when present, so the payload's key set
            // varies between events.
            if (!string.IsNullOrEmpty(img?.SaveCallingAe))
                payload["callingAe"] = img.SaveCallingAe;
            if (gateMetrics != null)
            {
                // Invariant culture keeps the wait time free of locale-specific number formatting.
                payload["gateWaitMs"] = gateMetrics.GateWaitMs.ToString(System.Globalization.CultureInfo.InvariantCulture);
                payload["gateHit"] = gateMetrics.GateHit.ToString();
            }
            App.LogTelemetry("PatientMatched", null, payload);
            // The device profile records the same tier label as the telemetry event, keyed by
            // source.
            DeviceInterpretationProfileService.RecordPatientMatch(sourceKey, evidenceTier ?? (swappedApplied ? "SwappedName" : "Exact"));
        }

        public static void TrackNeedsReview(Entities.Img img, AutoSavePatientMatchResolution resolution)
        {
            // Null image or resolution values are logged as empty strings, and BuildEvidenceDetail
            // reports evidence=missing when there is no match result.
            App.LogTelemetry("PatientMatchNeedsReview", null, new Dictionary<string, string>
            {
                { "imageId", img?.Id.ToString() ?? string.Empty },
                { "source", resolution?.SourceKey ?? string.Empty },
                { "firstName", img?.PatientFirstName ?? string.Empty },
                { "lastName", img?.PatientLastName ?? string.Empty },
                { "emrId", img?.PatientEmrId ?? string.Empty },
                { "dobMillis", img == null ? string.Empty : img.PatientDob.ToString() },
                { "evidence", BuildEvidenceDetail(resolution?.MatchResult) }
            });
        }

        /// <summary>
        /// Converts each entity to a PatientMatchCandidate lazily through Select and hands the
        /// sequence to the evaluator; hidden charts are passed with IsHidden set rather than
        /// removed.
        /// </summary>
        private static PatientMatchResult Evaluate(
            PatientIdentityClaims claims,
            IEnumerable<Entities.Patient> patients,
            bool reviewEnabled)
        {
            return PatientMatchEvidenceEvaluator.Evaluate(
                claims,
                patients.Select(patient => new PatientMatchCandidate
                {
                    Id = patient.Id,
                    FirstName = patient.Firstname,
                    LastName = patient.Lastname,
                    DobMillis = patient.DOB,
                    EmrId = patient.EMRId,
                    IsHidden = patient.IsHidden
                }),
                reviewEnabled);
        }

        /// <summary>
        /// Maps the evaluator's chosen candidate back to its entity by Id and returns null when
        /// nothing was chosen or the entity is hidden, so callers treat a hidden match as no match.
        /// </summary>
        private static Entities.Patient ResolvePatient(PatientMatchResult result, IEnumerable<Entities.Patient> patients)
        {
            if (result?.Patient == null)
                return null;

            return patients.FirstOrDefault(patient => patient != null && patient.Id == result.Patient.Id && !patient.IsHidden);
        }

        /// <summary>
        /// Null or hidden lookups are ignored; an existing entry with the same Id is replaced in
        /// place, keeping its position, and otherwise the candidate is appended.
        /// </summary>
        private static void AddCandidate(List<Entities.Patient> patients, Entities.Patient candidate)
        {
            if (candidate == null || candidate.IsHidden)
                return;

            var existingIndex = patients.FindIndex(patient => patient != null && patient.Id == candidate.Id);
            if (existingIndex >= 0)
                patients[existingIndex] = candidate;
            else
                patients.Add(candidate);
        }

        private static AutoSavePatientMatchResolution Matched(Entities.Patient patient, PatientMatchResult result, string sourceKey)
        {
            return new AutoSavePatientMatchResolution
            {
                Patient = patient,
                MatchResult = result,
                SourceKey = sourceKey
            };
        }

        /// <summary>
        /// Source key precedence: the trimmed interpretation source key, then the device Guid as a
        /// string, then the trimmed device name, and "autosave" when all are blank.
        /// </summary>
        private static string ResolveSourceKey(Entities.Img img)
        {
            if (!string.IsNullOrWhiteSpace(img.PatientInterpretationSourceKey))
                return img.PatientInterpretationSourceKey.Trim();
            if (img.DeviceId != Guid.Empty)
                return img.DeviceId.ToString();
            return string.IsNullOrWhiteSpace(img.DeviceName) ? "autosave" : img.DeviceName.Trim();
        }
    }
}
