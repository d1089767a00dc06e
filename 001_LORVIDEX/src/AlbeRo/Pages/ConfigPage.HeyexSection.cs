// The HEYEX section of the settings page. IAUWinRT/ConfigPage.xaml.cs is another version of this section
// (out of the build: see the exclude note); the members of it that stand as they are in this version are
// carried below unchanged but for the enum names of this version, and the rest are written here against
// this version's connector (HeyexConnectorService), folder grants (ConfigService) and list (RunHeyexListAsync).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Heidelberg;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>How long the card reuses the looked-up HEYEX and export folders before asking the grants again.</summary>
        private static readonly TimeSpan HeyexFolderCacheTtl = TimeSpan.FromSeconds(30);

        /// <summary>The last folder test's sentence and when it ran, shown again when the page opens.</summary>
        private const string HeyexLastProbeSetting = "heyex-last-probe";
        private const string HeyexLastProbeUtcSetting = "heyex-last-probe-utc";

        private StorageFolder mHeyexRootCache;
        private StorageFolder mHeyexExportCache;
        private string mHeyexRootLookupHealth;

        /// <summary>The section is shown again: the card is refreshed and its timer runs.</summary>
        private async void HeyexConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            mHeyexHealthTimer?.Start();
            await RefreshHeyexUiAsync();
        }

        /// <summary>The card's switch: the same as the connectors list's HEYEX switch.</summary>
        private void HeyexConnectorToggle_Toggled(object sender, RoutedEventArgs e)
        {
            chkHeyexEnabled_Toggled(sender, e);
        }

        /// <summary>Starts the HEYEX connector when it is switched on and DradeZa is signed in (it waits for sign-in by itself), else stops it.</summary>
        private static async Task EnsureHeyexConnectorStartedAsync(string source)
        {
            if (!App.aHeyexConnectorEnabled)
            {
                await ClientRuntimeCoordinator.StopHeyexConnectorAsync(source + " disabled");
                return;
            }
            HeyexConnectorService.Instance.Start();
            App.LogTelemetry("HEYEX connector requested from settings", null,
                new Dictionary<string, string> { { "source", source ?? string.Empty } }, null);
        }

        private void ChooseHeyexExport_Click(object sender, RoutedEventArgs e)
        {
            btnChooseHeyexExport_Tapped(sender, null);
        }

        private void ClearHeyexExport_Click(object sender, RoutedEventArgs e)
        {
            btnHeyexClearExport_Click(sender, e);
        }

        /// <summary>Tests the chosen HEYEX folder through the connector (root, index read, counts) and shows and remembers the answer.</summary>
        private async Task RunHeyexProbeAsync()
        {
            if (mHeyexProbeInFlight)
            {
                return;
            }
            mHeyexProbeInFlight = true;
            try
            {
                HeyexProbeResult probe = await InUiSection("ConfigPage.Heyex.Probe", () => Task.Run(() => HeyexConnectorService.Instance.ProbeAsync()));
                if (probe.Ok)
                {
                    ShowHeyexTestOk(probe.Sentence, DateTime.UtcNow);
                    RememberHeyexProbe(probe.Sentence);
                }
                else
                {
                    ShowHeyexTestProblem(probe.FailureSentence ?? "The HEYEX folder could not be read. Send support log.");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("HEYEX config test failed: " + ex.Message);
                ShowHeyexTestProblem("Could not test the folder. Send support log.");
            }
            finally
            {
                mHeyexProbeInFlight = false;
            }
            mHeyexFolderCacheUtcTicks = 0L;
            await RefreshHeyexUiAsync();
        }

        /// <summary>The HEYEX card (folders, health, counts) and the connector's state line.</summary>
        private async Task RefreshHeyexUiAsync()
        {
            await RefreshHeyexInfoAsync();
            txtHeyexConnectorState.Text = BuildHeyexHealthMessage(App.aHeyexConnectorEnabled
                ? HeyexConnectorService.Instance.CurrentHealthState
                : "disabled");
            UpdateHeyexBrowseEnabled();
        }

        /// <summary>"New only" filters the list: it is listed again from its first page.</summary>
        private async void HeyexNewOnly_Changed(object sender, RoutedEventArgs e)
        {
            if (mSuppressHeyexSelectionChange)
            {
                return;
            }
            await RunHeyexListAsync(0, false);
        }

        private async void HeyexPrevPage_Click(object sender, RoutedEventArgs e)
        {
            await RunHeyexListAsync(Math.Max(0, mHeyexPageIndex - 1), false);
        }

        private async void HeyexNextPage_Click(object sender, RoutedEventArgs e)
        {
            await RunHeyexListAsync(mHeyexPageIndex + 1, false);
        }

        /// <summary>
        /// The list was shown from the index as it stood; when the background read of HEYEX it started comes back with
        /// a changed index (or the read was asked for), the page on screen is listed again quietly, rows kept in place,
        /// and the read's note joins the status line.
        /// </summary>
        private async void AwaitHeyexBackgroundRefresh(Task<HeyexBrowseRefreshOutcome> refresh, bool asked)
        {
            mHeyexBackgroundRefresh = refresh;
            HeyexBrowseRefreshOutcome outcome = null;
            try
            {
                outcome = await refresh;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("HEYEX background refresh outcome could not be read: " + ex.Message);
            }
            if (ReferenceEquals(mHeyexBackgroundRefresh, refresh))
            {
                mHeyexBackgroundRefresh = null;
            }
            if (outcome == null || (!outcome.Changed && !asked))
            {
                return;
            }
            if (!string.IsNullOrEmpty(outcome.Note))
            {
                mHeyexRefreshedWords = " " + outcome.Note;
            }
            mHeyexBackgroundRefreshLanded = true;
            await RunHeyexListAsync(mHeyexPageIndex, quiet: true, mayRefresh: false);
        }

        /// <summary>Opens the patient in DradeZa (at the scan's picture when known), as the other connectors' tables do.</summary>
        private Task OpenHeyexCloudLinkAsync(Guid patientId, Guid? imgId)
        {
            return OpenCellChekCloudPatientAsync(patientId, imgId, text => txtHeyexBrowseStatus.Text = text);
        }

        /// <summary>
        /// Connects the HEYEX card to a found server's share: the share's account is asked for first when the share
        /// wants one (and askAccount), then the share is taken as the HEYEX folder after the checks a chosen folder
        /// passes, and tested.
        /// </summary>
        private async Task ApplyHeyexCandidateAsync(HeyexServerCandidate candidate, bool askAccount, bool usedFoundList)
        {
            if (candidate == null || mHeyexUseInFlight)
            {
                return;
            }
            mHeyexUseInFlight = true;
            try
            {
                if (askAccount && candidate.State == HeyexShareState.NeedsAccount)
                {
                    string signIn = await AskHeyexShareAccountAsync(candidate.Host);
                    if (signIn != null)
                    {
                        txtHeyexFindStatus.Text = HeyexSignInSentence(signIn, candidate);
                        LogHeyexUse(candidate, "sign-in-" + signIn);
                        return;
                    }
                }
                ConfigService.HeyexRootAdoption adoption = await AdoptHeyexServerCandidate(candidate);
                if (adoption == null || adoption.Folder == null)
                {
                    txtHeyexFindStatus.Text = adoption == null ? string.Empty : adoption.Problem;
                    LogHeyexUse(candidate, adoption != null && adoption.Denied ? "denied" : adoption != null && adoption.NotFound ? "not-found" : "refused");
                    return;
                }
                LogHeyexUse(candidate, usedFoundList ? "used-found" : "used");
                HeyexFolderChosen();
                txtHeyexFindStatus.Text = "Connected to " + candidate.SharePath + ".";
                mHeyexFolderCacheUtcTicks = 0L;
                mHeyexRootSet = true;
                UpdateHeyexBrowseEnabled();
                if (App.aHeyexConnectorEnabled)
                {
                    await EnsureHeyexConnectorStartedAsync("ConfigPage.HeyexServerFound");
                }
                await RunHeyexProbeAsync();
            }
            finally
            {
                mHeyexUseInFlight = false;
            }
        }

        private void ShowRememberedHeyexProbe()
        {
            object value;
            string sentence = mAppSettings.Values.TryGetValue(HeyexLastProbeSetting, out value) && value != null ? value.ToString() : null;
            if (string.IsNullOrWhiteSpace(sentence))
            {
                ShowHeyexTestProblem(null);
                return;
            }

            long ticks = 0;
            bool hasTime = mAppSettings.Values.TryGetValue(HeyexLastProbeUtcSetting, out value) && value != null && long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) && ticks > 0;
            ShowHeyexTestOk(sentence, hasTime ? new DateTime(ticks, DateTimeKind.Utc) : default(DateTime?));
        }

        private void ShowHeyexTestOk(string sentence, DateTime? testedUtc)
        {
            txtHeyexTestResult.Foreground = new SolidColorBrush(Color.FromArgb(255, 159, 212, 159));
            txtHeyexTestResult.Text = "✓ Folder OK";
            ToolTipService.SetToolTip(txtHeyexTestResult, (sentence ?? string.Empty).Trim() + (testedUtc == null ? string.Empty : " Tested " + HeyexFriendlyWhen(testedUtc.Value, DateTime.Now) + "."));
        }

        private void ShowHeyexTestProblem(string sentence)
        {
            txtHeyexTestResult.Foreground = new SolidColorBrush(Color.FromArgb(255, 232, 160, 154));
            txtHeyexTestResult.Text = sentence ?? string.Empty;
            ToolTipService.SetToolTip(txtHeyexTestResult, null);
        }

        private static string HeyexFriendlyWhen(DateTime utc, DateTime nowLocal)
        {
            DateTime localWhen = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
            CultureInfo culture = CultureInfo.CurrentCulture;
            string time = localWhen.ToString("t", culture);
            int days = (int)(nowLocal.Date - localWhen.Date).TotalDays;
            if (days == 0)
            {
                return "today " + time;
            }
            if (days == 1)
            {
                return "yesterday " + time;
            }
            if (localWhen.Year != nowLocal.Year)
            {
                return localWhen.ToString("g", culture);
            }

            string shortDate = culture.DateTimeFormat.ShortDatePattern.Replace("y", string.Empty).Trim('/', '.', '-', ' ');
            string sentence = (shortDate.Length < 3 ? localWhen.ToString("d", culture) : localWhen.ToString(shortDate, culture)) + " " + time;
            return days <= 1 ? sentence : sentence + " (" + days.ToString(CultureInfo.CurrentCulture) + " days ago)";
        }

        private void RememberHeyexProbe(string sentence)
        {
            ((IDictionary<string, object>)mAppSettings.Values)[HeyexLastProbeSetting] = sentence ?? string.Empty;
            ((IDictionary<string, object>)mAppSettings.Values)[HeyexLastProbeUtcSetting] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        private void HeyexConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            StopHeyexHealthTimer();
            CancelHeyexFind();
        }

        private void StopHeyexHealthTimer()
        {
            mHeyexHealthTimer?.Stop();
        }

        private static bool IsAppWindowVisible()
        {
            try
            {
                var window = Window.Current;
                return window == null || window.Visible;
            }
            catch
            {
                return true;
            }
        }

        private void HeyexBackfill_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mHeyexHydrating || cmbHeyexBackfill.SelectedIndex < 0)
            {
                return;
            }

            App.aHeyexBackfillMode = cmbHeyexBackfill.SelectedIndex == 1 ? "all" : "new";
            mAppSettings.Values["heyexbackfillmode"] = App.aHeyexBackfillMode;
        }

        private async void ChooseHeyexRoot_Click(object sender, RoutedEventArgs e)
        {
            await ChooseHeyexRootAsync(true);
        }

        private async void HeyexTestFolder_Click(object sender, RoutedEventArgs e)
        {
            await RunHeyexProbeAsync();
        }

        private void ShowHeyexCounts(AlbeRo.Classes.HeyexCardCounts counts, DateTime nowLocal)
        {
            if (txtHeyexCounts == null)
            {
                return;
            }

            if (counts == null || counts.Walk == null)
            {
                txtHeyexCounts.Visibility = Visibility.Collapsed;
                return;
            }

            // Nothing has been counted yet: never flash a misleading 0.
            bool countStillLoading = counts.IndexedSeries == 0;
            string sentence = countStillLoading
                ? "Counting HEYEX's scans\u2026"
                : LORVIDEX.Core.Heidelberg.HeyexCountsCardLine.Line(counts.Walk, counts.HistoryListed, HeyexConnectorService.ParseBackfillMode(App.aHeyexBackfillMode), DiskSpaceGuard.HistoryPaused);
            string detail = LORVIDEX.Core.Heidelberg.HeyexCountsCardLine.Detail(
                countStillLoading ? null : counts.Walk,
                counts.HistoryListed,
                HeyexFriendlyWhen(counts.CountedUtc, nowLocal));
            if (!string.Equals(txtHeyexCounts.Text, sentence, StringComparison.Ordinal))
            {
                txtHeyexCounts.Text = sentence;
            }
            if (!string.Equals(ToolTipService.GetToolTip(txtHeyexCounts) as string, detail, StringComparison.Ordinal))
            {
                ToolTipService.SetToolTip(txtHeyexCounts, detail);
            }
            txtHeyexCounts.Visibility = Visibility.Visible;
        }

        private static string BuildHeyexHealthMessage(string healthState)
        {
            switch ((healthState ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "watching":
                    return "Watching.";
                case "not configured":
                    return "Choose the HEYEX folder to start (HEYEX 1: the one with data and patients; HEYEX 2: the ImagePool folder).";
                case "wrong folder":
                    return "That is not a HEYEX folder. HEYEX 1: the folder with both data and patients. HEYEX 2: the ImagePool folder (MC1, MC2 … inside).";
                case "store root missing":
                    return "HEYEX folder not found (drive or share offline?). Choose HEYEX folder.";
                case "access denied":
                    return "No permission to read the HEYEX folder. Choose HEYEX folder.";
                case "database unreadable":
                    return "HEYEX's database (data\\hr.mdb) couldn't be read. Send support log.";
                case "copy failed":
                    return "DradeZa couldn't save a converted scan. Send support log.";
                case "share not answering":
                    return "HEYEX's folder is not answering (the share or its disk is slow). "
                           + "DradeZa keeps trying; nothing is lost.";
                case "decode failed":
                    return "A HEYEX scan couldn't be converted (it is skipped; the rest continue). Send support log.";
                case "autosave disabled":
                    return "HEYEX watching needs AutoSave turned on in DradeZa settings.";
                case "starting":
                    return "Starting HEYEX folder watching.";
                case "disabled":
                    return "HEYEX watching is off.";
                case "stopped":
                    return "HEYEX watching is waiting for sign-in.";
                default:
                    return "HEYEX watching is waiting to start.";
            }
        }

        // --- HEYEX scan list (read-only) ---------------------------------------------------

        /// <summary>The four scope buttons, in display order.</summary>
        private IEnumerable<Button> HeyexWindowButtons()
        {
            return new[]
            {
                btnHeyexWindowToday,
                btnHeyexWindow7d,
                btnHeyexWindow30d,
                btnHeyexWindowAll
            };
        }

        private static LORVIDEX.Core.Heidelberg.HeyexBrowseWindow HeyexWindowFromTag(string tag)
        {
            switch ((tag ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "7d":
                    return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last7Days;
                case "30d":
                    return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last30Days;
                case "all":
                    return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.All;
                default:
                    return LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Today;
            }
        }

        private static string HeyexWindowTag(LORVIDEX.Core.Heidelberg.HeyexBrowseWindow window)
        {
            switch (window)
            {
                case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last7Days: return "7d";
                case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last30Days: return "30d";
                case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.All: return "all";
                default: return "today";
            }
        }

        /// <summary>The scope's words as the status line says them.</summary>
        private static string HeyexWindowLabel(LORVIDEX.Core.Heidelberg.HeyexBrowseWindow window)
        {
            switch (window)
            {
                case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last7Days: return "the last 7 days";
                case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.Last30Days: return "the last 30 days";
                case LORVIDEX.Core.Heidelberg.HeyexBrowseWindow.All: return "all scans";
                default: return "today";
            }
        }

        /// <summary>Highlights the chosen scope's button with the accent style.</summary>
        private void ApplyHeyexWindowButtons()
        {
            if (btnHeyexWindowToday == null)
            {
                return;
            }

            string chosen = HeyexWindowTag(mHeyexWindow);
            foreach (Button button in HeyexWindowButtons())
            {
                object style;
                bool active = string.Equals(button.Tag as string, chosen, StringComparison.OrdinalIgnoreCase);
                button.Style = active && Application.Current.Resources.TryGetValue("AccentButtonStyle", out style)
                    ? style as Style
                    : null;
            }
        }

        private void UpdateHeyexBrowseEnabled()
        {
            if (btnHeyexSearch == null)
            {
                return;
            }

            bool folderSet = mHeyexRootSet;
            bool idle = !mHeyexBrowseInFlight && !mHeyexImportInFlight;
            btnHeyexSearch.IsEnabled = folderSet && idle;
            btnHeyexRefreshList.IsEnabled = folderSet && idle;
            txtHeyexSearch.IsEnabled = folderSet;
            chkHeyexNewOnly.IsEnabled = folderSet && idle;
            foreach (Button button in HeyexWindowButtons())
            {
                button.IsEnabled = folderSet && idle;
            }
            if (!folderSet && !mHeyexBrowseInFlight)
            {
                txtHeyexBrowseStatus.Text = "Choose the HEYEX folder first.";
            }
            UpdateHeyexSelectionControls();
        }

        /// <summary>A scope button says which range to show. Tapping the one already showing is a
        /// no-op unless the view went stale; then it is fetched again in place.</summary>
        private async void HeyexWindow_Click(object sender, RoutedEventArgs e)
        {
            var tapped = HeyexWindowFromTag((sender as FrameworkElement)?.Tag as string);
            bool same = tapped == mHeyexWindow;
            mHeyexWindow = tapped;
            ApplyHeyexWindowButtons();

            if (same && !mHeyexStale)
            {
                return;
            }

            // Different scope → start at its first page. Same scope again → keep the page being read.
            await RunHeyexListAsync(same ? mHeyexPageIndex : 0, false);
        }

        private void HeyexSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                RunHeyexListAsync(pageIndex: 0, refreshIndex: false);
            }
        }

        private async void HeyexSearch_Click(object sender, RoutedEventArgs e)
        {
            await RunHeyexListAsync(pageIndex: 0, refreshIndex: false);
        }

        private async void HeyexRefreshList_Click(object sender, RoutedEventArgs e)
        {
            await RunHeyexListAsync(mHeyexPageIndex, refreshIndex: true);
        }


        /// <summary>
        /// Updates the rows for the page on screen in place: a row Heyex did not change is left
        /// untouched, and only the rows this page did not have yet are added. Rows are matched by Heyex's
        /// identity, so the same scan keeps its place however a rebuild reorders the page.
        /// </summary>
        private void ShowHeyexRowsInPlace(IReadOnlyList<LORVIDEX.Core.Heidelberg.HeyexBrowseRow> rows)
        {
            var wantSids = new HashSet<int>();
            foreach (var r in rows)
            {
                wantSids.Add(r.Entry.Sid);
            }

            // A row the list no longer has is removed first, so Move below only ever reorders rows
            // that answer the new listing — in particular, only one row can hold a given identity.
            var keep = new HashSet<int>();
            for (int i = mHeyexRows.Count - 1; i >= 0; i--)
            {
                var held = mHeyexRows[i];
                if (!wantSids.Contains(held.Sid) || !keep.Add(held.Sid))
                {
                    mHeyexRows.RemoveAt(i);
                }
            }

            var byId = new Dictionary<int, ConfigPage.HeyexRowVm>();
            foreach (var held in mHeyexRows)
            {
                byId[held.Sid] = held;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                var fresh = rows[i];

                ConfigPage.HeyexRowVm existing;
                byId.TryGetValue(fresh.Entry.Sid, out existing);

                // A replacement row must not reset a cloud state that the old row already proved.
                if (existing != null && existing.Row != null)
                {
                    CarryHeyexCloud(existing.Row, fresh);
                }

                var vm = BuildHeyexRow(fresh);
                if (fresh.CloudPresence != LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Unknown
                    && fresh.CloudPresence != LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Checking)
                {
                    ApplyHeyexCloud(vm);
                }

                bool alreadyCloud = fresh.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Present;
                vm.IsSelected = existing != null && existing.IsSelected && vm.CanImport && !fresh.AlreadyImported && !alreadyCloud;

                int at = existing == null ? -1 : mHeyexRows.IndexOf(existing);
                if (at < 0)
                {
                    mHeyexRows.Insert(Math.Min(i, mHeyexRows.Count), vm);
                }
                else
                {
                    if (at != i)
                    {
                        mHeyexRows.Move(at, i);
                    }
                    if (existing.SameCells(vm))
                    {
                        // Untouched row: its text and its position stay; only state the cells
                        // do not show is refreshed in place.
                        existing.TakeStateFrom(vm);
                    }
                    else
                    {
                        mHeyexRows[i] = vm;
                    }
                }
            }

            while (mHeyexRows.Count > rows.Count)
            {
                mHeyexRows.RemoveAt(mHeyexRows.Count - 1);
            }
        }

        /// <summary>Carries proven cloud state from one row to its replacement.</summary>
        private static void CarryHeyexCloud(LORVIDEX.Core.Heidelberg.HeyexBrowseRow from, LORVIDEX.Core.Heidelberg.HeyexBrowseRow to)
        {
            if (from.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Unknown
                || from.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Checking)
            {
                return;
            }

            to.CloudPresence = from.CloudPresence;
            to.CloudMatchLocal = from.CloudMatchLocal;
            to.CloudMatchSource = from.CloudMatchSource;
            to.CloudMatchDateOnly = from.CloudMatchDateOnly;
            to.CloudPatientId = from.CloudPatientId;
            to.CloudImageId = from.CloudImageId;
        }

        private void UpdateHeyexListStatus(bool checking)
        {
            int already = mHeyexRows.Count(r => r.Row != null && r.Row.InDradeZaAnySource);
            int toImport = mHeyexRows.Count(r => r.CanImport && r.Row != null && !r.Row.InDradeZaAnySource);
            txtHeyexBrowseStatus.Text = mHeyexLastScope
                + " This page: " + already.ToString(CultureInfo.CurrentCulture)
                + " in DradeZa, " + toImport.ToString(CultureInfo.CurrentCulture) + " to import"
                + (checking ? " (checking the cloud…)." : ".")
                + (mHeyexBackgroundRefresh != null ? " Reading HEYEX again in the background…" : string.Empty);
        }

        /// <summary>
        /// Opens the patient's views page with the scan's image when the cloud says which.
        /// </summary>
        private async void HeyexOpenPatient_Click(object sender, RoutedEventArgs e)
        {
            if (!StorageMgr.CheckIfAuthenticated())
            {
                await AnnounceToUser("Cannot reach the cloud right now — sign in on the DradeZa page.");
                return;
            }

            var button = sender as Button;
            var row = button == null ? null : button.DataContext as ConfigPage.HeyexRowVm;
            Guid? pid = null;
            if (row != null && row.Row != null && row.Row.CloudPatientId != null && row.Row.CloudPatientId.Value != default(Guid))
            {
                pid = row.Row.CloudPatientId;
            }
            Guid? imgId = null;
            if (row != null && row.Row != null && row.Row.CloudImageId != null && row.Row.CloudImageId.Value != default(Guid))
            {
                imgId = row.Row.CloudImageId;
            }
            Guid? pidCap = pid;
            if (pidCap == null || pidCap.Value == default(Guid))
            {
                await AnnounceToUser("This scan is not linked to a cloud patient to open.");
                return;
            }

            await OpenHeyexCloudLinkAsync(pidCap.Value, imgId);
        }

        /// <summary>
        /// Opens the patient's views page on the scan's image.
        /// </summary>
        private async void HeyexOpenImage_Click(object sender, RoutedEventArgs e)
        {
            if (!StorageMgr.CheckIfAuthenticated())
            {
                await AnnounceToUser("Cannot reach the cloud right now — sign in on the DradeZa page.");
                return;
            }

            var button = sender as Button;
            var row = button == null ? null : button.DataContext as ConfigPage.HeyexRowVm;
            if (row == null || row.Row == null || row.Row.CloudPatientId == null || row.Row.CloudPatientId.Value == default(Guid)
                || row.Row.CloudImageId == null || row.Row.CloudImageId.Value == default(Guid))
            {
                await AnnounceToUser("This scan has no image record to open.");
                return;
            }
            await OpenHeyexCloudLinkAsync(row.Row.CloudPatientId.Value, row.Row.CloudImageId.Value);
        }

        private static void ApplyHeyexCloud(ConfigPage.HeyexRowVm vm)
        {
            LORVIDEX.Core.Heidelberg.HeyexBrowseRow row = vm.Row;
            // A cloud answer of "not in the cloud" must not undo the local fact that the same scan was
            // already imported: the status stays, only the text changes. An exact local scan is never unchecked here.
            if (row.CloudPresence == LORVIDEX.Core.Heidelberg.HeyexCloudPresence.Present && !row.AlreadyImported)
            {
                ApplyHeyexStatus(vm, LORVIDEX.Core.Heidelberg.HeyexBrowseStatus.Imported, DescribeHeyexInDradeZa(row));
                vm.IsSelected = false;
            }
            else
            {
                vm.StatusText = DescribeHeyexInDradeZa(row);
            }
            vm.RefreshCloud();
        }
    }
}
