/*
 * Answers a DICOM Modality Worklist query from the local cache. The request is first turned into
 * criteria, then the cache is refreshed and any per-calling-AE rule is applied. Synthetic
 * scheduled entries are merged with the stored feed for the active location, the result is
 * narrowed by Study Instance UID and the criteria, and one response dataset is built for each
 * matching entry. An invalid request, a missing active location, or an empty cache whose sync
 * state is not authoritative returns Success=false with no datasets, and each stage writes a
 * support diagnostic line. RecordCallerAsync stores the caller's AE title, host, modality and
 * station name, logging any store error instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using FellowOakDicom;
using LORVIDEX.Dicom.Worklist;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomModalityWorklistService
    {
        /// <summary>
        /// Runs the whole query pipeline in order. Later steps depend on earlier ones: the rule
        /// limits change the criteria before ApplyCriteria and BuildWorklistDataset read them, and
        /// the merged cache count decides whether an empty answer is a failure.
        /// </summary>
        public async Task<LocalDicomModalityWorklistQueryResult> QueryAsync(
            string callingAETitle,
            DicomDataset requestDataset,
            string remoteHost)
        {
            var callingAETitleValue = callingAETitle;
            var requestDatasetValue = requestDataset;

            // The store is initialized before anything reads it, including the GetSyncStateAsync
            // call on the invalid-request path just below.
            await _store.InitializeAsync();

            // A request that cannot be turned into criteria returns here, before the cache
            // refresh, so a malformed query never starts a refresh.
            if (!TryBuildCriteria(requestDatasetValue, out var criteria, out var failureDetail))
            {
                await App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=query-invalid detail={SanitizeDiagnosticDetail(failureDetail)}");
                return new LocalDicomModalityWorklistQueryResult
                {
                    Success = false,
                    FailureDetail = failureDetail,
                    ResponseDatasets = Array.Empty<DicomDataset>(),
                    SyncState = await _store.GetSyncStateAsync()
                };
            }

            // Logged only after criteria exist, because the requested key list is built from them.
            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "stage=query-request callingAe={0} requestedKeys={1}",
                    SanitizeDiagnosticDetail(callingAETitleValue),
                    BuildRequestedKeyList(criteria)));

            // Refresh the local cache before answering; fall back to the stored sync state
            // when the refresh reports none.
            var syncState = (await EnsureFreshCacheAsync("DicomMwl.QueryAsync", false))?.SyncState
                ?? await _store.GetSyncStateAsync();
            // Per-AE-title service config: resolve once, then apply the caller's limits here.
            var preset = ConfigService.GetActiveDicomMwlPreset();
            // Computed apart from the rule lookup so a miss is logged only when rules are actually
            // configured; with none configured, an unmatched caller logs nothing.
            var hasCallingAeRules = HasConfiguredCallingAeRules(preset);
            var callingAeRule = ResolveCallingAeRule(preset, callingAETitleValue);
            if (callingAeRule != null)
            {
                // Changes the criteria object in place, so the caller's modality and result limits
                // reach both the filtering and the dataset building further down.
                ApplyCallingAeRuleLimits(criteria, callingAeRule);
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "stage=query-calling-ae-rule callingAe={0} ruleId={1} modality={2} maxResults={3}",
                        SanitizeDiagnosticDetail(callingAETitleValue),
                        SanitizeDiagnosticDetail(callingAeRule.RuleId),
                        SanitizeDiagnosticDetail(callingAeRule.Modality),
                        callingAeRule.MaxResults));
            }
            else if (hasCallingAeRules)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "stage=query-calling-ae-rule-miss callingAe={0} configuredRuleCount={1}",
                        SanitizeDiagnosticDetail(callingAETitleValue),
                        CountConfiguredCallingAeRules(preset)));
            }

            // The location comes from the sync state, so a refresh that produced no sync state
            // usually leaves this blank and the query fails.
            var activeLocationId = ResolveActiveLocationId(syncState);
            if (string.IsNullOrWhiteSpace(activeLocationId))
            {
                await App.AppendSupportDiagnosticAsync("DicomMwl", $"stage=query-failed detail={"missing-active-location"}");
                return new LocalDicomModalityWorklistQueryResult
                {
                    Success = false,
                    FailureDetail = "missing-active-location",
                    ResponseDatasets = Array.Empty<DicomDataset>(),
                    SyncState = syncState
                };
            }

            var allEntries = await _store.GetEntriesAsync(activeLocationId);

            // Layer the synthetic schedule over the source feed (never instead of it).
            // Criteria filtering below still applies.
            var scheduled = await BuildScheduledEntriesAsync(activeLocationId, allEntries);
            // Scheduled entries and feed entries are merged using SourceItemId as the key and
            // capped at the preset's maximum, then sorted. The feed is never replaced; the
            // schedule is only layered on top of it.
            var cachedEntries = SortWorklistEntries(LORVIDEX.Core.Scheduling.WorklistScheduleRules.Merge(
                scheduled.Entries,
                allEntries,
                entry => entry?.SourceItemId,
                ResolvePresetMaxEntries(preset)));
            // Feed count is the remainder: for example, 12 merged entries with 3 scheduled gives 9
            // feed entries.
            var scheduledEntryCount = cachedEntries.Count(IsScheduledWorklistEntry);
            var feedEntryCount = cachedEntries.Count - scheduledEntryCount;
            // Adds the shallow rows dropped by the last sync to those dropped while building the
            // schedule, so the reported total covers both sources.
            var droppedShallowCount = _lastSyncShallowDropCount + scheduled.DroppedShallowCount;

            // Per-AE-title service config: when the caller matches a rule's AE filter, serve that
            // modality's sub-feed. No rule / no match => the whole feed.
            var visibleEntries = ResolveCallingAeVisibleEntries(cachedEntries, callingAeRule, hasCallingAeRules);

            // Emptiness is tested on the merged cache, not the rule-filtered view. A calling-AE
            // rule that hides every entry still produces a successful reply with zero rows; only
            // an empty cache without an authoritative empty sync is reported as unavailable.
            if (cachedEntries.Count == 0 && !IsAuthoritativeEmpty(syncState))
            {
                // Prefers the recorded sync failure and falls back to a fixed code when there is
                // none.
                var failure = NormalizeText(syncState?.LastFailureDetail) ?? "empty-cache-without-authoritative-success";
                await App.AppendSupportDiagnosticAsync("DicomMwl", string.Format(CultureInfo.InvariantCulture, "stage=query-empty-unavailable detail={0} syncStatus={1}", SanitizeDiagnosticDetail(failure), SanitizeDiagnosticDetail(GetEffectiveStateCode(syncState))));
                return new LocalDicomModalityWorklistQueryResult
                {
                    Success = false,
                    FailureDetail = failure,
                    ResponseDatasets = Array.Empty<DicomDataset>(),
                    CachedEntryCount = 0,
                    DroppedShallowCount = droppedShallowCount,
                    SyncState = syncState
                };
            }

            var filteredEntries = visibleEntries;

            // Narrow by Study Instance UID only when the caller supplied it.
            var requestedStudyUids = ModalityWorklistReply.RequestedStudyUids(requestDatasetValue);
            // A null set means the caller did not ask for specific studies. When a filter is
            // present, entries with a blank Study Instance UID are dropped, and entry UIDs are
            // trimmed before comparison.
            if (requestedStudyUids != null)
                filteredEntries = filteredEntries.Where(entry =>
                    !string.IsNullOrWhiteSpace(entry?.StudyInstanceUid)
                    && requestedStudyUids.Contains(entry.StudyInstanceUid.Trim())).ToList();
            var matchedEntries = ApplyCriteria(filteredEntries, criteria);
            // Collects failures that BuildWorklistDataset records instead of throwing. These are
            // reported separately from the thrown exceptions counted below.
            var replyFailures = new ReplyCompletionFailures();
            var stationName = DevicePatientIssuers.IssuerFor(callingAETitleValue, remoteHost);
            // The issuer is chosen from the request and the device's station name. The out flag
            // reports when the device named a different issuer, which changes what the summary log
            // shows.
            var sentIssuer = ModalityWorklistReply.ChooseIssuer(requestDatasetValue, stationName, out var issuerConflict);
            var datasets = new List<DicomDataset>();
            var datasetBuildFailures = 0;
            string firstSkippedWorklistItemId = null;
            Exception firstDatasetBuildException = null;
            foreach (var entry in matchedEntries)
            {
                // Each entry is built inside its own try block, so one bad entry is skipped and
                // counted without failing the whole reply.
                try
                {
                    datasets.Add(BuildWorklistDataset(entry, criteria, callingAETitleValue, callingAeRule, requestDatasetValue, replyFailures, stationName));
                }
                catch (Exception datasetEx)
                {
                    datasetBuildFailures++;
                    // The ??= operator keeps only the first skipped item and the first exception;
                    // later failures only raise the count.
                    firstSkippedWorklistItemId ??= entry?.WorklistItemId ?? "(none)";
                    firstDatasetBuildException ??= datasetEx;
                }
            }

            // Writes one diagnostic line and one telemetry event per query, not one per skipped
            // row.
            if (datasetBuildFailures > 0)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "stage=reply-row-skipped rows={0} firstWorklistItemId={1}",
                        datasetBuildFailures,
                        SanitizeDiagnosticDetail(firstSkippedWorklistItemId)),
                    firstDatasetBuildException);
                App.LogTelemetry(
                    "MwlWorklistRowSkipped",
                    firstDatasetBuildException,
                    new Dictionary<string, string>
                    {
                        ["rows"] = datasetBuildFailures.ToString(CultureInfo.InvariantCulture),
                        ["firstWorklistItemId"] = firstSkippedWorklistItemId,
                        ["callingAe"] = NormalizeText(callingAETitleValue) ?? "(none)"
                    });
            }

            // null means nothing was sent (no matching rows).
            var issuerOfPatientIdSent = datasets.Count == 0
                ? null
                : issuerConflict ? "(conflict:device-named-another-issuer)" : sentIssuer;

            if (replyFailures.Count > 0)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "stage=reply-complete-failed rows={0} firstWorklistItemId={1}",
                        replyFailures.Count,
                        SanitizeDiagnosticDetail(replyFailures.FirstWorklistItemId)),
                    replyFailures.FirstException);
            }

            // The Study Instance UID filter runs a second time on the built datasets, because a
            // dataset's own UID can differ from its entry's UID. A dataset with no UID tag reads
            // as empty and is dropped while a filter is active.
            var resultCountBeforeStudyFilter = datasets.Count;
            datasets = datasets.Where(item => requestedStudyUids == null
                || requestedStudyUids.Contains(item.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty).Trim())).ToList();
            // Logs only when this second pass actually removed rows.
            if (datasets.Count != resultCountBeforeStudyFilter)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomMwl",
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "stage=query-study-uid-filter rowsBefore={0} rowsAfter={1}",
                        resultCountBeforeStudyFilter,
                        datasets.Count));
            }

            // Worklist hygiene: count how many served rows are missing required keys, log the
            // requested step, and write one summary line per query for later diagnosis.
            var rowsMissingRequiredKeys = 0;
            // Stays "(none)" unless some served row is missing required keys. Only the first
            // offending row's key list is kept.
            var firstRowMissingKeys = "(none)";
            foreach (var served in datasets)
            {
                var missingKeys = ModalityWorklistReply.MissingZenlelioRequiredKeys(served);
                if (missingKeys.Count == 0)
                    continue;
                if (rowsMissingRequiredKeys == 0)
                    firstRowMissingKeys = string.Join(",", missingKeys);
                rowsMissingRequiredKeys++;
            }

            var requestedStepKeys = ModalityWorklistReply.DescribeRequestedStep(requestDatasetValue);
            // cacheEntryCount logs the stored feed size for the location (allEntries), not the
            // merged count, while scheduledCount and feedCount both come from the merged list.
            await App.AppendSupportDiagnosticAsync(
                "DicomMwl",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "stage=query-completed resultCount={0} cacheEntryCount={1} scheduledCount={2} feedCount={3} droppedShallowCount={4} visibleEntryCount={5} callingAeRule={6} syncStatus={7} lastSuccessUtc={8} rowsMissingRequiredKeys={9} firstRowMissingKeys={10} requestedStep={11} issuerOfPatientId={12}",
                    datasets.Count,
                    allEntries.Count,
                    scheduledEntryCount,
                    feedEntryCount,
                    droppedShallowCount,
                    visibleEntries.Count,
                    SanitizeDiagnosticDetail(callingAeRule?.RuleId),
                    SanitizeDiagnosticDetail(GetEffectiveStateCode(syncState)),
                    SanitizeDiagnosticDetail(syncState?.LastSuccessUtc),
                    rowsMissingRequiredKeys,
                    SanitizeDiagnosticDetail(firstRowMissingKeys),
                    SanitizeDiagnosticDetail(requestedStepKeys),
                    SanitizeDiagnosticDetail(issuerOfPatientIdSent ?? "(none)")));

            // Record the calling instrument for every query, whatever the number of matching rows.
            await RecordInstrumentAskedAsync(callingAETitleValue, remoteHost, criteria, datasets.Count);

            // CachedEntryCount here is the stored feed size. The empty-cache failure result above
            // reports 0 instead.
            return new LocalDicomModalityWorklistQueryResult
            {
                Success = true,
                ResponseDatasets = datasets,
                CachedEntryCount = allEntries.Count,
                ScheduledEntryCount = scheduledEntryCount,
                FeedEntryCount = feedEntryCount,
                DroppedShallowCount = droppedShallowCount,
                RowsMissingRequiredKeys = rowsMissingRequiredKeys,
                FirstRowMissingKeys = firstRowMissingKeys,
                RequestedStepKeys = requestedStepKeys,
                IssuerOfPatientIdSent = issuerOfPatientIdSent,
                SyncState = syncState
            };
        }

        /// <summary>
        /// Records a worklist caller in the store. Text values are normalized first, and an AE
        /// title that normalizes to null means nothing is recorded.
        /// </summary>
        public async Task RecordCallerAsync(
            string callingAETitle,
            string remoteHost,
            LocalDicomModalityWorklistCriteria criteria,
            int resultCount)
        {
            var aeTitle = NormalizeText(callingAETitle);
            if (aeTitle == null)
                return;

            // Store errors are logged and not rethrown, so a failed record never breaks the
            // caller's flow.
            try
            {
                // With null criteria, the modality and station name are recorded as null.
                await _store.RecordCallerAsync(
                    aeTitle,
                    NormalizeText(remoteHost),
                    NormalizeText(criteria?.Modality),
                    NormalizeText(criteria?.ScheduledStationName),
                    resultCount);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("DicomMwl", "stage=instrument-record-failed", ex);
            }
        }
    }
}
