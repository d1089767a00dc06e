/*
 * Copies a share file into the working folder and then re-checks it, counts staged names still
 * present in the working folder, and writes optic-disc pages while recording any failure on the
 * item's run. The copy result carries an outcome plus an optional detail text for the caller. The
 * staged-name map is shared state, so it is only touched under its own lock. The last waiting
 * count is stored in a field for other readers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.AccessCache;
using CSJ2K;
using LORVIDEX.Core.Zenlelio;
using LORVIDEX.Dicom.Zenlelio;
using Windows.System.Power;
using Windows.UI.Core;

namespace AlbeRo.Classes
{
  public sealed partial class CirrusConnectorService
  {
    // Copies one source file to the working folder, then checks that it did
    // not change on the share while it was being copied.
    private async Task<CopyResult> CopyToWorkingAsync(CirrusWorkFile file, string localPath, CancellationToken ct)
    {
      // The copy timeout is one second per 262144 bytes, but never less than MinCopyTimeout; a
      // 104857600-byte file gets 400 seconds.
      TimeSpan timeout = TimeSpan.FromSeconds(Math.Max(MinCopyTimeout.TotalSeconds, file.Size / 262144d));
      string bucket = file.Bucket;
      string name = file.Name;
      try
      {
        var progress = new ActivityProgress(this);
        // The outer window is the copy timeout plus one minute.
        long copied = await KeepWindowAsync(
          CirrusGuard.RunAsync(t => mFs.CopyToLocalAsync(bucket, name, localPath, progress, t), timeout, "copy", ct),
          timeout + TimeSpan.FromMinutes(1d), ct, () => !progress.Reported).ConfigureAwait(false);
        // A negative copied count is read as the source having disappeared.
        if (copied < 0L)
          return new CopyResult(CopyOutcome.Gone, null);
        if (copied != file.Size)
          return new CopyResult(CopyOutcome.Changed, "size " + copied.ToString(CultureInfo.InvariantCulture) + " != " + file.Size.ToString(CultureInfo.InvariantCulture));

        // The file is looked up again after copying, and both size and last-write ticks must still
        // match the listed values; any difference marks the copy as Changed.
        CirrusFileStamp stamp = await CirrusGuard.RunAsync(t => mFs.StatFileAsync(bucket, name, t), LookupTimeout, "re-stat", ct).ConfigureAwait(false);
        if (stamp == null)
          return new CopyResult(CopyOutcome.Gone, null);
        if (stamp.Size != file.Size || stamp.LastWriteUtcTicks != file.LastWriteUtcTicks)
          return new CopyResult(CopyOutcome.Changed, "changed while copied");
        return new CopyResult(CopyOutcome.Ok, null);
      }
      catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
      {
        // Cancellation is rethrown only when ct itself was cancelled; a cancellation from
        // elsewhere, such as a guard timeout, is classified like any other failure.
        string detail = CirrusIoFailure.Describe(ex);
        // Access, reachability and no-answer failures all map to ShareTrouble, and unclassified
        // kinds map to Failed.
        switch (CirrusIoFailure.Classify(ex))
        {
          case CirrusIoFailureKind.InUse:
            return new CopyResult(CopyOutcome.InUse, detail);
          case CirrusIoFailureKind.Gone:
            return new CopyResult(CopyOutcome.Gone, detail);
          case CirrusIoFailureKind.NotAllowed:
          case CirrusIoFailureKind.Unreachable:
          case CirrusIoFailureKind.NotAnswering:
            return new CopyResult(CopyOutcome.ShareTrouble, detail);
          default:
            return new CopyResult(CopyOutcome.Failed, detail);
        }
      }
    }

    // Drops expired staged names and counts those still present in the
    // working folder, i.e. still waiting in the save lane.
    private async Task<int> CountWaitingInSaveLaneAsync(CancellationToken ct)
    {
      long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
      List<string> names;
      lock (mStagedNames)
      {
        // Expired keys are copied to a list first so the dictionary is not changed while it is
        // enumerated.
        foreach (string expired in mStagedNames.Where(p => now - p.Value > StagedNameLifetime.Ticks).Select(p => p.Key).ToList())
          mStagedNames.Remove(expired);
        names = mStagedNames.Keys.ToList();
      }

      StorageFolder working = App.aWorkingFolder;
      // With nothing staged or no working folder, the cached count is reset to zero.
      if (names.Count == 0 || working == null)
      {
        Volatile.Write(ref mLastWaitingInSaveLane, 0);
        return 0;
      }

      int waiting = 0;
      foreach (string n in names)
      {
        bool present;
        try
        {
          // Look-ups run outside the lock, one at a time, each with its own timeout.
          present = await CirrusGuard.RunAsync(t => working.TryGetItemAsync(n).AsTask(t), WorkingCheckTimeout, "working look-up", ct).ConfigureAwait(false) != null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
          throw;
        }
        catch
        {
          // A failed look-up counts the name as present and keeps it staged, so errors never
          // shrink the count.
          present = true;
        }

        if (present)
        {
          waiting++;
        }
        else
        {
          lock (mStagedNames)
          {
            // Names no longer in the working folder have left the lane and are dropped.
            mStagedNames.Remove(n);
          }
        }
      }

      Volatile.Write(ref mLastWaitingInSaveLane, waiting);
      return waiting;
    }

    // Writes the optic-disc pages for one acquisition; on an unexpected
    // failure every analysis is marked as not converted.
    private async Task<List<WrittenOutput>> WriteDiscAsync(CirrusWorkItem item, Dictionary<string, string> localToKey, Dictionary<string, CirrusWorkFile> keyToFile, string outputDir, CirrusExportOptions options, ItemRun run, List<string> reasons, CancellationToken ct)
    {
      run.Phase = "disc";
      run.DiscTried = true;
      App.WorkSection = "cirrus:disc " + item.AcquisitionKey;

      List<WrittenOutput> written;
      try
      {
        // Page writing runs on the thread pool; a cancellation propagates past the catch below.
        written = await Task.Run(() => WriteDiscPages(item, localToKey, keyToFile, outputDir, options, run, ct), ct).ConfigureAwait(false);
      }
      catch (Exception ex) when (!(ex is OperationCanceledException))
      {
        written = new List<WrittenOutput>();
        run.Flags.Add("disc:unexpected");
        run.DiscProblem = "unexpected " + ex.GetType().Name;
        // A null Analyses list is treated as empty, and keys are added without duplicates.
        foreach (CirrusWorkFile analysis in item.Analyses ?? new CirrusWorkFile[0])
        {
          if (!run.DiscFailedKeys.Contains(analysis.Key))
            run.DiscFailedKeys.Add(analysis.Key);
        }
      }

      TouchActivity();
      foreach (string key in run.DiscFailedKeys)
      {
        if (!run.NotConverted.Contains(key))
          run.NotConverted.Add(key);
        // One reason line is added per failed key, so the same text can repeat.
        reasons.Add("disc page not written: " + (run.DiscProblem ?? "unknown"));
      }
      return written;
    }
  }
}
