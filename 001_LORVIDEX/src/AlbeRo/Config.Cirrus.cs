/*
 * Handles the CIRRUS toggle. Checking it calls the coordinator's authenticated-services start. If
 * the Cirrus connector is then running while App.aCirrusConnectorEnabled is off or StorageMgr
 * reports no authentication, the coordinator is asked to stop it. Unchecking runs only that
 * check-and-stop. Unlike the other connector toggles, these calls go straight to
 * ClientRuntimeCoordinator with no InUiSection wrapper.
 */
using AlbeRo.Classes;
using System;
using System.IO.Compression;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        #region Cirrus
        private async void CheckCirrus_Checked(object sender, RoutedEventArgs e)
        {
            await StartCirrusServicesAsync("User enabled CIRRUS by toggle");
            // Reached only if the start path completes without throwing, so the flag is set even
            // when that path stopped the connector again.
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckCirrus_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopCirrusServicesIfNeededAsync("User disabled CIRRUS by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartCirrusServicesAsync(string source)
        {
            await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            await Task.Yield();

            // The flag and authentication are never checked when the connector is not running,
            // because the method returns here first.
            if (!AlbeRo.Classes.CirrusConnectorService.IsRunningIfCreated)
                return;

            if (App.aCirrusConnectorEnabled && AlbeRo.Classes.StorageMgr.CheckIfAuthenticated())
                return;

            // The stop reason gets a suffix: source "User enabled CIRRUS by toggle" is passed as
            // "User enabled CIRRUS by toggle.AuthRecheck".
            await ClientRuntimeCoordinator.StopCirrusConnectorAsync(source + ".AuthRecheck");
        }

        private async Task StopCirrusServicesIfNeededAsync(string source)
        {
            if (!AlbeRo.Classes.CirrusConnectorService.IsRunningIfCreated)
                return;

            if (App.aCirrusConnectorEnabled && AlbeRo.Classes.StorageMgr.CheckIfAuthenticated())
                return;

            await ClientRuntimeCoordinator.StopCirrusConnectorAsync(source + ".AuthRecheck");
            // Yields only on the path that actually stopped; both early returns skip it.
            await Task.Yield();
        }
        #endregion
    }
}
