using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>The poll timer's callback: one tick runs the connector's poll.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            OnTimerTick(timer);
        }

        /// <summary>The settings page's and the coordinator's stop: records who stopped it, then stops and
        /// waits for a pass in flight (see <see cref="StopAndWaitAsync"/>).</summary>
        public Task StopAsync(string source)
        {
            _ = RecordStageAsync("optos-local-watch-stop", "source=" + (source ?? "(none)"));
            return StopAndWaitAsync();
        }
    }
}
