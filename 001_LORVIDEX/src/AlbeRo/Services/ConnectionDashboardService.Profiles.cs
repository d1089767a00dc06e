using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    /// <summary>The dashboard's setup actions: the automation profile of a template, the worklist's calling-AE filters and Patient IDs.</summary>
    public sealed partial class ConnectionDashboardService
    {
        /// <summary>Makes sure an automation profile of the template exists (made, switched on and waiting for its first check when missing).</summary>
        public Task<ConnectionDashboardProfileActionResult> EnsureProfileAsync(string templateId)
        {
            string template = Normalize(templateId);
            if (template == null)
            {
                return Task.FromResult(new ConnectionDashboardProfileActionResult { Detail = "Choose a setup template first." });
            }

            string displayName = ConnectionDashboardMwlPresetProfileTemplate.DisplayNameFor(template);
            DicomAutomationProfile existing = ConfigService.LoadPersistedDicomAutomationProfiles(true)
                .FirstOrDefault(profile => profile != null && string.Equals(Normalize(profile.TemplateId), template, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return Task.FromResult(new ConnectionDashboardProfileActionResult
                {
                    Detail = (existing.DisplayName ?? displayName) + " is already set up (" + (existing.SetupStatus ?? "saved") + ").",
                });
            }

            string timestamp = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture);
            DicomAutomationProfile saved = ConfigService.UpsertRegisteredDicomAutomationProfile(new DicomAutomationProfile
            {
                ProfileId = template + "-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                TemplateId = template,
                DisplayName = displayName,
                IsEnabled = true,
                SetupStatus = "needs-validation",
                LastValidationStatus = "needs-validation",
                LastValidationDetail = "Created from Connections. Check the connection once before treating it as validated.",
                LastValidationAt = timestamp,
                Notes = "Connections generated " + displayName + " setup.",
            });
            return Task.FromResult(new ConnectionDashboardProfileActionResult
            {
                Detail = (saved?.DisplayName ?? displayName) + " profile saved. Check the connection once to validate it.",
            });
        }

        /// <summary>Removes a calling-AE filter from a worklist preset.</summary>
        public Task<ConnectionDashboardMwlPresetActionResult> DeleteMwlCallingAeRuleAsync(string presetId, string ruleId)
        {
            string wantedPreset = Normalize(presetId);
            string wantedRule = Normalize(ruleId);
            DicomMwlPreset preset = ConfigService.LoadPersistedDicomMwlPresets(true)
                .FirstOrDefault(p => p != null && string.Equals(Normalize(p.PresetId), wantedPreset, StringComparison.OrdinalIgnoreCase));
            if (preset == null || wantedRule == null)
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "Not found",
                    Detail = preset == null ? "That worklist preset no longer exists." : "Choose a calling-AE filter first.",
                    PresetId = presetId,
                    RuleId = ruleId,
                });
            }

            int removed = preset.CallingAeRules?.RemoveAll(rule => rule != null && string.Equals(Normalize(rule.RuleId), wantedRule, StringComparison.OrdinalIgnoreCase)) ?? 0;
            if (removed == 0)
            {
                return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
                {
                    Succeeded = false,
                    Status = "Not found",
                    Detail = "That calling-AE filter is no longer on the preset.",
                    PresetId = preset.PresetId,
                    RuleId = ruleId,
                });
            }

            ConfigService.UpsertCustomDicomMwlPreset(preset);
            return Task.FromResult(new ConnectionDashboardMwlPresetActionResult
            {
                Succeeded = true,
                Status = "Removed",
                Detail = "Calling-AE filter removed from " + (preset.DisplayName ?? preset.PresetId) + ".",
                PresetId = preset.PresetId,
                RuleId = ruleId,
            });
        }

        /// <summary>Gives a patient left off the worklist (no Patient ID) the Patient ID typed.</summary>
        public Task<ConnectionDashboardMwlPresetActionResult> AddWorklistPatientIdAsync(Guid patientGuid, string patientIdText) =>
            AddEmrIdToLeftOutPatientAsync(patientIdText, patientGuid);
    }

    /// <summary>What the app holds on inbound HFA3 historical exports from one source: support-log traffic, the retained index and storage commitments.</summary>
    internal sealed class Hfa3HistoricalExportEvidence
    {
        public string SourceAETitle { get; set; }
        public int SupportLogParsedEventCount { get; set; }
        public string SupportLogScopeText { get; set; }
        public int RecentReceivedCount { get; set; }
        public int RecentAcceptedCount { get; set; }
        public int RecentDuplicateCount { get; set; }
        public int RecentConflictCount { get; set; }
        public int RecentSucceededCommitmentCount { get; set; }
        public int RecentFailedCommitmentCount { get; set; }
        public bool RetainedIndexAvailable { get; set; }
        public IReadOnlyList<LocalDicomIndexRecord> RetainedIndexRows { get; set; } = Array.Empty<LocalDicomIndexRecord>();
        public bool RetainedIndexSourceScoped { get; set; }
        public int RetainedIndexCount { get; set; }
        public int CloudConfirmedIndexCount { get; set; }
        public bool RetainedIndexCapped { get; set; }
        public bool CommitmentJournalAvailable { get; set; }
        public IReadOnlyList<LocalDicomStorageCommitmentTransactionSnapshot> CommitmentTransactions { get; set; } = Array.Empty<LocalDicomStorageCommitmentTransactionSnapshot>();
        public int PendingCommitmentCount { get; set; }
    }
}
