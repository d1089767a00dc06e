/*
 * Connects the connections dashboard's verify buttons, view-model change notifications and
 * worklist buttons to the view model and to the page's refresh and visual-state helpers. Each
 * verify click awaits a view-model verification, then re-reads the four connection kinds one after
 * another and reapplies the verify banner. ViewModel_PropertyChanged picks the helper to run by
 * property name. When the selected connection is an Optos, ImageNet5 or Heyex kind, it opens
 * ConfigPage at that kind's settings route. It sets mIsNavigatingToOptosSettings before
 * navigating, so later selection changes on this page do not navigate again.
 */
using System;
using System.ComponentModel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Models;
using AlbeRo.ViewModels;

namespace AlbeRo {
    public sealed partial class ConnectionsDashboardPage : Page {
        /// <summary>
        /// Verification runs before the refreshes so they read its results. Any exception is caught
        /// and ignored, so the remaining steps are skipped. Of these handlers, only this one passes
        /// true to ScheduleListenerStartupRefreshIfNeeded.
        /// </summary>
        private async void VerifyAllButton_Click(object sender, RoutedEventArgs e) {
            try {
                await ViewModel.VerifyAllConnectionsAsync();
                await RefreshOptosLocalConnectionAsync();
                await RefreshOptosAdvanceConnectionAsync();
                await RefreshImageNet5ConnectionAsync();
                await RefreshHeyexConnectionAsync();
                ApplyVerifyBannerVisualState();
                ScheduleListenerStartupRefreshIfNeeded(true);
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Works like the verify-all handler but verifies only the selection and schedules no
        /// listener refresh.
        /// </summary>
        private async void VerifySelectedButton_Click(object sender, RoutedEventArgs e) {
            try {
                await ViewModel.VerifySelectedAsync();
                await RefreshOptosLocalConnectionAsync();
                await RefreshOptosAdvanceConnectionAsync();
                await RefreshImageNet5ConnectionAsync();
                await RefreshHeyexConnectionAsync();
                ApplyVerifyBannerVisualState();
            } catch (Exception) {
            }
        }

        private async void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Ordinal comparison means each property name must match exactly, case included. One
            // notification can run several of the blocks below.
            if (string.Equals(e.PropertyName, "Connections", StringComparison.Ordinal)) {
                await RefreshOptosLocalConnectionAsync();
                await RefreshOptosAdvanceConnectionAsync();
                await RefreshImageNet5ConnectionAsync();
                await RefreshHeyexConnectionAsync();
            }

            if (string.Equals(e.PropertyName, "VerifyBannerKind", StringComparison.Ordinal)
                || string.Equals(e.PropertyName, "VerifyBannerVisibility", StringComparison.Ordinal)
                || string.Equals(e.PropertyName, "VerifyActionDetail", StringComparison.Ordinal)) {
                ApplyVerifyBannerVisualState();
            }

            if (string.Equals(e.PropertyName, "ActiveSection", StringComparison.Ordinal)) {
                ApplySideNavSelection();
            }

            if (string.Equals(e.PropertyName, "AgentStatusKind", StringComparison.Ordinal)) {
                ApplyHelperVisualState();
            }

            if (string.Equals(e.PropertyName, "LoadError", StringComparison.Ordinal)
                || string.Equals(e.PropertyName, "ConnectionActionDetail", StringComparison.Ordinal)) {
                ApplyQuietLines();
            }

            // Kinds are compared ignoring case. A null selection gives a null kind. Both Optos
            // kinds share OptosLocalSettingsRoute. The return skips the ImageNet5 and Heyex
            // checks, which the flag would also block.
            if (string.Equals(e.PropertyName, "SelectedConnection", StringComparison.Ordinal) && !mIsNavigatingToOptosSettings) {
                if (string.Equals(ViewModel.SelectedConnection?.Kind, OptosLocalConnectionKind, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ViewModel.SelectedConnection?.Kind, OptosAdvanceConnectionKind, StringComparison.OrdinalIgnoreCase)) {
                    mIsNavigatingToOptosSettings = true;
                    Frame.Navigate(typeof(ConfigPage), OptosLocalSettingsRoute);
                    return;
                }
            }

            if (string.Equals(e.PropertyName, "SelectedConnection", StringComparison.Ordinal) && !mIsNavigatingToOptosSettings) {
                // Reached only when the first check did not navigate. It sends ImageNet5
                // selections to their own route.
                if (string.Equals(ViewModel.SelectedConnection?.Kind, ImageNet5ConnectionKind, StringComparison.OrdinalIgnoreCase)) {
                    mIsNavigatingToOptosSettings = true;
                    Frame.Navigate(typeof(ConfigPage), ImageNet5SettingsRoute);
                    return;
                }
            }

            if (string.Equals(e.PropertyName, "SelectedConnection", StringComparison.Ordinal) && !mIsNavigatingToOptosSettings) {
                // This is the last check, so no return is needed after navigating.
                if (string.Equals(ViewModel.SelectedConnection?.Kind, HeyexConnectionKind, StringComparison.OrdinalIgnoreCase)) {
                    mIsNavigatingToOptosSettings = true;
                    Frame.Navigate(typeof(ConfigPage), HeyexSettingsRoute);
                }
            }
        }

        private async void AddWorklistPatientIdButton_Click(object sender, RoutedEventArgs e) {
            // The row comes from the clicked element's DataContext. A sender that is not a
            // FrameworkElement, or one bound to another type, gives null and the click does
            // nothing.
            var row = (sender as FrameworkElement)?.DataContext as ConnectionDashboardWorklistLeftOutRow;
            // The click is also ignored while the view model reports that saving a worklist
            // patient ID is not allowed.
            if (row == null || !ViewModel.CanSaveWorklistPatientId) {
                return;
            }

            await ViewModel.AddWorklistPatientIdAsync(row);
        }

        /// <summary>
        /// Unlike the verify handlers, these worklist handlers catch no exceptions from the awaited
        /// view-model calls.
        /// </summary>
        private async void ApplyMwlPresetButton_Click(object sender, RoutedEventArgs e) {
            await ViewModel.ApplySelectedMwlPresetAsync();
        }

        private async void ClearWorklistCacheButton_Click(object sender, RoutedEventArgs e) {
            await ViewModel.ClearWorklistCacheAsync();
        }

        private async void DeleteMwlCallingAeRuleButton_Click(object sender, RoutedEventArgs e) {
            await ViewModel.DeleteSelectedMwlCallingAeRuleAsync();
        }

        private async void DeleteMwlPresetButton_Click(object sender, RoutedEventArgs e) {
            await ViewModel.DeleteSelectedMwlPresetAsync();
        }

        private async void OpenMwlPresetEditorButton_Click(object sender, RoutedEventArgs e) {
            // The diagnostic entry is awaited before the editor dialog opens, so it is recorded
            // even if the dialog fails.
            await App.AppendSupportDiagnosticAsync("ConnectionsDashboard", "stage=mwl-preset-editor-clicked", null);
            await ShowWorklistPresetEditorDialogAsync();
        }

        private async void RefreshWorklistButton_Click(object sender, RoutedEventArgs e) {
            await ViewModel.RefreshLocalWorklistAsync();
        }

        private async void ReloadWorklistButton_Click(object sender, RoutedEventArgs e) {
            await ViewModel.ReloadSelectedWorklistCachedRowAsync();
        }
    }
}
