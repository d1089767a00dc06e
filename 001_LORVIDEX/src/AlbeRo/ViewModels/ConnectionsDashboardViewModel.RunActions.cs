/*
 * Handles the dashboard's action buttons: reloading and removing cached modality worklist rows,
 * running DICOM automation rules, and recording patient review decisions. Each worklist or rule
 * action checks a guard, sets a busy flag, clears LoadError and posts a progress message. It then
 * awaits a singleton service, refreshes the dashboard and posts a result message. Exceptions go to
 * LoadError and the detail text, and a finally block clears the flag. Patient review decisions
 * apply to the chosen study first, then to other queued studies that share its device patient key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Models;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        public async Task ReloadSelectedWorklistCachedRowAsync()
        {
            // IsWorklistBusy is also set by the removal action, so a reload requested while a
            // removal runs returns without doing anything.
            if (IsWorklistBusy)
            {
                return;
            }

            IsWorklistBusy = true;
            LoadError = null;
            WorklistActionDetail = "Reloading cached MWL rows.";

            try
            {
                await RefreshAsync();
                // The count is read after RefreshAsync has replaced the rows, so it reflects the
                // reloaded cache.
                WorklistActionDetail = "Reloaded " + WorklistRows.Count + " cached row(s).";
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistActionDetail = "Reload failed: " + ex.Message;
            }
            finally
            {
                // Clearing the flag in finally keeps the worklist actions usable after a failed
                // reload; otherwise every later reload would return at the guard.
                IsWorklistBusy = false;
            }
        }

        public async Task RemoveSelectedWorklistCachedRowAsync()
        {
            if (!CanRemoveSelectedWorklistRow)
            {
                return;
            }

            // The id is read before any await, because the selection is cleared below and could
            // change while the service call runs.
            var selectedEntryId = SelectedWorklistRow.WorklistItemId;

            IsWorklistBusy = true;
            LoadError = null;
            WorklistActionDetail = "Removing one local MWL cache row.";

            try
            {
                // Only the one selected id is passed. Removed and remaining counts come back in
                // the result rather than being computed here.
                var result = await LocalDicomModalityWorklistService.Instance.RemoveCachedEntriesAsync(
                    "ConnectionsDashboard.worklist-remove",
                    new[] { selectedEntryId });

                // The selection is cleared before the refresh, so it never points at a row that no
                // longer exists in the reloaded list.
                SelectedWorklistRow = null;
                await RefreshAsync();
                // If the service reports 1 removed and 4 remaining, this reads "Removed 1 cached
                // row(s); 4 remain."
                WorklistActionDetail = "Removed " + result.RemovedCount + " cached row(s); " + result.RemainingCount + " remain.";
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistActionDetail = "Remove cached row failed: " + ex.Message;
            }
            finally
            {
                IsWorklistBusy = false;
            }
        }

        public async Task RunSelectedAutomationRuleAsync()
        {
            if (!CanRunSelectedAutomationRule)
            {
                return;
            }

            // The rule id is captured before the busy flag and messages change, so the run uses
            // the rule selected when the action started.
            var ruleId = SelectedAutomationRuleRow.RuleId;

            IsAutomationBusy = true;
            LoadError = null;
            RulesActionDetail = "Running selected DICOM automation rule " + ruleId + ".";

            try
            {
                var result = await DicomAutomationRuleRunnerService.Instance.RunRuleAsync(ruleId);
                // The summary is written before the refresh. If RefreshAsync then throws, the
                // catch replaces it with a failure message even though the rule already ran.
                RulesActionDetail = BuildAutomationRuleRunDetail("Selected rule", result);
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                RulesActionDetail = "Selected rule failed: " + ex.Message;
            }
            finally
            {
                IsAutomationBusy = false;
            }
        }

        public async Task RunDuePollRulesAsync()
        {
            // All three rule actions share IsAutomationBusy. While one runs, this batch request
            // returns at once.
            if (IsAutomationBusy)
            {
                return;
            }

            IsAutomationBusy = true;
            LoadError = null;
            RulesActionDetail = "Running due DICOM automation poll rules.";

            try
            {
                var result = await DicomAutomationRuleRunnerService.Instance.RunDuePollRulesAsync();
                RulesActionDetail = BuildAutomationBatchDetail("Due poll rules", result);
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                RulesActionDetail = "Due poll rules failed: " + ex.Message;
            }
            finally
            {
                IsAutomationBusy = false;
            }
        }

        public async Task RunManualRulesAsync()
        {
            if (IsAutomationBusy)
            {
                return;
            }

            IsAutomationBusy = true;
            LoadError = null;
            RulesActionDetail = "Running manual DICOM automation rules.";

            try
            {
                // The batch result is summarised the same way as due poll rules, differing only in
                // the label passed to BuildAutomationBatchDetail.
                var result = await DicomAutomationRuleRunnerService.Instance.RunManualRulesAsync();
                RulesActionDetail = BuildAutomationBatchDetail("Manual rules", result);
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                RulesActionDetail = "Manual rules failed: " + ex.Message;
            }
            finally
            {
                IsAutomationBusy = false;
            }
        }

        /// <summary>
        /// One tap on a shared-MWL review item: match it to the linked existing patient, create a
        /// new patient from it, or dismiss it. Applies to every pending study from the same device
        /// (scanner) patient key in one go. Returns true on success.
        /// </summary>
        public async Task<bool> RunPatientReviewDecisionAsync(PatientReviewQueueRow row, string action)
        {
            // A missing row or blank study UID returns false without touching
            // ConnectionActionDetail or reloading the queue.
            if (row == null || string.IsNullOrWhiteSpace(row.StudyInstanceUid))
            {
                return false;
            }

            // Unlike the other actions, this method catches nothing, so a service exception
            // propagates to the caller.
            var who = TryGetCurrentOperatorName();
            bool ok;
            string detail;
            switch (action)
            {
                case "create":
                    ok = await PatientReconciliationService.Instance.ResolveAsCreateNewAsync(row.StudyInstanceUid, who);
                    detail = ok
                        ? "Will create a new patient on acceptance."
                        : "Decision could not be recorded.";
                    break;
                case "dismiss":
                    ok = await PatientReconciliationService.Instance.ResolveAsDismissedAsync(row.StudyInstanceUid, who);
                    detail = ok
                        ? "Dismissed; the study stays retained-only."
                        : "Decision could not be recorded.";
                    break;
                case "match":
                    ok = await PatientReconciliationService.Instance.ResolveAsMatchedAsync(
                        row.StudyInstanceUid, row.CandidatePatientId, who);
                    detail = ok
                        ? "Matched to the existing patient."
                        : "Match could not be recorded.";
                    break;
                // An unrecognised action returns false before any fan-out or message update.
                default:
                    return false;
            }

            // Fan out to the other pending studies from the same device patient. Match reuses each
            // study's own stored candidate; create-new and dismiss cascade directly.
            var fanned = 0;
            // Fan-out only runs after the primary decision succeeded and the row carries a
            // non-blank device patient key.
            if (ok && !string.IsNullOrWhiteSpace(row.DevicePatientKey))
            {
                // Candidates come from the review rows loaded earlier; a null list counts as
                // empty. Matching uses ordinal comparison, and every row with the primary study's
                // UID is skipped.
                var fanOut = (mPatientReviewAllRows ?? new List<PatientReviewQueueRow>())
                    .Where(r => r != null
                        && string.Equals(r.DevicePatientKey, row.DevicePatientKey, StringComparison.Ordinal)
                        && !string.Equals(r.StudyInstanceUid, row.StudyInstanceUid, StringComparison.Ordinal))
                    .ToList();

                foreach (var other in fanOut)
                {
                    var applied = false;
                    switch (action)
                    {
                        case "match":
                            // Each study is matched to its own stored candidate patient, which may
                            // differ from the primary row's candidate.
                            applied = await PatientReconciliationService.Instance.ResolveAsMatchedAsync(
                                other.StudyInstanceUid, other.CandidatePatientId, who);
                            break;
                        case "create":
                            applied = await PatientReconciliationService.Instance.ResolveAsCreateNewAsync(
                                other.StudyInstanceUid, who);
                            break;
                        case "dismiss":
                            applied = await PatientReconciliationService.Instance.ResolveAsDismissedAsync(
                                other.StudyInstanceUid, who);
                            break;
                    }

                    // A study whose decision could not be recorded is simply not counted. It does
                    // not change the primary result.
                    if (applied)
                    {
                        fanned++;
                    }
                }
            }

            // A successful match plus two applied studies reads "Matched to the existing patient.
            // Applied to 2 more stud(ies) from the same device patient."
            ConnectionActionDetail = fanned > 0
                ? detail + " Applied to " + fanned + " more stud(ies) from the same device patient."
                : detail;

            if (ok)
            {
                // The review queue is reloaded only when the primary decision succeeded.
                await LoadPatientReviewAsync();
            }

            // The return value reflects the primary study alone, whatever happened during fan-out.
            return ok;
        }
    }
}
