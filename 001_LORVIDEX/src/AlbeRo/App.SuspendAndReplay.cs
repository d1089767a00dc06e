/*
 * Handles two lifecycle jobs of the app: the suspend handler, and a one-time startup replay of
 * storage commitment event reports, plus a request for extended execution. OnSuspending holds the
 * OS deferral while it spends a step budget, taken from the OS deadline, on the breadcrumb, the
 * connector stops and the client health suspend. It then logs session end and spends a capped tail
 * on the telemetry send, on the connector stops still running and on the support log flush, before
 * it completes the deferral. The replay is guarded by a static flag. It loads settings, reads the
 * outstanding transactions, delivers each one and tallies the outcomes into support diagnostics
 * and telemetry.
 */
using LORVIDEX.Core.Diagnostics;
using AlbeRo.Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.ExtendedExecution;
using Windows.UI.Xaml;

namespace AlbeRo
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Application
    {
        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private async void OnSuspending(object sender, SuspendingEventArgs e)
        {
            Exception suspendException = null;
            // The deferral keeps the OS from finishing the suspend until Complete is called at the
            // end, so every path below must reach that call.
            var deferral = e.SuspendingOperation.GetDeferral();
            var suspendDeadline = e.SuspendingOperation.Deadline;
            var suspendClock = Stopwatch.StartNew();
            // The step budget is worked out once from the OS deadline and the current time.
            // RemainingStepsBudget then gives each step only what the stopwatch says is left of
            // it.
            var stepsBudget = SuspendBudget.ForSteps(suspendDeadline, DateTimeOffset.Now);
            Task connectorStopTask = Task.CompletedTask;
            var suspendTimeline = BeginSuspendTimeline(suspendDeadline);

            TimeSpan RemainingStepsBudget() => SuspendBudget.Left(stepsBudget, suspendClock.Elapsed);

            AlbeRo.Classes.ConnectorWatchdog.NoteSuspending();
            var telemetryProperties = new Dictionary<string, string> {
                { "reason", "suspending" },
                { "section", UiSection }
            };
            // SessionSuspend is logged and a send is started before any awaited step, so the event
            // exists even if the later steps use up the deadline.
            LogTelemetry("SessionSuspend", null, telemetryProperties, null);
            SendTelemetrySoon();
            suspendTimeline.Mark("SessionSuspend logged, send started");

            try
            {
                // The wait is bounded: false means the breadcrumb write was still running when the
                // remaining step budget ran out, and it is left running.
                bool breadcrumbWritten = await SuspendBudget.WaitAsync(this.WriteSessionBreadcrumbAsync(isSuspend: true), RemainingStepsBudget());
                suspendTimeline.Mark(breadcrumbWritten ? "breadcrumb written" : "breadcrumb still writing at the bound");

                // Step 1: stop the connector tasks once; the returned task keeps running
                // while they wind down.
                connectorStopTask = await ClientRuntimeCoordinator.StopConnectorsForSuspendAsync("App.OnSuspending", RemainingStepsBudget(), suspendTimeline.Marker());

                // Step 2: suspend client health.
                var healthSuspendTask = ClientHealthService.Instance.SuspendAsync();
                // Like the breadcrumb, the health suspend is awaited only up to the remaining step
                // budget, and a false result leaves the task running.
                bool healthSuspendEnded = await SuspendBudget.WaitAsync(healthSuspendTask, RemainingStepsBudget());
                suspendTimeline.Mark(!healthSuspendEnded
                    ? "client health still publishing at the bound"
                    : healthSuspendTask.IsFaulted
                        ? "client health suspend failed"
                        : "client health suspended");
                // A task still running at the bound is not faulted, so only a failure that ended
                // within the bound is reported here.
                if (healthSuspendTask.IsFaulted)
                {
                    // The diagnostic is discarded rather than awaited, so writing it takes none of
                    // the suspend budget.
                    _ = AppendSupportDiagnosticAsync(
                        "Lifecycle",
                        "Client health suspend failed.",
                        healthSuspendTask.Exception?.GetBaseException());
                }
            }
            catch (Exception ex)
            {
                // Keep the foreground-only connector boundary deterministic even if
                // client health or breadcrumb persistence reports an unexpected error.
                suspendException = ex;
            }

            // Session length is measured in UTC from aSessionStartedAtUtc, so a local clock change
            // does not skew it.
            var telemetryMetrics = new Dictionary<string, double> {
                { "sessionDurationMs", (DateTimeOffset.UtcNow - aSessionStartedAtUtc).TotalMilliseconds }
            };
            // SessionEnd uses reason "suspend" and carries the session id, which sets it apart
            // from the earlier "suspending" event.
            telemetryProperties = new Dictionary<string, string> {
                { "reason", "suspend" },
                { "sessionId", aTelemetry.Context.Session.Id },
                { "section", UiSection }
            };
            LogTelemetry("SessionEnd", null, telemetryProperties, telemetryMetrics);
            suspendTimeline.Mark("SessionEnd logged");

            try
            {
                // The send shares the OS deadline with the connector stops and is capped.
                var telemetrySendBudget = e.SuspendingOperation.Deadline - DateTimeOffset.Now - TelemetrySendSuspendMargin;
                // This worked example shows the two clamps. With 2500 ms left before the deadline
                // once TelemetrySendSuspendMargin is taken off, the budget is 2500 ms unless
                // TelemetrySendBeforeCloseBound is smaller. A deadline already inside the margin
                // gives zero, not a negative wait.
                if (telemetrySendBudget < TimeSpan.Zero)
                {
                    telemetrySendBudget = TimeSpan.Zero;
                }

                if (telemetrySendBudget > TelemetrySendBeforeCloseBound)
                {
                    telemetrySendBudget = TelemetrySendBeforeCloseBound;
                }

                // One measured clock drives both phases: the send gets this budget and
                // the flush gets whatever is left when it ends.
                var suspendPhaseClock = Stopwatch.StartNew();
                // The send starts before the connector wait, so the two run at the same time
                // inside the same budget.
                var telemetrySendTask = SendTelemetryAsync(telemetrySendBudget);
                suspendTimeline.Mark($"waiting up to {Math.Round(telemetrySendBudget.TotalMilliseconds)} ms for the send, the stops still running and support.log");

                // The connector stops are awaited only if they did not end during the earlier
                // steps. The wait is bounded by the send budget and does not cancel them.
                if (!connectorStopTask.IsCompleted)
                {
                    bool completedWithinBudget = await SuspendBudget.WaitAsync(connectorStopTask, telemetrySendBudget);
                    suspendTimeline.Mark(completedWithinBudget
                        ? "connector stops ended in the tail"
                        : "connector stops still running at the deadline");
                }

                // Capture the diagnostic writer into a stable local because the static
                // field can be nulled during shutdown.
                var diagnosticLog = System.Threading.Volatile.Read(ref aDiagnosticLog);
                // The flush is given the send budget, less the time measured since the send began.
                // A long connector wait therefore shortens the flush window. With no writer, a
                // completed true task stands in so that WhenAll still has two tasks.
                var supportLogFlushTask = diagnosticLog != null
                    ? diagnosticLog.FlushAsync(SuspendBudget.Left(telemetrySendBudget, suspendPhaseClock.Elapsed))
                    : Task.FromResult(true);

                // If either task faults, WhenAll throws into the catch below, which still lets the
                // deferral be completed.
                await Task.WhenAll(telemetrySendTask, supportLogFlushTask);
                // Result does not block here, because both tasks have completed by this point.
                suspendTimeline.Mark($"send ended={telemetrySendTask.Result}, support.log written={supportLogFlushTask.Result}");
                suspendPhaseClock = null;
                telemetrySendTask = null;
                supportLogFlushTask = null;
            }
            catch
            {
                // Shutdown logging diagnostics must not prevent deferral.Complete().
            }

            // The timeline is finished before the deferral is completed, so its last marks fall
            // inside the suspend window.
            suspendTimeline.Finish(null);

            // The deferral is completed before the saved step failure is reported. That diagnostic
            // is not awaited, so it cannot delay the completion.
            deferral.Complete();
            if (suspendException != null)
            {
                _ = AppendSupportDiagnosticAsync(
                    "Lifecycle",
                    "Suspend step failed.",
                    suspendException);
            }
        }

        /// <summary>
        /// We ask the OS for extended execution so connector work can keep running.
        /// </summary>
        private async Task RequestConnectorExtendedExecutionAsync()
        {
            var session = new ExtendedExecutionSession();
            session.Reason = ExtendedExecutionReason.Unspecified;
            // Revoked is hooked before the request, so a revocation that comes soon after approval
            // still reaches SessionRevoked.
            session.Revoked += SessionRevoked;

            ExtendedExecutionResult result = await session.RequestExtensionAsync();
            // Only an allowed session is kept, in _extendedExecutionSession. A denied or unknown
            // result disposes the session, which releases it at once.
            switch (result)
            {
                case ExtendedExecutionResult.Allowed:
                    _extendedExecutionSession = session;
                    break;
                case ExtendedExecutionResult.Denied:
                default:
                    session.Dispose();
                    break;
            }
        }

        /// <summary>
        /// We replay storage commitment event reports that are still outstanding at startup.
        /// </summary>
        private static async Task RunStorageCommitmentStartupReplayAsync()
        {
            // Exchange sets the flag to 1 and returns the old value, so only the first caller in
            // the process goes on. The flag is never cleared here, so a failed first run is not
            // retried by later calls.
            if (Interlocked.Exchange(ref aStorageCommitmentStartupReplayStarted, 1) != 0)
            {
                return;
            }

            // Yield hands control back to the caller before any settings or storage work starts.
            await Task.Yield();

            try
            {
                // A settings load failure is logged, but the replay still goes on to the query.
                await ConfigService.LoadDicomSettings();
            }
            catch (Exception ex)
            {
                _ = await AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    "stage=startup-replay-settings-load-failed detail=failed-to-load-dicom-settings",
                    ex);
            }

            IReadOnlyList<LocalDicomStorageCommitmentTransactionRecord> outstandingTransactions;
            try
            {
                // StorageCommitmentStartupReplayBatchSize is passed to the query, so one startup
                // pass handles only what that call returns.
                outstandingTransactions = await LocalDicomStorageCommitmentService.Instance.GetOutstandingTransactionsAsync(StorageCommitmentStartupReplayBatchSize);
            }
            catch (Exception ex)
            {
                _ = await AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    "stage=startup-replay-query-failed detail=failed-to-read-outstanding-transactions",
                    ex);
                // The telemetry call is wrapped on its own, so a telemetry failure cannot escape
                // the replay. The method then returns without replaying anything.
                try
                {
                    LogTelemetry(
                        "DicomStorageCommitment",
                        null,
                        new Dictionary<string, string> {
                            { "stage", "startup-replay-query-failed" },
                            { "detail", "failed-to-read-outstanding-transactions " + (ex.Message ?? string.Empty) }
                        },
                        null);
                }
                catch
                {
                }

                return;
            }

            // The scan count is logged even when it is zero, so an empty startup pass still leaves
            // a record.
            await AppendSupportDiagnosticAsync(
                "DicomStorageCommitment",
                string.Format("stage=startup-replay-scan outstandingCount={0}", outstandingTransactions.Count));

            if (outstandingTransactions.Count == 0)
            {
                return;
            }

            int attemptedCount = 0;
            int deliveredCount = 0;
            int failedCount = 0;
            int skippedCount = 0;

            foreach (LocalDicomStorageCommitmentTransactionRecord outstandingTransaction in outstandingTransactions)
            {
                // Null-conditional reads let a null record through. The fallback text passed to
                // the normalizer is what stands in for a missing uid or state.
                string transactionUid = outstandingTransaction?.TransactionUid;
                var safeTransactionUid = NormalizeStorageCommitmentReplayText(transactionUid, "(none)");
                string priorState = NormalizeStorageCommitmentReplayText(outstandingTransaction?.ReportDeliveryState, "(unknown)");
                // The destination is worked out before the try, so the catch can still log it when
                // delivery throws.
                string callbackDestination = DescribeStorageCommitmentReplayDestination(outstandingTransaction);
                try
                {
                    await AppendSupportDiagnosticAsync(
                        "DicomStorageCommitment",
                        string.Format(
                            "stage=startup-replay-attempt transactionUid={0} priorState={1} priorAttemptCount={2} callbackDestination={3}",
                            safeTransactionUid,
                            priorState,
                            outstandingTransaction?.ReportAttemptCount ?? 0,
                            callbackDestination));

                    var replayResult = await LocalDicomStorageCommitmentService.Instance.DeliverPendingEventReportAsync(safeTransactionUid);
                    // Attempted and Delivered are counted apart from each other. For example,
                    // attempted and delivered adds one to attemptedCount and one to
                    // deliveredCount. Attempted but not delivered adds one to failedCount. Neither
                    // adds one to skippedCount.
                    if (replayResult.Attempted)
                    {
                        attemptedCount++;
                    }

                    if (replayResult.Delivered)
                    {
                        deliveredCount++;
                    }
                    else if (replayResult.Attempted)
                    {
                        failedCount++;
                    }
                    else
                    {
                        skippedCount++;
                    }

                    // The transaction returned by the delivery is preferred, so the logged
                    // destination reflects any change the delivery made. The original record is
                    // used when none is returned.
                    LocalDicomStorageCommitmentTransactionRecord resultedTransaction = replayResult.Transaction ?? outstandingTransaction;
                    string observedState = replayResult.Delivered ? "startup-replay-succeeded" : replayResult.Attempted ? "startup-replay-failed" : "startup-replay-skipped";
                    await AppendSupportDiagnosticAsync(
                        "DicomStorageCommitment",
                        string.Format(
                            "stage={0} transactionUid={1} callbackDestination={2} detail={3}",
                            observedState,
                            safeTransactionUid,
                            DescribeStorageCommitmentReplayDestination(resultedTransaction),
                            BuildStorageCommitmentReplayDetail(replayResult)));
                }
                catch (Exception ex)
                {
                    // An exception counts as a failure without adding to attemptedCount, and the
                    // loop goes on to the next transaction.
                    failedCount++;
                    await AppendSupportDiagnosticAsync(
                        "DicomStorageCommitment",
                        string.Format(
                            "stage=startup-replay-error transactionUid={0} callbackDestination={1} detail=unexpected-replay-exception",
                            safeTransactionUid,
                            callbackDestination),
                        ex);
                }
            }

            // The summary reports the counts from the loop above. Because attempts and outcomes
            // are tallied separately, the counts need not add up to outstandingCount.
            await AppendSupportDiagnosticAsync(
                "DicomStorageCommitment",
                string.Format(
                    "stage=startup-replay-complete outstandingCount={0} attemptedCount={1} deliveredCount={2} failedCount={3} skippedCount={4}",
                    outstandingTransactions.Count,
                    attemptedCount,
                    deliveredCount,
                    failedCount,
                    skippedCount));
            try
            {
                // The counts are formatted with the invariant culture, so the telemetry values do
                // not change with the device locale. A telemetry failure is swallowed at the end
                // of the replay.
                LogTelemetry(
                    "DicomStorageCommitment",
                    null,
                    new Dictionary<string, string> {
                        { "stage", "startup-replay-complete" },
                        { "outstandingCount", outstandingTransactions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "attemptedCount", attemptedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "deliveredCount", deliveredCount.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "failedCount", failedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "skippedCount", skippedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                    },
                    null);
            }
            catch
            {
            }
        }
    }
}
