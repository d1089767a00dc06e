/*
 * Drives the settings page for two photo-folder connectors, a local one and an advance one. It
 * lets the user pick folders, switch the connectors on, set backfill windows and set up and test
 * the advance connector's SQL index link. The refresh methods copy `App` static values into the
 * controls on the UI dispatcher. While they do, the shared `mOptosLocalSettingsHydrating` flag is
 * raised so the change handlers skip saving. The handlers write user changes back to the `App`
 * fields and to `mAppSettings.Values`, then call the connector services to reset, probe or
 * restart. The `mOptosAdvanceServers` list feeds the server combo box, and several methods match
 * typed text against it.
 */
using LORVIDEX.Core;
using AlbeRo.Classes;
using BitMiracle.LibTiff.Classic;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.OptosAdvance;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.Core;
using Windows.UI.Xaml.Navigation;
using IdentityModel.OidcClient;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Reads the preview count strings of both connectors one after the other, off the UI
        /// thread, then sets the two preview boxes in a single dispatcher call. The null checks let
        /// this run even when the preview controls do not exist.
        /// </summary>
        private async Task RefreshOptosPreviewsAsync()
        {
            string optosLocal = await OptosLocalConnectorService.Instance.LoadLocalCountsAsync(CancellationToken.None);
            string optosAdvance = await OptosAdvanceConnectorService.Instance.LoadLocalCountsAsync(CancellationToken.None);
            // The awaits above may resume on a pool thread, so XAML controls are only touched
            // inside this dispatcher callback.
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (txtOptosLocalPreview != null) txtOptosLocalPreview.Text = optosLocal;
                if (txtOptosAdvancePreview != null) txtOptosAdvancePreview.Text = optosAdvance;
            });
        }

        /// <summary>
        /// Shows a busy panel only if `read` is still running after a short wait, so fast reads
        /// never flash a spinner. An empty card waits the full `BusyShowAfterMs`. A card that
        /// already shows data waits at most `BusyCardMaxMs`. In both cases `IsCompleted` is checked
        /// twice: once before dispatching, and once inside the UI callback, because the read may
        /// finish while the callback is queued.
        /// </summary>
        private static async Task ShowOptosBusyWhileSlowAsync(
            Task read,
            bool cardIsEmpty,
            StackPanel panel,
            ProgressRing ring,
            TextBlock text,
            string message)
        {
            if (cardIsEmpty)
            {
                // Empty-card path: a plain delay with no cap, since there is nothing on the card
                // to leave visible in the meantime.
                await Task.Delay(OptosLocalCodingRules.BusyShowAfterMs);
                if (read.IsCompleted)
                {
                    return;
                }
                // Only shows the busy state here. Hiding it again after `read` finishes is up to
                // the caller, through `ShowOptosBusy(..., false, ...)`.
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    if (!read.IsCompleted)
                    {
                        ShowOptosBusy(panel, ring, text, true, message);
                    }
                });
                return;
            }

            try
            {
                // The token source cancels after `BusyCardMaxMs`, so this delay ends at whichever
                // of the two times comes first. Cancellation throws `OperationCanceledException`,
                // which the catch below swallows so that control falls through to the busy check.
                await Task.Delay(OptosLocalCodingRules.BusyShowAfterMs, new CancellationTokenSource(OptosLocalCodingRules.BusyCardMaxMs).Token);
            }
            catch (OperationCanceledException)
            {
                // we ran too long, so we show the busy UI now.
            }

            if (read.IsCompleted)
            {
                return;
            }
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                if (!read.IsCompleted)
                {
                    ShowOptosBusy(panel, ring, text, true, message);
                }
            });
        }

        /// <summary>
        /// Switches one busy panel on or off. If any of the three controls is null, nothing
        /// happens. When `busy` is false, the message is ignored and the text is cleared, the ring
        /// stops and the panel collapses. When `busy` is true, a null message shows as empty text.
        /// </summary>
        private static void ShowOptosBusy(StackPanel panel, ProgressRing ring, TextBlock text, bool busy, string message)
        {
            if (panel == null || ring == null || text == null)
            {
                return;
            }
            text.Text = busy ? message ?? string.Empty : string.Empty;
            ring.IsActive = busy;
            panel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string BuildPreviewText(string lead, string unitLabel, OptosLocalPreviewCounts counts)
        {
            return lead
                + counts.Today.ToString("N0", CultureInfo.CurrentCulture) + " " + unitLabel + " today \u00B7 "
                + counts.Last7Days.ToString("N0", CultureInfo.CurrentCulture) + " last 7 days \u00B7 "
                + counts.Last30Days.ToString("N0", CultureInfo.CurrentCulture) + " last 30 days \u00B7 "
                + counts.AllHistory.ToString("N0", CultureInfo.CurrentCulture) + " all time.";
        }

        /// <summary>
        /// Leaving the local section stops its health timer so it no longer ticks against controls
        /// that are gone.
        /// </summary>
        private void OptosLocalConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            StopOptosLocalHealthTimer();
        }

        /// <summary>
        /// Safe to call before the timer exists. A null timer is skipped, and `Stop` is called on
        /// an existing one whether or not it is running.
        /// </summary>
        private void StopOptosLocalHealthTimer()
        {
            if (mOptosLocalHealthTimer != null)
            {
                mOptosLocalHealthTimer.Stop();
            }
        }

        private async void ChooseOptosLocalFolder_Click(object sender, RoutedEventArgs e)
        {
            await ChooseOptosLocalFolderAsync();
        }

        /// <summary>
        /// A cancelled picker returns null and leaves everything unchanged. On a pick, the folder
        /// is stored in `FutureAccessList` under `ConfigService.OptosLocalStoreToken` so the app
        /// can open it again on later runs without another picker. The service is then reset and
        /// the section redrawn.
        /// </summary>
        private async Task ChooseOptosLocalFolderAsync()
        {
            FolderPicker picker = new FolderPicker();
            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            // A `FolderPicker` needs at least one entry in `FileTypeFilter` before
            // `PickSingleFolderAsync` will run. "*" lets every folder be listed.
            picker.FileTypeFilter.Add("*");
            StorageFolder chosen = await picker.PickSingleFolderAsync();
            if (chosen == null)
            {
                return;
            }
            StorageApplicationPermissions.FutureAccessList.AddOrReplace(ConfigService.OptosLocalStoreToken, chosen);
            string recommended = OptosLocalStorePath.RecommendedStorePath;
            // Both paths go to the `note` log, so a support log shows what the user picked next to
            // the recommended store path.
            note("", "OptosLocal folder chosen:", chosen.Path);
            note("", "Recommended local folder:", recommended);
            // The service must be reset after the folder changes, so the refresh below reads its
            // new state and not state cached for the old folder.
            OptosLocalConnectorService.Instance.Reset();
            await RefreshOptosLocalUiAsync();
        }

        /// <summary>
        /// Copies the saved local-connector settings into the controls while
        /// `mOptosLocalSettingsHydrating` is true. The toggle, check box and combo set here would
        /// otherwise fire their handlers and write the same values straight back to settings. The
        /// preview and seen boxes are cleared rather than filled; `RefreshOptosPreviewsAsync` fills
        /// the previews.
        /// </summary>
        private async Task RefreshOptosLocalUiAsync()
        {
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                mOptosLocalSettingsHydrating = true;
                string storePath = OptosLocalConnectorService.Instance.StorePath;
                // An unset store path shows the recommended path instead, so the path box is never
                // blank.
                if (storePath == null || storePath.Length == 0)
                {
                    storePath = OptosLocalStorePath.RecommendedStorePath;
                }
                if (txtOptosLocalPath != null) txtOptosLocalPath.Text = storePath;
                if (txtOptosLocalHealth != null)
                {
                    txtOptosLocalHealth.Text = BuildOptosLocalHealthMessage(OptosLocalConnectorService.Instance.LastHealthState);
                }
                SetTitleSwitchQuietly(toggleOptosLocalConnector, App.aOptosLocalConnectorEnabled);
                if (chkOptosLocalBackfill != null)
                {
                    chkOptosLocalBackfill.IsChecked = App.aOptosLocalBackfillEnabled;
                }
                if (cmbOptosLocalBackfillWindow != null)
                {
                    // A stored value the mapper does not know lands on index 1, the "today" entry.
                    cmbOptosLocalBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aOptosLocalBackfillWindow);
                }
                if (txtOptosLocalPreview != null)
                {
                    txtOptosLocalPreview.Text = string.Empty;
                }
                if (txtOptosLocalSeen != null)
                {
                    txtOptosLocalSeen.Text = string.Empty;
                }
                if (txtOptosLocalStatement != null)
                {
                    // The batch summary gets the shared history line added, so both connector
                    // sections read the same way.
                    txtOptosLocalStatement.Text = WithHistoryLine(OptosLocalConnectorService.Instance.LastBatchSummary);
                }
                if (btnOptosLocalViewMatches != null)
                {
                    btnOptosLocalViewMatches.IsEnabled = OptosLocalMatchReport.LatestReportExists();
                }
                mOptosLocalSettingsHydrating = false;
            });
        }

        /// <summary>
        /// An empty or whitespace-only statement gets a toast and touches nothing, so the clipboard
        /// is not overwritten with blank text.
        /// </summary>
        private void btnOptosLocalCopyStatement_Click(object sender, RoutedEventArgs e)
        {
            string summary = txtOptosLocalStatement.Text;
            if (string.IsNullOrWhiteSpace(summary))
            {
                ShowToast("Nothing to copy: the statement is empty");
                return;
            }
            DataPackage data = new DataPackage();
            data.SetText(summary);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
            ShowToast("Copied the statement");
        }

        /// <summary>
        /// Skipped while hydrating, because setting `SelectedIndex` from code in
        /// `RefreshOptosLocalUiAsync` raises this event. Also skipped for index -1, which means no
        /// selection and has no stored value to map to.
        /// </summary>
        private void OptosLocalBackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating || cmbOptosLocalBackfillWindow.SelectedIndex < 0)
            {
                return;
            }
            App.aOptosLocalBackfillWindow = BackfillWindowIndexToValue(cmbOptosLocalBackfillWindow.SelectedIndex);
            mAppSettings.Values["optoslocalbackfillwindow"] = App.aOptosLocalBackfillWindow;
        }

        /// <summary>
        /// Maps a stored window value to a combo index, ignoring case and surrounding spaces. For
        /// example, " 7D " becomes "7d", which gives 2. Null, empty, "today" or any unknown text
        /// gives 1. This must stay the exact reverse of `BackfillWindowIndexToValue` for indexes 0
        /// to 4.
        /// </summary>
        private static int BackfillWindowValueToIndex(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "off": return 0;
                case "7d": return 2;
                case "30d": return 3;
                case "all": return 4;
                default: return 1;
            }
        }

        /// <summary>
        /// The reverse of `BackfillWindowValueToIndex`. Index 1 and any index outside 0, 2, 3 and 4
        /// give "today". An unknown stored value therefore round-trips to "today": "bogus" gives 1,
        /// which gives "today".
        /// </summary>
        private static string BackfillWindowIndexToValue(int index)
        {
            switch (index)
            {
                case 0: return "off";
                case 2: return "7d";
                case 3: return "30d";
                case 4: return "all";
                default: return "today";
            }
        }

        /// <summary>
        /// Starts the local connector only when it is switched on and a folder has been saved. In
        /// any other case the call does nothing, so callers can use it freely. `source` is handed
        /// on to the service unchanged.
        /// </summary>
        private static async Task EnsureOptosLocalConnectorStartedAsync(string source)
        {
            if (App.aOptosLocalConnectorEnabled && OptosLocalConnectorSettings.HasSavedFolder)
            {
                await OptosLocalConnectorService.Instance.EnsureStartedAsync(CancellationToken.None, source);
            }
        }

        /// <summary>
        /// Switching on asks for consent first; switching off needs none. The
        /// `toggleOptosAdvanceConnector == null` check covers the event firing before the control
        /// field is set.
        /// </summary>
        private async void OptosAdvanceConnectorToggle_Toggled(object sender, RoutedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating || toggleOptosAdvanceConnector == null)
            {
                return;
            }

            bool wantOn = toggleOptosAdvanceConnector.IsOn == true;
            if (wantOn)
            {
                MessageDialog consent = new MessageDialog(
                    "Switch on the OptosAdvance connector?\n\nDradeZa will look in the OptosAdvance photo folder, find new OptosAdvance photos, and make them ready in the same spot as a scanned photo - for DradeZa, if it is watching, to print or save.\n\nIt reads the OptosAdvance photos only where they already sit, and writes only to DradeZa's own place. It never changes anything inside OptosAdvance's folder.\n\nBefore your first run, back up your data to a different hard drive - Options \u00BB Back up my data.",
                    "Enable OptosAdvance connector");
                IUICommand enable = new UICommand("Turn on");
                IUICommand keepOff = new UICommand("Leave off");
                consent.Commands.Add(enable);
                consent.Commands.Add(keepOff);
                // Both the default (Enter) and cancel (Escape) indexes point at "Leave off", so
                // only an explicit choice of "Turn on" goes ahead.
                consent.DefaultCommandIndex = 1;
                consent.CancelCommandIndex = 1;
                IUICommand chosen = await consent.ShowAsync();
                if (chosen != enable)
                {
                    // Setting `IsOn` back to false raises `Toggled` again. That second call sees
                    // `wantOn` false and runs the switch-off path below, so the off state is
                    // stored and applied there. This call just returns.
                    toggleOptosAdvanceConnector.IsOn = false;
                    return;
                }
            }

            App.aOptosAdvanceConnectorEnabled = wantOn;
            // The value is written to `mAppSettings` before `LoadFrom` reads settings back, so the
            // connector settings object sees the new state. The order of these two lines matters.
            mAppSettings.Values["optosadvanceconnector"] = wantOn ? "yes" : "false";
            OptosAdvanceConnectorSettings.LoadFrom(mAppSettings);
            OptosAdvanceConnectorService.Instance.ApplyEnabled(wantOn);
            if (!wantOn)
            {
                // Reset runs only on switch-off, clearing service state that belonged to the
                // running connector.
                OptosAdvanceConnectorService.Instance.Reset();
            }
            await RefreshOptosAdvanceUiAsync();
            SyncHistoryIndicatorIfVisible();
        }

        private async void ChooseOptosAdvanceFolder_Click(object sender, RoutedEventArgs e)
        {
            await ChooseOptosAdvanceFolderAsync();
        }

        /// <summary>
        /// Normally shows a folder picker, and a cancel returns with nothing changed. When
        /// `useNamedFolder` is true, the picker is skipped and the folder at
        /// `NamedSubFolderPath(from)` is opened directly. That call throws if the path cannot be
        /// opened, and nothing here catches it. The folder is added to `FutureAccessList` only when
        /// `PathNeedsSaving` says so. The service is then reset and the section redrawn.
        /// </summary>
        private async Task ChooseOptosAdvanceFolderAsync(bool useNamedFolder = false, string from = "")
        {
            // The picker is built even on the named-folder path, but only the else branch shows
            // it.
            FolderPicker picker = new FolderPicker();
            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            picker.FileTypeFilter.Add("*");
            StorageFolder chosen;
            if (useNamedFolder)
            {
                chosen = await StorageFolder.GetFolderFromPathAsync(OptosAdvanceConnectorSource.NamedSubFolderPath(from));
            }
            else
            {
                chosen = await picker.PickSingleFolderAsync();
                if (chosen == null)
                {
                    return;
                }
            }

            if (OptosAdvanceConnectorSource.PathNeedsSaving(chosen.Path))
            {
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(OptosAdvanceConnectorSource.StoreFolderToken, chosen);
            }

            string recommended=OptosAdvanceConnectorSource.RecommendedChooseFolderPath;
            note("", "OptosAdvance folder chosen:", chosen.Path);
            note("","Recommended folder to choose:", recommended);
            OptosAdvanceConnectorService.Instance.Reset();
            await RefreshOptosAdvanceUiAsync();
        }

        /// <summary>
        /// Does the same job as `RefreshOptosLocalUiAsync` for the advance section and shares the
        /// same hydrating flag. Here the flag is cleared in a `finally`, so a failure partway
        /// through does not leave every handler on the page muted. `EffectiveStorePath` is read
        /// once, then used for both the path box and the health message.
        /// </summary>
        private async Task RefreshOptosAdvanceUiAsync()
        {
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                mOptosLocalSettingsHydrating = true;
                try
                {
                    string effective = OptosAdvanceConnectorSource.EffectiveStorePath;
                    if (txtOptosAdvancePath != null)
                    {
                        txtOptosAdvancePath.Text = effective;
                    }
                    if (txtOptosAdvanceHealth != null)
                    {
                        txtOptosAdvanceHealth.Text = BuildOptosAdvanceHealthMessage(
                            OptosAdvanceConnectorService.Instance.LastHealthState,
                            effective);
                    }
                    SetTitleSwitchQuietly(toggleOptosAdvanceConnector, App.aOptosAdvanceConnectorEnabled);
                    if (chkOptosAdvanceBackfill != null)
                    {
                        chkOptosAdvanceBackfill.IsChecked = App.aOptosAdvanceBackfillEnabled;
                    }
                    if (cmbOptosAdvanceBackfillWindow != null)
                    {
                        cmbOptosAdvanceBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aOptosAdvanceBackfillWindow);
                    }
                    if (txtOptosAdvanceCatchUp != null)
                    {
                        txtOptosAdvanceCatchUp.Text = string.Empty;
                    }
                    if (btnOptosAdvanceCatchUp != null)
                    {
                        // Catch-up can be resumed only when all three hold: backfill is on, the
                        // store folder can be resolved, and the latest catch-up record is
                        // unfinished.
                        btnOptosAdvanceCatchUp.IsEnabled =
                            App.aOptosAdvanceBackfillEnabled &&
                            OptosAdvanceConnectorSource.HasResolvableStoreFolder &&
                            CatchUpProgressStore.LatestIsUnfinished();
                    }
                    if (txtOptosAdvancePreview != null)
                    {
                        txtOptosAdvancePreview.Text = string.Empty;
                    }
                    if (txtOptosAdvanceSeen != null)
                    {
                        txtOptosAdvanceSeen.Text = string.Empty;
                    }
                    if (txtOptosAdvanceStatement != null)
                    {
                        txtOptosAdvanceStatement.Text = WithHistoryLine(OptosAdvanceConnectorService.Instance.LastBatchSummary);
                    }
                    if (cmbOptosAdvanceIndexAuthMode != null)
                    {
                        cmbOptosAdvanceIndexAuthMode.SelectedIndex = OptosAdvanceIndexAuthModeValueToIndex(App.aOptosAdvanceIndexAuthMode);
                    }
                    if (txtOptosAdvanceIndexDatabase != null)
                    {
                        txtOptosAdvanceIndexDatabase.Text = App.aOptosAdvanceIndexDatabase ?? string.Empty;
                    }
                    if (panelOptosAdvanceIndex != null)
                    {
                        // The index panel stays open if the user already has it open, or opens if
                        // a server is saved. Hydration never collapses a panel the user opened.
                        bool keepOpen = panelOptosAdvanceIndex.Visibility == Visibility.Visible
                            || !string.IsNullOrWhiteSpace(App.aOptosAdvanceIndexServer);
                        panelOptosAdvanceIndex.Visibility = keepOpen ? Visibility.Visible : Visibility.Collapsed;
                    }
                    // These four calls change combo, password and hint controls. They run while
                    // the flag is still raised, so none of those changes is taken as user input
                    // and saved.
                    ApplyOptosAdvanceServerToCombo(App.aOptosAdvanceIndexServer);
                    ApplyOptosAdvanceIndexPasswordPlaceholder();
                    PrefillOptosAdvanceServersIfEmpty();
                    ApplyOptosAdvanceIndexMatchUi();
                }
                finally
                {
                    mOptosLocalSettingsHydrating = false;
                }
            });
        }

        /// <summary>
        /// The same guard and mapping as the local handler, but stored under its own settings key.
        /// </summary>
        private void OptosAdvanceBackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating || cmbOptosAdvanceBackfillWindow.SelectedIndex < 0)
            {
                return;
            }

            App.aOptosAdvanceBackfillWindow = BackfillWindowIndexToValue(cmbOptosAdvanceBackfillWindow.SelectedIndex);
            mAppSettings.Values["optosadvancebackfillwindow"] = App.aOptosAdvanceBackfillWindow;
        }

        /// <summary>
        /// A plain show/hide toggle for the advanced index panel. It saves nothing.
        /// </summary>
        private void OptosAdvanceIndexAdvanced_Click(object sender, RoutedEventArgs e)
        {
            if (panelOptosAdvanceIndex != null)
            {
                panelOptosAdvanceIndex.Visibility = panelOptosAdvanceIndex.Visibility == Visibility.Visible
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /// <summary>
        /// Saves the database box together with the server that is already saved, not the server
        /// box's current text. Typed server text is handled by the server box's own handlers.
        /// </summary>
        private void OptosAdvanceIndexSettings_LostFocus(object sender, RoutedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating)
            {
                return;
            }
            SaveOptosAdvanceIndexSettings(App.aOptosAdvanceIndexServer, txtOptosAdvanceIndexDatabase?.Text);
        }

        /// <summary>
        /// Awaits the probe before repainting, so the match UI shows the fresh result and not the
        /// one from before the probe.
        /// </summary>
        private async Task ProbeOptosAdvanceIndexAndRepaintAsync()
        {
            await OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync();
            ApplyOptosAdvanceIndexMatchUi();
        }

        /// <summary>
        /// Only a real list entry is saved. A null selected item, such as after `ShowComboText`
        /// sets `SelectedIndex` to -1, is ignored, and typed text is saved by the submit and
        /// lost-focus handlers.
        /// </summary>
        private void OptosAdvanceIndexServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating)
            {
                return;
            }

            DiscoveredSqlServerInstance found = cmbOptosAdvanceIndexServer.SelectedItem as DiscoveredSqlServerInstance;
            if (found == null)
            {
                return;
            }

            SaveOptosAdvanceIndexSettings(found.ConnectValue, txtOptosAdvanceIndexDatabase?.Text);
        }

        private void OptosAdvanceIndexServer_TextSubmitted(object sender, ComboBoxTextSubmittedEventArgs args)
        {
            // Don't let the box put back its old text, we will show what is saved now.
            args.Handled = true;
            if (mOptosLocalSettingsHydrating)
            {
                return;
            }

            // Typed text is trimmed before matching and saving, so " host " and "host" are treated
            // alike.
            string typed = (args.Text ?? string.Empty).Trim();
            DiscoveredSqlServerInstance match = mOptosAdvanceServers.FirstOrDefault(delegate(DiscoveredSqlServerInstance item)
            {
                return item.Matches(typed);
            });
            if (match != null)
            {
                // They picked a name that is on our list - save it unless it is already the saved one
                cmbOptosAdvanceIndexServer.SelectedItem = match;
                // The comparison ignores case, so selecting the entry already saved with different
                // casing does not save again.
                if (!string.Equals(App.aOptosAdvanceIndexServer, match.ConnectValue, StringComparison.OrdinalIgnoreCase))
                {
                    SaveOptosAdvanceIndexSettings(match.ConnectValue, txtOptosAdvanceIndexDatabase?.Text);
                }
                return;
            }

            // A name of their own - keep it, it stays after the page is left
            ShowTypedOptosAdvanceServer(typed);
            // The typed text is saved as it stands, with no list entry behind it. It is first
            // shown through `ShowTypedOptosAdvanceServer`, which holds the hydrating flag so that
            // showing it does not fire the selection handler.
            SaveOptosAdvanceIndexSettings(typed, txtOptosAdvanceIndexDatabase?.Text);
            // The check is queued until after the combo box has finished handling the submit. If
            // the box has then ended up with no selection and blank text, the saved server is put
            // back into it.
            ShowSavedAfterSubmit(cmbOptosAdvanceIndexServer, delegate { ApplyOptosAdvanceServerToCombo(App.aOptosAdvanceIndexServer); });
        }

        /// <summary>
        /// Handles leaving the server box without pressing Enter. If the selected list entry still
        /// matches the text, or the text is blank, nothing has changed and nothing is saved.
        /// Otherwise `TypedSettingBox.OnLeave` decides from the typed and saved values whether to
        /// restore the saved value, save the typed one, or leave the box alone.
        /// </summary>
        private void OptosAdvanceIndexServer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating)
            {
                return;
            }

            string typed = (cmbOptosAdvanceIndexServer.Text ?? string.Empty).Trim();
            DiscoveredSqlServerInstance match = cmbOptosAdvanceIndexServer.SelectedItem as DiscoveredSqlServerInstance;
            if (match != null && (typed.Length == 0 || match.Matches(typed)))
            {
                return;
            }

            TypedSettingBoxLeave leave = TypedSettingBox.OnLeave(typed, App.aOptosAdvanceIndexServer);
            if (leave == TypedSettingBoxLeave.ShowSaved)
            {
                // Put the saved server back in the box
                ApplyOptosAdvanceServerToCombo(App.aOptosAdvanceIndexServer);
                return;
            }
            // A list entry is still selected but the text no longer matches it. The typed text is
            // shown as free text instead, which also drops the stale selection.
            if (match != null)
            {
                // Left the box part way through matching a name on the list
                ShowTypedOptosAdvanceServer(typed);
            }
            if (leave == TypedSettingBoxLeave.Save)
            {
                SaveOptosAdvanceIndexSettings(typed, txtOptosAdvanceIndexDatabase?.Text);
            }
        }

        /// <summary>
        /// Shows free text in the server combo with the hydrating flag raised, so the
        /// `SelectedIndex` reset inside `ShowComboText` does not reach the selection handler. The
        /// flag is restored to its earlier value rather than to false, so a call made during a
        /// refresh does not end that refresh's guard early.
        /// </summary>
        private void ShowTypedOptosAdvanceServer(string typed)
        {
            bool wasHydrating = mOptosLocalSettingsHydrating;
            mOptosLocalSettingsHydrating = true;
            try
            {
                ShowComboText(cmbOptosAdvanceIndexServer, typed);
            }
            finally
            {
                mOptosLocalSettingsHydrating = wasHydrating;
            }
        }

        /// <summary>
        /// Shows a saved server value in the combo. If any discovered entry `Matches` the trimmed
        /// value, the first such entry is selected. Otherwise the value is shown as typed text. The
        /// hydrating flag is saved and restored as in `ShowTypedOptosAdvanceServer`, so the
        /// selection change is never mistaken for a user pick.
        /// </summary>
        private void ApplyOptosAdvanceServerToCombo(string value)
        {
            string text = (value ?? string.Empty).Trim();
            DiscoveredSqlServerInstance matched = mOptosAdvanceServers.FirstOrDefault(delegate(DiscoveredSqlServerInstance item)
            {
                return item.Matches(text);
            });

            bool wasHydrating = mOptosLocalSettingsHydrating;
            mOptosLocalSettingsHydrating = true;
            try
            {
                if (matched != null)
                {
                    cmbOptosAdvanceIndexServer.SelectedItem = matched;
                    return;
                }
                ShowComboText(cmbOptosAdvanceIndexServer, text);
            }
            finally
            {
                mOptosLocalSettingsHydrating = wasHydrating;
            }
        }

        /// <summary>
        /// Puts text into an editable combo with nothing selected. `ApplyTemplate` makes sure the
        /// template's inner text box exists before it is looked up. Clearing `SelectedIndex` first
        /// stops a selected item from overriding the text.
        /// </summary>
        private static void ShowComboText(ComboBox combo, string text)
        {
            combo.ApplyTemplate();
            combo.SelectedIndex = -1;
            TextBox editableText = EditableTextOf(combo);
            if (editableText != null && editableText.FocusState != FocusState.Unfocused)
            {
                // They may be typing in it right now - don't change what they are typing
                if (!string.Equals(combo.Text ?? string.Empty, text ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    combo.Text = text;
                    editableText.SelectAll();
                }
                return;
            }

            // Not being typed in, so this clears it first, then sets it like the user typed it
            combo.Text = string.Empty;
            combo.Text = text;
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first `TextBox` named "EditableText",
        /// ignoring case. Each child is tested before its own children are searched. It returns
        /// null if there is no such box, for example when the template has not been applied.
        /// </summary>
        private static TextBox EditableTextOf(DependencyObject parent)
        {
            int childCount = Windows.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = Windows.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                TextBox textBox = child as TextBox;
                if (textBox != null && string.Equals(textBox.Name, "EditableText", StringComparison.OrdinalIgnoreCase))
                {
                    return textBox;
                }
                TextBox fromChild = EditableTextOf(child);
                if (fromChild != null)
                {
                    return fromChild;
                }
            }
            return null;
        }

        /// <summary>
        /// `Low` priority places the check after the work already queued at higher priority, by
        /// which time the combo has settled on its final text and selection. `showSaved` runs only
        /// when the box is left with no item and blank text.
        /// </summary>
        private void ShowSavedAfterSubmit(ComboBox combo, Action showSaved)
        {
            Dispatcher.RunAsync(CoreDispatcherPriority.Low, delegate
            {
                if (combo.SelectedItem == null && string.IsNullOrWhiteSpace(combo.Text))
                {
                    showSaved();
                }
            });
        }

        /// <summary>
        /// The button is disabled for the whole search and re-enabled in `finally`, so a second
        /// click cannot start an overlapping search. Any exception, including cancellation, ends in
        /// the catch: it is logged under "OA-INDEX-MATCH" and a retry hint is shown.
        /// </summary>
        private async void OptosAdvanceFindServers_Click(object sender, RoutedEventArgs e)
        {
            btnOptosAdvanceFindServers.IsEnabled = false;
            txtOptosAdvanceIndexHint.Text = "Looking for SQL Server on this PC and the local network (SQL Browser)...";
            try
            {
                CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                List<DiscoveredSqlServerInstance> found= await Task.Run(
                    delegate { return SqlServerInstanceLocator.DiscoverInstances(); },
                    timeout.Token);
                // A null result is treated as an empty list, so the count switch below and the
                // later `Matches` lookups never see null.
                mOptosAdvanceServers = found ?? new List<DiscoveredSqlServerInstance>();
                cmbOptosAdvanceIndexServer.ItemsSource = mOptosAdvanceServers;
                string current=(App.aOptosAdvanceIndexServer ?? string.Empty).Trim();
                // The saved server is re-applied against the new list, so it is selected again if
                // it was found, or kept as typed text if not.
                ApplyOptosAdvanceServerToCombo(current);
                bool wasHydrating = mOptosLocalSettingsHydrating;
                // The flag keeps `SelectedIndex = 0` in the single-result case from going through
                // the selection handler. That case saves the server itself, just below.
                mOptosLocalSettingsHydrating = true;
                try
                {
                    switch (mOptosAdvanceServers.Count)
                    {
                        case 0:
                            txtOptosAdvanceIndexHint.Text = "None found. OptosAdvance\\SQLEXPRESS will not show here - run Fix-OptosAdvanceIndexBrowser.ps1 as Administrator once.";
                            break;
                        case 1:
                            cmbOptosAdvanceIndexServer.SelectedIndex = 0;
                            // Exactly one server found: it is picked and saved at once. With
                            // several, the user must choose one.
                            SaveOptosAdvanceIndexSettings(mOptosAdvanceServers[0].ConnectValue, txtOptosAdvanceIndexDatabase?.Text);
                            txtOptosAdvanceIndexHint.Text = "Picked " + mOptosAdvanceServers[0].Info.DisplayName + ".";
                            break;
                        default:
                            txtOptosAdvanceIndexHint.Text = "Pick your server from the list.";
                            break;
                    }
                }
                finally
                {
                    mOptosLocalSettingsHydrating = wasHydrating;
                }
            }
            catch (Exception ex)
            {
                OptosAdvanceDiagnostics.Record("OA-INDEX-MATCH", "Find servers failed.", ex.GetType().Name);
                txtOptosAdvanceIndexHint.Text = "Couldn't look just now - try once more, or type the server name.";
            }
            finally
            {
                btnOptosAdvanceFindServers.IsEnabled = true;
            }
        }

        /// <summary>
        /// Normalized "windows" gives index 1. Every other value, including null, gives index 0,
        /// the SQL sign-in entry. The selection handler maps index 1 back to "windows" and anything
        /// else to "sql".
        /// </summary>
        private static int OptosAdvanceIndexAuthModeValueToIndex(string value)
        {
            return string.Equals(OptosAdvanceIndexServer.NormalizeAuthMode(value), "windows", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        private void OptosAdvanceIndexAuthMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating || cmbOptosAdvanceIndexAuthMode.SelectedIndex < 0)
            {
                return;
            }

            // After the mode is saved, the placeholder and the section are refreshed so the login
            // and password boxes are enabled or disabled to match it.
            App.aOptosAdvanceIndexAuthMode = cmbOptosAdvanceIndexAuthMode.SelectedIndex == 1 ? "windows" : "sql";
            mAppSettings.Values["optosadvanceindexauth"] = App.aOptosAdvanceIndexAuthMode;
            ApplyOptosAdvanceIndexPasswordPlaceholder();
            RefreshOptosAdvanceUiAsync();
        }

        /// <summary>
        /// Saves the trimmed login on every text change. Passwords are stored per login, so the
        /// placeholder is rechecked when the box loses focus, not on each keystroke.
        /// </summary>
        private void OptosAdvanceIndexLogin_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (mOptosLocalSettingsHydrating)
            {
                return;
            }
            string login = (txtOptosAdvanceIndexLogin.Text ?? string.Empty).Trim();
            App.aOptosAdvanceIndexLogin = login;
            mAppSettings.Values["optosadvanceindexlogin"] = App.aOptosAdvanceIndexLogin;
        }

        private void OptosAdvanceIndexLogin_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyOptosAdvanceIndexPasswordPlaceholder();
        }

        /// <summary>
        /// Windows sign-in disables both the login and password boxes. For SQL sign-in, the
        /// credential store is asked whether a password is saved for the current login. The
        /// `&amp;&amp;` skips that lookup entirely under Windows sign-in. The result picks one of
        /// three placeholders: not used, saved, or the empty-state text.
        /// </summary>
        private void ApplyOptosAdvanceIndexPasswordPlaceholder()
        {
            if (pwdOptosAdvanceIndexPassword == null)
            {
                return;
            }
            bool windowsAuth = string.Equals(OptosAdvanceIndexServer.NormalizeAuthMode(App.aOptosAdvanceIndexAuthMode), "windows", StringComparison.OrdinalIgnoreCase);
            pwdOptosAdvanceIndexPassword.IsEnabled = !windowsAuth;
            if (txtOptosAdvanceIndexLogin != null)
            {
                txtOptosAdvanceIndexLogin.IsEnabled = !windowsAuth;
            }

            bool hasSavedPw;
            // The vault read runs inside a named `App.EnterUiSection` scope, which the `using`
            // closes again when the block ends.
            using (App.EnterUiSection("ConfigPage.OptosAdvance.VaultRead"))
            {
                string unusedSecret;
                hasSavedPw = !windowsAuth && OptosAdvanceCredentials.TryGet(App.aOptosAdvanceIndexLogin, out unusedSecret);
            }
            pwdOptosAdvanceIndexPassword.PlaceholderText = windowsAuth
                ? "Not used with Windows sign-in"
                    : hasSavedPw ? "\u2022\u2022\u2022\u2022 (saved)" : ImageNet5PasswordEmptyPlaceholder;
        }

        private void OptosAdvanceIndexPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveOptosAdvanceIndexPasswordFromBox();
        }

        private void OptosAdvanceIndexPassword_KeyDown(object sender, Windows.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                SaveOptosAdvanceIndexPasswordFromBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// An empty password box does nothing. Leaving the box without typing therefore never
        /// overwrites a saved password. Passwords are stored under the login, so a blank login
        /// sends focus to the login box instead. After a save the box is cleared and the
        /// placeholder switches to the saved marker. The password text itself is never shown in the
        /// hint.
        /// </summary>
        private void SaveOptosAdvanceIndexPasswordFromBox()
        {
            if (pwdOptosAdvanceIndexPassword == null || string.IsNullOrEmpty(pwdOptosAdvanceIndexPassword.Password))
            {
                return;
            }
            string login = (App.aOptosAdvanceIndexLogin ?? string.Empty).Trim();
            if (login.Length == 0)
            {
                txtOptosAdvanceIndexHint.Text = "Enter the SQL login first, then the password is saved for it.";
                txtOptosAdvanceIndexLogin.Focus(FocusState.Programmatic);
                return;
            }

            try
            {
                using (App.EnterUiSection("ConfigPage.OptosAdvance.VaultSave"))
                {
                    OptosAdvanceCredentials.Save(login, pwdOptosAdvanceIndexPassword.Password);
                }
                pwdOptosAdvanceIndexPassword.Password = string.Empty;
                ApplyOptosAdvanceIndexPasswordPlaceholder();
                txtOptosAdvanceIndexHint.Text = "Password saved for " + login + ". Press Test now to check it.";
            }
            catch (Exception)
            {
                txtOptosAdvanceIndexHint.Text = "The password could not be saved on this machine. Try again or send support log.";
            }
        }

        /// <summary>
        /// Calls the database box's lost-focus handler first, so the check runs against what is
        /// typed and not against older saved values. `CheckAccess` runs on the thread pool. The
        /// switch turns its state into a hint. The server list is then replaced by the instances
        /// the check reports, and a probe is started without being awaited.
        /// </summary>
        private async void OptosAdvanceFindDatabases_Click(object sender, RoutedEventArgs e)
        {
            OptosAdvanceIndexSettings_LostFocus(sender, e);
            btnOptosAdvanceFindDatabases.IsEnabled = false;
            txtOptosAdvanceIndexHint.Text = "Looking for the OptosAdvance databases on " + OptosAdvanceIndexServer.Describe(App.aOptosAdvanceIndexServer) + "...";
            try
            {
                IndexMatchOutcome outcome= await Task.Run(
                    delegate { return IndexMatchEngine.CheckAccess(CancellationToken.None); });
                string showing=OptosAdvanceIndexServer.Describe(App.aOptosAdvanceIndexServer);

                switch (outcome.State)
                {
                    case IndexMatchState.CheckedOut:
                        // Record it so the daily check stops flagging this account
                        foreach (string catalog in outcome.Catalogs)
                        {
                            // Each database the sign-in could open is recorded for the saved
                            // server and auth mode, one call per catalog.
                            OptosAdvanceIndexServer.MarkPermissionChecked(App.aOptosAdvanceIndexServer, App.aOptosAdvanceIndexAuthMode, catalog);
                        }
                        // No database named on the box, so don't guess. Tell them how to point it at the exact one.
                        if (string.IsNullOrWhiteSpace(App.aOptosAdvanceIndexDatabase))
                        {
                            txtOptosAdvanceIndexHint.Text = "The sign-in on " + showing + " can see "
                                + string.Join(" and ", outcome.Catalogs.ToArray())
                                + ". To send check-in photos through for good, type the exact database those will-attend visits are in, into Specific database if needed, then press Test now.";
                            break;
                        }
                        if (outcome.Catalogs.Contains(App.aOptosAdvanceIndexDatabase))
                        {
                            txtOptosAdvanceIndexHint.Text = "The sign-in on " + showing + " can open " + App.aOptosAdvanceIndexDatabase + ". We shall try that database for text.";
                        }
                        else
                        {
                            // The typed database is not among those the sign-in can see. The hint
                            // names the ones it can see, and the typed name is still kept.
                            txtOptosAdvanceIndexHint.Text = "The sign-in on " + showing + " can open: " + string.Join(" and ", outcome.Catalogs.ToArray()) + ". We shall try " + App.aOptosAdvanceIndexDatabase + ".";
                        }
                        break;
                    case IndexMatchState.PermissionMissing:
                        txtOptosAdvanceIndexHint.Text = "Not yet - get the right fix from the old vendor (Administrator). " + outcome.Detail;
                        // Not awaited. The hint above is already shown while the fix script is
                        // saved in the background.
                        SaveOptosAdvanceIndexHelpScript(outcome.FixScript);
                        break;
                    case IndexMatchState.LoginFailed:
                        txtOptosAdvanceIndexHint.Text = "Could not sign in here. " + outcome.Detail;
                        break;
                    case IndexMatchState.Unreachable:
                        // The wording depends on whether a named SQL login was used. SQL mode with
                        // a non-blank login gets one message; Windows sign-in or a blank login
                        // gets the other.
                        bool namedOne = string.Equals(App.aOptosAdvanceIndexAuthMode, "sql", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(App.aOptosAdvanceIndexLogin);
                        txtOptosAdvanceIndexHint.Text = namedOne
                            ? "Could not reach " + showing + ". " + outcome.Detail + " If they should be matching they are not."
                            : "Could not reach " + showing + ". " + outcome.Detail + " The OptosAdvance PC's own the right account. If you name a database, give the login that can open that one instead.";
                        break;
                    default:
                        txtOptosAdvanceIndexHint.Text = "Could not work out. " + (string.IsNullOrWhiteSpace(outcome.Detail) ? "Please try again." : outcome.Detail);
                        break;
                }

                // A null instance list becomes an empty one. The list is copied with `ToList` so
                // the combo is bound to its own list.
                mOptosAdvanceServers = outcome.Instances == null ? new List<DiscoveredSqlServerInstance>() : outcome.Instances.ToList();
                cmbOptosAdvanceIndexServer.ItemsSource = mOptosAdvanceServers;
                ApplyOptosAdvanceServerToCombo(App.aOptosAdvanceIndexServer);
                ApplyOptosAdvanceIndexMatchUi();
                // The panel says no - don't let the line above still praise as connected.
                _ = OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync();
            }
            catch (Exception ex)
            {
                OptosAdvanceDiagnostics.Record("OA-INDEX-MATCH", "Index test failed.", ex.GetType().Name);
                txtOptosAdvanceIndexHint.Text = "Something went wrong while checking. Send support log in this app with the connector on.";
            }
            finally
            {
                btnOptosAdvanceFindDatabases.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fetches the fix script text, then saves it through `SaveOptosAdvanceIndexHelpScript`.
        /// The toast appears only when a file comes back. The hint about running the script is
        /// shown whether or not a file was saved. Any exception in either step is logged and ends
        /// in the catch's message.
        /// </summary>
        private async void OptosAdvanceGetFixScript_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StorageFile saved = await SaveOptosAdvanceIndexHelpScript(await IndexMatchEngine.GetFixScript(CancellationToken.None));
                if (saved != null)
                {
                    ShowToast("Saved " + saved.Name + " in your Documents \u2014 fix-optosadvance-index-access.sql");
                }
                txtOptosAdvanceIndexHint.Text = "Give that file to the OptosAdvance vendor or their site's SQL administrator. They run it in SQL Server Management Studio while still using SQL's own admin login (sa). Update the first line if the Database name box is blank. Then press Test now.";
            }
            catch (Exception ex)
            {
                OptosAdvanceDiagnostics.Record("OA-INDEX-MATCH", "Could not get the fix script.", ex.GetType().Name);
                txtOptosAdvanceIndexHint.Text = "Could not save the fix script on this PC. Send support log, or ask OptosAdvance support for it.";
            }
        }

        /// <summary>
        /// Both index buttons stay disabled until the lookup ends, so the test and the database
        /// search cannot overlap. The `finally` turns both back on, whatever the outcome.
        /// </summary>
        private async void OptosAdvanceTestIndex_Click(object sender, RoutedEventArgs e)
        {
            // Provide them with the connection as typed, that's the answer they were after
            OptosAdvanceIndexSettings_LostFocus(sender, e);

            btnOptosAdvanceTestIndex.IsEnabled = false;
            btnOptosAdvanceFindDatabases.IsEnabled = false;
            txtOptosAdvanceIndexHint.Text = "Checking the connection to the index...";
            try
            {
                // One call signs in and checks an accession. Its state picks the message: will
                // attend, marked as not attending, or not (yet) in the index. Any other state is
                // passed to `FriendlyErrorFor` with the typed database name.
                WillAttendOutcome result = await WillAttendLookup.AuthorizeAndCheckAsync(CancellationToken.None);
                switch (result.State)
                {
                    case WillAttendState.Will:
                        txtOptosAdvanceIndexHint.Text = "Connected. The accession " + result.AccessionNumber + " is in the index. As soon as the matching image turns up, it shall be sent for this visit.";
                        break;
                    case WillAttendState.WouldNot:
                        txtOptosAdvanceIndexHint.Text = "Connected. The accession " + result.AccessionNumber + " is in the index. On screening this one is marked that they would not turn up in this form, so it will be skipped.";
                        break;
                    case WillAttendState.NotInIndex:
                    // These two states share one message: the image is left alone until the
                    // accession appears in the index.
                    case WillAttendState.NoMindYouNo:
                        txtOptosAdvanceIndexHint.Text = "Connected. The accession " + result.AccessionNumber + " is not in the index (yet), so that image shall be left alone until it is.";
                        break;
                    default:
                        // Decide what to tell them by what actually went wrong. A wrong
                        // database name also looks like the sign-in failing, so don't say
                        // either of those when the connection itself was made.
                        txtOptosAdvanceIndexHint.Text = WillAttendLookup.FriendlyErrorFor(result.Detail, App.aOptosAdvanceIndexDatabase);
                        break;
                }

                // This only repaints the line you are looking at, so a panel opened earlier does not go on praising a connection that no longer works
                _ = OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync();
            }
            catch (Exception ex)
            {
                OptosAdvanceDiagnostics.Record("OA-WILL-ATTEND", "Index test failed.", ex.GetType().Name);
                // The exception type and the recent diagnostics, which include the record just
                // written, decide the message shown.
                txtOptosAdvanceIndexHint.Text = WillAttendEngine.FriendlyDiagnosticMessage(OptosAdvanceDiagnostics.Recent, OptosAdvanceDiagnostics.Recent, ex.GetType().Name, App.aOptosAdvanceIndexDatabase);
            }
            finally
            {
                btnOptosAdvanceTestIndex.IsEnabled = true;
                btnOptosAdvanceFindDatabases.IsEnabled = true;
            }
        }

        /// <summary>
        /// The advance counterpart of `EnsureOptosLocalConnectorStartedAsync`. It starts the
        /// connector only when it is switched on and a folder has been saved.
        /// </summary>
        private static async Task EnsureOptosAdvanceConnectorStartedAsync(string source)
        {
            if (App.aOptosAdvanceConnectorEnabled && OptosAdvanceConnectorSettings.HasSavedFolder)
            {
                await OptosAdvanceConnectorService.Instance.EnsureStartedAsync(CancellationToken.None, source);
            }
        }

        /// <summary>
        /// Describes the processing order that `App.aProcessNewestFirst` selects. Catch-up text
        /// uses it to say which end of the history is done first.
        /// </summary>
        private static string HistoryOrderWords()
        {
            if (App.aProcessNewestFirst)
            {
                return "patient by patient, most recently seen first (Options > Process newest first)";
            }
            return "patient by patient, oldest first (Options > Process newest first is off)";
        }

        /// <summary>
        /// Adds the history indicator line after `text`, separated by one space. For example,
        /// "Copied 3." with line "History on." gives "Copied 3. History on.". A null or empty
        /// `text` returns the line alone, and an empty line returns `text` unchanged, even if that
        /// is null.
        /// </summary>
        internal static string WithHistoryLine(string text)
        {
            string line = HistoryIndicator.Line();
            if (string.IsNullOrEmpty(line))
            {
                return text;
            }
            if (!string.IsNullOrEmpty(text))
            {
                return text + " " + line;
            }
            return line;
        }

        /// <summary>
        /// Prepends the disk-pause sentence, which is the opposite order to `WithHistoryLine`, so
        /// the pause is read first. A null sentence means no pause, and `text` comes back as it
        /// was.
        /// </summary>
        private static string WithDiskPause(string text)
        {
            string pause = DiskSpaceGuard.HistoryPausedSentence;
            if (pause == null)
            {
                return text;
            }
            if (!string.IsNullOrEmpty(text))
            {
                return pause + " " + text;
            }
            return pause;
        }

        /// <summary>
        /// Builds the catch-up status line. Checked photos not covered by the three named counts
        /// are shown as "checked before this update". For example, Checked 25, Copied 10, AlreadyIn
        /// 5 and NotOnThisPc 3 give 25 − 18 = 7 such photos. `Math.Max` keeps that figure at 0 or
        /// above, and 0 hides the phrase.
        /// </summary>
        private static string DescribeOptosAdvanceCatchUp(OptosAdvanceCatchUpProgress progress)
        {
            string n0(long v)
            {
                return v.ToString("N0", CultureInfo.CurrentCulture);
            }

            long accounted = progress.Copied + progress.AlreadyIn + progress.NotOnThisPc;
            long earlierChecked = Math.Max(0L, progress.Checked - accounted);
            string breakdown = n0(progress.Copied) + " copied \u00B7 "
                + n0(progress.AlreadyIn) + " already in DradeZa \u00B7 "
                + n0(progress.NotOnThisPc) + " " + OptosAdvanceConnectorService.Instance.MissingWords
                + (earlierChecked > 0L ? " \u00B7 " + n0(earlierChecked) + " checked before this update (not broken down)" : string.Empty);

            // `Done` is tested before `Total`, so a finished run reports as done even when its
            // total is zero.
            if (progress.Done)
            {
                return "Catch-up: done \u00B7 " + n0(progress.Total) + " photos checked \u00B7 " + breakdown + ".";
            }

            if (progress.Total <= 0)
            {
                return "Catch-up: nothing on record in the chosen range.";
            }

            string timeLeft;
            TimeSpan? remaining = progress.Remaining;
            // Time left has four forms. Null shows "working out". Under one minute shows "under a
            // minute". Under an hour rounds minutes up, so 2.2 min shows as "about 3 min". Longer
            // times cut the hours down and add the minutes part, so 90 min shows as "about 1 h 30
            // min".
            if (!remaining.HasValue)
            {
                timeLeft = "working out the time left";
            }
            else if (remaining.Value.TotalMinutes < 1d)
            {
                timeLeft = "under a minute left";
            }
            else if (remaining.Value.TotalHours < 1d)
            {
                timeLeft = "about " + ((int)Math.Ceiling(remaining.Value.TotalMinutes)).ToString(CultureInfo.CurrentCulture) + " min left";
            }
            else
            {
                timeLeft = "about " + ((int)remaining.Value.TotalHours).ToString(CultureInfo.CurrentCulture) + " h "
                    + remaining.Value.Minutes.ToString(CultureInfo.CurrentCulture) + " min left";
            }

            return "Catch-up, " + HistoryOrderWords() + ": " + n0(progress.Checked) + " of " + n0(progress.Total)
                + " photos checked (" + ((int)Math.Floor(progress.Fraction * 100d)).ToString(CultureInfo.CurrentCulture) + "%) \u00B7 "
                + breakdown + " \u00B7 " + timeLeft + ".";
        }

        /// <summary>
        /// Turns the service's health state into user text, ignoring case and surrounding spaces.
        /// For example, " Watching " gives the watching message. The store path appears only in the
        /// unreachable-share and folder-too-high messages, and a blank path becomes a generic
        /// folder name. Null or any unknown state gives "hasn't started".
        /// </summary>
        private static string BuildOptosAdvanceHealthMessage(string healthState, string storePath)
        {
            string pathText = string.IsNullOrWhiteSpace(storePath) ? "the OptosAdvance folder" : storePath;
            switch ((healthState ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "watching":
                    return "Watching the OptosAdvance folder.";
                case "path missing":
                    return "OptosAdvance folder not found. Choose OptosAdvance folder.";
                case "access denied":
                    return "No permission to read the OptosAdvance folder. Choose OptosAdvance folder.";
                case "copy failed":
                    return "DradeZa couldn't copy from the OptosAdvance folder. Send support log.";
                case "share unreachable":
                    return "DradeZa can't open " + pathText
                        + ": the OptosAdvance PC is off, or this PC has no saved sign-in for its share. Check that PC is on, then in a normal PowerShell window on this PC paste the cmdkey /add lines from the green box of Enable-OptosAdvanceAccess.ps1 (run on the OptosAdvance PC), and open the share in File Explorer once with no password prompt.";
                case "folder above store":
                    return "The chosen OptosAdvance folder (" + pathText
                        + ") is above the photos, so nothing can be listed from it. Choose OptosAdvance folder and pick the Database folder itself: usually C:\\OptosAdv\\Monaco\\Database, or \\\\HOST\\OptosAdvance as Enable-OptosAdvanceAccess.ps1 shares it.";
                case "starting":
                    return "Starting OptosAdvance folder watching.";
                case "disabled":
                    return "OptosAdvance watching is off.";
                default:
                    return "OptosAdvance watching hasn't started.";
            }
        }
    }
}
