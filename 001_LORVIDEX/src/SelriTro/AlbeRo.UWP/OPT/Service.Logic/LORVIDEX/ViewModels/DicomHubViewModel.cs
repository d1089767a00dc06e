/*
 * Drives the DICOM hub summary. A refresh fetches the dashboard snapshot, the agent status and the
 * runtime diagnostics at the same time, applies them together, and then updates the patient review
 * stat. Verifying the selected connection sends a C-ECHO through the dashboard service, refreshes,
 * and then sets the selected verify status fields. IsLoading keeps refreshes from overlapping.
 */
using AlbeRo.Classes;
using AlbeRo.Models;
using AlbeRo.Services;
using Windows.ApplicationModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace AlbeRo.ViewModels;

public sealed partial class DicomHubViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Yields lazily in a fixed order: the primary card if present, then the supporting cards, then
    /// the queue stat as a card only when it is a service; supportingServices is enumerated
    /// directly.
    /// </summary>
    private IEnumerable<DicomHubServiceCard> EnumerateServices(
        DicomHubServiceCard primaryService,
        IEnumerable<DicomHubServiceCard> supportingServices,
        DicomHubStatTile queueStat)
    {
        if (primaryService is not null)
            yield return primaryService;

        foreach (var service in supportingServices)
            yield return service;

        if (queueStat.IsService)
            yield return queueStat.AsServiceCard();
    }

    private async Task RefreshAsync()
    {
        // If a refresh is already running this returns at once, including the call made after a
        // verification.
        if (IsLoading)
            return;

        IsLoading = true;
        LoadError = null;

        try
        {
            // All three tasks start before the await so they run at the same time; if any fails,
            // WhenAll throws, ApplySnapshot is skipped and the message becomes LoadError.
            var snapshotTask = mConnectionDashboardService.GetSnapshotAsync();
            var agentSnapshotTask = AgentStatusService.Instance.ReadLatestAsync();
            var runtimeTask = BuildRuntimeDiagnosticsAsync();

            await Task.WhenAll(snapshotTask, agentSnapshotTask, runtimeTask);

            ApplySnapshot(snapshotTask.Result, agentSnapshotTask.Result, runtimeTask.Result);
            // Its own catch logs failures and leaves PatientReviewStat as it was, so a count
            // failure never sets LoadError.
            await RefreshPatientReconciliationStatAsync();
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
        }
        finally
        {
            // Clearing the flag in finally matters: if it stayed true, every later refresh would
            // return early.
            IsLoading = false;
        }
    }

    private async Task RefreshPatientReconciliationStatAsync()
    {
        try
        {
            var counts = await LocalDicomIndexStore.Instance.GetPatientReconciliationVerdictCountsAsync();
            PatientReviewStat = BuildPatientReviewStat(counts);
        }
        catch (Exception ex)
        {
            await App.AppendSupportDiagnosticAsync(
                nameof(DicomHubViewModel),
                "Failed to load patient reconciliation counts for the hub summary.",
                ex);
        }
    }

    private async Task VerifySelectedConnectionAsync()
    {
        if (!CanVerifySelectedConnection)
            return;

        var sourceAe = SelectedConnection!.SourceAETitle.Trim();
        IsVerifyingSelected = true;
        SelectedVerifyStatusKind = StatusKind.Pending;
        SelectedVerifyStatusLabel = "Checking";
        SelectedVerifyDetail = $"Contacting {sourceAe} with C-ECHO.";

        try
        {
            var result = await mConnectionDashboardService.VerifyRemoteSourceAsync(sourceAe);

            // The refresh runs before the status fields are set, and a null result counts as an
            // issue.
            await RefreshAsync();

            SelectedVerifyStatusKind = result?.Succeeded == true ? StatusKind.Ok : StatusKind.Err;
            SelectedVerifyStatusLabel = result?.Succeeded == true ? "Verified" : "Issue";
            SelectedVerifyDetail = BuildVerifyActionDetail(result);
        }
        catch (Exception ex)
        {
            SelectedVerifyStatusKind = StatusKind.Err;
            SelectedVerifyStatusLabel = "Issue";
            SelectedVerifyDetail = $"C-ECHO failed before a result was recorded: {ex.Message}";
        }
        finally
        {
            // Whether the check succeeded or threw, the busy flag is cleared and the cards and
            // selected-connection bindings are refreshed.
            IsVerifyingSelected = false;
            RefreshVisibleConnectionCards();
            RaiseSelectedConnectionPropertiesChanged();
        }
    }
}
