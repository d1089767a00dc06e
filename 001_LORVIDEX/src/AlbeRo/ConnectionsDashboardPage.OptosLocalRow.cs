/*
 * Builds and refreshes the connections-dashboard row for the Optos local folder connector, and
 * hosts click handlers plus a code-built preset editor dialog for the same page. The refresh first
 * tries to resolve the configured folder and reduces any failure to a short health label. It then
 * combines that label with the connector's own state and last poll time into evidence for
 * ConnectionGraphEvaluator. Finally it stores the resulting edge, health state and configured flag
 * in page fields and swaps the matching row in ViewModel.Connections. A running flag makes
 * overlapping refresh calls return early instead of queuing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using AlbeRo.Models;
using LORVIDEX.Core.Connections;

namespace AlbeRo
{
    public sealed partial class ConnectionsDashboardPage : Page
    {
        /// <summary>
        /// When the connector is neither configured nor enabled, optosRow stays null and null is
        /// passed to ReplaceConnectionRowInPlace in place of a built row.
        /// </summary>
        private async Task RefreshOptosLocalConnectionRowAsync()
        {
            // A call made while another refresh is suspended at an await returns at once and does
            // not refresh anything.
            if (mIsOptosLocalRefreshRunning)
                return;

            // The flag is set before the first await and cleared in the finally block, so an
            // exception anywhere below still lets the next call run.
            mIsOptosLocalRefreshRunning = true;
            StorageFolder optosFolder = null;
            string optosFolderFailure = null;
            try
            {
                try
                {
                    // A null result with no exception is treated below as "not configured"; only a
                    // thrown exception produces a failure label.
                    optosFolder = await Classes.ConfigService.GetOptosLocalStoreFolder();
                }
                catch (Exception ex)
                {
                    // Every lookup exception becomes one of two labels, and that label later
                    // overrides the connector's own health state.
                    optosFolderFailure = IsOptosLocalAccessDenied(ex) ? "access denied" : "path missing";
                }

                bool optosEnabled = App.aOptosLocalConnectorEnabled;
                // A failed lookup still counts as configured, so the row appears and shows the
                // failure instead of being dropped.
                bool optosConfigured = optosFolder != null || optosFolderFailure != null;
                mOptosLocalConfigured = optosConfigured;
                ConnectionDashboardRow optosRow = null;
                // With nothing configured and the connector switched off, the edge is cleared, the
                // state becomes "disabled" and no row is built.
                if (!optosConfigured && !optosEnabled)
                {
                    mOptosLocalEdge = null;
                    mOptosLocalHealthState = "disabled";
                }
                else
                {
                    var optosConnector = Classes.OptosLocalConnectorService.Instance;
                    // A folder failure takes priority. For example, "access denied" from the
                    // lookup is used even if the connector itself reports "watching".
                    string optosHealthState = optosFolderFailure ?? optosConnector.CurrentHealthState;
                    mOptosLocalHealthState = optosHealthState;
                    // DateTimeOffset.MinValue marks a connector that has never polled; it becomes
                    // null so the row shows "Not checked yet".
                    DateTimeOffset? optosLastCheckedUtc = optosConnector.LastPollUtc == DateTimeOffset.MinValue
                        ? null
                        : optosConnector.LastPollUtc;
                    var optosEvidence = new LORVIDEX.Core.Connections.ConnectionEvidence
                    {
                        IsConfigured = optosConfigured,
                        IsEnabled = optosEnabled
                    };
                    // Only "watching", compared without regard to case, counts as success, stamped
                    // with the last poll time, which may be null. A state that is neither success
                    // nor failure sets no timestamp.
                    if (string.Equals(optosHealthState, "watching", StringComparison.OrdinalIgnoreCase))
                    {
                        optosEvidence.LastSuccessUtc = optosLastCheckedUtc;
                    }
                    else if (IsOptosFailureState(optosHealthState) || optosFolderFailure != null)
                    {
                        // A failure reported by the connector, other than "autosave disabled",
                        // uses the last poll time, or now if there was none. Folder failures and
                        // "autosave disabled" always use now. For example, "path missing" from the
                        // lookup gives LastFailureUtc = DateTimeOffset.UtcNow.
                        optosEvidence.LastFailureUtc = optosFolderFailure == null &&
                                                       !string.Equals(optosHealthState, "autosave disabled", StringComparison.OrdinalIgnoreCase)
                            ? optosLastCheckedUtc ?? DateTimeOffset.UtcNow
                            : DateTimeOffset.UtcNow;
                    }

                    // Status comes from the evidence judged against the freshness policy for this
                    // edge kind at the current time.
                    var optosEvaluation = LORVIDEX.Core.Connections.ConnectionGraphEvaluator.Evaluate(
                        LORVIDEX.Core.Connections.ConnectionEdgeKind.OptosLocalStore,
                        optosEvidence,
                        LORVIDEX.Core.Connections.EdgeFreshnessPolicy.For(LORVIDEX.Core.Connections.ConnectionEdgeKind.OptosLocalStore),
                        DateTimeOffset.UtcNow);
                    // The edge is kept in a page field, so it reflects the most recent completed
                    // refresh.
                    mOptosLocalEdge = new LORVIDEX.Core.Connections.ConnectionEdge
                    {
                        Id = OptosLocalConnectionKind,
                        Kind = LORVIDEX.Core.Connections.ConnectionEdgeKind.OptosLocalStore,
                        Direction = LORVIDEX.Core.Connections.ConnectionEdgeDirection.Inbound,
                        DisplayName = "Optos camera folder",
                        Evaluation = optosEvaluation,
                        SettingsRoute = OptosLocalSettingsRoute,
                        Detail = BuildOptosLocalDashboardDetail(optosHealthState, optosConfigured, optosEnabled)
                    };
                    // Endpoint shows a prompt whenever no folder was resolved, including the
                    // failure case. Detail and ShortDetail hold the same text.
                    optosRow = new ConnectionDashboardRow
                    {
                        Kind = OptosLocalConnectionKind,
                        Name = mOptosLocalEdge.DisplayName,
                        Role = "Optos local store",
                        Direction = "INBOUND",
                        Endpoint = optosFolder == null ? "Choose Optos folder in Config" : optosFolder.Path,
                        StatusKind = ToDashboardStatus(optosEvaluation.Status),
                        StatusLabel = BuildOptosLocalStatusLabel(optosEvaluation),
                        Detail = mOptosLocalEdge.Detail,
                        ShortDetail = mOptosLocalEdge.Detail,
                        LastActivityText = optosLastCheckedUtc.HasValue
                            ? "Last checked " + optosLastCheckedUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                            : "Not checked yet",
                        MetricText = optosConnector.IngestedCount.ToString(CultureInfo.CurrentCulture) + " copied",
                        IsConnectionEnabled = optosEnabled,
                        AuditActionLabel = "Read-only source"
                    };
                }

                // Matches on Kind without regard to case; the result is null if the dashboard has
                // no Optos row yet.
                var existingOptosRow = ViewModel.Connections.FirstOrDefault(row =>
                    string.Equals(row?.Kind, OptosLocalConnectionKind, StringComparison.OrdinalIgnoreCase));
                ReplaceConnectionRowInPlace(existingOptosRow, optosRow);
                optosFolder = null;
                optosFolderFailure = null;
            }
            finally
            {
                mIsOptosLocalRefreshRunning = false;
            }
        }

        /// <summary>
        /// Senders whose DataContext is not a PatientReviewQueueRow are ignored silently. Errors
        /// from resolving the row are shown in a dialog rather than thrown.
        /// </summary>
        private async Task ResolvePatientReviewRowFromSenderAsync(object sender, string action)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext as PatientReviewQueueRow;
                if (row == null)
                    return;

                await ViewModel.ResolvePatientReviewRowAsync(row, action);
            }
            catch (Exception ex)
            {
                await ShowOperationErrorAsync("Could not resolve review row", ex);
            }
        }

        /// <summary>
        /// The whole body is wrapped, so a failure to build or show the dialog is swallowed and the
        /// helper does not throw back to its callers.
        /// </summary>
        private async Task ShowOperationErrorAsync(string title, Exception ex)
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = ex.Message,
                    CloseButtonText = "Close"
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The panel's DataContext is the view model, so every binding path below resolves against
        /// view model properties.
        /// </summary>
        private async Task ShowMwlPresetDialog()
        {
            var panel = new StackPanel
            {
                DataContext = ViewModel,
                Spacing = 10,
                Width = 420
            };
            panel.Children.Add(new TextBlock
            {
                Text = "Clone a built-in worklist preset, edit custom preset details, or delete a selected custom preset.",
                TextWrapping = TextWrapping.WrapWholeWords
            });
            // Each field is built by CreatePresetDialogTextBox from a label, an automation id and
            // a binding path.
            panel.Children.Add(CreatePresetDialogTextBox("Preset name", "DicomAdminWorklistPresetNameTextBox", "MwlPresetDisplayName", false));
            panel.Children.Add(CreatePresetDialogTextBox("Max entries", "DicomAdminWorklistPresetMaxEntriesTextBox", "MwlPresetMaxEntries", true));
            panel.Children.Add(CreatePresetDialogTextBox("Notes", "DicomAdminWorklistPresetNotesTextBox", "MwlPresetNotes", false));

            var enabled = new CheckBox
            {
                Content = "Enabled"
            };
            AutomationProperties.SetAutomationId(enabled, "DicomAdminWorklistPresetEnabledToggle");
            // TwoWay, so ticking the box writes back to MwlPresetEnabled as well as reading it.
            enabled.SetBinding(ToggleButton.IsCheckedProperty, new Binding
            {
                Path = new PropertyPath("MwlPresetEnabled"),
                Mode = BindingMode.TwoWay
            });
            panel.Children.Add(enabled);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var clone = new Button
            {
                Content = "Clone"
            };
            AutomationProperties.SetAutomationId(clone, "DicomAdminWorklistClonePresetButton");
            // The buttons reuse the page's existing click handlers, so clone, save and delete act
            // while the dialog stays open.
            clone.Click += WorklistClonePresetButton_Click;
            actions.Children.Add(clone);

            var save = new Button
            {
                Content = "Save preset"
            };
            AutomationProperties.SetAutomationId(save, "DicomAdminWorklistSavePresetButton");
            // The Save and Delete buttons enable and disable with the view model's
            // CanSaveMwlPreset and CanDeleteMwlPreset values.
            save.SetBinding(Control.IsEnabledProperty, new Binding { Path = new PropertyPath("CanSaveMwlPreset") });
            save.Click += WorklistSavePresetButton_Click;
            actions.Children.Add(save);

            var delete = new Button
            {
                Content = "Delete"
            };
            AutomationProperties.SetAutomationId(delete, "DicomAdminWorklistDeletePresetButton");
            delete.SetBinding(Control.IsEnabledProperty, new Binding { Path = new PropertyPath("CanDeleteMwlPreset") });
            delete.Click += WorklistDeletePresetButton_Click;
            actions.Children.Add(delete);

            panel.Children.Add(actions);

            var dialog = new ContentDialog
            {
                Title = "MWL preset editor",
                Content = panel,
                CloseButtonText = "Close"
            };
            // The dialog has only a Close button, and its result is not inspected; all changes
            // happen through the action buttons.
            await dialog.ShowAsync();
        }

        /// <summary>
        /// The banner and listener refresh run only after the save completes; if the save throws,
        /// both are skipped and an error dialog is shown.
        /// </summary>
        private async void SaveSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.SaveSelectedDetailAsync();
                ApplyVerifyBannerVisualState();
                ScheduleListenerStartupRefreshIfNeeded(true);
            }
            catch (Exception ex)
            {
                await ShowOperationErrorAsync("Could not save connection settings", ex);
            }
        }

        /// <summary>
        /// Exceptions from auto sign-in setup are discarded, so the user sees no error.
        /// </summary>
        private async void TurningOnOffAuthorities_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ViewModel.SetUpAutoSignInAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exceptions from turning on crash reports are discarded in the same way.
        /// </summary>
        private async void TurnCrashReportsOn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ViewModel.TurnOnCrashReportsAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These three handlers forward directly to the view model's rule-running methods with no
        /// error handling of their own.
        /// </summary>
        private async void RunAutomationRules_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RunDuePollRulesAsync();
        }

        private async void RunSelectedAutomationRule_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RunSelectedAutomationRuleAsync();
        }

        private async void RunManualAutomationRule_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RunManualRulesAsync();
        }
    }
}
