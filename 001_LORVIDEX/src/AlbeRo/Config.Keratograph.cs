/*
 * Handles the Keratograph toggle. Checking it runs the coordinator's authenticated-services start
 * inside a UI section, then stops the Keratograph connector again when it is running and either
 * App.aKeratographConnectorEnabled is off or StorageMgr reports no authentication. Unchecking runs
 * only that conditional stop. The connector is reached through static members, and both handlers
 * set DidMigrateFromSettings only after their awaited work completes.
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
        #region Keratograph Connector
        private async void CheckKeratograph_Checked(object sender, RoutedEventArgs e)
        {
            await StartKeratographServicesAsync("User enabled Keratograph by toggle");
            // Set whether the start path left the connector running or stopped it again; an
            // exception in that path skips this assignment.
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckKeratograph_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopKeratographServicesIfNeededAsync("User disabled Keratograph by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartKeratographServicesAsync(string source)
        {
            await InUiSection("ConfigPage.Keratograph.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            // Moves the checks below into a later continuation after the start section completes.
            await Task.Yield();

            // Nothing is stopped and authentication is not queried when the connector is not
            // running.
            if (!KeratographConnectorService.IsRunningIfCreated)
                return;

            // Example: running, flag true and authenticated returns here. Running with the flag
            // true but unauthenticated proceeds to the stop.
            if (App.aKeratographConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.Keratograph.Stop", async () => await KeratographConnectorService.StopAsync(source));
        }

        private async Task StopKeratographServicesIfNeededAsync(string source)
        {
            if (!KeratographConnectorService.IsRunningIfCreated)
                return;

            if (App.aKeratographConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.Keratograph.Stop", async () => await KeratographConnectorService.StopAsync(source));
            // Yields only after a stop; the early returns skip it.
            await Task.Yield();
        }
        #endregion
    }
}
