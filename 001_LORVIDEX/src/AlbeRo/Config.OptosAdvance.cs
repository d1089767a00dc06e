/*
 * Handles the OPTOSI toggle for the Optos Advance connector. Checking it runs the coordinator's
 * authenticated-services start in a UI section. If OptosAdvanceConnectorService.Instance is then
 * running while App.aOptosAdvanceConnectorEnabled is off or StorageMgr reports no authentication,
 * it is stopped. Unchecking applies only that stop check. Both handlers set DidMigrateFromSettings
 * after their awaited work, which an exception from that work would skip.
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
        #region OptosAdvance Connector
        private async void CheckOptosAdvance_Checked(object sender, RoutedEventArgs e)
        {
            await StartOptosAdvanceServicesAsync("User enabled OPTOSI by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckOptosAdvance_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopOptosAdvanceServicesIfNeededAsync("User disabled OPTOSI by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartOptosAdvanceServicesAsync(string source)
        {
            await InUiSection("ConfigPage.OptosAdvance.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            // Ensures the running and flag checks happen in a continuation after the start
            // section, not synchronously inside its completion.
            await Task.Yield();

            // The connector state is read through its singleton instance. A connector that is not
            // running ends the method without a stop.
            if (!OptosAdvanceConnectorService.Instance.IsRunning)
                return;

            // Example: flag false with the connector running stops it without calling
            // CheckIfAuthenticated, due to && short-circuiting.
            if (App.aOptosAdvanceConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.OptosAdvance.Stop", async () => await OptosAdvanceConnectorService.Instance.StopAsync(source));
        }

        private async Task StopOptosAdvanceServicesIfNeededAsync(string source)
        {
            if (!OptosAdvanceConnectorService.Instance.IsRunning)
                return;

            if (App.aOptosAdvanceConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.OptosAdvance.Stop", async () => await OptosAdvanceConnectorService.Instance.StopAsync(source));
            // Reached only when a stop was issued; the early returns skip this yield.
            await Task.Yield();
        }
        #endregion
    }
}
