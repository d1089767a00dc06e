/*
 * Handles the CellChek toggle on the configuration page. Checking it runs the coordinator's
 * authenticated-services start, then stops the CellChek connector again if it is running while
 * App.aCellChekConnectorEnabled is off or StorageMgr reports no authentication. Unchecking runs
 * only that check-and-stop. Each handler awaits its work before setting
 * SettingsService.Instance.DidMigrateFromSettings, and every start or stop call goes through a
 * named InUiSection.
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
        #region CellChek Connector
        private async void CheckCellChek_Checked(object sender, RoutedEventArgs e)
        {
            await StartCellChekServicesAsync("User enabled CellChek by toggle");
            // Set only after the awaited start path finishes, even when that path ended up
            // stopping the connector. If that path throws, this line is not reached.
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckCellChek_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopCellChekServicesIfNeededAsync("User disabled CellChek by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartCellChekServicesAsync(string source)
        {
            await InUiSection("ConfigPage.CellChek.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source);
            });
            // Forces the checks below to run in a later continuation rather than synchronously
            // when the start section completes.
            await Task.Yield();

            // A connector that is not running is left alone, so neither the flag nor
            // CheckIfAuthenticated is consulted in that case.
            if (!AlbeRo.Classes.CellChekConnectorService.IsRunningIfCreated)
                return;

            // Example: running with the flag true but not authenticated falls through and is
            // stopped. Running with the flag false is also stopped, and && skips the
            // authentication call.
            if (App.aCellChekConnectorEnabled && AlbeRo.Classes.StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.CellChek.Stop", async () => await CellChekConnectorService.StopAsync(source));
        }

        private async Task StopCellChekServicesIfNeededAsync(string source)
        {
            if (!AlbeRo.Classes.CellChekConnectorService.IsRunningIfCreated)
                return;

            if (App.aCellChekConnectorEnabled && AlbeRo.Classes.StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.CellChek.Stop", async () => await CellChekConnectorService.StopAsync(source));
            await Task.Yield();
        }
        #endregion
    }
}
