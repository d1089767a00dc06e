/*
 * Handles the HEYEX toggle. Checking it runs the coordinator's authenticated-services start in a
 * UI section, then stops the Heyex connector again when it is running while
 * App.aHeyexConnectorEnabled is off or StorageMgr reports no authentication. Unchecking performs
 * only that conditional stop. Unlike the static-member connectors, the running state and stop go
 * through HeyexConnectorService.Instance, and both handlers set DidMigrateFromSettings afterwards.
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
        #region Heyex Connector
        private async void CheckHeyex_Checked(object sender, RoutedEventArgs e)
        {
            await StartHeyexServicesAsync("User enabled HEYEX by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckHeyex_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopHeyexServicesIfNeededAsync("User disabled HEYEX by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartHeyexServicesAsync(string source)
        {
            await InUiSection("ConfigPage.Heyex.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            await Task.Yield();

            // Running state is read from the singleton instance after the start and the yield. If
            // it is not running, nothing further happens.
            if (!HeyexConnectorService.Instance.IsRunning)
                return;

            // Example: running with the flag off stops the connector without calling
            // CheckIfAuthenticated, because && short-circuits on the false flag.
            if (App.aHeyexConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.Heyex.Stop", async () => await HeyexConnectorService.Instance.StopAsync(source));
        }

        private async Task StopHeyexServicesIfNeededAsync(string source)
        {
            if (!HeyexConnectorService.Instance.IsRunning)
                return;

            if (App.aHeyexConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.Heyex.Stop", async () => await HeyexConnectorService.Instance.StopAsync(source));
            // Yields only after a stop was actually issued; both early returns skip it.
            await Task.Yield();
        }
        #endregion
    }
}
