using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Edc;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Starts and stops what a signed-in session runs: each enabled connector (through the table
    /// ConnectorWatchdog holds), the DICOM receiver, the inbox/working-folder watch, the worklist and storage-commitment services,
    /// the proactive session refresh and the heartbeat that ticks ConnectorWatchdog.NudgeIfDead.
    /// The app calls it after each navigation, on resume and on suspend; the settings page calls it
    /// when a connector is turned on or off.
    /// </summary>
    internal static class ClientRuntimeCoordinator
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

        private static readonly SemaphoreSlim sGate = new SemaphoreSlim(1, 1);
        private static readonly object sSync = new object();
        private static readonly List<string> sStoppedAtSuspend = new List<string>();
        private static IReadOnlyList<ConnectorWatchdog.Entry> sConnectors;
        private static Timer sHeartbeat;
        private static int sLaunchDrainStarted;
        private static DateTime? sSuspendedUtc;
        private static DateTime? sLastResumeKickUtc;

        /// <summary>Whether a session is signed in (replaceable in tests).</summary>
        internal static Func<bool> IsAuthenticated = () => StorageMgr.CheckIfAuthenticated();

        /// <summary>Starts the session's services other than the connectors (replaceable in tests).</summary>
        internal static Func<string, Task> StartSessionServicesAsync = StartDicomServicesAsync;

        /// <summary>The connectors: ConnectorWatchdog's table (replaceable in tests).</summary>
        internal static IReadOnlyList<ConnectorWatchdog.Entry> Connectors
        {
            get { return sConnectors ?? ConnectorWatchdog.Table; }
            set { sConnectors = value; }
        }

        /// <summary>
        /// The launch and every page shown: the heartbeat runs from the launch on (what it ticks waits for
        /// sign-in by itself); every page but the sign-in page runs inside a session: start what it needs.
        /// </summary>
        public static async Task HandleNavigationAsync(Frame frame, Type pageType, string source)
        {
            EnsureHeartbeat();
            if (pageType == null || pageType == typeof(LoginPage) || !IsAuthenticated())
            {
                return;
            }

            await EnsureAuthenticatedServicesStartedAsync(source);
        }

        /// <summary>
        /// Starts, for a signed-in session, each connector that is wanted and not running and the
        /// session's services. startOct/startCell false leave the OCT (imagenet5) or CELL (cellchek) row alone.
        /// </summary>
        public static async Task EnsureAuthenticatedServicesStartedAsync(string source, bool startOct = true, bool startCell = true)
        {
            if (!IsAuthenticated())
            {
                await App.AppendSupportDiagnosticAsync("Runtime", "source=" + source + " services not started: no signed-in session.");
                return;
            }

            await sGate.WaitAsync();
            try
            {
                SessionRefreshCoordinator.EnsureArmed(source);
                EnsureHeartbeat();

                foreach (ConnectorWatchdog.Entry connector in Connectors)
                {
                    if ((!startOct && connector.Name == "imagenet5") || (!startCell && connector.Name == "cellchek"))
                    {
                        continue;
                    }

                    StartIfWanted(connector, source);
                }

                try
                {
                    await StartSessionServicesAsync(source);
                }
                catch (Exception ex)
                {
                    await App.AppendSupportDiagnosticAsync("Runtime", "source=" + source + " session services did not start.", ex);
                }
            }
            finally
            {
                sGate.Release();
            }
        }

        public static Task StopHeyexConnectorAsync(string source) { return StopConnectorAsync("heyex", source); }
        public static Task StopCirrusConnectorAsync(string source) { return StopConnectorAsync("cirrus", source); }
        public static Task StopEyeSuiteConnectorAsync(string source) { return StopConnectorAsync("eyesuite", source); }
        public static Task StopImageNet5ConnectorAsync(string source) { return StopConnectorAsync("imagenet5", source); }
        public static Task StopKeratographConnectorAsync(string source) { return StopConnectorAsync("keratograph", source); }
        public static Task StopOptosAdvanceConnectorAsync(string source) { return StopConnectorAsync("optos-advance", source); }
        public static Task StopOptosLocalConnectorAsync(string source) { return StopConnectorAsync("optos-local", source); }
        public static Task StopCellChekConnectorAsync(string source) { return StopConnectorAsync("cellchek", source); }

        /// <summary>
        /// Stops every running connector once, remembering which, and waits for them up to
        /// <paramref name="budget"/>; the returned task keeps running while they wind down.
        /// </summary>
        public static async Task<Task> StopConnectorsForSuspendAsync(string source, TimeSpan budget, Action<string> mark)
        {
            var stops = new List<Task>();
            DicomAutomationRuleRunnerService.Instance.StopPollScheduler();
            lock (sSync)
            {
                sStoppedAtSuspend.Clear();
                sSuspendedUtc = DateTime.UtcNow;
            }

            foreach (ConnectorWatchdog.Entry connector in Connectors)
            {
                bool running;
                try
                {
                    running = connector.IsRunning();
                }
                catch
                {
                    running = false;
                }

                if (!running)
                {
                    continue;
                }

                lock (sSync)
                {
                    sStoppedAtSuspend.Add(connector.Name);
                }
                stops.Add(StopOneAsync(connector, source));
            }

            mark?.Invoke("connector stops begun: " + (stops.Count == 0 ? "(none running)" : string.Join(",", StoppedAtSuspend())));
            Task all = Task.WhenAll(stops);
            bool ended = await LORVIDEX.Core.Diagnostics.SuspendBudget.WaitAsync(all, budget);
            mark?.Invoke(ended ? "connector stops ended" : "connector stops still running at the step bound");
            return all;
        }

        /// <summary>Starts again the connectors the last suspend stopped, where they are still wanted.</summary>
        public static async Task RestartConnectorsStoppedAtSuspendAsync(string source)
        {
            ConnectorWatchdog.NoteResumed();
            List<string> stopped;
            DateTime? suspendedUtc;
            lock (sSync)
            {
                stopped = new List<string>(sStoppedAtSuspend);
                sStoppedAtSuspend.Clear();
                suspendedUtc = sSuspendedUtc;
            }

            if (!IsAuthenticated())
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (TrialKitEnrollmentWait.ShouldKickOnResume(suspendedUtc, sLastResumeKickUtc, now))
            {
                sLastResumeKickUtc = now;
                _ = TrialKitService.DrainPendingAsync("resume");
            }

            foreach (ConnectorWatchdog.Entry connector in Connectors.Where(c => stopped.Contains(c.Name)))
            {
                StartIfWanted(connector, source);
            }

            await App.AppendSupportDiagnosticAsync("Runtime", "source=" + source + " restarted after suspend: " + (stopped.Count == 0 ? "(none)" : string.Join(",", stopped)));
        }

        /// <summary>The connectors the last suspend stopped and no resume has restarted yet.</summary>
        internal static IReadOnlyList<string> StoppedAtSuspend()
        {
            lock (sSync)
            {
                return sStoppedAtSuspend.ToArray();
            }
        }

        private static async Task StopConnectorAsync(string name, string source)
        {
            ConnectorWatchdog.Entry connector = Connectors.FirstOrDefault(c => c.Name == name);
            if (connector != null)
            {
                await StopOneAsync(connector, source);
            }
        }

        private static async Task StopOneAsync(ConnectorWatchdog.Entry connector, string source)
        {
            try
            {
                await connector.Stop(source);
                await App.AppendSupportDiagnosticAsync("Runtime", "source=" + source + " stopped the " + connector.Name + " connector.");
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync("Runtime", "source=" + source + " could not stop the " + connector.Name + " connector.", ex);
            }
        }

        private static void StartIfWanted(ConnectorWatchdog.Entry connector, string source)
        {
            try
            {
                if (!connector.Wanted() || connector.IsRunning())
                {
                    return;
                }

                connector.Start();
                App.LogTelemetry("ConnectorStarted", null, new Dictionary<string, string>
                {
                    { "connector", connector.Name },
                    { "source", source ?? string.Empty }
                });
            }
            catch (Exception ex)
            {
                App.LogTelemetry("ConnectorStart failed", ex, new Dictionary<string, string>
                {
                    { "connector", connector.Name },
                    { "source", source ?? string.Empty }
                });
            }
        }

        /// <summary>
        /// One heartbeat per process (the app's host timer): each tick lets the watchdog re-arm a dead connector and the
        /// DICOM listener, writes client-status.json again for the agent, and nudges the sweeps, the disk and store
        /// guards, the unsaved-queue drain and the TrialKit enrollment wait when they are due.
        /// </summary>
        private static void EnsureHeartbeat()
        {
            lock (sSync)
            {
                if (sHeartbeat == null)
                {
                    sHeartbeat = new Timer(_ => Tick(), null, TimeSpan.Zero, HeartbeatInterval);
                }
            }
        }

        private static void Tick()
        {
            ConnectorWatchdog.NudgeIfDead();
            try
            {
                _ = ClientHealthService.Instance.PublishCurrentAsync();
                _ = DicomReceiver.CheckListenerHealthAsync();
                ScheduledUpdateService.Instance.MaybeTick();
                DiskSpaceGuard.NudgeIfDue();
                DicomStoreEvictionService.NudgeIfDue();
                LocalSidecarSweepService.NudgeIfDue();
                NodeHealthReader.NudgeIfDue();
                TrialKitService.NudgeEnrollmentWaitIfDue();
                NudgeUnsavedDrainOnUiThread();
            }
            catch (Exception ex)
            {
                App.LogTelemetry("HeartbeatTick failed", ex);
            }
        }

        /// <summary>The unsaved/uploading queue drain's gates run on the UI thread, at most one attempt per heartbeat.</summary>
        private static void NudgeUnsavedDrainOnUiThread()
        {
            CoreDispatcher dispatcher = CoreApplication.MainView?.CoreWindow?.Dispatcher;
            if (dispatcher != null)
            {
                _ = dispatcher.RunAsync(CoreDispatcherPriority.Low, () => StorageMgr.NudgeUnsavedAutoSaveDrainIfDue(HeartbeatInterval));
            }
        }

        /// <summary>
        /// The automation-rule poll, the TrialKit sends left from the last run (once per launch),
        /// the inbox/working-folder watch (when not already watching), the DICOM receiver, the worklist
        /// from the cloud schedule, and the event reports still owed.
        /// </summary>
        private static async Task StartDicomServicesAsync(string source)
        {
            DicomAutomationRuleRunnerService.Instance.StartPollScheduler();
            if (Interlocked.Exchange(ref sLaunchDrainStarted, 1) == 0)
            {
                _ = TrialKitService.DrainPendingAsync("startup:launch");
                TrialKitWebRetryService.Nudge("launch");
            }

            if (!CaptureMgr.IsWatchingFolder)
            {
                await CaptureMgr.RefreshWatchProcess();
            }
            await DicomReceiver.StartAsync();

            if (!LocalDicomModalityWorklistService.Instance.HasSyncedThisSession)
            {
                await LocalDicomModalityWorklistService.Instance.RefreshFromUnifiedAsync(source, false);
            }
            _ = App.ReplayOutstandingStorageCommitmentTransactionsAsync();
        }
    }
}
