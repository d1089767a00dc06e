/*
 * Lists one page of visits in the browse table, checks the remote database state on a timer, and
 * saves connection settings or a password. LoadOptosAdvancePageAsync uses in-flight flags so loads
 * cannot overlap. It keeps row selection across reloads by matching visit keys, and gives each
 * load a new generation number that goes to the cloud check. SaveEyeSuiteSettingsAsync writes only
 * when a trimmed field differs from the App value, then restarts the service.
 * SaveOptosAdvanceIndexSettings always writes its two values but probes only when one of them
 * changed.
 */
using Auth0.OidcClient;
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace AlbeRo
{
    public sealed partial class ConfigPage : Page
    {
        /// <summary>
        /// Loads one page for the current window and search text and rebuilds mOptosAdvanceVisits
        /// from the result. It returns at once while a browse or an import is running, or before
        /// the search box exists. A negative pageIndex is clamped to 0.
        /// </summary>
        private async Task LoadOptosAdvancePageAsync(int pageIndex)
        {
            if (mOptosAdvanceBrowseInFlight || mOptosAdvanceImportInFlight || txtOptosAdvanceSearch == null)
            {
                return;
            }

            // When the table isn't ready, the method only refreshes control enablement and loads
            // nothing.
            if (!OptosAdvanceTableReady)
            {
                UpdateOptosAdvanceBrowseEnabled();
                return;
            }

            OptosAdvanceBrowseQuery query = new OptosAdvanceBrowseQuery
            {
                Window = mOptosAdvanceWindow,
                Search = txtOptosAdvanceSearch.Text,
                PageIndex = ((pageIndex >= 0) ? pageIndex : 0)
            };
            string text = OptosVisitScopeWords(mOptosAdvanceWindow);
            // Example: window words "in the last week" and search "  abc " give the scope `in the
            // last week for "abc"`. An empty or whitespace search adds nothing.
            string text2 = (string.IsNullOrWhiteSpace(query.Search) ? string.Empty : (" for \"" + query.Search.Trim() + "\""));
            string scope = text + text2;
            // The flags are set before the await, so a second call made during loading stops at
            // the first guard. The source is copied into a local and recorded as the loaded one,
            // together with the copied count at this moment, so later changes to mOptosVisitSource
            // don't affect this load.
            mOptosAdvanceBrowseInFlight = true;
            mOptosAdvanceListLoadedOnce = true;
            OptosVisitSource source = mOptosVisitSource;
            mOptosVisitSourceLoaded = source;
            mOptosAdvanceCopiedAtLastTableLoad = OptosVisitSourceCopiedCount;
            UpdateOptosAdvanceBrowseEnabled();
            // Paging buttons stay disabled while loading. They are re-enabled only from
            // HasPrevious and HasNext of a successful page, so a failure or an exception leaves
            // them off.
            btnOptosAdvancePrevPage.IsEnabled = false;
            btnOptosAdvanceNextPage.IsEnabled = false;
            txtOptosAdvanceBrowseStatus.Text = "Loading…";

            try
            {
                OptosAdvanceBrowseResult result = await InUiSection("ConfigPage.OptosVisits.List", () => BrowseOptosVisitsAsync(query, source));
                using (App.EnterUiSection("ConfigPage.OptosVisits.ListShow"))
                {
                    // Snapshot of the keys of rows that were selected before the list is cleared.
                    // Null keys count as empty, and keys are compared ordinally.
                    HashSet<string> selectedBefore = new HashSet<string>(from r in mOptosAdvanceVisits
                                                                         where r.IsSelected
                                                                         select r.VisitKey ?? string.Empty, StringComparer.Ordinal);
                    mOptosAdvanceVisits.Clear();
                    // On failure the list stays empty and the page label is cleared. The status
                    // shows the result's own sentence or a generic one. The finally block still
                    // clears the in-flight flag.
                    if (!result.Ok)
                    {
                        txtOptosAdvancePage.Text = string.Empty;
                        txtOptosAdvanceBrowseStatus.Text = result.FailureSentence ?? ("Listing " + OptosVisitSourceWords + "'s visits failed.");
                        return;
                    }

                    OptosAdvanceBrowsePage page = result.Page;
                    mOptosAdvancePageIndex = page.PageIndex;
                    // Each successful load gets a new generation number, which is passed with its
                    // rows to RunOptosAdvanceCloudCheckAsync.
                    int optosAdvanceGeneration = ++mOptosAdvancePageGeneration;
                    foreach (OptosAdvanceVisitBrowseRow row in page.Rows)
                    {
                        OptosAdvanceVisitVm optosAdvanceVisitVm = BuildOptosAdvanceRow(row);
                        // A row stays selected only if it was selected before the reload and can
                        // still be imported.
                        optosAdvanceVisitVm.IsSelected = selectedBefore.Contains(optosAdvanceVisitVm.VisitKey ?? string.Empty) && optosAdvanceVisitVm.CanImport;
                        mOptosAdvanceVisits.Add(optosAdvanceVisitVm);
                    }

                    // The label shows only when there is more than one page. Example: PageIndex 2
                    // with PageCount 5 gives "Page 3 of 5".
                    txtOptosAdvancePage.Text = ((page.PageCount <= 1) ? string.Empty : ("Page " + (page.PageIndex + 1).ToString(global::System.Globalization.CultureInfo.CurrentCulture) + " of " + page.PageCount.ToString(global::System.Globalization.CultureInfo.CurrentCulture)));
                    btnOptosAdvancePrevPage.IsEnabled = page.HasPrevious;
                    btnOptosAdvanceNextPage.IsEnabled = page.HasNext;
                    // Example: Total 1234 gives "1,234 visits <scope> (<IndexTarget>)." under an
                    // English culture, and Total 0 gives "No visits <scope>.".
                    mOptosAdvanceLastScope = ((page.Total == 0L) ? ("No visits " + scope + ".") : (page.Total.ToString("N0", global::System.Globalization.CultureInfo.CurrentCulture) + " visits " + scope + " (" + result.IndexTarget + ")."));
                    UpdateOptosAdvanceListStatus(checking: true);
                    // Not awaited, so the cloud check keeps running after this method returns.
                    RunOptosAdvanceCloudCheckAsync(page.Rows, optosAdvanceGeneration);
                }
            }
            catch (Exception ex)
            {
                txtOptosAdvanceBrowseStatus.Text = "Listing failed (" + ex.GetType().Name + "). Send support log if it repeats.";
            }
            finally
            {
                // Cleared in finally so that every path re-enables browsing: success, the failure
                // return and an exception.
                mOptosAdvanceBrowseInFlight = false;
                UpdateOptosAdvanceBrowseEnabled();
            }
        }

        /// <summary>
        /// Looks at the database once and schedules the next look by storing a due time in UTC
        /// ticks. It waits OptosAdvanceLookEvery after an answer and OptosAdvanceLookFailedEvery
        /// after no answer or an exception.
        /// </summary>
        private async Task LookAtOptosAdvanceAsync()
        {
            try
            {
                if (mThisPcNames == null)
                {
                    // The machine names are fetched off the UI thread once and then cached in
                    // mThisPcNames.
                    mThisPcNames = await Task.Run(() => AlbeRo.Classes.ConfigService.ThisPcNames());
                }

                string settingsWere = OptosAdvanceLookSettings();
                OptosAdvanceConnectorService.DatabaseLook result = await InUiSection("ConfigPage.OptosAdvance.Look", () => OptosAdvanceConnectorService.LookAtDatabaseAsync());
                // If the settings changed while the look was running, the answer belongs to the
                // old settings. It is dropped and the due time is reset to 0 instead of being
                // stored.
                if (!string.Equals(settingsWere, OptosAdvanceLookSettings(), StringComparison.Ordinal))
                {
                    Volatile.Write(ref mOptosAdvanceLookDueUtcTicks, 0L);
                    return;
                }

                mOptosAdvanceLook = result;
                mOptosAdvanceLookSettingsWere = settingsWere;
                // Example: an answered look at time T makes the next one due at T plus
                // OptosAdvanceLookEvery.
                Volatile.Write(ref mOptosAdvanceLookDueUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks + (result.Answered ? OptosAdvanceLookEvery : OptosAdvanceLookFailedEvery).Ticks);
                await RefreshOptosAdvanceUiAsync();
            }
            catch
            {
                Volatile.Write(ref mOptosAdvanceLookDueUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks + OptosAdvanceLookFailedEvery.Ticks);
            }
        }

        private async Task SaveEyeSuiteSettingsAsync()
        {
            try
            {
                string text = (txtEyeSuiteHost.Text ?? string.Empty).Trim();
                // If neither radio button is checked but a host was typed, "other PC" is selected.
                // mEyeSuiteHydrating is raised for the change and reset in finally, even if the
                // change throws.
                if (!rbEyeSuiteThisPc.IsChecked.GetValueOrDefault() && !rbEyeSuiteOtherPc.IsChecked.GetValueOrDefault() && text.Length > 0)
                {
                    mEyeSuiteHydrating = true;
                    try
                    {
                        rbEyeSuiteOtherPc.IsChecked = true;
                    }
                    finally
                    {
                        mEyeSuiteHydrating = false;
                    }
                }

                string text3;
                // The host to save comes from the radio choice: "this PC" gives the loopback
                // address, "other PC" gives the typed host, and neither gives an empty string.
                if (!rbEyeSuiteThisPc.IsChecked.GetValueOrDefault())
                {
                    text3 = (rbEyeSuiteOtherPc.IsChecked.GetValueOrDefault() ? text : string.Empty);
                }
                else
                {
                    text3 = "127.0.0.1";
                }

                string text4 = (txtEyeSuitePort.Text ?? string.Empty).Trim();
                string text5 = (txtEyeSuiteDatabase.Text ?? string.Empty).Trim();
                string text6 = (txtEyeSuiteUser.Text ?? string.Empty).Trim();
                // Ordinal comparisons treat null App values as empty, so null against "" doesn't
                // count as a change. When nothing changed, nothing is written and nothing
                // restarts.
                bool flag = !string.Equals(text3, App.aEyeSuiteHost ?? string.Empty, StringComparison.Ordinal)
                    || !string.Equals(text4, App.aEyeSuitePort ?? string.Empty, StringComparison.Ordinal)
                    || !string.Equals(text5, App.aEyeSuiteDatabase ?? string.Empty, StringComparison.Ordinal)
                    || !string.Equals(text6, App.aEyeSuiteUser ?? string.Empty, StringComparison.Ordinal);

                if (!flag)
                {
                    return;
                }

                // App fields and the stored settings get the same four values before the restart.
                App.aEyeSuiteHost = text3;
                App.aEyeSuitePort = text4;
                App.aEyeSuiteDatabase = text5;
                App.aEyeSuiteUser = text6;
                mAppSettings.Values["eyesuitehost"] = text3;
                mAppSettings.Values["eyesuiteport"] = text4;
                mAppSettings.Values["eyesuitedatabase"] = text5;
                mAppSettings.Values["eyesuiteuser"] = text6;
                ApplyEyeSuitePasswordPlaceholder();
                SetEyeSuiteCardNote(string.Empty);
                await RestartEyeSuiteAfterSettingsChangeAsync("ConfigPage.EyeSuiteSettings");
            }
            catch (Exception ex)
            {
                App.LogTelemetry("EyeSuite settings save failed", ex);
                SetEyeSuiteCardNote("The EyeSuite settings could not be saved just now. Try again; if it stays, restart DradeZa.");
            }
        }

        private async Task SaveEyeSuitePasswordAsync()
        {
            // A missing box or an empty password saves nothing.
            if (pwdEyeSuitePassword == null || string.IsNullOrEmpty(pwdEyeSuitePassword.Password))
            {
                return;
            }

            string username = EffectiveEyeSuiteUser();

            try
            {
                using (App.EnterUiSection("ConfigPage.EyeSuite.VaultSave"))
                {
                    // The password is stored under the effective user name rather than the raw
                    // text box value.
                    EyeSuiteCredentials.Save(username, pwdEyeSuitePassword.Password);
                }

                // The box is cleared only after a successful save, so on failure the typed
                // password is kept.
                pwdEyeSuitePassword.Password = string.Empty;
                ApplyEyeSuitePasswordPlaceholder();
                SetEyeSuiteCardNote("Password saved for " + username + ". Press Test connection to check it.");
                await RestartEyeSuiteAfterSettingsChangeAsync("ConfigPage.EyeSuitePassword");
            }
            catch (Exception)
            {
                SetEyeSuiteCardNote("The password could not be saved on this machine. Try again or send support log.");
            }
        }

        /// <summary>
        /// Trims both values and replaces an empty one with a fixed default. Both are always
        /// written to App and the settings store, but the probe and repaint run only when either
        /// value differed.
        /// </summary>
        private async void SaveOptosAdvanceIndexSettings(string serverValue, string databaseValue)
        {
            string text = (serverValue ?? string.Empty).Trim();
            string text2 = (databaseValue ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(text))
            {
                text = ".\\SQLEXPRESS";
            }

            if (string.IsNullOrEmpty(text2))
            {
                text2 = "NILDB";
            }

            // The comparison is made before App is overwritten; otherwise it would always find the
            // values equal.
            bool num2 = !string.Equals(App.aOptosAdvanceIndexServer, text, StringComparison.Ordinal) || !string.Equals(App.aOptosAdvanceIndexDatabase, text2, StringComparison.Ordinal);
            App.aOptosAdvanceIndexServer = text;
            App.aOptosAdvanceIndexDatabase = text2;
            mAppSettings.Values["optosadvanceindexserver"] = text;
            mAppSettings.Values["optosadvanceindexdatabase"] = text2;
            if (!num2)
            {
                return;
            }

            await ProbeOptosAdvanceIndexAndRepaintAsync();
        }
    }
}
