/*
 * Applies setting changes made on the configuration page: switching the Cirrus root, allowing or
 * re-addressing a DICOM storage-confirmation request, turning either ImageNet5 lane on or off, and
 * finding the SQL Server instance for a picked .mdf file. Each method shows progress or results in
 * a status text block, hands the work to static services or connector helpers, and then refreshes
 * the matching panel. The ImageNet5 methods share the App flags, the mAppSettings store and the
 * mImageNet5Servers list, so the choices they save are what the later probe and connector start
 * read.
 */
using AlbeRo.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        /// <summary>
        /// Stops a running connector, invalidates the root, redraws and refreshes the setup, and
        /// only then restarts the connector if enabled. Because of this order, a restarted
        /// connector comes up after the root switch has finished.
        /// </summary>
        private async Task ApplyCirrusRootChangeAsync(string source)
        {
            if (CirrusConnectorService.IsRunningIfCreated)
            {
                // The source tag is extended, so a caller passing "Settings" logs the stop as
                // "Settings.RootSwitch".
                await ClientRuntimeCoordinator.StopCirrusConnectorAsync(source + ".RootSwitch");
            }

            CirrusConnectorService.Instance.InvalidateRoot();
            RenderCirrus(false);
            await RefreshCirrusSetup();

            if (App.aCirrusConnectorEnabled)
            {
                await EnsureCirrusConnectorStartedAsync(source);
            }

            // The probe runs whether or not the connector is enabled.
            await RunCirrusProbeAsync();
        }

        /// <summary>
        /// Disables every button in the request rows while the echo and save run. This method does
        /// not re-enable them. The panel refresh at the end runs after both success and failure.
        /// </summary>
        private async Task AllowConfirmationRequestAsync(string aeTitle, string host, bool useNewAddress)
        {
            foreach (var button in panelConfirmationRequestRows.Children.OfType<Grid>()
                .SelectMany(grid => grid.Children.OfType<Button>()))
            {
                button.IsEnabled = false;
            }

            txtConfirmationRequestStatus.Text = $"Checking {aeTitle} at {host ?? "an unknown address"} (an echo to its DICOM port)...";

            try
            {
                // useNewAddress chooses between moving a known AE title to the new host and
                // allowing a new one. Both return a message and a Saved flag.
                var result = useNewAddress
                    ? await DicomStorageConfirmationRequests.UseNewAddressAsync(aeTitle, host)
                    : await DicomStorageConfirmationRequests.AllowAsync(aeTitle, host);

                txtConfirmationRequestStatus.Text = result.Message;
                if (result.Saved)
                {
                    ShowToast(useNewAddress
                        ? $"{aeTitle} now gets its storage confirmations at {host}"
                        : $"Allowed storage confirmations for {aeTitle}");

                    // The list reload has its own try, so a reload failure is only logged. It does
                    // not replace the success message or the toast already shown.
                    try
                    {
                        // If the editor shows the same AE title (compared case-insensitively after
                        // normalising), its selection and contents are dropped before the reload,
                        // even if they were unsaved.
                        if (string.Equals(NormalizeConfigText(txtRemoteScuRegistryAeTitle.Text), aeTitle, StringComparison.OrdinalIgnoreCase))
                        {
                            listViewRemoteScuSources.SelectedItem = null;
                            ApplySelectedRemoteQueryRetrieveSource(null);
                            await LoadRemoteQueryRetrievePanelAsync(true);
                        }
                        else if (!mRemoteSourceEditorHasUnsavedChanges)
                        {
                            // Reloads only when there are no unsaved edits, so the reload does not
                            // overwrite work in progress.
                            await LoadRemoteQueryRetrievePanelAsync(true);
                        }
                        else
                        {
                            txtConfirmationRequestStatus.Text += $" The Remote SCU tab has unsaved edits, so its list was not reloaded; it shows {aeTitle} the next time it opens.";
                        }
                    }
                    catch (Exception reloadFailure)
                    {
                        App.LogTelemetry("DicomStorageConfirmation remote list reload failed", reloadFailure, null, null);
                    }
                }
            }
            catch (Exception failure)
            {
                // The failure text points the user to the manual route in the Remote SCU tab.
                txtConfirmationRequestStatus.Text = useNewAddress
                    ? $"Could not move {aeTitle}: {failure.Message}. Change its address in Remote SCU and tick Commitment Callback."
                    : $"Could not allow {aeTitle}: {failure.Message}. Add it by hand in Remote SCU (New source, tick Commitment Callback).";
                App.LogTelemetry(useNewAddress ? "DicomStorageConfirmation use-new-address failed" : "DicomStorageConfirmation allow failed", failure, null, null);
            }

            RefreshConfirmationRequestsPanel(false);
        }

        /// <summary>
        /// photoLane picks which flag the switch controls: the connector flag or the OCT flag. Both
        /// are stored as the strings "true" or "false".
        /// </summary>
        private async Task ApplyImageNet5ToggleAsync(ToggleSwitch toggle, bool photoLane, string source)
        {
            var enabled = toggle.IsOn;
            // Turning a lane on with a required field empty sets the switch back off, shows the
            // message naming the missing field, and saves nothing.
            if (enabled && !TryFocusFirstEmptyImageNet5Field(out var missing))
            {
                // The flag is set only while the switch is flipped back. The finally block clears
                // it even if that assignment throws.
                mImageNet5SettingsHydrating = true;
                try { toggle.IsOn = false; } finally { mImageNet5SettingsHydrating = false; }
                txtImageNet5Health.Text = missing;
                SyncConnectorSwitch("imagenet5");
                return;
            }

            if (photoLane)
            {
                App.aImageNet5ConnectorEnabled = enabled;
                mAppSettings.Values["imagenet5connectorenabled"] = enabled ? "true" : "false";
            }
            else
            {
                App.aImageNet5OctEnabled = enabled;
                mAppSettings.Values["imagenet5octenabled"] = enabled ? "true" : "false";
            }

            // The connector stops only when both lanes are off. For example, turning OCT off while
            // the photo lane is on keeps the connector running.
            if (!App.aImageNet5ConnectorEnabled && !App.aImageNet5OctEnabled)
            {
                await InUiSection("ConfigPage.ImageNet.Stop", () => ClientRuntimeCoordinator.StopImageNet5ConnectorAsync(source));
            }
            else
            {
                await EnsureImageNet5ConnectorStartedAsync(source);
            }

            RefreshImageNet5Ui();
            SyncConnectorSwitch("imagenet5");
        }

        /// <summary>
        /// Looks for the SQL Server instance that lists a database named after the picked <c>.mdf</c>
        /// file and fills the server and database boxes with it.
        /// </summary>
        private async Task OfferToAttachMdfAsync(StorageFile file)
        {
            // For "Study.mdf" the database name is "Study". A file named only ".mdf" gives an
            // empty name and stops here.
            var databaseName = Path.GetFileNameWithoutExtension(file.Name ?? string.Empty);
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                txtImageNet5PickerHint.Text = "That file has no name to use as the database name. Pick the database from the list instead.";
                return;
            }

            bool local;
            string uncHost;
            string whereItWas;
            using (App.EnterUiSection("ConfigPage.ImageNet.MdfHost"))
            {
                uncHost = UncHostOf(file.Path);
                // A null UNC host means a local path. A UNC path that names this machine also
                // counts as local.
                local = uncHost == null || SqlServerDiscovery.IsThisMachine(uncHost);
                whereItWas = local ? "this machine" : uncHost;

                // The database name is saved before any server is found, so it stays saved even if
                // the search below fails.
                ApplyImageNet5DatabaseToCombo(databaseName);
                SaveImageNet5Database(databaseName);
                txtImageNet5PickerHint.Text = $"Looking for a SQL Server on {whereItWas} that holds {databaseName}…";
            }

            // Discovery runs again on a background thread only when no listed instance reports
            // HoldsFile.
            if (!mImageNet5Servers.Any(i => i.HoldsFile))
            {
                var refreshed = await Task.Run(() => SqlServerDiscovery.DiscoverAsync(SqlServerDiscovery.DefaultTimeout));
                RefillImageNet5ServerList(refreshed.Instances);
            }

            // The candidates are the instances whose Accessible is false.
            var notListed = mImageNet5Servers.Where(i => !i.Accessible).ToList();
            string lastProblem = null;

            foreach (var candidate in notListed)
            {
                try
                {
                    // Each candidate is tried with its ConnectValue and the saved login and
                    // authentication mode.
                    var settings = new ImageNet5ConnectionSettings(candidate.ConnectValue, databaseName,
                        App.aImageNet5Login, App.aImageNet5AuthMode);
                    var databases = await InUiSection("ConfigPage.ImageNet.MdfListDatabases",
                        () => ImageNet5SqlReader.ListDatabasesAsync(settings));
                    // The first candidate that lists the name (case-insensitive) wins. The
                    // database name is applied again after the list is refilled.
                    if (databases.Any(name => string.Equals(name, databaseName, StringComparison.OrdinalIgnoreCase)))
                    {
                        ApplyImageNet5ServerToCombo(candidate.ConnectValue);
                        SaveImageNet5Server(candidate.ConnectValue);
                        RefillImageNet5DatabaseList(databases);
                        ApplyImageNet5DatabaseToCombo(databaseName);

                        txtImageNet5PickerHint.Text = $"Found {databaseName} on {candidate.ConnectValue}. Use Test connection to check it.";
                        // The probe is started without being awaited.
                        RunImageNet5ProbeAsync(userInitiated: false);
                        return;
                    }
                }
                catch (ImageNet5SqlException failure)
                {
                    // Each failure overwrites lastProblem, so only the last failing candidate is
                    // reported. An InvalidOperationException is reported as an unsaved SQL
                    // password.
                    lastProblem = $"{candidate.ConnectValue}: {failure.Category.ToString().ToLowerInvariant()}";
                }
                catch (InvalidOperationException)
                {
                    lastProblem = "the SQL password is not saved yet";
                }
                catch (Exception failure)
                {
                    lastProblem = $"{candidate.ConnectValue}: {failure.GetType().Name}";
                }
            }

            // As a fallback, the server becomes "." for a local file or the bare UNC host
            // otherwise, and the user is asked to add the instance name.
            var envelope = local ? "." : uncHost;
            ApplyImageNet5ServerToCombo(envelope);
            SaveImageNet5Server(envelope);

            // An empty candidate list means no instance answered. Otherwise the message lists the
            // last problem, if there was one.
            if (notListed.Count == 0)
            {
                txtImageNet5PickerHint.Text = $"No SQL Server instance answered on {whereItWas}. The server box is set to {envelope} — "
                    + $"add the instance name (for example {envelope}\\IMAGENET), or use Find servers and pick it, then List databases.";
            }
            else
            {
                txtImageNet5PickerHint.Text = $"No SQL Server instance on {whereItWas} lists a database named {databaseName}"
                    + (lastProblem != null ? $" ({lastProblem})" : string.Empty)
                    + ". Pick the instance from the SQL Server list — the attached copy may be named differently — then use List databases.";
            }
        }
    }
}
