// Handlers the settings view names for controls whose work lives elsewhere in the page: EyeSuite's "Send from this
// office", the trial mode and TrialKit switches (saved as the App settings the services read), the TrialKit check's
// details and closing the device pane. Each only calls what is already there.
using System;
using AlbeRo.Classes;
using LORVIDEX.Core.Trial;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>"Send from this office" (button and link): the office-confirm dialog, then the connector's confirm.</summary>
        private async void EyeSuiteSendFromThisOffice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ConfirmEyeSuitePauseResumeAsync();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite send from this office failed", ex, null, null);
            }
        }

        /// <summary>Trial mode: stores the trial-subject mapping switched on or off.</summary>
        private void TrialMode_Toggled(object sender, RoutedEventArgs e)
        {
            if (mTrialSettingsHydrating)
            {
                return;
            }
            TrialSubjectMappingPreset preset = App.aTrialSubjectPreset ?? TrialSubjectMappingPreset.CreateDefault();
            preset.IsEnabled = toggleTrialMode.IsOn;
            App.aTrialSubjectPreset = preset;
            UpdateTrialPreview();
        }

        /// <summary>"Visits may come in any order": stores the mapping's flexible example matching.</summary>
        private void TrialAnyOrder_Click(object sender, RoutedEventArgs e)
        {
            if (mTrialSettingsHydrating)
            {
                return;
            }
            TrialSubjectMappingPreset preset = App.aTrialSubjectPreset ?? TrialSubjectMappingPreset.CreateDefault();
            preset.FlexibleExampleMatching = chkTrialAnyOrder.IsChecked == true;
            App.aTrialSubjectPreset = preset;
            UpdateTrialPreview();
        }

        /// <summary>TrialKit sync: stores the switch and shows its settings while on.</summary>
        private void TrialKitSync_Toggled(object sender, RoutedEventArgs e)
        {
            if (mTrialSettingsHydrating)
            {
                return;
            }
            App.aTrialKitEnabled = toggleTrialKitSync.IsOn;
            panelTrialKitDetails.Visibility = toggleTrialKitSync.IsOn ? Visibility.Visible : Visibility.Collapsed;
            UpdateTrialRailState();
        }

        /// <summary>Shows or hides the technical report of the last TrialKit check.</summary>
        private void TrialKitTestDetails_Click(object sender, RoutedEventArgs e)
        {
            txtTrialKitTestDetails.Visibility = txtTrialKitTestDetails.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Closes the device pane that btnCloseDevicePane_Click opens.</summary>
        private void CloseDevicePane_Click(object sender, RoutedEventArgs e)
        {
            DevicePane.Visibility = Visibility.Collapsed;
            btnCloseDevicePane.Visibility = Visibility.Collapsed;
            btnOpenDevicePane.Visibility = Visibility.Visible;
            if (gridDevicesWorkspace?.ColumnDefinitions?.Count > 0)
            {
                gridDevicesWorkspace.ColumnDefinitions[0].Width = new GridLength(0);
            }
        }
    }
}
