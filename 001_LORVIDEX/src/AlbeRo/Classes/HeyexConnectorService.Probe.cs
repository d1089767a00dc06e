/*
 * Pulls HEYEX image-pool and database details for the connector, and the TRACE define keeps
 * System.Diagnostics.Trace calls compiled into this file. DirectPoolListing lists one pool folder
 * on a worker task under a timed wait, keeps only children whose names parse as ids and sorts
 * them. MatchExistingPatient asks ApiService for a patient and keeps the answer only on an MRN or
 * exact identity match. ProbeAsync resolves the root, applies it if it changed, refreshes the
 * index, reads the counts under mStateLock and reports them as a sentence and a stage record.
 * TryImagePoolLayoutAsync decides from folder names alone whether the granted root is an image
 * pool.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.Patients;
using LORVIDEX.Core.Reconciliation;
using Windows.Storage;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
  /// <summary>
  /// Pulls HEYEX data from the store the user granted, whether that is the classic
  /// database layout or an image pool.
  /// </summary>
  public sealed partial class HeyexConnectorService
  {
    #region Batteries

    /// <summary>
    /// Children of one pool folder, read through the direct folder listing. Returns null when the direct
    /// listing is not available, was refused, is still cooling down, or did not finish in time; an
    /// abandoned listing is remembered so that no second one starts before it has completed.
    /// </summary>
    private async Task<List<PoolChild>> DirectPoolListing(HeyexRootLayout layout, string relativeFolder, CancellationToken ct, Stopwatch lap, PoolListTiming timing)
    {
      // A refusal flag or a retry time still in the future makes the call return null at once, so
      // a cooldown stored in mPoolDirectListRetryUtcTicks suppresses listing until it passes.
      if (DirectFolderList.RouteMissing || this.mPoolDirectRefused || DateTimeOffset.UtcNow.UtcDateTime.Ticks < this.mPoolDirectListRetryUtcTicks)
      {
        return null;
      }
      // Only image-pool layouts with a granted path are listed this way; a classic database layout
      // gets null like any other unavailable case.
      if (layout == null || layout.Kind != HeyexStoreKind.ImagePool || layout.Granted == null || string.IsNullOrEmpty(layout.Granted.Path))
      {
        return null;
      }
      // At most one worker listing may be outstanding: while a timed-out listing still runs, later
      // calls return null, and once it has completed the slot is cleared.
      Task<int> abandoned = this.mPoolDirectListAbandoned;
      if (abandoned != null)
      {
        if (!abandoned.IsCompleted)
        {
          return null;
        }
        this.mPoolDirectListAbandoned = null;
      }
      string path = Path.Combine(layout.Granted.Path, relativeFolder);
      List<HeyexDirectListEntry> entries = new List<HeyexDirectListEntry>();
      CancellationTokenSource abandon = new CancellationTokenSource();
      // The worker fills entries, so entries is read only after feed has completed; abandon lets a
      // timed-out worker be told to stop.
      Task<int> feed = Task.Run(() => DirectFolderList.List(path, entries, abandon));
      Task finished;
      // The linked source lets the delay be cancelled once either task has finished, so the timer
      // does not outlive the wait.
      using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
      {
        // A cancelled ct cancels the delay, and WhenAny returns that task instead of throwing, so
        // cancellation takes the timeout branch below.
        finished = await Task.WhenAny(feed, Task.Delay(HeyexPoolDirectListPolicy.Wait, linked.Token));
        linked.Cancel();
      }
      if (!ReferenceEquals(finished, feed))
      {
        try
        {
          // Cancel runs registered callbacks, which may throw; any exception is swallowed so the
          // abandonment is still recorded.
          abandon.Cancel();
        }
        catch
        {
        }
        // Reading the exception of a faulted abandoned task keeps it from being reported as an
        // unobserved task exception later.
        _ = feed.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        this.mPoolDirectListAbandoned = feed;
        // Caller cancellation surfaces here as OperationCanceledException before any outcome is
        // noted, so only a real timeout is logged with status -5.
        ct.ThrowIfCancellationRequested();
        this.NoteDirectListOutcome(-5, relativeFolder, lap.ElapsedMilliseconds, -1);
        lap.Restart();
        return null;
      }
      // feed has already finished, so this returns at once; a faulted feed rethrows its exception
      // here.
      int status = await feed;
      if (status != 0)
      {
        this.NoteDirectListOutcome(status, relativeFolder, lap.ElapsedMilliseconds, -1);
        lap.Restart();
        return null;
      }
      List<PoolChild> children = new List<PoolChild>(entries.Count);
      foreach (HeyexDirectListEntry entry in entries)
      {
        // Children whose names do not parse as ids are dropped, yet timing.Children and the noted
        // count use entries.Count, the raw listing size.
        if (!HeyexImagePoolLayout.TryParseId(entry.Name, out int id))
        {
          continue;
        }
        // Stamps of zero or less are stored as -1.
        children.Add(new PoolChild { Name = entry.Name, Stamp = entry.Stamp > 0 ? entry.Stamp : -1 });
      }
      children.Sort((a, b) => HeyexPoolDirectListPolicy.CompareIdNames(a.Name, b.Name));
      if (timing != null)
      {
        timing.ListMs = lap.ElapsedMilliseconds;
        timing.Children = entries.Count;
        // The direct listing makes no per-child stat calls, so both stat timings are zero.
        timing.StatMs = 0;
        timing.SlowestStatMs = 0;
        timing.StatSource = "direct-list";
      }
      // Unlike the failure paths, success does not restart lap.
      this.NoteDirectListOutcome(0, relativeFolder, lap.ElapsedMilliseconds, entries.Count);
      return children;
    }

    /// <summary>
    /// Asks the service for an existing patient with the sample's names, patient number and birth date.
    /// The answer is kept when its MRN equals <paramref name="mrnKey"/> or when it is an exact identity match;
    /// any failure is treated as no match.
    /// </summary>
    private static async Task<Patient> MatchExistingPatient(HeyexSeriesIndexEntry sample, string mrnKey)
    {
      // Without both names no service call is made.
      if (sample == null || string.IsNullOrWhiteSpace(sample.Surname) || string.IsNullOrWhiteSpace(sample.GivenName))
      {
        return null;
      }
      try
      {
        long? birthMillis = HeyexCloudIdentity.BirthDateMillis(sample.BirthDate);
        // A missing or unparseable birth date is sent as the empty-date millisecond value.
        long dobMillis = birthMillis ?? DateTimeUtils.GetEmptyDateTimeMillis();
        Patient candidate = await ApiService.Instance.MatchExistingPatient(sample.Surname.Trim(), sample.GivenName.Trim(), sample.PatientId ?? string.Empty, dobMillis, default(CancellationToken));
        // A candidate whose Id is Guid.Empty counts as no match.
        if (candidate == null || candidate.Id == Guid.Empty)
        {
          return null;
        }
        // The candidate's EMRId is normalized and compared ordinally, so mrnKey must already be in
        // normalized form; a null mrnKey leaves the exact match alone to decide.
        bool sameMrn = mrnKey != null && string.Equals(PatientIdentityRules.NormalizeEmrId(candidate.EMRId, false), mrnKey, StringComparison.Ordinal);
        bool exact = HeyexCloudIdentity.IsExactMatch(sample.PatientId, sample.Surname, sample.GivenName, sample.BirthDate, new PatientMatchCandidate { Id = candidate.Id, FirstName = candidate.Firstname, LastName = candidate.Lastname, DobMillis = candidate.DOB, EmrId = candidate.EMRId, IsHidden = candidate.IsHidden });
        return sameMrn || exact ? candidate : null;
      }
      catch
      {
        // Network, service and parse failures all read as no match, so callers cannot tell them
        // from a genuine miss.
        return null;
      }
    }

    /// <summary>
    /// One probe: root resolution, index refresh and the counts found, reported as a sentence for the user
    /// and as a stage record.
    /// </summary>
    public async Task<HeyexProbeResult> ProbeAsync()
    {
      HeyexProbeResult result = new HeyexProbeResult();
      // The probe cannot be cancelled; every call inside gets CancellationToken.None.
      RootResolution resolution = await ResolveRootAsync(CancellationToken.None);
      if (!resolution.Ok)
      {
        result.FailureSentence = resolution.FailureSentence;
        await RecordStageAsync("heyex-probe", "ok=false " + resolution.Detail);
        return result;
      }
      result.RootPath = resolution.Layout.Granted.Path;
      result.IsImagePool = resolution.Layout.Kind == HeyexStoreKind.ImagePool;
      // For a pool the reported database path is the active pool folder, the newest one.
      result.DatabasePath = result.IsImagePool ? resolution.Layout.ActivePool.Path : resolution.Layout.Database.Path;
      try
      {
        // A missing or unreadable export folder is not a probe failure; ExportPath stays null.
        StorageFolder exportFolder = await ConfigService.GetHeyexExportFolder();
        result.ExportPath = exportFolder == null ? null : exportFolder.Path;
      }
      catch
      {
        result.ExportPath = null;
      }
      try
      {
        await this.EnsureStateLoadedAsync();
        // The root is applied again only when its path changed, compared case-insensitively.
        if (!string.Equals(this.mAppliedRootPath, resolution.Layout.Granted.Path, StringComparison.OrdinalIgnoreCase))
        {
          await this.ApplyRootAsync(resolution.Layout.Granted.Path);
        }
        await this.EnsureLedgerStoreKindAsync(resolution.Layout);
        DbRefreshOutcome refresh = await this.RefreshIndexAsync(resolution.Layout, true, ManualGeneration, CancellationToken.None);
        // A refresh that changed nothing but carries a failure sentence counts as failure; a
        // changed refresh with a sentence still succeeds.
        if (refresh.Failed || (!refresh.Changed && !string.IsNullOrEmpty(refresh.FailureSentence)))
        {
          result.FailureSentence = refresh.FailureSentence ?? "HEYEX's database could not be read. Send support log.";
          await RecordStageAsync("heyex-probe", "ok=false " + (refresh.Detail ?? "reason=database-busy"));
          return result;
        }
        int reports = 0;
        int patients;
        int series;
        int octSeries;
        DateTime? newestExamUtc;
        // The counts are copied under one lock so patients, series and the newest exam come from
        // the same index state.
        lock (this.mStateLock)
        {
          patients = this.mDbPatients;
          series = this.mIndex.Count;
          octSeries = this.mDbOctSeries;
          newestExamUtc = this.mIndex.NewestExamUtc;
          if (result.IsImagePool)
          {
            reports = CountKind(this.mIndex, HeyexIndexKind.ImagePoolPdf);
          }
        }
        result.Patients = patients;
        result.Series = series;
        result.OctSeries = octSeries;
        result.NewestExamUtc = newestExamUtc;
        result.DatabaseBytes = refresh.Bytes;
        result.ReadMilliseconds = refresh.ReadMs;
        result.ParseMilliseconds = refresh.ParseMs;
        if (result.IsImagePool)
        {
          result.Reports = reports;
          result.Pools = resolution.Layout.Pools.Count;
          result.HistoryListed = this.ImagePoolHistoryListed;
          result.FoldersQueued = this.ImagePoolFoldersQueued;
        }
        result.Ok = true;
        result.Sentence = result.IsImagePool ? BuildImagePoolProbeSentence(result) : BuildProbeSentence(result);
        // Persisting follows the reads, so a persist failure falls into the catch and turns a
        // finished probe into a failure result.
        await this.PersistStateIfDirtyAsync(true);
        await RecordStageAsync("heyex-probe", string.Concat(new string[]
        {
          "ok=true source=", result.IsImagePool ? "imagepool" : "hr.mdb",
          " patients=", patients.ToString(CultureInfo.InvariantCulture),
          " series=", series.ToString(CultureInfo.InvariantCulture),
          " oct=", octSeries.ToString(CultureInfo.InvariantCulture),
          " bytes=", refresh.Bytes.ToString(CultureInfo.InvariantCulture),
          " readMs=", refresh.ReadMs.ToString(CultureInfo.InvariantCulture),
          " parseMs=", refresh.ParseMs.ToString(CultureInfo.InvariantCulture),
          " export=", result.ExportPath == null ? "(none)" : "set"
        }));
        return result;
      }
      catch (Exception exception)
      {
        result.Ok = false;
        // Access-denied errors get the fixed sentence; others pass the message through
        // SafeDiagnosticText with 160 for the user sentence and 200 for the stage record.
        result.FailureSentence = IsAccessDenied(exception)
          ? AccessDeniedSentence
          : "Reading HEYEX's database failed: " + SafeDiagnosticText(exception.Message, 160) + " (" + exception.GetType().Name + ")";
        await RecordStageAsync("heyex-probe", "ok=false exception=" + exception.GetType().Name + " message=" + SafeDiagnosticText(exception.Message, 200));
        return result;
      }
    }

    /// <summary>
    /// Whether the granted folder holds an image pool; if so, the layout with its pools newest first
    /// (the newest being the active one) is stored in <paramref name="result"/>.
    /// </summary>
    private static async Task<bool> TryImagePoolLayoutAsync(StorageFolder granted, CancellationToken ct, RootResolution result)
    {
      // The folder listing goes through GuardAsync with the store lookup timeout.
      IReadOnlyList<StorageFolder> folders = await GuardAsync(granted.GetFoldersAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "root: pool folders");
      List<string> names = new List<string>(folders.Count);
      foreach (StorageFolder folder in folders)
      {
        names.Add(folder.Name);
      }
      // Whether the root is an image pool is decided from the child folder names only.
      if (!HeyexImagePoolLayout.LooksLikeImagePool(names))
      {
        return false;
      }
      List<StorageFolder> pools = new List<StorageFolder>();
      // Each pool name from PoolsNewestFirst is matched back to its folder case-insensitively,
      // taking the first folder that matches.
      foreach (string poolName in HeyexImagePoolLayout.PoolsNewestFirst(names))
      {
        foreach (StorageFolder folder in folders)
        {
          if (string.Equals(folder.Name, poolName, StringComparison.OrdinalIgnoreCase))
          {
            pools.Add(folder);
            break;
          }
        }
      }
      // ActivePool is pools[0], the newest pool in the order PoolsNewestFirst returned.
      result.Layout = new HeyexRootLayout { Granted = granted, Kind = HeyexStoreKind.ImagePool, Pools = pools, ActivePool = pools[0] };
      return true;
    }
    #endregion
  }
}
