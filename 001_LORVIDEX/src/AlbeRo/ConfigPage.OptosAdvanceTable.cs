/*
 * Drives two parts of the configuration page: a list of EyeSuite reports, and an Optos visit table
 * with its status card. The EyeSuite side writes the connector's manual-send states onto photo
 * lines and report rows, and merges new report choices into the existing row collection. It polls
 * two version counters so that cheap state updates happen straight away and full reloads are
 * throttled. The Optos side caches one database "look" per connection-settings fingerprint and
 * combines it with live service state into card facts for OptosAdvanceCard.Decide. It also chooses
 * between two connector sources and enables the table's controls from their readiness and the
 * in-flight flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Goes through every photo line of every photo visit in vm and sets each line's ManualSend
        /// to the state found under the photo's key. A line is only touched when
        /// SameEyeSuiteManualSend reports a difference. The method returns true if any line was
        /// touched. finished becomes true when at least one line goes from null or non-Done to
        /// Done.
        /// </summary>
        private static bool ApplyEyeSuitePhotoManualStates(EyeSuitePatientVm vm, IReadOnlyDictionary<string, EyeSuiteManualSend> states, out bool finished)
        {
            bool changed = false;
            finished = false;
            foreach (EyeSuitePhotoVisitVm visit in vm.PhotoVisits)
            {
                foreach (EyeSuitePhotoLineVm photo in visit.Photos)
                {
                    EyeSuiteManualSend state;
                    // When the key is absent, TryGetValue leaves state null, so the assignment
                    // below clears that line's manual-send state.
                    states.TryGetValue(photo.Key, out state);
                    if (!SameEyeSuiteManualSend(photo.Line.ManualSend, state))
                    {
                        if (state != null && state.State == EyeSuiteManualSendState.Done)
                        {
                            // Only a change into Done sets finished. A line that was already Done
                            // and now holds a different Done state is updated but does not set the
                            // flag again.
                            if (photo.Line.ManualSend == null || photo.Line.ManualSend.State != EyeSuiteManualSendState.Done)
                            {
                                finished = true;
                            }
                        }
                        photo.Line.ManualSend = state;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        private void EyeSuiteReportsClose_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the key makes RefreshEyeSuiteReportsPanel return early until the panel is
            // opened again.
            panelEyeSuiteReports.Visibility = Visibility.Collapsed;
            mEyeSuiteReportsKey = null;
            mEyeSuiteReportsPatient = null;
            mEyeSuiteReports.Clear();
        }

        /// <summary>
        /// Updates mEyeSuiteReports in place so that it matches choices in order. Rows whose key is
        /// still wanted keep their object, and with it any field the merge does not set, such as
        /// Refusal. Rows no longer wanted are removed and new choices are inserted.
        /// </summary>
        private void MergeEyeSuiteReports(IReadOnlyList<EyeSuiteReportChoice> choices, IReadOnlyDictionary<string, EyeSuiteManualSend> manual)
        {
            // Row identity is TypeId plus Key, falling back to Label when Key is null. For
            // example, TypeId 7, Key null and Label "Summary" give "7|Summary". Comparison ignores
            // case both here and in the HashSet.
            Func<EyeSuiteReportChoice, string> keyOf = choice => choice.TypeId + "|" + (choice.Key ?? choice.Label);
            HashSet<string> wanted = new HashSet<string>(choices.Select(keyOf), StringComparer.OrdinalIgnoreCase);

            // Walks backwards so that RemoveAt does not shift rows that have not been checked yet.
            for (int i = mEyeSuiteReports.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(keyOf(mEyeSuiteReports[i].Choice)))
                {
                    mEyeSuiteReports.RemoveAt(i);
                }
            }

            // After this pass, position index holds choices[index]. The search starts at index
            // because earlier positions are already settled. If choices contains the same key
            // twice, the second search finds nothing from its index onward, so a new row is
            // inserted for it.
            for (int index = 0; index < choices.Count; index++)
            {
                EyeSuiteReportChoice choice = choices[index];
                EyeSuiteManualSend manualSend = null;
                // Manual state is looked up only by Key, so a choice identified by Label alone
                // gets a null Manual.
                if (choice.Key != null && manual != null)
                {
                    manual.TryGetValue(choice.Key, out manualSend);
                }

                int found = -1;
                for (int i = index; i < mEyeSuiteReports.Count; i++)
                {
                    if (string.Equals(keyOf(mEyeSuiteReports[i].Choice), keyOf(choice), StringComparison.OrdinalIgnoreCase))
                    {
                        found = i;
                        break;
                    }
                }

                if (found < 0)
                {
                    mEyeSuiteReports.Insert(index, new EyeSuiteReportVm { Choice = choice, Manual = manualSend });
                }
                else
                {
                    if (found != index)
                    {
                        // Moving the found row, rather than building a new one, keeps the same row
                        // object at its new position.
                        mEyeSuiteReports.Move(found, index);
                    }
                    EyeSuiteReportVm row = mEyeSuiteReports[index];
                    row.Choice = choice;
                    row.Manual = manualSend;
                    row.Refresh();
                }
            }
        }

        /// <summary>
        /// Runs two independent updates. Manual-send states are reapplied to the rows whenever
        /// ManualSendVersion moves. A full reload happens only when the snapshot version moved and
        /// enough time has passed since the last load.
        /// </summary>
        private void RefreshEyeSuiteReportsPanel(EyeSuiteConnectorService service)
        {
            // Does nothing while no patient is shown or the panel is hidden.
            if (mEyeSuiteReportsKey == null || panelEyeSuiteReports.Visibility != Visibility.Visible)
            {
                return;
            }

            int manualVersion = service.ManualSendVersion;
            if (manualVersion != mEyeSuiteReportsManualVersion)
            {
                mEyeSuiteReportsManualVersion = manualVersion;
                IReadOnlyDictionary<string, EyeSuiteManualSend> states = service.GetManualSendStates();
                foreach (EyeSuiteReportVm row in mEyeSuiteReports)
                {
                    // Rows without a Key always end up with a null Manual.
                    EyeSuiteManualSend state = null;
                    if (row.Key != null)
                    {
                        states.TryGetValue(row.Key, out state);
                    }
                    row.Manual = state;
                    row.Refresh();
                }
            }

            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // No reload is started while a load is already marked as running or while either
            // confirmation is open, so the rows do not change under an open confirmation.
            if (service.SnapshotVersion != mEyeSuiteReportsVersion && !mEyeSuiteReportsLoading && !mEyeSuiteConfirmOpen && !mEyeSuitePauseConfirmOpen)
            {
                // Throttle: if EyeSuiteReportsReloadEvery were 30 seconds and the last load
                // finished 10 seconds ago, nothing happens now; a later call retries once the 30
                // seconds have passed.
                if (nowTicks - mEyeSuiteReportsLoadedUtcTicks >= EyeSuiteReportsReloadEvery.Ticks)
                {
                    // The returned task is not awaited here.
                    LoadEyeSuiteReportsAsync(true);
                }
            }
        }

        private void RefuseEyeSuiteReport(EyeSuiteReportVm row, string text)
        {
            // The refusal text is stored on the row and also shown as the panel's status line.
            row.Refusal = text;
            row.Refresh();
            txtEyeSuiteReportsStatus.Text = text;
        }

        private void EyeSuitePreviewFolderStop_Click(object sender, RoutedEventArgs e)
        {
            // The field is copied to a local first, so the null check and the Cancel call act on
            // the same source. Cancel only requests a stop; the running work finishes its current
            // printout.
            CancellationTokenSource cts = mEyeSuitePreviewFolderCts;
            if (cts != null)
            {
                cts.Cancel();
                ShowEyeSuitePreviewFolderText("Stopping after the current printout…");
            }
        }

        private void ShowEyeSuitePreviewFolderText(string text)
        {
            txtEyeSuitePreviewFolder.Text = text ?? string.Empty;
            // Null or empty text hides the line instead of showing an empty box.
            txtEyeSuitePreviewFolder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void WireOptosAdvanceTable()
        {
            // Runs once. If the list control does not exist yet, the flag stays false so that a
            // later call can still wire it.
            if (mOptosAdvanceTableWired || listOptosAdvanceVisits == null)
            {
                return;
            }

            mOptosAdvanceTableWired = true;
            listOptosAdvanceVisits.ItemsSource = mOptosAdvanceVisits;
            ApplyOptosAdvanceWindowButtons();
            UpdateOptosAdvanceBrowseEnabled();
        }

        private static bool OptosAdvanceSourceReady
        {
            get
            {
                // The lane must equal "index" exactly (ordinal, case-sensitive), and watching must
                // be turned on.
                return App.aOptosAdvanceConnectorEnabled && string.Equals(OptosAdvanceConnectorService.Instance.IndexLane, "index", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Single-flight: callers share a look that is still running, and a new one starts only
        /// when there is none or the previous one has finished.
        /// </summary>
        private Task RefreshOptosAdvanceLookAsync()
        {
            if (mOptosAdvanceLookRun == null || mOptosAdvanceLookRun.IsCompleted)
            {
                mOptosAdvanceLookRun = LookAtOptosAdvanceAsync();
            }
            return mOptosAdvanceLookRun;
        }

        /// <summary>
        /// Fingerprint of target, auth mode and login. A cached look counts only while this string
        /// is unchanged.
        /// </summary>
        private static string OptosAdvanceLookSettings()
        {
            OptosAdvanceIndexConnectionSettings settings = OptosAdvanceIndexConnectionSettings.FromApp();
            return settings.TargetLabel + "|" + settings.AuthMode + "|" + settings.Login;
        }

        private void RefreshOptosAdvanceLookWhenDue()
        {
            // Looks are only refreshed while the Optos local tab is selected. The due time is read
            // through Volatile.Read, and the returned task is discarded.
            if (pivotConfigWorkspace?.SelectedItem == pivotOptosLocal)
            {
                if (CurrentOptosAdvanceLook() == null || DateTimeOffset.UtcNow.UtcDateTime.Ticks >= Volatile.Read(ref mOptosAdvanceLookDueUtcTicks))
                {
                    RefreshOptosAdvanceLookAsync();
                }
            }
        }

        private OptosAdvanceConnectorService.DatabaseLook CurrentOptosAdvanceLook()
        {
            // Returns null once the settings differ from those the look was taken with, so a
            // result for another target or login is never used.
            if (!string.Equals(mOptosAdvanceLookSettingsWere, OptosAdvanceLookSettings(), StringComparison.Ordinal))
            {
                return null;
            }
            return mOptosAdvanceLook;
        }

        private OptosAdvanceCardView BuildOptosAdvanceCardView(string chosenFolder, bool chosenFolderUnavailable)
        {
            OptosAdvanceConnectorService service = OptosAdvanceConnectorService.Instance;
            OptosAdvanceConnectorService.DatabaseLook look = CurrentOptosAdvanceLook();

            OptosAdvanceCardFacts facts = new OptosAdvanceCardFacts
            {
                WatchingOn = App.aOptosAdvanceConnectorEnabled,
                ChosenFolder = chosenFolder,
                ChosenFolderUnavailable = chosenFolderUnavailable,
                CameraCardOn = App.aOptosLocalConnectorEnabled,
                AutoSaveOff = !App.aAutoSave,
                RunHealth = service.CurrentHealthState,
                Looked = look != null,
                LookAnswered = look != null && look.Answered,
                LookIsRemote = look != null && look.IsRemote,
                LookIssue = look != null ? look.Issue : OptosAdvanceIndexIssue.None,
                LookCause = look != null ? look.Cause : null,
                LookPhotos = look != null ? look.Photos : 0L,
                LookNewestLocal = look != null ? look.NewestLocal : null,
                LookStoreFolder = look != null ? look.StoreFolder : null,
                ThisPcNames = mThisPcNames,
                ChosenFolderLacksNewestPhotos = mOptosAdvanceFolderLacksNewest && chosenFolder != null && look != null
                    && string.Equals(mOptosAdvanceFolderCheckKey, OptosAdvanceFolderCheckKey(chosenFolder, look.StoreFolder), StringComparison.OrdinalIgnoreCase),
                RunLane = service.IndexLane,
                RunIssue = service.IndexIssue ?? OptosAdvanceIndexIssue.None,
                RunLine = service.IndexStatusLine,
                RunShareUnreachable = service.IndexShareUnreachable,
                RunPhotos = service.IndexPhotos,
                RunNewestLocal = service.IndexNewestLocal,
                RunHints = service.IndexHints,
                NowLocal = DateTime.Now,
                Culture = CultureInfo.CurrentCulture
            };

            // Only facts are gathered here; OptosAdvanceCard.Decide turns them into the card.
            return OptosAdvanceCard.Decide(facts);
        }

        private static string OptosAdvanceFolderCheckKey(string chosenFolder, string storeFolder)
        {
            // Nulls become empty strings. For example, "D:\Photos" and null give "D:\Photos|".
            return (chosenFolder ?? string.Empty) + "|" + (storeFolder ?? string.Empty);
        }

        private void CheckOptosAdvanceChosenFolderWhenDue(StorageFolder folder)
        {
            OptosAdvanceConnectorService.DatabaseLook look = CurrentOptosAdvanceLook();
            // Checks only a local answered look that has a store folder and at least one newest
            // path. Only one check runs at a time.
            if (folder == null || string.IsNullOrEmpty(folder.Path) || look == null || !look.Answered || look.IsRemote
                || string.IsNullOrEmpty(look.StoreFolder) || look.NewestPaths == null || look.NewestPaths.Count == 0
                || (mOptosAdvanceFolderCheckRun != null && !mOptosAdvanceFolderCheckRun.IsCompleted))
            {
                return;
            }

            string key = OptosAdvanceFolderCheckKey(folder.Path, look.StoreFolder);
            // The first entry of NewestPaths is used as the fingerprint of the newest photo.
            string newest = look.NewestPaths[0];
            // Skips the check when the same folder pair was already checked against the same
            // newest path. A new newest photo therefore triggers a fresh check.
            if (string.Equals(key, mOptosAdvanceFolderCheckKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(newest, mOptosAdvanceFolderCheckNewest, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            mOptosAdvanceFolderCheckRun = OptosAdvanceFolderCheckCoreAsync(folder, key, look.StoreFolder, look.NewestPaths, newest);
        }

        private void RenderOptosAdvanceStatusLine(OptosAdvanceCardView card)
        {
            txtOptosAdvanceIndex.Text = card.StatusLine ?? string.Empty;
            txtOptosAdvanceIndex.Visibility = card.StatusLine == null ? Visibility.Collapsed : Visibility.Visible;
            // Good shows green, Slower shows orange, and every other tone shows light gray.
            txtOptosAdvanceIndex.Foreground = new SolidColorBrush(
                card.StatusTone == OptosAdvanceCardTone.Good ? Colors.LightGreen
                : card.StatusTone == OptosAdvanceCardTone.Slower ? Colors.Orange
                : Colors.LightGray);
            panelOptosAdvanceFixScript.Visibility = card.StatusButton == OptosAdvanceCardButton.GetFixScript ? Visibility.Visible : Visibility.Collapsed;

            // A null label means the card wants no button, so the button is hidden.
            string label = OptosAdvanceCard.ButtonLabel(card.StatusButton);
            btnOptosAdvanceLineAction.Content = label ?? string.Empty;
            btnOptosAdvanceLineAction.Visibility = label == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PutOptosAdvanceFolderOnClipboard(OptosAdvanceCardView card)
        {
            // Does nothing without a folder name.
            if (card == null || string.IsNullOrEmpty(card.FolderToName))
            {
                return;
            }

            try
            {
                DataPackage package = new DataPackage();
                package.SetText(card.FolderToName);
                Clipboard.SetContent(package);
                // The instruction text is set only after the clipboard write succeeds. Any failure
                // is swallowed and leaves the status text unchanged.
                txtOptosAdvanceHealth.Text = card.FolderToName + " is on the clipboard: in the window that opens, press Ctrl+V in the Folder box, then Select Folder.";
            }
            catch
            {
            }
        }

        private void OpenOptosAdvanceSetting(Control box)
        {
            panelOptosAdvanceIndex.Visibility = Visibility.Visible;
            // The panel is shown and laid out first so that the box has a position before it is
            // scrolled into view and focused.
            panelOptosAdvanceIndex.UpdateLayout();
            box.StartBringIntoView();
            box.Focus(FocusState.Programmatic);
        }

        private static bool VantageSourceReady
        {
            get
            {
                OptosLocalConnectorService service = OptosLocalConnectorService.Instance;
                // Requires the connector to be enabled, running and holding a database.
                return App.aOptosLocalConnectorEnabled && service.IsRunning && service.HasDatabase;
            }
        }

        /// <summary>
        /// When both sources are ready, OptosAdvance is used until a choice has been recorded, and
        /// after that the stored choice is used. When only one source is ready, that one is used.
        /// When neither is ready, the stored value is kept. Nothing is assigned here.
        /// </summary>
        private OptosVisitSource ResolveOptosVisitSource()
        {
            bool advanceReady = OptosAdvanceSourceReady;
            bool vantageReady = VantageSourceReady;
            if (advanceReady && vantageReady)
            {
                if (!mOptosVisitSourceChosen)
                {
                    return OptosVisitSource.OptosAdvance;
                }
                return mOptosVisitSource;
            }
            if (vantageReady)
            {
                return OptosVisitSource.Vantage;
            }
            if (advanceReady)
            {
                return OptosVisitSource.OptosAdvance;
            }
            return mOptosVisitSource;
        }

        private bool OptosAdvanceTableReady
        {
            get
            {
                // Any source value other than Vantage is checked as OptosAdvance.
                if (mOptosVisitSource != OptosVisitSource.Vantage)
                {
                    return OptosAdvanceSourceReady;
                }
                return VantageSourceReady;
            }
        }

        private bool OptosVisitSourceIsVantage
        {
            get { return mOptosVisitSource == OptosVisitSource.Vantage; }
        }

        private string OptosVisitSourceWords
        {
            get
            {
                if (!OptosVisitSourceIsVantage)
                {
                    return "OptosAdvance's database";
                }
                return "the Optos database";
            }
        }

        private void ApplyOptosVisitSourceButtons()
        {
            if (panelOptosVisitSource == null)
            {
                return;
            }

            bool bothReady = OptosAdvanceSourceReady && VantageSourceReady;
            // The source switch is shown only when both sources are ready. The accent style marks
            // the current source; if the resource is missing, both buttons get the default style.
            panelOptosVisitSource.Visibility = bothReady ? Visibility.Visible : Visibility.Collapsed;

            object accent;
            bool hasAccent = Application.Current.Resources.TryGetValue("AccentButtonStyle", out accent);
            btnOptosVisitSourceAdvance.Style = hasAccent && !OptosVisitSourceIsVantage ? accent as Style : null;
            btnOptosVisitSourceVantage.Style = hasAccent && OptosVisitSourceIsVantage ? accent as Style : null;
        }

        private long OptosVisitSourceCopiedCount
        {
            get
            {
                // Each source reports its own counter: copies for OptosAdvance, ingested items for
                // Vantage.
                if (!OptosVisitSourceIsVantage)
                {
                    return OptosAdvanceConnectorService.Instance.CopiedCount;
                }
                return OptosLocalConnectorService.Instance.IngestedCount;
            }
        }

        private IEnumerable<Button> OptosAdvanceWindowButtons()
        {
            return new[] { btnOptosAdvanceWindowToday, btnOptosAdvanceWindow7d, btnOptosAdvanceWindow30d, btnOptosAdvanceWindowAll };
        }

        private void ApplyOptosAdvanceWindowButtons()
        {
            if (btnOptosAdvanceWindowToday == null)
            {
                return;
            }

            string tag = OptosAdvanceBrowse.WindowTag(mOptosAdvanceWindow);
            foreach (Button button in OptosAdvanceWindowButtons())
            {
                // The active button is the one whose Tag matches the window's tag, ignoring case.
                // All other buttons are reset to the default style.
                bool isActive = string.Equals(button.Tag as string, tag, StringComparison.OrdinalIgnoreCase);
                object style;
                button.Style = isActive && Application.Current.Resources.TryGetValue("AccentButtonStyle", out style) ? style as Style : null;
            }
        }

        private void UpdateOptosAdvanceBrowseEnabled()
        {
            if (btnOptosAdvanceSearch == null)
            {
                return;
            }

            bool ready = OptosAdvanceTableReady;
            bool idle = !mOptosAdvanceBrowseInFlight && !mOptosAdvanceImportInFlight;
            // Buttons need the source to be ready and no browse or import in flight. The search
            // box needs readiness only, so it stays editable while work runs.
            btnOptosAdvanceSearch.IsEnabled = ready && idle;
            btnOptosAdvanceRefreshList.IsEnabled = ready && idle;
            txtOptosAdvanceSearch.IsEnabled = ready;
            foreach (Button button in OptosAdvanceWindowButtons())
            {
                button.IsEnabled = ready && idle;
            }

            // The hint text is written only when the table cannot fill and no browse is running,
            // so a running browse keeps its own status.
            if (!ready && !mOptosAdvanceBrowseInFlight)
            {
                // The hint depends on whether watching is on for the currently selected source.
                bool watching = OptosVisitSourceIsVantage ? App.aOptosLocalConnectorEnabled : App.aOptosAdvanceConnectorEnabled;
                txtOptosAdvanceBrowseStatus.Text = watching
                    ? "Fills once the Optos database has been read (see the line above)."
                    : "Turn on watching above to fill this table.";
            }

            UpdateOptosAdvanceSelectionControls();
        }

        private void OptosAdvanceSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Handled is set before the list run starts, so Enter is not processed further.
                // The run is started with 0 and is not awaited.
                e.Handled = true;
                RunOptosAdvanceListAsync(0);
            }
        }
    }
}
