/*
 * Handles the EyeSuite toggle. Checking it runs the coordinator's authenticated-services start
 * inside a named UI section, then stops EyeSuiteConnectorService again unless
 * App.aEyeSuiteConnectorEnabled is set and StorageMgr reports authentication. Unchecking applies
 * only that stop check. Both handlers set DidMigrateFromSettings after their awaited work, and the
 * stop section reuses the name "ConfigPage.EyeSuite.Stop" on both paths.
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
        #region EyeSuite Connector
        private async void CheckEyeSuite_Checked(object sender, RoutedEventArgs e)
        {
            await StartEyeSuiteServicesAsync("User enabled EyeSuite by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckEyeSuite_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopEyeSuiteServicesIfNeededAsync("User disabled EyeSuite by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartEyeSuiteServicesAsync(string source)
        {
            await InUiSection("ConfigPage.EyeSuite.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            // After this yield the running state and flags are read in a later continuation, not
            // synchronously at the end of the start section.
            await Task.Yield();

            // A not-running connector ends the method, so no stop is issued and authentication is
            // not queried.
            if (!EyeSuiteConnectorService.IsRunningIfCreated)
                return;

            // Keeping the connector needs both conditions. Example: flag true and authenticated
            // returns here; flag true and unauthenticated goes on to the stop.
            if (App.aEyeSuiteConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.EyeSuite.Stop", async () => await EyeSuiteConnectorService.StopAsync(source));
        }

        private async Task StopEyeSuiteServicesIfNeededAsync(string source)
        {
            if (!EyeSuiteConnectorService.IsRunningIfCreated)
                return;

            if (App.aEyeSuiteConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.EyeSuite.Stop", async () => await EyeSuiteConnectorService.StopAsync(source));
            await Task.Yield();
        }
        #endregion
    }
}
