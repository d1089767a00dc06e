using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
   public sealed partial class EyeSuiteConnectorService
   {
      #region EyeSuite images (DAW): re-offer saves that failed

      /// <summary>One pass over the failed ledger: each failure of this database whose wait is over is
      /// dropped when it is abandoned, checked against DradeZa while the pass's cloud budget lasts,
      /// and then forgotten (found in the cloud) or moved to its new state.</summary>
      /// <returns><c>true</c> when the ledger changed.</returns>
      private async Task<bool> ResendFailedImagesAsync(CancellationToken ct)
      {
         if (mLedger == null || mDatabaseId == null)
         {
            return false;
         }
         var changed = false;

         // Cloud checks made in this pass.
         var cloudCheckCount = 0;

         // The pass's cloud budget is measured against this clock.
         var window = Stopwatch.StartNew();
         var untilUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
         var failures = EyeSuiteImageSaveFailures.All(mLedger);

         // Image ids no longer in the ledger are forgotten.
         var failedIds = new HashSet<Guid>(failures.Select(failure => failure.ImageId));
         foreach (var imageId in mFailedImageIds.Keys.Where(id => !failedIds.Contains(id)).ToList())
         {
            mFailedImageIds.TryRemove(imageId, out _);
         }

         foreach (var failure in failures)
         {
            mFailedImageIds[failure.ImageId] = failure.PhotoKey;

            if (!EyeSuiteImageSaveFailures.BelongsTo(failure, mDatabaseId)
               || mSaveFailureNextCheck.TryGetValue(failure.ImageId, out var checkAt) && untilUtcTicks < checkAt)
            {
               continue;
            }

            mSaveFailureNextCheck[failure.ImageId] = untilUtcTicks
               + (failure.NeedsPerson ? SaveFailureRecheckNeedsPerson : SaveFailureRecheckRetrying).Ticks;

            ct.ThrowIfCancellationRequested();

            // Whether a parked copy of the photo is still in the local queue.
            var parked = await StorageMgr.Instance.IsImageUnsavedAsync(failure.ImageId).ConfigureAwait(false);

            // Whether EyeSuite still lists the photo; without a table read it counts as listed.
            var rows = mImageRows;
            var listed = rows == null
               || (EyeSuiteImageKeys.TryParse(failure.PhotoKey, out var listedParts)
                  && rows.Any(row => row != null && row.ImageKey == listedParts.ImageKey));

            if (EyeSuiteImageSaveFailures.IsAbandoned(failure, listed, parked, untilUtcTicks))
            {
               EyeSuiteImageSaveFailures.ForgetImage(mLedger, failure.ImageId);
               mImageSaveFailuresInARow.Remove(failure.PhotoKey);
               mSaveFailureNextCheck.Remove(failure.ImageId);
               changed = true;

               await RecordStageAsync("eyesuite-image-save-failure-dropped",
                  $"A failed photo's row was dropped: EyeSuite no longer lists the photo, its parked copy is gone and the drain's 14 days are over, so nothing can change. key={failure.PhotoKey} imageId={failure.ImageId} state={failure.State}").ConfigureAwait(false);
               continue;
            }

            // Neither listed nor parked: look again later.
            if (!listed && !parked)
            {
               mSaveFailureNextCheck[failure.ImageId] = untilUtcTicks + SaveFailureRecheckUnlisted.Ticks;
               continue;
            }

            // Photos without a parked copy ask DradeZa while the pass's budget lasts.
            bool? cloud = null;
            var cloudWindow = SaveFailureCloudBudgetPerPass - window.Elapsed;
            if (!parked && cloudCheckCount < 3 && cloudWindow > TimeSpan.FromSeconds(1))
            {
               cloudCheckCount += 1;
               cloud = await IsSaveFailureInCloudAsync(failure, cloudWindow < CloudCheckTimeout ? cloudWindow : CloudCheckTimeout, ct)
                  .ConfigureAwait(false);
            }
            else if (!parked)
            {
               mSaveFailureNextCheck.Remove(failure.ImageId);
               continue;
            }
            else if (parked && failure.NeedsPerson)
            {
               continue;
            }

            var promoted = EyeSuiteImageSaveFailures.Resolve(failure, parked, cloud, untilUtcTicks);
            if (promoted == null)
            {
               EyeSuiteImageSaveFailures.ForgetImage(mLedger, failure.ImageId);
               mImageSaveFailuresInARow.Remove(failure.PhotoKey);
               mSaveFailureNextCheck.Remove(failure.ImageId);
               changed = true;

               await RecordStageAsync("eyesuite-image-save-found-in-cloud",
                  $"A failed photo's copy is in DradeZa after all (same image id): it is sent. key={failure.PhotoKey} imageId={failure.ImageId}").ConfigureAwait(false);
            }
            else if (promoted.Value != failure.State)
            {
               EyeSuiteImageSaveFailures.Update(mLedger, failure, promoted.Value, failure.Reason);
               changed = true;

               await RecordStageAsync("eyesuite-image-save-needs-person",
                  $"A failed photo will not be saved by itself (its parked copy {(parked ? "is past the Unsaved drain's 14 days" : "is gone without a save")}); it needs a person (Send now). key={failure.PhotoKey} imageId={failure.ImageId}").ConfigureAwait(false);
            }
         }

         return changed;
      }

      /// <summary>Sends the pass's planned images of Today or of the history that are not backing off,
      /// up to <paramref name="max"/> sent images and <paramref name="attemptsLeft"/> attempts.</summary>
      /// <returns>The attempts made, or -1 when the run is no longer active or a send was refused.</returns>
      private async Task<int> SendPlannedImagesAsync(EyeSuitePassContext pass, int attemptsLeft, int max, bool today)
      {
         var state = pass.Images;
         if (state == null || state.Ended || attemptsLeft <= 0 || max <= 0)
         {
            return 0;
         }

         var nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
         var items = (today ? state.Plan.Today : state.Plan.History)
            .Where(item => !IsImageBackingOff(item.Key, nowUtcTicks))
            .ToList();
         var attempts = 0;
         var sent = 0;
         state.LastWasRealSend = false;

         foreach (var item in items)
         {
            if (sent >= max || attempts >= attemptsLeft)
            {
               if (today)
               {
                  state.TodayBusy = true;
               }

               break;
            }

            if (today && EyeSuiteImageTurns.TodayRoom(WaitingInSaveLane()) <= 0)
            {
               state.TodayBusy = true;
               break;
            }

            pass.Ct.ThrowIfCancellationRequested();
            if (!IsRunActive(pass.Generation))
            {
               return -1;
            }

            attempts += 1;
            var outcome = await SendImageAsync(item, pass, EyeSuiteSendMode.None, false).ConfigureAwait(false);
            Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            state.LastWasRealSend = outcome == SendOutcome.HandedOver || outcome == SendOutcome.AlreadyInCloud;

            if (outcome == SendOutcome.HandedOver)
            {
               sent += 1;
               if (today)
               {
                  state.TodayBusy = true;
                  Interlocked.Exchange(ref mLastLiveHandoffUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
               }
            }
            else if (outcome == SendOutcome.Refused)
            {
               return -1;
            }
            else if (outcome == SendOutcome.Failed || outcome == SendOutcome.FolderHeld)
            {
               state.Ended = true;
               break;
            }
         }

         return attempts;
      }
      #endregion
   }
}
