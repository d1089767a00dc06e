using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using Windows.UI.Xaml;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The numbers lane's way to the cloud through <see cref="CirrusNumbersStore"/>: the cloud client (the patient lookup
    /// and the numbers send this connector already makes), the store it audits into, and who the customer is.
    /// </summary>
    public sealed partial class CirrusConnectorService
    {
        /// <summary>Guards what the numbers lane reads of the last observation.</summary>
        private readonly NumbersAuditState mAudit = new NumbersAuditState();

        /// <summary>Who this PC works for, as the numbers lane names the customer.</summary>
        private readonly CirrusObservation mLastObservation = new CirrusObservation();

        private sealed class NumbersAuditState
        {
            public readonly object ObservationLock = new object();
        }

        private sealed class CirrusObservation
        {
            /// <summary>The signed-in tenant; null before sign-in.</summary>
            public string CustomerId
            {
                get { return App.aTenantId.HasValue ? App.aTenantId.Value.ToString(CultureInfo.InvariantCulture) : null; }
            }
        }

        /// <summary>The state store the numbers ledger lives in, when it is already open; null when it is not.</summary>
        private static class PicturesLedgerHost
        {
            public static ICirrusStateStore OpenExisting(Func<ICirrusStateStore> current)
            {
                return current == null ? null : current();
            }
        }

        /// <summary>Makes the cloud client the numbers lane sends through.</summary>
        private static class Cirrus
        {
            /// <summary>
            /// A client over this connector's cloud calls. <paramref name="settingsSource"/> names where the cloud's address
            /// comes from; the app's settings ("Settings") are the one source this client reads (through the API service).
            /// </summary>
            public static CirrusNumbersCloudClient CreateCloudClient(string settingsSource)
            {
                return new CirrusNumbersCloudClient(Instance);
            }
        }

        /// <summary>
        /// The numbers lane's cloud: the identity send looks the patient up (as the lane's own send does), and the numbers
        /// send is the lane's own (the picture found, a block already there, the block posted).
        /// </summary>
        private sealed class CirrusNumbersCloudClient : ICirrusNumbersCloud
        {
            private readonly CirrusConnectorService mService;
            private readonly Dictionary<string, CirrusPatientIdentity> mIdentities = new Dictionary<string, CirrusPatientIdentity>(StringComparer.Ordinal);

            public CirrusNumbersCloudClient(CirrusConnectorService service)
            {
                mService = service;
            }

            public async Task<CirrusNumbersAnswer> SendIdentityAsync(string mapSop, CirrusPatientIdentity identity, string customerId, CancellationToken ct)
            {
                CirrusPatientImages found = await mService.mCloud.FindPatientImagesAsync(identity, ct).ConfigureAwait(false);
                switch (found.Status)
                {
                    case CirrusPatientImagesStatus.Found:
                        lock (mIdentities)
                        {
                            mIdentities[mapSop ?? string.Empty] = identity;
                        }
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.Sent };
                    case CirrusPatientImagesStatus.NotFound:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.TryLater, Detail = "patient-not-in-unified-yet" };
                    case CirrusPatientImagesStatus.Ambiguous:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.Refused, Detail = "more than one chart has this patient's ID" };
                    default:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.Refused, Detail = "the map carries no patient identity to look up" };
                }
            }

            public async Task<CirrusNumbersAnswer> SendEntryAsync(CirrusNumbersEntry entry, string customerId, CancellationToken ct)
            {
                CirrusPatientIdentity identity;
                lock (mIdentities)
                {
                    mIdentities.TryGetValue(entry.MapSop ?? string.Empty, out identity);
                }
                NumbersAttempt attempt = await mService.ProcessNumbersAsync(entry, identity, ct).ConfigureAwait(false);
                switch (attempt.Kind)
                {
                    case NumbersOutcomeKind.Sent:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.Sent, Detail = attempt.Detail };
                    case NumbersOutcomeKind.AlreadyThere:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.AlreadyThere, Detail = attempt.Detail };
                    case NumbersOutcomeKind.ServerNotReady:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.Refused, Detail = attempt.Detail };
                    default:
                        return new CirrusNumbersAnswer { Result = CirrusNumbersStore.Result.TryLater, Detail = (attempt.Outcome ?? string.Empty) + (string.IsNullOrEmpty(attempt.Detail) ? string.Empty : " " + attempt.Detail) };
                }
            }

            public void Dispose()
            {
                lock (mIdentities)
                {
                    mIdentities.Clear();
                }
            }
        }
    }
}
