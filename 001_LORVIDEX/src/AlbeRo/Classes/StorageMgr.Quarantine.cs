using System;
using System.Collections.Generic;
using AlbeRo.Entities;
using LORVIDEX.Core.Queueing;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The local queues' quarantine: an image stamped for another tenant (or with no stamp) is left where it is and
    /// not processed; the telemetry for it is bounded by Core's limiter (a few events per reason, then summaries per pass).
    /// </summary>
    public partial class StorageMgr
    {
        private static LocalQueueQuarantinePass BeginLocalQueueQuarantinePass()
        {
            return sQuarantineTelemetry.BeginPass();
        }

        /// <summary>Ends the pass and reports its summaries (items per reason, consumer and queue).</summary>
        private static void CompleteLocalQueueQuarantinePass(LocalQueueQuarantinePass pass)
        {
            if (pass == null)
            {
                return;
            }
            foreach (LocalQueueQuarantineSummary summary in pass.Complete())
            {
                App.LogTelemetry("LocalQueueQuarantineSummary", null, LocalQueueOwnershipTelemetry.BuildQuarantineSummaryProperties(summary));
            }
        }

        /// <summary>
        /// True when the queued image belongs to the signed-in tenant. Otherwise it is quarantined (left alone) and
        /// reported: once per item in the pass when there is one, else through the limiter's passless count.
        /// </summary>
        private static bool ShouldProcessLocalQueueImage(Img img, string consumer, string queue, LocalQueueQuarantinePass pass = null)
        {
            if (img == null)
            {
                return false;
            }
            LocalQueueOwnershipDecision decision = EvaluateLocalQueueOwnership(img);
            if (decision.ShouldProcess)
            {
                return true;
            }

            TrackLocalQueueQuarantine(decision, img.Id, consumer, queue, pass);
            return false;
        }

        /// <summary>A queue file that could not be read: noted (its name and the error type only), and left in place.</summary>
        private static void LogUnreadableLocalQueueItem(StorageFile file, Exception error, string consumer, string queue)
        {
            App.LogTelemetry("LocalQueueItemUnreadable", null, new Dictionary<string, string>
            {
                { "file", file?.Name ?? "unknown" },
                { "error", error?.GetType().Name ?? "unknown" },
                { "consumer", string.IsNullOrWhiteSpace(consumer) ? "unknown" : consumer },
                { "queue", string.IsNullOrWhiteSpace(queue) ? "unknown" : queue }
            });
        }
    }
}
