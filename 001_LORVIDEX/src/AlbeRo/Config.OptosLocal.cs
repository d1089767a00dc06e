/*
 * Handles the OptosLocal toggle. Checking it runs the coordinator's authenticated-services start
 * inside a UI section, then stops OptosLocalConnectorService.Instance if it is running while
 * App.aOptosLocalConnectorEnabled is off or StorageMgr reports no authentication. Unchecking
 * performs only that conditional stop. Both handlers set DidMigrateFromSettings once their awaited
 * work finishes, and the stop section uses the name "ConfigPage.OptosLocal.Stop" on both paths.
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
        #region OptosLocal Connector
        private async void CheckOptosLocal_Checked(object sender, RoutedEventArgs e)
        {
            await StartOptosLocalServicesAsync("User enabled OptosLocal by toggle");
            // Set after the start path regardless of whether it stopped the connector again;
            // skipped if that path throws.
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckOptosLocal_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopOptosLocalServicesIfNeededAsync("User disabled OptosLocal by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartOptosLocalServicesAsync(string source)
        {
            await InUiSection("ConfigPage.OptosLocal.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            await Task.Yield();

            // When the instance is not running the method returns, so no stop is issued and
            // authentication is not checked.
            if (!OptosLocalConnectorService.Instance.IsRunning)
                return;

            // Example: flag true and authenticated keeps the connector. Flag true without
            // authentication, or flag false, leads to the stop below.
            if (App.aOptosLocalConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.OptosLocal.Stop", async () => await OptosLocalConnectorService.Instance.StopAsync(source));
        }

        private async Task StopOptosLocalServicesIfNeededAsync(string source)
        {
            if (!OptosLocalConnectorService.Instance.IsRunning)
                return;

            if (App.aOptosLocalConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.OptosLocal.Stop", async () => await OptosLocalConnectorService.Instance.StopAsync(source));
            // Yields only after an actual stop.
            await Task.Yield();
        }
        #endregion
    }
}
