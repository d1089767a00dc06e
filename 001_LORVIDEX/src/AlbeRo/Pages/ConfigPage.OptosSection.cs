// The Optos visits table of the settings page (OptosAdvance's index or the Optos camera PC's
// database, chosen by mOptosVisitSource). The table itself is LoadOptosAdvancePageAsync
// (peak/AlbeRo/ConfigPage.xaml.cs) over the connectors' BrowseVisitsAsync. The handlers the view
// names and the members the other pieces call, that AlbeRo/ConfigPage.2.xaml.cs (another version of
// this table, out of the build: see the exclude note) held, are carried here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.OptosAdvance;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region Optos visits table

        /// <summary>How long a database look that answered stands before it is taken again.</summary>
        private static readonly TimeSpan OptosAdvanceLookEvery = TimeSpan.FromMinutes(5);

        /// <summary>How soon a database look that did not answer is taken again.</summary>
        private static readonly TimeSpan OptosAdvanceLookFailedEvery = TimeSpan.FromSeconds(30);

        /// <summary>The last look at OptosAdvance's database, and the settings it was taken with. The photo
        /// folder it names is what "Use this folder" takes.</summary>
        private OptosAdvanceConnectorService.DatabaseLook mOptosAdvanceLook
        {
            get { return mOptosAdvanceLookValue; }
            set
            {
                mOptosAdvanceLookValue = value;
                OptosAdvanceConnectorSource.NoteLook(value != null && value.Answered ? value.StoreFolder : null);
            }
        }
        private OptosAdvanceConnectorService.DatabaseLook mOptosAdvanceLookValue;
        private string mOptosAdvanceLookSettingsWere;

        /// <summary>How long the card waits for a database look (and the chosen folder) before it is drawn without them.</summary>
        private static readonly TimeSpan OptosAdvanceLookWaitBeforePick = TimeSpan.FromSeconds(3);

        /// <summary>How long the look for the newest photos in the chosen folder may take before it counts as no answer.</summary>
        private static readonly TimeSpan OptosAdvanceFolderCheckLimit = TimeSpan.FromSeconds(10);

        /// <summary>Whether the chosen folder lacks the newest photos the database names, and the newest one checked.</summary>
        private bool mOptosAdvanceFolderLacksNewest;
        private string mOptosAdvanceFolderCheckNewest;

        /// <summary>The source the table's rows were last loaded from; null before the first load.</summary>
        private OptosVisitSource? mOptosVisitSourceLoaded;

        private async void OptosAdvanceSearch_Click(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(0);
        }

        private async void OptosAdvanceRefreshList_Click(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex);
        }

        private async void OptosAdvancePrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (mOptosAdvancePageIndex > 0)
                await RunOptosAdvanceListAsync(mOptosAdvancePageIndex - 1);
        }

        private async void OptosAdvanceNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (mOptosAdvanceHasNextPage)
                await RunOptosAdvanceListAsync(mOptosAdvancePageIndex + 1);
        }

        /// <summary>Loads one page of Optos visits from the source chosen now.</summary>
        private Task RunOptosAdvanceListAsync(int pageIndex)
        {
            return LoadOptosAdvancePageAsync(pageIndex);
        }

        /// <summary>One page of visits from OptosAdvance's index or from the Optos camera PC's database.</summary>
        private static Task<OptosAdvanceBrowseResult> BrowseOptosVisitsAsync(OptosAdvanceBrowseQuery query, OptosVisitSource source)
        {
            return source == OptosVisitSource.Vantage
                ? OptosLocalConnectorService.Instance.BrowseVisitsAsync(query)
                : OptosAdvanceConnectorService.Instance.BrowseVisitsAsync(query);
        }

        /// <summary>
        /// Re-reads whether the table may show (the chosen source's database has been read), then fills or
        /// reloads it, or clears rows that no longer have a source.
        /// </summary>
        private async Task RefreshOptosAdvanceTableGateAsync()
        {
            if (!this.IsLoaded || !mOptosAdvanceTableWired || mOptosAdvanceBrowseInFlight || mOptosAdvanceImportInFlight)
                return;
            if (!OptosAdvanceTableReady && mOptosAdvanceListLoadedOnce)
            {
                mOptosAdvanceVisits.Clear();
                txtOptosAdvancePage.Text = string.Empty;
                mOptosAdvanceListLoadedOnce = false;
            }
            await SyncOptosVisitSourceAsync();
        }

        private static string OptosVisitScopeWords(OptosAdvanceBrowseWindow window)
        {
            switch (window)
            {
                case OptosAdvanceBrowseWindow.Last7Days:
                    return "in the last 7 days";
                case OptosAdvanceBrowseWindow.Last30Days:
                    return "in the last 30 days";
                case OptosAdvanceBrowseWindow.All:
                    return "on record";
                default:
                    return "today";
            }
        }

        private void UpdateOptosAdvanceListStatus(bool checking)
        {
            int inDradeZa = mOptosAdvanceVisits.Count(r => r.Row != null && r.Row.InDradeZaAnySource);
            int toImport = mOptosAdvanceVisits.Count(r => r.CanImport && r.Row != null && !r.Row.InDradeZaAnySource);
            txtOptosAdvanceBrowseStatus.Text = mOptosAdvanceLastScope + " This page: " + inDradeZa.ToString(CultureInfo.CurrentCulture) +
                " in DradeZa, " + toImport.ToString(CultureInfo.CurrentCulture) + " to import" + (checking ? " (checking…)." : ".");
        }

        /// <summary>Checks each row against DradeZa and updates the cells as they arrive.</summary>
        private async Task RunOptosAdvanceCloudCheckAsync(IReadOnlyList<OptosAdvanceVisitBrowseRow> rows, int generation)
        {
            // A Vantage visit's patient ID is the Optos software's own code, not the clinic's MRN.
            bool patientIdIsClinicMrn = mOptosVisitSourceLoaded != OptosVisitSource.Vantage;
            var progress = new Progress<OptosAdvanceVisitBrowseRow>(row =>
            {
                if (generation != mOptosAdvancePageGeneration)
                    return; // superseded by a newer search or paging
                var vm = mOptosAdvanceVisits.FirstOrDefault(r => ReferenceEquals(r.Row, row));
                if (vm != null)
                    ApplyOptosAdvanceCloud(vm);
            });
            try
            {
                await OptosAdvanceConnectorService.Instance.FillCloudPresenceAsync(rows, progress, patientIdIsClinicMrn);
                if (generation != mOptosAdvancePageGeneration)
                    return;
                foreach (var vm in mOptosAdvanceVisits)
                    ApplyOptosAdvanceCloud(vm);
                UpdateOptosAdvanceListStatus(checking: false);
                UpdateOptosAdvanceSelectionControls();
            }
            catch (Exception ex)
            {
                if (generation != mOptosAdvancePageGeneration)
                    return;
                // Keep the states that did arrive; say why the rest could not be checked.
                txtOptosAdvanceBrowseStatus.Text = $"Loaded {mOptosAdvanceVisits.Count:N0} visits, but the DradeZa check did not finish: {ex.Message} " +
                    "Use Refresh list to try again.";
                Log("[OptosAdvance browse] Background cloud-check exception:");
                Log(ex);
            }
        }

        private static void ApplyOptosAdvanceCloud(OptosAdvanceVisitVm vm)
        {
            var row = vm.Row;
            ApplyOptosAdvanceStatus(vm, row.Status, OptosAdvanceBrowse.StatusText(row));
            if (row.InDradeZaAnySource)
                vm.IsSelected = false;
            vm.RefreshCloud();
        }

        private static OptosAdvanceVisitVm BuildOptosAdvanceRow(OptosAdvanceVisitBrowseRow row)
        {
            var visit = row.Visit;
            bool fromVantage = string.Equals(visit.OriginName, "VANTAGE", StringComparison.Ordinal);
            string sourceDb = fromVantage ? "the Optos database" : "OptosAdvance's database";
            var vm = new OptosAdvanceVisitVm
            {
                Row = row,
                StudyDbId = visit.StudyDbId,
                VisitKey = visit.StudyInstanceUid,
                Visit = visit.VisitLocal?.ToString("g", CultureInfo.CurrentCulture) ?? "(no time)",
                VisitTooltip = visit.VisitLocal == null
                    ? $"{(fromVantage ? "Optos" : "OptosAdvance")} recorded no time for this visit"
                    : $"{visit.VisitLocal.Value:F} (capture time from {sourceDb})",
                Patient = string.IsNullOrWhiteSpace(visit.DisplayName) ? "(no name)" : visit.DisplayName,
                PatientId = string.IsNullOrWhiteSpace(visit.PatientId) ? "—" : visit.PatientId,
                Dob = visit.DateOfBirth?.ToString("d", CultureInfo.CurrentCulture) ?? "—",
                Photos = visit.PhotoCount > 0 ? visit.PhotoCount.ToString(CultureInfo.CurrentCulture) : "—",
                Tooltip = fromVantage
                    ? $"Optos session, {visit.PhotoCount.ToString(CultureInfo.CurrentCulture)} photo(s) on the camera PC; the patient ID is Optos's own code"
                    : $"{visit.StudyInstanceUid}{(visit.IsMigratedExport ? "  (converted by OptosAdvance from the old Optos software)" : string.Empty)}",
                CanImport = row.CanImport
            };
            ApplyOptosAdvanceStatus(vm, row.Status, OptosAdvanceBrowse.StatusText(row));
            return vm;
        }

        private static void ApplyOptosAdvanceStatus(OptosAdvanceVisitVm vm, OptosAdvanceVisitStatus status, string text)
        {
            vm.StatusText = text;
            Color color;
            switch (status)
            {
                case OptosAdvanceVisitStatus.Imported:
                    color = Color.FromArgb(255, 0x9f, 0xd4, 0x9f);
                    break;
                case OptosAdvanceVisitStatus.Failed:
                    color = Color.FromArgb(255, 0xe8, 0xa0, 0x9a);
                    break;
                case OptosAdvanceVisitStatus.Partial:
                    color = Color.FromArgb(255, 0xf0, 0xd0, 0x80);
                    break;
                default:
                    color = Color.FromArgb(255, 0xa0, 0xa0, 0xa0);
                    break;
            }
            vm.StatusBrush = new SolidColorBrush(color);
            vm.Status = status;
        }

        private async void OptosAdvanceOpenPatient_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as OptosAdvanceVisitVm;
            if (row != null && row.Row != null && row.Row.CloudPatientId != null)
                await OpenOptosAdvanceCloudLinkAsync(row.Row.CloudPatientId.Value, null);
        }

        private async void OptosAdvanceOpenImage_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.DataContext as OptosAdvanceVisitVm;
            if (row != null && row.Row != null && row.Row.CloudPatientId != null)
                await OpenOptosAdvanceCloudLinkAsync(row.Row.CloudPatientId.Value, row.Row.CloudImageId);
        }

        private async Task OpenOptosAdvanceCloudLinkAsync(Guid patientId, Guid? imgId)
        {
            if (mOptosAdvanceImportInFlight || mOptosAdvanceBrowseInFlight)
                await ShowMessage("Please wait", "Let the current refresh or import finish first.", this);
            else
                await OpenPatientInDradeZaFromOptosVisitAsync(patientId, imgId);
        }

        private void OptosAdvanceItem_Checked(object sender, RoutedEventArgs e) => UpdateOptosAdvanceSelectionControls();

        private void OptosAdvanceItem_Unchecked(object sender, RoutedEventArgs e) => UpdateOptosAdvanceSelectionControls();

        private void OptosAdvanceSelectAllShown_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in mOptosAdvanceVisits.Where(r => r.CanImport))
                row.IsSelected = true;
            UpdateOptosAdvanceSelectionControls();
        }

        private void OptosAdvanceClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in mOptosAdvanceVisits)
                row.IsSelected = false;
            UpdateOptosAdvanceSelectionControls();
        }

        private List<OptosAdvanceVisitVm> OptosAdvanceSelectedRows()
        {
            return mOptosAdvanceVisits.Where(row => row.IsSelected && row.CanImport).ToList();
        }

        private void UpdateOptosAdvanceSelectionControls()
        {
            if (btnOptosAdvanceImportSelected == null)
                return;
            int selected = OptosAdvanceSelectedRows().Count;
            int shown = mOptosAdvanceVisits.Count(row => row.CanImport);
            btnOptosAdvanceImportSelected.Content = $"Import selected ({selected.ToString(CultureInfo.CurrentCulture)})";
            btnOptosAdvanceImportSelected.IsEnabled = selected > 0 && !mOptosAdvanceImportInFlight && !mOptosAdvanceBrowseInFlight && OptosAdvanceTableReady;
            btnOptosAdvanceSelectAllShown.IsEnabled = shown > 0 && !mOptosAdvanceImportInFlight;
            btnOptosAdvanceClearSelection.IsEnabled = selected > 0 && !mOptosAdvanceImportInFlight;
        }

        private async void OptosAdvanceImportSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = OptosAdvanceSelectedRows();
            if (selected.Count == 0)
            {
                await ShowMessage("Nothing selected", "Tick one or more Optos visits first (only visits not already in DradeZa).", this);
                return;
            }
            await ImportOptosAdvanceRowsAsync(selected);
        }

        private async void OptosAdvanceImportRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
                return;
            var vm = button.DataContext as OptosAdvanceVisitVm;
            if (vm == null && button.Tag != null)
            {
                string key = button.Tag.ToString();
                vm = mOptosAdvanceVisits.FirstOrDefault(
                    row => string.Equals(row.VisitKey, key, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(row.StudyDbId.ToString(CultureInfo.InvariantCulture), key, StringComparison.OrdinalIgnoreCase));
            }
            if (vm != null)
                await ImportOptosAdvanceRowsAsync(new List<OptosAdvanceVisitVm> { vm });
        }

        /// <summary>Imports the chosen visits (ImportOptosAdvanceVisitsAsync asks first about visits already in
        /// DradeZa and reloads the page after).</summary>
        private async Task ImportOptosAdvanceRowsAsync(List<OptosAdvanceVisitVm> selected)
        {
            if (!OptosAdvanceTableReady)
            {
                await ShowMessage("Optos database not ready", "The table fills once the Optos database has been read (see the line above).", this);
                return;
            }
            await ImportOptosAdvanceVisitsAsync(selected);
        }

        /// <summary>Shows one import outcome on its visit's row and moves the count on.</summary>
        private void ShowOptosAdvanceImportProgress(OptosAdvanceImportOutcome outcome, Dictionary<int, OptosAdvanceVisitVm> byStudy,
            Dictionary<string, OptosAdvanceVisitVm> byKey, int total, ref int done)
        {
            done++;
            txtOptosAdvanceImportStatus.Text = "Importing " + done.ToString(CultureInfo.CurrentCulture) + " of "
                + total.ToString(CultureInfo.CurrentCulture) + "…";
            if (outcome == null)
                return;
            OptosAdvanceVisitVm row;
            if (!(outcome.VisitKey != null && byKey.TryGetValue(outcome.VisitKey, out row)) && !byStudy.TryGetValue(outcome.StudyDbId, out row))
                return;
            OptosAdvanceVisitStatus status;
            switch (outcome.Result)
            {
                case OptosAdvanceImportResult.Imported:
                case OptosAdvanceImportResult.AlreadyImported:
                    status = OptosAdvanceVisitStatus.Imported;
                    break;
                case OptosAdvanceImportResult.Failed:
                    status = OptosAdvanceVisitStatus.Failed;
                    break;
                default:
                    status = OptosAdvanceVisitStatus.Skipped;
                    break;
            }
            row.IsSelected = status != OptosAdvanceVisitStatus.Imported && row.IsSelected;
            ApplyOptosAdvanceStatus(row, status, string.IsNullOrEmpty(outcome.Detail) ? outcome.Result.ToString() : outcome.Detail);
        }

        /// <summary>Imports the chosen visits through the connector the table was read from, off the UI thread.</summary>
        private Task<OptosAdvanceImportSummary> RunOptosAdvanceImportAsync(List<OptosAdvanceVisitVm> selected, bool reimport, bool vantageImport,
            IProgress<OptosAdvanceImportOutcome> progress)
        {
            if (vantageImport)
            {
                List<string> keys = selected.Select(row => row.VisitKey).Where(key => key != null).ToList();
                return Task.Run(() => OptosLocalConnectorService.Instance.ImportVisitsAsync(keys, reimport, progress));
            }
            List<int> studies = selected.Select(row => row.StudyDbId).Distinct().ToList();
            return OptosAdvanceConnectorService.Instance.ImportVisitsAsync(studies, reimport, progress);
        }

        #endregion
        #region Optos cards

        /// <summary>A note of the Optos cards for the support log: where it came from, what, and the value.</summary>
        private static void note(string area, string label, string value)
        {
            Log((string.IsNullOrEmpty(area) ? string.Empty : "[" + area + "] ") + label + " " + (value ?? string.Empty));
        }

        /// <summary>The Optos section is shown: its switches and choices are read from the settings and its health timer runs
        /// (OptosLocalConfigSection_Unloaded stops it).</summary>
        private void OptosLocalConfigSection_Loaded(object sender, RoutedEventArgs e)
        {
            HydrateOptosLocalConnectorAsync();
        }

        /// <summary>After a connector is switched, shows the history state at once instead of at the indicator's next tick.</summary>
        private void SyncHistoryIndicatorIfVisible()
        {
            if (!this.IsLoaded || !IsAppWindowVisible())
                return;
            try
            {
                StatusMark.Show(HistoryIndicator.CurrentView());
            }
            catch (Exception ex)
            {
                App.LogTelemetry("History indicator sync failed", ex, null, null);
            }
        }

        /// <summary>Gives the SQL Server box the servers already known when it has no list yet.</summary>
        private void PrefillOptosAdvanceServersIfEmpty()
        {
            if (cmbOptosAdvanceIndexServer != null && cmbOptosAdvanceIndexServer.ItemsSource == null)
                cmbOptosAdvanceIndexServer.ItemsSource = mOptosAdvanceServers;
        }

        /// <summary>Shows the fix-script panel while the last look found the sign-in may not read the database.</summary>
        private void ApplyOptosAdvanceIndexMatchUi()
        {
            if (panelOptosAdvanceFixScript == null)
                return;
            OptosAdvanceConnectorService.DatabaseLook look = CurrentOptosAdvanceLook();
            bool noPermission = look != null && !look.Answered && look.Issue == OptosAdvanceIndexIssue.NoReadPermission;
            panelOptosAdvanceFixScript.Visibility = noPermission ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Saves the index grant script in Downloads for the server's administrator; null when there is none.</summary>
        private static async Task<Windows.Storage.StorageFile> SaveOptosAdvanceIndexHelpScript(string script)
        {
            if (string.IsNullOrEmpty(script))
                return null;
            Windows.Storage.StorageFile file = await Windows.Storage.DownloadsFolder.CreateFileAsync(
                "fix-optosadvance-index-access.sql", Windows.Storage.CreationCollisionOption.GenerateUniqueName);
            await Windows.Storage.FileIO.WriteTextAsync(file, script);
            return file;
        }

        #endregion
    }
}
