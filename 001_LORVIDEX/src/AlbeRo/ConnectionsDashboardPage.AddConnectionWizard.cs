/*
 * Drives the connections dashboard's code-behind beyond its bindings. A 2-second DispatcherTimer
 * re-runs ViewModel.RefreshAsync, several Apply methods restyle nav items, banners and quiet lines
 * from view-model state, and a size handler reflows rows around a 900px breakpoint. The rest runs
 * a two-step add/edit connection wizard whose state lives in page fields: role kind, previous AE
 * title, profile id, editing flag and current step. Each wizard entry point calls
 * ResetAddConnectionWizard first, then applies role defaults, then shows step 2.
 * BuildConnectionDraftFromWizard later reads the form and those fields back into a draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;
using Windows.UI.Core;
using Windows.Storage.Pickers;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Models;
using AlbeRo.Services;
using AlbeRo.ViewModels;
using Windows.UI.Xaml.Media;

namespace AlbeRo;

public sealed partial class ConnectionsDashboardPage : Page
{
    // Page-local refresh for the local OPTOS row: a UI timer that ticks every 2 seconds.
    private void StartOptosLocalRefreshTimer()
    {
        // The timer is created once and reused. The null check keeps repeated starts from
        // attaching Tick a second time, which would double the refresh calls per interval.
        if (mOptosLocalRefreshTimer == null)
        {
            mOptosLocalRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            mOptosLocalRefreshTimer.Tick += OptosLocalRefreshTimer_Tick;
        }

        // Starts only when stopped, so calling this while the timer is running changes nothing and
        // does not restart the interval.
        if (!mOptosLocalRefreshTimer.IsEnabled)
        {
            mOptosLocalRefreshTimer.Start();
        }
    }

    private void StopOptosLocalRefreshTimer()
    {
        // Null-conditional because the timer exists only after the first start, so stopping before
        // that does nothing. Tick stays attached, so a later start resumes refreshing.
        mOptosLocalRefreshTimer?.Stop();
    }

    /// <summary>
    /// async void because this is an event handler. Nothing awaits it, so any failure has to be
    /// caught inside.
    /// </summary>
    private async void OptosLocalRefreshTimer_Tick(object sender, object e)
    {
        // Skipped while a load or connection action is already in flight.
        if (ViewModel == null || ViewModel.Loading || ViewModel.ConnectionActionInProgress)
        {
            return;
        }

        try
        {
            await ViewModel.RefreshAsync();
        }
        catch
        {
            // Swallow so a transient error never stops the page-local refresh loop.
        }
    }

    /// <summary>
    /// Each of the five entries is styled from its own flag, so the visuals match whatever
    /// combination of section flags the view model reports.
    /// </summary>
    private void ApplySideNavSelection()
    {
        ApplySideNavItem(ConnectionsNavItem, ConnectionsNavText, ViewModel.IsConnectionsSectionActive);
        ApplySideNavItem(InboxNavItem, InboxNavText, ViewModel.IsInboxSectionActive);
        ApplySideNavItem(OutboxNavItem, OutboxNavText, ViewModel.IsOutboxSectionActive);
        ApplySideNavItem(WorklistNavItem, WorklistNavText, ViewModel.IsWorklistSectionActive);
        ApplySideNavItem(RulesNavItem, RulesNavText, ViewModel.IsRulesSectionActive);
    }

    /// <summary>
    /// Swaps between the selected and unselected resource styles, skipping a null border or text on
    /// its own. The wizard's step badges reuse this through SetAddConnectionStep.
    /// </summary>
    private static void ApplySideNavItem(Border item, TextBlock text, bool isSelected)
    {
        if (item != null)
        {
            string itemStyleKey = isSelected ? "TopNavSelectedItemStyle" : "TopNavItemStyle";
            item.Style = Application.Current.Resources[itemStyleKey] as Style;
        }

        if (text != null)
        {
            string textStyleKey = isSelected ? "TopNavSelectedItemText" : "TopNavItemText";
            text.Style = Application.Current.Resources[textStyleKey] as Style;
        }
    }

    /// <summary>
    /// Returns early until both named elements exist. Err and Warn both get the emphasized border
    /// and primary text, and any other kind gets the muted pair. The background is the same in both
    /// cases, and each ARGB value is only the fallback used when its resource cannot be resolved.
    /// </summary>
    private void ApplyVerifyBannerVisualState()
    {
        if (VerifyStatusBanner == null || VerifyStatusTextBlock == null)
        {
            return;
        }

        bool hasEmphasis = ViewModel.VerifyBannerKind == StatusKind.Err || ViewModel.VerifyBannerKind == StatusKind.Warn;

        VerifyStatusBanner.Background = ResolveBrush("BgSunkenBrush", Windows.UI.Color.FromArgb(255, 5, 5, 7));
        VerifyStatusBanner.BorderBrush = hasEmphasis
            ? ResolveBrush("InfoBrush", Windows.UI.Color.FromArgb(255, 111, 198, 235))
            : ResolveBrush("Bd1Brush", Windows.UI.Color.FromArgb(255, 38, 38, 44));
        VerifyStatusTextBlock.Foreground = hasEmphasis
            ? ResolveBrush("Fg1Brush", Windows.UI.Color.FromArgb(255, 241, 241, 243))
            : ResolveBrush("Fg2Brush", Windows.UI.Color.FromArgb(255, 184, 184, 190));
    }

    /// <summary>
    /// Err and Warn both mark an issue: the status text turns semibold and the icon takes the info
    /// brush. Any other kind returns to normal weight and the muted brush.
    /// </summary>
    private void ApplyHelperVisualState()
    {
        if (HelperStatusText == null || HelperIcon == null)
        {
            return;
        }

        bool hasIssue = ViewModel.AgentStatusKind == StatusKind.Warn || ViewModel.AgentStatusKind == StatusKind.Err;
        HelperStatusText.FontWeight = hasIssue
            ? Windows.UI.Text.FontWeights.SemiBold
            : Windows.UI.Text.FontWeights.Normal;
        HelperIcon.Foreground = hasIssue
            ? ResolveBrush("InfoBrush", Windows.UI.Color.FromArgb(255, 111, 198, 235))
            : ResolveBrush("Fg3Brush", Windows.UI.Color.FromArgb(255, 125, 125, 133));
    }

    /// <summary>
    /// Each line collapses when its source string is null, empty or whitespace, so a blank line
    /// takes no layout space. For example, a LoadError of "  " collapses the line.
    /// </summary>
    private void ApplyQuietLines()
    {
        if (LoadErrorText != null)
        {
            LoadErrorText.Visibility = string.IsNullOrWhiteSpace(ViewModel.LoadError)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        if (ActionDetailText != null)
        {
            ActionDetailText.Visibility = string.IsNullOrWhiteSpace(ViewModel.ConnectionActionDetail)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// The menu is refreshed on every opening because its items are not bound. A blank view-model
    /// label falls back to fixed text, and each connections-only item shares the connections
    /// section's visibility. Import and dry run are gated by the same CanImportDicomFolder flag. An
    /// exception is logged and swallowed, so the menu still opens.
    /// </summary>
    private void MoreFlyout_Opening(object sender, object e)
    {
        try
        {
            Visibility connectionsVisibility = ViewModel.ConnectionsSectionVisibility;
            MoreVerifyAllItem.Text = string.IsNullOrWhiteSpace(ViewModel.VerifyAllActionLabel) ? "Verify all" : ViewModel.VerifyAllActionLabel;
            MoreVerifyAllItem.IsEnabled = ViewModel.CanVerifyAll;
            MoreVerifyAllItem.Visibility = connectionsVisibility;
            MoreImportItem.Text = string.IsNullOrWhiteSpace(ViewModel.ImportActionLabel) ? "Import..." : ViewModel.ImportActionLabel;
            MoreImportItem.IsEnabled = ViewModel.CanImportDicomFolder;
            MoreImportItem.Visibility = connectionsVisibility;
            MoreDryRunItem.IsEnabled = ViewModel.CanImportDicomFolder;
            MoreDryRunItem.Visibility = connectionsVisibility;
            MoreSeparator.Visibility = connectionsVisibility;
            MoreSupportBundleItem.Visibility = connectionsVisibility;
            MoreCopyStatusItem.Visibility = connectionsVisibility;
        }
        catch (Exception ex)
        {
            App.LogTelemetry("Connections More menu failed", ex);
        }
    }

    private void HelperDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        // The panel's current visibility decides the toggle, and the chevron glyph is swapped to
        // match. The DICOM and receiver details buttons follow the same pattern.
        bool willExpand = HelperDetailsPanel.Visibility != Visibility.Visible;
        HelperDetailsPanel.Visibility = willExpand ? Visibility.Visible : Visibility.Collapsed;
        HelperDetailsChevron.Glyph = willExpand ? "\uE70E" : "\uE70D";
    }

    private void DicomDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        bool willExpand = DicomDetailsPanel.Visibility != Visibility.Visible;
        DicomDetailsPanel.Visibility = willExpand ? Visibility.Visible : Visibility.Collapsed;
        DicomDetailsChevron.Glyph = willExpand ? "\uE70E" : "\uE70D";
    }

    // Reflow the Helper row for a narrow window: below the 900px breakpoint the
    // helper name column shrinks and the status column is allowed to shrink (no fixed
    // 300px minimum) so the row never has to scroll sideways, and the status/controls
    // fold onto a second line. Widening past the breakpoint restores the single-row
    // layout. SizeChanged fires on load with the current size, so the first layout is
    // corrected here too.
    private void PageScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            // A width of 0, as before the first layout, counts as wide, so a zero measurement
            // never switches the page to the narrow layout.
            bool narrow = e.NewSize.Width > 0 && e.NewSize.Width < 900;
            // Acts only when the breakpoint is crossed, so resizes on the same side return here
            // without touching layout. Until a size arrives on the other side of mNarrow's current
            // value, the layout declared in XAML is kept.
            if (narrow == mNarrow)
            {
                return;
            }
            mNarrow = narrow;

            // The name width sets both the column and the detail indent below it. Narrow gives 128
            // with an indent of 28 + 128 = 156; wide gives 184 with an indent of 212.
            double nameWidth = narrow ? 128 : 184;
            HelperNameColumn.Width = new GridLength(nameWidth);
            HelperStatusColumn.MinWidth = narrow ? 0 : 300;

            // Align below-row detail content with the name column's (now possibly narrower) left edge.
            HelperBelow.Margin = new Thickness(28 + nameWidth, 0, 0, 0);

            if (narrow)
            {
                // Fold controls under the name/status so the status word can wrap instead of pushing sideways.
                Grid.SetRow(HelperControls, 1);
                // Row 1, starting at column 1 and spanning 4 columns, places the controls under
                // the status area rather than under the name column. The wide branch restores row
                // 0, column 4, span 1.
                Grid.SetColumn(HelperControls, 1);
                Grid.SetColumnSpan(HelperControls, 4);
                HelperControls.Margin = new Thickness(0, 8, 0, 0);
                HelperControls.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                Grid.SetRow(HelperControls, 0);
                Grid.SetColumn(HelperControls, 4);
                Grid.SetColumnSpan(HelperControls, 1);
                HelperControls.Margin = new Thickness(0);
                HelperControls.HorizontalAlignment = HorizontalAlignment.Stretch;
            }

            // Same reflow for the expanded-connection detail header: the buttons row folds
            // under the title block instead of being clipped off-window.
            Grid.SetRow(DetailHeadButtons, narrow ? 1 : 0);
            // When narrow, the buttons take row 1 across both columns from column 0, with a 12px
            // gap above. When wide, they sit back beside the title in column 1 with no margin.
            Grid.SetColumn(DetailHeadButtons, narrow ? 0 : 1);
            Grid.SetColumnSpan(DetailHeadButtons, narrow ? 2 : 1);
            DetailHeadButtons.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(0);

            // The detail meta chips stack vertically when narrow so key:value tokens don't wrap.
            DetailMeta.Orientation = narrow ? Orientation.Vertical : Orientation.Horizontal;
            DetailMeta.Spacing = narrow ? 2 : 16;
        }
        catch
        {
            // Cosmetic reflow only; never break the page.
        }
    }

    /// <summary>
    /// A missing key or a non-brush resource falls back to a new solid brush of the given color,
    /// and the catch covers a lookup that throws. Both paths return a non-null brush, so callers
    /// can assign the result directly.
    /// </summary>
    private static Brush ResolveBrush(string resourceKey, Windows.UI.Color fallbackColor)
    {
        try
        {
            if (!(Application.Current.Resources[resourceKey] is Brush brush))
            {
                brush = new SolidColorBrush(fallbackColor);
            }

            return brush;
        }
        catch
        {
            return new SolidColorBrush(fallbackColor);
        }
    }


    /// <summary>
    /// Returns every wizard field and control to the add-new state. The entry points call this
    /// first and then override values, so editing state from an earlier open does not carry over.
    /// Port resets to 104 and all six service boxes are unchecked.
    /// </summary>
    private void ResetAddConnectionWizard()
    {
        mAddConnectionRoleKind = null;
        mAddConnectionPreviousAETitle = null;
        mAddConnectionProfileId = null;
        mAddConnectionIsEditing = false;
        AddConnectionNameTextBox.Text = string.Empty;
        AddConnectionAeTitleTextBox.Text = string.Empty;
        AddConnectionHostTextBox.Text = string.Empty;
        AddConnectionPortTextBox.Text = "104";
        AddConnectionNotesTextBox.Text = string.Empty;
        AddConnectionRoleTextBox.Text = string.Empty;
        ApplyAddConnectionServiceDefaults(remoteQuery: false, remoteRetrieve: false, moveDestination: false, storageCommitment: false);
        SetAddConnectionReceiverSetupVisibility(false);
        // The status line starts from the view model's last action detail, or empty when there is
        // none. Choosing a role later replaces it.
        AddConnectionStatusText.Text = ViewModel.ConnectionActionDetail ?? string.Empty;
        // Runs before ShowAddConnectionStep, which redraws the verify badge only when
        // mAddConnectionVerificationResult is null.
        ClearAddConnectionVerification();
        ShowAddConnectionStep(1);
    }

    private void ShowAddConnectionStep(int step)
    {
        // Any value of 1 or below maps to step 1 and anything above maps to step 2; for example, 0
        // gives 1 and 3 gives 2. Verify is shown only as a badge, not as a separate panel.
        mAddConnectionStep = step <= 1 ? 1 : 2;
        AddConnectionRolePanel.Visibility = mAddConnectionStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        AddConnectionIdentityPanel.Visibility = mAddConnectionStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        AddConnectionBackButton.IsEnabled = mAddConnectionStep > 1;
        AddConnectionVerifyButton.Visibility = mAddConnectionStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        AddConnectionVerifyButton.IsEnabled = mAddConnectionStep == 2;
        AddConnectionNextButton!.Content = mAddConnectionStep == 1 ? "Next" : "Save connection";
        // Editing changes only the step-two button label; step one still reads Next.
        if (mAddConnectionIsEditing)
        {
            AddConnectionNextButton!.Content = mAddConnectionStep == 1 ? "Next" : "Save changes";
        }
        AddConnectionTitleText!.Text = mAddConnectionIsEditing ? "Edit connection" : "Add connection";
        SetAddConnectionStep(AddConnectionStepOneBadge, AddConnectionStepOneText, "1  Kind", mAddConnectionStep == 1);
        SetAddConnectionStep(AddConnectionStepTwoBadge, AddConnectionStepTwoText, "2  Device", mAddConnectionStep == 2);
        // The verify badge is reset to not-current only when no verification result is held.
        // Otherwise it is left as it is.
        if (mAddConnectionVerificationResult == null)
        {
            SetAddConnectionStep(AddConnectionStepVerifyBadge, AddConnectionStepVerifyText, "3  Verify", false);
        }
    }

    /// <summary>
    /// Styles a step badge like a nav item and sets its label. With look set and InfoBrush
    /// resolving to a brush, the label is painted with InfoBrush. Otherwise any local foreground is
    /// cleared so the style's foreground applies.
    /// </summary>
    private static void SetAddConnectionStep(Border step, TextBlock word, string label, bool current, bool look = false)
    {
        if (step == null || word == null)
        {
            return;
        }

        ApplySideNavItem(step, word, current);
        word.Text = label;
        if (look && Application.Current.Resources["InfoBrush"] is Brush infoBrush)
        {
            word.Foreground = infoBrush;
        }
        else
        {
            word.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    private void AddConnectionReceiverDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        bool willExpand = AddConnectionReceiverDetailsPanel.Visibility != Visibility.Visible;
        AddConnectionReceiverDetailsPanel.Visibility = willExpand ? Visibility.Visible : Visibility.Collapsed;
        AddConnectionReceiverDetailsChevron.Glyph = willExpand ? "\uE70E" : "\uE70D";
    }

    /// <summary>
    /// The kind is trimmed and lowercased before matching. Null, blank or unknown kinds fall to the
    /// default branch and become a PACS/archive connection. Each branch sets the direction,
    /// placeholders, service checkboxes and status hint together, replacing anything set earlier.
    /// </summary>
    private void ApplyAddConnectionRole(string roleKind)
    {
        switch ((roleKind ?? string.Empty).Trim().ToLowerInvariant())
        {
            case RoleModality:
                // IA is the receiver: the sending device is pointed at this host's AE title and port.
                mAddConnectionRoleKind = RoleModality;
                AddConnectionRoleTextBox.Text = "Modality / scanner";
                SelectDirection("Inbound");
                AddConnectionNameTextBox.PlaceholderText = "Zenlelio HFA3 visual field";
                AddConnectionAeTitleTextBox.PlaceholderText = "STOREER";
                ApplyAddConnectionServiceDefaults(remoteQuery: false, remoteRetrieve: false, moveDestination: false, storageCommitment: true);
                AddConnectionStatusText.Text = "Inbound modality connections default to manual review until receive and commitment proof are validated.";
                break;

            case RolePeer:
                mAddConnectionRoleKind = RolePeer;
                AddConnectionRoleTextBox.Text = "Peer workstation";
                SelectDirection("Bidirectional");
                AddConnectionNameTextBox.PlaceholderText = "Peer workstation";
                AddConnectionAeTitleTextBox.PlaceholderText = "PEERAE";
                ApplyAddConnectionServiceDefaults(remoteQuery: true, remoteRetrieve: true, moveDestination: true, storageCommitment: true);
                AddConnectionStatusText.Text = "Peer connections default to bidirectional services with manual acceptance.";
                break;

            default: // RolePacs
                mAddConnectionRoleKind = RolePacs;
                AddConnectionRoleTextBox.Text = "PACS / archive";
                SelectDirection("Outbound");
                AddConnectionNameTextBox.PlaceholderText = "Office PACS";
                AddConnectionAeTitleTextBox.PlaceholderText = "PACS";
                ApplyAddConnectionServiceDefaults(remoteQuery: true, remoteRetrieve: true, moveDestination: true, storageCommitment: false);
                AddConnectionStatusText.Text = "PACS connections default to query/retrieve services with manual acceptance.";
                break;
        }
        // The receiver setup panel is shown only for the modality role. It is computed from the
        // stored kind, so it always matches whichever branch ran.
        SetAddConnectionReceiverSetupVisibility(string.Equals(mAddConnectionRoleKind, RoleModality, StringComparison.OrdinalIgnoreCase));
    }

    private void SetAddConnectionReceiverSetupVisibility(bool isVisible)
    {
        if (AddConnectionReceiverSetupPanel != null)
        {
            AddConnectionReceiverSetupPanel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// An unparseable port, such as empty text or "10x", becomes 0 in the draft instead of
    /// throwing.
    /// </summary>
    private ConnectionDashboardConnectionDraft BuildConnectionDraftFromWizard()
    {
        if (!int.TryParse(AddConnectionPortTextBox.Text, out int port))
        {
            port = 0;
        }

        var draft = new ConnectionDashboardConnectionDraft
        {
            RoleKind = mAddConnectionRoleKind,
            PreviousAETitle = mAddConnectionPreviousAETitle,
            ProfileId = mAddConnectionProfileId,
            FriendlyName = AddConnectionNameTextBox.Text,
            AETitle = AddConnectionAeTitleTextBox.Text,
            Host = AddConnectionHostTextBox.Text,
            Port = port,
            Direction = GetSelectedDirectionText(),
            Notes = AddConnectionNotesTextBox.Text
        };
        // A new connection takes fixed defaults: enabled, no TLS, no allowlist. When editing,
        // these flags are copied from the selected row, with the same defaults if no row is
        // selected.
        draft.IsEnabled = mAddConnectionIsEditing ? ViewModel.SelectedConnection?.IsConnectionEnabled ?? true : true;
        draft.UseTls = mAddConnectionIsEditing ? ViewModel.SelectedConnection?.UseTls ?? false : false;
        draft.RequireAeAllowlist = mAddConnectionIsEditing ? ViewModel.SelectedConnection?.RequireAeAllowlist ?? false : false;
        // Offline is kept only when editing a row that is both enabled and marked offline. A
        // disabled or new connection is therefore never saved as offline.
        draft.IsMarkedOffline = mAddConnectionIsEditing && (ViewModel.SelectedConnection?.IsConnectionEnabled ?? false) && (ViewModel.SelectedConnection?.IsMarkedOffline ?? false);
        draft.AllowedServices = BuildAddConnectionAllowedServices();
        draft.PreferredQueryModels = BuildAddConnectionPreferredQueryModels();
        // Fresh lists are built so the draft does not share the row's list instances. A new
        // connection starts with empty capability lists.
        draft.AllowedCapabilities = new List<string>((mAddConnectionIsEditing ? ViewModel.SelectedConnection?.AllowedCapabilities : null) ?? new List<string>());
        draft.ObservedCapabilities = new List<string>((mAddConnectionIsEditing ? ViewModel.SelectedConnection?.ObservedCapabilities : null) ?? new List<string>());
        // Runs last, so verification data from the wizard is applied on top of the fields set
        // above.
        ApplyCurrentVerificationToDraft(draft);

        return draft;
    }

    private void OpenSelectedConnectionSetup()
    {
        // Only remote-source rows open here. A null selection also returns, because
        // existing?.IsRemoteSource is then null, which is not true.
        ConnectionDashboardRow? existing = ViewModel.SelectedConnection;
        if (existing?.IsRemoteSource != true)
        {
            return;
        }

        // Reset must come before the editing fields are set, because ResetAddConnectionWizard
        // clears mAddConnectionIsEditing. Reversing the order would open the wizard in add mode.
        ResetAddConnectionWizard();
        mAddConnectionIsEditing = true;
        mAddConnectionPreviousAETitle = existing.SourceAETitle;
        mAddConnectionProfileId = existing.ProfileId;
        // Role defaults are applied first, so the row's own direction and service flags, set
        // below, overwrite them.
        ApplyAddConnectionRole(existing.RoleKind);
        AddConnectionNameTextBox.Text = existing.Name ?? string.Empty;
        AddConnectionAeTitleTextBox.Text = existing.SourceAETitle ?? string.Empty;
        AddConnectionHostTextBox.Text = existing.Host ?? string.Empty;
        // A stored port of 0 or less falls back to 104.
        AddConnectionPortTextBox.Text = existing.Port > 0 ? existing.Port.ToString() : "104";
        AddConnectionNotesTextBox.Text = existing.Notes ?? string.Empty;
        SelectDirection(existing.Direction);
        ApplyAddConnectionServicesFromRow(existing);
        AddConnectionStatusText.Text = "Update this connection's identity, then verify it again if endpoint details changed.";
        // Editing opens straight on step 2, skipping role choice. The edit title and button labels
        // come from mAddConnectionIsEditing, which was set above.
        ShowAddConnectionStep(2);
        AddConnectionOverlay!.Visibility = Visibility.Visible;
    }

    private void OpenAddConnectionSetup(string roleKind)
    {
        ResetAddConnectionWizard();
        ApplyAddConnectionRole(roleKind);
        ShowAddConnectionStep(2);
        AddConnectionOverlay!.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns true only for the setup prefix; every other case returns false. Keywords match after
    /// trimming and lowercasing, but the prefix checks and the final AE-title fallback use the
    /// untrimmed value.
    /// </summary>
    private bool ApplyNavigationParameter(object parameter)
    {
        string? value = parameter as string;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string normalized = value!.Trim().ToLowerInvariant();
        if (normalized == "flow")
        {
            // "flow" leaves this page for the summary page instead of changing a section here.
            Frame.Navigate(typeof(DicomHubSummaryPage));
            return false;
        }

        if (normalized == "connections" || normalized == "worklist" || normalized == "rules" || normalized == "inbox" || normalized == "outbox")
        {
            ViewModel.SetActiveSection(normalized);
            return false;
        }

        if (value.StartsWith(NavigationSetupPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The text after the prefix is taken as the AE title to select, and the verify-all run
            // on navigation is flagged to be skipped.
            string aeTitle = value.Substring(NavigationSetupPrefix.Length);
            ViewModel.SelectSourceAETitle(aeTitle);
            mSkipVerifyAllOnNavigation = true;
            return true;
        }

        if (value.StartsWith(NavigationAddPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The role after the prefix is only stored here; this method does not open the wizard.
            mPendingAddConnectionRoleKind = value.Substring(NavigationAddPrefix.Length);
            mSkipVerifyAllOnNavigation = true;
            return false;
        }

        // Any other non-blank value is selected as an AE title as given, without trimming.
        ViewModel.SelectSourceAETitle(value);
        return false;
    }

    private void OpenProfileConnectionSetup(ConnectionDashboardProfileRow row)
    {
        ResetAddConnectionWizard();
        // The template id becomes the profile id, so the draft built later carries the profile
        // link.
        mAddConnectionProfileId = row.TemplateId;
        ApplyAddConnectionRole(row.SetupRoleKind);
        AddConnectionStatusText.Text = row.ProfileExists
            ? row.Name + " is tracked. Add or update the connection that belongs to this workflow."
            : row.Name + " setup starts by registering the endpoint that will be validated.";
        // Runs after the generic role defaults and status text, so profile-specific placeholders,
        // status text and services replace them.
        ApplyProfileSpecificConnectionSetup(row);
        ShowAddConnectionStep(2);
        AddConnectionOverlay!.Visibility = Visibility.Visible;
    }

    private void ApplyProfileSpecificConnectionSetup(ConnectionDashboardProfileRow row)
    {
        // Only the single template id compared here gets special handling. Every other row returns
        // with the role defaults unchanged.
        if (!string.Equals(Normalize(row?.TemplateId), "zenlelio-hfa3-forum-replacement", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        AddConnectionNameTextBox.PlaceholderText = "Zenlelio HFA3 visual field";
        AddConnectionAeTitleTextBox.PlaceholderText = "HFA3";
        AddConnectionNotesTextBox.PlaceholderText = "HFA3 FORUM mode sends historical Raw Data DICOM to DradeZa; EPDF/report and OPV file-export paths are separate validation lanes.";
        AddConnectionStatusText.Text = row.ProfileExists
            ? row.Name + " is tracked. Register or update the HFA3 sender AE, point the HFA3 FORUM destination at DradeZa, and confirm Manual Data Export is visible before any batch."
            : row.Name + " setup starts with the HFA3 sender AE. Confirm Manual Data Export visibility, send one test exam into DradeZa, then verify retained/cloud mapping, duplicate/conflict behavior, and unified-cloud Storage Commitment before a historical batch.";
        // Same service preset as the modality role: only storage commitment is checked.
        ApplyAddConnectionServiceDefaults(remoteQuery: false, remoteRetrieve: false, moveDestination: false, storageCommitment: true);
    }

    /// <summary>
    /// Sets all six service boxes at once. The worklist and patient-root boxes default to
    /// unchecked, so a role preset that omits them still clears any earlier ticks.
    /// </summary>
    private void ApplyAddConnectionServiceDefaults(
        bool remoteQuery,
        bool remoteRetrieve,
        bool moveDestination,
        bool storageCommitment,
        bool remoteMwl = false,
        bool patientRoot = false)
    {
        AddConnectionRemoteQueryCheckBox.IsChecked = remoteQuery;
        AddConnectionRemoteRetrieveCheckBox.IsChecked = remoteRetrieve;
        AddConnectionMoveDestinationCheckBox.IsChecked = moveDestination;
        AddConnectionStorageCommitmentCheckBox.IsChecked = storageCommitment;
        AddConnectionRemoteMwlCheckBox.IsChecked = remoteMwl;
        AddConnectionPatientRootCheckBox.IsChecked = patientRoot;
    }

    private void ApplyAddConnectionServicesFromRow(ConnectionDashboardRow row)
    {
        // The row's flags are passed positionally in the parameter order above, and a null row
        // unchecks every box.
        ApplyAddConnectionServiceDefaults(
            row?.AllowsRemoteQuery ?? false,
            row?.AllowsRemoteRetrieve ?? false,
            row?.AllowsMoveDestination ?? false,
            row?.AllowsStorageCommitmentCallback ?? false,
            row?.AllowsRemoteModalityWorklist ?? false,
            row?.AllowsPatientRootQuery ?? false);
    }

    /// <summary>
    /// Verification is always included, and remote-query is added when either the query box or the
    /// patient-root box is checked. For example, patient-root plus storage commitment gives
    /// verification, remote-query and storage-commitment-callback.
    /// </summary>
    private IList<string> BuildAddConnectionAllowedServices()
    {
        var services = new List<string> { "verification" };
        if (AddConnectionRemoteQueryCheckBox.IsChecked == true || AddConnectionPatientRootCheckBox.IsChecked == true)
        {
            services.Add("remote-query");
        }

        if (AddConnectionRemoteRetrieveCheckBox.IsChecked == true)
        {
            services.Add("remote-retrieve");
        }

        if (AddConnectionRemoteMwlCheckBox.IsChecked == true)
        {
            services.Add("remote-mwl");
        }

        if (AddConnectionMoveDestinationCheckBox.IsChecked == true)
        {
            services.Add("move-destination");
        }

        if (AddConnectionStorageCommitmentCheckBox.IsChecked == true)
        {
            services.Add("storage-commitment-callback");
        }

        return services;
    }

    /// <summary>
    /// Study-root comes from either the query box or the retrieve box, while patient-root and
    /// modality-worklist come from their own boxes. For example, retrieve plus MWL yields
    /// study-root and modality-worklist.
    /// </summary>
    private IList<string> BuildAddConnectionPreferredQueryModels()
    {
        var models = new List<string>();
        if (AddConnectionRemoteQueryCheckBox.IsChecked == true || AddConnectionRemoteRetrieveCheckBox.IsChecked == true)
        {
            models.Add("study-root");
        }

        if (AddConnectionPatientRootCheckBox.IsChecked == true)
        {
            models.Add("patient-root");
        }

        if (AddConnectionRemoteMwlCheckBox.IsChecked == true)
        {
            models.Add("modality-worklist");
        }

        return models.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
