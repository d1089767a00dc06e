/*
 * Lets the settings page list and import studies read through OptosAdvanceBrowse and
 * OptosAdvanceImport, and take over device sharing from another PC. The browse buttons call
 * RunOptosAdvanceListAsync with a page index. It loads that page under a timeout and fills
 * mOptosAdvanceVisits with view models, then starts a background DradeZa check that writes its
 * results only if its generation number is still current. Selection handlers feed
 * ImportOptosAdvanceRowsAsync, which confirms, checks photo counts, runs the import and reloads
 * page 0. The in-flight flags for browse and import block each other and drive button states. The
 * sharing half waits for an agent answer, launches the elevated setup, waits for its result and
 * applies it, keeping passwords and pending run ids in local settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.UI;
using IAHardware;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using static LORVIDEX.Core.Constants;
using static LORVIDEX.Core.Logging;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using OptosAdvance = AlbeRo.Classes.OptosAdvance;
using OptosAdvanceImport = LORVIDEX.Core.OptosAdvance.OptosAdvanceImport;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Search always restarts at page index 0, so any paging position from an earlier load is
        /// dropped.
        /// </summary>
        private async void OptosAdvanceSearch_Click(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(0);
        }

        /// <summary>
        /// Reloads the stored page index. This also reruns the DradeZa check for that page and
        /// clears any ticks.
        /// </summary>
        private async void OptosAdvanceRefreshList_Click(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex);
        }

        private async void OptosAdvancePrevPage_Click(object sender, RoutedEventArgs e)
        {
            // On page 0 the click does nothing, so the requested index never goes below zero.
            if (mOptosAdvancePageIndex > 0)
                await RunOptosAdvanceListAsync(mOptosAdvancePageIndex - 1);
        }

        private async void OptosAdvanceNextPage_Click(object sender, RoutedEventArgs e)
        {
            // mOptosAdvanceHasNextPage comes from the last non-empty page result, so Next follows
            // what the loader reported, not a count kept here.
            if (mOptosAdvanceHasNextPage)
                await RunOptosAdvanceListAsync(mOptosAdvancePageIndex + 1);
        }

        /// <summary>Loads one page of OptosAdvance studies. Fast: the OptosAdvance reads only; the DradeZa
        /// check (a read-only open) runs after the table is showing, in RunOptosAdvanceCloudCheckAsync.</summary>
        private async Task RunOptosAdvanceListAsync(int pageIndex)
        {
            // Returns without any status text while the gear menu is unavailable, while another
            // load or an import is running, or while the table is not ready. Two loads never
            // overlap, and a load never runs during an import.
            if (!CanUseGearMenu() || mOptosAdvanceBrowseInFlight || mOptosAdvanceImportInFlight || !OptosAdvanceTableReady)
                return;

            // Each load bumps the shared generation and keeps its own copy. The background check
            // and the catch block compare the two, so only the newest load writes the status.
            // Example: this load takes 5, a later search takes 6, and results that come back
            // tagged 5 are dropped.
            mOptosAdvanceBrowseGeneration++;
            int generation = mOptosAdvanceBrowseGeneration;
            mOptosAdvanceBrowseInFlight = true;
            SetBusy(true);
            btnOptosAdvanceSearch.IsEnabled = false;
            btnOptosAdvanceRefreshList.IsEnabled = false;
            btnOptosAdvancePrevPage.IsEnabled = false;
            btnOptosAdvanceNextPage.IsEnabled = false;
            txtOptosAdvanceBrowseStatus.Text = $"Loading OptosAdvance studies {OptosVisitScopeWords(mOptosAdvanceBrowseWindow)}…";
            // Ticks and rows are cleared before loading. An empty page, a missing session or a
            // failure therefore leaves an empty grid, never rows left from the previous page.
            mOptosAdvanceSelected.Clear();
            mOptosAdvanceVisits.Clear();
            try
            {
                var session = OptosAdvance.CreateSession();
                // A null session means the paths are not set. The early return still passes
                // through finally, which clears the busy state and refreshes the controls.
                if (session == null)
                {
                    txtOptosAdvanceBrowseStatus.Text = "OptosAdvance or DradeZa data or log folder is not set. Check the paths above, then search again.";
                    return;
                }

                // Blank optional folders are passed as null rather than empty text. Holding Shift
                // at click time turns on IncludeMigratedExports for this one request.
                var request = new OptosAdvanceBrowseRequest
                {
                    RecentWindow = mOptosAdvanceBrowseWindow,
                    PageIndex = pageIndex,
                    PageSize = OptosAdvanceBrowse.DefaultPageSize,
                    UldsDirectory = txtOptosUldsDirectory.Text.Trim(),
                    AppDirectory = string.IsNullOrWhiteSpace(txtOptosAppDirectory.Text) ? null : txtOptosAppDirectory.Text.Trim(),
                    ExportDirectory = string.IsNullOrWhiteSpace(txtOptosExportDirectory.Text) ? null : txtOptosExportDirectory.Text.Trim(),
                    IncludeMigratedExports = IsShiftDown()
                };

                // Bound the OptosAdvance reads: on a network share a hung read used to hang this whole page.
                OptosAdvanceBrowsePageResult result = await BlockingIoWithTimeout.RunAsync(
                    Path.Combine(request.UldsDirectory, OPTOS_ADVANCE_USER_DATA_DB), () => OptosAdvanceBrowse.LoadPage(session, request));
                // An empty page keeps the previous page index and next-page flag and starts no
                // DradeZa check. Only the wording of the message changes with the period.
                if (result.Rows.Count == 0)
                {
                    // Only the Today window counts as "in range" here. Every other window gets the
                    // wording about the selected period.
                    bool inRange = mOptosAdvanceBrowseWindow == OptosAdvanceBrowseWindow.Today;
                    txtOptosAdvanceBrowseStatus.Text = (inRange
                        ? "No OptosAdvance studies in this period."
                        : "No OptosAdvance studies found for the selected period.") +
                        " The grid shows each study's sort time by default and the capture time when it was recorded – see Capture time, Show required";
                    return;
                }

                // Page state is stored only after a non-empty result, and it is taken from the
                // result rather than from the requested pageIndex argument.
                mOptosAdvancePageIndex = result.PageIndex;
                mOptosAdvanceHasNextPage = result.HasNextPage;
                mOptosAdvanceTotalCount = result.TotalCount;
                // The fourth argument counts the rows accepted by IsNecessaryOptosAdvanceRecord.
                // The suffix is 1-based, so PageIndex 2 reads "on page 3", and it is empty when
                // the result has neither a start nor an end bound.
                mOptosAdvanceLastScope = OptosAdvanceBrowse.DescribeScope(result.StartLocal, result.EndLocal, result.TotalCount,
                    result.Rows.Count(IsNecessaryOptosAdvanceRecord),
                    (result.StartLocal == null && result.EndLocal == null) ? "" : $"on page {result.PageIndex + 1}");

                // The view models are added in the same order as result.Rows.
                // RunOptosAdvanceCloudCheckAsync pairs statuses with view models by this shared
                // index.
                foreach (var row in result.Rows)
                    mOptosAdvanceVisits.Add(BuildOptosAdvanceRow(row));

                ListOptosAdvanceVisitsAccordingToFilter();
                // checking: true adds "(checking…)" to the status line until the background check
                // rewrites it.
                UpdateOptosAdvanceListStatus(checking: true);

                // Both paging buttons follow the result. For example, PageIndex 0 with HasNextPage
                // true enables Next and disables Prev.
                btnOptosAdvanceNextPage.IsEnabled = result.HasNextPage;
                btnOptosAdvancePrevPage.IsEnabled = result.PageIndex > 0;

                var rowsToCheck = result.Rows;
                // The check is discarded, not awaited, so finally runs and clears the busy state
                // while the check goes on. The check catches its own exceptions and reports them
                // on the status line.
                _ = RunOptosAdvanceCloudCheckAsync(rowsToCheck, generation);
            }
            catch (Exception ex)
            {
                // A failure from a load that is no longer the newest leaves the status line to the
                // newer load.
                if (generation != mOptosAdvanceBrowseGeneration)
                    return;
                // OptosAdvancePermissionHint adds its text after the exception message.
                txtOptosAdvanceBrowseStatus.Text = $"Couldn't search: {ex.Message}" + OptosAdvancePermissionHint(ex);
                Log("[OptosAdvance browse] Search exception:");
                Log(ex);
            }
            finally
            {
                // This runs on every path, including the early returns. The in-flight flag is
                // cleared before the controls are refreshed, so
                // UpdateOptosAdvanceSelectionControls already sees it as false.
                mOptosAdvanceBrowseInFlight = false;
                SetBusy(false);
                ApplyOptosAdvanceListAccessState();
                UpdateOptosAdvanceSelectionControls();
            }
        }

        /// <summary>
        /// Builds the period phrase for the loading message. Today, and any value not listed, falls
        /// to "today".
        /// </summary>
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

        /// <summary>
        /// Counts are taken from the current view models. inDradeZa counts rows that report
        /// InDradeZaAnySource, and toImport counts importable rows that do not. Example: 10 rows, 3
        /// in DradeZa and 5 importable among the other 7 give "This page: 3 in DradeZa, 5 to
        /// import." after mOptosAdvanceLastScope.
        /// </summary>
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
            try
            {
                // The loop runs on the thread pool and checks the rows one after another in order.
                // The status array is as long as rows, so index i always belongs to row i.
                OptosAdvanceCloudStatus[] statuses = await Task.Run(async () =>
                {
                    var result = new OptosAdvanceCloudStatus[rows.Count];
                    // One row timing out (a slow patient join) shows its status as unknown and the rest carry
                    // on instead of the whole status line staying "Checking…" forever.
                    for (int i = 0; i < rows.Count; ++i)
                        result[i] = await BlockingIoWithTimeout.RunAsync(cloud => cloud.CloudStatus(rows[i]), null);
                    return result;
                });
                // This test runs only after every row is done. A stale batch is therefore dropped
                // whole, and no cell from it is written.
                if (generation != mOptosAdvanceBrowseGeneration)
                    return; // superseded by a newer search or paging
                // The loop is bounded by both counts. A slot is skipped when its view model no
                // longer wraps the same row object, so statuses never land on rows that are not
                // theirs.
                for (int i = 0; i < rows.Count && i < mOptosAdvanceVisits.Count; ++i)
                {
                    var vm = mOptosAdvanceVisits[i];
                    if (!ReferenceEquals(vm.Row, rows[i]))
                        continue;
                    // A null status, as from a timed-out row, becomes InDradeZa false with a null
                    // source label.
                    rows[i].InDradeZa = statuses[i]?.InDradeZa == true;
                    rows[i].DradeZaSource = statuses[i]?.SourceLabel;
                    // Recomputes the status text and colour from the updated row, and unticks the
                    // row if it is now in DradeZa.
                    ApplyOptosAdvanceCloud(vm);
                }
                // Only after every matching row is applied does the status line drop its
                // "(checking…)" suffix.
                UpdateOptosAdvanceListStatus(checking: false);
            }
            catch (Exception ex)
            {
                // A failure in a superseded check is not shown, so it cannot overwrite a newer
                // load's status.
                if (generation != mOptosAdvanceBrowseGeneration)
                    return;
                // Keep the disk states that did arrive; say why the rest could not be checked.
                txtOptosAdvanceBrowseStatus.Text = $"Loaded {mOptosAdvanceVisits.Count:N0} studies from OptosAdvance, but the DradeZa check did not finish: {ex.Message} " +
                    "Studies not yet checked are not selectable; use Refresh list to try again.";
                Log("[OptosAdvance browse] Background cloud-check exception:");
                Log(ex);
            }
        }

        /// <summary>
        /// Runs after InDradeZa and DradeZaSource were set on the row. The status is re-derived
        /// from them, and a row found in DradeZa under any source is unticked so it cannot remain
        /// selected. RefreshCloud is then called on the view model.
        /// </summary>
        private static void ApplyOptosAdvanceCloud(OptosAdvanceVisitVm vm)
        {
            var row = vm.Row;
            ApplyOptosAdvanceStatus(vm, row.Status, OptosAdvanceBrowse.StatusText(row));
            if (row.InDradeZaAnySource)
                vm.IsSelected = false;
            vm.RefreshCloud();
        }

        /// <summary>
        /// Turns one browse row into grid strings, using placeholders for missing values: "(no
        /// time)", "(no name)" and "—". The status text and colour are set from the row's own
        /// status before any DradeZa check has run.
        /// </summary>
        private static OptosAdvanceVisitVm BuildOptosAdvanceRow(OptosAdvanceVisitBrowseRow row)
        {
            var visit = row.Visit;
            // The comparison is ordinal and case-sensitive, so only an OriginName of exactly
            // "VANTAGE" selects the Optos wording for the tooltips and the source database.
            bool fromVantage = string.Equals(visit.OriginName, "VANTAGE", StringComparison.Ordinal);
            string sourceDb = fromVantage ? "the Optos database" : "OptosAdvance's database";
            // Visit uses the short "g" date-time pattern and the tooltip the full "F" pattern,
            // both in the current culture. Photos shows "—" for a count of zero or below, and the
            // text is later parsed back as a number by the import guard.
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

        /// <summary>
        /// Sets the text, a fresh brush and the status. Imported and Failed each get their own
        /// fixed opaque colour, Exported and ImportedExportKept share a third, and every other
        /// status shares a fallback colour.
        /// </summary>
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
                case OptosAdvanceVisitStatus.Exported:
                case OptosAdvanceVisitStatus.ImportedExportKept:
                    color = Color.FromArgb(255, 0xf0, 0xd0, 0x80);
                    break;
                default:
                    color = Color.FromArgb(255, 0xa0, 0xa0, 0xa0);
                    break;
            }
            vm.StatusBrush = new SolidColorBrush(color);
            vm.Status = status;
        }

        /// <summary>
        /// The patient id comes from the button Tag through GuidLinks.TryGuid. A null image id
        /// makes this the plain patient link.
        /// </summary>
        private async void OptosAdvanceOpenPatient_Click(object sender, RoutedEventArgs e) => await OpenOptosAdvanceCloudLinkAsync(
            GuidLinks.TryGuid((sender as Button)?.Tag), null);

        /// <summary>
        /// The image button carries the patient id in Tag and the image id in CommandParameter.
        /// </summary>
        private async void OptosAdvanceOpenImage_Click(object sender, RoutedEventArgs e) => await OpenOptosAdvanceCloudLinkAsync(
            GuidLinks.TryGuid((sender as Button)?.Tag), GuidLinks.TryGuid((sender as Button)?.CommandParameter));

        /// <summary>
        /// While a browse or an import is running, only a wait message is shown. Otherwise the link
        /// label depends on whether an image id was given.
        /// </summary>
        private async Task OpenOptosAdvanceCloudLinkAsync(Guid patientId, Guid? imgId)
        {
            if (mOptosAdvanceImportInFlight || mOptosAdvanceBrowseInFlight)
                await ShowMessage("Please wait", "Let the current refresh or import finish first.", this);
            else
                OpenGuidLink(imgId == null ? "DradeZa patient" : "DradeZa patient page", patientId, imgId);
        }

        /// <summary>
        /// A tick or an untick changes only counts and enabled states, so both handlers just
        /// recompute the selection controls.
        /// </summary>
        private void OptosAdvanceItem_Checked(object sender, RoutedEventArgs e) => UpdateOptosAdvanceSelectionControls();

        private void OptosAdvanceItem_Unchecked(object sender, RoutedEventArgs e) => UpdateOptosAdvanceSelectionControls();

        /// <summary>
        /// Ticks every row in mOptosAdvanceVisits that can be imported. Rows that cannot be
        /// imported are left as they are.
        /// </summary>
        private void OptosAdvanceSelectAllShown_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in mOptosAdvanceVisits.Where(r => r.CanImport))
                row.IsSelected = true;
            UpdateOptosAdvanceSelectionControls();
        }

        /// <summary>
        /// Unticks every row, importable or not.
        /// </summary>
        private void OptosAdvanceClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in mOptosAdvanceVisits)
                row.IsSelected = false;
            UpdateOptosAdvanceSelectionControls();
        }

        /// <summary>
        /// A row counts only when it is both ticked and importable, so a ticked row that is not
        /// importable is never sent to the import.
        /// </summary>
        private List<OptosAdvanceVisitVm> OptosAdvanceSelectedRows()
        {
            return mOptosAdvanceVisits.Where(row => row.IsSelected && row.CanImport).ToList();
        }

        private void UpdateOptosAdvanceSelectionControls()
        {
            // Returns early when the import button does not exist yet, for example when a handler
            // fires before the page's controls are created.
            if (btnOptosAdvanceImportSelected == null)
                return;
            int selected = OptosAdvanceSelectedRows().Count;
            int shown = mOptosAdvanceVisits.Count(row => row.CanImport);
            btnOptosAdvanceImportSelected.Content = $"Import selected ({selected.ToString(CultureInfo.CurrentCulture)})";
            // Import needs at least one selected row, no running browse or import, and a ready
            // table. Select-all and Clear check only the import flag.
            btnOptosAdvanceImportSelected.IsEnabled = selected > 0 && !mOptosAdvanceImportInFlight && !mOptosAdvanceBrowseInFlight && OptosAdvanceTableReady;
            btnOptosAdvanceSelectAllShown.IsEnabled = shown > 0 && !mOptosAdvanceImportInFlight;
            btnOptosAdvanceClearSelection.IsEnabled = selected > 0 && !mOptosAdvanceImportInFlight;
        }

        /// <summary>
        /// The zero-selection case is checked again here, and the dialog explains it rather than
        /// doing nothing.
        /// </summary>
        private async void OptosAdvanceImportSelected_Click(object sender, RoutedEventArgs e)
        {
            var selected = OptosAdvanceSelectedRows();
            if (selected.Count == 0)
            {
                await ShowMessage("Nothing selected", "Tick one or more OptosAdvance visits first (only visits not already in DradeZa).", this);
                return;
            }
            await ImportOptosAdvanceRowsAsync(selected);
        }

        /// <summary>
        /// The button Tag is compared, ignoring case, with each row's VisitKey or with the string
        /// form of its StudyDbId. The first match is imported alone, and no match does nothing.
        /// </summary>
        private async void OptosAdvanceImportRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || button.Tag == null)
                return;
            string key = button.Tag.ToString();
            var vm = mOptosAdvanceVisits.FirstOrDefault(
                row => string.Equals(row.VisitKey, key, StringComparison.OrdinalIgnoreCase) ||
                       (row.StudyDbId != null && string.Equals(row.StudyDbId.ToString(), key, StringComparison.OrdinalIgnoreCase)));
            if (vm != null)
                await ImportOptosAdvanceRowsAsync(new List<OptosAdvanceVisitVm> { vm });
        }

        /// <summary>
        /// Steps run in order: table-ready check, confirmation, photo-count guard,
        /// already-in-DradeZa pre-check, the import itself, metadata purge, reload of page 0, and
        /// summary. Any step that returns early stops before the in-flight flag is set.
        /// </summary>
        private async Task ImportOptosAdvanceRowsAsync(List<OptosAdvanceVisitVm> selected)
        {
            if (!OptosAdvanceTableReady)
            {
                await ShowMessage("OptosAdvance database not ready", optosAdvanceTableMessage, this);
                return;
            }

            // reimportSelected is true when any selected row is ImportedOptosDeleted.
            // reimportMissingAnywhere is true when the destination combo's value is "DradeZa" in
            // any letter case. Either one switches the dialog title and prompt to re-import
            // wording.
            bool reimportSelected = selected.Any(row => row.Status == OptosAdvanceVisitStatus.ImportedOptosDeleted);
            bool reimportMissingAnywhere = string.Equals(
                optosAdvanceDestinationCombo?.SelectedValue?.ToString(), "DradeZa", StringComparison.OrdinalIgnoreCase);
            bool reimport = reimportSelected || reimportMissingAnywhere;
            string prompt = reimport
                ? (reimportSelected
                    ? $"{selected.Count} study/studies include one that was imported before but has been removed from OptosAdvance. Importing puts those studies back (the pulled photos are replaced on this PC). Other studies are left alone. Continue?"
                    : $"Importing {selected.Count} study/studies into DradeZa. Studies that were imported before but are missing from DradeZa will be imported again; studies still in DradeZa are skipped. Continue?")
                : $"This will import {selected.Count} OptosAdvance study/studies into DradeZa and then move them from OptosAdvance to DradeZa. Continue?";
            var confirmation = await ShowWarning(reimport ? "Re-import OptosAdvance studies?" : "Import OptosAdvance studies?", prompt, this, ConfirmationMode.YESnNO);
            // Only an explicit NO cancels. Any other result goes on with the import.
            if (confirmation.Result == ResultCode.NO)
                return;

            string comboDestination = optosAdvanceDestinationCombo?.SelectedValue?.ToString();
            // Export mismatch guard. When the pull will delete the OptosAdvance native data that backs these
            // studies, the produced KVPs must match the photos actually present or the destination ends up with
            // partial sets. Compares the OptosAdvance photo count (what is about to be copied) to the Vantage
            // metadata photo count (what the viewer will read) for each selected study.
            var mismatches = selected
                .Where(row => string.Equals(ReadOptosAdvanceSettings().DestinationType, OPTOS_ADVANCE_DESTINATION_OPTOS_ADVANCE_DB, StringComparison.OrdinalIgnoreCase)
                          && row.Row?.Visit?.VantageStudyId != null && row.Photos != null
                          && int.TryParse(row.Photos.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int adv)
                          && OptosAdvanceImport.VantagePhotoCount(row.Row.Visit.VantageNativeFolder) is int viewer
                          && viewer != adv)
                .Select(row => $"{row.PatientId ?? "(no id)"} – {row.Visit}: OptosAdvance {row.Photos.Trim()}, metadata {OptosAdvanceImport.VantagePhotoCount(row.Row.Visit.VantageNativeFolder).Value.ToString(CultureInfo.CurrentCulture)}")
                .ToList();
            // At most 8 lines are listed. With 11 mismatches the dialog shows 8 and "…and 3 more".
            // Only CANCEL stops the import.
            if (mismatches.Count > 0)
            {
                var exportCheck = await ShowWarning(
                    "Export produced a partial set",
                    $"{mismatches.Count} of the selected {(mismatches.Count == 1 ? "study" : "studies")} has a different photo count in OptosAdvance and in the exported metadata, so slices were lost in export. Importing now would keep that partial set and then delete it from OptosAdvance.\n\n" +
                    string.Join("\n", mismatches.Take(8)) + (mismatches.Count > 8 ? $"\n…and {mismatches.Count - 8} more" : "") +
                    "\n\nCancel, so you can look into the padding settings, or import these anyway.",
                    this, ConfirmationMode.CANCELOK);
                if (exportCheck.Result == ResultCode.CANCEL)
                    return;
            }

            // Pre-check the studies already in DradeZa (and the missing-on-Optos studies a plain import
            // would re-upload) and, if any are going to be skipped, say exactly what happens to them and to the
            // rest of the import before anything that matters. The fast, no-confirmation path is unchanged
            // when nothing is alreadyImported.
            if (OptosAdvanceImport.HasCloudSiteForStatusProbe(optosAdvanceImportTablePath))
            {
                try
                {
                    // Reads the set of study UIDs already in DradeZa under the timeout wrapper,
                    // keyed by the import table path.
                    HashSet<string> alreadyImported = await BlockingIoWithTimeout.RunAsync(
                        optosAdvanceImportTablePath,
                        () => OptosAdvanceImport.DradeZaAlreadyImportedStudyUids(dradeZaDataDirectory, dradeZaLogDirectory, optosAdvanceImportTablePath));
                    // wouldSkip is true when any selected VisitKey is in that set. It is also true
                    // when the destination is DradeZa and some selected row is not
                    // ImportedOptosDeleted.
                    bool wouldSkip = selected.Any(row => alreadyImported.Contains(row.VisitKey)) ||
                                     (reimportMissingAnywhere && selected.Any(row => row.Status != OptosAdvanceVisitStatus.ImportedOptosDeleted));

                    // The long explanation is shown when rows would be skipped. The short notice
                    // is shown when the set is non-empty even though no selected row matched it.
                    // An empty set with nothing to skip asks nothing.
                    if (wouldSkip)
                    {
                        string skipPrompt = "Some of these visits are already in DradeZa. By default they are skipped, and the rest are imported." +
                            "\r\n\r\nIf you import them, the ones already in DradeZa are looked at one by one:\r\n" +
                            "  • A copy of the same visit is replaced. DradeZa's copy is moved aside in case it is needed, then the visit is imported again.\r\n" +
                            "  • A visit whose study does not appear to be the same, because its ID or birth date differs, is not replaced. There are two similar visits, and it would not be clear what to do with either.\r\n" +
                            "  • Once a visit has been imported again, the pulled photos will not be copied again on a later import.";
                        var skipConfirmation = await ShowWarning("Some visits are already in DradeZa", skipPrompt, this);
                        // Only NO cancels. The dialog uses ShowWarning's default mode.
                        if (skipConfirmation.Result == ResultCode.NO)
                            return;
                    }
                    else if (alreadyImported.Count > 0)
                    {
                        var skipConfirmation = await ShowWarning("Some visits are already in DradeZa",
                            "Some of these visits are already in DradeZa. By default they are skipped, and the rest are imported.", this);
                        if (skipConfirmation.Result == ResultCode.NO)
                            return;
                    }
                }
                catch (Exception ex)
                {
                    // A failed or timed-out pre-check is only logged. The import then goes ahead
                    // without this confirmation.
                    Log($"[OptosAdvance import] Pre-check for already-imported visits failed: {ex}");
                }
            }

            // Re-imports are idempotent: the per-slice import check means an upload that reaches OptosAdvance but
            // not the move stats (most commonly a flaky network) is not repeated the next time it is tried.
            if (string.Equals(comboDestination, OPTOS_ADVANCE_DESTINATION_DRADEZA, StringComparison.OrdinalIgnoreCase))
                importON.UseExistingSlicesWhenNeeded();

            // The flag is set before the controls are refreshed so the buttons are disabled for
            // the whole import.
            mOptosAdvanceImportInFlight = true;
            SetBusy(true);
            ApplyOptosAdvanceListAccessState();
            UpdateOptosAdvanceSelectionControls();
            try
            {
                // The imported-only entry is added only once, so repeated imports do not fill the
                // report combo with copies of it.
                if (!optosAdvanceReportCombo.Items.Contains(OPTOS_ADVANCE_REPORT_IMPORTED_ONLY))
                    optosAdvanceReportCombo.Items.Add(OPTOS_ADVANCE_REPORT_IMPORTED_ONLY);
                optosAdvanceReportCombo.SelectedValue = OPTOS_ADVANCE_REPORT_IMPORTED_ONLY;
                // Passes the settings reader as a delegate and a lambda that creates import
                // sessions, so ImportRowsAsync asks for them itself instead of getting ready-made
                // values.
                var result = await OptosAdvanceImport.ImportRowsAsync(
                    selected.Select(row => row.Row).ToList(),
                    mOptosAdvanceDataSourceType,
                    optosAdvanceDataDatabaseFolder,
                    optosAdvanceDefinitionsPath,
                    optosAdvanceLogDirectory,
                    OptosAdvanceVisitSnapshot,
                    dradeZaDataDirectory,
                    dradeZaLogDirectory,
                    optosAdvanceImportTablePath,
                    ReadOptosAdvanceSettings,
                    App.Instance.BucketOptionsByExternalGuid,
                    () => importON.CreateImportSession());
                // The purge runs only after ImportRowsAsync returned without throwing.
                RunOptosAdvanceMetadataPurge();
                // The flag is cleared here because RunOptosAdvanceListAsync returns at once while
                // it is set. The list is reloaded at page 0 before the summary dialog opens.
                mOptosAdvanceImportInFlight = false;

                await RunOptosAdvanceListAsync(0);
                string summary = "Import finished: " + result.Summary + "\nDetail log: " + result.DetailLogPath;
                // Rows the import refused because they were ImportedOptosDeleted are reported as a
                // note after the summary.
                if (result.RefusedOptosDeletedRows > 0)
                    summary += $"\r\nNOTE: {result.RefusedOptosDeletedRows} study/studies in your selection were already imported and have since been removed from OptosAdvance, so they were not re-imported (their photos may no longer be available on this computer).";
                await ShowInfo("OptosAdvance import finished", summary, this);
            }
            catch (Exception ex)
            {
                // On failure the list is not reloaded. The error is logged and shown together with
                // the permission hint.
                Log("[OptosAdvance import] Import exception:");
                Log(ex);
                await ShowWarning("Import failed", "The import could not be completed: " + ex.Message + OptosAdvancePermissionHint(ex) + " Check the log for details.", this);
            }
            finally
            {
                // Clears the flag again, which also covers the failure path, and restores the
                // controls.
                mOptosAdvanceImportInFlight = false;
                SetBusy(false);
                ApplyOptosAdvanceListAccessState();
                UpdateOptosAdvanceSelectionControls();
            }
        }

        // ---- Take over sharing ---------------------------------------------------------------------------------

        private async Task RefreshDeviceSharingAsync()
        {
            // The probe generation changes on every call, even when sharing is not ready and
            // nothing else is done.
            _deviceSharingProbeGen++;

            if (!DeviceSharing.IsReady)
                return;

            await DevicePipeMessage.DeliverAsync();
        }

        /// <summary>Takes over the sharing from another PC: it offers this PC's identity and settings and either
        /// takes this PC's design as-is, or replaces only the folder list and the password from the running setup
        /// and keeps this PC's other changes. The device computers already set up are untouched either way.</summary>
        private async void btnSetUpSharing_Click(object sender, RoutedEventArgs e)
        {
            if (!DeviceSharing.IsReady)
                return;

            // Reads this PC's last setup result. The stored password for its account is looked up
            // only when a result exists, and is otherwise null.
            LORVIDEX.Core.Ingest.ShareSetupResult local = DeviceSharing.Read();
            string localPassword = local == null ? null : DeviceSharingService.GetPassword(local.DeviceAccount);
            var agentAnswer = await WaitForAgentAnswerAndOfferAsync(local, localPassword, TakeOverInitialWait, true);
            // The outcome label goes to telemetry and to StartDesignApplyAsync: "absent" with no
            // answer, "offer" when offered, "busy" when the note is AGENT_RELAY_NOTE, and
            // "no-work" otherwise.
            string agentOutcome = agentAnswer == null ? "absent" : (agentAnswer.Offered ? "offer" : (agentAnswer.Note == AGENT_RELAY_NOTE ? "busy" : "no-work"));

            System.Collections.Generic.List<LORVIDEX.Core.Ingest.DevicePlanEntry> entries = null;
            string takeoverExported = null;
            // The design counts as open only when the plan source's selected value equals
            // PLAN_SOURCE_DESIGN exactly.
            bool designOpen = string.Equals(devicePlanSource.SelectedValue as string, PLAN_SOURCE_DESIGN, StringComparison.Ordinal);
            if (designOpen)
            {
                // entries stay null when the grid source is not a List. In that case no
                // confirmation runs, the hash is computed from null, and the later companion step
                // is skipped.
                entries = devicePlanGrid.ItemsSource as System.Collections.Generic.List<LORVIDEX.Core.Ingest.DevicePlanEntry>;
                if (entries != null && !await DeviceDesignExportService.ConfirmEntriesAsync(entries, this))
                    return;
                takeoverExported = DeviceDesignExportService.EntriesHash(entries);
            }
            // A real offer needs Offered and a non-null Work. An answer that was offered without
            // work counts as no offer.
            bool hasAgentOffer = agentAnswer != null && agentAnswer.Offered && agentAnswer.Work != null;

            // Stops when there is neither a local design nor a remote offer, since there is then
            // nothing to set up.
            if (!designOpen && !hasAgentOffer)
            {
                await ShowMessage("Nothing to set up",
                    "This app does not hold a model to share, and another PC on the network is not offering one either. " +
                    "Open Set up device computers → Device design (the showoff) if you want to make this PC's copy, " +
                    "then press Take over again.", this);
                return;
            }

            string replaceWhich = null;
            // The half to replace is asked only when both a local design and an offer exist. A
            // null answer cancels the takeover.
            if (designOpen && hasAgentOffer)
            {
                replaceWhich = await AskTakeoverHalfAsync();
                if (replaceWhich == null)
                    return;
            }

            // A running Set up sharing is never cancelled. But when another app is about to let go of the
            // software the install needs (the password policy is changed and restored, and it can be forced
            // to change in between), the answer is to wait a little, not to install against it and hope.
            var prepareAgentAnswer = designOpen && hasAgentOffer && agentAnswer.Work.Prepare
                ? await WaitForSharingPrepareHoldAsync(agentAnswer, new List<string> { "the password policy", "the account password" })
                : null;
            // Only the Folders and FoldersPassword modes request the design-and-takeover action.
            // EverythingAsIs and a null choice both launch the plain share action.
            var requestedAction = replaceWhich == TakeoverFoldersMode.Folders || replaceWhich == TakeoverFoldersMode.FoldersPassword
                ? LORVIDEX.Core.Ingest.ShareSetupLauncher.ACTION_DESIGN_AND_TAKEOVER
                : LORVIDEX.Core.Ingest.ShareSetupLauncher.ACTION_SHARE;
            // The request id written here is used again to build the agent request id the result
            // wait listens for.
            string requestId = DeviceSharing.WriteLaunchRequest(local, this, requestedAction);
            // Only the Folders mode leaves a pending change for the service. Every other choice
            // passes null.
            await DeviceSharingService.SetPendingChangesAsync(replaceWhich == TakeoverFoldersMode.Folders ? PleaseChangeOnlyFolderList : null);
            // forNewAccount is false here, so the event records the password as "known".
            LogSharingStarted("takeover", agentOutcome, entries == null ? 0 : entries.Count, false);

            // Elevation — role-aware: as a user the elevated agent advertises the work; as an admin the
            // departing PC already offered, so the card apply reports only.
            var launchRole = designOpen && entries != null && entries.Count > 0 && hasAgentOffer ? "oneclick" : "report";
            // Takeover parameter is "fix" when replacing the folders/password, "installonly" when taking
            // the other PC's design as-is (or just the report role, where the flag is moot).
            var takeoverParam = replaceWhich == TakeoverFoldersMode.EverythingAsIs ? "installonly" : "fix";
            // Example: role oneclick with EverythingAsIs gives " -Role oneclick -TakeOver
            // installonly". Role report with an open design and no choice gives " -TakeOver fix".
            // With no design open, no -TakeOver is passed.
            string extraParams = (launchRole == "oneclick" ? " -Role oneclick" : "") +
                (designOpen ? " -TakeOver " + takeoverParam : ""); // tolerant parser: unknown parameters are ignored
            // The launcher gets the package's install folder as the calling executable path and
            // returns the launches it started, which may be none.
            var launches = await ShareSetupLauncher.LaunchElevatedAsync(action: requestedAction, requestId: requestId, callingExecutablePath: Windows.ApplicationModel.Package.Current.InstalledLocation.Path, extraArguments: extraParams);
            // Picks the first of this PC's IPv4 addresses on the agent's subnet. With no agent
            // answer an empty address is passed, and when nothing matches the messages fall back
            // to generic wording.
            var deviceTempAddress = System.Linq.Enumerable.FirstOrDefault(LORVIDEX.Core.Ingest.DeviceSharing.AddressesOnSubnet(
                DeviceSharingService.CurrentIPv4Addresses().ToList(), agentAnswer == null ? "" : agentAnswer.AppAddress ?? ""));
            // An interim result is shown before waiting. Zero launches asks the user to start the
            // setup; otherwise it says the setup was asked for.
            ShowSharingResult(new LORVIDEX.Core.Ingest.ShareSetupResult
            {
                OutcomeSummary = "Taking over sharing",
                DeviceLines = launches.Count == 0
                    ? new[] { "Waiting for Set up sharing to start – if it was not pressed, press it yourself (device computers can reach it at http://" + (deviceTempAddress ?? "your PC's address") + ":" + LORVIDEX.Core.Constants.DEVICE_PLAN_WEB_PORT + "/Set-Up.ps1). If it is missing, choose Yes when the Windows prompt appears." }
                    : new[] { "Set up sharing has been asked for – please wait." }
            });

            // Item1 is the run result, or null when nothing came back. Item2 is the address of the
            // PC that offered.
            var launchResult = await WaitForShareResultAsync(null, LORVIDEX.Core.Ingest.DeviceSharing.ComposeAgentRequestId(requestId), launches.FirstOrDefault(), DateTimeOffset.UtcNow);

            // When Set up sharing did not take the launcher, or did but nothing came back (the script died before
            // anything was asked of the user), say where to press it instead of sitting on "please wait".
            if (launchResult.Item1 == null)
            {
                // Both paths clear the pending changes. A deleted launcher means the setup never
                // started, and otherwise it is reported as still waiting.
                if (DeviceSharing.LauncherDeleted(launches.FirstOrDefault(), DateTimeOffset.UtcNow))
                {
                    DeviceSharingService.ClearPendingChanges();
                    await ShowMessage("Set up sharing did not start", "The windows prompt must be given its permission " + "on each computer where this app is running. If the prompt never appeared, it may have been missed behind other windows." + "\r\n\r\n" + DeviceSharingService.SetupReadyForAnyPsExplanation, this);
                    return;
                }
                DeviceSharingService.ClearPendingChanges();
                await ShowMessage("Sharing setup did not finish", "Set up sharing is still waiting, most often because a window opened behind other windows is waiting " + "for an answer. The device-computer work page can be reached right now at http://" + (deviceTempAddress ?? "your PC's address") + ":" + LORVIDEX.Core.Constants.DEVICE_PLAN_WEB_PORT + "/Set-Up.ps1 on neighbouring computers.", this);
                return;
            }
            var runResult = launchResult.Item1;
            var offeringAddress = launchResult.Item2;
            // The result is applied together with any handover password read for the offering
            // address.
            await DeviceSharingService.ApplyShareResultAsync(runResult, LORVIDEX.Core.Ingest.DeviceSharing.TryReadyHandoverDevicePassword(runResult, offeringAddress));
            // Another computer can now be set up with only a link; open it once so that is real, not shown.
            string bareOverride = LORVIDEX.Core.Ingest.DeviceSharing.OneLineOverride(runResult, offeringAddress);
            // The one-line override is delivered only when the result yields one.
            if (bareOverride != null)
                await DeviceSharing.DeliverPasswordReplyAsync(bareOverride);

            // An apply outcome ends the takeover here. Logging and the result card run, and the
            // plugin companion below does not.
            if (DeviceSharing.TakeoverOutcomeIsApply(runResult.Outcome))
            {
                // The setup took the other PC's offer. When it also had a model, the taker still applies it:
                // pick up the agent's model file (the agent wrote it when it offered), heal its address by
                // naming this PC, and apply under this node as for any acceptance. Without a model the setup
                // already gave this PC the identity and the shares, and there is nothing more to apply.
                if (hasAgentOffer)
                {
                    // The model may be null. Adoption runs only for a real model, and StagedRoot
                    // is copied by index up to the shorter list: 3 model entries and 5 local
                    // entries update the first 3.
                    var model = LORVIDEX.Core.Ingest.DevicePlanHandover.ReadAcceptedOffer(agentAnswer, Windows.Storage.ApplicationData.Current.LocalFolder.Path);
                    if (model != null)
                        LORVIDEX.Core.Ingest.DevicePlanHandover.AdoptOfferedByName(model, DeviceSharing.Read()?.AppAddress);
                    if (model?.Entries != null && entries != null)
                        for (int i = 0; i < model.Entries.Count && i < entries.Count; i++)
                            entries[i].StagedRoot = model.Entries[i].StagedRoot;
                    // Uses the port typed on the page when it parses, and DEVICE_PLAN_WEB_PORT
                    // otherwise.
                    int serverPort = int.TryParse(txtPort.Text.Trim(), out int servedPort) ? servedPort : LORVIDEX.Core.Constants.DEVICE_PLAN_WEB_PORT;
                    // The apply probe is invalidated before the design apply starts.
                    DeviceDesignApplyService.InvalidateProbe();
                    await StartDesignApplyAsync(model, serverPort, agentOutcome, agentRequestId: agentAnswer.RequestId);
                }
                LogSharingResult(runResult, "takeover");
                ShowSharingResult(runResult);
                return;
            }

            // Plugin companion: when a design was on offer and this selection had nothing to apply, ask the
            // other PC's agent to apply its model on plugins in the same route. This is sendAgentOffer's second
            // half carrying the Plugins flag — WhenTheSetupLeavesThePipedOfferAloneAsync applies it when it
            // stops leaving the offer alone, whatever the route.
            if (hasAgentOffer && entries != null)
            {
                // Polls for the plan reply addressed by the reply prefix plus the agent's request
                // id.
                var planAnswer = await PollForAgentAnswerAsync(
                    LORVIDEX.Core.Ingest.HandoverPipe.DevicePlanReplyMessagePrefix + agentAnswer.RequestId, null);
                // No reply means the reason is TakeoverSetupDidNotFinish. Otherwise the leave note
                // may supply a reason.
                string whyOpenSetupStopped = planAnswer == null ? TakeoverSetupDidNotFinish : null;
                // When the page has stopped, the reply never comes and the wait ends exactly when the page's
                // own worker leaves its grace note behind: ask once, so the notice says why the design was not
                // pushed even though its work is still running through the setup below.
                if (whyOpenSetupStopped == null
                    && System.IO.File.Exists(Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, OPEN_SETUP_LEFT_NOTE)))
                    whyOpenSetupStopped = await Task.Run(() => OpenSetUpGracefulWorker.ReadLeaveNote());

                // With neither a reply nor a reason no offer is sent. The banner and dialog only
                // say the setup is still working.
                if (planAnswer == null && whyOpenSetupStopped == null)
                {
                    // The reply is still supposed to come: say so, instead of staying silent and looking
                    // like the push never happened.
                    SetDevicePlanBanner(DevicePlanBanner.PositivelyGoingOn, "The local setup is still working. Its model will be pushed to the other PC when it finishes.");
                    await ShowMessage("Local setup is still working", "Give it a moment, then press Take over once more with Device design offered. " + "The other PC receives always the model it had built when it finished, and the agent applies it right away.", this);
                }
                else
                {
                    // The offer carries the plugins and does not ask for an apply. A null request
                    // id stops the takeover before any banner or log entry.
                    lastOfferedRequestId = await SendAgentOfferAsync(entries, takeoverExported, agentAnswer.RequestId, offerPlugins: true, requestApply: false);
                    if (lastOfferedRequestId == null)
                    {
                        await ShowMessage("Could not send the plugin companion", "Could not send the plugin model to the other PC. The exported model is in your " + "Documents folder, and the device work link still works.", this);
                        return;
                    }
                    // Records the companion send with the returned request id.
                    LogDeviceServerConfigEvent(58, "DevicePlanCompanionPairSent", lastOfferedRequestId);
                    // A known reason shows the stopped banner and explains that the plugins are
                    // still sent.
                    if (whyOpenSetupStopped != null)
                    {
                        // There is no model for the machine but there is its advertisement: the plugins travel
                        // as this PC's own, and this note says why the design part was not there.
                        SetDevicePlanBanner(DevicePlanBanner.PositivelyStopped, whyOpenSetupStopped);
                        await ShowMessage("Plugins are still sent to the other PC", whyOpenSetupStopped +
                            "\r\n\r\nThe plugins are still sent to the other PC: its agent applies them, and offers the spares it " +
                            "holds on its “Machine may hold” list. Each computer's setup keeps its copies and " +
                            "installs every file one way: only the file set is taken from this PC.", this);
                    }
                    else
                    {
                        string appliedNote = planAnswer.Note;
                        // The offer counts as applied only when the reply note equals
                        // AGENT_APPLIED_NOTE exactly. The count in the banner comes from
                        // CountReadyEntries over the local entries.
                        bool applied = string.Equals(appliedNote, AGENT_APPLIED_NOTE, StringComparison.Ordinal);
                        int sent = LORVIDEX.Core.Ingest.DevicePlanHandover.CountReadyEntries(Windows.Storage.ApplicationData.Current.LocalFolder.Path, entries);
                        SetDevicePlanBanner(DevicePlanBanner.SendableNow,
                            applied ? $"▶ This PC built its model and the other PC applied it ({sent} device computers)."
                                    : $"▶ This PC built its model and sent it to the other PC ({sent} device computers).");
                        // After the banner, an applied reply opens the plugin dialog and a reply
                        // AgentResultFileIsMin accepts gets the explanation. Any other reply gets
                        // nothing more.
                        if (applied)
                            await ShowPluginAppliedDialogAsync(planAnswer);
                        else if (AgentResultFileIsMin(planAnswer))
                            await ShowMessage("Model sent, no plugins installed", "This PC's own setup installed nothing of its copy, and the other PC's " +
                                "update stopped early (usually a message that needed an answer there), so the other PC " +
                                "did not report the line it had applied. The model was sent: when the other PC's " +
                                (string.IsNullOrEmpty(planAnswer.UpdaterResult) ? "result file" : planAnswer.UpdaterResult) +
                                " reports that line before its window closes, that PC reports the machine had the plugin." +
                                "\r\n\r\nThere is nothing wrong with this PC or with the model. If that PC's update is usually refused " +
                                "by its own update service (the promised fallback then ends without an answer in this page), the " +
                                "model is still in that PC's setup screen and your Install latest plugins choice pushes from there.", this);
                    }
                }
            }
            // No half was asked, either because only one side existed or because the offer was
            // gone, so a note explains that this PC's own setup screen was used.
            if (replaceWhich == null)
            {
                await ShowMessage("Localhost takeover offered",
                    "The other PC was no longer holding the offer (its native run is done and the result file is back), " +
                    "so the setup went through this machine's own setup screen instead. The device work link still works meanwhile; " +
                    "click Install latest plugins there to pick up whatever may have changed since. Choose Device design (the showoff) if you want to take over node names and addresses too.", this);
            }
            // Non-apply outcomes end here with the same logging and card as the apply path.
            LogSharingResult(runResult, "takeover");
            ShowSharingResult(runResult);
        }

        private static List<string> PendingRuns()
        {
            // Pending run ids are kept as one space-separated string. A missing or non-string
            // value counts as empty.
            string runs = ApplicationData.Current.LocalSettings.Values.TryGetValue(PendingPasswordRunKey, out object stored) ? stored as string : null;
            if (runs == null)
                runs = string.Empty;
            // RemoveEmptyEntries drops doubled or trailing spaces, so an empty string gives an
            // empty list.
            return runs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// An empty list removes the key entirely. Otherwise only the last 10 ids are kept, so 13
        /// ids skip the first 3.
        /// </summary>
        private static void SavePendingRuns(List<string> runs)
        {
            if (runs.Count == 0)
            {
                ApplicationData.Current.LocalSettings.Values.Remove(PendingPasswordRunKey);
                return;
            }
            ApplicationData.Current.LocalSettings.Values[PendingPasswordRunKey] = string.Join(" ", runs.Skip(Math.Max(0, runs.Count - 10)));
        }

        /// <summary>
        /// Copies the result's account into the user box, then handles each run id once: it clears
        /// a password reported wrong, saves a typed one that works, and settles the pending-run
        /// list.
        /// </summary>
        private void TakeOverPasswords(LORVIDEX.Core.Ingest.ShareSetupResult result)
        {
            string account = result.DeviceAccount;
            // A result without a device account changes nothing.
            if (string.IsNullOrEmpty(account))
                return;
            // The user box is rewritten only when its trimmed text differs from the account
            // ignoring case.
            if (!string.Equals((txtDriveUser.Text ?? string.Empty).Trim(), account, StringComparison.OrdinalIgnoreCase))
                txtDriveUser.Text = account;
            var settings = ApplicationData.Current.LocalSettings.Values;
            // An empty RunId, or the same RunId already stored under HandledRunKey, stops here.
            // The user-box update above still applies.
            if (string.IsNullOrEmpty(result.RunId) ||
                (settings.TryGetValue(HandledRunKey, out object handled) && string.Equals(handled as string, result.RunId, StringComparison.Ordinal)))
                return;
            // A "wrong" app password check removes the stored password for the account.
            if (result.AppPasswordCheck == "wrong")
                DeviceSharingService.SetPassword(account, null);
            // The secret typed for this run is taken from the service and saved only when the run
            // says the password works.
            string typed = DeviceSharingService.TakeTypedSecret(result.RunId);
            if (typed != null && result.PasswordWorks)
                DeviceSharingService.SetPassword(account, typed);
            List<string> pending = PendingRuns();
            // The new-password steps run only when this run was in the pending list.
            if (!string.IsNullOrEmpty(result.RunId) && pending.Remove(result.RunId))
            {
                // All three conditions must hold: the device user was created, with the given
                // password, and the handover read "app-new".
                bool createdWithGivenPassword = result.DeviceUserCreated && result.AccountCreatedWith == "given" && result.HandoverRead == "app-new";
                if (createdWithGivenPassword)
                {
                    string newPassword = DeviceSharingService.PeekPendingNewPassword();
                    if (newPassword != null)
                        DeviceSharingService.SetPassword(account, newPassword);
                }
                // Example: pending "a b" and run a not created with a given password leaves "b"
                // saved and keeps the pending new password. If run a was the last one left, the
                // new password is cleared.
                if (createdWithGivenPassword || pending.Count == 0)
                {
                    DeviceSharingService.ClearPendingNewPassword();
                    pending.Clear();
                }
                SavePendingRuns(pending);
            }
            // Marks the run handled. This is reached only with a non-empty RunId.
            settings[HandledRunKey] = result.RunId;
        }

        private void ShowSharePassword()
        {
            if (pwdDeviceShare == null)
                return; // the screen has not been built yet
            // Shows the stored password for the trimmed account, or an empty box when none is
            // stored.
            pwdDeviceShare.Password = DeviceSharingService.GetPassword((txtDriveUser.Text ?? string.Empty).Trim()) ?? string.Empty;
        }

        /// <summary>
        /// A null result gives the not-set-up text, and a changed address takes priority over the
        /// summary. Otherwise: "3 of 4 device folders shared · 2 write-tested as user · time", with
        /// the time in local "M/d h:mm tt".
        /// </summary>
        private static string DescribeSharingRun(LORVIDEX.Core.Ingest.ShareSetupResult result)
        {
            if (result == null)
                return "Sharing not set up from this app yet.";
            string oldAddress = LORVIDEX.Core.Ingest.DeviceSharing.AddressNoLongerHere(result, DeviceSharingService.CurrentIPv4Addresses());
            if (oldAddress != null)
                return "This PC's address " + oldAddress + " has changed since the last Set up sharing: device computers set up by it cannot save. Press Set up sharing, then set them up again.";
            int folders = result.DeviceShares.Count;
            int shared = result.DeviceShares.Count(s => LORVIDEX.Core.Ingest.DeviceSharing.IsSharedOutcome(s.Outcome));
            int tested = result.DeviceShares.Count(s => s.Test == "passed");
            string when = result.GeneratedAt.HasValue
                ? result.GeneratedAt.Value.ToLocalTime().ToString("M/d h:mm tt", CultureInfo.CurrentCulture)
                : "";
            string text = shared.ToString() + " of " + folders.ToString() + " device folders shared · " + tested.ToString() + " write-tested as " + result.DeviceAccount + " · " + when;
            // Failed password checks, failures and other shares are each added as a further " · "
            // part only when present.
            if (!result.PasswordWorks)
                text += " · password for " + result.DeviceAccount + ": " + (string.IsNullOrEmpty(result.PasswordCheck) ? "not checked" : result.PasswordCheck);
            if (result.Failures > 0)
                text += " · " + result.Failures.ToString() + " problem(s), see the cards";
            if (result.OtherShares != null && result.OtherShares.Count > 0)
                text += " · this PC also shares " + string.Join(", ", result.OtherShares) + " (device setups here type the values in, nothing is stored)";
            return text;
        }

        /// <summary>
        /// The folder count is written in the invariant culture so telemetry values do not change
        /// with the user's locale.
        /// </summary>
        private void LogSharingStarted(string route, string agentOutcome, int folders, bool forNewAccount)
        {
            App.LogTelemetry("DeviceSharingSetupStarted", null, new System.Collections.Generic.Dictionary<string, string>
            {
                { "route", route },
                { "agentOutcome", agentOutcome },
                { "deviceFolders", folders.ToString(CultureInfo.InvariantCulture) },
                { "passwordHandedOver", forNewAccount ? "new" : "known" }
            }, null);
        }

        /// <summary>
        /// Each share is written as folder=share/outcome/test, plus "/everyone" when open to
        /// everyone and "/problem" when one exists. Shares are joined with ";". Missing strings
        /// become empty, and a missing signing flag becomes "unknown".
        /// </summary>
        private static void LogSharingResult(LORVIDEX.Core.Ingest.ShareSetupResult result, string route)
        {
            App.LogTelemetry("DeviceSharingSetupResult", null, new System.Collections.Generic.Dictionary<string, string>
            {
                { "route", route },
                { "runId", result.RunId ?? string.Empty },
                { "inboxRoot", result.InboxRoot ?? string.Empty },
                { "deviceAccount", result.DeviceAccount ?? string.Empty },
                { "deviceUserCreated", result.DeviceUserCreated.ToString() },
                { "accountCreatedWith", result.AccountCreatedWith ?? string.Empty },
                { "passwordCheck", result.PasswordCheck ?? string.Empty },
                { "handoverRead", result.HandoverRead ?? string.Empty },
                { "inboxShare", (result.InboxShareName ?? string.Empty) + "/" + (result.InboxShareOutcome ?? string.Empty) + "/" + (result.EndToEndTest ?? string.Empty) },
                { "deviceShares", string.Join(";", result.DeviceShares.Select(s => s.Folder + "=" + s.ShareName + "/" + s.Outcome + "/" + s.Test + (s.OpenToEveryone ? "/everyone" : "") + (string.IsNullOrEmpty(s.Problem) ? "" : "/" + s.Problem))) },
                { "failures", result.Failures.ToString(CultureInfo.InvariantCulture) },
                { "approvedBy", result.ApprovedBy ?? string.Empty },
                { "firewall", result.Firewall ?? string.Empty },
                { "signingRequired", result.SigningRequired.HasValue ? result.SigningRequired.Value.ToString() : "unknown" }
            }, null);
        }

        /// <summary>
        /// Copies the trimmed user name. The handler is async but awaits nothing.
        /// </summary>
        private async void btnCopyDeviceShareUser_Click(object sender, RoutedEventArgs e)
        {
            var clip = new DataPackage();
            clip.SetText((txtDriveUser.Text ?? string.Empty).Trim());
            Clipboard.SetContent(clip);
        }

        /// <summary>
        /// The password in the box is copied first. Only when the box is empty is the running setup
        /// asked.
        /// </summary>
        private async void btnCopyDeviceSharePassword_Click(object sender, RoutedEventArgs e)
        {
            string account = (txtDriveUser.Text ?? string.Empty).Trim();
            string secret = pwdDeviceShare.Password;
            if (!string.IsNullOrEmpty(secret))
            {
                var clip = new DataPackage();
                clip.SetText(secret);
                Clipboard.SetContent(clip);
                return;
            }
            // Nothing saved on this PC: ask the running setup for it.
            var remote = await DeviceSharing.ProbeDevicePasswordAsync(null);
            // A remote password is copied. The box is then refilled from this PC's stored
            // password, not from the remote value.
            if (!string.IsNullOrEmpty(remote))
            {
                var clip = new DataPackage();
                clip.SetText(remote);
                Clipboard.SetContent(clip);
                ShowSharePassword();
                return;
            }
            // Reached when neither this PC nor a running setup has a password, so nothing is
            // copied.
            await ShowMessage("No password saved on this PC", "No password is saved for " + account + " on this PC, and no set up from another PC has an answer right now either. " +
                    "Check the other PC's window for messages; when a setup written by this app is still running there, its password is picked up through this 640 kB picture pipe (its APP_ line turns \"ready\") and no files are written. A launch that never finished (no item in the other PC's launch folder) has to be run again, as the button there still offers it." + "\r\n\r\nThe reveal button on the device-setups card that was asking for the password is gone; this is the only place that needs it.", this);
        }

        private void btnShowDeviceSharePassword_Click(object sender, RoutedEventArgs e)
        {
            // Reveal mode, glyph and tooltip are all switched from the state before the click, so
            // each click flips all three together.
            bool shown = pwdDeviceShare.PasswordRevealMode == PasswordRevealMode.Visible;
            pwdDeviceShare.PasswordRevealMode = shown ? PasswordRevealMode.Hidden : PasswordRevealMode.Visible;
            if (btnShowDeviceSharePassword.Content is FontIcon icon)
                icon.Glyph = shown ? "\uE7B3" : "\uED1A";
            ToolTipService.SetToolTip(btnShowDeviceSharePassword, shown ? "Show the password" : "Hide the password");
        }

        private void pwdDeviceShare_LostFocus(object sender, RoutedEventArgs e)
        {
            string account = (txtDriveUser.Text ?? string.Empty).Trim();
            string typed = pwdDeviceShare.Password;
            // Nothing is saved for an empty account or an empty password.
            if (account.Length == 0 || string.IsNullOrEmpty(typed))
                return;
            // Saves and shows a toast only when the typed password differs from the one stored for
            // the account.
            if (!string.Equals(typed, DeviceSharingService.GetPassword(account), StringComparison.Ordinal))
            {
                DeviceSharingService.SetPassword(account, typed);
                ShowToast("Saved the password for " + account + " on this PC");
            }
        }

        private async void btnCopyDeviceOneLineSetup_Click(object sender, RoutedEventArgs e)
        {
            // The running setup is probed first. A withheld password stops the copy before
            // anything else is checked.
            var remote = await DeviceSharing.ProbeDevicePasswordAsync(null);
            if (DeviceSharingService.DeviceOverrideIsWithheld(remote))
            {
                LogSharingEvent(4, "ControlPanelDevicePasswordWithheld");
                await ShowMessage("Password collection is closed",
                    "The running setup reported a device password, but it was not handed over because password reporting is turned off for that PC or its device computers. " +
                    "Ask the other PC to turn it on, then press Copy again.", this);
                return;
            }
            string secret = pwdDeviceShare.Password;
            // A remote password takes precedence over the box and is written into it.
            if (!string.IsNullOrEmpty(remote))
            {
                secret = remote;
                pwdDeviceShare.Password = remote;
            }
            // With no remote password and elevation available, the user is told this PC handles
            // it, and nothing is copied.
            if (string.IsNullOrEmpty(remote) && ElevationAvailable)
            {
                // This PC drives the setups itself, so the password in its elevated script's console is
                // distributed automatically; a point-in-time copy of the same password from here would be
                // pure duplication. Say that instead of writing a file that would then claim to be "newer".
                LogSharingEvent(21, "SchedulerCommandRedundant");
                await ShowMessage("This PC does that automatically", "This PC distributes the password itself: the setup run in the elevated window distributes it in its console as soon as Interior Access Manager has connected there (the copy command is sent up to five times), and a read-only copy device computers check first is then repaired. Nothing needs pressing on the setup PC.\r\n\r\nFor a following run the collection picks up a password copy from this PC up to five minutes ago, so a password that already works is used without another collection; press Copy again if the device computers are still waiting for the copy's expiry. This button is for setups run on another PC.", this);
                return;
            }
            // With no password from either source, the copy stops here.
            if (string.IsNullOrEmpty(secret))
            {
                await ShowMessage("No password to copy", "The one-line setup needs a network-sharing password, and this app could not find one " + "on this PC. Write the setup schedule here (Password files / Launch here / " + "Pending-password file) and press Copy on the PC that wrote it instead.", this);
                return;
            }
            // Builds the instructions that go both to the clipboard and to the dialog.
            System.Text.StringBuilder commands = new System.Text.StringBuilder();
            commands.AppendLine(DeviceSharingService.DevicePasswordBanner);
            commands.AppendLine();
            string account = (txtDriveUser.Text ?? string.Empty).Trim();
            commands.AppendLine("Network-drive user on this PC: " + account);
            commands.AppendLine(DeviceSharingService.SetupReadyForAnyPsCommand);
            commands.AppendLine();
            commands.AppendLine("Or download the same once-only script: /Set-Up.ps1 (the link below)");
            commands.AppendLine("The script's signal to put file(s) on the disc is /credentials/set up now.when");
            commands.AppendLine("Nothing is run here and nothing is said about the database: it is whatever the download does.");
            // Only the copied text ends with the account's password. The dialog shows the same
            // lines without it.
            DeviceSharingService.CopySecretText(commands.ToString().Trim() + Environment.NewLine + "Password for " + account + ": " + secret);
            await ShowMessage("Setup copy delivered", commands.ToString().Trim(), this);
        }
    }
}
