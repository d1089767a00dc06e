using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Runs the DICOM automation rules: a rule queries its remote source for studies (C-FIND) and retrieves them
    /// (C-GET) into the local repository, within its caps. Manual rules run from the settings page and the
    /// dashboard; poll-interval rules run when due, from the poll scheduler the runtime coordinator starts.
    /// </summary>
    internal sealed class DicomAutomationRuleRunnerService
    {
        private const string TriggerManual = "manual";
        private const string TriggerPollInterval = "poll-interval";
        private const string QueryModeRecentSource = "recent-source";
        private const string ConflictSkipExisting = "skip-existing";
        private static readonly TimeSpan PollTick = TimeSpan.FromMinutes(1);

        private static readonly Lazy<DicomAutomationRuleRunnerService> sInstance = new Lazy<DicomAutomationRuleRunnerService>(() => new DicomAutomationRuleRunnerService());
        private readonly SemaphoreSlim mRunLock = new SemaphoreSlim(1, 1);
        private Timer mPollTimer;
        private int mPollTickRunning;

        public static DicomAutomationRuleRunnerService Instance => sInstance.Value;

        private DicomAutomationRuleRunnerService()
        {
        }

        public bool IsPollSchedulerRunning => Volatile.Read(ref mPollTimer) != null;

        /// <summary>Starts the minute tick that runs the due poll rules (the coordinator calls it after sign-in).</summary>
        public void StartPollScheduler()
        {
            if (mPollTimer != null)
            {
                return;
            }

            var timer = new Timer(_ => OnPollTick(), null, PollTick, PollTick);
            if (Interlocked.CompareExchange(ref mPollTimer, timer, null) != null)
            {
                timer.Dispose();
            }
        }

        public void StopPollScheduler()
        {
            Interlocked.Exchange(ref mPollTimer, null)?.Dispose();
        }

        private async void OnPollTick()
        {
            if (Interlocked.CompareExchange(ref mPollTickRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                await RunDuePollRulesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("DicomAutomationPollTick failed", ex);
            }
            finally
            {
                Volatile.Write(ref mPollTickRunning, 0);
            }
        }

        private static async Task<IReadOnlyList<DicomAutomationRule>> LoadRulesAsync()
        {
            var settings = await ConfigService.GetDicomSettings().ConfigureAwait(false);
            return (IReadOnlyList<DicomAutomationRule>)settings?.AutomationRules ?? Array.Empty<DicomAutomationRule>();
        }

        private static bool Is(string value, string expected) => string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>A poll rule is due when it never ran or its interval has passed since its last run.</summary>
        private static bool IsDue(DicomAutomationRule rule, DateTimeOffset now)
        {
            if (!DateTimeOffset.TryParse(rule.LastRunAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastRun))
            {
                return true;
            }

            return now - lastRun >= TimeSpan.FromMinutes(Math.Max(1, rule.PollIntervalMinutes));
        }

        public async Task<DicomAutomationRunnerBatchResult> RunDuePollRulesAsync()
        {
            var now = DateTimeOffset.UtcNow;
            var rules = (await LoadRulesAsync().ConfigureAwait(false)).Where(rule => rule != null && Is(rule.TriggerKind, TriggerPollInterval)).ToList();
            return await RunBatchAsync(rules, rule => rule.IsEnabled && IsDue(rule, now)).ConfigureAwait(false);
        }

        public async Task<DicomAutomationRunnerBatchResult> RunManualRulesAsync()
        {
            var rules = (await LoadRulesAsync().ConfigureAwait(false)).Where(rule => rule != null && Is(rule.TriggerKind, TriggerManual)).ToList();
            return await RunBatchAsync(rules, rule => rule.IsEnabled).ConfigureAwait(false);
        }

        private async Task<DicomAutomationRunnerBatchResult> RunBatchAsync(IReadOnlyList<DicomAutomationRule> candidates, Func<DicomAutomationRule, bool> shouldRun)
        {
            var results = new List<DicomAutomationRuleRunResult>();
            int skipped = 0;
            foreach (var rule in candidates)
            {
                if (!shouldRun(rule))
                {
                    skipped++;
                    continue;
                }

                results.Add(await RunLoadedRuleAsync(rule).ConfigureAwait(false));
            }

            return new DicomAutomationRunnerBatchResult
            {
                CandidateRuleCount = candidates.Count,
                ExecutedRuleCount = results.Count,
                SucceededRuleCount = results.Count(result => result.Status == "succeeded"),
                FailedRuleCount = results.Count(result => result.Status == "failed"),
                SkippedRuleCount = skipped + results.Count(result => result.Status == "skipped"),
                RuleResults = results
            };
        }

        public async Task<DicomAutomationRuleRunResult> RunRuleAsync(string ruleId)
        {
            var rule = (await LoadRulesAsync().ConfigureAwait(false))
                .FirstOrDefault(candidate => string.Equals(candidate?.RuleId, ruleId, StringComparison.OrdinalIgnoreCase));
            if (rule == null)
            {
                return new DicomAutomationRuleRunResult { RuleId = ruleId, Status = "failed", Detail = "rule-not-found" };
            }

            return await RunLoadedRuleAsync(rule).ConfigureAwait(false);
        }

        /// <summary>The study date key of a run: the rule's own, else (recent-source) from the checkpoint or the look-back window.</summary>
        private static string ResolveStudyDateKey(DicomAutomationRule rule, DateTime today)
        {
            if (!string.IsNullOrWhiteSpace(rule.StudyDate))
            {
                return rule.StudyDate.Trim();
            }

            if (!Is(rule.QueryMode, QueryModeRecentSource))
            {
                return null;
            }

            string from = !string.IsNullOrWhiteSpace(rule.LastCheckpointStudyDate)
                ? rule.LastCheckpointStudyDate.Trim()
                : today.AddDays(-Math.Max(1, rule.LookbackDays)).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            return from + "-" + today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        private static async Task<bool> IsStudyKeptLocallyAsync(RemoteDicomStudyQueryResult study)
        {
            if (study.NumberOfStudyRelatedInstances <= 0)
            {
                return false;
            }

            var kept = await LocalDicomIndexStore.Instance.QueryAsync(new LocalDicomQueryCriteria
            {
                StudyInstanceUid = study.StudyInstanceUid,
                MaxResults = study.NumberOfStudyRelatedInstances + 1
            }).ConfigureAwait(false);
            return kept.Count >= study.NumberOfStudyRelatedInstances;
        }

        private async Task<DicomAutomationRuleRunResult> RunLoadedRuleAsync(DicomAutomationRule rule)
        {
            var result = new DicomAutomationRuleRunResult { RuleId = rule.RuleId };
            if (!rule.IsEnabled)
            {
                result.Status = "skipped";
                result.Detail = "rule-disabled";
                return result;
            }

            await mRunLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var query = await RemoteDicomQueryRetrieveService.Instance.QueryStudiesAsync(new RemoteDicomStudyQueryCriteria
                {
                    SourceAETitle = rule.SourceReference,
                    AuditSource = "automation-rule:" + rule.RuleId,
                    QueryModel = Is(rule.QueryMode, "patient-root") ? "patient-root" : "study-root",
                    PatientId = rule.PatientId,
                    AccessionNumber = rule.AccessionNumber,
                    StudyInstanceUid = rule.StudyInstanceUid,
                    StudyDate = ResolveStudyDateKey(rule, DateTime.Today),
                    Modality = rule.Modality,
                    MaxResults = rule.MaxQueryResults > 0 ? rule.MaxQueryResults : 25
                }).ConfigureAwait(false);
                result.QueryResultCount = query?.Results?.Count ?? 0;
                if (query == null || !query.Succeeded)
                {
                    result.Status = "failed";
                    result.Detail = "query-failed:" + (query?.FailureDetail ?? "no-response");
                    return result;
                }

                var studies = query.Results.Where(study => !string.IsNullOrWhiteSpace(study.StudyInstanceUid))
                    .OrderBy(study => study.StudyDate ?? string.Empty, StringComparer.Ordinal)
                    .ThenBy(study => study.StudyTime ?? string.Empty, StringComparer.Ordinal)
                    .ToList();
                int maxStudies = rule.MaxRetrieveStudiesPerRun > 0 ? rule.MaxRetrieveStudiesPerRun : 5;
                int retrieveFailures = 0;
                string latestDate = null;
                foreach (var study in studies)
                {
                    if (result.RetrieveAttemptCount >= maxStudies)
                    {
                        break;
                    }

                    if (Is(rule.ConflictPolicy, ConflictSkipExisting) && await IsStudyKeptLocallyAsync(study).ConfigureAwait(false))
                    {
                        latestDate = study.StudyDate ?? latestDate;
                        continue;
                    }

                    result.RetrieveAttemptCount++;
                    var retrieve = await RemoteDicomQueryRetrieveService.Instance.RetrieveAsync(new RemoteDicomRetrieveCriteria
                    {
                        SourceAETitle = rule.SourceReference,
                        AuditSource = "automation-rule:" + rule.RuleId,
                        StudyInstanceUid = study.StudyInstanceUid,
                        MaxInstances = rule.MaxRetrieveInstancesPerRun
                    }).ConfigureAwait(false);
                    result.RegisteredInstanceCount += retrieve?.RegisteredInstanceCount ?? 0;
                    result.AcceptedInstanceCount += retrieve?.AcceptedInstanceCount ?? 0;
                    if (retrieve?.Succeeded == true)
                    {
                        latestDate = study.StudyDate ?? latestDate;
                    }
                    else
                    {
                        retrieveFailures++;
                    }
                }

                result.Status = retrieveFailures == 0 ? "succeeded" : "failed";
                result.Detail = "studies=" + studies.Count.ToString(CultureInfo.InvariantCulture)
                    + " retrieved=" + result.RetrieveAttemptCount.ToString(CultureInfo.InvariantCulture)
                    + " failures=" + retrieveFailures.ToString(CultureInfo.InvariantCulture)
                    + " registered=" + result.RegisteredInstanceCount.ToString(CultureInfo.InvariantCulture);
                if (latestDate != null && retrieveFailures == 0 && Is(rule.QueryMode, QueryModeRecentSource))
                {
                    rule.LastCheckpointStudyDate = latestDate;
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Status = "failed";
                result.Detail = "exception:" + ex.GetType().Name;
                await App.AppendSupportDiagnosticAsync("DicomAutomation", "stage=rule-run-error ruleId=" + (rule.RuleId ?? "(none)"), ex).ConfigureAwait(false);
                return result;
            }
            finally
            {
                mRunLock.Release();
                result.LastRunAt = DateTimeOffset.UtcNow.ToString("O");
                rule.LastRunAt = result.LastRunAt;
                rule.LastRunStatus = result.Status;
                rule.LastRunDetail = result.Detail;
                try
                {
                    ConfigService.UpsertRegisteredDicomAutomationRule(rule);
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("DicomAutomationRule save failed", ex);
                }

                await App.AppendSupportDiagnosticAsync("DicomAutomation", "stage=rule-run ruleId=" + (rule.RuleId ?? "(none)") + " status=" + result.Status + " detail=" + (result.Detail ?? "(none)")).ConfigureAwait(false);
            }
        }
    }
}
