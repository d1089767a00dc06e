/*
 * Declares asynchronous dashboard operations: one reads a snapshot, and the others each take a
 * row, a draft, identifiers or nothing, and return a task of a result object. Callers must await
 * each call to get its result.
 */
using System.Threading.Tasks;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public partial interface IConnectionDashboardService
    {
        Task<ConnectionDashboardSnapshot> GetSnapshotAsync();

        Task<ConnectionDashboardHfa3MigrationRunSummaryResult> WriteHfa3MigrationRunSummaryAsync(ConnectionDashboardRow row);

        Task<ConnectionDashboardSetupReadinessSummaryResult> WriteWorklistSetupReadinessSummaryAsync();

        /// <summary>
        /// Returns the same result type as VerifyConnectionDraftAsync, so both checks can be shown
        /// the same way.
        /// </summary>
        Task<ConnectionDashboardVerifyResult> VerifyRemoteSourceAsync(string sourceAETitle);

        /// <summary>
        /// Takes the same draft type as CreateConnectionAsync, so one draft can be checked and then
        /// created.
        /// </summary>
        Task<ConnectionDashboardVerifyResult> VerifyConnectionDraftAsync(ConnectionDashboardConnectionDraft draft);

        Task<ConnectionDashboardConnectionActionResult> CreateConnectionAsync(ConnectionDashboardConnectionDraft draft);

        Task<ConnectionDashboardPullRuleActionResult> ApplyPullRuleAsync(ConnectionDashboardPullRuleDraft draft);

        /// <summary>
        /// Shares its draft and result types with TryQueryRemoteWorklistCandidatesAsync.
        /// </summary>
        Task<ConnectionDashboardRemoteWorklistQueryResult> QueryRemoteWorklistAsync(ConnectionDashboardRemoteWorklistQueryDraft draft);

        /// <summary>The remote worklist's rows matching the draft's patient, accession, modality and date (MWL C-FIND).</summary>
        Task<ConnectionDashboardRemoteWorklistQueryResult> TryQueryRemoteWorklistCandidatesAsync(ConnectionDashboardRemoteWorklistQueryDraft draft);

        Task<ConnectionDashboardRecentPollRuleActionResult> ApplyRecentSourcePollingRuleAsync(ConnectionDashboardRecentPollRuleDraft draft);

        /// <summary>
        /// All preset and calling AE rule calls from here on return the same result type, so one
        /// handler can serve them.
        /// </summary>
        Task<ConnectionDashboardMwlPresetActionResult> SetActiveMwlPresetAsync(string presetId);

        Task<ConnectionDashboardMwlPresetActionResult> SaveCustomMwlPresetAsync(ConnectionDashboardMwlPresetDraft draft);

        Task<ConnectionDashboardMwlPresetActionResult> DeleteCustomMwlPresetAsync(string presetId);

        Task<ConnectionDashboardMwlPresetActionResult> SaveMwlCallingAeRuleAsync(ConnectionDashboardMwlCallingAeRuleDraft draft);

        /// <summary>
        /// Takes the patient both as a Guid and as ID text, and no preset id.
        /// </summary>
        Task<ConnectionDashboardMwlPresetActionResult> AddWorklistPatientIdAsync(System.Guid patientGuid, string patientIdText);

        Task<ConnectionDashboardMwlPresetActionResult> DeleteMwlCallingAeRuleAsync(string presetId, string ruleId);

        Task<ConnectionDashboardProfileActionResult> EnsureProfileAsync(string templateId);
    }
}
