/*
 * Handles button clicks for the ImageNet5 panel, and imports selected scans from the Heyex and
 * ImageNet5 browsers. Both import methods follow the same order. They refuse to start while an
 * import is in flight or AutoSave is off, ask what to do with rows already present, then raise the
 * in-flight flag and disable browsing. The connector batch runs on a thread-pool thread, with
 * per-scan progress painted back through Progress<T>. Afterwards they clear the flag, refresh the
 * panel and reload the current list page. The import status text block, in-flight flag,
 * shown-generation counter and keep-status flag are shared with the listing code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlbeRo.Classes;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.ImageNet5;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        private async void RunImageNet5ProbeButton_Click(object sender, RoutedEventArgs e) => await RunImageNet5ProbeAsync(true);

        private async void ApplyImageNet5SetupButton_Click(object sender, RoutedEventArgs e) => await UseImageNet5SetupCodeIfPresent();

        private async void ImageNet5ImageWindowButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b)
            {
                // The button's Tag string is normalised into the stored window. The buttons are
                // then restyled, and the list reloads from page 0 because the old page index may
                // not exist under the new window.
                mImageNet5Window = ImageNet5ImageWindow.Normalize(b.Tag as string);
                ApplyImageNet5WindowButtons();
                await RunImageNet5ListAsync(0);
            }
        }

        private async Task ImportHeyexSelectedAsync(List<HeyexRowVm> selected)
        {
            // A second click while a batch runs is ignored here, so two batches never share the
            // status text or the flag.
            if (mHeyexImportInFlight || selected == null || selected.Count == 0)
            {
                return;
            }
            // The generation is read before the first await, so the progress callback can tell
            // whether the list was replaced during the dialog or the batch.
            var tickedOnGeneration = mHeyexShownGeneration;

            // This check comes before the in-flight flag is set, so returning here leaves nothing
            // to restore.
            if (!App.aAutoSave)
            {
                txtHeyexImportStatus.Text = "Importing needs AutoSave turned on in DradeZa settings.";
                return;
            }
            // A row counts as present if its status is Imported, or its underlying row reports
            // InDradeZaAnySource. A row with a null Row counts only by status.
            int alreadyCount = selected.Count(row => row.Status == HeyexBrowseStatus.Imported || (row.Row != null && row.Row.InDradeZaAnySource));
            bool reimport = false;
            if (alreadyCount > 0)
            {
                var dialog = new Windows.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Already in DradeZa",
                    Content = new Windows.UI.Xaml.Controls.TextBlock
                    {
                        TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap,
                        Text = alreadyCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                            + " of the " + selected.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)
                            + " selected scans are already in DradeZa (imported earlier, or the same scan came in another way). Import them again anyway? (They are converted again and go through DradeZa's normal save.)"
                    },
                    PrimaryButtonText = "Import again",
                    SecondaryButtonText = "Skip them",
                    CloseButtonText = "Cancel",
                    DefaultButton = Windows.UI.Xaml.Controls.ContentDialogButton.Secondary
                };
                var choice = await dialog.ShowAsync();
                // None comes from the Cancel button or from dismissing the dialog, and aborts with
                // nothing changed. Primary means re-import; Secondary means skip the present rows.
                if (choice == Windows.UI.Xaml.Controls.ContentDialogResult.None)
                {
                    return;
                }
                reimport = choice == Windows.UI.Xaml.Controls.ContentDialogResult.Primary;
                if (!reimport)
                {
                    // For example, with 5 selected and 2 present, "Skip them" unticks those 2 and
                    // continues with the other 3 and reimport false. If all 5 were present, the
                    // status reads "5 skipped, nothing new to import."
                    foreach (var r2 in selected.Where(r => r.Status == HeyexBrowseStatus.Imported || (r.Row != null && r.Row.InDradeZaAnySource))) r2.IsSelected = false;
                    selected = selected.Where(r => r.Status != HeyexBrowseStatus.Imported && !(r.Row != null && r.Row.InDradeZaAnySource)).ToList();
                    if (selected.Count == 0)
                    {
                        txtHeyexImportStatus.Text = alreadyCount.ToString(System.Globalization.CultureInfo.CurrentCulture) + " skipped, nothing new to import.";
                        UpdateHeyexSelectionControls();
                        return;
                    }
                }
            }
            mHeyexImportInFlight = true;
            UpdateHeyexBrowseEnabled();
            int done = 0;
            txtHeyexImportStatus.Text = "Importing 0 of " + selected.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + "…";
            // Each selected Sid must be unique, because ToDictionary throws on a duplicate key.
            // The map lets each outcome find its row in constant time.
            var bySid = selected.ToDictionary(row => row.Sid, row => row);
            // Progress<T> posts each report to the synchronization context captured when it is
            // created, so this callback can update the text block while the batch runs elsewhere.
            var progress = new Progress<HeyexImportOutcome>(o => {
                done++;
                txtHeyexImportStatus.Text = "Importing "
                    + done.ToString(System.Globalization.CultureInfo.CurrentCulture) + " of "
                    + selected.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + "…";
                // Outcomes are painted only if the same list generation is still shown, so rows
                // from a replaced list are not updated.
                if (tickedOnGeneration == mHeyexShownGeneration && bySid.TryGetValue(o.Sid, out var paintedRow)) paintedRow.ApplyImportOutcome(o);
            });
            try
            {
                // Run on a background thread so the window stays responsive for the
                // whole (potentially long) batch.
                HeyexImportSummary summary = await InUiSection("ConfigPage.Heyex.Import", () => Task.Run(() => HeyexConnectorService.Instance.ImportSelectedAsync(
                    selected.Select(r => r.Sid).ToList(), reimport, progress)));
                if (!summary.Ok)
                {
                    // For example, with a null FailureSentence and 2 imported, this reads "The
                    // import stopped. 2 imported before it stopped."
                    txtHeyexImportStatus.Text = (summary.FailureSentence ?? "The import stopped.")
                        + (summary.Imported > 0 ? " " + summary.Imported.ToString(System.Globalization.CultureInfo.CurrentCulture) + " imported before it stopped." : string.Empty);
                }
                else
                {
                    // Each count appears only when it is above zero. Imported 3, Skipped 1, Held 0
                    // and Failed 1 gives "3 imported, 1 skipped (see the row), 1 failed (see the
                    // row). They show in the gallery after the normal save."
                    txtHeyexImportStatus.Text = "Import at " + System.DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture)
                        + ": " + summary.Imported.ToString(System.Globalization.CultureInfo.CurrentCulture) + " imported"
                        + (summary.Skipped > 0 ? ", " + summary.Skipped.ToString(System.Globalization.CultureInfo.CurrentCulture) + " skipped (see the row)" : string.Empty)
                        + (summary.Held > 0 ? ", " + summary.Held.ToString(System.Globalization.CultureInfo.CurrentCulture) + " HEYEX was still writing at that moment (try them again in a minute)" : string.Empty)
                        + (summary.Failed > 0 ? ", " + summary.Failed.ToString(System.Globalization.CultureInfo.CurrentCulture) + " failed (see the row)" : string.Empty)
                        + "." + (summary.Imported > 0 ? " They show in the gallery after the normal save." : string.Empty);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is shown, not its message.
                txtHeyexImportStatus.Text = "Import failed (" + ex.GetType().Name + "). Send support log if it repeats.";
            }
            finally
            {
                using (App.EnterUiSection("ConfigPage.Heyex.ImportDone"))
                {
                    // This runs on success, failure and exception alike, so browsing is always
                    // re-enabled.
                    mHeyexImportInFlight = false;
                    UpdateHeyexBrowseEnabled();
                    foreach (HeyexRowVm row in selected)
                    {
                        // The cached cloud presence of each attempted entry is dropped, so the
                        // following reload computes it again.
                        if (row.Row != null && row.Row.Entry != null)
                            HeyexConnectorService.Instance.InvalidateCloudPresence(row.Row.Entry);
                    }
                }
                await RefreshHeyexUiAsync();
                // The flag is raised only after the summary text is written, and immediately
                // before the current page is reloaded.
                mHeyexKeepImportStatus = true;
                await RunHeyexListAsync(mHeyexPageIndex, false);
            }
        }

        private async Task ImportImageNet5SelectedAsync(List<ImageNet5ImageRowVm> selected)
        {
            if (mImageNet5ImportInFlight || selected == null || selected.Count == 0)
            {
                return;
            }
            var tickedOnGeneration = mImageNet5ShownGeneration;

            if (!App.aAutoSave)
            {
                txtImageNet5ImportStatus.Text = "Importing needs AutoSave turned on in DradeZa settings.";
                return;
            }
            // This mirrors the Heyex check, with AlreadyImported as the status that marks a row
            // present.
            int alreadyCount = selected.Count(r => r.Status == ImageNet5BrowseStatus.AlreadyImported || (r.Row != null && r.Row.InDradeZaAnySource));
            bool reimport = false;
            if (alreadyCount > 0)
            {
                var dialog = new Windows.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Already in DradeZa",
                    Content = new Windows.UI.Xaml.Controls.TextBlock
                    {
                        TextWrapping = Windows.UI.Xaml.TextWrapping.Wrap,
                        Text = alreadyCount.ToString(System.Globalization.CultureInfo.CurrentCulture)
                            + " of the " + selected.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)
                            + " selected scans are already in DradeZa (imported earlier, or the same scan came in another way). Import them again anyway? (They are converted again and go through DradeZa's normal save.)"
                    },
                    PrimaryButtonText = "Import again",
                    SecondaryButtonText = "Skip them",
                    CloseButtonText = "Cancel",
                    DefaultButton = Windows.UI.Xaml.Controls.ContentDialogButton.Close
                };
                var choice = await dialog.ShowAsync();
                // Cancel aborts with nothing changed; here Cancel is also the default button.
                if (choice == Windows.UI.Xaml.Controls.ContentDialogResult.None)
                {
                    return;
                }
                reimport = choice == Windows.UI.Xaml.Controls.ContentDialogResult.Primary;
                if (!reimport)
                {
                    foreach (var r2 in selected.Where(r => r.Status == ImageNet5BrowseStatus.AlreadyImported || (r.Row != null && r.Row.InDradeZaAnySource))) r2.IsSelected = false;
                    selected = selected.Where(r => r.Status != ImageNet5BrowseStatus.AlreadyImported && !(r.Row != null && r.Row.InDradeZaAnySource)).ToList();
                    if (selected.Count == 0)
                    {
                        txtImageNet5ImportStatus.Text = alreadyCount.ToString(System.Globalization.CultureInfo.CurrentCulture) + " skipped, nothing new to import.";
                        UpdateImageNet5SelectionControls();
                        return;
                    }
                }
            }
            // The study ids are taken from the final list, after any skipped rows have been
            // removed.
            var selectedStudyIds = selected.Select(r => r.Id).ToList();
            mImageNet5ImportInFlight = true;
            UpdateImageNet5BrowseEnabled();
            int done = 0;
            txtImageNet5ImportStatus.Text = "Importing 0 of " + selected.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + "…";
            var bySid = selected.ToDictionary(row => row.Sid, row => row);
            var progress = new Progress<ImageNet5ImportOutcome>(o => {
                done++;
                txtImageNet5ImportStatus.Text = "Importing "
                    + done.ToString(System.Globalization.CultureInfo.CurrentCulture) + " of "
                    + selected.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) + "…";
                // Each outcome's StudyId is looked up among the Sid keys. A match records the
                // outcome status against that row's Entry in ImageNet5UploadStateStore.
                if (bySid.TryGetValue(o.StudyId, out var paintedRow)) ImageNet5UploadStateStore.MarkProtected(paintedRow.Entry, o.Status);
            });
            Exception batchFailure = null;
            try
            {
                // Run on a background thread so the window stays responsive for the
                // whole (potentially long) batch.
                ImageNet5ImportSummary summary = await InUiSection("ConfigPage.ImageNet5.Import", () => Task.Run(() => _importService.ImportAsync(
                    CurrentImageNet5ConnectorSettings(), selectedStudyIds, reimport, progress)));
                if (!summary.Ok)
                {
                    txtImageNet5ImportStatus.Text = (summary.FailureSentence ?? "The import stopped.")
                        + (summary.Imported > 0 ? " " + summary.Imported.ToString(System.Globalization.CultureInfo.CurrentCulture) + " imported before it stopped." : string.Empty);
                }
                else
                {
                    txtImageNet5ImportStatus.Text = "Import at " + System.DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture)
                        + ": " + summary.Imported.ToString(System.Globalization.CultureInfo.CurrentCulture) + " imported"
                        + (summary.Skipped > 0 ? ", " + summary.Skipped.ToString(System.Globalization.CultureInfo.CurrentCulture) + " skipped (see the row)" : string.Empty)
                        + (summary.Held > 0 ? ", " + summary.Held.ToString(System.Globalization.CultureInfo.CurrentCulture) + " ImageNet5 was still writing at that moment (try them again in a minute)" : string.Empty)
                        + (summary.Failed > 0 ? ", " + summary.Failed.ToString(System.Globalization.CultureInfo.CurrentCulture) + " failed (see the row)" : string.Empty)
                        + "." + (summary.Imported > 0 ? " The scan still saves through DradeZa." : string.Empty);
                }
            }
            catch (Exception ex)
            {
                txtImageNet5ImportStatus.Text = "Import failed (" + ex.GetType().Name + ") — send support log if it repeats.";
                batchFailure = ex;
            }
            finally
            {
                // The using declaration disposes at the end of the finally block, so the UI
                // section covers only the flag reset and the controls update.
                using var importDone = App.EnterUiSection("ConfigPage.ImageNet5.ImportDone");
                mImageNet5ImportInFlight = false;
                UpdateImageNet5BrowseEnabled();
            }
            // The catch takes every exception, so execution reaches this refresh and reload after
            // any batch outcome unless the finally block itself throws.
            await RefreshImageNet5UiAsync();
            mImageNet5KeepImportStatus = true;
            await RunImageNet5ListAsync(mImageNet5PageIndex);
        }
    }
}
