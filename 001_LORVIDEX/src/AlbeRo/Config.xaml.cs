/*
 * Handles the combined OCT/CELL toggle. Checking it calls the coordinator's start with startOct
 * and startCell both true. In the same UI section it then runs the OCT licence check, the CELL
 * licence check and the any-connector-changed step, in that order. Unchecking stops both the
 * ImageNet5 and CellChek connectors unless both App.aOctronConnectorEnabled and
 * App.aCellChekConnectorEnabled are set and StorageMgr reports authentication. Both handlers set
 * DidMigrateFromSettings after their awaited work.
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
        private async void CheckOctCell_Checked(object sender, RoutedEventArgs e)
        {
            await StartOctCellServicesAsync("User enabled OCT/ch2/CELL by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async void CheckOctCell_Unchecked(object sender, RoutedEventArgs e)
        {
            await StopOctCellServicesIfNeededAsync("User disabled OCT/ch2/CELL by toggle");
            SettingsService.Instance.DidMigrateFromSettings = true;
        }

        private async Task StartOctCellServicesAsync(string source)
        {
            await InUiSection("ConfigPage.OctCell.StartServices", async () =>
            {
                await ClientRuntimeCoordinator.EnsureAuthenticatedServicesStartedAsync(source, startOct: true, startCell: true);
                // The licence stops run after the start call so they act on what it started.
                // anyConnectorChangedAsync runs last, after both have had a chance to stop a
                // connector.
                await this.stopOctIfNotLicensedAsync();
                await this.stopCellIfNotLicensedAsync();
                await this.anyConnectorChangedAsync();
            });
            // This start path has no running or flag re-check after the yield; the licence calls
            // above are its only follow-up.
            await Task.Yield();
        }

        private async Task StopOctCellServicesIfNeededAsync(string source)
        {
            // Returns only when neither connector is running. If either one is, the stop below
            // targets both.
            if (!ImageNet5ConnectorService.IsRunningIfCreated && !CellChekConnectorService.IsRunningIfCreated)
                return;

            // Keeping them requires both flags and authentication. Example: Octron flag true and
            // CellChek flag false stops both connectors.
            if (App.aOctronConnectorEnabled && App.aCellChekConnectorEnabled && StorageMgr.CheckIfAuthenticated())
                return;

            await InUiSection("ConfigPage.OctCell.Stop", async () =>
            {
                // ImageNet5 is stopped before CellChek. An exception from the first stop skips the
                // second and ends the section.
                await ImageNet5ConnectorService.Instance.StopAsync(source);
                await CellChekConnectorService.StopAsync(source);
            });
            await Task.Yield();
        }
    }
}
