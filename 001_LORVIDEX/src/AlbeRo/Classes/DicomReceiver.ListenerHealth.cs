/*
 * Covers the DICOM receiver's static work of sending storage-commitment event reports, writing the
 * inbound-setup scripts, and keeping the listener running. The event-report dispatch hands a
 * prepared transaction to LocalDicomStorageCommitmentService for delivery and records the attempt,
 * outcome or error in support diagnostics and telemetry. Restart runs under mServerLock and
 * disposes the current server before starting a new one. The health self-heal path calls Restart,
 * and an interlocked flag lets only one heal run at a time. RecordStatusAsync stores each new
 * ListenerStatus in the shared mLastStatus and copies its listening state into isRunning.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public partial class DicomReceiver
    {
        /// <summary>
        /// Logs an attempt, asks the commitment service to deliver the pending report, then logs
        /// the outcome. If any step throws, it marks the transaction as failed and logs an error
        /// instead.
        /// </summary>
        private static async Task DispatchStorageCommitmentEventReportAsync(
            LocalDicomStorageCommitmentPrepareResult prepareResult,
            string requestorAETitle,
            string associationHost)
        {
            // Without a transaction there is no UID to deliver against, so nothing is logged or
            // sent.
            if (prepareResult?.Transaction == null)
            {
                return;
            }

            // Yields so the caller gets control back before any diagnostic or delivery work runs.
            await Task.Yield();

            var transactionUid = prepareResult.Transaction.TransactionUid;
            // A null ReferencedInstances list is reported as 0 referenced instances.
            var referencedCount = prepareResult.ReferencedInstances?.Count ?? 0;
            var callbackDestination = DescribeStorageCommitmentCallbackDestination(prepareResult.Transaction);

            try
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    BuildStorageCommitmentDiagnosticMessage(
                        "event-report-attempt",
                        requestorAETitle,
                        transactionUid,
                        null,
                        referencedCount,
                        prepareResult.Transaction.SuccessCount,
                        prepareResult.Transaction.FailureCount,
                        callbackDestination,
                        "journal-driven-dispatch durabilityPolicy=" + (prepareResult.Transaction.DurabilityPolicy ?? "local-retained")),
                    null);

                var delivery = await LocalDicomStorageCommitmentService.Instance.DeliverPendingEventReportAsync(transactionUid, associationHost);
                // PendingDurability is checked before Delivered, so a result that has both set is
                // reported as pending durability.
                var outcome = delivery.PendingDurability
                    ? "event-report-pending-durability"
                    : delivery.Delivered ? "event-report-succeeded" : "event-report-failed";
                var deliveryDetail = BuildStorageCommitmentDeliveryDetail(delivery);
                // Prefers the transaction returned by delivery, whose counts reflect the state
                // after delivery. If delivery.Transaction is null, the destination and the success
                // and failure counts fall back to the prepared transaction.
                var transaction = delivery.Transaction ?? prepareResult.Transaction;
                var deliveryDestination = DescribeStorageCommitmentCallbackDestination(transaction);
                var successCount = delivery.Transaction?.SuccessCount ?? prepareResult.Transaction.SuccessCount;
                var failureCount = delivery.Transaction?.FailureCount ?? prepareResult.Transaction.FailureCount;

                await App.AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    BuildStorageCommitmentDiagnosticMessage(
                        outcome,
                        requestorAETitle,
                        transactionUid,
                        null,
                        referencedCount,
                        successCount,
                        failureCount,
                        deliveryDestination,
                        deliveryDetail),
                    null);

                LogStorageCommitmentTelemetry(
                    outcome,
                    requestorAETitle,
                    transactionUid,
                    referencedCount,
                    successCount,
                    failureCount,
                    deliveryDestination,
                    transaction.DurabilityPolicy ?? "local-retained",
                    deliveryDetail);
            }
            catch (Exception ex)
            {
                // Records EventReportFailed with the dispatch-exception reason. An exception from
                // this update is swallowed so that the error diagnostic and telemetry below still
                // run.
                try
                {
                    await LocalDicomStorageCommitmentService.Instance.UpdateReportDeliveryStateAsync(
                        transactionUid,
                        LocalDicomStorageCommitmentReportDeliveryState.EventReportFailed,
                        "event-report-dispatch-exception",
                        true);
                }
                catch
                {
                }

                // The error path logs the prepared counts and the original destination, since no
                // delivery result may exist.
                await App.AppendSupportDiagnosticAsync(
                    "DicomStorageCommitment",
                    BuildStorageCommitmentDiagnosticMessage(
                        "event-report-error",
                        requestorAETitle,
                        transactionUid,
                        null,
                        referencedCount,
                        prepareResult.Transaction.SuccessCount,
                        prepareResult.Transaction.FailureCount,
                        callbackDestination,
                        "event-report-dispatch-exception"),
                    ex);

                LogStorageCommitmentTelemetry(
                    "event-report-error",
                    requestorAETitle,
                    transactionUid,
                    referencedCount,
                    prepareResult.Transaction.SuccessCount,
                    prepareResult.Transaction.FailureCount,
                    callbackDestination,
                    prepareResult.Transaction.DurabilityPolicy ?? "local-retained",
                    "event-report-dispatch-exception " + (ex.Message ?? string.Empty));
            }
        }

        /// <summary>
        /// Writes the PowerShell setup script and its .cmd launcher, then removes files with older
        /// script names. It returns the launcher file.
        /// </summary>
        public static async Task<StorageFile> WriteDicomInboundSetupScriptsAsync(StorageFolder outputDir)
        {
            var script = DicomInboundSetupScript.PowerShellFor(ConfigService.GetAppPackageName());
            // ReplaceExisting overwrites an earlier copy, so a rerun leaves the current script
            // text in place.
            var scriptFile = await outputDir.CreateFileAsync("Enable-DicomInbound.ps1", CreationCollisionOption.ReplaceExisting);
            // Encoding.ASCII turns any non-ASCII character in the script into '?'.
            await FileIO.WriteBytesAsync(scriptFile, Encoding.ASCII.GetBytes(script));

            var launcherFile = await outputDir.CreateFileAsync("ENABLE-DicomInbound.cmd", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(launcherFile, Encoding.ASCII.GetBytes(DicomInboundSetupScript.LauncherText));

            // Each older name is tried on its own. A failed lookup or delete is ignored, so it
            // stops neither the remaining deletions nor the return.
            foreach (var replacedName in ReplacedScriptNames)
            {
                try
                {
                    var existing = await outputDir.TryGetItemAsync(replacedName);
                    if (existing != null)
                    {
                        await existing.DeleteAsync(StorageDeleteOption.PermanentDelete);
                    }
                }
                catch
                {
                }
            }

            return launcherFile;
        }

        /// <summary>
        /// Holding mServerLock across dispose, delay and start keeps two restarts, or a restart and
        /// another locked start, from overlapping.
        /// </summary>
        public static async Task<ListenerStatus> Restart()
        {
            await mServerLock.WaitAsync();
            try
            {
                DisposeCurrentServer();

                // Waits one second between tearing down the old server and starting the new one.
                await Task.Delay(1000);

                return await StartCoreAsync();
            }
            finally
            {
                mServerLock.Release();
            }
        }

        /// <summary>
        /// Restarts the listener when a health check finds it stale, and tracks consecutive failed
        /// heals so the next retry interval can be reported.
        /// </summary>
        private static async Task MaybeAttemptListenerSelfHealAsync(string reason, ListenerStatus? staleStatus)
        {
            // Sets the flag to 1 only if it was 0. A call that arrives while a heal is already
            // running sees 1 and returns without restarting.
            if (Interlocked.CompareExchange(ref sListenerSelfHealRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomServer",
                    $"Health tick is re-arming the DICOM listener. reason={reason} reportedState={staleStatus?.State.ToString() ?? "(unknown)"} port={staleStatus?.Port ?? 0} aeTitle={staleStatus?.AETitle ?? "n/a"}",
                    null);

                var healedStatus = await Restart();
                // A null status from Restart counts as not healed.
                var healed = healedStatus?.IsListening == true;
                // A successful heal resets the counter to 0, and each failed heal adds one. For
                // example, three failed heals in a row give 3, and ListenerSelfHealIntervalFor(3)
                // supplies the nextRetryMinutes value logged below.
                sConsecutiveListenerSelfHealFailures = healed
                    ? 0
                    : sConsecutiveListenerSelfHealFailures + 1;

                var nextRetry = ListenerSelfHealIntervalFor(sConsecutiveListenerSelfHealFailures);
                // Takes the AE title from the new status, or from the stale one when the new
                // status is null or has none. A blank title is logged as "(none)".
                var reportedAeTitle = healedStatus?.AETitle ?? staleStatus?.AETitle;
                App.LogTelemetry("DicomListenerSelfHeal", messageData: new Dictionary<string, string>
                {
                    ["reason"] = reason,
                    ["reportedState"] = staleStatus?.State.ToString() ?? "(unknown)",
                    ["healedState"] = healedStatus?.State.ToString() ?? "(unknown)",
                    ["healed"] = healed.ToString(),
                    ["consecutiveFailures"] = sConsecutiveListenerSelfHealFailures.ToString(),
                    ["nextRetryMinutes"] = nextRetry.TotalMinutes.ToString(),
                    ["dicomPort"] = (healedStatus?.Port ?? staleStatus?.Port ?? 0).ToString(),
                    ["dicomAeTitle"] = !string.IsNullOrWhiteSpace(reportedAeTitle)
                        ? reportedAeTitle
                        : "(none)"
                });
            }
            catch (Exception ex)
            {
                App.LogTelemetry("DicomListenerSelfHeal failed", ex);
            }
            finally
            {
                // Clearing the flag in finally lets a later health tick heal again even after an
                // exception.
                Volatile.Write(ref sListenerSelfHealRunning, 0);
            }
        }

        /// <summary>
        /// Replaces the last-known listener status, updates the running flag and, when asked,
        /// writes a one-line summary to support diagnostics. Null text fields are shown as "n/a" in
        /// that summary.
        /// </summary>
        private static async Task<ListenerStatus> RecordStatusAsync(
            ListenerState state,
            string? message,
            string? details,
            string? ipAddress,
            int port,
            string? aeTitle,
            bool logToSupport,
            Exception? ex = null)
        {
            // A new object is built on every call instead of changing the previous status in
            // place.
            mLastStatus = new ListenerStatus
            {
                State = state,
                Message = message,
                Details = details,
                IPAddress = ipAddress,
                Port = port,
                AETitle = aeTitle
            };

            // isRunning always follows IsListening of the status just recorded.
            isRunning = mLastStatus.IsListening;

            if (logToSupport)
            {
                await App.AppendSupportDiagnosticAsync(
                    "DicomServer",
                    $"{state}: {message} | ipAddress={ipAddress ?? "n/a"} | port={port} | aeTitle={aeTitle ?? "n/a"} | details={details ?? "n/a"}",
                    ex);
            }

            // Returns the same instance now held in mLastStatus.
            return mLastStatus;
        }
    }
}
