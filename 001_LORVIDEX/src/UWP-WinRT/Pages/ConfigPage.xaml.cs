using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.ViewManagement;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Heidelberg;
using AlbeRo.Classes;
using Auth0.OidcClient;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region HEYEX eye scan link

        /// <summary>
        /// The plain-English sentence under each HEYEX scan row, for a patient who has never heard of "HEYEX" or "layer boundaries".
        /// </summary>
        private static string DescribeHeyexInDradeZa(HeyexBrowseRow row)
        {
            // A hold that is still doing something is the most truthful thing to say about the row.
            HeyexSettleState settle;
            if (!row.AlreadyImported && row.Entry != null && HeyexConnectorService.Instance.TryGetHold(row.Entry.Sid, out settle))
                return HeyexConnectorService.StillWritingSentence;

            if (row.AlreadyImported)
            {
                // Say when the import landed.
                string importedWhen = row.LedgerUtcTicks > 0L ? new DateTime(row.LedgerUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : null;
                return "in DradeZa" + (importedWhen == null ? string.Empty : ", " + importedWhen);
            }

            switch (row.CloudPresence)
            {
                case HeyexCloudPresence.Present:
                    return "in DradeZa, " + (row.CloudMatchLocal.HasValue ? row.CloudMatchLocal.Value.ToString(row.CloudMatchDateOnly ? "d" : "g", System.Globalization.CultureInfo.CurrentCulture) : "date unknown")
                        + (string.IsNullOrWhiteSpace(row.CloudMatchSource) ? " · other source" : " · " + row.CloudMatchSource);

                case HeyexCloudPresence.ExportOnly:
                    return HeyexBrowse.StatusText(row) + " (only a report export is there)";

                case HeyexCloudPresence.Checking:
                    return HeyexBrowse.StatusText(row) + " · checking…";

                case HeyexCloudPresence.NoMrn:
                    return HeyexBrowse.StatusText(row) + " (no HEYEX ID or birth date to check)";

                case HeyexCloudPresence.Unknown:
                    return HeyexBrowse.StatusText(row) + " (patient not in DradeZa)";

                case HeyexCloudPresence.PatientAmbiguous:
                    return HeyexBrowse.StatusText(row) + " (? several patients have this ID)";

                case HeyexCloudPresence.Failed:
                    return HeyexBrowse.StatusText(row) + " (? couldn't check the cloud)";
            }

            return HeyexBrowse.StatusText(row);
        }

        private static HeyexRowVm BuildHeyexRow(HeyexBrowseRow row)
        {
            var entry = row.Entry;
            DateTime? examLocal = entry.ExamUtc.HasValue ? (DateTime?)entry.ExamUtc.Value.ToLocalTime() : null;

            var vm = new HeyexRowVm
            {
                Row = row,
                Sid = entry.Sid,
                Exam = examLocal.HasValue ? examLocal.Value.ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "(no time)",
                ExamTooltip = examLocal.HasValue ? examLocal.Value.ToString("F", System.Globalization.CultureInfo.CurrentCulture) + " (" + entry.ExamTimeSource.ToString() + ")" : "HEYEX recorded no exam time for this scan",
                Patient = HeyexBrowse.PatientText(entry),
                HeyexId = string.IsNullOrWhiteSpace(entry.PatientId) ? "—" : entry.PatientId,
                Dob = string.IsNullOrWhiteSpace(entry.BirthDate) ? "—" : entry.BirthDate,
                Eye = HeyexBrowse.EyeText(entry.Eye),
                Scans = entry.BscanCount > 0 ? entry.BscanCount.ToString(System.Globalization.CultureInfo.CurrentCulture) : "—",
                Device = string.IsNullOrWhiteSpace(entry.DeviceName) ? "—" : entry.DeviceName,
                Tooltip = entry.FolderName + "  scan " + entry.Sid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + (string.IsNullOrWhiteSpace(entry.TypeName) ? string.Empty : "  " + entry.TypeName)
                    + (entry.HasLayers ? "  (layer boundaries present)" : string.Empty)
                    + (entry.HasSdbStamp ? string.Empty : "  (counts from HEYEX's database; exact after import)"),
                CanImport = row.CanImport
            };

            ApplyHeyexStatus(vm, row.Status, HeyexBrowse.StatusText(row));

            HeyexSettleState settle;
            if (!row.AlreadyImported && HeyexConnectorService.Instance.TryGetHold(entry.Sid, out settle))
            {
                // Still writing — shown yellow.
                ApplyHeyexStatus(vm, row.Status == HeyexBrowseStatus.New ? HeyexBrowseStatus.New : HeyexBrowseStatus.NotImported, HeyexConnectorService.StillWritingSentence);
            }

            return vm;
        }

        private static void ApplyHeyexStatus(HeyexRowVm vm, HeyexBrowseStatus status, string text)
        {
            vm.StatusText = text;

            Windows.UI.Color colour;
            switch (status)
            {
                case HeyexBrowseStatus.Imported:
                    colour = Windows.UI.Color.FromArgb(255, 0x9F, 0xD4, 0x9F);
                    break;
                case HeyexBrowseStatus.Failed:
                    colour = Windows.UI.Color.FromArgb(255, 0xE8, 0xA0, 0x9A);
                    break;
                case HeyexBrowseStatus.New:
                case HeyexBrowseStatus.NotImported:
                    colour = Windows.UI.Color.FromArgb(255, 0xF0, 0xD0, 0x80);
                    break;
                default:
                    colour = Windows.UI.Color.FromArgb(255, 0xA0, 0xA0, 0xA0);
                    break;
            }

            vm.StatusBrush = new SolidColorBrush(colour);
            vm.Status = status;
        }

        private void HeyexItem_Checked(object sender, RoutedEventArgs e) => UpdateHeyexSelectionControls();
        private void HeyexItem_Unchecked(object sender, RoutedEventArgs e) => UpdateHeyexSelectionControls();

        private void HeyexSelectAllShown_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in mHeyexRows.Where(r => r.CanImport))
                row.IsSelected = true;
            UpdateHeyexSelectionControls();
        }

        private void HeyexClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in mHeyexRows)
                row.IsSelected = false;
            UpdateHeyexSelectionControls();
        }

        private System.Collections.Generic.List<HeyexRowVm> HeyexSelectedRows()
        {
            return mHeyexRows.Where(row => row.IsSelected && row.CanImport).ToList();
        }

        private void UpdateHeyexSelectionControls()
        {
            if (btnHeyexImportSelected == null)
                return;                       // Before InitializeComponent has returned.

            int selected = HeyexSelectedRows().Count;
            int shown = mHeyexRows.Count(r => r.CanImport);

            btnHeyexImportSelected.Content = "Import selected (" + selected.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")";
            btnHeyexImportSelected.IsEnabled = selected > 0 && !mHeyexImportInFlight && !mHeyexBrowseInFlight && mHeyexRootSet;
            btnHeyexSelectAllShown.IsEnabled = shown > 0 && !mHeyexImportInFlight;
            btnHeyexClearSelection.IsEnabled = selected > 0 && !mHeyexImportInFlight;
        }

        private async void HeyexImportSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = HeyexSelectedRows();
            if (selected.Count == 0)
                return;                       // Defence in depth — the button is already disabled.

            await ImportHeyexSelectedAsync(selected);
        }

        private async void HeyexImportRow_Click(object sender, RoutedEventArgs e)
        {
            var vm = (sender as FrameworkElement)?.DataContext as HeyexRowVm;
            if (vm == null || !vm.CanImport)
                return;

            await ImportHeyexSelectedAsync(new System.Collections.Generic.List<HeyexRowVm>{ vm });
        }

        #endregion

        #region HEYEX server discovery

        /// <summary>Manual "Find servers" button.</summary>
        private async void FindHeyexServer_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            _ = FindHeyexServerAsync(false);
        }

        /// <summary>
        /// Automatic pass, once, after the HEYEX picker first appears for a given root.
        /// Deliberately quiet: it says nothing about whether it found anything until the answer becomes treatment-specific.
        /// </summary>
        private async Task AutoFindHeyexServerAsync()
        {
            if (mHeyexAutoFindAttempted || mHeyexServerFindInFlight)
                return;

            mHeyexAutoFindAttempted = true;
            await FindHeyexServerAsync(automatic: true);
        }

        private void ShowHeyexFound(HeyexServerFindResult result)
        {
            mHeyexFound.Clear();

            int i = 0;
            foreach (var candidate in result.Ranked)
            {
                mHeyexFound.Add(new HeyexFoundVm
                {
                    Candidate = candidate,
                    Description = HeyexServerDiscovery.DescribeCandidate(candidate),
                    UseTooltip = candidate.State == HeyexShareState.Open
                        ? "Connect the HEYEX card to " + candidate.SharePath + " and test it"
                        : "Sign in to " + candidate.SharePath + " with the HEYEX share account (Windows asks once), then connect and test",
                    AutomationId = "ConfigHeyexFoundUse" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                i++;
            }

            listHeyexFound.Visibility = mHeyexFound.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            txtHeyexFindStatus.Text = result.Sentence ?? string.Empty;
        }

        private void CancelHeyexFind()
        {
            var cts = mHeyexFindCancel;
            if (cts == null)
                return;

            mHeyexFindCancelRequested = true;
            // Cancelling on the background pool keeps the interface from waiting while the sweep shuts down.
            Task.Run(() =>
            {
                try
                {
                    cts.Cancel();
                }
                catch
                {
                    // The sweep may finish and dispose its CTS the instant this reads the reference.
                }
            });
        }

        /// <summary>If a list is still on screen while the clinic found the share their own way, that list no longer explains what they have chosen, so it goes.</summary>
        private void HeyexFolderChosen()
        {
            CancelHeyexFind();

            mHeyexFound.Clear();
            if (listHeyexFound != null)
                listHeyexFound.Visibility = Visibility.Collapsed;
        }

        private async void UseHeyexFound_Click(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            var candidate = (element?.DataContext as HeyexFoundVm)?.Candidate ?? element?.DataContext as HeyexServerCandidate;
            if (candidate == null)
                return;

            await UseHeyexCandidateAsync(candidate);
        }

        private async Task UseHeyexCandidateAsync(HeyexServerCandidate candidate)
        {
            await ApplyHeyexCandidateAsync(candidate, true, usedFoundList: true);
        }

        private static string HeyexSignInSentence(string signIn, HeyexServerCandidate candidate)
        {
            switch (signIn)
            {
                case "cancelled":
                    return "Sign-in cancelled. Press Use again to sign in to " + candidate.SharePath + " (user name usually Imagepooluser; the password is in Imagepooluser.txt in the ImagePool folder on the HEYEX server), or press Choose HEYEX folder.";
                case "not-remembered":
                    return "The sign-in was not remembered (the Remember box was unticked), so DradeZa cannot use it later. Press Use again and leave Remember ticked.";
                case "not-saved":
                    return "Windows did not keep the sign-in on this PC. Press Choose HEYEX folder, browse to " + candidate.SharePath + " and sign in there with Remember ticked.";
                default:
                    return "The sign-in dialog did not work (" + signIn + "). Press Choose HEYEX folder, browse to " + candidate.SharePath + " and sign in there.";
            }
        }

        private static void LogHeyexUse(HeyexServerCandidate candidate, string outcome)
        {
            try
            {
                App.LogTelemetry("HeyexServerUse", null, new Dictionary<string, string>
                {
                    { "host", candidate.Host ?? string.Empty },
                    { "state", candidate.State.ToString() },
                    { "source", candidate.Source.ToString() },
                    { "outcome", outcome ?? string.Empty }
                }, null);
            }
            catch
            {
                // The log is a witness, not a dependency — never let it change what the clinic is doing.
            }
        }

        #endregion

        #region Owed-card lines

        private static void ShowOwedLine(Grid panel, TextBlock text, HyperlinkButton link, OwedCardLine line)
        {
            if (panel == null || text == null || link == null)
                return;

            if (line == null || !line.Visible)
            {
                if (panel.Visibility != Visibility.Collapsed)
                    panel.Visibility = Visibility.Collapsed;
                return;
            }

            if (!string.Equals(text.Text, line.Text, StringComparison.Ordinal))
                text.Text = line.Text;

            string linkText = line.LinkText ?? string.Empty;
            if (!string.Equals(link.Content as string, linkText, StringComparison.Ordinal))
                link.Content = linkText;
            link.Visibility = line.LinkText == null ? Visibility.Collapsed : Visibility.Visible;

            if (panel.Visibility != Visibility.Visible)
                panel.Visibility = Visibility.Visible;
        }

        private static void BringSettingIntoView(Control setting)
        {
            if (setting == null)
                return;

            setting.StartBringIntoView();
            setting.Focus(FocusState.Programmatic);
        }

        private void HeyexOwedLink_Click(object sender, RoutedEventArgs e) => BringSettingIntoView(btnChooseHeyexRoot);
        private void OptosLocalOwedLink_Click(object sender, RoutedEventArgs e) => BringSettingIntoView(btnChooseOptosLocalFolder);
        private void OptosAdvanceOwedLink_Click(object sender, RoutedEventArgs e) => BringSettingIntoView(btnChooseOptosAdvanceFolder);

        #endregion

        #region CellChek connector

        private void CellChekConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            using (App.EnterUiSection("ConfigPage.CellChekTab.Hydrate"))
            {
                mCellChekHydrating = true;
                toggleCellChekConnector.IsOn = App.aCellChekConnectorEnabled;
                cmbCellChekBackfillWindow.SelectedIndex = BackfillWindowValueToIndex(App.aCellChekBackfillWindow);
                mCellChekHydrating = false;
            }

            WireCellChekTable();

            if (mCellChekHealthTimer == null)
            {
                mCellChekHealthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                mCellChekHealthTimer.Tick += CellChekHealthTimer_Tick;
            }

            mCellChekHealthTimer.Start();
            _ = RefreshCellChekNowAsync();
        }

        private void CellChekConfigSection_Unloaded(object sender, RoutedEventArgs e)
        {
            StopCellChekHealthTimer();
        }

        private void StopCellChekHealthTimer()
        {
            if (mCellChekHealthTimer != null)
                mCellChekHealthTimer.Stop();
            UnwireCellChekChecks();
        }

        private void CellChekBackfillWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (mCellChekHydrating || cmbCellChekBackfillWindow.SelectedIndex < 0)
                return;

            App.aCellChekBackfillWindow = BackfillWindowIndexToValue(cmbCellChekBackfillWindow.SelectedIndex);
            mAppSettings.Values["cellchekbackfillwindow"] = App.aCellChekBackfillWindow;
        }

        private static SolidColorBrush CellChekGreenBrush =>
            sCellChekGreenBrush ?? (sCellChekGreenBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x9F, 0xD4, 0x9F)));

        private static SolidColorBrush CellChekAmberBrush =>
            sCellChekAmberBrush ?? (sCellChekAmberBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xF0, 0xD0, 0x80)));

        private static SolidColorBrush CellChekRedBrush =>
            sCellChekRedBrush ?? (sCellChekRedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE8, 0xA0, 0x9A)));

        private static SolidColorBrush CellChekGreyBrush =>
            sCellChekGreyBrush ?? (sCellChekGreyBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xA0, 0xA0, 0xA0)));

        private static SolidColorBrush CellChekLightBrush =>
            sCellChekLightBrush ?? (sCellChekLightBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xD0, 0xD0, 0xD0)));

        private void WireCellChekTable()
        {
            if (listCellChekPatients == null)
                return;

            if (mCellChekTableWired)
            {
                mCellChekReloadWanted = mCellChekListLoadedOnce;
                return;
            }

            mCellChekTableWired = true;
            listCellChekPatients.ItemsSource = mCellChekPatients;

            mCellChekFilterHydrating = true;
            foreach (var filter in new[] { CellChekBrowseFilter.Everything, CellChekBrowseFilter.NotSentYet, CellChekBrowseFilter.AlreadySent, CellChekBrowseFilter.WaitingToSend, CellChekBrowseFilter.HeldBack })
            {
                cmbCellChekFilter.Items.Add(new ComboBoxItem
                {
                    Content = CellChekBrowse.FilterLabel(filter),
                    Tag = filter
                });
            }
            cmbCellChekFilter.SelectedIndex = 0;
            mCellChekFilterHydrating = false;

            ApplyCellChekWindowButtons();
            UpdateCellChekBrowseEnabled();
            txtCellChekBrowseStatus.Text = CellChekWaitingSentence();
        }

        #endregion
    }
}
