/*
 * Converts patient-review queue rows into two display shapes, sidebar DicomQueueRow items and
 * attention-queue QueueEntry items, and runs the dashboard's async connection and MWL commands.
 * Both converters are lazy iterators that skip null rows and substitute fallback text for missing
 * fields. All commands except the support bundle use a busy flag, reset in finally, to ignore
 * overlapping calls. They post a progress message, await a service, refresh on success, and route
 * exception messages into the detail text and, apart from the support bundle, into LoadError.
 * ConfigureAwait(true) resumes on the captured context, where these bound properties are updated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Connections;
using AlbeRo.Classes;
using AlbeRo.Models;
using Windows.Storage;

namespace AlbeRo.ViewModels
{
 public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
 {
 /// <summary>
 /// Lazy iterator, so rows are built only as the caller enumerates them; a null sequence yields
 /// nothing.
 /// </summary>
 private static IEnumerable<AlbeRo.Models.DicomQueueRow> SynthesizePatientReviewSidebarRows(IEnumerable<AlbeRo.Models.PatientReviewQueueRow> patientRows)
 {
 foreach (AlbeRo.Models.PatientReviewQueueRow patientRow in patientRows ?? Enumerable.Empty<AlbeRo.Models.PatientReviewQueueRow>())
 {
 if (patientRow == null)
 {
 continue;
 }

 // Name and reason fall back to fixed text when normalization returns null; the candidate line is
 // simply left out.
 string patientName = NormalizeDetailValue(patientRow.DeviceLine) ?? "unnamed patient";
 string identityReason = NormalizeDetailValue(patientRow.ReasonLine) ?? "Patient details need review before this study can be accepted.";
 string candidateLine = NormalizeDetailValue(patientRow.CandidateLine);
 // MinValue timestamp, priority 10 and Warn mark these as undated review items. With candidate
 // line "Match found", FriendlyDetail becomes the reason, a space, then "Match found.".
 yield return new AlbeRo.Models.DicomQueueRow
 {
 Timestamp = DateTimeOffset.MinValue,
 TimeText = "Needs review",
 Summary = "Patient review: " + patientName,
 FriendlyDetail = candidateLine == null
 ? identityReason
 : identityReason + " " + candidateLine + ".",
 RawDetail = "patient-review studyInstanceUid=" + (patientRow.StudyInstanceUid ?? "(none)") + " hasCandidate=" + patientRow.HasCandidate.ToString(),
 SortPriority = 10,
 StatusKind = StatusKind.Warn,
 StatusLabel = "Needs review",
 };
 }
 }

 // Map a patient-review queue row into the shared attention-queue entry.
 // Each row is one study, so the fold unit is the identity (name + candidate
 // ID). The study stays explorable as a child row.
 private static IEnumerable<QueueEntry> SynthesizePatientReviewQueueEntries(
 IEnumerable<AlbeRo.Models.PatientReviewQueueRow> patientRows)
 {
 // A null sequence yields nothing, and null rows are skipped instead of failing.
 foreach (AlbeRo.Models.PatientReviewQueueRow patientRow in
 patientRows ?? Enumerable.Empty<AlbeRo.Models.PatientReviewQueueRow>())
 {
 if (patientRow == null)
 {
 continue;
 }

 string who = NormalizeDetailValue(patientRow.PatientName) ?? "(no patient name)";
 string identityReason = NormalizeDetailValue(patientRow.ReasonLine)
 ?? "Review the identity details";
 // The headline is the reason up to the first " - "; the full text
 // stays in the raw detail.
 int firstSentence = identityReason.IndexOf(" - ", StringComparison.OrdinalIgnoreCase);
 // For "Name mismatch - device differs", IndexOf returns 13, so the headline is "Name mismatch". A
 // match at index 0 fails the > 0 test and keeps the whole reason.
 string what = firstSentence > 0 ? identityReason.Substring(0, firstSentence) : identityReason;
 // A count of zero or below is treated as one study. A count of 3 gives Extra "3 studies" and
 // Weight 3, while a count of 1 leaves Extra empty.
 int studyCount = Math.Max(1, patientRow.StudyCount);
 string extra = studyCount > 1
 ? studyCount.ToString(CultureInfo.CurrentCulture) + " studies"
 : string.Empty;
 string devicePatientId = NormalizeDetailValue(patientRow.DevicePatientId);
 string sourceKind = SourceWords(patientRow.SourceKind);

 // FoldKey uppercases the name so case variants fold together. "Ann Lee" with candidate "P1" gives
 // "ANN LEE|P1", and a null candidate gives "ANN LEE|". A source of "dicom" in any case reads
 // "sent over DICOM", and any other source is lowercased after "from the ".
 yield return new QueueEntry
 {
 Kind = KindDecide,
 Who = who,
 What = what,
 Extra = extra,
 Beside = NormalizeDetailValue(patientRow.CandidateLine) ?? string.Empty,
 Device = sourceKind,
 WhenUtcTicks = ParseUtcTicks(patientRow.CreatedUtc),
 Look = true,
 FoldKey = who.ToUpperInvariant() + "|" + (patientRow.CandidatePatientId ?? string.Empty),
 ChildWho = devicePatientId == null ? "No patient ID" : "MRN " + devicePatientId,
 ChildWhat = JoinDisplayParts(", ",
 BornWords(patientRow.DeviceBirthDate),
 string.IsNullOrEmpty(sourceKind) ? null
 : string.Equals(sourceKind, "DICOM", StringComparison.OrdinalIgnoreCase)
 ? "sent over DICOM"
 : "from the " + sourceKind.ToLowerInvariant(),
 string.IsNullOrEmpty(extra) ? null : extra),
 Weight = studyCount,
 Raw = JoinDisplayParts(" | ",
 patientRow.DeviceDetailLine,
 identityReason,
 "study " + (patientRow.StudyInstanceUid ?? "(none)")),
 Tag = patientRow,
 };
 }
 }

 /// <summary>
 /// A null destination returns without changing any status text.
 /// </summary>
 private async Task CreateSupportBundleAsync(StorageFile destinationZipFile)
 {
 if (destinationZipFile == null)
 {
 return;
 }

 ConnectionActionDetail = "Building support bundle...";
 try
 {
 string finalPath = await SupportBundleService.Instance.CreateSupportBundleAsync(destinationZipFile).ConfigureAwait(true);
 // Shows both the chosen file's path and the path the service returned.
 ConnectionActionDetail = "Support bundle saved: " + destinationZipFile.Path + " (" + finalPath + ")";
 }
 catch (Exception ex)
 {
 ConnectionActionDetail = "Support bundle failed: " + ex.Message;
 }
 }

 /// <summary>
 /// Returns at once while another worklist operation holds the busy flag.
 /// </summary>
 internal async Task ClearWorklistCacheAsync()
 {
 if (IsWorklistBusy)
 {
 return;
 }

 IsWorklistBusy = true;
 LoadError = null;
 WorklistActionDetail = "Clearing local MWL cache rows.";

 try
 {
 await LocalDicomModalityWorklistService.Instance.ClearCacheAsync("ConnectionsDashboard.worklist-clear").ConfigureAwait(true);
 // Clears the selection before refreshing, so the selection does not keep pointing at a row from
 // the cleared cache.
 SelectedWorklistRow = null;
 await RefreshAsync().ConfigureAwait(true);
 WorklistActionDetail = "Local MWL cache cleared. Studies and images were not modified.";
 }
 catch (Exception ex)
 {
 LoadError = ex.Message;
 WorklistActionDetail = "Clear cache failed: " + ex.Message;
 }
 finally
 {
 IsWorklistBusy = false;
 }
 }

 /// <summary>
 /// Reports failures through the returned result instead of throwing. A call made while a save is
 /// running gets a failed "Connection busy" result.
 /// </summary>
 private async Task<AlbeRo.Models.ConnectionDashboardConnectionActionResult> CreateConnectionAsync(AlbeRo.Models.ConnectionDashboardConnectionDraft draft)
 {
 if (IsCreatingConnection)
 {
 return new AlbeRo.Models.ConnectionDashboardConnectionActionResult { Succeeded = false, Status = "Connection busy", Detail = "A connection is already being saved." };
 }

 IsCreatingConnection = true;
 LoadError = null;
 ConnectionActionDetail = "Saving connection.";

 try
 {
 AlbeRo.Models.ConnectionDashboardConnectionActionResult result = await mConnectionDashboardService.CreateConnectionAsync(draft).ConfigureAwait(true);
 ConnectionActionDetail = BuildConnectionActionDetail(result);

 // A null result counts as not succeeded, is not refreshed, and is returned as null.
 if (result?.Succeeded == true)
 {
 // Records the new connection's source AE title before the refresh runs.
 mPendingSelectedSourceAETitle = result.SourceAETitle;
 await RefreshAsync().ConfigureAwait(true);
 }

 return result;
 }
 catch (Exception ex)
 {
 LoadError = ex.Message;
 ConnectionActionDetail = "Connection save failed: " + ex.Message;
 return new AlbeRo.Models.ConnectionDashboardConnectionActionResult { Succeeded = false, Status = "Connection save failed", Detail = ex.Message };
 }
 finally
 {
 IsCreatingConnection = false;
 }
 }

 /// <summary>
 /// CanDeleteMwlCallingAeRule gates entry. The preset and rule IDs are copied into locals before
 /// any await, so the call uses the selection as it was at the start.
 /// </summary>
 internal async Task DeleteSelectedMwlCallingAeRuleAsync()
 {
 if (!CanDeleteMwlCallingAeRule)
 {
 return;
 }

 IsSavingMwlCallingAeRule = true;
 LoadError = null;
 string presetId = SelectedMwlPreset.PresetId;
 string ruleId = SelectedMwlCallingAeRule.RuleId;
 WorklistActionDetail = "Deleting MWL calling-AE rule " + ruleId + ".";

 try
 {
 AlbeRo.Models.ConnectionDashboardMwlPresetActionResult result = await mConnectionDashboardService.DeleteMwlCallingAeRuleAsync(presetId, ruleId).ConfigureAwait(true);
 WorklistActionDetail = result?.Detail ?? "MWL calling-AE rule delete completed.";
 await RefreshAsync().ConfigureAwait(true);
 // Runs after the refresh, once the deleted rule is gone from the reloaded data.
 StartNewMwlCallingAeRule();
 }
 catch (Exception ex)
 {
 LoadError = ex.Message;
 WorklistActionDetail = "MWL calling-AE rule delete failed: " + ex.Message;
 }
 finally
 {
 IsSavingMwlCallingAeRule = false;
 }
 }

 /// <summary>
 /// The preset ID is captured before the await. Unlike the rule delete, no new-rule editor state is
 /// started afterwards.
 /// </summary>
 internal async Task DeleteSelectedMwlPresetAsync()
 {
 if (!CanDeleteMwlPreset)
 {
 return;
 }

 IsSavingMwlPreset = true;
 LoadError = null;
 string presetId = SelectedMwlPreset.PresetId;
 WorklistActionDetail = "Deleting custom MWL preset " + presetId + ".";

 try
 {
 AlbeRo.Models.ConnectionDashboardMwlPresetActionResult result = await mConnectionDashboardService.DeleteCustomMwlPresetAsync(presetId).ConfigureAwait(true);
 WorklistActionDetail = result?.Detail ?? "MWL preset delete completed.";
 await RefreshAsync().ConfigureAwait(true);
 }
 catch (Exception ex)
 {
 LoadError = ex.Message;
 WorklistActionDetail = "MWL preset delete failed: " + ex.Message;
 }
 finally
 {
 IsSavingMwlPreset = false;
 }
 }

 /// <summary>
 /// templateId is used both for the progress display name and for the service call. A second call
 /// while one is running is ignored.
 /// </summary>
 private async Task ApplyProfileToMwlPresetAsync(string templateId)
 {
 if (IsApplyingMwlProfile)
 {
 return;
 }

 IsApplyingMwlProfile = true;
 LoadError = null;
 WorklistActionDetail = "Applying " + AlbeRo.Models.ConnectionDashboardMwlPresetProfileTemplate.DisplayNameFor(templateId) + " profile.";

 try
 {
 AlbeRo.Models.ConnectionDashboardProfileActionResult result = await mConnectionDashboardService.ApplyMwlPresetProfileAsync(templateId).ConfigureAwait(true);
 WorklistActionDetail = result?.Detail ?? "MWL profile apply completed.";
 await RefreshAsync().ConfigureAwait(true);
 // Starts a fresh calling-AE rule after the refreshed presets are loaded.
 StartNewMwlCallingAeRule();
 }
 catch (Exception ex)
 {
 LoadError = ex.Message;
 WorklistActionDetail = "MWL profile apply failed: " + ex.Message;
 }
 finally
 {
 IsApplyingMwlProfile = false;
 }
 }
 }
}
