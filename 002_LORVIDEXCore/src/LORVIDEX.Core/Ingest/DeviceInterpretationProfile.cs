using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Site-configured interpretation behavior keyed by the stored, normalized
    /// source key. One key may map to one or many device names; device names do
    /// not identify a capture workstation or unique interpretation profile.
    /// Date-only policies are backed by verified exact index datetimes or an
    /// explicit non-advancing review queue.
    /// </summary>
    public sealed class DeviceInterpretationProfile
    {
        public string SourceKey { get; set; }
        public DeviceNameOrder NameOrder { get; set; }
        public string IdDomainLabel { get; set; }
        public DeviceDobPolicy DobPolicy { get; set; }
        /// <summary>
        /// How unassigned files from this profile are handled.
        /// </summary>
        public NoPatientBehavior NoPatientBehavior { get; set; }
        public bool NoPatientBehaviorSetByUser { get; set; }
        /// <summary>This capture folder's "all unassigned" web-push override,
        /// or UseSiteSetting to inherit the site setting.</summary>
        public UnassignedWebPush UnassignedWebPush { get; set; }
        public DeviceFilenameTemplate FilenameTemplate { get; set; }
        public DeviceInterpretationProfile()
        {
        }
    }

    /// <summary>
    /// The resolved No-Patient hold for ONE file: which behaviour applies
    /// and the stable reason the diagnostics screen shows. Value type because
    /// every callsite needs both together and no persistence needs identity.
    /// </summary>
    public struct NoPatientHoldDecision
    {
        public NoPatientHoldDecision(NoPatientHoldRule rule, string why)
        {
            Rule = rule;
            Why = why ?? string.Empty;
        }
        public NoPatientHoldRule Rule { get; }
        public string Why { get; }
        // "Held" includes SiteSetting explicitly: that is the case where
        // both the switch and the file name are on and disagree, and the
        // switch certainly would not say Ignored instead.
        public bool Held => Rule != NoPatientHoldRule.None;
    }

    /// <summary>
    /// Where a patient-less file ends up: the old rule-4 ingest-only short-hold
    /// or the device profile's honest "hold for open patient, then name by
    /// exam time". A Decide() result says WHY this file is or isn't held; the
    /// two callsites (engine's StagePolicyCore/pending hold, the runner's
    /// transfer-safe predicate) ask three separate small questions instead and
    /// must not diverge, so each stays separate and pure.
    /// </summary>
    public static class NoPatientHoldPolicy
    {
        public static long ComputeHoldUntilUtcMillis(DeviceInterpretationProfile profile,
            System.DateTimeOffset nowUtc)
        {
            if (profile == null || profile.NoPatientBehavior !=
                NoPatientBehavior.HoldForOpenPatient) return 0L;
            return nowUtc.Add(HoldWindow).ToUnixTimeMilliseconds();
        }
        /// <summary>Same as the profile overload, but for the site/folder
        /// decision the caller already resolved. <see cref="Decide"/> - one
        /// resolution shared by staging, the summary and the lease fence.</summary>
        public static long ComputeHoldUntilUtcMillis(NoPatientHoldDecision decision,
            System.DateTimeOffset nowUtc)
        {
            if (!decision.Held) return 0L;
            return nowUtc.Add(HoldWindow).ToUnixTimeMilliseconds();
        }
        /// <summary>Default (and migrated) root-inbox behaviour: hold.</summary>
        public const bool SiteSwitchDefault = true;
        /// <summary>The stored key of the one root non-device row.</summary>
        public const string RootInboxSourceKey = "INBOX";
        /// <summary>The site switch: hold for the profile, or ignore.</summary>
        public static bool IsSiteSwitchOn(DeviceInterpretationProfile rootInboxProfile)
        {
            return rootInboxProfile == null || rootInboxProfile.NoPatientBehavior ==
                NoPatientBehavior.HoldForOpenPatient;
        }
        /// <summary>Whether this folder made its OWN choice, as opposed to
        /// inheriting. The one place this rule lives: every surface that
        /// stores one (the register, the batch apply to many folders, the
        /// drag copy) decides with this, so they cannot drift apart.</summary>
        public static bool IsFolderChoice(DeviceInterpretationProfile folderProfile)
        {
            return folderProfile != null && (folderProfile.NoPatientBehaviorSetByUser ||
                folderProfile.NoPatientBehavior == NoPatientBehavior.HoldForOpenPatient);
        }
        /// <summary>Any letter or any non-zero digit counts as patient
        /// information; empty values and zeros alone do not.</summary>
        public static bool CarriesPatientIdentity(params string[] values)
        {
            if (values == null) return false;
            foreach (var value in values)
            {
                if (string.IsNullOrEmpty(value)) continue;
                foreach (var character in value)
                {
                    if (char.IsLetter(character)) return true;
                    if (char.IsDigit(character) && character != '0') return true;
                }
            }
            return false;
        }
        public static bool FollowsSiteDefault(DeviceInterpretationProfile folderProfile,
            DeviceInterpretationProfile rootInboxProfile)
        {
            return !IsFolderChoice(folderProfile) && rootInboxProfile == null;
        }
        /// <summary>What the site switch shows: the stored root setting when
        /// there is one, otherwise off exactly when the site sends unassigned
        /// files to the web.</summary>
        public static bool IsSiteSwitchShownOn(DeviceInterpretationProfile rootInboxProfile,
            bool siteSendsUnassignedToWeb)
        {
            if (rootInboxProfile != null) return IsSiteSwitchOn(rootInboxProfile);
            return !siteSendsUnassignedToWeb;
        }
        /// <summary>One decision a file acts on. Every consumer - the pass,
        /// the lease fence, the promotion and the queue summary - asks this,
        /// so none can resolve the same file differently.
        ///
        /// A folder choice decides first; otherwise the site switch picks
        /// between the two arms:
        /// <list type="bullet">
        /// <item><description><b>Switch off</b>: an unnameable unassigned file is
        /// not held.</description></item>
        /// <item><description><b>Switch on</b>: the baseline holds it; reaching the
        /// web's unassigned list, patient information or an older exam may
        /// release it.</description></item>
        /// </list>
        /// <para>
        /// This function only decides; it creates no summary entry and no
        /// warning, so a file that later becomes identifiable is never left
        /// marked as a problem.
        /// </para></summary>
        public static NoPatientHoldDecision Decide(DeviceInterpretationProfile folderProfile,
            DeviceInterpretationProfile rootInboxProfile, bool carriesPatientIdentity,
            bool olderExam, bool reachesWebUnassigned)
        {
            if (IsFolderChoice(folderProfile))
            {
                // A folder choice is authoritative for its subtree.
                if (folderProfile.NoPatientBehavior != NoPatientBehavior.HoldForOpenPatient)
                    return new NoPatientHoldDecision(
                        NoPatientHoldRule.None, "folder-off");
                return new NoPatientHoldDecision(
                    NoPatientHoldRule.FolderSetting, "folder-setting");
            }
            if (!IsSiteSwitchOn(rootInboxProfile))
                return new NoPatientHoldDecision(
                    NoPatientHoldRule.None, "switch-off");
            if (rootInboxProfile == null && reachesWebUnassigned)
                return new NoPatientHoldDecision(
                    NoPatientHoldRule.None, "goes-to-web");
            if (carriesPatientIdentity)
                return new NoPatientHoldDecision(
                    NoPatientHoldRule.None, "has-patient-info");
            if (olderExam)
                return new NoPatientHoldDecision(
                    NoPatientHoldRule.None, "older-exam");
            if (rootInboxProfile != null)
                return new NoPatientHoldDecision(
                    NoPatientHoldRule.SiteSetting, "site-setting");
            return new NoPatientHoldDecision(
                NoPatientHoldRule.SiteDefault, "site-default");
        }
        /// <summary>Whether this file reads as an identity-less file its
        /// arrival time must answer for; see
        /// <see cref="DeviceInterpretationProfile.NoPatientBehavior"/>.
        ///
        /// A FOLDER choice asks
        /// nothing: the folder decides, and asking in passing would ask about
        /// a file the operator has already decided about.</summary>
        public static bool NeedsExamDay(DeviceInterpretationProfile folderProfile,
            DeviceInterpretationProfile rootInboxProfile, bool carriesPatientIdentity,
            bool reachesWebUnassigned)
        {
            return !IsFolderChoice(folderProfile)
                && IsSiteSwitchOn(rootInboxProfile)
                && !carriesPatientIdentity
                && !(rootInboxProfile == null && reachesWebUnassigned);
        }
        public static bool IsHeld(long holdUntilUtcMillis,
            bool hasPatient, bool ignored, bool cloudRecordCreated,
            System.DateTimeOffset nowUtc)
        {
            return holdUntilUtcMillis > 0 && !hasPatient && !ignored
                && !cloudRecordCreated && nowUtc.ToUnixTimeMilliseconds() < holdUntilUtcMillis;
        }
        public static readonly System.TimeSpan HoldWindow = System.TimeSpan.FromHours(12);

        /// <summary>Whether the web pushes still-unassigned files for files that
        /// reach it:
        /// this capture folder's override if it made one, otherwise the one
        /// site setting. The parameter-less site step is <c>siteSetting</c>;
        /// one place composes both, so the two callers cannot drift apart.</summary>
        public static bool IsWebPushEnabled(
            DeviceInterpretationProfile profile, bool siteSetting)
        {
            var preference = profile == null
                ? UnassignedWebPush.UseSiteSetting : profile.UnassignedWebPush;
            switch (preference)
            {
                case UnassignedWebPush.Always:
                    return true;
                case UnassignedWebPush.Never:
                    return false;
                default:
                    return siteSetting;
            }
        }
    }

    /// <summary>
    /// Durable local learning state for a source key. Every existing site profile
    /// is preserved as human-controlled customization regardless of its stored
    /// metadata. Only unseen keys use reviewed metadata from the current app
    /// version's immutable catalog (including exact source aliases).
    /// </summary>
    public sealed class DeviceProfileLearningState
    {
        public string SourceKey { get; set; }
        // session-scoped; the counter is not persisted (device_profile_learning)
        public int ConsecutiveSwappedMatches { get; set; }
        public bool SuggestionDismissed { get; set; }
        // raised once per match episode; clears when the status stops showing the swap
        public bool SuggestionVisible { get; set; }
        public DeviceProfileLearningState() { }
    }

    public static class DeviceInterpretationProfileRules
    {
        /// <summary>Matches of the same source key to Patients before the register
        /// offers "looks swapped for this device - switch?" (agreed no-nag:
        /// one suggestion per key until dismissed/acted on).</summary>
        public const int SwappedNameSuggestionThreshold = 5;
        public static string NormalizeSourceKey(string sourceKey)
        {
            // Source keys index the runner's hot queue path (the
            // idx_file_queue_profile covering index) and the register dictionary.
            // Normalizing at every boundary keeps a mixed-case write from silently
            // missing its own runtime profile.
            return string.IsNullOrWhiteSpace(sourceKey)
                ? string.Empty
                : sourceKey.Trim().ToUpperInvariant();
        }

        public static System.Collections.Generic.Dictionary<string, string> Apply(
            System.Collections.Generic.IReadOnlyDictionary<string, string> parsedData,
            DeviceInterpretationProfile profile)
        {
            if (parsedData == null) return null;
            var effective = parsedData.ToDictionary(pair => pair.Key, pair => pair.Value,
                System.StringComparer.OrdinalIgnoreCase);
            if (profile == null) return effective;
            if (profile.NameOrder == DeviceNameOrder.Swapped)
            {
                string firstName, lastName;
                effective.TryGetValue("firstname", out firstName);
                effective.TryGetValue("lastname", out lastName);
                if (effective.ContainsKey("firstname") ||
                    effective.ContainsKey("lastname"))
                {
                    effective["firstname"] = lastName;
                    effective["lastname"] = firstName;
                }
            }
            var normalizedKey = NormalizeSourceKey(profile.SourceKey);
            if (normalizedKey.Length > 0)
                effective["interpretationsourcekey"] = normalizedKey;
            if (!string.IsNullOrWhiteSpace(profile.IdDomainLabel))
                effective["iddomainlabel"] = profile.IdDomainLabel.Trim();
            effective["dobpolicy"] = profile.DobPolicy.ToString();
            return effective;
        }

        /// <summary>Allowlisted source data may be supplied by a device profile's
        /// reviewed template. It never promotes caller-supplied JSON, injects cloud
        /// fields or resolves filenames; the same allowlist guards every branch.</summary>
        static readonly System.Collections.Generic.HashSet<string> AllowedTemplateFields =
            new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase)
        {
            "firstname", "lastname", "middlename", "prefix", "suffix",
            "emrid", "dob", "capturedate", "eye", "sex", "gender", "device",
            "modality"
        };

        // Reviewed allowlisted data patterns only. Ambiguous US short dates remain
        // invalid; template order decides which date field an input segment feeds.
        static readonly string[] TemplateDobFormats = {
            "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy_MM_dd",
            "MMddyyyy", "MM-dd-yyyy", "MM.dd.yyyy", "M-d-yyyy", "ddMMyyyy"
        };
        static readonly string[] TemplateCaptureDateFormats = {
            "yyyyMMdd-HHmmss", "yyyyMMddHHmmss", "yyyyMMdd_HHmmss",
            "yyyy-MM-dd HH-mm-ss", "yyyy-MM-ddTHH-mm-ss", "yyyy-MM-ddTHH_mm_ss",
            "yyyyMMdd-HHmm", "yyyyMMdd", "yyyy-MM-dd", "MM-dd-yyyy", "MMddyyyy"
        };
        public static bool TryParseFilenameTemplate(string fileNameWithoutExtension,
            DeviceInterpretationProfile profile,
            out System.Collections.Generic.Dictionary<string, string> parsedData)
        {
            parsedData = null;
            var template = profile?.FilenameTemplate;
            if (template == null || string.IsNullOrEmpty(template.Delimiter) ||
                template.PositionToField == null || template.PositionToField.Count == 0)
                return false;
            var segments = StripTrailingDeviceMarker(
                    fileNameWithoutExtension ?? string.Empty)
                .Split(new[] { template.Delimiter }, System.StringSplitOptions.None);
            var result = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in template.PositionToField.OrderBy(pair => pair.Key))
            {
                // A stale reviewed filter must not turn a different format into source
                // data. Unknown fields fail the whole property-bag filter closed.
                var templateField = string.IsNullOrWhiteSpace(mapping.Value)
                    ? string.Empty : mapping.Value.Trim().ToLowerInvariant();
                if (mapping.Key < 0 || mapping.Key >= segments.Length ||
                    !AllowedTemplateFields.Contains(templateField))
                {
                    parsedData = null;
                    return false;
                }
                // A profile must stay a one-to-one source-field map. In particular
                // sex/gender cannot have a second writer (CamelCase gender), and
                // no field may signal both the name and swapped-name tiers.
                if (result.ContainsKey(templateField))
                {
                    parsedData = null;
                    return false;
                }
                result[templateField] = segments[mapping.Key];
            }
            NormalizeTemplateDate(result, "dob",
                TemplateDobFormats, dob: true);
            NormalizeTemplateDate(result, "capturedate",
                TemplateCaptureDateFormats, dob: false);
            NormalizeTemplateEye(result);
            NoteIdentityEvidence(result, fileNameWithoutExtension,
                template.Delimiter);
            parsedData = Apply(result, profile);
            return true;
        }

        /// <summary>The two facts a handoff marker can stand in for:
        /// capture time from a file ending in the exam-clock suffix, applied
        /// only when the template left it unset (a filesystem date is
        /// copy/download telemetry, never effective time), and the Phoenix
        /// patient number, moved to the device patient id once the reviewed
        /// columns rest on that number alone.</summary>
        internal static void NoteIdentityEvidence(
            System.Collections.Generic.Dictionary<string, string> result,
            string fileNameWithoutExtension, string delimiter)
        {
            string dob;
            long dobMillis;
            bool dobResolved = result.TryGetValue("dob", out dob)
                && long.TryParse(dob, out dobMillis) && dobMillis != 0;
            string emr;
            bool phoenixOnly = result.TryGetValue("emrid", out emr) &&
                PhoenixExportName.IsPhoenixPatientNumber(emr);
            System.DateTime examTime;
            bool hasExamTime = PhoenixExportName.TryReadExamTime(
                fileNameWithoutExtension, out examTime);
            // Named identity -> number identity is a REROUTE, not a repair: the
            // owner is found by number or never found at all, so the bytes and
            // the filename can still fill the columns.
            if (!hasExamTime && !(phoenixOnly && delimiter == "^"))
            {
                if (!result.ContainsKey("eye")) NoteNewlyAbleToCreatePatient(result);
                return;
            }
            if (hasExamTime && !result.ContainsKey("capturedate"))
                result["capturedate"] =
                    IngestDateParsing.ConvertDateTimeToMillis(examTime)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (phoenixOnly)
            {
                result["devicepatientid"] = emr.Trim();
                result["emrid"] = string.Empty;
            }
            // A file the filename cannot date settles under the NEIGHBOUR rule
            // (IngestDateParsing.CanSettleWithoutDob) only in a queue that has
            // a patient; the runner guard's "Can create certain patients" test
            // must agree with that rule before it releases the file.
            if (!dobResolved) result["evidencerequired"] = "true";
        }

        /// <summary>A reviewed template may supply both names and a patient
        /// number but no DOB; such a file is marked as needing more
        /// evidence.</summary>
        internal static void NoteNewlyAbleToCreatePatient(
            System.Collections.Generic.Dictionary<string, string> result)
        {
            string value;
            bool names = result.TryGetValue("firstname", out value)
                && !string.IsNullOrWhiteSpace(value)
                && result.TryGetValue("lastname", out value)
                && !string.IsNullOrWhiteSpace(value);
            bool number = result.TryGetValue("emrid", out value)
                && !string.IsNullOrWhiteSpace(value);
            long dob;
            bool dobResolved = result.TryGetValue("dob", out value)
                && long.TryParse(value, out dob) && dob != 0;
            if (names && number && !dobResolved)
                result["evidencerequired"] = "true";
        }

        internal static bool ReadsBothNames(
            System.Collections.Generic.IReadOnlyDictionary<string, string> parsed)
        {
            string value;
            return parsed != null
                && parsed.TryGetValue("lastname", out value)
                && !string.IsNullOrWhiteSpace(value)
                && parsed.TryGetValue("firstname", out value)
                && !string.IsNullOrWhiteSpace(value);
        }

        internal static bool TemplateReadsEye(DeviceInterpretationProfile profile)
        {
            var template = profile?.FilenameTemplate;
            return template?.PositionToField != null
                && template.PositionToField.Values.Any(field => string.Equals(
                    (field ?? string.Empty).Trim(), "eye", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The mapped segments are realigned after FilenameResolver's
        /// Phoenix detector removes its trailing stamp island, so offending
        /// positions refer to an always-present prefix rather than a normal
        /// name's optional two-segment tail.</summary>
        internal static string StripTrailingDeviceMarker(string fileNameWithoutExtension)
        {
            int markerStart = fileNameWithoutExtension
                .LastIndexOf("_-", System.StringComparison.Ordinal);
            return markerStart >= 0 && fileNameWithoutExtension.Length - markerStart > 4
                && fileNameWithoutExtension.EndsWith(
                    "-_", System.StringComparison.Ordinal)
                ? fileNameWithoutExtension.Substring(0, markerStart)
                : fileNameWithoutExtension;
        }

        internal static void NormalizeTemplateEye(
            System.Collections.Generic.Dictionary<string, string> result)
        {
            string raw;
            if (!result.TryGetValue("eye", out raw)) return;
            var normalized = (raw ?? string.Empty).Trim().ToUpperInvariant();
            int separator = normalized.IndexOf('_');
            if (separator > 0) normalized = normalized.Substring(0, separator);
            if (normalized == "R" || normalized == "OD" || normalized == "RIGHT")
                result["eye"] = "OD";
            else if (normalized == "L" || normalized == "OS" || normalized == "LEFT")
                result["eye"] = "OS";
            else result["eye"] = "OU";
        }

        internal static void NormalizeTemplateDate(
            System.Collections.Generic.Dictionary<string, string> result, string field,
            string[] formats, bool dob)
        {
            string raw;
            if (!result.TryGetValue(field, out raw)) return;
            System.DateTime parsed;
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            if (!string.IsNullOrWhiteSpace(raw) && System.DateTime.TryParseExact(
                    raw.Trim(), formats, culture,
                    System.Globalization.DateTimeStyles.None, out parsed)
                && !IsAmbiguousDate(raw.Trim(), formats, culture, parsed))
            {
                var millis = dob
                    ? IngestDateParsing.ConvertDOBToMillis(parsed)
                    : IngestDateParsing.ConvertDateTimeToMillis(parsed);
                result[field] = millis.ToString(culture);
            }
            else
                // A wrong customer field pattern is a site mistake, not source
                // evidence, so the raw value is dropped.
                result.Remove(field);
        }

        private static bool IsAmbiguousDate(string raw, string[] formats,
            System.Globalization.CultureInfo culture, System.DateTime parsed)
        {
            foreach (var format in formats)
            {
                System.DateTime other;
                if (System.DateTime.TryParseExact(raw, format, culture,
                        System.Globalization.DateTimeStyles.None, out other)
                    && other.Year == parsed.Year && other != parsed)
                    return true;
            }
            return false;
        }

        /// <summary>Whether this profile's dates go to the review queue.</summary>
        public static bool ShouldRouteToReviewQueue(DeviceInterpretationProfile profile)
        {
            return profile != null && profile.DobPolicy == DeviceDobPolicy.ReviewQueue;
        }

        /// <summary>
        /// Which identity evidence accepted a [Before] row. A swapped accept
        /// repeats the site's swap, so it is the one signal safe to LEARN -
        /// T3/T4 identity checks must stay evidence-driven.
        /// </summary>
        public static bool IsSwappedNameMatchTier(string matchTier)
        {
            return string.Equals(matchTier, "SwappedName", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(matchTier, "T2SwappedName", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Record one match outcome against the device's learning state and
        /// return the new state. Swapped-name accepts extend the streak and
        /// raise the suggestion once per episode, dismissal is permanent, and
        /// every other outcome means the site is filing consistently again -
        /// the streak and the visible flag reset together. The one rule the
        /// deduction trigger calls and the tests lock.
        /// </summary>
        public static DeviceProfileLearningState RecordMatch(
            DeviceProfileLearningState current, string sourceKey, bool wasSwappedNameMatch)
        {
            var key = NormalizeSourceKey(sourceKey);
            var state = new DeviceProfileLearningState
            {
                SourceKey = key,
                ConsecutiveSwappedMatches = current == null ? 0 : current.ConsecutiveSwappedMatches,
                SuggestionDismissed = current != null && current.SuggestionDismissed,
                SuggestionVisible = current != null && current.SuggestionVisible
            };
            if (!wasSwappedNameMatch)
            {
                state.ConsecutiveSwappedMatches = 0;
                state.SuggestionVisible = false;
                return state;
            }
            state.ConsecutiveSwappedMatches = System.Math.Min(int.MaxValue,
                state.ConsecutiveSwappedMatches + 1);
            state.SuggestionVisible = !state.SuggestionDismissed
                && state.ConsecutiveSwappedMatches >= SwappedNameSuggestionThreshold;
            return state;
        }

        /// <summary>
        /// The operator refused the proposal for this source key. The flag is
        /// permanent for the key, so the suggestion never comes back; the
        /// streak is kept as it was.
        /// </summary>
        public static DeviceProfileLearningState DismissSuggestion(
            DeviceProfileLearningState current)
        {
            return new DeviceProfileLearningState
            {
                SourceKey = NormalizeSourceKey(current?.SourceKey),
                ConsecutiveSwappedMatches = current == null ? 0 : current.ConsecutiveSwappedMatches,
                SuggestionDismissed = true,
                SuggestionVisible = false
            };
        }
    }
}
