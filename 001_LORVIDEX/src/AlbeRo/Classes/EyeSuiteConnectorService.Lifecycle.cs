using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>When this instance last polled; MinValue before the first poll.</summary>
        public DateTimeOffset LastPollUtc
        {
            get
            {
                var ticks = Interlocked.Read(ref mLastPollUtcTicks);
                return ticks == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        /// <summary>The later of when this instance armed its timer and when it last polled.</summary>
        public DateTimeOffset LastActivityUtc
        {
            get
            {
                var armed = Volatile.Read(ref mWatchdogStartedUtcTicks);
                var armedUtc = armed == 0 ? DateTimeOffset.MinValue : new DateTimeOffset(armed, TimeSpan.Zero);
                var looked = LastPollUtc;
                return looked > armedUtc ? looked : armedUtc;
            }
        }

        /// <summary>
        /// Arms the poll timer when the connector is switched on, has a server and is signed in. Idempotent.
        /// </summary>
        public void Start()
        {
            if (!IsWanted || !StorageMgr.CheckIfAuthenticated())
            {
                SetHealthState(App.aEyeSuiteConnectorEnabled ? "stopped" : "disabled");
                return;
            }
            lock (mTimerLock)
            {
                if (mTimer != null)
                    return;
                mRunGeneration++;
                mRunCts = new CancellationTokenSource();
                Volatile.Write(ref mWatchdogStartedUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                SetHealthState("starting");
                mTimer = ThreadPoolTimer.CreatePeriodicTimer(OnTimerElapsed, PollInterval);
            }
            _ = RecordStageAsync("eyesuite-watch-started",
                "EyeSuite connector timer started; EyeSuite's database and folders stay read-only. server=" + CurrentSettings().Describe());
            if (Interlocked.Exchange(ref sStagingSwept, 1) == 0)
                _ = SweepLeftoverStagingAsync();
        }

        public void Stop()
        {
            StopCore("stopped");
        }

        /// <summary>The settings page's stop: stops the one connector, if it was ever created.</summary>
        public static Task StopAsync(string source)
        {
            if (!sInstance.IsValueCreated)
                return Task.CompletedTask;
            _ = RecordStageAsync("eyesuite-watch-stop", "source=" + (source ?? "(none)"));
            return sInstance.Value.StopAsync();
        }

        /// <summary>The watchdog's cure for a stalled pass: stop, outlast the pass briefly, start again.</summary>
        internal void RestartAfterStall(string reason)
        {
            StopCore("stalled");
            var unwound = false;
            for (var attempt = 0; attempt < 40; attempt++)
            {
                if (Volatile.Read(ref mPollInFlight) == 0)
                {
                    unwound = true;
                    break;
                }
                Thread.Sleep(50);
            }
            if (!unwound)
            {
                Interlocked.Exchange(ref mPollOwnerGeneration, 0);
                Interlocked.Exchange(ref mPollInFlight, 0);
            }
            _ = RecordStageAsync("eyesuite-watch-restarted", "reason=" + reason + " unwound=" + unwound.ToString());
            Start();
        }

        private void StopCore(string state)
        {
            CancellationTokenSource cts;
            lock (mTimerLock)
            {
                mRunGeneration++;
                if (mTimer != null)
                {
                    mTimer.Cancel();
                    mTimer = null;
                }
                cts = mRunCts;
                mRunCts = null;
            }
            if (cts != null)
            {
                try
                {
                    cts.Cancel();
                }
                catch
                {
                }
            }
            SetHealthState(state);
        }

        private bool IsRunActive(int generation)
        {
            lock (mTimerLock)
                return mTimer != null && generation == mRunGeneration;
        }

        /// <summary>Drops the database connection; the next pass connects again.</summary>
        private void DisposeClient()
        {
            var client = mClient;
            mClient = null;
            mClientGeneration = 0;
            mClientSettingsVersion = -1;
            if (client != null)
            {
                try
                {
                    client.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>The poll timer's callback: one tick runs the connector's poll.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            OnPollTimerTick(timer);
        }

        /// <summary>The pass's failure report (see <see cref="ReportPassFailureAsync"/>).</summary>
        private Task SetFailureAsync(string healthState, string stage, string detail)
        {
            return ReportPassFailureAsync(healthState, stage, detail);
        }

        /// <summary>Writes one connector stage line to the support log; never throws.</summary>
        internal static async Task RecordStageAsync(string stage, string detail)
        {
            try
            {
                await App.AppendSupportDiagnosticAsync("EyeSuiteConnector", "stage=" + stage + " detail=" + detail)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>Awaits a folder or file operation for at most <paramref name="timeout"/>; a folder that does
        /// not answer in time raises <see cref="EyeSuiteFolderTimeoutException"/>.</summary>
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
            throw new EyeSuiteFolderTimeoutException(what, timeout);
        }

        /// <summary>The current run could not reach EyeSuite's database (see <see cref="NotConnected"/>).</summary>
        private void NoteNotConnected(int generation)
        {
            if (IsRunActive(generation))
                Volatile.Write(ref mNotConnected, 1);
        }

        /// <summary>Handoffs this connector reserved that still wait in the save lane of the current scope.</summary>
        private int WaitingInSaveLane()
        {
            int waiting = 0;
            foreach (string name in mHandoffReservations.Keys)
            {
                if (ConnectorHandoffRegistry.Has(name) && !ConnectorHandoffRegistry.HasScopeMismatch(name))
                    waiting++;
            }
            return waiting;
        }

        /// <summary>
        /// The connection settings were changed on the settings page: the open connection no
        /// longer matches them, so the next pass connects again without waiting out a retry.
        /// </summary>
        public void NoteSettingsChanged()
        {
            Interlocked.Increment(ref mSettingsVersion);
            Interlocked.Exchange(ref mNextDatabaseAttemptUtcTicks, 0L);
            TouchSnapshot();
        }
    }
}
