using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// One image-lane turn inside a pass: sends at most one image when the lane is open, something is
        /// due and the live-handoff pacing allows it. Returns 0 when nothing was sent, 1 when an image went
        /// out and -1 when the pass must end.
        /// </summary>
        private async Task<int> RunImageTurnAsync(EyeSuitePassContext pass, bool todayBusy, int attemptsLeft, Stopwatch passClock)
        {
            ImagePassState images = pass.Images;
            if (images == null || images.Ended || images.TodayBusy || todayBusy || attemptsLeft <= 0)
                return 0;

            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (!images.Plan.History.Any((EyeSuiteImageItem item) => !IsImageBackingOff(item.Key, nowUtcTicks)))
                return 0;

            long lastLiveHandoff = Interlocked.Read(ref mLastLiveHandoffUtcTicks);
            if (OptosLocalBackfillPacing.AllowByQueueDepth(false, lastLiveHandoff == 0L ? long.MaxValue : nowUtcTicks - lastLiveHandoff, WaitingInSaveLane(), 3, 100000000L) <= 0
                || !mImageTurns.HasTimeFor(passClock.Elapsed, PollInterval))
                return 0;

            Stopwatch sendClock = Stopwatch.StartNew();
            int sent = await SendPlannedImagesAsync(pass, 1, 1, false).ConfigureAwait(false);
            sendClock.Stop();
            mImageTurns.NoteSend(sendClock.Elapsed, images.LastWasRealSend);
            return sent < 0 ? -1 : Math.Min(1, sent);
        }

        /// <summary>
        /// One progression turn: sends the first deferred item of the requested day that is not backing off.
        /// Returns 0 when nothing is pending, 2 when the turn has no time left, 1 after a send and -1 when
        /// the pass must end.
        /// </summary>
        private async Task<int> RunProgressionTurnAsync(EyeSuitePassContext pass, EyeSuiteTransferPlan plan, bool today, long nowUtcTicks, Stopwatch passClock)
        {
            EyeSuiteTransferItem next = plan.Pending.FirstOrDefault((EyeSuiteTransferItem candidate) =>
                IsDeferredProgression(candidate) && candidate.IsToday == today && !IsBackingOff(candidate.Key, nowUtcTicks));
            if (next == null)
                return 0;

            if (!today && !mProgressionTurns.HasTimeFor(passClock.Elapsed, PollInterval))
                return 2;

            pass.Ct.ThrowIfCancellationRequested();
            if (!IsRunActive(pass.Generation))
                return -1;

            Stopwatch sendClock = Stopwatch.StartNew();
            SendOutcome outcome = await TrySendAsync(next, pass, EyeSuiteSendMode.None, false).ConfigureAwait(false);
            sendClock.Stop();
            mProgressionTurns.NoteSend(sendClock.Elapsed);
            Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            if (outcome == SendOutcome.HandedOver && next.IsToday)
            {
                // Only real transfers of today's items move the live-handoff clock.
                Interlocked.Exchange(ref mLastLiveHandoffUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            else if (EndsPass(outcome))
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Marks the current pass as failed, arms the failure hold and, when the health state or failing
        /// stage changed, reports and records it.
        /// </summary>
        private async Task ReportPassFailureAsync(string healthState, string stage, string detail)
        {
            int generation = mActivePollGeneration;
            if (generation != 0 && !IsRunActive(generation))
                return;

            Interlocked.Exchange(ref mPassFailed, 1);
            Interlocked.Exchange(ref mFailureHoldUntilUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks + FailureHold.Ticks);

            bool changed;
            lock (mStateLock)
            {
                changed = !string.Equals(mCurrentHealthState, healthState, StringComparison.Ordinal)
                    || !string.Equals(mLastFailureStage, stage, StringComparison.Ordinal);
                mCurrentHealthState = healthState;
                mLastFailureStage = stage;
            }
            if (!changed)
                return;

            Interlocked.Increment(ref mErrorCount);
            ConnectorHealthTelemetry.Report("eyesuite", healthState, stage, detail);
            await RecordStageAsync(stage, detail).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops polling, waits briefly for an in-flight poll to finish and disposes the client once
        /// nothing is running any more.
        /// </summary>
        public async Task StopAsync()
        {
            StopCore("stopped");
            for (int waited = 0; waited < MaxManualStates && Volatile.Read(ref mPollInFlight) != 0; waited++)
                await Task.Delay(50).ConfigureAwait(false);

            if (Volatile.Read(ref mPollInFlight) == 0 && !IsRunning)
                DisposeClient();
        }

        /// <summary>Deletes preview files in the given folder that are older than the preview lifetime.</summary>
        private static async Task SweepExpiredPreviewsAsync(StorageFolder temp)
        {
            try
            {
                DateTimeOffset cutoff = DateTimeOffset.UtcNow - PreviewKeptFor;
                IReadOnlyList<StorageFile> files = await temp.GetFilesAsync();
                foreach (StorageFile file in files)
                {
                    if (!(file.DateCreated < cutoff))
                        continue;
                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Removes up to 100 leftover staging files of an earlier run from the temporary folder.</summary>
        private static async Task SweepLeftoverStagingAsync()
        {
            try
            {
                IReadOnlyList<StorageFile> files = await ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (StorageFile file in files)
                {
                    if (removed >= 100)
                        break;
                    if (!sStaging.IsLeftover(file.Name))
                        continue;
                    try
                    {
                        await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch
                    {
                    }
                }
                if (removed > 0)
                    await RecordStageAsync("eyesuite-stage-swept", "Leftover staging files of an earlier run removed. count=" + removed.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }
}
