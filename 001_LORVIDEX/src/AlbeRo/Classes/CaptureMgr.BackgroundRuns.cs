/*
 * Background routines of the capture manager, each logging its own exceptions instead of throwing
 * them. The inbox sweep, the live lane and the self-heal routine each release their lock token or
 * running flag in a finally block, so the next trigger can start them again. The sweep recovers
 * staging orphans when due, handles extensionless files on every fifth sweep, and starts a
 * watch-folder round when a file is still waiting. The live lane drains its queue while history
 * passes are on and storage is authenticated. Self-heal either rescans the working folder or
 * re-arms the watch pipeline, and failure or rescan telemetry is limited to once an hour.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Windows.UI.Text;
using Windows.Storage;
using Windows.Data.Xml.Dom;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Controls;
using Windows.Storage.Streams;
using System.Data.Common;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using LORVIDEX.Core.Dicom;
using Windows.Graphics.Imaging;
using LORVIDEX;
using AlbeRo;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public static partial class CaptureMgr
    {
        // Timed inbox sweep: starts a round for files no watcher event announced.
        static async Task RunInboxSweepAsync(long sweepToken)
        {
            // The outer finally exits sInboxSweepLock with the caller's token on every path,
            // including the early returns, so the caller must have entered the lock with that same
            // token.
            try
            {
                try
                {
                    // The sweep reads the field once and uses this local copy for the whole
                    // listing.
                    StorageFolder watchFolder = mWatchFolder;
                    if (watchFolder == null)
                        return;

                    // The counter only advances on sweeps that have a watch folder. For example,
                    // the 10th sweep gives 10 % 5 == 0, so it also runs the extensionless pass.
                    int sweep = Interlocked.Increment(ref sInboxSweeps);
                    if (IsStagingRecoveryDue())
                        await RecoverInboxStagingOrphansAsync().ConfigureAwait(false);

                    // If the move gate is busy, the extensionless pass is skipped for this sweep
                    // and next gets a chance five sweeps later.
                    if (sweep % 5 == 0 && TryEnterInboxMove(out long moveToken, out bool _))
                    {
                        try
                        {
                            try
                            {
                                // A failure here is swallowed so the inbox listing below still
                                // runs.
                                await ProcessExtensionlessFiles().ConfigureAwait(false);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            // The move gate is released with the token from TryEnterInboxMove even
                            // when processing threw.
                            ExitInboxMove(moveToken);
                        }
                    }

                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    // Whether a retry is due is checked with the same timestamp that ForgetDue
                    // receives below.
                    bool retryDue = sInboxRetryBook.HasRetryDue(now);
                    // A batch size of 1 is enough, because the sweep only needs to know whether
                    // anything is waiting and which file comes first.
                    List<StorageFile> files = await ListInboxBatchAsync(watchFolder, 1, null).ConfigureAwait(false);
                    if (files.Count == 0)
                    {
                        // When the inbox is empty and retries were due, ForgetDue is called before
                        // returning.
                        if (retryDue)
                            sInboxRetryBook.ForgetDue(now);
                        return;
                    }

                    // A round is not started while the current time is earlier than the
                    // blocked-until tick value.
                    if (DateTimeOffset.UtcNow.UtcTicks < InboxRoundsBlockedUntilUtcTicks())
                        return;

                    StorageFile first = files[0];
                    // The diagnostic and telemetry fire only for a file with no recorded failures,
                    // so files already in the retry book do not log again on every sweep.
                    if (sInboxRetryBook.FailuresFor(first.Path) == 0)
                    {
                        await AppendCapturePipelineDiagnosticAsync("inbox-sweep-found",
                            string.Format("The timed inbox listing found {0} waiting with no round started for it (a watcher event that never came); starting a round. watching={1}",
                                first.Path, IsWatchingFolder));
                        // The subfolder is the last segment of the file's directory, and an empty
                        // string is used when the path has no directory.
                        App.LogTelemetry("InboxSweepFound", null, new Dictionary<string, string>
                        {
                            { "fileName", first.Name ?? string.Empty },
                            { "subfolder", Path.GetFileName(Path.GetDirectoryName(first.Path) ?? string.Empty) },
                            { "isWatchingFolder", IsWatchingFolder.ToString() },
                            { "retryWaiting", sInboxRetryBook.Count.ToString(CultureInfo.InvariantCulture) }
                        }, null);
                    }

                    PreProcessWatchFolder();
                }
                catch (Exception ex)
                {
                    // Failure telemetry is rate limited: a failure is logged only if
                    // TimeSpan.TicksPerHour (36,000,000,000 ticks) or more has passed since the
                    // last logged one.
                    long nowTicks = DateTimeOffset.UtcNow.UtcTicks;
                    if (nowTicks - Interlocked.Read(ref sLastInboxSweepFailureTelemetryUtcTicks) >= TimeSpan.TicksPerHour)
                    {
                        Interlocked.Exchange(ref sLastInboxSweepFailureTelemetryUtcTicks, nowTicks);
                        App.LogTelemetry("InboxSweep failed", ex, null, null);
                    }
                }
            }
            finally
            {
                sInboxSweepLock.Exit(sweepToken);
            }
        }

        // The live-patient lane: saves queued items while passes are on and signed in.
        static async Task RunLiveLaneAsync()
        {
            // ExitQuietHistoryScope is called before any queue work starts.
            ExitQuietHistoryScope();
            bool recheck = false;
            try
            {
                try
                {
                    // The loop rechecks all three conditions before each item, so it stops as soon
                    // as history passes turn off, sign-in is lost, or there is no working folder.
                    while (Volatile.Read(ref sPassOnHistory) != 0 && StorageMgr.CheckIfAuthenticated() && aWorkingFolder != null)
                    {
                        // Every dequeue attempt and save is bracketed by BeginSave/EndSave, and
                        // the finally keeps them paired even if the save throws.
                        sLiveLaneQueue.BeginSave();
                        try
                        {
                            LiveLaneItem item = default;
                            if (!sLiveLaneQueue.TryDequeue(out item))
                            {
                                // An empty queue sets recheck, so the lane is kicked again after
                                // the running flag clears. This picks up an item that was enqueued
                                // after the failed dequeue.
                                recheck = true;
                                break;
                            }
                            await SaveLiveLaneItemAsync(item).ConfigureAwait(false);
                        }
                        finally
                        {
                            sLiveLaneQueue.EndSave();
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("LiveLane failed", ex, null, null);
                }
            }
            finally
            {
                // The running flag is cleared before KickLiveLane so that the kick can start a
                // fresh run.
                Interlocked.Exchange(ref sLiveLaneRunning, 0);
                if (recheck)
                    KickLiveLane();
            }
        }

        /// <summary>
        /// Runs step inline when there is no main-view dispatcher or the caller already has UI
        /// thread access. Otherwise it runs step on the dispatcher and awaits its result.
        /// </summary>
        static async Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> step)
        {
            CoreDispatcher dispatcher = CoreApplication.MainView?.CoreWindow?.Dispatcher;
            if (dispatcher == null || dispatcher.HasThreadAccess)
                return await step();

            // RunAsync completes when the async lambda first yields, not when step finishes, so
            // this completion source carries step's real result or exception back to the caller.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    tcs.SetResult(await step());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return await tcs.Task;
        }

        static async Task RunWatchSelfHealAsync(string reason, string detail)
        {
            try
            {
                try
                {
                    // A "working-leftover" reason skips the re-arm diagnostics and only runs the
                    // rescan. The finally still clears the self-heal flag.
                    if (string.Equals(reason, "working-leftover", StringComparison.Ordinal))
                    {
                        await RunWorkingLeftoverRescanAsync(detail);
                        return;
                    }

                    await AppendCapturePipelineDiagnosticAsync("watch-self-heal",
                        string.Format("Health tick is re-arming the watch pipeline. reason={0} detail={1}", reason, detail));
                    App.LogTelemetry("WatchSelfHeal", null, new Dictionary<string, string>
                    {
                        { "reason", reason },
                        { "detail", detail ?? string.Empty },
                        { "isWatchingFolder", IsWatchingFolder.ToString() }
                    }, null);
                    // Re-arming happens after the diagnostic and telemetry are written, so they
                    // are recorded even if the refresh throws.
                    await RefreshWatchProcess();
                }
                catch (Exception ex)
                {
                    App.LogTelemetry("WatchSelfHeal failed", ex, null, null);
                }
            }
            finally
            {
                Volatile.Write(ref sWatchSelfHealRunning, 0);
            }
        }

        /// <summary>
        /// Wraps one working-folder pass with start, completion and failure diagnostics. Exceptions
        /// are not rethrown to the caller.
        /// </summary>
        static async Task RunWorkingFolderTriggerAsync(string workingFileName, string sopInstanceUid, string studyInstanceUid, string requestorAETitle)
        {
            await App.AppendSupportDiagnosticAsync("DicomReceive",
                BuildDicomWorkingFolderTriggerDiagnosticMessage("working-folder-trigger-started", workingFileName, sopInstanceUid, studyInstanceUid, requestorAETitle, "running-existing-working-folder-processor"),
                null);
            try
            {
                await ProcessWorkingFolder().ConfigureAwait(false);
                await App.AppendSupportDiagnosticAsync("DicomReceive",
                    BuildDicomWorkingFolderTriggerDiagnosticMessage("working-folder-trigger-completed", workingFileName, sopInstanceUid, studyInstanceUid, requestorAETitle, "existing-working-folder-processor-returned"),
                    null);
            }
            catch (Exception ex)
            {
                // The pass gate is reset before the failure diagnostic, which records the
                // exception type name and message.
                sWorkingPassGate.ResetAfterFault();
                await App.AppendSupportDiagnosticAsync("DicomReceive",
                    BuildDicomWorkingFolderTriggerDiagnosticMessage("working-folder-trigger-failed", workingFileName, sopInstanceUid, studyInstanceUid, requestorAETitle, ex.GetType().Name + ": " + ex.Message),
                    ex);
            }
        }

        static async Task RunWorkingLeftoverRescanAsync(string detail)
        {
            // The timestamp and counter update on every call, even when the hourly telemetry below
            // is suppressed.
            sLastWorkingLeftoverRescanUtc = DateTimeOffset.UtcNow;
            long rescans = Interlocked.Increment(ref sWorkingLeftoverRescans);
            long nowTicks = DateTimeOffset.UtcNow.UtcTicks;
            if (nowTicks - Interlocked.Read(ref sLastWorkingLeftoverTelemetryUtcTicks) >= TimeSpan.TicksPerHour)
            {
                Interlocked.Exchange(ref sLastWorkingLeftoverTelemetryUtcTicks, nowTicks);
                await AppendCapturePipelineDiagnosticAsync("working-leftover-rescan",
                    string.Format("Running one more working-folder pass for a file a completed pass left behind. rescans={0} detail={1}", rescans, detail));
                App.LogTelemetry("WorkingLeftoverRescan", null, new Dictionary<string, string>
                {
                    { "detail", detail ?? string.Empty },
                    { "rescans", rescans.ToString(CultureInfo.InvariantCulture) }
                }, null);
            }

            // A working-folder pass is started on every call, whether or not telemetry was
            // written.
            StartWorkingFolderPass();
        }
    }
}
