/*
 * Backs the configuration page's controls for an external image-index connector. The handlers open
 * a patient from a visit into the gallery, list the databases on the configured SQL Server and
 * fill in a likely index database, discover SQL Server instances for the server list, copy bundled
 * permission-grant scripts into a downloads folder, and switch the connector on or off. The find
 * handlers use in-flight flags and disabled buttons so a second click is ignored until the first
 * finishes. mOptosLocalSettingsHydrating marks spans where the page itself is filling controls, so
 * the toggle handler does not treat those changes as user edits.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AlbeRo.Classes;
using AlbeRo.Entities;


namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>Click Open on an Optos visit: go to the gallery for the patient
        /// DradeZa has already been asked to open.</summary>
        private async Task OpenPatientInDradeZaFromOptosVisitAsync(
            Guid patientId, Guid? imgId)
        {
            // Any failure in the reset, the lookup or the navigation lands in the catch, which
            // logs it and shows the exception message.
            try
            {
                Task<Patient> patientTask;
                // Only the reset and the start of the lookup run inside the UI section. The task
                // is awaited after the section is disposed, so the section does not span the wait.
                using (App.EnterUiSection("ConfigPage.OptosVisits.OpenPatient"))
                {
                    // Selection and current patient are cleared before the lookup, so a failed
                    // lookup leaves no patient selected rather than the previous one.
                    StorageMgr.Instance.ClearDirtyImgs();
                    StorageMgr.Instance.ClearSelectedImgs();
                    StorageMgr.Instance.CurrentPatient = null;

                    patientTask = StorageMgr.Instance.GetPatient(
                        patientId, true);
                }
                StorageMgr.Instance.CurrentPatient = await patientTask;

                // A null result and a patient with an empty Id are both treated as not found.
                if (StorageMgr.Instance.CurrentPatient != null
                    && StorageMgr.Instance.CurrentPatient.Id != Guid.Empty)
                {
                    // An image id equal to Guid.Empty is passed as null, the same as having no
                    // image id.
                    GlobalHandlers.GlobalNavToPage(
                        Frame,
                        typeof(GalleryGridPage),
                        true,
                        imgId.HasValue && imgId.Value != Guid.Empty
                            ? imgId : null);
                }
                else
                {
                    txtOptosAdvanceBrowseStatus.Text =
                        "Couldn't open that patient — DradeZa didn't " +
                        "return them just now. Try again in a moment.";
                }
            }
            catch (Exception ex)
            {
                App.LogTelemetry(
                    "OptosAdvance open-in-DradeZa link failed", ex);
                txtOptosAdvanceBrowseStatus.Text =
                    "Couldn't open that patient — " + ex.Message;
            }
        }

        private async void BtnOptosAdvanceFindDatabases_Click(
            object sender, RoutedEventArgs e)
        {
            // A click while a listing is running, or before the hint text box exists, returns
            // without changing the button or the flag.
            if (mOptosAdvanceFindDatabasesInFlight || txtOptosAdvanceIndexHint == null)
                return;
            // The flag and the disabled button are both reset in the finally block, including on
            // the early returns below.
            mOptosAdvanceFindDatabasesInFlight = true;
            btnOptosAdvanceFindDatabases.IsEnabled = false;

            // Read THIS PC's saved server / login / password.
            var settings = OptosAdvanceIndexConnectionSettings.FromApp();
            string server = settings.Server;
            txtOptosAdvanceIndexHint.Text =
                "Asking " + server + " for its databases…";
            try
            {
                // The connector service distinguishes outcomes: null means the server refused or
                // did not answer, and an empty list means it answered with no user databases.
                var names = await InUiSection("ConfigPage.OptosAdvance.ListDatabases",
                    () => OptosAdvanceConnectorService.TryListDatabasesAsync(settings));

                if (names == null)
                {
                    // The advice depends on whether the settings point at another machine or at a
                    // local instance.
                    txtOptosAdvanceIndexHint.Text =
                        settings.IsRemote
                            ? "OptosAdvance's PC (" + settings.Host + ") refused or did not answer for "
                              + server + ". Run Enable-OptosAdvanceAccess.ps1 on the OptosAdvance PC "
                              + "(it opens SQL Server and the photo folder to this PC) and type its "
                              + "green box here: SQL Server as HOST,port or HOST\\SQLEXPRESS, Sign in with "
                              + "SQL login, then the SQL login and password it shows. Press Test now."
                            : "No SQL Server named " + server
                              + " answered on this PC. In PowerShell, Get-Service MSSQL* shows the "
                              + "instance name; type it as .\\NAME in the Database server box.";
                    // This return still runs the finally block, which re-enables the button.
                    return;
                }
                if (names.Count == 0)
                {
                    // SQL answered and listed nothing for that login.
                    txtOptosAdvanceIndexHint.Text =
                        server + " answered, but shows no user databases to "
                        + (settings.UsesWindowsAuth
                            ? "the Windows account this PC is signed in as."
                            : "SQL login " + settings.Login + ".");
                    return;
                }

                // An empty database box falls back to NILDB.
                string current = (txtOptosAdvanceIndexDatabase?.Text ?? "").Trim();
                if (string.IsNullOrEmpty(current))
                    current = "NILDB";
                // Matching ignores case, so "nildb" in the list counts as the default name.
                bool currentExists = names.Any(n => string.Equals(
                    n, current, StringComparison.OrdinalIgnoreCase));
                // A single NIL-looking database (whatever its exact name) or one
                // Optos-named database is almost certainly the NIL index this PC
                // was looking for — fill it in and connect, instead of asking.
                var candidates = names.Where(n =>
                    n.IndexOf("NIL", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("Optos", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // Example: with an empty box and names NIL_Main and Reports, current becomes
                // NILDB, which is not listed, and the only candidate is NIL_Main, so the box is
                // filled with it. With NIL_A and Optos_B there are two candidates, so nothing is
                // filled in and only the list is shown.
                string listed = "Databases on " + server + ": " + string.Join(", ", names) + ".";
                if (!currentExists && candidates.Count == 1
                    && txtOptosAdvanceIndexDatabase != null)
                {
                    txtOptosAdvanceIndexDatabase.Text = candidates[0];
                    txtOptosAdvanceIndexHint.Text = listed + " Filled in " + candidates[0]
                        + "; checking it now.";
                    // Calls the same handler that runs when the database box loses focus, so an
                    // auto-filled name goes through the same path as a typed one.
                    OptosAdvanceIndexSettings_LostFocus(
                        txtOptosAdvanceIndexDatabase, null);
                    return;
                }
                // When the name is already on the server, the hint points to the grant script as
                // the next step.
                if (currentExists)
                    listed += " " + current + " is there. If the line above still says "
                        + "no permission, press Get the fix script under that line and run "
                        + "GRANT-OptosAdvanceRead.cmd once from your Downloads folder.";
                else
                    listed += " " + current + " is not among them; type the right one and "
                        + "press Test now.";
                txtOptosAdvanceIndexHint.Text = listed;
            }
            catch (Exception ex)
            {
                // Only the exception type name is shown here, not its message.
                txtOptosAdvanceIndexHint.Text =
                    "Could not list the databases (" + ex.GetType().Name + "). "
                    + "Send support log if it repeats.";
            }
            finally
            {
                btnOptosAdvanceFindDatabases.IsEnabled = true;
                mOptosAdvanceFindDatabasesInFlight = false;
            }
        }

        private async void BtnOptosAdvanceFindServers_Click(
            object sender, RoutedEventArgs e)
        {
            // Re-entry is blocked by the flag, and the handler also returns if the server combo or
            // the hint box does not exist yet.
            if (mOptosAdvanceDiscoveryInFlight || cmbOptosAdvanceIndexServer == null
                || txtOptosAdvanceIndexHint == null)
                return;

            mOptosAdvanceDiscoveryInFlight = true;
            btnOptosAdvanceFindServers.IsEnabled = false;
            txtOptosAdvanceIndexHint.Text =
                "Looking for SQL Servers on this machine and the network…";

            try
            {
                // Discovery runs through Task.Run, off the UI thread. The awaited result carries
                // the found instances and an optional Reason used when none answer.
                var result = await Task.Run(() =>
                    SqlServerDiscovery.DiscoverAsync(
                        SqlServerDiscovery.DefaultTimeout));
                using (App.EnterUiSection("ConfigPage.OptosAdvance.DiscoveryShow"))
                {
                    // The saved server name is read before the list is refilled, so it can be
                    // selected again afterwards.
                    string saved = App.aOptosAdvanceIndexServer ?? "";
                    // The previous flag value is restored, not forced to false, so a span that is
                    // already active stays active after this one ends.
                    var previous = mOptosLocalSettingsHydrating;
                    // Fill the server list inside a hydrating span.
                    mOptosLocalSettingsHydrating = true;
                    try
                    {
                        mOptosAdvanceServers.Clear();
                        foreach (var instance in result.Instances)
                            mOptosAdvanceServers.Add(instance);
                    }
                    finally
                    {
                        mOptosLocalSettingsHydrating = previous;
                    }
                    // The saved name is reapplied after the hydrating span has ended.
                    ApplyOptosAdvanceServerToCombo(saved);

                    if (result.Instances.Count == 0)
                    {
                        // When discovery gives no Reason, a generic "none answered" sentence is
                        // used before the typing advice.
                        txtOptosAdvanceIndexHint.Text =
                            (result.Reason ?? "No SQL Server answered.")
                            + " You can still type the name (for example .\\SQLEXPRESS, or "
                            + "OPTOSPC\\SQLEXPRESS for OptosAdvance's PC).";
                    }
                    else
                    {
                        // Example: three instances with one local gives "Found 3 SQL Server
                        // instances (1 on this PC)…". With a local count of zero, the hint also
                        // suggests typing the usual local instance name.
                        int localCount = result.Instances.Count(
                            item => item.IsLocal);
                        txtOptosAdvanceIndexHint.Text =
                            "Found " + result.Instances.Count.ToString(
                                CultureInfo.CurrentCulture)
                            + (result.Instances.Count == 1
                                ? " SQL Server instance" : " SQL Server instances")
                            + " (" + localCount.ToString(CultureInfo.CurrentCulture)
                            + " on this PC). OptosAdvance is usually on the PC it "
                            + "runs on. Pick an 'another computer' row when "
                            + "DradeZa is on a different PC than OptosAdvance"
                            + (localCount == 0
                                ? "; if OptosAdvance is on this PC and no 'this PC' "
                                  + "row shows, type .\\SQLEXPRESS (its usual name) and "
                                  + "press Test now."
                                : ".");
                    }
                }
            }
            catch (Exception ex)
            {
                txtOptosAdvanceIndexHint.Text =
                    "Finding servers failed (" + ex.GetType().Name
                    + "). You can still type the name.";
            }
            finally
            {
                btnOptosAdvanceFindServers.IsEnabled = true;
                mOptosAdvanceDiscoveryInFlight = false;
            }
        }

        private async void BtnOptosAdvanceGetFixScript_Click(
            object sender, RoutedEventArgs e)
        {
            // There is no in-flight flag here; the disabled button is the only guard against a
            // second click.
            btnOptosAdvanceGetFixScript.IsEnabled = false;
            try
            {
                // Prefer the saved downloads-folder token; create the folder
                // on first use.
                StorageFolder folder = null;
                // The future-access token keeps access to the created folder across app runs.
                var access = StorageApplicationPermissions.FutureAccessList;
                if (access.ContainsItem(SupportDownloadsFolderToken))
                {
                    // If the stored token no longer resolves, for example because the folder was
                    // deleted, the exception is swallowed and a new folder is created below.
                    try
                    {
                        folder = await access.GetFolderAsync(
                            SupportDownloadsFolderToken);
                    }
                    catch { folder = null; }
                }
                if (folder == null)
                {
                    // GenerateUniqueName makes a differently named folder instead of failing when
                    // the name is taken. The token is then pointed at the new folder.
                    folder = await DownloadsFolder.CreateFolderAsync(
                        "DradeZa-support", CreationCollisionOption.GenerateUniqueName);
                    access.AddOrReplace(SupportDownloadsFolderToken, folder);
                }

                string[] names = { "GRANT-OptosAdvanceRead.cmd",
                                   "Grant-OptosAdvanceRead.ps1" };
                // Both bundled files go into the same folder. ReplaceExisting means running this
                // again refreshes earlier copies.
                foreach (string fileName in names)
                {
                    var uri = new Uri(
                        "ms-appx:///Assets/SiteSupport/" + fileName);
                    var source = await StorageFile.GetFileFromApplicationUriAsync(
                        uri);
                    await source.CopyAsync(folder, fileName,
                        NameCollisionOption.ReplaceExisting);
                }

                // The message is set before the folder is launched. If the launch throws, the
                // catch replaces it with the failure text.
                txtOptosAdvanceFixScript.Text =
                    "Saved to " + folder.Path + " and opened that folder. "
                    + "Double-click GRANT-OptosAdvanceRead.cmd there as the "
                    + "signed-in user; it asks for the OptosAdvance admin "
                    + "password only if it has to. Then press Test now.";
                await Windows.System.Launcher.LaunchFolderAsync(folder);
            }
            catch (Exception ex)
            {
                // The fallback also tells the user to keep both script files together in one
                // folder.
                txtOptosAdvanceFixScript.Text =
                    "Could not save the script (" + ex.GetType().Name
                    + "). Download it instead: "
                    + "https://downloads.example/lorvidex/pilot/latest/support/GRANT-OptosAdvanceRead.cmd"
                    + " and Grant-OptosAdvanceRead.ps1 into one folder.";
            }
            finally
            {
                btnOptosAdvanceGetFixScript.IsEnabled = true;
            }
        }

        private async void ToggleOptosAdvanceConnector_Toggled(object sender, RoutedEventArgs e)
        {
            // Changes made while the page is filling controls are ignored, so loading saved
            // settings does not persist, stop or start anything.
            if (mOptosLocalSettingsHydrating)
                return;

            App.aOptosAdvanceConnectorEnabled = toggleOptosAdvanceConnector.IsOn;
            // The setting is stored as the string "true" or "false", not as a boolean.
            mAppSettings.Values["optosadvanceconnectorenabled"] =
                App.aOptosAdvanceConnectorEnabled ? "true" : "false";

            if (!App.aOptosAdvanceConnectorEnabled)
            {
                // When switched off, the connector is stopped inside a UI section and the page is
                // refreshed; no folder lookup happens.
                await InUiSection("ConfigPage.OptosAdvance.Stop",
                    () => ClientRuntimeCoordinator.StopOptosAdvanceConnectorAsync(
                        "ConfigPage.OptosAdvanceToggle"));
                await RefreshOptosAdvanceUiAsync();
                return;
            }

            StorageFolder folder = null;
            bool folderLookupFailed = false;
            try
            {
                // Any exception from the folder lookup is treated separately from a null result.
                folder = await Task.Run(() => ConfigService.GetOptosAdvanceStoreFolder());
            }
            catch
            {
                folderLookupFailed = true;
            }

            // A null folder with no exception means none is configured, so the user is sent to the
            // chooser and the connector is not started here. A failed lookup still goes on to
            // start it.
            if (folder == null && !folderLookupFailed)
            {
                await ChooseOptosAdvanceFolderAsync(true, "switch");
                return;
            }

            // The page is refreshed only after the start call returns.
            await EnsureOptosAdvanceConnectorStartedAsync(
                "ConfigPage.OptosAdvanceToggle");

            await RefreshOptosAdvanceUiAsync();
        }
    }
}
