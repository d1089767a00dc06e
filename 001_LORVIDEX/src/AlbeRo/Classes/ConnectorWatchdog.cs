using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Edc;

// App-wide connector self-heal.
//
// A connector module whose Start() loop dies (a tripped circuit breaker, a
// listener that failed to rebind, an unhandled exception on its pull task)
// otherwise stays dead until the module is disabled and re-enabled or the app
// restarts.
//
// Each tick asks ConnectorWatchdogPolicy, per module, whether the module is
// wanted but not running, or running without activity. A stopped module is
// started again; a stalled one is restarted through its own RestartAfterStall.
// Nothing is re-armed while the app is suspending: the modules held that way
// are reported once per suspension instead.
//
// Every act is logged AND support-diag appended, so a user who goes looking
// afterwards sees exactly which module came back, when, and why.

namespace AlbeRo.Classes
{
    internal static class ConnectorWatchdog
    {
        internal sealed class Entry
        {
            public string Name;
            public Func<bool> Wanted;
            public Func<bool> IsRunning;
            public Func<DateTimeOffset> LastActivityUtc;
            public Action Start;

            // Restarts a module whose loop is running but has stalled.
            public Action<string> RestartStalled;

            // Stops the module (the runtime coordinator: a settings toggle, a suspend).
            public Func<string, Task> Stop;

            // UTC ticks of the last watchdog attempt, 0 = never.
            // Single-writer (the watchdog's tick loop) — no Interlocked.
            public long LastAttemptUtcTicks;
            public int ConsecutiveFailures;
        }

        // The shipped modules. Each predicate reads the app's live
        // per-connector state, so this tracks the current operator choice.
        private static readonly Entry[] Entries =
        {
            new Entry
            {
                Name = "imagenet5",
                Wanted = () => (App.aImageNet5ConnectorEnabled || App.aImageNet5OctEnabled) && LicenceServed(),
                IsRunning = () => ImageNet5ConnectorService.Instance.IsRunning,
                LastActivityUtc = () => ImageNet5ConnectorService.Instance.LastActivityUtc,
                Start = () => ImageNet5ConnectorService.Instance.Start(),
                RestartStalled = reason => ImageNet5ConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => ImageNet5ConnectorService.Instance.StopAsync(source),
            },
            new Entry
            {
                Name = "optos-local",
                Wanted = () => App.aOptosLocalConnectorEnabled,
                IsRunning = () => OptosLocalConnectorService.Instance.IsRunning,
                LastActivityUtc = () => OptosLocalConnectorService.Instance.LastActivityUtc,
                Start = () => OptosLocalConnectorService.Instance.Start(),
                RestartStalled = reason => OptosLocalConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => OptosLocalConnectorService.Instance.StopAsync(source),
            },
            new Entry
            {
                Name = "optos-advance",
                Wanted = () => App.aOptosAdvanceConnectorEnabled,
                IsRunning = () => OptosAdvanceConnectorService.Instance.IsRunning,
                LastActivityUtc = () => OptosAdvanceConnectorService.Instance.LastActivityUtc,
                Start = () => OptosAdvanceConnectorService.Instance.Start(),
                RestartStalled = reason => OptosAdvanceConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => OptosAdvanceConnectorService.Instance.StopAsync(source),
            },
            new Entry
            {
                Name = "heyex",
                Wanted = () => App.aHeyexConnectorEnabled,
                IsRunning = () => HeyexConnectorService.Instance.IsRunning,
                LastActivityUtc = () => HeyexConnectorService.Instance.LastActivityUtc,
                Start = () => HeyexConnectorService.Instance.Start(),
                RestartStalled = reason => HeyexConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => HeyexConnectorService.Instance.StopAsync(source),
            },
            new Entry
            {
                Name = "cellchek",
                Wanted = () => CellChekConnectorService.IsWanted && LicenceServed(),
                IsRunning = () => CellChekConnectorService.IsRunningIfCreated,
                LastActivityUtc = () => CellChekConnectorService.IsRunningIfCreated
                    ? CellChekConnectorService.Instance.LastActivityUtc
                    : DateTimeOffset.MinValue,
                Start = () => CellChekConnectorService.Instance.Start(),
                RestartStalled = reason => CellChekConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => CellChekConnectorService.StopAsync(source),
            },
            new Entry
            {
                Name = "eyesuite",
                Wanted = () => EyeSuiteConnectorService.IsWanted,
                IsRunning = () => EyeSuiteConnectorService.IsRunningIfCreated,
                LastActivityUtc = () => EyeSuiteConnectorService.IsRunningIfCreated
                    ? EyeSuiteConnectorService.Instance.LastActivityUtc
                    : DateTimeOffset.MinValue,
                Start = () => EyeSuiteConnectorService.Instance.Start(),
                RestartStalled = reason => EyeSuiteConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => EyeSuiteConnectorService.StopAsync(source),
            },
            new Entry
            {
                Name = "cirrus",
                Wanted = () => CirrusConnectorService.IsWanted,
                IsRunning = () => CirrusConnectorService.IsRunningIfCreated,
                LastActivityUtc = () => CirrusConnectorService.LastActivityIfCreated,
                Start = () => CirrusConnectorService.Instance.Start(),
                RestartStalled = reason => CirrusConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => CirrusConnectorService.StopAsync(source),
            },
            new Entry
            {
                Name = "keratograph",
                Wanted = () => KeratographConnectorService.IsWanted,
                IsRunning = () => KeratographConnectorService.IsRunningIfCreated,
                LastActivityUtc = () => KeratographConnectorService.IsRunningIfCreated
                    ? KeratographConnectorService.Instance.LastActivityUtc
                    : DateTimeOffset.MinValue,
                Start = () => KeratographConnectorService.Instance.Start(),
                RestartStalled = reason => KeratographConnectorService.Instance.RestartAfterStall(reason),
                Stop = source => KeratographConnectorService.StopAsync(source),
            },
        };

        // IMAGEnet 5 (OCT) and CellChek run only where the cloud says this host is served, as the settings
        // page's stopOctIfNotLicensedAsync/stopCellIfNotLicensedAsync require: otherwise they are not wanted.
        private static bool LicenceServed()
        {
            return CellChekConnectorService.HostSaysServed(CellChekConnectorService.Instance.CloudLicenseState);
        }

        /// <summary>The shipped modules, for the runtime coordinator's start and stop.</summary>
        internal static IReadOnlyList<Entry> Table
        {
            get { return Entries; }
        }

        private static int sRunning;

        // UTC ticks of the first nudge in this process; the startup grace is
        // measured from it.
        private static long sFirstNudgeUtcTicks;

        // The app's own suspend/resume pulses (OnSuspend/OnResume).
        private static long sSuspendedSinceTicks;
        private static long sResumedAtTicks;

        // Latch: the suspend hold is reported once per suspension.
        private static int sSuspendHoldReported;

        // Latch: a missing resume is reported once per suspension.
        private static int sNoResumeReported;

        // The app's OnSuspend pulse.
        public static void NoteSuspending()
        {
            var now = MonotonicClock.NowTicks;
            var since = Interlocked.Read(ref sSuspendedSinceTicks);

            // A suspension that is still open keeps its original stamp and
            // its latches, so repeated pulses do not restart the hold.
            if (since != 0
                && ConnectorWatchdogPolicy.Lifecycle(since, 0, now)
                    == ConnectorWatchdogLifecycle.HoldSuspended)
            {
                return;
            }

            // A NEW suspension (none open, or the previous one closed by a
            // resume): the hold and the missing resume may each be reported
            // once again.
            Interlocked.Exchange(ref sSuspendHoldReported, 0);
            Interlocked.Exchange(ref sNoResumeReported, 0);

            // Compare-exchange, not Read+store: if a resume lands between them
            // the store would overwrite its cleared stamp.
            Interlocked.CompareExchange(ref sSuspendedSinceTicks, now, since);
        }

        // The app's OnResume pulse.
        public static void NoteResumed()
        {
            Interlocked.Exchange(ref sResumedAtTicks, MonotonicClock.NowTicks);
            Interlocked.Exchange(ref sSuspendedSinceTicks, 0);
        }

        private static ConnectorWatchdogLifecycle ReadLifecycle()
        {
            return ConnectorWatchdogPolicy.Lifecycle(
                Interlocked.Read(ref sSuspendedSinceTicks),
                Interlocked.Read(ref sResumedAtTicks),
                MonotonicClock.NowTicks);
        }

        private static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Heartbeat-timer entry point. Cheap to call often: one
        /// in-flight guard and a few field reads before any work starts.
        /// </summary>
        public static void NudgeIfDead()
        {
            try
            {
                // Local mode has no authenticated account to re-arm against.
                if (App.local)
                {
                    return;
                }

                var nowUtc = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                var first = Volatile.Read(ref sFirstNudgeUtcTicks);
                if (first == 0)
                {
                    Volatile.Write(ref sFirstNudgeUtcTicks, nowUtc);
                    return;
                }

                if (nowUtc - first < StartupGrace.Ticks)
                {
                    return;
                }

                // Connectors are only re-armed once the user is authenticated.
                bool authenticated;
                try
                {
                    authenticated = StorageMgr.CheckIfAuthenticated();
                }
                catch
                {
                    authenticated = false;
                }

                if (!authenticated)
                {
                    return;
                }

                if (Interlocked.CompareExchange(ref sRunning, 1, 0) != 0)
                {
                    return;
                }

                _ = RunAsync();
            }
            catch
            {
                Volatile.Write(ref sRunning, 0);
            }
        }

        private static async Task RunAsync()
        {
            List<string> held = null;
            try
            {
                var nowUtc = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

                foreach (var entry in Entries)
                {
                    bool wasRunning;
                    long lastActivityTicks;
                    ConnectorWatchdogAction action;
                    try
                    {
                        var wanted = entry.Wanted();
                        wasRunning = entry.IsRunning();
                        var lastActivity = entry.LastActivityUtc();
                        lastActivityTicks = lastActivity == DateTimeOffset.MinValue
                            ? 0
                            : lastActivity.UtcDateTime.Ticks;

                        action = ConnectorWatchdogPolicy.Decide(
                            wanted,
                            true,
                            wasRunning,
                            lastActivityTicks,
                            nowUtc,
                            entry.LastAttemptUtcTicks,
                            entry.ConsecutiveFailures);
                    }
                    catch (Exception probeException)
                    {
                        App.LogTelemetry(
                            "ConnectorSelfHeal failed",
                            probeException,
                            new Dictionary<string, string>
                            {
                                { "connector", entry.Name }
                            });
                        continue;
                    }

                    if (action == ConnectorWatchdogAction.None)
                    {
                        continue;
                    }

                    var lifecycle = ReadLifecycle();
                    if (!ConnectorWatchdogPolicy.MayAct(lifecycle))
                    {
                        // Nothing is started into a process about to be
                        // frozen; the held modules are reported after the loop.
                        if (lifecycle == ConnectorWatchdogLifecycle.HoldSuspended)
                        {
                            if (held == null)
                            {
                                held = new List<string>();
                            }

                            held.Add(entry.Name + "(" + ReasonFor(action) + ")");
                        }

                        continue;
                    }

                    if (lifecycle == ConnectorWatchdogLifecycle.NoResumeReportedYet)
                    {
                        await ReportNoResumeReportedOnceAsync(entry.Name);
                    }

                    await HealAsync(entry, action, wasRunning, lastActivityTicks, nowUtc);
                }

                if (held != null)
                {
                    await ReportSuspendHoldOnceAsync(held);
                }
            }
            finally
            {
                Volatile.Write(ref sRunning, 0);
            }
        }

        private static string ReasonFor(ConnectorWatchdogAction action)
        {
            return action == ConnectorWatchdogAction.Start
                ? "stopped-while-wanted"
                : "no-poll-for-10-minutes";
        }

        private static async Task ReportSuspendHoldOnceAsync(List<string> held)
        {
            if (Interlocked.CompareExchange(ref sSuspendHoldReported, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var heldList = string.Join(",", held);
                var secondsSinceSuspend = SecondsSinceSuspend();
                App.LogTelemetry(
                    "ConnectorWatchdogSuspendHold",
                    null,
                    new Dictionary<string, string>
                    {
                        { "outcome", "held" },
                        { "held", heldList }
                    },
                    new Dictionary<string, double>
                    {
                        { "secondsSinceSuspend", secondsSinceSuspend }
                    });
                await App.AppendSupportDiagnosticAsync(
                    "ConnectorWatchdog",
                    $"Health tick held the connector re-arm: the app is suspending, so " +
                    $"nothing is started into a process about to be frozen. held={heldList}" +
                    $" secondsSinceSuspend={secondsSinceSuspend}. The resume path " +
                    $"restarts them; the watchdog backstops {ConnectorWatchdogPolicy.ResumeGrace.TotalSeconds} s after a resume.");
            }
            catch
            {
            }
        }

        private static async Task ReportNoResumeReportedOnceAsync(string connector)
        {
            if (Interlocked.CompareExchange(ref sNoResumeReported, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var secondsSinceSuspend = SecondsSinceSuspend();
                App.LogTelemetry(
                    "ConnectorWatchdogSuspendHold",
                    null,
                    new Dictionary<string, string>
                    {
                        { "outcome", "no-resume-reported-yet" },
                        { "held", connector ?? "(none)" }
                    },
                    new Dictionary<string, double>
                    {
                        { "secondsSinceSuspend", secondsSinceSuspend }
                    });
                await App.AppendSupportDiagnosticAsync(
                    "ConnectorWatchdog",
                    $"No resume reported yet: the app reported a suspend {secondsSinceSuspend} s ago, yet " +
                    $"the health tick is running; the watchdog acts again. first={connector}");
            }
            catch
            {
            }
        }

        private static double SecondsSinceSuspend()
        {
            var since = Interlocked.Read(ref sSuspendedSinceTicks);
            if (since == 0)
            {
                return 0;
            }

            return Math.Round(TimeSpan.FromTicks(MonotonicClock.NowTicks - since).TotalSeconds, 1);
        }

        private static async Task HealAsync(
            Entry entry,
            ConnectorWatchdogAction action,
            bool wasRunning,
            long lastActivity,
            long now)
        {
            var reason = ReasonFor(action);
            entry.LastAttemptUtcTicks = now;
            try
            {
                await App.AppendSupportDiagnosticAsync(
                    "ConnectorWatchdog",
                    $"Health tick is re-arming the {entry.Name} connector. reason={reason} " +
                    $"wasRunning={wasRunning} lastActivityUtc=" +
                    (lastActivity == 0 ? "(none)" : new DateTime(lastActivity, DateTimeKind.Utc).ToString("o")));

                if (action == ConnectorWatchdogAction.Start)
                {
                    entry.Start();
                }
                else
                {
                    entry.RestartStalled(reason);
                }

                var healed = entry.IsRunning();
                entry.ConsecutiveFailures = healed ? 0 : entry.ConsecutiveFailures + 1;
                var nextRetry = ConnectorWatchdogPolicy.RetryIntervalFor(entry.ConsecutiveFailures);
                App.LogTelemetry(
                    "ConnectorSelfHeal",
                    null,
                    new Dictionary<string, string>
                    {
                        { "connector", entry.Name },
                        { "reason", reason },
                        { "wasRunning", wasRunning.ToString() },
                        { "healed", healed.ToString() },
                        { "consecutiveFailures", entry.ConsecutiveFailures.ToString() },
                        { "nextRetryMinutes", nextRetry.TotalMinutes.ToString() }
                    });
            }
            catch (Exception healException)
            {
                entry.ConsecutiveFailures++;
                App.LogTelemetry(
                    "ConnectorSelfHeal failed",
                    healException,
                    new Dictionary<string, string>
                    {
                        { "connector", entry.Name },
                        { "reason", reason }
                    });
            }
        }
    }
}
