/*
 * Handlers on the settings page that turn clicks into connector work: asking the imaging connector
 * to send photos, flipping a connector from the overview list, jumping to the photo browser from
 * the tour, showing a delayed busy indicator and a timed banner, and dismissing or retrying queued
 * trial uploads. Dialog-driven handlers raise a page flag before awaiting and lower it in a
 * finally block, so repeat clicks are ignored and the flag cannot stick on failure. Most paths end
 * by scheduling a refresh or reloading history, so the screen is rebuilt from the services' live
 * state rather than patched by hand. List switches never start connector work themselves; they
 * flip the connector's own toggle with mConnectorFromList raised around the assignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Edc;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : global::Windows.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Runs the gates in order: office confirmation when the pause reason is today's, then
        /// connector health, then a confirm dialog for repeat sends. Only after all three pass does
        /// it ask the service line by line, and a line the service refuses gets its own reason
        /// while the others still queue.
        /// </summary>
        private async Task RequestEyeSuitePhotosAsync(IReadOnlyList<EyeSuitePhotoLineVm> lines, EyeSuiteSendMode mode, bool chartHeld, bool visitLine, int alreadyThere)
        {
            // Returns silently while either confirmation flag is up, so a second click during an
            // open dialog neither stacks a dialog nor sends a request.
            if (lines == null || lines.Count == 0 || mEyeSuiteConfirmOpen || mEyeSuitePauseConfirmOpen)
            {
                return;
            }
            try
            {
                EyeSuiteConnectorService service = EyeSuiteConnectorService.Instance;
                if (EyeSuiteSendLock.PausesToday(service.PauseReason))
                {
                    // Raised before the await and lowered in finally, so a throwing dialog cannot
                    // leave later clicks blocked by the guard above.
                    mEyeSuiteConfirmOpen = true;
                    bool confirmed;
                    try
                    {
                        confirmed = await ConfirmEyeSuiteOfficeAsync();
                    }
                    finally
                    {
                        mEyeSuiteConfirmOpen = false;
                    }
                    // A declined office confirmation refuses every line and stops before the
                    // health check.
                    if (!confirmed)
                    {
                        RefuseEyeSuitePhotos(lines, "Not sent: the office is not confirmed. Press Send from this office next to the status line above.");
                        return;
                    }
                }

                string health = service.HealthState;
                // The health gate applies only when the connector is enabled and running;
                // otherwise the request still reaches RequestSend, which decides per line.
                if (App.aEyeSuiteConnectorEnabled && service.IsRunning && EyeSuiteConnectorService.IsFailureState(health))
                {
                    RefuseEyeSuitePhotos(lines, "Not sent: " + EyeSuiteProblemSentence(service, health));
                    return;
                }

                // Only repeat sends ask first; the wording depends on chartHeld and, for a visit
                // line, also on alreadyThere.
                if (mode == EyeSuiteSendMode.Again)
                {
                    mEyeSuiteConfirmOpen = true;
                    try
                    {
                        try
                        {
                            ContentDialog dlg = new ContentDialog();
                            dlg.Title = chartHeld ? "Send held photos anyway?" : "Send photos again?";
                            TextBlock t = new TextBlock();
                            t.TextWrapping = TextWrapping.Wrap;
                            t.Text = visitLine
                                ? EyeSuiteImageBrowse.ConfirmVisitSendAgainText(lines.Count, chartHeld, alreadyThere)
                                : EyeSuiteImageBrowse.ConfirmSendAgainText(lines.Count, chartHeld);
                            dlg.Content = t;
                            dlg.PrimaryButtonText = "Send again";
                            dlg.CloseButtonText = "Cancel";
                            // Close is the default so that pressing Enter cancels rather than
                            // resending.
                            dlg.DefaultButton = ContentDialogButton.Close;
                            ContentDialogResult dlgResult = await dlg.ShowAsync();
                            if (dlgResult != ContentDialogResult.Primary)
                            {
                                // Cancelling only writes a status message; the lines are not
                                // marked refused.
                                txtEyeSuiteSendStatus.Text = "Photos not sent again.";
                                return;
                            }
                        }
                        catch (Exception)
                        {
                            // ShowAsync throws when another content dialog is already open, and
                            // this catch reports any exception here as that case.
                            RefuseEyeSuitePhotos(lines, "Not sent: another window is open in DradeZa. Close it, then press Send again.");
                            return;
                        }
                    }
                    finally
                    {
                        mEyeSuiteConfirmOpen = false;
                    }
                }

                int asked = 0;
                // The whole per-line loop runs inside one named UI section.
                using (App.EnterUiSection("ConfigPage.EyeSuite.SendPhotos"))
                {
                    foreach (EyeSuitePhotoLineVm line in lines)
                    {
                        // A null result means the service accepted the line; any other value is
                        // the sentence shown on that line.
                        string refusal = service.RequestSend(line.Key, mode, chartHeld);
                        if (refusal != null)
                        {
                            RefuseEyeSuitePhotos(new[] { line }, refusal);
                            continue;
                        }
                        // An accepted line drops any refusal stored earlier under its key, so the
                        // queued state shown next is not replaced by a stale message.
                        mEyeSuiteRefusals.Remove(line.Key);
                        line.Refusal = null;
                        line.Line.ManualSend = new EyeSuiteManualSend(EyeSuiteManualSendState.Queued, "Waiting for its turn (after today's printouts)");
                        line.Refresh();
                        asked++;
                    }
                }
                // The status counts accepted lines only: three lines with one refused gives "Send
                // now asked for 2 photos". When every line is refused the status is left alone and
                // the per-line refusals speak instead.
                if (asked > 0)
                {
                    txtEyeSuiteSendStatus.Text = (mode == EyeSuiteSendMode.Again ? "Send again" : "Send now") + " asked for " + asked.ToString(CultureInfo.CurrentCulture) + (asked == 1 ? " photo" : " photos") + ". They go after today's printouts, usually within a minute.";
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite photo send request failed", ex);
                // Any unexpected failure refuses every line passed in and names the exception type
                // in the message.
                RefuseEyeSuitePhotos(lines, "Not sent: the request could not be made just now (" + ex.GetType().Name + "). Press the button again.");
            }
        }

        /// <summary>
        /// Clearing mConnectorsSignature and mConnectorsShown first makes the next refresh rebuild
        /// the list whatever path this method takes.
        /// </summary>
        private async Task OnConnectorListSwitchAsync(ConnectorCatalogEntry entry, ToggleSwitch listToggle, bool on)
        {
            mConnectorsSignature = null;
            mConnectorsShown.Clear();
            try
            {
                ConnectorSwitch connectorSwitch;
                // When the entry cannot be turned on or has no matching connector switch, the list
                // switch snaps back to the connector's actual state without changing anything.
                if (!ConnectorList.CanTurnOn(entry) || mConnectorSwitchesById == null || !mConnectorSwitchesById.TryGetValue(entry.Id, out connectorSwitch))
                {
                    SetListSwitchQuietly(listToggle, IsConnectorOnNow(entry));
                    return;
                }
                // The comparison is against the live connector state, not the list switch, so a
                // click that matches reality only refreshes.
                bool connectorIsOn = IsConnectorOnNow(entry);
                if (on == connectorIsOn)
                {
                    // Already where the user put it — nothing to do.
                    RefreshConnectorsSoon();
                    return;
                }
                else if (!on)
                {
                    // Turning each connector off is its own question, asked
                    // under its own name, so two switches off together ask
                    // twice (DECISIONS 2026-08-14). Refusing puts the switch
                    // back; `SetConnectorOn` sets `IsOn` directly and never
                    // comes through here.
                    if (ConnectorList.AsksBeforeOff(entry, LastFactsOrNow(entry)))
                    {
                        // The list switch is put back on while the question is open, so a refusal
                        // leaves it showing the truth; agreeing continues to the turn-off below.
                        SetListSwitchQuietly(listToggle, true);
                        if (!await AskBeforeConnectorOffAsync(entry))
                        {
                            return;
                        }
                    }

                    SyncConnectorSwitch(entry.Id);
                    // Both flags are raised only around the assignment and lowered in finally even
                    // if the toggle's handler throws, so later user flips are not taken as
                    // list-driven or already confirmed.
                    mConnectorFromList = true;
                    mConnectorOffConfirmed = true;
                    try
                    {
                        connectorSwitch.Toggle.IsOn = false;
                    }
                    finally
                    {
                        mConnectorOffConfirmed = false;
                        mConnectorFromList = false;
                    }

                    // The switch-off persists through the bootstrap sync that
                    // follows, same as turning off from the Connect page.
                    mConnectorsOpenedThisVisit.Remove(entry.Id);
                    // The id leaves the set opened this visit before the tabs are reapplied.
                    ApplyConnectorTabs(false);
                    RefreshConnectorsSoon();
                }
                else
                {
                    // The id joins the set opened this visit before the tabs are applied, so its
                    // tab is part of the layout the setup step may select.
                    mConnectorsOpenedThisVisit.Add(entry.Id);
                    ApplyConnectorTabs(false);
                    // Setup first (DECISIONS 2026-07-27). Same shape as turning
                    // the connector on from its own tab: the switch stays off
                    // until the setup finishes, and a setup that didn't finish
                    // — or that wasn't the only thing needed — means staying out
                    // of the way to finish it rather than starting something
                    // that can't work. The setup step itself writes its
                    // preferences and syncs, so there is nothing to persist here.
                    if (!(connectorSwitch.PickFirst == null) && !IsConnectorSetUpNow(entry))
                    {
                        // This branch runs only when the connector has a PickFirst step and is not
                        // yet set up; its tab is selected before the step is awaited.
                        SelectConnectorTab(entry);
                        await connectorSwitch.PickFirst();
                        // After setup, the method stops if the user navigated away, setup is still
                        // incomplete, or setup already turned the connector on; the refresh then
                        // brings the list into line.
                        if (mConnectorsNavigatedAway || !IsConnectorSetUpNow(entry) || IsConnectorOnNow(entry))
                        {
                            RefreshConnectorsSoon();
                            return;
                        }
                    }

                    SyncConnectorSwitch(entry.Id);
                    mConnectorFromList = true;
                    try
                    {
                        // Same flag pattern as turning off, but without the confirmation flag.
                        connectorSwitch.Toggle.IsOn = true;
                    }
                    finally
                    {
                        mConnectorFromList = false;
                    }

                    // Turning the connector on already persisted the change, so
                    // there is no bootstrap sync to wait for here — but it does
                    // mean mConnectorsShown no longer matches what the list
                    // shows, and the refresh is what retires that.
                    if (!(IsConnectorOnNow(entry) && IsConnectorSetUpNow(entry)))
                    {
                        // If the connector is still not both on and set up, its tab is shown so
                        // the missing part is visible.
                        SelectConnectorTab(entry);
                    }

                    RefreshConnectorsSoon();
                }
            }
            catch (Exception e)
            {
                // Telemetry records the connector id, or "(none)" for a null entry, and a refresh
                // is still scheduled so the list recovers from live state.
                App.LogTelemetry("Connector list switch failed", e, new Dictionary<string, string>() { { "connector", entry == null ? "(none)" : entry.Id } });
                RefreshConnectorsSoon();
            }
        }

        private async Task ShowEyeSuiteBrowseFromTourAsync(EyeSuiteBrowseFilter filter)
        {
            // Does nothing until the browse table has been wired.
            if (!mEyeSuiteTableWired)
            {
                return;
            }
            // The tour-page pair always asks about appointments for a day
            // first (DECISIONS 2026-07-25), and remembering Completed from
            // an earlier settings pass must not swallow the ask.
            mEyeSuiteWindow = OptosAdvanceBrowseWindow.Today;
            // The window goes back to Today whatever was picked earlier, and its buttons are
            // redrawn to match.
            ApplyEyeSuiteWindowButtons();
            mEyeSuiteFilter = filter;
            // The hydrating flag stays up only while the combo box selection is set in code, and
            // the finally block lowers it even on failure.
            mEyeSuiteFilterHydrating = true;
            try
            {
                foreach (var raw in cmbEyeSuiteFilter.Items)
                {
                    // Items without a filter tag are skipped; if none matches, the selection stays
                    // as it was even though mEyeSuiteFilter already holds the new filter.
                    if (!(raw is ComboBoxItem item) || !(item.Tag is EyeSuiteBrowseFilter tag) || tag != filter)
                    {
                        continue;
                    }
                    cmbEyeSuiteFilter.SelectedItem = item;
                    break;
                }
            }
            finally
            {
                mEyeSuiteFilterHydrating = false;
            }
            // Leftover search text from the last time round must not
            // quietly hide rows from a visitor who is clicking through
            // the tour (DECISIONS 2026-07-26).
            txtEyeSuiteSearch.Text = string.Empty;
            // The status text is scrolled into view before the list starts loading.
            txtEyeSuiteBrowseStatus.StartBringIntoView();
            await RunEyeSuiteListAsync(0, EyeSuiteListMode.Navigate);
        }

        /// <summary>
        /// An empty card shows the busy indicator at once; a card with content shows it only if
        /// read has not finished within OptosBusyGracePeriod, so quick reads do not flash a
        /// spinner. This method never hides the indicator.
        /// </summary>
        private static async Task ShowOptosBusyAfterGraceAsync(bool cardIsEmpty, StackPanel panel, ProgressRing ring, TextBlock text, string message, Task read)
        {
            if (cardIsEmpty)
            {
                ShowOptosBusy(panel, ring, text, true, message);
                return;
            }
            Task first = await Task.WhenAny(new Task[] { read, Task.Delay(OptosBusyGracePeriod) });
            // WhenAny returns the first task to complete, so a read that finishes within the grace
            // period, even by faulting, suppresses the indicator.
            if (first != read)
            {
                ShowOptosBusy(panel, ring, text, true, message);
            }
        }

        /// <summary>
        /// Fire-and-forget: the banner shows the message for eight seconds.
        /// </summary>
        private async void ShowSupportBundleToast(string message)
        {
            txtSupportBundleToast.Text = message;
            supportBundleToast.Visibility = Visibility.Visible;
            await Task.Delay(TimeSpan.FromSeconds(8));
            // A second message in the meantime has replaced this one;
            // it owns the banner now and hides itself.
            if (string.Equals(txtSupportBundleToast.Text, message, StringComparison.Ordinal))
            {
                supportBundleToast.Visibility = Visibility.Collapsed;
            }
        }

        private async void TrialSyncDismiss_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try
                {
                    // The history row comes from the clicked element's Tag; a missing or different
                    // tag ends the handler, though the finally block still reloads.
                    object tag = (sender as FrameworkElement)?.Tag;
                    EdcSyncHistoryRow row = tag as EdcSyncHistoryRow;
                    if (row == null)
                    {
                        return;
                    }
                    // Counts the row's intents that pass EdcSyncHistory.CanDismiss; with none, no
                    // dialog is shown.
                    int stopping = row.Intents.Count(EdcSyncHistory.CanDismiss);
                    if (stopping == 0)
                    {
                        return;
                    }
                    // The prompt says "1 queued photo" for one, otherwise the count, e.g. "3
                    // queued photos"; the count actually removed comes back separately from
                    // DismissRow.
                    bool go = await Utils.ShowContinueDialogAsync("Stop sending " + (stopping == 1 ? "1 queued photo" : stopping.ToString() + " queued photos") + " for " + row.SubjectId + " to TrialKit? The photos stay in DradeZa — this only removes them from TrialKit sending. Use this for test data or mistyped IDs. This is recorded in the sync journal.", "Dismiss TrialKit sending?");
                    if (!go)
                    {
                        return;
                    }
                    int removed;
                    using (App.EnterUiSection("ConfigPage.TrialKit.Dismiss"))
                    {
                        removed = TrialKitService.DismissRow(row, "dismissed by operator from Sync activity");
                    }
                    // Zero removed clears the status line; otherwise it reports the count actually
                    // removed, singular for one.
                    txtTrialSyncStatus.Text = removed == 0 ? "" : "Dismissed " + (removed == 1 ? "1 photo" : removed.ToString() + " photos") + " for " + row.SubjectId + ".";
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("ConfigPage.TrialSyncDismiss failed", ex);
                    txtTrialSyncStatus.Text = "The dismiss didn't complete — try again.";
                }
            }
            finally
            {
                // History reloads on every path, including early returns, a declined dialog and
                // failures, so the list shows what the service now holds.
                LoadTrialKitSyncHistory();
            }
        }

        /// <summary>
        /// Unlike dismiss, a missing row returns before the try block, so no history reload
        /// happens.
        /// </summary>
        private async void TrialSyncRetry_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            EdcSyncHistoryRow row = button?.Tag as EdcSyncHistoryRow;
            if (row == null)
            {
                return;
            }
            try
            {
                try
                {
                    button.IsEnabled = false;
                    int rearmed;
                    using (App.EnterUiSection("ConfigPage.TrialKit.Rearm"))
                    {
                        rearmed = TrialKitService.RearmFailedUploads(row);
                    }
                    // "Nothing to retry" only when no failed uploads were rearmed and the row has
                    // nothing waiting or unverified; otherwise the drain runs even with zero
                    // rearmed.
                    if (rearmed == 0 && row.WaitingCount == 0 && row.UnverifiedCount == 0)
                    {
                        txtTrialSyncStatus.Text = "Nothing to retry for " + row.SubjectId + ".";
                        return;
                    }
                    txtTrialSyncStatus.Text = "Retrying TrialKit sending for " + row.SubjectId + " now...";
                    App.LogTelemetry("TrialKitSync manual retry", null, new Dictionary<string, string>() { { "subject", row.SubjectId }, { "rearmed", rearmed.ToString() } });
                    // The drain's progress callback posts each status string through the page
                    // dispatcher at normal priority; the returned summary is not used.
                    await InUiSection<TrialKitService.TrialKitPushSummary>("ConfigPage.TrialKit.Drain",
                        () => TrialKitService.DrainPendingAsync("manual-retry",
                            (string status) => Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => txtTrialSyncStatus.Text = status)));
                    // Clearing the status after the drain leaves the reloaded history to show the
                    // outcome.
                    txtTrialSyncStatus.Text = "";
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("ConfigPage.TrialSyncRetry failed", ex);
                    // Any failure in rearming or draining lands here and points the user to the
                    // connection check on the page.
                    txtTrialSyncStatus.Text = "The retry couldn't start — check the connection check below for details.";
                }
            }
            finally
            {
                LoadTrialKitSyncHistory();
            }
        }
    }
}
