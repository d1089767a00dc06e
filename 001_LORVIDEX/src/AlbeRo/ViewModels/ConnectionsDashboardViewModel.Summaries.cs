/*
 * Runs three long-running dashboard actions: polling until the agent picks up a pairing handoff,
 * writing a worklist setup readiness summary, and writing an HFA3 inbound proof summary through
 * the connection dashboard service. Each action sets a guard or busy flag before awaiting and
 * clears it in a finally block, so an exception cannot leave the flag set. The summary writers
 * clear LoadError first and, on failure, put the exception message in both LoadError and their
 * detail text.
 */
using System;
using System.ComponentModel;
using LORVIDEX.Core.Connections;
using System.Threading.Tasks;
using LORVIDEX.Core;
using AlbeRo.Classes;
using AlbeRo.Controls;
using AlbeRo.Models;
using AlbeRo.Services;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace AlbeRo.ViewModels
{
    public sealed partial class ConnectionsDashboardViewModel : INotifyPropertyChanged
    {
        private async Task WatchPairingPickupAsync()
        {
            // A second call while a watch is running returns at once, so only one polling loop
            // runs at a time.
            if (mPairingPickupWatchActive)
            {
                return;
            }
            mPairingPickupWatchActive = true;
            try
            {
                // 24 attempts five seconds apart poll for about two minutes before the
                // still-waiting message is shown.
                for (int attempt = 0; attempt < 24; attempt++)
                {
                    await Task.Delay(System.TimeSpan.FromSeconds(5));
                    // Pending state is read before the refresh, so the status is refreshed on
                    // every pass, including the pass that finds the handoff gone.
                    bool stillPending = AgentPairingService.IsPairingHandoffPending();
                    await RefreshAgentStatusAsync();
                    if (!stillPending)
                    {
                        // Once the handoff is no longer pending, one more refresh three seconds
                        // later sets the AgentStatusLabel that the message reports.
                        await Task.Delay(System.TimeSpan.FromSeconds(3));
                        await RefreshAgentStatusAsync();
                        ConnectionActionDetail = "The agent picked up the pairing handoff (status: " + AgentStatusLabel + ").";
                        return;
                    }
                }
                ConnectionActionDetail = "Pairing handoff is still waiting for the agent. An older agent picks it up on its next heartbeat "
                    + "(default 5 minutes) or start; if the agent is not installed on this machine, run the DradeZa field setup "
                    + "(INSTALL-DradeZa.cmd) first.";
            }
            finally
            {
                mPairingPickupWatchActive = false;
            }
        }
        internal async Task WriteWorklistSetupReadinessSummaryAsync()
        {
            if (!CanWriteWorklistSetupSummary)
            {
                return;
            }

            IsWritingWorklistSetupSummary = true;
            LoadError = null;
            WorklistSetupSummaryDetail = "Writing setup summary.";
            try
            {
                ConnectionDashboardSetupReadinessSummaryResult result =
                    await mConnectionDashboardService.WriteWorklistSetupReadinessSummaryAsync();
                // A null result still gives a completion message, and the same text is copied to
                // WorklistActionDetail.
                WorklistSetupSummaryDetail = result?.Detail ?? "Setup summary completed.";
                WorklistActionDetail = WorklistSetupSummaryDetail;
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                WorklistSetupSummaryDetail = "Setup summary failed: " + ex.Message;
            }
            finally
            {
                IsWritingWorklistSetupSummary = false;
            }
        }
        private async Task WriteHfa3MigrationRunSummaryAsync()
        {
            if (!CanWriteHfa3MigrationRunSummary)
            {
                return;
            }

            IsWritingHfa3MigrationRunSummary = true;
            LoadError = null;
            Hfa3MigrationRunSummaryDetail = "Writing HFA3 inbound proof summary.";
            try
            {
                ConnectionDashboardHfa3MigrationRunSummaryResult result =
                    await mConnectionDashboardService.WriteHfa3MigrationRunSummaryAsync(SelectedConnection);
                Hfa3MigrationRunSummaryDetail = result?.Detail ?? "HFA3 inbound proof summary completed.";
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                Hfa3MigrationRunSummaryDetail = "HFA3 inbound proof summary failed: " + ex.Message;
            }
            finally
            {
                IsWritingHfa3MigrationRunSummary = false;
            }
        }
    }
}
