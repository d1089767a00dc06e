/*
 * Refreshes the connections dashboard and forwards its button and queue actions to the view model.
 * RefreshAllAsync refreshes the view model and then each connector in a fixed order. The HEYEX and
 * OptosAdvance refreshes follow the same path: resolve a folder from ConfigService, turn the
 * connector service's health text and last poll time into ConnectionEvidence, evaluate it with
 * ConnectionGraphEvaluator, keep the resulting ConnectionEdge in a field, and swap the matching
 * row in ViewModel.Connections. Each connector refresh is guarded by its own running flag, and
 * every handler ends in an empty catch.
 */
using AlbeRo.Classes;
using AlbeRo.Controls;
using AlbeRo.Models;
using AlbeRo.Services;
using LORVIDEX.Core.Connections;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    /// <summary>
    /// Unified connections inventory. Reads only; available actions proxy to settings routes.
    /// </summary>
    public sealed partial class ConnectionsDashboardPage : Page
    {
        /// <summary>
        /// The steps are awaited one after another inside a single try, so an exception in any step
        /// skips all the later ones, including the banner update and the listener refresh.
        /// </summary>
        async void RefreshAllAsync()
        {
            try
            {
                await ViewModel.RefreshAsync();
                await RefreshOptosLocalConnectionAsync();
                await RefreshOptosAdvanceConnectionAsync();
                await RefreshImageNet5ConnectionAsync();
                await RefreshHeyexConnectionAsync();
                ApplyVerifyBannerVisualState();
                ScheduleListenerStartupRefreshIfNeeded(true);
            }
            catch { }
        }

        async Task PickAndImportDicomFilesystemAsync(bool dryRun)
        {
            try
            {
                // The import mode is asked for before the folder, and a null result ends the
                // import before any picker is shown.
                var mode = await PromptLocalDicomFilesystemImportModeAsync(dryRun);
                if (!mode.HasValue)
                    return;

                var picker = new FolderPicker
                {
                    SuggestedStartLocation = PickerLocationId.ComputerFolder,
                    ViewMode = PickerViewMode.List
                };
                // A UWP FolderPicker needs at least one entry in FileTypeFilter before it can be
                // shown; the wildcard lets any file type through.
                picker.FileTypeFilter.Add("*");

                var folder = await picker.PickSingleFolderAsync();
                // The picker returns null when the user cancels it, so nothing is imported.
                if (folder == null)
                    return;

                await ViewModel.ImportLooseDicomFolderAsync(folder, dryRun, mode.Value);
            }
            catch { }
        }

        async void OnProfileToggleClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The template id comes from the bound profile row if there is one, and otherwise
                // from a string Tag on the sender. With the Tag fallback the row is null, so the
                // setup step below is skipped.
                var row = (sender as FrameworkElement)?.DataContext as ConnectionDashboardProfileRow;
                var templateId = row?.TemplateId ?? (sender as FrameworkElement)?.Tag as string;
                await ViewModel.EnsureProfileAsync(templateId);
                if (!string.IsNullOrWhiteSpace(row?.SetupRoleKind))
                    OpenProfileConnectionSetup(row);
            }
            catch { }
        }

        async void OnPatientReviewChosen(
            object sender,
            QueueDecisionEventArgs e)
        {
            try
            {
                // The Tag is cast with as, so a Tag that is not a PatientReviewQueueRow reaches
                // the view model as null.
                await ViewModel.ResolvePatientReviewRowAsync(e.Tag as PatientReviewQueueRow, e.Action);
            }
            catch { }
        }

        async void OnAgentRefreshClick(object sender, RoutedEventArgs e)
        {
            try { await ViewModel.RefreshAgentStatusAsync(); }
            catch { }
        }

        async Task RefreshHeyexConnectionAsync()
        {
            // A second call made while an earlier refresh is still awaiting returns at once. It
            // does not wait, so the row it leaves is whatever the running refresh produces.
            if (mIsHeyexRefreshRunning)
                return;
            mIsHeyexRefreshRunning = true;
            try
            {
                StorageFolder heyexRoot = null;
                string heyexRootFailure = null;
                // A throwing lookup is sorted into one of two failure texts. That text later
                // stands in for the service's health state.
                try { heyexRoot = await ConfigService.GetHeyexRootFolder(); }
                catch (Exception ex) { heyexRootFailure = IsOptosLocalAccessDenied(ex) ? "access denied" : "store root missing"; }

                var enabled = App.aHeyexConnectorEnabled;
                // A lookup that threw still counts as configured, because a folder was set even
                // though it could not be reached. Only a lookup that returns null without throwing
                // counts as not configured.
                var configured = heyexRoot != null || heyexRootFailure != null;
                mHeyexConfigured = configured;

                ConnectionDashboardRow heyexRow = null;
                // When the connector is neither configured nor enabled, no edge is kept and the
                // row passed on below stays null.
                if (!configured && !enabled)
                {
                    mHeyexEdge = null;
                    mHeyexHealthState = "disabled";
                }
                else
                {
                    var svc = HeyexConnectorService.Instance;
                    // A folder failure takes precedence over the connector's own health text.
                    var health = heyexRootFailure ?? svc.CurrentHealthState;
                    mHeyexHealthState = health;
                    // DateTimeOffset.MinValue marks a connector that has never polled, so it is
                    // shown as not checked.
                    DateTimeOffset? lastChecked = svc.LastPollUtc == DateTimeOffset.MinValue ? null : svc.LastPollUtc;

                    var proofs = new ConnectionEvidence
                    {
                        IsConfigured = configured,
                        IsEnabled = enabled,
                    };
                    // A "watching" state records success at the last poll, which is null if the
                    // connector has never polled. A failure state uses the last poll time, or the
                    // current time if there was none. A folder failure or "autosave disabled"
                    // always uses the current time. For example, a failure state with a last poll
                    // at 09:00 records 09:00, but the same poll with "autosave disabled" records
                    // now.
                    if (string.Equals(health, "watching", StringComparison.OrdinalIgnoreCase))
                        proofs.LastSuccessUtc = lastChecked;
                    else if (IsHeyexFailureState(health) || heyexRootFailure != null)
                        proofs.LastFailureUtc = heyexRootFailure == null && !string.Equals(health, "autosave disabled", StringComparison.OrdinalIgnoreCase)
                            ? lastChecked ?? DateTimeOffset.UtcNow
                            : DateTimeOffset.UtcNow;

                    // Each edge kind gets its own freshness policy, and the evaluation is made
                    // against the current UTC time.
                    var eval = ConnectionGraphEvaluator.Evaluate(
                        ConnectionEdgeKind.HeyexFolder,
                        proofs,
                        EdgeFreshnessPolicy.For(ConnectionEdgeKind.HeyexFolder),
                        DateTimeOffset.UtcNow);

                    mHeyexEdge = new ConnectionEdge
                    {
                        Id = HeyexConnectionKind,
                        Kind = ConnectionEdgeKind.HeyexFolder,
                        Direction = ConnectionEdgeDirection.Inbound,
                        DisplayName = "Heidelberg HEYEX folder",
                        Evaluation = eval,
                        SettingsRoute = HeyexSettingsRoute,
                        Detail = BuildHeyexDashboardDetail(health, configured, enabled),
                    };

                    // The status label reuses the Optos local label builder, and Detail and
                    // ShortDetail carry the same text.
                    heyexRow = new ConnectionDashboardRow
                    {
                        Kind = HeyexConnectionKind,
                        Name = mHeyexEdge.DisplayName,
                        Role = "Heidelberg Spectralis (HEYEX 1 patient folders)",
                        Direction = "INBOUND",
                        Endpoint = heyexRoot == null
                            ? "Choose the HEYEX patient folder in Config"
                            : heyexRoot.Path,
                        StatusKind = ToDashboardStatus(eval.Status),
                        StatusLabel = BuildOptosLocalStatusLabel(eval),
                        Detail = mHeyexEdge.Detail,
                        ShortDetail = mHeyexEdge.Detail,
                        LastActivityText = lastChecked == null
                            ? "Not checked yet"
                            : "Last checked " + lastChecked.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                        MetricText = svc.IngestedCount.ToString(CultureInfo.CurrentCulture) + " OCT converted · "
                                     + svc.IndexedPatients.ToString(CultureInfo.CurrentCulture) + " patients indexed",
                        IsConnectionEnabled = enabled,
                        AuditActionLabel = "Read-only source"
                    };
                }

                // The existing row is matched by Kind ignoring case, and it is null if the list
                // holds no HEYEX row yet.
                var existingHeyex = ViewModel.Connections.FirstOrDefault(row =>
                    string.Equals(row?.Kind, HeyexConnectionKind, StringComparison.OrdinalIgnoreCase));
                ReplaceConnectionRowInPlace(existingHeyex, heyexRow);
            }
            finally
            {
                // The flag is cleared in finally, so an exception during the refresh cannot block
                // later refreshes.
                mIsHeyexRefreshRunning = false;
            }
        }

        /// <summary>
        /// Mirrors the HEYEX refresh, with four differences: it stores no configured or health
        /// fields, it names its failure "path missing", it has no "autosave disabled" rule, and it
        /// uses the OptosLocalStore edge kind.
        /// </summary>
        async Task RefreshOptosAdvanceConnectionAsync()
        {
            if (mIsOptosAdvanceRefreshRunning)
                return;
            mIsOptosAdvanceRefreshRunning = true;
            try
            {
                StorageFolder store = null;
                string storeFailure = null;
                try { store = await ConfigService.GetOptosAdvanceStoreFolder(); }
                catch (Exception ex) { storeFailure = IsOptosLocalAccessDenied(ex) ? "access denied" : "path missing"; }

                var enabled = App.aOptosAdvanceConnectorEnabled;
                // As with HEYEX, a folder lookup that threw still counts as configured.
                var configured = store != null || storeFailure != null;

                ConnectionDashboardRow row = null;
                if (!configured && !enabled)
                {
                    mOptosAdvanceEdge = null;
                }
                else
                {
                    var svc = OptosAdvanceConnectorService.Instance;
                    var health = storeFailure ?? svc.CurrentHealthState;
                    DateTimeOffset? lastChecked = svc.LastPollUtc == DateTimeOffset.MinValue ? null : svc.LastPollUtc;

                    var proofs = new ConnectionEvidence
                    {
                        IsConfigured = configured,
                        IsEnabled = enabled,
                    };
                    // A store failure always records the current time. A connector failure state
                    // records the last poll time, or the current time if the connector never
                    // polled.
                    if (string.Equals(health, "watching", StringComparison.OrdinalIgnoreCase))
                        proofs.LastSuccessUtc = lastChecked;
                    else if (IsOptosFailureState(health) || storeFailure != null)
                        proofs.LastFailureUtc = storeFailure == null
                            ? lastChecked ?? DateTimeOffset.UtcNow
                            : DateTimeOffset.UtcNow;

                    // The evaluation uses the OptosLocalStore kind and its freshness policy, the
                    // same kind set on the edge below.
                    var eval = ConnectionGraphEvaluator.Evaluate(
                        ConnectionEdgeKind.OptosLocalStore,
                        proofs,
                        EdgeFreshnessPolicy.For(ConnectionEdgeKind.OptosLocalStore),
                        DateTimeOffset.UtcNow);

                    mOptosAdvanceEdge = new ConnectionEdge
                    {
                        Id = OptosAdvanceConnectionKind,
                        Kind = ConnectionEdgeKind.OptosLocalStore,
                        Direction = ConnectionEdgeDirection.Inbound,
                        DisplayName = "OptosAdvance image folder",
                        Evaluation = eval,
                        SettingsRoute = OptosLocalSettingsRoute,
                        Detail = BuildOptosAdvanceDashboardDetail(health, configured, enabled),
                    };

                    // The metric shows only the service's copied count. When no folder resolved,
                    // the endpoint holds a prompt to choose the folder in Config instead of a
                    // path.
                    row = new ConnectionDashboardRow
                    {
                        Kind = OptosAdvanceConnectionKind,
                        Name = mOptosAdvanceEdge.DisplayName,
                        Role = "OptosAdvance store",
                        Direction = "INBOUND",
                        Endpoint = store == null
                            ? "Choose OptosAdvance folder in Config"
                            : store.Path,
                        StatusKind = ToDashboardStatus(eval.Status),
                        StatusLabel = BuildOptosLocalStatusLabel(eval),
                        Detail = mOptosAdvanceEdge.Detail,
                        ShortDetail = mOptosAdvanceEdge.Detail,
                        LastActivityText = lastChecked == null
                            ? "Not checked yet"
                            : "Last checked " + lastChecked.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                        MetricText = svc.CopiedCount.ToString(CultureInfo.CurrentCulture) + " copied",
                        IsConnectionEnabled = enabled,
                        AuditActionLabel = "Read-only source"
                    };
                }

                // Same lookup as the HEYEX row, keyed on OptosAdvanceConnectionKind.
                var existing = ViewModel.Connections.FirstOrDefault(r =>
                    string.Equals(r?.Kind, OptosAdvanceConnectionKind, StringComparison.OrdinalIgnoreCase));
                ReplaceConnectionRowInPlace(existing, row);
            }
            finally
            {
                // Cleared in finally for the same reason as the HEYEX flag.
                mIsOptosAdvanceRefreshRunning = false;
            }
        }
    }
}
