using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes {
  public sealed partial class OptosAdvanceConnectorService {

    /// <summary>
    /// Browses the index page by page. Any failure returns a sentence for the surface to
    /// show, with the target it tried, rather than throwing through the caller.
    /// </summary>
    public async Task<OptosAdvanceBrowseResult> BrowseIndexAsync(OptosAdvanceBrowseQuery query) {
      OptosAdvanceBrowseResult result = new OptosAdvanceBrowseResult();
      OptosAdvanceIndexConnectionSettings settings =
        OptosAdvanceIndexConnectionSettings.FromApp();
      result.IndexTarget = settings.TargetLabel;
      try {
        query = query ?? new OptosAdvanceBrowseQuery();
        int pageSize = query.PageSize <= 0 ? 25 : query.PageSize;
        DateTime sinceLocal = OptosAdvanceBrowse.SinceLocal(query.Window, DateTime.Now);
        try {
          await EnsureLedgerLoadedAsync().ConfigureAwait(false);
        } catch { }
        using (OptosAdvanceIndexReader reader = await OptosAdvanceIndexReader.OpenAsync(settings)
          .ConfigureAwait(false)) {
          long total = await reader.CountVisitsAsync(sinceLocal, query.Search)
            .ConfigureAwait(false);
          int pageCount = OptosAdvanceBrowsePage.PageCountFor(total, pageSize);
          int pageIndex = OptosAdvanceBrowsePage.ClampPageIndex(query.PageIndex, pageCount);
          List<OptosAdvanceVisitRow> rows = await reader
            .ReadVisitsAsync(sinceLocal, query.Search, pageIndex * pageSize, pageSize)
            .ConfigureAwait(false);
          /* Resolve the store folder once for all visits. */
          string hint = null;
          try {
            StorageFolder root = await ConfigService.GetOptosAdvanceStoreFolder();
            hint = root?.Path;
            Volatile.Write(ref this.mIndexIsRemote, settings.IsRemote);
            this.mIndexMapsOntoGrant = MapsOntoGrant(settings, hint);
            await this.CheckStoreLayoutAsync(root).ConfigureAwait(false);
          } catch {
            /* Losing the hint is not losing the rows. */
            hint = null;
          }
          List<OptosAdvanceVisitBrowseRow> browseRows = new List<OptosAdvanceVisitBrowseRow>(rows.Count);
          foreach (OptosAdvanceVisitRow row in rows) {
            /* Count the visit's ledgered photos only when a ledger is loaded. */
            VisitLedgerCounts outcomes = this.mLedger == null
              ? new VisitLedgerCounts()
              : await CountCopiedSkippedForVisitAsync(row, reader, hint)
                  .ConfigureAwait(false);
            browseRows.Add(new OptosAdvanceVisitBrowseRow(row, outcomes.Copied) { CloudSkippedPhotos = outcomes.Skipped });
          }
          result.Page = new OptosAdvanceBrowsePage(browseRows, total, pageIndex, pageSize);
          result.Ok = true;
        }
      } catch (ImageNet5SqlException e) {
        result.FailureSentence = "OptosAdvance's database could not be read at " + settings.TargetLabel
          + " (" + e.Category + ", SQL error " + e.Number.ToString(CultureInfo.InvariantCulture) + ").";
      } catch (Exception e) {
        result.FailureSentence = "Listing OptosAdvance's visits failed (" + e.GetType().Name
          + "). Send support log if it repeats.";
        await RecordStageAsync("optos-advance-browse-failed",
          "exceptionType=" + e.GetType().Name + " message=" + (e.Message ?? string.Empty))
          .ConfigureAwait(false);
      }
      return result;
    }

    /// <summary>
    /// Drops the ledger's owed row for an exam the writer just re-marked, and notes the
    /// clearing when there was a row to drop.
    /// </summary>
    private async Task ClearOwedForRemarkedAsync(long rowId, string outcome) {
      OwedItem cleared;
      lock (this.mStateLock) {
        cleared = this.mOwed.Clear(OptosAdvanceOwedGuard.KeyFor(rowId));
      }
      if (cleared == null) return;
      await this.ClearOwedFromMemoryAsync(null, cleared, outcome, "lane");
    }
  }
}
