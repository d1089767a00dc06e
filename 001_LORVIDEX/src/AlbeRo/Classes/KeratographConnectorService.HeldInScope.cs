/*
 * Keeps the Keratograph connector's ledger of exams held in scope in step with each transfer plan,
 * and watches known printout files for being printed again. Ledger writes go through
 * TryWriteLedgerAsync, which persists at once or marks the ledger dirty for a later flush, and on
 * failure holds the exam and logs a throttled stage. UpdateHeldInScopeAsync lets the planner sort
 * exams into parked, saved and gone, applies that to the ledger, rereads it and reports owed
 * telemetry. CheckPrintedAgainAsync stats a chosen subset of watched printouts, backs off after
 * timeouts and releases a printout whose size or modified time changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.FileProperties;
using LORVIDEX.Core.Oculus;

namespace AlbeRo.Classes {
  public sealed partial class KeratographConnectorService {
    private enum ExportFileState {
      Waiting = 0,
      Read = 1,
      Held = 2,
      NotTopography = 3,
    }

    private enum MapState {
      Waiting = 0,
      Pending = 1,
      Held = 2,
    }

    private enum SendOutcome {
      HandedOver = 0,
      Handled = 1,
      NotYet = 2,
      Skipped = 3,
      Failed = 4,
    }

    /// <summary>
    /// Returns false only when write or the persist throws; the ledger is then left flagged dirty
    /// and the key is held with a LedgerWriteFailed note.
    /// </summary>
    private async Task<bool> TryWriteLedgerAsync(string key, Action write, bool persistNow, string logText) {
      try {
        write();
        if (persistNow) {
          await PersistLedgerAsync().ConfigureAwait(false);
        } else {
          mLedgerDirty = true;
        }
        return true;
      } catch (Exception ex) {
        mLedgerDirty = true;
        HoldAfterFailure(key, KeratographExamNoteKind.LedgerWriteFailed);
        await RecordThrottledStageAsync("keratograph-ledger-write-failed",
            "The Keratograph seen ledger could not be written; it is looked at again later. " + logText +
            " exceptionType=" + ex.GetType().Name +
            " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
        return false;
      }
    }

    private async Task UpdateHeldInScopeAsync(KeratographTransferPlan plan) {
      if (mLedger == null || mStateScope == null || plan == null) {
        return;
      }
      // The snapshot is taken before any change so the saved and gone events below can still
      // report the reason and start time of rows this pass forgets.
      var before = HeldInScopeFor();
      var heldKeys = new HashSet<string>(before.Keys, StringComparer.Ordinal);
      var parked = new List<KeratographExamEvaluation>();
      var saved = new List<string>();
      var gone = new List<string>();
      // A false result means the planner found nothing to change, so the ledger is not touched.
      if (!KeratographTransferPlanner.UpdateHeldInScope(heldKeys, plan.Evaluated, parked, saved, gone)) {
        return;
      }
      // One timestamp is shared by every exam parked in this pass.
      long sinceUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
      try {
        foreach (var evaluation in parked) {
          KeratographHeldInScope.Remember(mLedger, evaluation.Key, evaluation.ParkReason, sinceUtcTicks);
        }
        foreach (var key in saved.Concat(gone)) {
          KeratographHeldInScope.Forget(mLedger, key);
        }
      } catch (Exception ex) {
        // After a partly applied write the cached set is dropped and no telemetry is sent for this
        // pass.
        mHeldInScope = null;
        await RecordThrottledStageAsync("keratograph-held-in-scope-write-failed",
            "The exams held in scope could not be noted in the ledger; the next pass tries again. exceptionType=" +
            ex.GetType().Name).ConfigureAwait(false);
        return;
      }
      mHeldInScope = KeratographHeldInScope.Read(mLedger);
      mLedgerDirty = true;
      await FlushLedgerIfDirtyAsync().ConfigureAwait(false);
      // The count after the update is sent with every event of this pass.
      int owedCount = mHeldInScope.Count;
      foreach (var evaluation in parked) {
        ConnectorOwedTelemetry.Owed("keratograph", OwedLane, evaluation.Key,
            evaluation.ParkReason.ToString(), evaluation.ExamDate, owedCount);
      }
      foreach (var key in saved) {
        KeratographHeldInScopeRow row;
        before.TryGetValue(key, out row);
        string sentVia;
        // Exams with no recorded route are reported as sent via "ledger"; the entry is removed
        // either way.
        if (!mOwedSentVia.TryGetValue(key, out sentVia)) {
          sentVia = "ledger";
        }
        mOwedSentVia.Remove(key);
        ConnectorOwedTelemetry.Saved("keratograph", OwedLane, key,
            row != null ? row.Reason.ToString() : null,
            row == null ? 0L : row.SinceUtcTicks, 0, sentVia, owedCount);
      }
      foreach (var key in gone) {
        KeratographHeldInScopeRow row;
        before.TryGetValue(key, out row);
        mOwedSentVia.Remove(key);
        ConnectorOwedTelemetry.Gone("keratograph", OwedLane, key,
            row != null ? row.Reason.ToString() : null,
            row == null ? 0L : row.SinceUtcTicks, 0, owedCount);
      }
    }

    private async Task<string> CheckPrintedAgainAsync(List<StorageFile> listed, bool newestFirst, long now,
        CancellationToken ct) {
      var watched = new List<PrintoutLook>();
      var names = new List<string>();
      foreach (var file in listed) {
        PrintoutLook known;
        if (mPrintouts.TryGetValue(file.Name, out known) && IsWatchedForPrintAgain(known)) {
          watched.Add(known);
          names.Add(file.Name);
        }
      }
      if (watched.Count == 0) {
        return null;
      }
      var checks = KeratographPrintouts.PickPrintedAgainChecks(
          watched.Select(p => p.WatchedUtcTicks).ToList(), newestFirst, now);
      foreach (int index in checks) {
        var printout = watched[index];
        // Stamped before the stat, so a failed check also waits for its next turn.
        printout.WatchedUtcTicks = now;
        BasicProperties properties;
        try {
          properties = await GuardAsync(printout.File.GetBasicPropertiesAsync(), ShortStatTimeout, ct,
              "printout stat").ConfigureAwait(false);
        } catch (KeratographFolderTimeoutException) {
          printout.WatchTimeouts++;
          // The recheck delay doubles per timeout and stops growing at eight times: the third
          // timeout in a row shifts by 2, giving four times PrintoutGaveUpRecheck.
          printout.WatchedUtcTicks = now +
              (PrintoutGaveUpRecheck.Ticks << Math.Min(printout.WatchTimeouts - 1, 3));
          // The pass stops at the first timeout and returns that file's name; null means no check
          // timed out.
          return names[index];
        } catch (Exception ex) when (!(ex is OperationCanceledException)) {
          continue;
        }
        printout.WatchTimeouts = 0;
        long size = CheckedSize(properties.Size);
        long lastWriteUtcTicks = properties.DateModified.UtcDateTime.Ticks;
        // A negative WatchSize means no baseline yet, so the first successful stat only records
        // it.
        if (printout.WatchSize < 0L) {
          printout.WatchSize = size;
          printout.WatchLastWriteUtcTicks = lastWriteUtcTicks;
        } else if (size != printout.WatchSize || lastWriteUtcTicks != printout.WatchLastWriteUtcTicks) {
          ReleasePrintedAgain(printout, now);
        }
      }
      return null;
    }
  }
}
