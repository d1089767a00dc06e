/*
 * Click handlers for the OptosAdvance section of the config page. Each handler hands its button
 * press to a page-level helper that probes the index database, pages through the visit list, opens
 * a cloud link or starts an import. The list handlers work from the stored mOptosAdvancePageIndex,
 * and the picker sets the browse window before it reloads from page zero. The row buttons read
 * their visit from the element's DataContext and act only when that visit has a cloud patient id.
 * The import handlers check mOptosAdvanceImportInFlight, so a second import does not start while
 * one is running.
 */
using AlbeRo.Classes;
using LORVIDEX.Core.OptosAdvance;

using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Probes the index through InUiSection, then refreshes the settings UI and then the look.
        /// The button stays disabled for the whole sequence and is re-enabled in finally, even when
        /// a step throws and the empty catch swallows the exception.
        /// </summary>
        private async void OptosAdvanceTestIndexBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Only the status text is null-checked, so the orange "checking" message is skipped if
            // that element is missing, while the button is still used below.
            if (txtOptosAdvanceIndex != null)
            {
                txtOptosAdvanceIndex.Text = $"Checking OptosAdvance's database at {App.aOptosAdvanceIndexServer} / {App.aOptosAdvanceIndexDatabase}...";
                txtOptosAdvanceIndex.Foreground = new SolidColorBrush(Colors.Orange);
                txtOptosAdvanceIndex.Visibility = Visibility.Visible;
            }
            btnOptosAdvanceTestIndex.IsEnabled = false;
            try
            {
                await InUiSection("ConfigPage.OptosAdvance.ProbeIndex", () => OptosAdvanceConnectorService.Instance.ProbeIndexNowAsync());
                await RefreshOptosAdvanceUiAsync();
                await RefreshOptosAdvanceLookAsync();
            }
            catch { }
            finally
            {
                btnOptosAdvanceTestIndex.IsEnabled = true;
            }
        }

        private async void OptosAdvancePickerBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
                return;

            // The button's Tag string selects the browse window. The window buttons are updated
            // before the reload so that their state matches the list being fetched.
            mOptosAdvanceWindow = OptosAdvanceBrowse.WindowFromTag(btn.Tag as String);
            ApplyOptosAdvanceWindowButtons();
            await RunOptosAdvanceListAsync(0);
        }

        private async void OptosAdvanceListRefreshBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(0);
        }

        private async void OptosAdvanceListPrevBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            // The index is shifted without a bound check here, so from page 3 this requests page
            // 2, and from page 0 it passes -1.
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex - 1);
        }

        private async void OptosAdvanceListNextBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex + 1);
        }

        private async void OptosAdvanceStatusOption_Click(object sender, RoutedEventArgs e)
        {
            // A null card view maps to None, which matches no case, so the click then does
            // nothing.
            switch (mOptosAdvanceCardView == null ? OptosAdvanceCardButton.None : mOptosAdvanceCardView.StatusButton)
            {
                case OptosAdvanceCardButton.OpenSqlServer:
                    OpenOptosAdvanceSetting(cmbOptosAdvanceIndexServer);
                    break;
                case OptosAdvanceCardButton.OpenDatabase:
                    OpenOptosAdvanceSetting(txtOptosAdvanceIndexDatabase);
                    break;
                case OptosAdvanceCardButton.OpenSignIn:
                    OpenOptosAdvanceSetting(cmbOptosAdvanceIndexAuthMode);
                    break;
                case OptosAdvanceCardButton.OpenLogin:
                    OpenOptosAdvanceSetting(txtOptosAdvanceIndexLogin);
                    break;
                case OptosAdvanceCardButton.OpenPassword:
                    OpenOptosAdvanceSetting(pwdOptosAdvanceIndexPassword);
                    break;
                case OptosAdvanceCardButton.UseThisFolder:
                    // Runs the folder chooser from the status line, passing true and the
                    // "status-line" label.
                    await ChooseOptosAdvanceFolderAsync(true, "status-line");
                    break;
            }
        }

        private async void OptosAdvanceImportLinkBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            var row = btn == null ? null : btn.DataContext as OptosAdvanceVisitVm;

            // Opens the visit's image by passing CloudImageId along with the patient id. The
            // profile handler below passes null for the image instead.
            if (row != null && row.Row != null && row.Row.CloudPatientId != null)
                await OpenOptosAdvanceCloudLinkAsync(row.Row.CloudPatientId.Value, row.Row.CloudImageId);
        }

        private async void OptosAdvanceImportProfileLinkBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            var row = btn == null ? null : btn.DataContext as OptosAdvanceVisitVm;

            if (row != null && row.Row != null && row.Row.CloudPatientId != null)
                await OpenOptosAdvanceCloudLinkAsync(row.Row.CloudPatientId.Value, null);
        }

        /// <summary>
        /// Reloads the current page rather than page zero, so the user keeps their place after
        /// imports change row states.
        /// </summary>
        private async void OptosAdvanceRefreshAlreadyBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            await RunOptosAdvanceListAsync(mOptosAdvancePageIndex);
        }

        private async void OptosAdvanceImportPickBtn_ClickAsync(object sender, RoutedEventArgs e)
        {
            // A second bulk import is ignored with no message while one is in flight. The card
            // button below reports the same case to the user instead.
            if (mOptosAdvanceImportInFlight)
                return;

            var rows = OptosAdvanceSelectedRows();
            if (rows.Count == 0)
            {
                txtOptosAdvanceImportStatus.Text = "Tick at least one visit.";
                return;
            }

            await ImportOptosAdvanceRowsAsync(rows);
        }

        private async void OptosAdvanceCardOpen_ClickAsync(object sender, RoutedEventArgs e)
        {
            FrameworkElement btn = sender as FrameworkElement;
            OptosAdvanceVisitVm row = btn == null ? null : btn.DataContext as OptosAdvanceVisitVm;
            if (row == null || row.Row == null || row.Row.CloudPatientId == null)
                return;
            await OpenOptosAdvanceCloudLinkAsync(row.Row.CloudPatientId.Value, row.Row.CloudImageId);
        }

        private async void OptosAdvanceCardPrimary_ClickAsync(object sender, RoutedEventArgs e)
        {
            if (mOptosAdvanceImportInFlight)
            {
                txtOptosAdvanceImportStatus.Text = "An import is already running; this visit can go next.";
                return;
            }

            var btn = sender as FrameworkElement;
            var row = btn == null ? null : btn.DataContext as OptosAdvanceVisitVm;
            if (row == null || !row.CanImport)
                return;

            // Wraps the single card row in a list so it takes the same import path as ticked rows.
            // The row is imported only when CanImport allows it.
            await ImportOptosAdvanceRowsAsync(new List<OptosAdvanceVisitVm>{ row });
        }
    }
}
