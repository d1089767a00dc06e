/*
 * Loads pages of HEYEX scans into the page's row list, checks ImageNet 5 browse items against the
 * cloud, and looks for SQL Server instances for the ImageNet picker. RunHeyexListAsync works in
 * two modes: a user listing that locks the browse controls and writes status text, and a quiet
 * reload that repeats the last shown query and stays silent on errors. In-flight flags and a
 * request counter stop overlapping calls from painting stale results. A quiet request that arrives
 * while a listing runs is remembered and replayed once both modes are idle.
 */
using System.Numerics;
using LORVIDEX.Core;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Imaging;
using LORVIDEX.Core.Topcon;
using AlbeRo.Classes;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.ServiceModel;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
#nullable disable
namespace AlbeRo
{
  public sealed partial class ConfigPage : Page
  {
    private async Task RunHeyexListAsync(int pageIndex = 0, bool refreshIndex = false, bool quiet = false, bool mayRefresh = true)
    {
      bool hadImportStatusNote = false;
      if (!quiet)
      {
        // Only a user listing uses up the keep-import-status flag; clearing it means the next user
        // listing blanks the import status text.
        hadImportStatusNote = this.mHeyexKeepImportStatus;
        this.mHeyexKeepImportStatus = false;
      }
      // Nothing runs while an import is in flight or while the search box is null.
      if (this.mHeyexImportInFlight || this.txtHeyexSearch == null)
        return;
      if (quiet)
      {
        // A quiet request that lands during any listing is not dropped: the flag makes the running
        // call's finally block replay it as a quiet reload of the current page.
        if (this.mHeyexBrowseInFlight || this.mHeyexQuietListInFlight)
        {
          this.mHeyexRepageWanted = true;
          return;
        }
      }
      // A user listing is ignored while another user listing runs, and a quiet one has nothing to
      // repeat until a listing has succeeded and stored mHeyexShownQuery.
      if (!quiet && this.mHeyexBrowseInFlight || quiet && this.mHeyexShownQuery == null)
        return;
      if (!quiet && !hadImportStatusNote && this.txtHeyexImportStatus != null)
        this.txtHeyexImportStatus.Text = string.Empty;
      if (!this.mHeyexRootSet)
      {
        if (!quiet)
          this.txtHeyexBrowseStatus.Text = "Choose the HEYEX folder first.";
        return;
      }
      LORVIDEX.Core.Heidelberg.HeyexBrowseQuery heyexListRequest;
      string queryScope;
      if (quiet)
      {
        // The quiet reload copies window, new-only flag and search from the last shown query, so
        // it refreshes exactly what is on screen; only the page index comes from the caller, with
        // negatives clamped to 0.
        heyexListRequest = new LORVIDEX.Core.Heidelberg.HeyexBrowseQuery()
        {
          Window = this.mHeyexShownQuery.Window,
          NewOnly = this.mHeyexShownQuery.NewOnly,
          Search = this.mHeyexShownQuery.Search,
          PageIndex = pageIndex < 0 ? 0 : pageIndex
        };
        queryScope = this.mHeyexShownScope;
      }
      else
      {
        heyexListRequest = new LORVIDEX.Core.Heidelberg.HeyexBrowseQuery()
        {
          Window = this.mHeyexWindow,
          NewOnly = this.chkHeyexNewOnly.IsChecked.GetValueOrDefault(),
          Search = this.txtHeyexSearch.Text,
          PageIndex = pageIndex < 0 ? 0 : pageIndex
        };
        string str1 = ConfigPage.HeyexWindowLabel(this.mHeyexWindow);
        string str2 = heyexListRequest.NewOnly ? ", new only" : string.Empty;
        string str3 = string.IsNullOrWhiteSpace(heyexListRequest.Search) ? string.Empty : " for \"" + heyexListRequest.Search.Trim() + "\"";
        // For example, with NewOnly set and Search " abc ", the scope is the window label followed
        // by ", new only for \"abc\"".
        queryScope = str1 + str2 + str3;
      }
      // Each call takes a fresh number; after the await, a result whose number is no longer the
      // latest is thrown away, so only the newest request fills the table.
      int listRequest = ++this.mHeyexListRequest;
      if (quiet)
      {
        this.mHeyexQuietListInFlight = true;
      }
      else
      {
        this.mHeyexBrowseInFlight = true;
        this.mHeyexListLoadedOnce = true;
        this.UpdateHeyexBrowseEnabled();
        // Paging stays disabled until a successful result sets it from HasPrevious and HasNext.
        this.btnHeyexPrevPage.IsEnabled = false;
        this.btnHeyexNextPage.IsEnabled = false;
        this.txtHeyexBrowseStatus.Text = "Loading " + queryScope + "…";
      }
      try
      {
        // ConfigureAwait(true) resumes on the captured context, so the control updates below run
        // back on the UI thread.
        HeyexBrowseResult heyexBrowseResult = await ConfigPage.InUiSection<HeyexBrowseResult>("ConfigPage.Heyex.List", () => HeyexConnectorService.Instance.BrowseAsync(heyexListRequest, mayRefresh, refreshIndex)).ConfigureAwait(true);
        if (listRequest != this.mHeyexListRequest)
          return;
        using (App.EnterUiSection("ConfigPage.Heyex.ListShow"))
        {
          if (!heyexBrowseResult.Ok)
          {
            // On failure the refresh time is still stamped but the shown query is not replaced, so
            // later quiet reloads repeat the last good query; a quiet failure keeps the rows
            // already shown unless the table is empty.
            this.mHeyexBrowseRefreshedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (!quiet || this.mHeyexRows.Count == 0)
            {
              this.mHeyexRows.Clear();
              this.txtHeyexPage.Text = string.Empty;
              this.txtHeyexBrowseStatus.Text = heyexBrowseResult.FailureSentence ?? "Listing HEYEX's scans failed.";
            }
            return;
          }
          HeyexBrowsePage p = heyexBrowseResult.Page;
          this.mHeyexShownQuery = heyexListRequest;
          this.mHeyexShownScope = queryScope;
          this.mHeyexPageIndex = p.PageIndex;
          this.mHeyexBrowseRefreshedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
          // True only when an index generation was already shown and the new one differs, ignoring
          // case; the first result never counts as a change.
          bool flag = this.mHeyexShownGeneration != null && !string.Equals(heyexBrowseResult.IndexGeneration, this.mHeyexShownGeneration, StringComparison.OrdinalIgnoreCase);
          this.mHeyexShownGeneration = heyexBrowseResult.IndexGeneration;
          // Only a quiet reload over an unchanged index updates rows in place and keeps the page
          // generation; every other case bumps it, so work tagged with the old number can tell its
          // page is gone.
          bool flag2 = quiet && !flag;
          int generation = flag2 ? this.mHeyexPageGeneration : ++this.mHeyexPageGeneration;
          if (flag2)
          {
            this.ShowHeyexRowsInPlace(p.Rows);
          }
          else
          {
            // Selections carry over by Sid across a rebuild, except after an index generation
            // change, where all are dropped; a carried row stays selected only if it can still be
            // imported.
            HashSet<int> selectedSids = flag ? new HashSet<int>() : new HashSet<int>(this.mHeyexRows.Where<HeyexRowVm>(r => r.IsSelected).Select<HeyexRowVm, int>(r => r.Sid));
            this.mHeyexRows.Clear();
            foreach (HeyexBrowseRow row in p.Rows)
            {
              HeyexRowVm heyexRowVm = ConfigPage.BuildHeyexRow(row);
              heyexRowVm.IsSelected = selectedSids.Contains(heyexRowVm.Sid) && heyexRowVm.CanImport;
              this.mHeyexRows.Add(heyexRowVm);
            }
            this.UpdateHeyexSelectionControls();
          }
          // PageIndex is zero-based, so index 0 of 3 pages reads "Page 1 of 3"; a single page
          // shows no label.
          this.txtHeyexPage.Text = p.PageCount > 1 ? "Page " + (p.PageIndex + 1).ToString(CultureInfo.CurrentCulture) + " of " + p.PageCount.ToString(CultureInfo.CurrentCulture) : string.Empty;
          this.btnHeyexPrevPage.IsEnabled = p.HasPrevious;
          this.btnHeyexNextPage.IsEnabled = p.HasNext;
          string str = heyexBrowseResult.NothingReadYet ? " Nothing read from HEYEX yet; the table fills in by itself as HEYEX is read." : string.Empty;
          if (this.mHeyexRefreshedWords != null)
          {
            // The refreshed words are appended once and cleared, so they appear with one listing
            // only.
            str += this.mHeyexRefreshedWords;
            this.mHeyexRefreshedWords = null;
          }
          // A Total of 1234 reads "1,234 scans for " plus the scope in an en-US culture; the note
          // and any failure sentence follow, each after a space, even on a successful result.
          this.mHeyexLastScope = (p.Total != 0 ? p.Total.ToString("N0", CultureInfo.CurrentCulture) + " scans for " + queryScope + "." : "No scans for " + queryScope + ".") + str + (string.IsNullOrEmpty(heyexBrowseResult.Note) ? string.Empty : " " + heyexBrowseResult.Note) + (string.IsNullOrEmpty(heyexBrowseResult.FailureSentence) ? string.Empty : " " + heyexBrowseResult.FailureSentence);
          if (heyexBrowseResult.BackgroundRefresh != null)
            this.AwaitHeyexBackgroundRefresh(heyexBrowseResult.BackgroundRefresh, refreshIndex);
          this.UpdateHeyexListStatus(!quiet);
          this.RunHeyexCloudCheckAsync(generation, p.Rows, flag2);
        }
      }
      catch (Exception ex)
      {
        if (!quiet)
          this.txtHeyexBrowseStatus.Text = "Listing failed (" + ex.GetType().Name + "). Send support log if it repeats.";
      }
      finally
      {
        // Each call clears only its own mode's flag; the replay below waits until neither mode is
        // running.
        if (quiet)
          this.mHeyexQuietListInFlight = false;
        else
        {
          this.mHeyexBrowseInFlight = false;
          this.UpdateHeyexBrowseEnabled();
        }
        if (this.mHeyexRepageWanted && !this.mHeyexBrowseInFlight && !this.mHeyexQuietListInFlight)
        {
          this.mHeyexRepageWanted = false;
          // The replay is not awaited, never refreshes the index, and uses mHeyexPageIndex, the
          // page last shown.
          this.RunHeyexListAsync(this.mHeyexPageIndex, quiet: true, mayRefresh: false);
        }
      }
    }

    private async Task RunImageNet5CloudCheckAsync(IReadOnlyList<ImageNet5BrowseItem> items, int generation, long total, string scope)
    {
      // Rows are keyed by their browse item so progress reports can find their row; duplicate
      // items make ToDictionary throw before the check starts.
      Dictionary<ImageNet5BrowseItem, ConfigPage.ImageNet5ImageRowVm> byItem = this.mImageNet5Images.ToDictionary<ConfigPage.ImageNet5ImageRowVm, ImageNet5BrowseItem, ConfigPage.ImageNet5ImageRowVm>(row => row.Item, row => row);
      // Rows already imported keep their state; every other row shows Checking until a report or
      // the end of enrichment.
      foreach (ConfigPage.ImageNet5ImageRowVm row1 in this.mImageNet5Images.Where<ConfigPage.ImageNet5ImageRowVm>(row => !row.Item.AlreadyImported))
      {
        row1.Item.CloudPresence = ImageNet5CloudPresence.Checking;
        row1.InDradeZa = ConfigPage.DescribeImageNet5Imported(row1.Item);
      }
      IProgress<ImageNet5BrowseItem> progress = new Progress<ImageNet5BrowseItem>(rich =>
      {
          ConfigPage.ImageNet5ImageRowVm row2;
          // Null reports and items that no longer have a row in the current list are ignored.
          if (rich == null || !byItem.TryGetValue(rich, out row2))
              return;
          row2.Item.CloudPresence = rich.CloudPresence;
          row2.InDradeZa = ConfigPage.DescribeImageNet5Imported(row2.Item);
      });
      try
      {
        await ConfigPage.InUiSection("ConfigPage.ImageNet.CloudCheck", () => ImageNet5ConnectorService.Instance.EnrichBrowseItemsFromCloudAsync(items, progress)).ConfigureAwait(true);
      }
      catch (Exception ex)
      {
      }
      // The status is redrawn only if the page generation still matches the one this check started
      // with and there is at least one item in total.
      if (generation == this.mImageNet5PageGeneration && total > 0L)
        this.UpdateImageNet5ListStatus(total, scope, false);
    }

    private async Task RunImageNetDiscoveryAsync(bool userInitiated = false)
    {
      // A second discovery is ignored while one runs, and nothing happens while the server combo
      // box is null.
      if (!this.mImageNet5DiscoveryInFlight && !(this.cmbImageNet5Server == null))
      {
        this.mImageNet5DiscoveryInFlight = true;
        this.btnImageNet5FindServers.IsEnabled = false;
        if (userInitiated)
          this.txtImageNet5PickerHint.Text = "Looking for SQL Servers on this machine and the network…";
        try
        {
          // Task.Run starts discovery on the thread pool, and ConfigureAwait(true) brings the
          // result back to the UI context for the list and hint updates.
          SqlServerDiscoveryResult result = await Task.Run<SqlServerDiscoveryResult>(() => SqlServerDiscovery.DiscoverAsync(SqlServerDiscovery.DefaultTimeout)).ConfigureAwait(true);
          using (App.EnterUiSection("ConfigPage.ImageNet.DiscoveryShow"))
          {
            this.RefillImageNet5ServerList(result.Instances);
            if (result.Instances.Count == 0)
            {
              this.txtImageNet5PickerHint.Text = (result.Reason ?? "No SQL Server answered.") + " You can still type the name (for example .\\IMAGEnet).";
            }
            else
            {
              int count = result.Instances.Count<DiscoveredSqlServerInstance>(item => item.IsLocal);
              // For example, 3 instances with 1 local give "Found 3 SQL Server instances (1 on
              // this PC). "; exactly one instance drops the plural s.
              string str = "Found " + result.Instances.Count.ToString(CultureInfo.CurrentCulture) + " SQL Server instance" + (result.Instances.Count == 1 ? "" : "s") + " (" + count.ToString(CultureInfo.CurrentCulture) + " on this PC). ";
              // With no local instance the setup section is expanded so the setup-file steps are
              // in view.
              if (count == 0)
              {
                str += "If IMAGEnet is installed on this PC, DradeZa has not been allowed to reach it yet: press Get the setup file above and run CONNECT-ImageNet.cmd on this PC once (one admin approval), then paste its setup code. Only pick a server on another computer if this site really keeps IMAGEnet there.";
                this.SetImageNet5SetupExpanded(true);
              }
              else
                str += "IMAGEnet is usually on the PC it is installed on — pick a 'this PC' row unless this site keeps IMAGEnet on a separate server.";
              this.txtImageNet5PickerHint.Text = str;
            }
          }
        }
        catch (Exception ex)
        {
          this.txtImageNet5PickerHint.Text = "Finding servers failed (" + ex.GetType().Name + "). You can still type the name.";
        }
        finally
        {
          // Runs whether discovery succeeded or failed, so the button is always enabled again and
          // a new search can start.
          this.btnImageNet5FindServers.IsEnabled = true;
          this.mImageNet5DiscoveryInFlight = false;
        }
      }
    }
  }
}
