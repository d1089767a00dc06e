/*
 * Event handlers and helpers for a connections dashboard page. The page builds copyable diagnostic
 * text, turns connection edge states into dashboard labels, and routes button clicks to the view
 * model, dialogs, the clipboard or frame navigation. Most handlers hand their work to ViewModel
 * and then call Reload or a visual-state method (ApplyWorklistVisualState,
 * ApplyVerifyBannerVisualState, ApplySideNavSelection) so the page shows the new view-model state.
 * The add-connection wizard moves between steps 1 and 2 and ends in a verify operation whose
 * result fills the verify banner. While a local listener row reads "Starting", a one-second
 * DispatcherTimer reloads the page, for at most ten ticks counted in
 * mListenerStartupRefreshAttempts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Controls.Primitives;
using AlbeRo.Classes;
using AlbeRo.Models;
using AlbeRo.ViewModels;
using Windows.Foundation;
using Windows.Globalization;
using Windows.UI.Core;
using LORVIDEX;
using LORVIDEX.Core.Connections;
using Newtonsoft.Json;
using Windows.Data.Xml.Dom;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;

namespace AlbeRo
{
    public sealed partial class ConnectionsDashboardPage : Page
    {
        /// <summary>
        /// Builds one "key=value; key=value" line describing the folder connector for copying. It
        /// returns null only when the page has no edge for the connector and the connector is
        /// disabled, so callers can leave the line out. All counters are read from the connector
        /// service singleton and formatted with the invariant culture, so the text is the same on
        /// any locale.
        /// </summary>
        private string BuildHeyexCopyableStatusText()
        {
            // Both conditions must hold. An edge that exists while the connector is disabled still
            // produces a summary, and so does an enabled connector with no edge.
            if (mHeyexEdge == null && !App.aHeyexConnectorEnabled)
            {
                return null;
            }

            HeyexConnectorService witness = HeyexConnectorService.Instance;
            // The edge part reads as "Status/Reason", for example "Warn/NotConfigured". The
            // fallback text is used when the edge or its Evaluation is null.
            string edgeText = mHeyexEdge?.Evaluation == null
                ? "hidden (not configured and disabled)"
                : $"{mHeyexEdge.Evaluation.Status}/{mHeyexEdge.Evaluation.Reason}";
            // DateTimeOffset.MinValue marks "never polled". Any other value is shown in local time
            // with its "zzz" offset, so the reader can tell which time zone the stamp uses.
            string pollText = witness.LastPollUtc == DateTimeOffset.MinValue
                ? "never"
                : witness.LastPollUtc.ToLocalTime().ToString(
                    "yyyy-MM-dd HH:mm:ss zzz",
                    CultureInfo.InvariantCulture);

            // Every argument here carries a "key=" prefix, so JoinNonEmpty never sees a blank part
            // and never returns null in this call. Health falls back in order: the page's cached
            // state, then the service's current state, then "unknown".
            return "HEYEX folder: " + JoinNonEmpty(
                "; ",
                "edge=" + edgeText,
                "configured=" + mHeyexConfigured.ToString(),
                "enabled=" + App.aHeyexConnectorEnabled.ToString(),
                "backfill=" + App.aHeyexBackfillMode,
                "health=" + (mHeyexHealthState ?? witness.CurrentHealthState ?? "unknown"),
                "lastPollClinicLocal=" + pollText,
                "patientsIndexed=" + witness.IndexedPatients.ToString(CultureInfo.InvariantCulture),
                "seriesIndexed=" + witness.IndexedSeries.ToString(CultureInfo.InvariantCulture),
                "lastIndexMs=" + witness.LastIndexMilliseconds.ToString(CultureInfo.InvariantCulture),
                "converted=" + witness.IngestedCount.ToString(CultureInfo.InvariantCulture),
                "frames=" + witness.FramesCount.ToString(CultureInfo.InvariantCulture),
                "sidecars=" + witness.SidecarCount.ToString(CultureInfo.InvariantCulture),
                "exported=" + witness.ExportedCount.ToString(CultureInfo.InvariantCulture),
                "exportFailed=" + witness.ExportFailedCount.ToString(CultureInfo.InvariantCulture),
                "parked=" + witness.ParkedCount.ToString(CultureInfo.InvariantCulture),
                "skipped=" + witness.SkippedCount.ToString(CultureInfo.InvariantCulture),
                "held=" + witness.HeldCount.ToString(CultureInfo.InvariantCulture),
                "errors=" + witness.ErrorCount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decides whether a health string counts as a failure. Input is trimmed and lowercased
        /// first, so " Path Missing " matches "path missing". Null becomes empty and returns false.
        /// The states "watching" and "starting" are not in the list, so they return false too.
        /// </summary>
        private static bool IsOptosFailureState(string healthState)
        {
            string normalized = (healthState ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "path missing"
                || normalized == "access denied"
                || normalized == "database unreadable"
                || normalized == "database version not recognized"
                || normalized == "copy failed"
                || normalized == "autosave disabled";
        }

        /// <summary>
        /// Counts an exception as access denied when it is an UnauthorizedAccessException or
        /// carries the HResult compared here. A null exception fails the type test, and its null
        /// HResult never equals the constant, so the method returns false.
        /// </summary>
        private static bool IsOptosLocalAccessDenied(Exception ex)
        {
            return ex is UnauthorizedAccessException || ex?.HResult == unchecked((int)0x80070005);
        }

        /// <summary>
        /// Picks the user-facing detail line for the watched-folder source. The checks run in a
        /// fixed order: not configured first, then disabled, then health. An unconfigured and
        /// disabled source therefore shows the "folder not found" text, not the "watching is off"
        /// text.
        /// </summary>
        private static string BuildOptosLocalDashboardDetail(
            string healthState,
            bool configured,
            bool enabled)
        {
            if (!configured)
            {
                return "Optos folder not found. Open Config > Optos and choose Optos folder.";
            }

            if (!enabled)
            {
                return "Optos folder watching is off. Open Config > Optos to turn it on.";
            }

            // Health is normalized the same way as in IsOptosFailureState. A null, empty or
            // unrecognized state falls through to the default "waiting to start" message.
            switch ((healthState ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "watching":
                    return "Watching the Optos folder. DradeZa only copies from it.";
                // A missing path gets the same wording as the not-configured case, so both send
                // the user to choose the folder again.
                case "path missing":
                    return "Optos folder not found. Open Config > Optos and choose Optos folder.";
                case "access denied":
                    return "No permission to read the Optos folder. Open Config > Optos and choose Optos folder.";
                case "database unreadable":
                    return "Can't read the Optos patient database. Open Config > Optos or send support log.";
                case "database version not recognized":
                    return "DradeZa can't tell which Optos database to use (this Optos version isn't recognized, or several database files sit in the folder). Open Config > Optos: the card names the files.";
                case "copy failed":
                    return "DradeZa couldn't copy from the Optos folder. Open Config > Optos or send support log.";
                case "autosave disabled":
                    return "Optos watching needs AutoSave turned on in DradeZa settings.";
                case "starting":
                    return "Starting Optos folder watching.";
                default:
                    return "Optos folder watching is waiting to start. Open Config > Optos or send support log.";
            }
        }

        /// <summary>
        /// Maps each edge status to the dashboard status of the same name. Any status not listed
        /// here, including an unset value, shows as Idle.
        /// </summary>
        private static StatusKind ToDashboardStatus(ConnectionEdgeStatus status)
        {
            switch (status)
            {
                case ConnectionEdgeStatus.Ok:
                    return StatusKind.Ok;
                case ConnectionEdgeStatus.Warn:
                    return StatusKind.Warn;
                case ConnectionEdgeStatus.Err:
                    return StatusKind.Err;
                case ConnectionEdgeStatus.Pending:
                    return StatusKind.Pending;
                default:
                    return StatusKind.Idle;
            }
        }

        /// <summary>
        /// Gives the short status label for the watched-folder source. A null evaluation reads "Not
        /// checked". A warning reads "Choose folder" only when the reason is NotConfigured. The
        /// default branch covers Pending and every other status, and shows "Off" only for the
        /// Disabled reason.
        /// </summary>
        private static string BuildOptosLocalStatusLabel(ConnectionEdgeEvaluation evaluation)
        {
            if (evaluation == null)
            {
                return "Not checked";
            }

            switch (evaluation.Status)
            {
                case ConnectionEdgeStatus.Ok:
                    return "Watching";
                case ConnectionEdgeStatus.Warn:
                    return evaluation.Reason == ConnectionEdgeReason.NotConfigured
                        ? "Choose folder"
                        : "Check status";
                case ConnectionEdgeStatus.Err:
                    return "Needs attention";
                default:
                    return evaluation.Reason == ConnectionEdgeReason.Disabled ? "Off" : "Not checked";
            }
        }

        /// <summary>
        /// Trims each value and keeps the ones that are not blank, then joins them with the
        /// separator. A null array is treated as empty. When nothing is left it returns null, not
        /// an empty string. For example, ("; ", " a ", "", null, "b") gives "a; b".
        /// </summary>
        private static string JoinNonEmpty(string separator, params string[] values)
        {
            List<string> parts = new List<string>();
            foreach (string value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add(value.Trim());
                }
            }

            return parts.Count == 0 ? null : string.Join(separator, parts);
        }

        /// <summary>
        /// Validation runs first; on an error the message appears in the detail editor and nothing
        /// is saved. A successful save notifies the rule reload service at once with the record's
        /// direction and name, clears the draft and the selection, then reloads. Any exception from
        /// these steps is caught, because this is async void, and its message is shown while the
        /// draft stays in place.
        /// </summary>
        private async void SaveSelectedDetailButton_Click(object sender, RoutedEventArgs e)
        {
            string validationError = ViewModel.GetSelectedDetailValidationError();
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                ViewModel.ShowSelectedDetailEditorStatus(validationError, true);
                return;
            }

            try
            {
                // The last argument is passed as default.
                DicomConnectionRecord record = await ConnectionCrudService.Instance.SaveFromDetailAsync(
                    ViewModel.SelectedDetailEditor,
                    default);
                RuleReloadService.Instance.NotifyCrudChangedNow(
                    ConnectionCrudOperationKind.SaveFromDetail,
                    record.Direction,
                    record.Name);
                ViewModel.ClearSelectedDetailDraft();
                ViewModel.SetSelectedDetail(null);
                Reload();
            }
            catch (Exception ex)
            {
                ViewModel.ShowSelectedDetailEditorStatus(ex.Message, true);
            }
        }

        private void CancelSelectedDetailButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CancelSelectedDetailEdit();
        }

        /// <summary>
        /// Acts only when the sender carries a string Tag and a selected profile detail exists that
        /// is not busy. A missing detail counts as busy through "?? true". Retry-verify resets the
        /// action state and reopens the verify dialog when the banner has a target name. Otherwise
        /// it falls through to RunProfileActionAsync. The open-advanced and copy actions are
        /// handled on the page. Every other id except AlreadyDone is ignored, so only AlreadyDone,
        /// and retry without a dialog, reach the view model and Reload.
        /// </summary>
        private async void ProfilePrimaryActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.Tag is string actionId &&
                !(ViewModel.SelectedProfileDetail?.IsBusy ?? true))
            {
                if (actionId == ConnectorOnboardingProfileService.RetryVerifyActionId)
                {
                    ViewModel.SelectedProfileDetail?.ResetActionState();
                    if ((ViewModel.SelectedProfileDetail?.ShowVerifyBanner ?? false) &&
                        !string.IsNullOrWhiteSpace(ViewModel.SelectedProfileDetail?.VerifyTargetName))
                    {
                        // The detail's kind label, or "Connection", titles the dialog. The dialog
                        // runs a Test operation against the selected detail.
                        await ShowAddConnectionVerifyDialogAsync(
                            ViewModel.SelectedProfileDetail.KindLabel ?? "Connection",
                            ViewModel.SelectedProfileDetail.VerifyTargetName,
                            ViewModel.SelectedDetail,
                            ConnectionCrudOperationKind.Test);
                        return;
                    }
                }
                else if (actionId == ConnectorOnboardingProfileService.OpenAdvancedActionId)
                {
                    // The Id is null when no detail is selected. EditSelectedConnection receives
                    // it as it is.
                    EditSelectedConnection(ViewModel.SelectedDetail?.Id);
                    return;
                }
                else if (actionId == ConnectorOnboardingProfileService.CopyInstructionsActionId)
                {
                    await CopyInstructionsAsync();
                    return;
                }
                else if (actionId == ConnectorOnboardingProfileService.CopyStepsActionId)
                {
                    await CopyFriendlyStepsAsync();
                    return;
                }
                else if (actionId != ConnectorOnboardingProfileService.AlreadyDoneActionId)
                {
                    return;
                }

                await ViewModel.RunProfileActionAsync(actionId);
                Reload();
            }
        }

        /// <summary>
        /// The wizard is reset every time the overlay opens, before it becomes visible.
        /// </summary>
        private void AddConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            ResetAddConnectionWizard();
            AddConnectionOverlay.Visibility = Visibility.Visible;
        }

        private void OpenSelectedSetupButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedConnectionSetup();
        }

        /// <summary>
        /// The visual state is reapplied right after the view model dismisses the banner.
        /// </summary>
        private void DismissVerifyBannerButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.DismissVerifyBanner();
            ApplyVerifyBannerVisualState();
        }

        private void ConnectionsNav_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            ShowDashboardSection("connections");
        }

        private void InboxNav_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            ShowDashboardSection("inbox");
        }

        private void OutboxNav_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            ShowDashboardSection("outbox");
        }

        /// <summary>
        /// Unlike the other side-nav items, Flow leaves this page for another page instead of
        /// switching a section.
        /// </summary>
        private void FlowNav_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            Frame.Navigate(typeof(DicomHubSummaryPage));
        }

        private void WorklistNav_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            ShowDashboardSection("worklist");
        }

        private void RulesNav_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            ShowDashboardSection("rules");
        }

        private void WorklistDetailsToggle_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ToggleWorklistDetails();
        }

        private void WorklistMoreSettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ToggleWorklistMoreSettings();
        }

        private void WorklistLeftOutToggle_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ToggleWorklistLeftOut();
        }

        /// <summary>
        /// Runs only when the patient prompt is confirmed. The entered ID is read from UIUtils
        /// after the dialog closes, added to the configured IDs, and the worklist rules are
        /// reloaded before the success message is set.
        /// </summary>
        private async void WorklistAddPatientIdButton_Click(object sender, RoutedEventArgs e)
        {
            if (await UIUtils.SimplePatientPromptDialog(this, false, false))
            {
                string savedPatientId = UIUtils.GetSimplePatientPromptID();
                await IAMwlForms.AddConfiguredPatientId(savedPatientId);
                ViewModel.ReloadWorklistRules();
                ViewModel.MarkWorklistSaveSucceeded($"Added a patient ID for {savedPatientId}.");
            }
        }

        private void WorklistAddPatientButton_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(SelectPatientPage));
        }

        /// <summary>
        /// Copies three CRLF-separated lines. Each value is appended as it is, so a null value
        /// leaves only its label on that line.
        /// </summary>
        private void WorklistCopySetupValuesButton_Click(object sender, RoutedEventArgs e)
        {
            var setupText =
                "AE title: " + ViewModel.WorklistSetupAeTitle + "\r\n" +
                "Address: " + ViewModel.WorklistSetupAddress + "\r\n" +
                "Port: " + ViewModel.WorklistSetupPort;

            var dataPackage = new DataPackage();
            dataPackage.SetText(setupText);
            Clipboard.SetContent(dataPackage);
            ViewModel.MarkWorklistSetupCopied("Copied the AE title, address and port.");
        }

        /// <summary>
        /// Section keys used on this page are "connections", "inbox", "outbox", "worklist" and
        /// "rules". The side-nav selection is reapplied after every switch.
        /// </summary>
        private void ShowDashboardSection(string section)
        {
            ViewModel.SetActiveSection(section);
            ApplySideNavSelection();
        }

        private void QueueOpenConnectionsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDashboardSection("connections");
        }

        private void QueueOpenWorklistButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDashboardSection("worklist");
        }

        private void QueueOpenUploadsButton_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(UploadPage));
        }

        private async void WorklistRefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RefreshLocalWorklistAsync();
            ApplyWorklistVisualState();
        }

        private async void WorklistApplyPresetButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ApplySelectedMwlPresetAsync();
            ApplyWorklistVisualState();
        }

        private async void WorklistPresetEditorButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowWorklistPresetEditorDialogAsync();
            ApplyWorklistVisualState();
        }

        /// <summary>
        /// Does nothing when no preset is selected. Edits go into a draft made by the view model,
        /// never into the preset itself. Text boxes bind two-way to the draft, while the kind combo
        /// box and the visibility switch write to it through event handlers. Only the Save button
        /// calls ApplyEditedPreset, so Cancel or closing the dialog discards the draft and leaves
        /// the preset unchanged.
        /// </summary>
        private async Task ShowWorklistPresetEditorDialogAsync()
        {
            WorklistPresetDefinition preset = ViewModel.SelectedWorklistPreset;
            if (preset == null)
            {
                return;
            }

            WorklistPresetEditorDraft draft = ViewModel.CreatePresetEditorDraft();
            // The text boxes built by CreatePresetDialogTextBox inherit this DataContext, so their
            // binding paths resolve against the draft's properties.
            StackPanel panel = new StackPanel
            {
                Spacing = 10,
                DataContext = draft
            };

            panel.Children.Add(CreatePresetDialogTextBox("Name", "WorklistPresetNameTextBox", "Name", false));

            // Three auto-width columns hold the type, the days before removal and the visibility
            // switch, in that order.
            Grid secondRow = new Grid
            {
                ColumnSpacing = 10
            };
            secondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            secondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            secondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel kindPanel = new StackPanel { Spacing = 4 };
            kindPanel.Children.Add(new TextBlock { Text = "Type" });
            // The items are anonymous objects. DisplayMemberPath and SelectedValuePath pick their
            // Display and Value properties by name, so draft.Kind holds the Value string.
            ComboBox kindComboBox = new ComboBox
            {
                MinWidth = 180,
                ItemsSource = new[]
                {
                    new { Value = "all", Display = "All matching rows" },
                    new { Value = "prior-study", Display = "Previous studies" },
                    new { Value = "remote-lookup", Display = "Remote imaging worklist" },
                    new { Value = "modality-worklist", Display = "Local DradeZa list" }
                },
                DisplayMemberPath = "Display",
                SelectedValuePath = "Value"
            };
            AutomationProperties.SetAutomationId(kindComboBox, "WorklistPresetKindComboBox");
            // A blank Kind is shown as "all". This is set before the SelectionChanged handler is
            // attached, so the first selection does not write to the draft. A Kind missing from
            // the list leaves no item selected but stays in the draft until the user picks one.
            kindComboBox.SelectedValue =
                string.IsNullOrWhiteSpace(draft.Kind) ? "all" : draft.Kind;
            kindComboBox.SelectionChanged += (_, __) =>
            {
                // If no value is selected, the draft's Kind falls back to "all".
                draft.Kind = kindComboBox.SelectedValue as string ?? "all";
            };
            kindPanel.Children.Add(kindComboBox);

            ToggleSwitch visibleSwitch = new ToggleSwitch
            {
                Header = "Visible in list",
                IsOn = draft.Visible,
                OnContent = "Visible",
                OffContent = "Hidden",
                VerticalAlignment = VerticalAlignment.Bottom
            };
            AutomationProperties.SetAutomationId(visibleSwitch, "WorklistPresetVisibleToggleSwitch");
            visibleSwitch.Toggled += (_, __) =>
            {
                draft.Visible = visibleSwitch.IsOn;
            };
            Grid.SetColumn(kindPanel, 0);
            secondRow.Children.Add(kindPanel);

            // The days field is numeric only through its input scope. It binds to the string
            // CloseAfterDaysText, so any text, including non-digits, reaches the draft as typed.
            StackPanel closeAfterPanel = CreatePresetDialogTextBox(
                "Remove it after how many days?",
                "WorklistPresetCloseAfterDaysTextBox",
                "CloseAfterDaysText",
                true);
            Grid.SetColumn(closeAfterPanel, 1);
            secondRow.Children.Add(closeAfterPanel);

            Grid.SetColumn(visibleSwitch, 2);
            secondRow.Children.Add(visibleSwitch);
            panel.Children.Add(secondRow);

            panel.Children.Add(CreatePresetDialogTextBox(
                "Sort results by",
                "WorklistPresetSortByTextBox",
                "SortBy",
                false));

            // Four auto-width columns hold device type, doctor, study number and study
            // description.
            Grid fieldGrid = new Grid
            {
                ColumnSpacing = 10
            };
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel modalityPanel = CreatePresetDialogTextBox(
                "Device type",
                "WorklistPresetModalityTextBox",
                "Modality",
                false);
            Grid.SetColumn(modalityPanel, 0);
            fieldGrid.Children.Add(modalityPanel);

            StackPanel physicianPanel = CreatePresetDialogTextBox(
                "Doctor or personnel name",
                "WorklistPresetPhysicianTextBox",
                "Physician",
                false);
            Grid.SetColumn(physicianPanel, 1);
            fieldGrid.Children.Add(physicianPanel);

            StackPanel accessionPanel = CreatePresetDialogTextBox(
                "Study number",
                "WorklistPresetAccessionTextBox",
                "Accession",
                false);
            Grid.SetColumn(accessionPanel, 2);
            fieldGrid.Children.Add(accessionPanel);

            StackPanel studyDescriptionPanel = CreatePresetDialogTextBox(
                "Study description",
                "WorklistPresetStudyDescriptionTextBox",
                "StudyDescription",
                false);
            Grid.SetColumn(studyDescriptionPanel, 3);
            fieldGrid.Children.Add(studyDescriptionPanel);
            panel.Children.Add(fieldGrid);

            panel.Children.Add(CreatePresetDialogTextBox(
                "Patient ID filter",
                "WorklistPresetPatientIdTextBox",
                "PatientId",
                false));

            ContentDialog dialog = new ContentDialog
            {
                Title = "Edit saved filter",
                Content = panel,
                PrimaryButtonText = "Save",
                SecondaryButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };

            // Only the primary (Save) result goes on. The secondary button and dismissing the
            // dialog both return without changes.
            ContentDialogResult result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            ViewModel.ApplyEditedPreset(preset, draft);
        }

        /// <summary>
        /// Builds a label above a TextBox bound two-way to bindingPath on the inherited
        /// DataContext. The source updates on every keystroke (PropertyChanged) instead of on lost
        /// focus, which is the TextBox default. Because of this, the draft already holds the latest
        /// text when Save is clicked while the box still has focus.
        /// </summary>
        private static StackPanel CreatePresetDialogTextBox(
            string label,
            string automationId,
            string bindingPath,
            bool numeric)
        {
            StackPanel panel = new StackPanel
            {
                Spacing = 4
            };
            panel.Children.Add(new TextBlock { Text = label });

            TextBox textBox = new TextBox
            {
                PlaceholderText = label
            };
            AutomationProperties.SetAutomationId(textBox, automationId);
            textBox.SetBinding(
                TextBox.TextProperty,
                new Binding
                {
                    Path = new PropertyPath(bindingPath),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

            // The Number input scope only picks the touch keyboard layout; it does not stop other
            // characters from being typed.
            if (numeric)
            {
                InputScope numericScope = new InputScope();
                numericScope.Names.Add(new InputScopeName(InputScopeNameValue.Number));
                textBox.InputScope = numericScope;
            }

            panel.Children.Add(textBox);
            return panel;
        }

        private void WorklistClonePresetButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.StartCloneMwlPreset();
        }

        private async void WorklistSavePresetButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveMwlPresetAsync();
            ApplyWorklistVisualState();
        }

        private async void WorklistDeletePresetButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.DeleteSelectedMwlPresetAsync();
            ApplyWorklistVisualState();
        }

        private void WorklistNewCallingAeRuleButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.StartNewMwlCallingAeRule();
        }

        private async void WorklistSaveCallingAeRuleButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.SaveMwlCallingAeRuleAsync();
        }

        private async void WorklistDeleteCallingAeRuleButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.DeleteSelectedMwlCallingAeRuleAsync();
        }

        private async void WorklistReloadButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ReloadSelectedWorklistCachedRowAsync();
        }

        private async void WorklistTestQueryButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.TestMwlQueryAsync();
            ApplyWorklistVisualState();
        }

        private async void WorklistVerifySetupButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.WriteWorklistSetupReadinessSummaryAsync();
            ApplyWorklistVisualState();
        }

        /// <summary>
        /// Nothing is copied when the setup profile or its instruction text is missing. After a
        /// copy, both the provider's copied flag and the worklist status message are updated.
        /// </summary>
        private void WorklistCopySetupInstructionsButton_Click(object sender, RoutedEventArgs e)
        {
            var setupText = ViewModel?.MwlProviderSetupProfile?.CopyInstructionsText;
            if (string.IsNullOrWhiteSpace(setupText))
            {
                return;
            }

            var dataPackage = new DataPackage();
            dataPackage.SetText(setupText);
            Clipboard.SetContent(dataPackage);
            ViewModel.MarkMwlProviderSetupInstructionsCopied();
            ViewModel.MarkWorklistSetupCopied("Copied the setup steps for IT.");
        }

        private async void WorklistRemoteQueryButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.QueryRemoteWorklistAsync();
            ApplyWorklistVisualState();
        }

        private async void WorklistRemoteCandidatePullRuleButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ApplyRemoteWorklistCandidatePullRuleAsync();
            ApplyWorklistVisualState();
        }

        /// <summary>
        /// Filters are cleared synchronously before the cache is cleared asynchronously. The visual
        /// state is refreshed only after both are done.
        /// </summary>
        private async void WorklistClearButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ClearFilters();
            await ViewModel.ClearWorklistCacheAsync();
            ApplyWorklistVisualState();
        }

        private async void WorklistRemoveSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RemoveSelectedWorklistCachedRowAsync();
        }

        private async void RulesRunManualButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RunManualRulesAsync();
        }

        private async void RulesRunSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RunSelectedAutomationRuleAsync();
        }

        private async void RulesRunDueButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.RunDuePollRulesAsync();
        }

        private async void ApplyPullRuleButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ApplyPullRuleAsync();
        }

        private async void ApplyRecentPollRuleButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.ApplyRecentSourcePollingRuleAsync();
        }

        /// <summary>
        /// The diagnostic action id comes from the button's Tag. A sender without a string Tag does
        /// nothing.
        /// </summary>
        private async void AdvancedDicomSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.Tag is string actionId)
            {
                await ViewModel.RunAdvancedDiagnosticActionAsync(actionId);
            }
        }

        /// <summary>
        /// The role comes from the button's Tag and may be null; it is applied as it is before the
        /// wizard moves to step 2.
        /// </summary>
        private void AddConnectionRoleButton_Click(object sender, RoutedEventArgs e)
        {
            string role = (sender as FrameworkElement)?.Tag as string;
            ApplyAddConnectionRole(role);
            ShowAddConnectionStep(2);
        }

        private void AddConnectionBackButton_Click(object sender, RoutedEventArgs e)
        {
            ShowAddConnectionStep(1);
        }

        /// <summary>
        /// Next does not change step directly; ShowAddConnectionConfirmationAsync decides what
        /// comes next.
        /// </summary>
        private async void AddConnectionNextButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowAddConnectionConfirmationAsync();
        }

        /// <summary>
        /// An unresolved profile type sends the user back to step 2. Otherwise the saved record is
        /// looked up by profile type and mapped template name. With no record, a message dialog
        /// explains what to set up and the method returns. With a record, the method runs a
        /// VerifySetup operation marked as a user action stamped with the current time, fills the
        /// banner from the result, captures the support log, then reloads and reapplies the banner
        /// visual state.
        /// </summary>
        private async void AddConnectionVerifyButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectionProfileType profileType = ResolveAddConnectionProfileType();
            if (profileType == ConnectionProfileType.Unknown)
            {
                ShowAddConnectionStep(2);
                return;
            }

            string templateName = MapProfileTypeToTemplateName(profileType);
            DicomConnectionRecord record = await ConnectionCrudService.Instance.FindRecordForVerifyAsync(
                profileType,
                templateName,
                default);
            if (record == null)
            {
                // The profile's kind label names the missing connection in the message, with "this
                // connection" as the fallback when there is no profile or label.
                ConnectionProfileDefinition profile = ViewModel.GetConnectionProfile(profileType);
                string targetName = profile?.KindLabel ?? "this connection";
                // The watched-folder source gets its own prompt, because it needs a chosen folder,
                // not a saved connection.
                if (profileType == ConnectionProfileType.OptosLocalSource)
                {
                    await new MessageDialog(
                        "Choose the Optos folder first. DradeZa watches that folder and sends fresh finished exports.",
                        "Choose Optos folder").ShowAsync();
                    return;
                }

                await new MessageDialog(
                    "I couldn't find a saved " + targetName + " yet. Set it up first, then Verify DradeZa can read and store a test image.",
                    "Verify setup later").ShowAsync();
                return;
            }

            // The banner caption depends only on the profile type. The rest of the banner text is
            // derived from the same result by the outcome formatter.
            string caption = profileType == ConnectionProfileType.OptosLocalSource
                ? "Check Optos folder"
                : "Verify setup";
            RemoteOperationExecutionResult result = await ViewModel.ExecuteConnectionOperationAsync(
                    ConnectionRuntimeService.Instance,
                    record,
                    DicomOperationKind.VerifySetup,
                    DefaultOperationRequestFactory.Instance.CreateVerifySetupAsync(
                        record,
                        new OperationSource(
                            OperationSourceKind.User,
                            "DradeZa UI",
                            "manual-verify",
                            "connections-dashboard-add",
                            DateTimeOffset.Now),
                        default));
            ViewModel.SetVerifyBanner(
                caption,
                record.Name,
                result.Success,
                DicomOperationOutcomeFormatter.BuildDashboardStatusText(result),
                ViewModel.GetOperationDiagnosticSummary(result),
                DicomOperationOutcomeFormatter.BuildOutcomeTitle(result),
                DicomOperationOutcomeFormatter.BuildUserResult(result),
                DicomOperationOutcomeFormatter.BuildOutcomeExplanation(result));
            // The support log is captured before Reload, so it records the outcome of this verify
            // run.
            await ViewModel.CaptureOperationOutcomeSupportLogAsync(record, result);
            Reload();
            ApplyVerifyBannerVisualState();
        }

        private void CancelAddConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only hides the overlay; the wizard state is cleared the next time the overlay
            // opens.
            AddConnectionOverlay.Visibility = Visibility.Collapsed;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Back does nothing when the frame has no history.
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        /// <summary>
        /// Keeps a one-second refresh timer running while any local listener row is "Starting", and
        /// stops it otherwise. Passing true restarts the ten-tick budget. The timer is created once
        /// and its Tick handler attached once, so repeated calls never stack handlers or start a
        /// second timer.
        /// </summary>
        private void ScheduleListenerStartupRefreshIfNeeded(bool resetAttempts)
        {
            if (!HasStartingLocalListener())
            {
                StopListenerStartupRefreshTimer();
                return;
            }

            if (resetAttempts)
            {
                mListenerStartupRefreshAttempts = 0;
            }
            if (mListenerStartupRefreshTimer == null)
            {
                mListenerStartupRefreshTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                mListenerStartupRefreshTimer.Tick += ListenerStartupRefreshTimer_Tick;
            }
            if (!mListenerStartupRefreshTimer.IsEnabled)
            {
                mListenerStartupRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Each tick first stops the timer if no listener is starting any more. Otherwise it counts
        /// one attempt and reloads, which rebuilds ViewModel.Connections for the next check. A
        /// listener stuck in "Starting" gets ten reloads, about one second apart, before the timer
        /// stops. The counter is not reset here, so a later call without reset that finds the count
        /// already at ten gets one more reload and then stops.
        /// </summary>
        private async void ListenerStartupRefreshTimer_Tick(object sender, object e)
        {
            if (!HasStartingLocalListener())
            {
                StopListenerStartupRefreshTimer();
                return;
            }

            mListenerStartupRefreshAttempts++;
            Reload();
            if (mListenerStartupRefreshAttempts >= 10)
            {
                StopListenerStartupRefreshTimer();
            }

            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Matches Kind "local-listener" and StatusLabel "Starting" without regard to case and
        /// skips null rows. An empty Connections list returns false, which stops the timer.
        /// </summary>
        private bool HasStartingLocalListener()
        {
            foreach (ConnectionDashboardRow row in ViewModel.Connections)
            {
                if (row != null &&
                    string.Equals(row.Kind, "local-listener", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(row.StatusLabel, "Starting", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The timer is only stopped, not released, so the next schedule call reuses it with its
        /// handler already attached. Before the first schedule call the field is null, so this does
        /// nothing.
        /// </summary>
        private void StopListenerStartupRefreshTimer()
        {
            if (mListenerStartupRefreshTimer != null)
            {
                mListenerStartupRefreshTimer.Stop();
            }
        }
    }
}
