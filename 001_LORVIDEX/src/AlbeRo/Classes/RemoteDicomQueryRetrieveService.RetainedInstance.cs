/*
 * Decides whether a retrieved instance can skip acceptance because a presence lookup already finds
 * it in DradeZa. On a match with a non-empty image id, the id is written onto the instance and
 * into the local index, the cloud original is reconciled, the instance is refreshed from the
 * retained index, and its flags mark it as already present. Without such a match the method
 * returns false, after an optional cloud identity check that only logs. Exceptions are logged and
 * also yield false.
 */
using System;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        private static async Task<bool> TryRetainAlreadyPresentInstanceAsync(
            RemoteDicomRetrievedInstance instance,
            string sourceAETitle,
            string acceptanceReason)
        {
            // Normalized before the null check, which is why instance is read with ?. here; a null
            // instance or blank SOP UID returns false without any lookup.
            var sopInstanceUid = NormalizeText(instance?.SopInstanceUid);
            var appImageId = NormalizeText(instance?.AppImageId);
            if (instance == null || string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return false;
            }

            try
            {
                var presenceMatch = await TryFindActivePatientDradeZaPresenceAsync(instance, sourceAETitle, acceptanceReason)
                    .ConfigureAwait(false);
                if (presenceMatch != null &&
                    presenceMatch.AppImageId != Guid.Empty)
                {
                    // Guid.ToString() gives the default hyphenated 36-character form.
                    instance.AppImageId = presenceMatch.AppImageId.ToString();
                    // The local content hash is preferred; the incoming hash is used only when the
                    // local one is null.
                    await TryPersistRetainedAppImageIdAsync(
                            sopInstanceUid,
                            instance.LocalContentSha256 ?? instance.IncomingContentSha256,
                            instance.AppImageId)
                        .ConfigureAwait(false);
                    var cloudMappingUpdated = await LocalDicomRepositoryService.Instance
                        .TryReconcileCloudOriginalAsync(
                            "RemoteDicomScu.already-present-in-dradeza",
                            presenceMatch.AppImageId,
                            presenceMatch.CloudHdImgUrl)
                        .ConfigureAwait(false);
                    // Comes after the index update so the index already holds the new id when the
                    // instance is refreshed from it.
                    await RefreshRetrievedInstanceFromRetainedIndexAsync(instance)
                        .ConfigureAwait(false);
                    // No acceptance was performed, so AcceptanceAttempted and AcceptedIntoDradeZa
                    // stay false and the skip shows only through AlreadyPresentInDradeZa.
                    instance.AcceptanceAttempted = false;
                    instance.AcceptedIntoDradeZa = false;
                    instance.AlreadyPresentInDradeZa = true;
                    instance.AcceptanceDetail = "already-present-in-dradeza";
                    await App.AppendSupportDiagnosticAsync(
                        "RemoteDicomScu",
                        $"stage=accept-skip sourceAeTitle={NormalizeText(sourceAETitle) ?? "(none)"} sopInstanceUid={sopInstanceUid} appImageId={presenceMatch.AppImageId} reason={NormalizeText(acceptanceReason) ?? "(none)"} detail=already-present-in-dradeza source={NormalizeText(presenceMatch.MatchSource) ?? "(unknown)"} hdUrlState={LocalDicomRepositoryService.DescribeCloudHdUrlDiagnosticState(presenceMatch.CloudHdImgUrl)} cloudMappingUpdated={cloudMappingUpdated}");
                    return true;
                }

                // Reached only without a usable presence match. If the cloud identity for the
                // instance's own id has the same SOP UID (case-insensitive), the id is known but
                // absent from the active list; this is only logged, and the result stays false.
                if (!string.IsNullOrWhiteSpace(appImageId) &&
                    Guid.TryParse(appImageId, out var parsedAppImageId))
                {
                    var cloudIdentity = await ApiService.Instance
                        .GetDicomIdentityAsync(parsedAppImageId)
                        .ConfigureAwait(false);
                    if (string.Equals(
                            NormalizeText(cloudIdentity?.Item2),
                            sopInstanceUid,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        await App.AppendSupportDiagnosticAsync(
                            "RemoteDicomScu",
                            $"stage=accept-presence-check sourceAeTitle={NormalizeText(sourceAETitle) ?? "(none)"} sopInstanceUid={sopInstanceUid} appImageId={appImageId} reason={NormalizeText(acceptanceReason) ?? "(none)"} detail=indexed-app-id-has-same-sop-but-not-in-active-image-list-treating-as-stale");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the lookup, reconcile, refresh or cloud identity call; if
                // one occurs after AppImageId was assigned, the instance keeps that id while its
                // presence flags are not set.
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    $"stage=accept-presence-check-error sourceAeTitle={NormalizeText(sourceAETitle) ?? "(none)"} sopInstanceUid={sopInstanceUid} appImageId={appImageId} reason={NormalizeText(acceptanceReason) ?? "(none)"} detail=presence-check-exception",
                    ex);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Failures of the index update are logged here and not rethrown, so the presence path in
        /// the caller continues and still returns true.
        /// </summary>
        private static async Task TryPersistRetainedAppImageIdAsync(
            string sopInstanceUid,
            string contentSha256,
            string appImageId)
        {
            try
            {
                await LocalDicomIndexStore.Instance
                    .TryUpdateAppImageIdAsync(sopInstanceUid, contentSha256, appImageId)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.AppendSupportDiagnosticAsync(
                    "RemoteDicomScu",
                    $"stage=accept-presence-check sopInstanceUid={NormalizeText(sopInstanceUid) ?? "(none)"} appImageId={NormalizeText(appImageId) ?? "(none)"} detail=app-image-id-persist-exception",
                    ex);
            }
        }
    }
}
