/*
 * Refreshes four status areas of the settings page: the Heyex connector panel, the ImageNet5
 * activity list, the local data folder line and the Optos visit-source table. Each method first
 * checks a control or wiring flag and returns if it is missing. The Heyex and ImageNet5 refreshes
 * also set an in-flight flag for their whole run and return at once while it is set, so
 * overlapping calls are dropped rather than queued. The Heyex refresh caches folder lookups and
 * their failure text in page fields for HeyexFolderCacheTtl. It then renders its texts, buttons
 * and tooltip from those values and from HeyexConnectorService.Instance counters, inside
 * App.EnterUiSection scopes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using AlbeRo.Classes;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    /// <summary>
    /// Represents the Config Page and all the functions to save,
    /// test and load the Config Page data.
    /// </summary>
    public sealed partial class ConfigPage : Page
    {
        private async Task RefreshHeyexInfoAsync()
        {
            // The flag is cleared in the finally block, so a failed refresh still lets the next
            // one run.
            if (mHeyexRefreshInFlight || txtHeyexRootPath == null) return;
            mHeyexRefreshInFlight = true;
            try
            {
                // Start from the cached values, so that within the TTL no folder lookup is awaited
                // and rendering reuses the last root, export and health text.
                var root = mHeyexRootCache;
                var export = mHeyexExportCache;
                var lookupHealth = mHeyexRootLookupHealth;
                var nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // With a 30-second TTL, for example, a refresh 10 s after the last lookup reuses
                // the cache and one 30 s or more after it looks up both folders again.
                if (nowTicks - mHeyexFolderCacheUtcTicks >= HeyexFolderCacheTtl.Ticks)
                {
                    // The time is stamped before the lookups, so a failing lookup is also cached
                    // for the TTL instead of being retried on every refresh.
                    mHeyexFolderCacheUtcTicks = nowTicks;
                    // Cleared so that an earlier lookup error disappears once the root lookup
                    // succeeds again.
                    lookupHealth = null;
                    try
                    {
                        root = await Task.Run(() => ConfigService.GetHeyexRootFolder());
                    }
                    catch (Exception ex)
                    {
                        root = null;
                        // Only the root lookup produces health text. An export lookup failure
                        // below just leaves the export unset.
                        lookupHealth = IsAccessDenied(ex) ? "access denied" : "store root missing";
                    }
                    try
                    {
                        export = await Task.Run(() => ConfigService.GetHeyexExportFolder());
                    }
                    catch
                    {
                        export = null;
                    }
                    // The cache is written after both lookups whether they succeeded or not.
                    mHeyexRootCache = root;
                    mHeyexExportCache = export;
                    mHeyexRootLookupHealth = lookupHealth;
                }

                using (App.EnterUiSection("ConfigPage.Heyex.Render"))
                {
                    var rootSet = root != null && !string.IsNullOrWhiteSpace(root.Path);
                    txtHeyexRootPath.Text = rootSet ? root.Path : "not set";
                    // UpdateHeyexBrowseEnabled runs only when the root-set state flips, not on
                    // every refresh.
                    if (mHeyexRootSet != rootSet)
                    {
                        mHeyexRootSet = rootSet;
                        UpdateHeyexBrowseEnabled();
                    }
                    txtHeyexExportPath.Text = export == null || string.IsNullOrWhiteSpace(export.Path)
                        ? "not set"
                        : export.Path;
                    // Enabled whenever an export object exists, even if its path is blank and the
                    // text shows "not set".
                    btnClearHeyexExport.IsEnabled = export != null;

                    var svc = HeyexConnectorService.Instance;
                    var counts = svc.CardCounts;
                    // Precedence: a disabled connector wins; a lookup error beats the service's
                    // own state; "not configured" applies only when the root is missing without a
                    // lookup error. Example: the lookup threw access denied, so rootSet is false
                    // but the state stays "access denied".
                    var state = lookupHealth ?? svc.CurrentHealthState;
                    if (!App.aHeyexConnectorEnabled)
                        state = "disabled";
                    else if (!rootSet && lookupHealth == null)
                        state = "not configured";

                    var now = DateTime.Now;
                    // DateTimeOffset.MinValue marks a service that has never polled.
                    var health = BuildHeyexHealthMessage(state) + " " +
                        (svc.LastPollUtc == DateTimeOffset.MinValue
                            ? "Not checked yet."
                            : "Checked " + HeyexFriendlyWhen(svc.LastPollUtc.UtcDateTime, now) + ".");
                    // Null counts fall through to the database wording.
                    var tip = counts != null && counts.IsImagePool
                        ? "While watching, HEYEX's ImagePool is checked every 15 s for new scans and its patient folders every 90 s."
                        : "While watching, HEYEX's database is checked every 5 s.";
                    var indexTicks = svc.IndexUtcTicks;
                    // A non-positive IndexUtcTicks means no index time is known, so neither the
                    // "no change since" text nor the newest-scan tip is added.
                    if (indexTicks > 0)
                    {
                        health += " No change in HEYEX since " +
                            HeyexFriendlyWhen(new DateTime(indexTicks, DateTimeKind.Utc), now) + ".";
                        var newest = counts?.NewestExamUtc;
                        if (newest.HasValue)
                            tip += " Newest scan in HEYEX: " + HeyexFriendlyWhen(newest.Value, now) + ".";
                    }
                    tip += " Scans brought in since DradeZa started: " +
                        svc.IngestedCount.ToString("N0", CultureInfo.CurrentCulture) + ".";
                    if (svc.HeldNowCount > 0)
                        health += " HEYEX is still writing " +
                            svc.HeldNowCount.ToString(CultureInfo.CurrentCulture) + " (they come in by themselves).";
                    if (svc.ErrorCount > 0)
                        health += " Errors: " + svc.ErrorCount.ToString(CultureInfo.CurrentCulture) + ".";
                    txtHeyexHealth.Text = health;

                    // The owed line is hidden via OwedCardLine.None unless the connector is
                    // enabled and a root is set.
                    ShowOwedLine(panelHeyexOwed, txtHeyexOwed, lnkHeyexOwed,
                        App.aHeyexConnectorEnabled && rootSet
                            ? OwedCardLine.For(svc.OwedCount, "scan", "scans", "HEYEX folder")
                            : OwedCardLine.None);
                    // Counts are withheld when no root is set, so stale numbers are not shown for
                    // an unconfigured store.
                    ShowHeyexCounts(rootSet ? counts : null, now);
                    // The tooltip is replaced only when its text changed. A non-string tooltip
                    // casts to null and is always replaced.
                    if (!string.Equals(ToolTipService.GetToolTip(txtHeyexHealth) as string, tip, StringComparison.Ordinal))
                        ToolTipService.SetToolTip(txtHeyexHealth, tip);

                    // Export figures appear only when an export folder object exists, and the
                    // failed count only when it is above zero.
                    txtHeyexSegmentation.Text = "Layer boundaries: " +
                        svc.SidecarCount.ToString(CultureInfo.CurrentCulture) + " scans extracted locally (not uploaded)" +
                        (export != null
                            ? "; exported " + svc.ExportedCount.ToString(CultureInfo.CurrentCulture) +
                              (svc.ExportFailedCount > 0
                                  ? ", export failed " + svc.ExportFailedCount.ToString(CultureInfo.CurrentCulture)
                                  : string.Empty)
                            : string.Empty);
                    // "all" is matched case-insensitively. Any other mode value, including null,
                    // gets the new-scans-only wording.
                    txtHeyexBackfill.Text = WithHistoryLine(
                        string.Equals(App.aHeyexBackfillMode, "all", StringComparison.OrdinalIgnoreCase)
                            ? "Older scans load in the background, newest first. New scans always go first."
                            : "Only new scans come in by themselves. Bring older ones in from the table below.");
                }
            }
            finally
            {
                mHeyexRefreshInFlight = false;
            }
        }

        private async Task RefreshImageNet5ActivityAsync()
        {
            // Same drop-if-busy guard as the Heyex refresh, reset in the finally block.
            if (mImageNet5ActivityInFlight || listImageNet5Activity == null) return;
            mImageNet5ActivityInFlight = true;
            try
            {
                try
                {
                    var entries = await InUiSection("ConfigPage.ImageNet.Activity",
                        () => ImageNet5ConnectorService.Instance.GetActivityAsync());
                    using (App.EnterUiSection("ConfigPage.ImageNet.ActivityShow"))
                    {
                        // The bound collection is rebuilt from scratch on each refresh rather than
                        // merged.
                        mImageNet5Activity.Clear();
                        foreach (var entry in entries)
                        {
                            // Source "manual" shows as "you" and every other source, null
                            // included, as "watcher". Every kind other than Oct shows as "Photo".
                            mImageNet5Activity.Add(new ImageNet5ActivityRowVm
                            {
                                When = entry.WhenUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                                Kind = entry.Kind == ImageNet5BrowseItemKind.Oct ? "OCT" : "Photo",
                                Mrn = string.IsNullOrWhiteSpace(entry.Mrn) ? "(no MRN)" : entry.Mrn,
                                Eye = entry.Eye ?? "—",
                                Result = entry.Result
                                    + (string.Equals(entry.Source, "manual", StringComparison.Ordinal) ? " · you" : " · watcher")
                                    + (entry.CaptureDate.HasValue
                                        ? " · taken " + entry.CaptureDate.Value.ToString("d", CultureInfo.CurrentCulture)
                                        : string.Empty),
                            });
                        }
                        var count = mImageNet5Activity.Count;
                        txtImageNet5ActivityTitle.Text = "What came in from IMAGEnet (" +
                            (count == 0 ? "nothing yet" : "last " + count.ToString(CultureInfo.CurrentCulture)) + ")";
                        // The empty placeholder shows only when no rows came back.
                        txtImageNet5ActivityEmpty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                catch (Exception)
                {
                    // The empty placeholder is reused to show the read error.
                    txtImageNet5ActivityEmpty.Text = "The activity list could not be read. Send support log if it repeats.";
                    txtImageNet5ActivityEmpty.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                mImageNet5ActivityInFlight = false;
            }
        }

        private async Task RefreshLocalDataFolderStateAsync()
        {
            if (txtLocalDataFolderState == null) return;
            try
            {
                var hasGrant = ConfigService.HasLocalDataFolderGrant();
                // The folder is resolved only when a grant exists. Without one, the first branch
                // below measures with a null folder.
                var folder = hasGrant ? await ConfigService.GetLocalDataRootFolderAsync() : null;
                var state = ConfigService.LocalDataFolderState;
                var color = Colors.LightGray;
                string text;
                if (!hasGrant)
                {
                    var measure = await ConfigService.MeasureSidecarsAsync(null);
                    text = LocalDataFolder.NotSetText(measure.Files, measure.Bytes);
                    // The threshold is 4 GiB = 4,294,967,296 bytes, so 5 GB of sidecars stored
                    // without a chosen folder turns the text orange.
                    if (measure.Bytes > 4L * 1024 * 1024 * 1024)
                        color = Colors.Orange;
                }
                else if (state == "full")
                {
                    text = LocalDataFolder.FullText(App.aLocalDataFolder, ConfigService.LocalDataFreeBytes);
                    color = Colors.Orange;
                }
                else if (folder == null)
                {
                    text = LocalDataFolder.MissingText(App.aLocalDataFolder);
                    color = Colors.Orange;
                }
                else
                {
                    var measure = await ConfigService.MeasureSidecarsAsync(folder);
                    var onSystemDrive = await ConfigService.CountSidecarsOnSystemDriveAsync();
                    var free = ConfigService.LocalDataFreeBytes;
                    text = LocalDataFolder.SetText(folder.Path, measure.Files, measure.Bytes,
                        free < 0 ? null : free, onSystemDrive);
                }

                // Checked after all awaits, so a move that started during measuring keeps its own
                // status text. The button visibility is left untouched too.
                if (mLocalDataMoveActive) return;
                txtLocalDataFolderState.Text = text;
                txtLocalDataFolderState.Foreground = new SolidColorBrush(color);
                btnLocalDataFolderClear.Visibility = hasGrant ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // On failure only the text changes. The colour and the clear button keep their
                // previous state.
                txtLocalDataFolderState.Text = "Could not read the local data folder: " + ex.Message;
            }
        }

        private async Task SyncOptosVisitSourceAsync()
        {
            // Nothing runs until the Optos advance table has been wired.
            if (!mOptosAdvanceTableWired) return;
            var source = ResolveOptosVisitSource();
            if (source != mOptosVisitSource)
                mOptosVisitSource = source;
            ApplyOptosVisitSourceButtons();
            UpdateOptosAdvanceBrowseEnabled();
            // A source change counts only once a loaded source has been recorded. The first load
            // is covered by mOptosAdvanceListLoadedOnce instead.
            var sourceChanged = mOptosVisitSourceLoaded.HasValue &&
                mOptosVisitSourceLoaded.Value != mOptosVisitSource;
            // The list reloads when the table is ready, it has never loaded or its source changed,
            // and no browse or import is running.
            if (OptosAdvanceTableReady &&
                (!mOptosAdvanceListLoadedOnce || sourceChanged) &&
                !mOptosAdvanceBrowseInFlight &&
                !mOptosAdvanceImportInFlight)
            {
                await RunOptosAdvanceListAsync(0);
            }
        }
    }
}
