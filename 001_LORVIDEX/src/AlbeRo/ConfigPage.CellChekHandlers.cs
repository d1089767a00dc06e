/*
 * Handles the configuration page's CellChek controls and browse table, and runs throttled
 * automatic HEYEX reads and the follow-up after a background HEYEX refresh. The connector toggle
 * saves its state to app settings and then does one of three things: stops the connector, asks for
 * a folder when no root grant exists, or starts it. The stop and start paths then refresh the
 * status. Paging, filter and reload handlers all call LoadCellChekPageAsync with a page index. The
 * open buttons take their patient or line from the sender's DataContext.
 */
using LORVIDEX.Core.Garvilia;
using AlbeRo.Classes;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>HEYEX is read automatically, at most once per
        /// cooldown interval.  No-op unless an HEYEX link root is already
        /// granted.</summary>
        private async Task HeyexAutoFindIfDueAsync()
        {
            // Skips the read while a picker, a use or a find is in flight, when the patient
            // gateway is off, or when no HEYEX root grant exists.
            if (mHeyexPickerActive ||
                mHeyexUseInFlight ||
                !App.aHeyexPatientGatewayEnabled ||
                !ConfigService.HasHeyexRootGrant() ||
                mHeyexFindInFlight)
            {
                // If a running find has already been asked to cancel, a rerun is flagged so that
                // this request is not simply lost.
                if (mHeyexFindInFlight && mHeyexFindCancelRequested)
                    mHeyexFindRerunWanted = true;
                return;
            }
            long utcNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long lastTicks = Volatile.Read(ref sHeyexAutoFindUtcTicks);
            // A stored value of zero means no automatic read has run yet, so it always proceeds.
            // Otherwise a call arriving before the last stamp plus HeyexAutoFindInterval returns
            // without reading.
            if (lastTicks != 0 && (utcNow - lastTicks) < HeyexAutoFindInterval.Ticks)
                return;
            // The stamp is written before awaiting. Calls made during the find, or after it fails,
            // are therefore throttled too.
            Volatile.Write(ref sHeyexAutoFindUtcTicks, utcNow);
            await RunHeyexFindAsync(true);
        }

        private async void RefreshHeyexAfterBackgroundFindAsync(
            System.Threading.Tasks.Task<HeyexBrowseRefreshOutcome> refresh, bool asked)
        {
            // A second call with the task already being watched returns, so each refresh task is
            // awaited by only one call.
            if (ReferenceEquals(mHeyexBackgroundRefresh, refresh))
                return;
            mHeyexBackgroundRefresh = refresh;
            try
            {
                HeyexBrowseRefreshOutcome outcome;
                // Resuming on the captured context lets the code below update page fields and
                // reload the list.
                try { outcome = await refresh.ConfigureAwait(true); }
                catch (Exception exception)
                {
                    App.LogTelemetry("ConfigPage.HeyexAutoFind", exception, null, null);
                    // A failed refresh gives a null outcome. That suppresses the message but still
                    // reloads the list.
                    outcome = null;
                }
                // If a newer refresh replaced this one while it was awaited, this stale one leaves
                // the UI alone.
                if (!ReferenceEquals(mHeyexBackgroundRefresh, refresh))
                    return;
                mHeyexBackgroundRefresh = null;
                // An ASKED refresh reports what actually happened to
                // the sites — otherwise the press leaves no visible trace.  A
                // passive auto-refresh stays silent.
                if (asked && outcome != null && outcome.Note == null)
                    mHeyexRefreshedWords = outcome.Changed
                        ? " HEYEX read again just now."
                        : " HEYEX read again just now: nothing new.";
                // Reloads the current page without rebuilding the index.
                await RunHeyexListAsync(mHeyexPageIndex, refreshIndex: false);
            }
            catch (Exception exception)
            {
                App.LogTelemetry("ConfigPage.HeyexAutoFind", exception, null, null);
            }
        }

        private async void OnCellChekConnectorToggled(object sender, RoutedEventArgs e)
        {
            // While the toggle is being set from code, changes are ignored and nothing is saved.
            if (mCellChekHydrating)
                return;

            try
            {
                App.aCellChekConnectorEnabled = toggleCellChekConnector.IsOn;
                // The setting is stored as the strings "true" or "false", not as a boolean.
                mAppSettings.Values["cellchekconnectorenabled"] = App.aCellChekConnectorEnabled ? "true" : "false";

                if (!App.aCellChekConnectorEnabled)
                {
                    await InUiSection("ConfigPage.CellChek.Stop",
                        () => ClientRuntimeCoordinator.StopCellChekConnectorAsync("ConfigPage.CellChekToggle"));
                    await RefreshCellChekStatus();
                    return;
                }

                // Switching on without a folder grant only opens the folder choice. This handler
                // neither starts the connector nor refreshes the status.
                if (!ConfigService.HasCellChekRootGrant())
                {
                    await ChooseCellChekFolderAsync();
                    return;
                }

                await EnsureCellChekConnectorStartedAsync("ConfigPage.CellChekToggle");
                await RefreshCellChekStatus();
            }
            catch (Exception exception)
            {
                App.LogTelemetry("CellChek watching switch failed", exception, null, null);
                txtCellChekHealth.Text = "CellChek watching could not be switched just now (" + exception.GetType().Name + "). Switch it off and on again; if it stays, restart DradeZa.";
            }
        }

        private async void OnCellChekFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem selectedItem = cmbCellChekFilter == null ? null : cmbCellChekFilter.SelectedItem as ComboBoxItem;
            // Changes made while hydrating, before the table is wired, or to an item whose Tag is
            // not a filter are ignored.
            if (mCellChekFilterHydrating || !mCellChekTableWired || selectedItem == null || !(selectedItem.Tag is CellChekBrowseFilter))
                return;

            mCellChekFilter = (CellChekBrowseFilter)selectedItem.Tag;
            // A new filter always restarts at the first page.
            await LoadCellChekPageAsync(0);
        }

        private async void OnCellChekRefreshRequested(object sender, RoutedEventArgs e)
        {
            // When the window is hidden, only the first table load is run, through the table gate.
            if (IsAppWindowVisible())
            {
                await RefreshCellChekNowAsync();
                return;
            }

            if (!mCellChekListLoadedOnce)
                await RunCellChekTableGateSafelyAsync();
        }

        private async void OnCellChekNextPageClick(object sender, RoutedEventArgs e)
        {
            // The target index is computed from mCellChekPageIndex and passed to
            // LoadCellChekPageAsync as it stands.
            await LoadCellChekPageAsync(mCellChekPageIndex + 1);
        }

        private async void OnCellChekPatientOpenClick(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            CellChekPatientVm patient = element == null ? null : element.DataContext as CellChekPatientVm;
            if (patient == null)
                return;

            // Passing no image id opens the patient without naming a particular picture.
            await OpenCellChekPatientInDradeZaAsync(patient, null);
        }

        private async void OnCellChekLineOpenClick(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            CellChekLineVm line = element == null ? null : element.DataContext as CellChekLineVm;
            // Report lines, lines without an owner and pictures without a cloud image id do
            // nothing.
            if (line == null || line.IsReport || line.Owner == null || !line.Picture.CloudImageId.HasValue)
                return;

            await OpenCellChekPatientInDradeZaAsync(line.Owner, line.Picture.CloudImageId);
        }

        private async void OnCellChekPreviousPageClick(object sender, RoutedEventArgs e)
        {
            await LoadCellChekPageAsync(mCellChekPageIndex - 1);
        }

        private async void OnCellChekReloadPageClick(object sender, RoutedEventArgs e)
        {
            await LoadCellChekPageAsync(mCellChekPageIndex);
        }

        private async void OnCellChekFirstPageClick(object sender, RoutedEventArgs e)
        {
            await LoadCellChekPageAsync(0);
        }
    }
}
