using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>The poll timer's callback: one tick runs the connector's poll.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            OnPollTimerTick(timer);
        }

        /// <summary>Awaits a folder or file operation for at most <paramref name="timeout"/>; a share that does
        /// not answer in time raises <see cref="CellChekFolderTimeoutException"/>.</summary>
        internal static async Task<T> GuardAsync<T>(IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (operation == null) return default(T);
            return await GuardAsync(operation.AsTask(ct), timeout, ct, what).ConfigureAwait(false);
        }

        internal static async Task<T> GuardAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (task == null) return default(T);
            var delay = Task.Delay(timeout, ct);
            var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (completed == task) return await task.ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            throw new CellChekFolderTimeoutException(what, timeout);
        }

        /// <summary>The settings page's and the coordinator's stop: stops the one connector, if it was ever
        /// created, then waits in bounded steps for a pass in flight.</summary>
        public static async Task StopAsync(string source)
        {
            if (!sInstance.IsValueCreated)
                return;
            var service = sInstance.Value;
            _ = RecordStageAsync("cellchek-watch-stop", "source=" + (source ?? "(none)"));
            service.Stop();
            for (int attempt = 0; attempt < 200 && Volatile.Read(ref service.mPollInFlight) != 0; attempt++)
                await Task.Delay(50).ConfigureAwait(false);
        }

        /// <summary>What the cloud last said about serving CellChek to this office.</summary>
        public enum CloudLicense
        {
            /// <summary>The cloud has not said (it has no licence answer for the app): not served.</summary>
            Unknown,
            NotServed,
            Served
        }

        // The cloud gives the app no licence answer, so this stays Unknown and the gate stays closed.
        private volatile CloudLicense mCloudLicenseState = CloudLicense.Unknown;

        /// <summary>The cloud's licence answer for CellChek, as last heard.</summary>
        public CloudLicense CloudLicenseState
        {
            get { return mCloudLicenseState; }
        }

        /// <summary>Whether the host's answer lets CellChek be served: only an explicit Served does.</summary>
        public static bool HostSaysServed(CloudLicense state)
        {
            return state == CloudLicense.Served;
        }
    }
}
