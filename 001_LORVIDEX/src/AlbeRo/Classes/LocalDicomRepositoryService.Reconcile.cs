using System;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>The receive preflight's small pieces: cloud-original reconcile, the DradeZa duplicate messages, the unsent-image wait.</summary>
    internal sealed partial class LocalDicomRepositoryService
    {
        /// <summary>Unsent-image checks logged to telemetry per session (per kind: skips, resumes and waits).</summary>
        private const int UnsentImageTelemetrySessionCap = 300;
        private static int sUnsentImageSkipTelemetryCount;
        private static int sUnsentImageTelemetryCount;

        /// <summary>
        /// Records that the cloud holds the original of an app image (TryReconcileRecordedCloudHdUrlAsync: its retained rows
        /// get the durable cloud HD URL, state confirmed). True when a row was updated.
        /// </summary>
        internal Task<bool> TryReconcileCloudOriginalAsync(string route, Guid appImageId, string cloudHdImgUrl)
        {
            return TryReconcileRecordedCloudHdUrlAsync(route, cloudHdImgUrl, appImageId);
        }

        /// <summary>The source StorageMgr's persist stamp passes: its reconciles are timed as persist laps.</summary>
        private const string PersistStampSource = "StorageMgr.PersistStamp";

        /// <summary>Where a cloud HD URL points, for the support log (the host only; never the signed query).</summary>
        internal static string DescribeCloudHdUrlDiagnosticOrigin(string url)
        {
            string text = NormalizeText(url);
            return "hdUrlOrigin=" + (text != null && Uri.TryCreate(text, UriKind.Absolute, out Uri uri) && !uri.IsFile && !string.IsNullOrEmpty(uri.Host)
                ? uri.Host
                : "(none)");
        }

        private static string BuildCloudMappingDiagnosticMessage(string source, string outcome, Guid appImageId, string urlState, string urlOrigin, string detail)
        {
            return "stage=cloud-mapping source=" + (NormalizeText(source) ?? "(unknown)")
                + " outcome=" + (NormalizeText(outcome) ?? "(unknown)")
                + " appImageId=" + appImageId.ToString("D")
                + " hdUrlState=" + (NormalizeText(urlState) ?? "(unknown)")
                + " " + (NormalizeText(urlOrigin) ?? "hdUrlOrigin=(none)")
                + " detail=" + (NormalizeText(detail) ?? "(none)");
        }

        /// <summary>
        /// The durable form of a cloud HD URL: the URL itself when durable, the URL without its signed query when it carries
        /// one; false for a missing, local or non-http URL.
        /// </summary>
        private static bool TryGetCloudHdImgIdentity(string url, out string cloudHdImgId, out string urlState)
        {
            cloudHdImgId = null;
            urlState = DescribeCloudHdUrlDiagnosticState(url);
            string text = NormalizeText(url);
            if (string.Equals(urlState, "durable-http", StringComparison.Ordinal))
            {
                cloudHdImgId = text;
            }
            else if (string.Equals(urlState, "query-token-canonicalizable", StringComparison.Ordinal))
            {
                int query = text.IndexOf('?');
                cloudHdImgId = query >= 0 ? text.Substring(0, query) : text;
            }

            return cloudHdImgId != null;
        }

        private static string GetCloudHdUrlSkipReason(string urlState)
        {
            return "hd-url-" + (NormalizeText(urlState) ?? "unknown");
        }

        private static string GetCloudMappingSuccessDetail(string urlState)
        {
            return string.Equals(urlState, "query-token-canonicalizable", StringComparison.Ordinal)
                ? "confirmed-canonicalized-url"
                : "confirmed-durable-url";
        }

        /// <summary>The cloud original of an app image is confirmed: storage commitment reports waiting on its instances are sent.</summary>
        private static async Task TryTriggerPendingUnifiedCloudCommitmentReportsAsync(Guid appImageId)
        {
            try
            {
                foreach (LocalDicomIndexRecord record in await LocalDicomIndexStore.Instance.QueryInstancesByAppImageIdAsync(appImageId.ToString()).ConfigureAwait(false))
                {
                    string sop = NormalizeText(record?.SopInstanceUid);
                    if (sop != null)
                    {
                        await LocalDicomStorageCommitmentService.Instance.DeliverPendingEventReportsForSopAsync(sop).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "LocalDicomRepository",
                    "stage=cloud-commitment-report-trigger-failed appImageId=" + appImageId.ToString("D"),
                    ex).ConfigureAwait(false);
            }
        }

        /// <summary>Only objects received over the network (C-STORE) are checked against the images DradeZa already holds.</summary>
        private static bool ShouldCheckDradeZaPresenceForIncoming(string sourceKind)
        {
            string kind = NormalizeText(sourceKind);
            return kind != null
                && (string.Equals(kind, LocalDicomIndexSchema.SourceKindDicomCStore, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kind, "working-dicom-receive", StringComparison.OrdinalIgnoreCase));
        }

        private static string BuildDradeZaDuplicateRegistrationFailedDiagnosticMessage(
            string sopInstanceUid, string incomingContentSha256, LocalDicomDradeZaPresenceMatch match, string failureDetail)
        {
            return "stage=receive-preflight outcome=dradeza-duplicate-retained-link-failed sopInstanceUid=" + (NormalizeText(sopInstanceUid) ?? "(unknown)")
                + " incomingSha256=" + (NormalizeText(incomingContentSha256) ?? "(unknown)")
                + " appImageId=" + (match == null ? "(none)" : match.AppImageId.ToString("D"))
                + " matchSource=" + (NormalizeText(match?.MatchSource) ?? "(unknown)")
                + " detail=" + (NormalizeText(failureDetail) ?? "(none)");
        }

        private static string BuildDradeZaDuplicateSkippedDiagnosticMessage(
            string sopInstanceUid, string existingFilePath, string incomingContentSha256, LocalDicomDradeZaPresenceMatch match)
        {
            return "stage=receive-preflight outcome=dradeza-duplicate-skipped sopInstanceUid=" + (NormalizeText(sopInstanceUid) ?? "(unknown)")
                + " existingFile=" + (NormalizeText(existingFilePath) ?? "(none)")
                + " incomingSha256=" + (NormalizeText(incomingContentSha256) ?? "(unknown)")
                + " appImageId=" + (match == null ? "(none)" : match.AppImageId.ToString("D"))
                + " matchSource=" + (NormalizeText(match?.MatchSource) ?? "(unknown)")
                + " cloudHdImgUrl=" + (NormalizeText(match?.CloudHdImgUrl) == null ? "absent" : "present");
        }

        /// <summary>
        /// The presence check of a file received into working (C-STORE): when DradeZa already holds the same SOP instance
        /// the received copy is linked to it and stopped (ContinueProcessing false); null when the check found nothing.
        /// </summary>
        internal async Task<LocalDicomRepositoryReceivePreflightResult> TryStopReceivedDradeZaDuplicateAsync(
            StorageFile receivedFile, string sourceWorkingName, LocalDicomPresenceCheckStats stats)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                LocalDicomIndexRecord incoming = await BuildRecordAsync(receivedFile, sourceWorkingName, Guid.Empty, LocalDicomIndexSchema.SourceKindDicomCStore).ConfigureAwait(false);
                return await CheckReceiveForDradeZaDuplicate(LocalDicomIndexSchema.SourceKindDicomCStore, incoming, stats, receivedFile, sourceWorkingName).ConfigureAwait(false);
            }
            finally
            {
                if (stats != null)
                {
                    stats.ElapsedMs = watch.ElapsedMilliseconds;
                }
            }
        }

        /// <summary>The received copy of an unsent image waits (kept in working) for a later pass.</summary>
        private static LocalDicomRepositoryReceivePreflightResult CreateUnsentWaitResult(LocalDicomIndexRecord row, LocalDicomIndexRecord incoming)
        {
            return new LocalDicomRepositoryReceivePreflightResult
            {
                ContinueProcessing = false,
                Outcome = UnsentImageResume.WaitOutcome,
                KeepWorkingFile = true,
                SopInstanceUid = incoming?.SopInstanceUid ?? row?.SopInstanceUid,
                InternalInstanceId = incoming?.InternalInstanceId ?? row?.InternalInstanceId,
                ExistingContentHash = row?.ContentSha256,
                IncomingContentHash = incoming?.ContentSha256,
                ExistingFilePath = row?.FilePath,
                ExistingAppImageId = row?.AppImageId,
                ExistingRecord = row,
                IncomingRecord = incoming
            };
        }

        private static Task ReportUnsentImageCheckAsync(
            UnsentImageVerdict verdict, string reason, string branch, Guid appImageId, LocalDicomIndexRecord row, StorageFile workingFile)
        {
            return LogUnsentImageCheckAsync(workingFile, verdict, reason, branch, appImageId, row);
        }
    }
}
