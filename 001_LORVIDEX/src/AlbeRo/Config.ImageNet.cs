/*
 * Handles the ImageNet 5.0 toggle. Checking it runs the coordinator's authenticated-services start
 * in a UI section, then stops ImageNet5ConnectorService.Instance again if it is running and the
 * keep-running condition fails. That condition is that either App.aImageNet5ConnectorEnabled or
 * App.aImageNet5OctEnabled is set, and StorageMgr reports authentication. Unchecking applies the
 * same condition without starting anything. Both handlers set DidMigrateFromSettings after their
 * awaited work.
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
        #region ImageNet 5.0 Connector
        private async void CheckImageNet5_Checked(object sender, RoutedEventArgs e)
        {
            await StartImageNetServicesAsync("User enabled ImageNet 5.0 by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckImageNet5_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopImageNetServicesIfNeededAsync("User disabled ImageNet 5.0 by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartImageNetServicesAsync(string source)
        {
            await InUiSection("ConfigPage.ImageNet.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            await Task.Yield();

            // Either flag is enough to keep the shared connector. Example: connector flag false
            // and OCT flag true, while authenticated, leaves it running; both flags false stops
            // it.
            var shouldKeepRunning = App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled;
            // A stopped connector returns here, so the computed keep-running value is unused in
            // that case.
            if (!ImageNet5ConnectorService.Instance.IsRunning)
                return;

            if (shouldKeepRunning && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.ImageNet.Stop", async () => await ImageNet5ConnectorService.Instance.StopAsync(source));
        }

        private async Task StopImageNetServicesIfNeededAsync(string source)
        {
            // Running is checked before the flags are combined, so a stopped connector returns
            // without reading them.
            if (!ImageNet5ConnectorService.Instance.IsRunning)
                return;

            var shouldKeepRunning = App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled;
            if (shouldKeepRunning && StorageMgr.CheckIfAuthenticated())
                return;

            // Reached when neither flag is set or the session is unauthenticated. The same
            // instance is stopped whether the toggle or the OCT flag had been keeping it alive.
            await InUiSection("ConfigPage.ImageNet.Stop", async () => await ImageNet5ConnectorService.Instance.StopAsync(source));
            await Task.Yield();
        }
        #endregion
    }
}
