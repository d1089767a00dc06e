/*
 * Event handlers for the patient selection page that pass button clicks and key presses to search
 * routines kept elsewhere in this partial class. The MRN, sex, date of birth and search-string
 * boxes run a full search on Enter. Quick search waits for a pause in typing through a
 * DispatcherTimer, or runs at once on Enter. Shared fields hold the timer, a generation counter,
 * the last query and whether quick search currently fills the list.
 */
using System;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

// The Page item template is documented at http://go.microsoft.com/fwlink/?LinkId=234238

namespace AlbeRo
{
    public sealed partial class SelectPatientPage : Page
    {
        private async void todaysPatientsButton_Click(object sender, RoutedEventArgs e)
        {
            await SearchForTodaysPatients();
        }

        private async void todayActivityButton_Click(object sender, RoutedEventArgs e)
        {
            // Quick search state is dropped before a different list replaces the results.
            ForgetQuickSearch();
            await ShowTodayActivityPatients();
        }

        private async void unsavedPatientsButton_Click(object sender, RoutedEventArgs e)
        {
            ForgetQuickSearch();
            await ShowUnsavedPatients();
        }

        private async void searchAllLocationsButton_Click(object sender, RoutedEventArgs e)
        {
            // The wider scope is set for this session and also saved in the settings, and the
            // prompt that offered it is hidden.
            App.aSearchAllLocations = true;
            mAppSettings.Values["searchalllocations"] = "true";
            searchAllLocationsMessage.Visibility = Visibility.Collapsed;

            // A quick "All locations" stays quick — rerun today's filter with
            // the wider locations rather than leaving quick search entirely.
            if (TryRerunQuickSearchWider()) return;
            // Reached only when no quick search could be rerun, so a full search runs with the
            // wider scope.
            await SearchForPatients(true);
        }
        //************************************************************************
        //*
        //*    Function Name: activityFeedHeader_Tapped
        //*    Description:   Refresh the scheduled-patient activity feed.
        //*

        private async void activityFeedHeader_Tapped(object sender, TappedRoutedEventArgs e)
        {
            txtActivityFeedHeader.Text = "Refreshing...";
            // Taps are disabled while loading so repeated taps cannot start overlapping loads.
            txtActivityFeedHeader.IsTapEnabled = false;
            try
            {
                try { await LoadActivityFeed(); } catch { /* the activity feed is best-effort */ }
            }
            finally
            {
                // Runs even if loading fails, so the header never stays untappable. The text is
                // not restored here.
                txtActivityFeedHeader.IsTapEnabled = true;
            }
        }
        //************************************************************************
        //*
        //*    Function Name: RefreshDeviceStatsButton_Click
        //*    Description:   Re-read this device's entry on the server.
        //*

        private async void RefreshDeviceStatsButton_Click(object sender, RoutedEventArgs e)
        {
            try { await LoadDeviceStats(true); } catch { /* device stats are best-effort */ }
        }

        private async void txtSearchString_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
                await SearchForPatients(true);
        }

        private async void txtSexSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
                await SearchForPatients(true);
        }

        private async void txtDobSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
                await SearchForPatients(true);
        }

        private async void clearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            await SearchForTodaysPatients();
        }

        private async void txtMrnSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
                await SearchForPatients(true);
        }

        private async void txtQuickSearch_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter) return;
            // Marking the key handled keeps Enter from reaching other handlers.
            e.Handled = true;
            // Stopping the pending pause timer stops the same query from running a second time
            // when the timer ticks.
            mQuickSearchTimer?.Stop();
            try
            {
                await RunQuickSearchAsync(QuickSearchText(), 1);
            }
            catch (Exception exc)
            {
                App.LogTelemetry("SelectPatientPage.QuickSearch enter failed", exc, null, null);
            }
        }

        private async void txtQuickSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text the code sets itself is recorded here so that its TextChanged is skipped. The
            // record is used once and then cleared, whether or not it matches.
            string quietText = mQuietQuickSearchText;
            mQuietQuickSearchText = null;
            if (quietText != null &&
                string.Equals(txtQuickSearch.Text ?? string.Empty, quietText, StringComparison.Ordinal))
                return;

            // The timer is created the first time it is needed, and its Tick handler is attached
            // only then.
            if (mQuickSearchTimer == null)
            {
                mQuickSearchTimer = new DispatcherTimer { Interval = QuickSearchPause };
                mQuickSearchTimer.Tick += QuickSearchTimer_Tick;
            }
            // Every change restarts the pause. Typing "smi" quickly therefore runs one search,
            // after the last key.
            mQuickSearchTimer.Stop();

            string query = QuickSearchText();
            if (query.Length >= 2)
            {
                mQuickSearchTimer.Start();
                return;
            }
            // A single character cancels any pending search and runs nothing new.
            if (query.Length != 0) return;

            // Clearing the box moves the generation on and forgets the last query and the static
            // memory.
            mQuickSearchGeneration++;
            mLastQuickSearchQuery = null;
            sQuickSearchMemory = null;
            // Today's list is reloaded only if quick search results currently fill the list.
            if (!mQuickSearchOwnsList) return;
            try
            {
                await SearchForTodaysPatients();
            }
            catch (Exception exc)
            {
                App.LogTelemetry("SelectPatientPage.QuickSearch clear failed", exc, null, null);
            }
        }
    }
}
