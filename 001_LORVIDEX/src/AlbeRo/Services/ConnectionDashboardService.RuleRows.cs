/*
 * Turns MWL presets, local and remote worklist entries and DICOM automation rules into display
 * rows and status strings for the connection dashboard. Each public-facing row comes from a
 * Build…Row method that routes fields through the shared Normalize, Coalesce and JoinDisplayParts
 * helpers, so empty values tend to drop out of joined text rather than show as blanks. Automation
 * rows depend on a chain of predicates: a rule is runnable only if its source, trigger and action
 * kinds are supported, it has a usable filter, and every per-run limit is positive. Those same
 * predicates drive the status labels, the detail explanations and the runnable flags, so they must
 * stay in step. The summary automation row also reads the runner singleton's poll scheduler state
 * at build time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services;

public sealed partial class ConnectionDashboardService : IConnectionDashboardService
{
    /// <summary>
    /// Rules whose normalized calling AE title is blank are dropped before the row is built.
    /// Enabled rules sort first (true orders above false when descending), then rules are ordered
    /// by title with ordinal case-insensitive comparison. A null preset or null rule list gives an
    /// empty list, not null.
    /// </summary>
    private static IList<ConnectionDashboardMwlCallingAeRuleRow> BuildMwlCallingAeRuleRows(DicomMwlPreset? preset)
        => preset?.CallingAeRules?
            .Where(rule => !string.IsNullOrWhiteSpace(Normalize(rule?.CallingAETitle)))
            .OrderByDescending(rule => rule.IsEnabled)
            .ThenBy(rule => Normalize(rule.CallingAETitle) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(BuildMwlCallingAeRuleRow)
            .ToList() ?? [];

    /// <summary>
    /// A null rule yields an all-default row instead of throwing. MaxResults is clamped so a stored
    /// -5 becomes 0 on the row; the summary text below omits the "max" part for any value that is
    /// not positive.
    /// </summary>
    private static ConnectionDashboardMwlCallingAeRuleRow BuildMwlCallingAeRuleRow(DicomMwlCallingAeRule rule)
    {
        if (rule == null)
            return new ConnectionDashboardMwlCallingAeRuleRow();

        return new ConnectionDashboardMwlCallingAeRuleRow
        {
            RuleId = Normalize(rule.RuleId),
            CallingAETitle = Normalize(rule.CallingAETitle),
            IsEnabled = rule.IsEnabled,
            Modality = Normalize(rule.Modality),
            ScheduledStationAETitle = Normalize(rule.ScheduledStationAETitle),
            ScheduledStationName = Normalize(rule.ScheduledStationName),
            MaxResults = Math.Max(0, rule.MaxResults),
            SummaryText = BuildMwlCallingAeRuleDetail(rule),
            Notes = Normalize(rule.Notes)
        };
    }

    /// <summary>
    /// Each slot is either a labelled string or null, and the slots are passed to JoinDisplayParts
    /// with " | ". For an enabled rule with modality "CT" and MaxResults 50, the first three slots
    /// are "enabled", "modality CT" and "max 50"; a MaxResults of 0 passes null for the "max" slot.
    /// MaxResults is formatted with the invariant culture so digits never pick up locale grouping.
    /// </summary>
    private static string BuildMwlCallingAeRuleDetail(DicomMwlCallingAeRule rule)
        => JoinDisplayParts(" | ",
            rule?.IsEnabled == true ? "enabled" : "disabled",
            string.IsNullOrWhiteSpace(Normalize(rule?.Modality)) ? null : "modality " + Normalize(rule!.Modality),
            rule?.MaxResults > 0 ? "max " + rule.MaxResults.ToString(CultureInfo.InvariantCulture) : null,
            string.IsNullOrWhiteSpace(Normalize(rule?.ScheduledStationAETitle)) ? null : "station AE " + Normalize(rule!.ScheduledStationAETitle),
            Normalize(rule?.ScheduledStationName),
            Normalize(rule?.Notes));

    /// <summary>
    /// The count applies the same filter as BuildMwlCallingAeRuleRows, but only enabled rules are
    /// counted. Three such rules give "3 calling-AE filter(s)"; zero gives null, so callers must
    /// allow for a missing summary.
    /// </summary>
    private static string BuildMwlCallingAeRuleSummary(DicomMwlPreset preset)
    {
        var enabledRuleCount = (preset?.CallingAeRules ?? Enumerable.Empty<DicomMwlCallingAeRule>())
            .Count(rule => rule?.IsEnabled == true && !string.IsNullOrWhiteSpace(Normalize(rule.CallingAETitle)));
        return enabledRuleCount <= 0
            ? null
            : enabledRuleCount.ToString(CultureInfo.InvariantCulture) + " calling-AE filter(s)";
    }

    /// <summary>
    /// A preset is active only if it is enabled and its normalized ID equals the normalized active
    /// ID, ignoring case. A disabled match, a missing ID or a null list all fall back to the
    /// default Unified Patient/today wording. A blank display name falls back to the raw PresetId.
    /// </summary>
    private static string BuildActiveMwlPresetText(IReadOnlyList<DicomMwlPreset>? presets, string? activePresetId)
    {
        var activePreset = (presets ?? Array.Empty<DicomMwlPreset>())
            .FirstOrDefault(preset => preset?.IsEnabled == true
                && string.Equals(Normalize(preset!.PresetId), Normalize(activePresetId), StringComparison.OrdinalIgnoreCase));
        return activePreset is null
            ? "Active MWL preset: default Unified Patient/today"
            : "Active MWL preset: " + (Normalize(activePreset.DisplayName) ?? activePreset.PresetId);
    }

    /// <summary>
    /// There are three outcomes: the materialization flag changes the text only when discovery is
    /// on, and when discovery is off the local-only message is returned whatever that flag is.
    /// </summary>
    private static string BuildCloudQueryRetrieveDiscoveryText(bool isEnabled, bool materializationEnabled)
    {
        if (isEnabled && materializationEnabled)
            return "Cloud Study Root C-FIND discovery is on; cloud DICOM originals may be materialized only during bounded C-GET/C-MOVE.";

        return isEnabled
            ? "Cloud Study Root C-FIND discovery is on; C-GET and C-MOVE remain local-retained only."
            : "Cloud Study Root C-FIND discovery is off; local C-FIND returns retained-local studies only.";
    }

    /// <summary>
    /// This text depends only on the materialization flag, so it can be shown apart from the
    /// discovery text above.
    /// </summary>
    private static string BuildCloudQueryRetrieveMaterializationText(bool isEnabled)
        => isEnabled
            ? "Cloud retrieve materialization is on; only URL-bearing DICOM originals with matching Study/SOP identity are exposed to C-GET/C-MOVE."
            : "Cloud retrieve materialization is off; C-GET and C-MOVE use retained-local originals only.";

    /// <summary>
    /// A null entry gives an empty row. The name, born date and "why" text come from their own
    /// formatters. Procedure and step fields use Coalesce so that a missing description is paired
    /// with the matching ID field, and the source text pairs the source kind with the last sync
    /// time.
    /// </summary>
    private static ConnectionDashboardWorklistRow BuildWorklistRow(LocalDicomModalityWorklistEntry entry)
    {
        if (entry == null)
            return new ConnectionDashboardWorklistRow();

        return new ConnectionDashboardWorklistRow
        {
            WorklistItemId = Normalize(entry.WorklistItemId),
            WhyText = BuildWorklistWhyText(entry.RequestedProcedureDescription),
            DisplayName = BuildWorklistDisplayName(entry.PatientName),
            BornText = FormatWorklistBornDate(entry.PatientBirthDate),
            PatientName = Coalesce(entry.PatientName, "Unknown patient"),
            PatientId = Normalize(entry.PatientId),
            AccessionNumber = Normalize(entry.AccessionNumber),
            Modality = Normalize(entry.Modality),
            ProcedureDescription = Coalesce(entry.RequestedProcedureDescription, entry.RequestedProcedureId),
            StepDescription = Coalesce(entry.ScheduledProcedureStepDescription, entry.ScheduledProcedureStepId),
            ScheduledDate = Normalize(entry.ScheduledStartDate),
            ScheduledTime = Normalize(entry.ScheduledStartTime),
            ScheduledText = BuildScheduledDisplayText(entry),
            StationText = JoinDisplayParts(" | ", Normalize(entry.ScheduledStationAETitle), Normalize(entry.ScheduledStationName)),
            SourceText = JoinDisplayParts(" | ", Normalize(entry.SourceKind), FormatTimestamp(entry.LastSyncedUtc))
        };
    }

    /// <summary>
    /// The response status and audit path are worked out once and shared by every row. The audit
    /// path prefers the audit capture's artifact folder over the plain AuditFolderPath. The
    /// zero-based index of each result is passed through so results without identity fields still
    /// get distinct IDs. A null response or result list gives an empty list.
    /// </summary>
    private static IList<ConnectionDashboardWorklistRow> BuildRemoteWorklistRows(RemoteDicomMwlQueryResponse response)
    {
        var responseStatus = Normalize(response?.ResponseStatus);
        var auditPath = Normalize(response?.AuditCapture?.ArtifactFolderPath)
            ?? Normalize(response?.AuditFolderPath);
        return (response?.Results ?? Array.Empty<RemoteDicomMwlQueryResult>())
            .Select((result, index) => BuildRemoteWorklistRow(result, responseStatus, auditPath, index))
            .ToList();
    }

    private static ConnectionDashboardWorklistRow BuildRemoteWorklistRow(
        RemoteDicomMwlQueryResult? result,
        string? responseStatus,
        string? auditPath,
        int index)
    {
        // A null result still becomes a remote candidate row carrying the query model and response
        // status, so it shows up as a remote entry with an explanation rather than disappearing.
        if (result == null)
        {
            return new ConnectionDashboardWorklistRow
            {
                IsRemoteCandidate = true,
                QueryModel = "modality-worklist",
                ResponseStatus = responseStatus,
                PullSeedText = "Remote MWL candidate metadata was unavailable."
            };
        }

        // A pull rule can be seeded only from a patient ID or accession that is present and free
        // of the DICOM wildcards '*' and '?'. Study UIDs are not considered here, unlike in
        // HasDashboardRequiredAutomationFilter.
        var hasStableFilter = IsStableAutomationFilterValue(result.PatientId)
            || IsStableAutomationFilterValue(result.AccessionNumber);
        // The zero-based index matters only when the result has no identity fields at all; see
        // BuildRemoteWorklistCandidateId.
        var candidateId = BuildRemoteWorklistCandidateId(result, index);
        return new ConnectionDashboardWorklistRow
        {
            WorklistItemId = candidateId,
            PatientName = Coalesce(result.PatientName, "Unknown patient"),
            PatientId = Normalize(result.PatientId),
            AccessionNumber = Normalize(result.AccessionNumber),
            Modality = Normalize(result.Modality),
            ProcedureDescription = Coalesce(result.RequestedProcedureDescription, result.RequestedProcedureId),
            StepDescription = Coalesce(result.ScheduledProcedureStepDescription, result.ScheduledProcedureStepId),
            ScheduledDate = Normalize(result.ScheduledStartDate),
            ScheduledTime = Normalize(result.ScheduledStartTime),
            ScheduledText = FormatDicomDateTime(result.ScheduledStartDate, result.ScheduledStartTime)
                ?? JoinDisplayParts(" ", Normalize(result.ScheduledStartDate), Normalize(result.ScheduledStartTime))
                ?? "Schedule not recorded",
            StationText = JoinDisplayParts(" | ", Normalize(result.ScheduledStationAETitle), Normalize(result.ScheduledStationName)),
            SourceText = JoinDisplayParts(" | ", "Remote MWL C-FIND", Normalize(result.SourceAETitle), Normalize(responseStatus), string.IsNullOrWhiteSpace(auditPath) ? null : "audit captured"),
            SourceAETitle = Normalize(result.SourceAETitle),
            QueryModel = "modality-worklist",
            ResponseStatus = responseStatus,
            IsRemoteCandidate = true,
            CanSeedPullRule = hasStableFilter,
            PullSeedText = hasStableFilter
                ? "Can seed a bounded Study Root pull rule from Patient ID or accession. Retrieve remains Study/Series/Image UID-targeted after study query resolution."
                : "No stable Patient ID or accession is available; use this as a worklist candidate only."
        };
    }

    /// <summary>
    /// Source AE, accession, requested procedure ID, step ID and patient ID are joined with ':' to
    /// form the stable key, for example "remote-mwl:PACS1:ACC42". When all of them are blank, the
    /// ID falls back to the 1-based position, so index 0 becomes "remote-mwl-1"; such IDs depend on
    /// result order and can change between queries.
    /// </summary>
    private static string BuildRemoteWorklistCandidateId(RemoteDicomMwlQueryResult? result, int index)
    {
        var stableIdentity = JoinDisplayParts(":",
            Normalize(result?.SourceAETitle),
            Normalize(result?.AccessionNumber),
            Normalize(result?.RequestedProcedureId),
            Normalize(result?.ScheduledProcedureStepId),
            Normalize(result?.PatientId));
        return string.IsNullOrWhiteSpace(stableIdentity)
            ? "remote-mwl-" + (index + 1).ToString(CultureInfo.InvariantCulture)
            : "remote-mwl:" + stableIdentity;
    }

    /// <summary>
    /// A null list is treated as empty. Null rules sort with the disabled ones and become
    /// placeholder rows. Ordering within each group uses the friendly name, or the rule ID when the
    /// name is blank, compared case-insensitively.
    /// </summary>
    private static IList<ConnectionDashboardAutomationRuleRow> BuildAutomationRuleRows(IReadOnlyList<DicomAutomationRule> automationRules)
        => (automationRules ?? Array.Empty<DicomAutomationRule>())
            .OrderByDescending(rule => rule?.IsEnabled ?? false)
            .ThenBy(rule => Normalize(rule?.FriendlyName) ?? Normalize(rule?.RuleId) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Select(BuildAutomationRuleRow)
            .ToList();

    private static ConnectionDashboardAutomationRuleRow BuildAutomationRuleRow(DicomAutomationRule? rule)
    {
        // A placeholder row keeps the table at one row per stored rule even when a rule entry is
        // null.
        if (rule == null)
        {
            return new ConnectionDashboardAutomationRuleRow
            {
                StatusKind = StatusKind.Idle,
                StatusLabel = "Unknown",
                DetailText = "Rule metadata was unavailable."
            };
        }

        // Runnable already requires the rule to be enabled, so manualRunnable and pollRunnable are
        // false for every disabled rule.
        var runnable = IsDashboardRunnableAutomationRule(rule);
        var managedByRemoteRetrieve = IsManagedRemoteRetrieveAcceptAutomationRule(rule);
        var manualRunnable = runnable && string.Equals(rule.TriggerKind, "manual", StringComparison.OrdinalIgnoreCase);
        var pollRunnable = runnable && string.Equals(rule.TriggerKind, "poll-interval", StringComparison.OrdinalIgnoreCase);
        var runStatus = EvaluateRuleRun(rule);
        // Disabled rules, and rules whose last-run label is exactly "No run", show Idle; otherwise
        // the evaluated run status kind is used. The string comparison relies on EvaluateRuleRun
        // producing that exact label.
        var statusKind = !rule.IsEnabled
            ? StatusKind.Idle
            : runStatus.Label == "No run"
                ? StatusKind.Idle
                : runStatus.Kind;
        // Label precedence: disabled wins, then the evaluated run label unless it is "No run".
        // With no run, a runnable rule reads "Ready", a managed remote-retrieve-accept rule reads
        // "System policy", and any other rule reads "Visible only".
        var statusLabel = !rule.IsEnabled
            ? "Disabled"
            : runStatus.Label == "No run"
                ? runnable
                    ? "Ready"
                    : managedByRemoteRetrieve
                        ? "System policy"
                        : "Visible only"
                : runStatus.Label;

        // Managed remote-retrieve-accept rules get fixed trigger and action wording and the
        // managed safety text instead of their stored trigger and action kinds.
        return new ConnectionDashboardAutomationRuleRow
        {
            RuleId = Normalize(rule.RuleId),
            Name = Coalesce(rule.FriendlyName, rule.RuleId, "Automation rule"),
            StatusKind = statusKind,
            StatusLabel = statusLabel,
            SourceText = BuildAutomationRuleSourceText(rule),
            TriggerText = managedByRemoteRetrieve ? "retrieve policy" : BuildAutomationRuleTriggerText(rule),
            ActionText = managedByRemoteRetrieve ? "accept retrieved instances" : BuildAutomationRuleActionText(rule),
            SafetyText = managedByRemoteRetrieve
                ? BuildManagedPolicySafetyText(rule)
                : BuildAutomationRuleSafetyText(rule),
            LastRunText = BuildAutomationRuleLastRunText(rule),
            DetailText = BuildAutomationRuleDetailText(rule, runnable, managedByRemoteRetrieve),
            IsRunnable = runnable,
            IsManualRunnable = manualRunnable,
            IsPollRunnable = pollRunnable
        };
    }

    /// <summary>
    /// The ID is built by lowercasing, mapping every non-letter, non-digit character to '-',
    /// collapsing runs of dashes and trimming them from the ends. "My CT / Today" becomes
    /// "my-ct---today", and the loop is needed because one Replace pass turns "---" into "--" and a
    /// second pass gives "-", so the result is "custom-my-ct-today". char.IsLetterOrDigit accepts
    /// non-ASCII letters as well.
    /// </summary>
    private static string BuildCustomMwlPresetId(string? displayName, string? sourcePresetId)
    {
        var normalized = (Normalize(displayName) ?? Normalize(sourcePresetId) ?? "custom").ToLowerInvariant();
        var sanitized = new string(normalized.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        while (sanitized.Contains("--", StringComparison.Ordinal))
            sanitized = sanitized.Replace("--", "-", StringComparison.Ordinal);
        sanitized = sanitized.Trim('-');
        // If nothing is left after sanitizing (a name such as "***"), the lowercased source preset
        // ID is used without sanitizing, or "custom" when that is blank too.
        if (string.IsNullOrWhiteSpace(sanitized))
            sanitized = (Normalize(sourcePresetId) ?? "custom").ToLowerInvariant();
        return "custom-" + sanitized;
    }

    /// <summary>
    /// Only these two IDs count as built-in, compared after normalization and ignoring case.
    /// </summary>
    private static bool IsBuiltInMwlPresetId(string? presetId)
    {
        var normalized = Normalize(presetId);
        return string.Equals(normalized, "unified-patient-today", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "unified-patient-recent", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// If the date and time cannot be parsed, the raw date and time are joined with a space;
    /// "Schedule not recorded" is used only when that join yields null.
    /// </summary>
    private static string BuildScheduledDisplayText(LocalDicomModalityWorklistEntry? entry)
    {
        var combinedText = FormatDicomDateTime(entry?.ScheduledStartDate, entry?.ScheduledStartTime);
        if (!string.IsNullOrWhiteSpace(combinedText))
            return combinedText;

        return JoinDisplayParts(" ", Normalize(entry?.ScheduledStartDate), Normalize(entry?.ScheduledStartTime)) ?? "Schedule not recorded";
    }

    /// <summary>
    /// The first eight characters are read as yyyyMMdd. Only the leading ASCII digits of the time
    /// are used, right-padded with zeros and cut to six, so "0930" becomes "093000" and "093015.25"
    /// becomes "093015". A date such as month 13 fails TryParseExact and returns null. Output uses
    /// the current culture, so "093000" shows as "9:30 AM" under en-US.
    /// </summary>
    private static string? FormatDicomDateTime(string? dicomDate, string? dicomTime)
    {
        var normalizedDate = Normalize(dicomDate);
        var normalizedTime = Normalize(dicomTime);
        // A date shorter than eight characters cannot fill the yyyyMMdd part, so it is rejected
        // before slicing.
        if (string.IsNullOrWhiteSpace(normalizedDate) || normalizedDate.Length < 8)
            return null;

        var datePart = normalizedDate[..8];
        var timePart = string.IsNullOrWhiteSpace(normalizedTime)
            ? "000000"
            : new string(normalizedTime.TakeWhile(char.IsAsciiDigit).ToArray()).PadRight(6, '0');
        if (timePart.Length > 6)
            timePart = timePart[..6];

        if (!DateTime.TryParseExact(datePart + timePart, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return null;

        // The clock format is chosen whenever a normalized time string was present, even if it had
        // no leading digits; otherwise the year format is used.
        return parsed.ToString(!string.IsNullOrWhiteSpace(normalizedTime) ? "MMM d, h:mm tt" : "MMM d, yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Runnable means a supported kind, a usable filter and positive query-page, study and instance
    /// limits; a zero in any one of them makes the rule non-runnable.
    /// </summary>
    private static bool IsDashboardRunnableAutomationRule(DicomAutomationRule? rule)
        => IsDashboardSupportedAutomationRuleKind(rule)
            && HasDashboardRequiredAutomationFilter(rule)
            && rule!.MaxQueryResults > 0
            && rule.MaxRetrieveStudiesPerRun > 0
            && rule.MaxRetrieveInstancesPerRun > 0;

    /// <summary>
    /// Supported means enabled, with source kind "remote-query-retrieve", trigger "manual" or
    /// "poll-interval", and action "remote-query-retrieve"; every comparison ignores case.
    /// </summary>
    private static bool IsDashboardSupportedAutomationRuleKind(DicomAutomationRule? rule)
    {
        if (rule?.IsEnabled != true
            || !string.Equals(rule.SourceKind, "remote-query-retrieve", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(rule.TriggerKind, "manual", StringComparison.OrdinalIgnoreCase)
            || string.Equals(rule.TriggerKind, "poll-interval", StringComparison.OrdinalIgnoreCase)
            ? string.Equals(rule.ActionKind, "remote-query-retrieve", StringComparison.OrdinalIgnoreCase)
            : false;
    }

    /// <summary>
    /// Recent-source rules need only a positive lookback window. All other rules need at least one
    /// wildcard-free study UID, patient ID or accession.
    /// </summary>
    private static bool HasDashboardRequiredAutomationFilter(DicomAutomationRule? rule)
    {
        if (IsRecentSourceAutomationRule(rule))
            return rule!.LookbackDays > 0;

        return IsStableAutomationFilterValue(rule?.StudyInstanceUid)
            || IsStableAutomationFilterValue(rule?.PatientId)
            || IsStableAutomationFilterValue(rule?.AccessionNumber);
    }

    /// <summary>
    /// Values containing the DICOM wildcards '*' or '?' would match many records, so they do not
    /// count as stable filters.
    /// </summary>
    private static bool IsStableAutomationFilterValue(string? value)
    {
        var normalized = Normalize(value);
        return !string.IsNullOrWhiteSpace(normalized)
            && normalized.IndexOf('*') < 0
            && normalized.IndexOf('?') < 0;
    }

    /// <summary>
    /// Managed rules are recognised only by the "remote-retrieve-accept-" prefix on the normalized
    /// rule ID, whatever their enabled state or kinds.
    /// </summary>
    private static bool IsManagedRemoteRetrieveAcceptAutomationRule(DicomAutomationRule? rule)
    {
        var ruleId = Normalize(rule?.RuleId);
        return !string.IsNullOrWhiteSpace(ruleId)
            && ruleId.StartsWith("remote-retrieve-accept-", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRecentSourceAutomationRule(DicomAutomationRule? rule)
        => string.Equals(
            Normalize(rule?.QueryMode),
            "recent-source",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ProfileId is tested and inserted as stored rather than normalized, unlike the source kind
    /// and reference.
    /// </summary>
    private static string? BuildAutomationRuleSourceText(DicomAutomationRule? rule)
        => JoinDisplayParts(" | ",
            Normalize(rule?.SourceKind),
            Normalize(rule?.SourceReference),
            string.IsNullOrWhiteSpace(rule?.ProfileId) ? null : "profile " + rule!.ProfileId);

    /// <summary>
    /// A poll-interval rule with a positive interval reads like "poll interval 15 min"; with zero
    /// or less it reads just "poll interval". Other triggers show their normalized kind.
    /// </summary>
    private static string? BuildAutomationRuleTriggerText(DicomAutomationRule? rule)
    {
        if (rule == null)
            return null;

        return string.Equals(rule.TriggerKind, "poll-interval", StringComparison.OrdinalIgnoreCase)
            ? rule.PollIntervalMinutes > 0
                ? "poll interval " + rule.PollIntervalMinutes.ToString(CultureInfo.InvariantCulture) + " min"
                : "poll interval"
            : Normalize(rule.TriggerKind);
    }

    /// <summary>
    /// Action and target are joined with " -&gt; ", for example "remote-query-retrieve -&gt; "
    /// followed by the target kind.
    /// </summary>
    private static string? BuildAutomationRuleActionText(DicomAutomationRule? rule)
        => JoinDisplayParts(" -> ", Normalize(rule?.ActionKind), Normalize(rule?.TargetKind));

    /// <summary>
    /// Each limit that is zero or negative is shown as "required" instead of a number, matching the
    /// positive-limit checks in IsDashboardRunnableAutomationRule. Blank acceptance and conflict
    /// policies show default wording.
    /// </summary>
    private static string? BuildAutomationRuleSafetyText(DicomAutomationRule? rule)
    {
        if (rule == null)
            return null;

        var queryPageText = rule.MaxQueryResults > 0
            ? "query page " + rule.MaxQueryResults.ToString(CultureInfo.InvariantCulture)
            : "query page required";
        var studyCapText = rule.MaxRetrieveStudiesPerRun > 0
            ? "import up to " + rule.MaxRetrieveStudiesPerRun.ToString(CultureInfo.InvariantCulture) + " studies per run"
            : "study import cap required";
        var instanceCapText = rule.MaxRetrieveInstancesPerRun > 0
            ? "import up to " + rule.MaxRetrieveInstancesPerRun.ToString(CultureInfo.InvariantCulture) + " instance(s) per run"
            : "instance import cap required";
        return JoinDisplayParts(" | ",
            queryPageText,
            studyCapText,
            instanceCapText,
            IsRecentSourceAutomationRule(rule) ? "checkpoint after completed imports" : null,
            Normalize(rule.AcceptancePolicy) ?? "source acceptance policy",
            Normalize(rule.ConflictPolicy) ?? "skip existing");
    }

    /// <summary>
    /// Managed rules show only the policy pair, with the same "skip existing" default for conflicts
    /// as operator rules.
    /// </summary>
    private static string BuildManagedPolicySafetyText(DicomAutomationRule? rule)
        => JoinDisplayParts(" | ",
            "managed by source",
            Normalize(rule?.AcceptancePolicy) ?? "accept policy",
            Normalize(rule?.ConflictPolicy) ?? "skip existing");

    /// <summary>
    /// Without a formatted last-run timestamp the stored status is ignored and "No run recorded" is
    /// shown.
    /// </summary>
    private static string? BuildAutomationRuleLastRunText(DicomAutomationRule? rule)
    {
        var timestamp = FormatTimestamp(rule?.LastRunAt);
        return string.IsNullOrWhiteSpace(timestamp)
            ? "No run recorded"
            : JoinDisplayParts(" | ", timestamp, Normalize(rule?.LastRunStatus));
    }

    /// <summary>
    /// The explanation checks the cases in order: runnable, managed policy, supported kind that
    /// lacks a filter or limits, then an unsupported kind. The third message restates the
    /// requirements of HasDashboardRequiredAutomationFilter and the limit checks, so it must change
    /// when they do.
    /// </summary>
    private static string? BuildAutomationRuleDetailText(DicomAutomationRule? rule, bool runnable, bool systemPolicy)
    {
        var filterText = BuildAutomationRuleFilterText(rule);
        var runnableText = runnable
            ? "Supported by bounded remote Query/Retrieve runner"
            : systemPolicy
                ? "Source retrieve acceptance policy; not an operator polling rule"
                : IsDashboardSupportedAutomationRuleKind(rule)
                    ? "Requires either a recent-source date window or a non-wildcard patient ID, accession, or study UID filter plus max query, study, and instance limits before it can run"
                    : "Visible for audit; this rule type is not runnable from the bounded dashboard runner";
        return JoinDisplayParts(" | ", Normalize(rule?.LastRunDetail), Normalize(rule?.Notes), filterText, runnableText);
    }

    /// <summary>
    /// The lookback shown is clamped to at least one, so a stored 0 reads "1 day(s)" even though
    /// HasDashboardRequiredAutomationFilter treats that rule as lacking a filter. Filter values are
    /// shown raw, not normalized.
    /// </summary>
    private static string? BuildAutomationRuleFilterText(DicomAutomationRule? rule)
    {
        if (rule == null)
            return null;

        return JoinDisplayParts(" | ",
            string.IsNullOrWhiteSpace(rule.PatientId) ? null : "patient " + rule.PatientId,
            string.IsNullOrWhiteSpace(rule.AccessionNumber) ? null : "accession " + rule.AccessionNumber,
            string.IsNullOrWhiteSpace(rule.Modality) ? null : "modality " + rule.Modality,
            string.IsNullOrWhiteSpace(rule.StudyDate) ? null : "study date " + rule.StudyDate,
            IsRecentSourceAutomationRule(rule)
                ? "recent source lookback " + Math.Max(1, rule.LookbackDays).ToString(CultureInfo.InvariantCulture) + " day(s)"
                : null,
            string.IsNullOrWhiteSpace(rule.LastCheckpointStudyDate) ? null : "checkpoint " + JoinDisplayParts(" ", rule.LastCheckpointStudyDate, rule.LastCheckpointStudyTime),
            string.IsNullOrWhiteSpace(rule.StudyInstanceUid) ? null : "study " + rule.StudyInstanceUid);
    }

    /// <summary>
    /// This is an instance method because it reads the runner singleton's poll scheduler flag when
    /// it runs. Operator rules are enabled rules without the managed prefix; managed rules are
    /// counted whether or not they are enabled. When the scheduler is not running the kind is Idle
    /// either way, and only the label separates "Ready" from "Not configured".
    /// </summary>
    private ConnectionDashboardRow BuildAutomationRow(IReadOnlyList<DicomAutomationRule> automationRules)
    {
        var enabledOperatorRuleCount = automationRules.Count(rule => rule?.IsEnabled == true && !IsManagedRemoteRetrieveAcceptAutomationRule(rule));
        var managedRuleCount = automationRules.Count(IsManagedRemoteRetrieveAcceptAutomationRule);
        var running = DicomAutomationRuleRunnerService.Instance.IsPollSchedulerRunning;
        var runStatus = EvaluateLatestRuleRun(automationRules);

        return new ConnectionDashboardRow
        {
            Kind = "automation",
            IsRemoteSource = false,
            Name = "DICOM automation",
            Role = "Rules runner",
            Direction = "Internal",
            Endpoint = running ? "Poll scheduler running" : "Manual and due-poll controls",
            StatusKind = running ? StatusKind.Running : enabledOperatorRuleCount > 0 ? StatusKind.Idle : StatusKind.Idle,
            StatusLabel = running ? "Running" : enabledOperatorRuleCount > 0 ? "Ready" : "Not configured",
            Detail = BuildAutomationDetail(automationRules),
            ShortDetail = enabledOperatorRuleCount.ToString(CultureInfo.InvariantCulture) + " operator rule(s)",
            LastActivityText = enabledOperatorRuleCount.ToString(CultureInfo.InvariantCulture) + " enabled operator rule(s)",
            MetricText = automationRules.Count.ToString(CultureInfo.InvariantCulture) + " total rule(s), " + managedRuleCount.ToString(CultureInfo.InvariantCulture) + " source policy rule(s)",
            AcceptPolicyKind = StatusKind.Idle,
            AcceptPolicyLabel = "Uses source policy",
            AcceptPolicyDetail = "Automation rules reuse each source acceptance policy instead of creating a second ingest path.",
            RuleRunKind = runStatus.Kind,
            RuleRunLabel = runStatus.Label,
            RuleRunDetail = BuildLatestRuleRunDetail(automationRules),
            ThroughputPoints = Array.Empty<double>()
        };
    }
}
