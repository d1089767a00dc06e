using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;
using Newtonsoft.Json;
using Windows.Storage;

namespace AlbeRo.Classes {
  public sealed partial class OptosAdvanceConnectorService {

    /// <summary>
    /// One catch-up step over the history manifest: starts or resumes the walk when the
    /// operator's window or order changed, then copies one index page.
    /// </summary>
    private async Task RunIndexBackfillAsync(OptosAdvanceIndexReader reader, StorageFolder root,
        int generation) {
      string windowKey = App.aOptosAdvanceBackfillWindow ?? "today";
      windowKey = windowKey.Trim().ToLowerInvariant();
      if (string.Equals(windowKey, "off", StringComparison.OrdinalIgnoreCase)) {
        lock (this.mStateLock) {
          this.mPublishedSweepStatus = null;
          this.mCatchUp = null;
          this.mIndexBackfillWalk = null;
        }
        /* Remembering off as the key makes the next real window start a fresh walk. */
        this.mIndexBackfillWalkKey = windowKey;
        this.mCatchUpCloudBatch.Clear();
        return;
      }

      bool processNewestFirst = App.aProcessNewestFirst;
      string orderTag = processNewestFirst ? "patient-newest" : "patient-oldest";
      string walkKey = windowKey + "|" + orderTag;
      if (!string.Equals(walkKey, this.mIndexBackfillWalkKey, StringComparison.OrdinalIgnoreCase)) {
        string lastWindow = OptosAdvanceConnectorService.ReadStringSetting(IndexBackfillWindowSetting);
        string lastOrder = OptosAdvanceConnectorService.ReadStringSetting(IndexBackfillOrderSetting);
        /* Resume only when this process has no walk yet and the saved choice matches. */
        bool resuming = this.mIndexBackfillWalkKey == null
          && string.Equals(lastWindow, windowKey, StringComparison.OrdinalIgnoreCase)
          && string.Equals(lastOrder, orderTag, StringComparison.OrdinalIgnoreCase);
        /* A resumed chain that already walked to the end stays done. */
        bool resumeWalkedOnce = resuming
          && OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillDoneSetting, 0) == 1;
        /* The ceiling never falls below the live cursor. */
        long ceiling;
        lock (this.mStateLock) {
          if (this.mIndexCursor > this.mIndexBackfillCeiling) this.mIndexBackfillCeiling = this.mIndexCursor;
          ceiling = this.mIndexBackfillCeiling;
        }
        /* A resumed chain keeps the ceiling it enumerated with; the saved ceiling may
         * lower the live one. */
        long lastCeiling = OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillWalkCeilingSetting, -1);
        if (resuming && lastCeiling >= 0) ceiling = Math.Min(ceiling, lastCeiling);

        HistoryWalk walk;
        long listElapsedMs = -1;
        if (resumeWalkedOnce) {
          /* A chain that already walked the manifest to the end does not enumerate it again. */
          walk = null;
        } else {
          /* Time the enumeration for the stage record. */
          Stopwatch listClock = Stopwatch.StartNew();
          List<HistoryWalkEntry> entries = await reader.ReadBackfillManifestAsync(ceiling,
            OptosAdvanceConnectorService.IndexBackfillSinceLocal()).ConfigureAwait(false);
          bool reverse = processNewestFirst;
          HistoryWalkKey? walkResumeKey = resuming
            ? OptosAdvanceConnectorService.ReadBackfillKey()
            : null;
          walk = HistoryWalk.Create(entries, reverse, walkResumeKey);
          listElapsedMs = listClock.ElapsedMilliseconds;
        }
        lock (this.mStateLock) {
          this.mIndexBackfillWalk = walk;
          /* A fresh walk means a fresh publish. */
          this.mPublishedSweepStatus = null;
        }
        this.mIndexBackfillWalkKey = walkKey;
        this.mCatchUpCloudBatch.Clear();
        this.mIndexBackfillDone = resumeWalkedOnce;
        this.mIndexBackfillInWindow = 0;
        this.mIndexBackfillAlreadyIn = 0;
        OptosAdvanceConnectorService.WriteStringSetting(IndexBackfillWindowSetting, windowKey);
        OptosAdvanceConnectorService.WriteStringSetting(IndexBackfillOrderSetting, orderTag);
        OptosAdvanceConnectorService.WriteLongSetting(IndexBackfillWalkCeilingSetting, ceiling);
        if (!resuming) {
          OptosAdvanceConnectorService.WriteBackfillKey(null);
          OptosAdvanceConnectorService.WriteLongSetting(IndexBackfillDoneSetting, 0);
        }

        /* A resumed walk counts from where the saved progress stopped. */
        long checkedCount = 0;
        if (resuming) {
          long stopper = OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillCheckedSetting, -1);
          checkedCount = stopper >= 0 ? stopper : (walk == null ? 0L : walk.Position);
        }
        DateTimeOffset wallNow = DateTimeOffset.UtcNow;
        long nowTicks = wallNow.UtcDateTime.Ticks;
        OptosAdvanceCatchUpProgress progress = new OptosAdvanceCatchUpProgress {
          WindowKey = windowKey,
          Total = walk == null
            ? OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillTotalSetting, 0)
            : walk.Count,
          Checked = checkedCount, CheckedAtStart = checkedCount,
          Copied = resuming ? OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillCopiedSetting, 0) : 0,
          AlreadyIn = resuming ? OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillAlreadyInSetting, 0) : 0,
          NotOnThisPc = resuming ? OptosAdvanceConnectorService.ReadLongSetting(IndexBackfillMissingSetting, 0) : 0,
          Done = this.mIndexBackfillDone,
          StartedUtcTicks = nowTicks,
          LastProgressUtcTicks = nowTicks
        };
        if (!resuming) {
          OptosAdvanceConnectorService.WriteLongSetting(IndexBackfillTotalSetting, progress.Total);
          OptosAdvanceConnectorService.WriteLongSetting(IndexBackfillStartedSetting, nowTicks);
        }
        OptosAdvanceConnectorService.PersistCatchUpCounters(progress);
        lock (this.mStateLock) {
          this.mCatchUp = progress;
        }
        /* Records whether the walk started fresh or resumed. */
        string startedStage = "optos-advance-catch-up-" + (resuming ? "resumed" : "started");
        await RecordStageAsync(startedStage,
          "window=" + windowKey + " order=" + orderTag
          + " total=" + progress.Total.ToString(CultureInfo.InvariantCulture)
          + " checked=" + progress.Checked.ToString(CultureInfo.InvariantCulture)
          + " position=" + (walk == null ? -1L : walk.Position).ToString(CultureInfo.InvariantCulture)
          + " listMs=" + listElapsedMs.ToString(CultureInfo.InvariantCulture)
          + " ceiling=" + ceiling.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
      }
      /* Nothing to copy once the walk is done or history lanes are paused. */
      if (this.mIndexBackfillDone || CaptureMgr.HistoryLanesPaused) return;

      /* One index page per pass. */
      await this.CopyIndexPageAsync(reader, root, generation, false);
    }
  }
}
