using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class OptosAdvanceConnectorService
    {
        // Visits of the index catch-up the cloud check left pending (not yet in the cloud, not yet copied),
        // and the pending count when the first of them was met (int.MaxValue until then). Under mStateLock.
        private int mIndexBackfillPending;
        private int mIndexBackfillAfterPending = int.MaxValue;

        /// <summary>The poll timer's callback: one tick runs the connector's poll.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            PollTimerCoreAsync(timer);
        }

        /// <summary>The settings page's and the coordinator's stop: stops, then waits in bounded steps for a
        /// pass in flight.</summary>
        public async Task StopAsync(string source)
        {
            _ = RecordStageAsync("optos-advance-watch-stop", "source=" + (source ?? "(none)"));
            Stop();
            for (int attempt = 0; attempt < 200 && Volatile.Read(ref mPollInFlight) != 0; attempt++)
                await Task.Delay(50).ConfigureAwait(false);
        }

        /// <summary>A pass's failure report (see <see cref="SetHealthStateAsync"/>).</summary>
        private Task SetFailureAsync(string healthState, string stage, string detail)
        {
            return SetHealthStateAsync(healthState, stage, detail);
        }

        /// <summary>Removes up to 100 leftover staging files of an earlier run from the temporary folder.</summary>
        private static async Task SweepStagingLeftoversAsync()
        {
            try
            {
                var files = await Windows.Storage.ApplicationData.Current.TemporaryFolder.GetFilesAsync();
                int removed = 0;
                foreach (var file in files)
                {
                    if (removed >= 100)
                        break;
                    if (!sStaging.IsLeftover(file.Name))
                        continue;
                    try
                    {
                        await file.DeleteAsync(Windows.Storage.StorageDeleteOption.PermanentDelete);
                        removed++;
                    }
                    catch
                    {
                    }
                }
                if (removed > 0)
                    await RecordStageAsync("optos-advance-stage-swept", "Leftover staging files of an earlier run removed. count=" + removed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }
}
