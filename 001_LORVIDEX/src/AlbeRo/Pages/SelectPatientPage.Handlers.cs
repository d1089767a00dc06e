using System;
using System.Threading.Tasks;
using AlbeRo.Classes;
using AlbeRo.Entities;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace AlbeRo
{
    /// <summary>The select-patient page's handlers the view wires that no other piece holds: sort headers, a row's schedule state, the location box, DICOM hub and help.</summary>
    public sealed partial class SelectPatientPage : Page
    {
        // ---- sort headers ----

        private void txtSortExam_Tapped(object sender, TappedRoutedEventArgs e)
        {
            SortListBy("exam");
        }

        private void txtSortSaved_Tapped(object sender, TappedRoutedEventArgs e)
        {
            SortListBy("saved");
        }

        /// <summary>Sorts the rows shown by <paramref name="sort"/>: newest first, a second tap on the same header turns the order round.</summary>
        private void SortListBy(string sort)
        {
            mSortAscending = mActiveSort == sort && !mSortAscending;
            mActiveSort = sort;
            mPatients = SortPatientsByCurrentSort(mPatients);
            listViewResults.ItemsSource = mPatients;
        }

        // ---- a row's schedule button ----

        private void btnScheduleToggle_Loaded(object sender, RoutedEventArgs e)
        {
            ShowScheduleState(sender as Button);
        }

        private void btnScheduleToggle_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            ShowScheduleState(sender as Button);
        }

        /// <summary>Shows whether the row's patient is on today's worklist.</summary>
        private void ShowScheduleState(Button button)
        {
            if (button?.DataContext is Patient p)
            {
                ApplyScheduleToggleVisual(button, mScheduledTodayIds.Contains(p.Id));
            }
        }

        // ---- location ----

        /// <summary>Fills the location box with the tenant's locations, the signed-in one picked.</summary>
        private async Task LoadLocations()
        {
            try
            {
                await StorageMgr.Instance.CallDataStoreAsync(StorageMgr.DataStoreMethod.LoadLocationsAsync, new DataStoreMethodArgs());
                comboLocations.ItemsSource = StorageMgr.Instance.Locations;
                comboLocations.SelectedItem = await StorageMgr.Instance.GetLocationAsync(App.aLocationId);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.LoadLocations failed", ex);
            }
        }

        /// <summary>Switches to the picked location (kept as the default), loads its modalities and devices and shows its patients.</summary>
        private async void comboLocations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(comboLocations.SelectedItem is Location location)
                || (Guid.TryParse(App.aLocationId, out Guid currentId) && currentId == location.Id))
            {
                return;
            }

            App.aLocationId = ConfigService.RestoreDefaultLocationId(location.Id.ToString());
            try
            {
                await StorageMgr.Instance.InitializeAsync();
                await SearchForTodaysPatients();
                await LoadActivityFeed();
                await LoadDeviceStats(false);
            }
            catch (Exception ex)
            {
                App.LogTelemetry("SelectPatientPage.LocationSwitch failed", ex);
            }
        }

        // ---- action bar ----

        private void btnActionBarGlobalDicomHub_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalNavToPage(Frame, typeof(DicomHubSummaryPage));
        }

        private void menuActionBarGlobalMoreHelp_Click(object sender, RoutedEventArgs e)
        {
            GlobalHandlers.GlobalSettingsButtonHandler();
        }
    }
}
