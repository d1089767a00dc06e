/*
 * Registers cached DICOM files for an app image id and reconciles a recorded cloud HD image URL
 * into the local DICOM index. Reconciliation checks the image id, parses the URL into a cloud
 * identity, and updates the index store's cloud mapping. A support diagnostic is written for every
 * outcome. Pending unified cloud commitment reports are triggered only after a confirmed mapping.
 * When the source is the persist-stamp source, timing laps are also recorded.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Search;
using FellowOakDicom;
using LORVIDEX.Core;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomRepositoryService
    {
        public async Task<bool> TryRegisterCachedDicomForAppImageIdAsync(
            StorageFile cachedDicomFile,
            string sourceWorkingName,
            Guid appImageId,
            string sourceKind)
        {
            // A null detailed result and an unsuccessful one both give false; the last argument is
            // passed as null.
            return (await TryRegisterCachedDicomDetailedAsync(
                    cachedDicomFile,
                    sourceWorkingName,
                    appImageId,
                    sourceKind,
                    null))?.Succeeded == true;
        }

        public static async Task<bool> TryReconcileRecordedCloudHdUrlAsync(
            string source,
            string cloudHdImgUrl,
            Guid appImageId)
        {
            // A blank or null source becomes "unspecified", so diagnostic messages always name a
            // source.
            string effectiveSource = string.IsNullOrWhiteSpace(source) ? "unspecified" : source;
            // Quiet mode only turns on persist lap timing; diagnostics are still written in every
            // case.
            bool quiet = string.Equals(effectiveSource, PersistStampSource, StringComparison.Ordinal);
            string urlState = DescribeCloudHdUrlDiagnosticState(cloudHdImgUrl);
            string urlOrigin = DescribeCloudHdUrlDiagnosticOrigin(cloudHdImgUrl);

            // An empty Guid cannot key an index row, so it is logged as a skip and the URL is
            // never parsed.
            if (appImageId == Guid.Empty)
            {
                await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildCloudMappingDiagnosticMessage(
                            effectiveSource,
                            "skip",
                            appImageId,
                            urlState,
                            urlOrigin,
                            "empty-app-image-id"));
                return false;
            }

            // The skip reason comes from the state the parser reports, not from the earlier
            // description.
            if (!TryGetCloudHdImgIdentity(cloudHdImgUrl, out string cloudHdImgId, out string parsedUrlState))
            {
                await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildCloudMappingDiagnosticMessage(
                            effectiveSource,
                            "skip",
                            appImageId,
                            parsedUrlState,
                            urlOrigin,
                            GetCloudHdUrlSkipReason(parsedUrlState)));
                return false;
            }

            // Later messages use the parsed state in place of the first description.
            urlState = parsedUrlState;
            // Both persist laps read this one stopwatch, started just before the index update.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // The index row is keyed by the Guid's default string form.
                bool updated = await LocalDicomIndexStore.Instance
                    .TryUpdateCloudMappingAsync(appImageId.ToString(), cloudHdImgId);
                bool confirmed = updated;
                await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        BuildCloudMappingDiagnosticMessage(
                            effectiveSource,
                            confirmed ? "confirmed" : "no-match",
                            appImageId,
                            urlState,
                            urlOrigin,
                            confirmed
                                ? GetCloudMappingSuccessDetail(urlState)
                                : "no-retained-row-for-app-image-id"));
                if (quiet)
                {
                    StorageMgr.RecordPersistLap(appImageId, "dicomMapMs", stopwatch);
                }

                if (confirmed)
                {
                    // Reports are triggered only once the mapping has been confirmed.
                    await TryTriggerPendingUnifiedCloudCommitmentReportsAsync(appImageId);
                    if (quiet)
                    {
                        StorageMgr.RecordPersistLap(appImageId, "commitReportMs", stopwatch);
                    }
                }
                return confirmed;
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                        "LocalDicomRepository",
                        "Failed to reconcile the retained DICOM cloud-original mapping. "
                        + BuildCloudMappingDiagnosticMessage(
                            effectiveSource,
                            "error",
                            appImageId,
                            urlState,
                            urlOrigin,
                            "exception"),
                        ex);
                return false;
            }
        }
    }
}
