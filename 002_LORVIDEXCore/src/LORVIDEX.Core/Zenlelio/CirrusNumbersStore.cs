using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>What the cloud answered to one send of the numbers lane.</summary>
    public sealed class CirrusNumbersAnswer
    {
        public CirrusNumbersStore.Result Result { get; set; }
        /// <summary>What was said with the answer (a failure's detail); no patient values.</summary>
        public string Detail { get; set; }
    }

    /// <summary>The cloud the numbers lane sends to: a patient's identity for a map, then the map's numbers block.</summary>
    public interface ICirrusNumbersCloud : IDisposable
    {
        Task<CirrusNumbersAnswer> SendIdentityAsync(string mapSop, CirrusPatientIdentity identity, string customerId, CancellationToken ct);
        Task<CirrusNumbersAnswer> SendEntryAsync(CirrusNumbersEntry entry, string customerId, CancellationToken ct);
    }

    /// <summary>
    /// Sends the pachymetry numbers of one map through the cloud, each call within its time limit, and keeps an audit
    /// line of every answer in the connector's state store (the identity only as a keyed hash).
    /// </summary>
    public sealed class CirrusNumbersStore : IDisposable
    {
        public enum Result
        {
            /// <summary>The cloud took it.</summary>
            Sent,
            /// <summary>The cloud already had it.</summary>
            AlreadyThere,
            /// <summary>Not now (the picture or patient is not there yet, or the call failed): try later.</summary>
            TryLater,
            /// <summary>The cloud refused it.</summary>
            Refused
        }

        public const string AuditDocumentName = "cirrus-pachymetry-numbers-audit";

        private readonly ICirrusNumbersCloud mCloud;
        private readonly ICirrusStateStore mStore;
        private readonly string mCustomerId;
        private readonly string mHashParameters;
        private readonly TimeSpan mCallTimeout;

        /// <param name="hashParameters">The key the identity's audit hash is made with (empty: an unkeyed hash).</param>
        /// <param name="callTimeoutSeconds">How long one call may take.</param>
        public CirrusNumbersStore(ICirrusNumbersCloud cloud, ICirrusStateStore store, string customerId, string hashParameters, int callTimeoutSeconds)
        {
            mCloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
            mStore = store;
            mCustomerId = customerId ?? string.Empty;
            mHashParameters = hashParameters ?? string.Empty;
            mCallTimeout = TimeSpan.FromSeconds(Math.Max(1, callTimeoutSeconds));
        }

        /// <summary>What was said with the last answer that was not Sent or AlreadyThere.</summary>
        public string LastFailureDetail { get; private set; }

        public async Task<Result> SendPatientIdentityAsync(string mapSop, CirrusPatientIdentity identity, CancellationToken ct)
        {
            CirrusNumbersAnswer answer = await CallAsync(t => mCloud.SendIdentityAsync(mapSop, identity, mCustomerId, t), ct).ConfigureAwait(false);
            Audit("identity", mapSop, IdentityHash(identity), answer);
            return answer.Result;
        }

        public async Task<Result> SendEntryAsync(CirrusNumbersEntry entry, CancellationToken ct)
        {
            CirrusNumbersAnswer answer = await CallAsync(t => mCloud.SendEntryAsync(entry, mCustomerId, t), ct).ConfigureAwait(false);
            Audit("numbers", entry == null ? null : entry.MapSop, null, answer);
            return answer.Result;
        }

        private async Task<CirrusNumbersAnswer> CallAsync(Func<CancellationToken, Task<CirrusNumbersAnswer>> call, CancellationToken ct)
        {
            CirrusNumbersAnswer answer;
            try
            {
                answer = await CirrusGuard.RunAsync(call, mCallTimeout, "numbers send", ct).ConfigureAwait(false)
                    ?? new CirrusNumbersAnswer { Result = Result.TryLater, Detail = "no answer" };
            }
            catch (CirrusTimeoutException ex)
            {
                answer = new CirrusNumbersAnswer { Result = Result.TryLater, Detail = ex.Message };
            }
            if (answer.Result != Result.Sent && answer.Result != Result.AlreadyThere)
            {
                LastFailureDetail = answer.Detail ?? string.Empty;
            }
            return answer;
        }

        private void Audit(string what, string mapSop, string identityHash, CirrusNumbersAnswer answer)
        {
            if (mStore == null)
            {
                return;
            }
            try
            {
                mStore.Append(AuditDocumentName, string.Join("\t", new[]
                {
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    what,
                    mCustomerId,
                    mapSop ?? string.Empty,
                    identityHash ?? string.Empty,
                    answer.Result.ToString(),
                    (answer.Detail ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')
                }) + "\n");
            }
            catch (Exception)
            {
                // The audit line is a record, not part of the send.
            }
        }

        /// <summary>The identity as a keyed hash of its order key, so the audit line names no patient.</summary>
        private string IdentityHash(CirrusPatientIdentity identity)
        {
            if (identity == null)
            {
                return null;
            }
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(mHashParameters)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(identity.OrderKey ?? string.Empty));
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public void Dispose()
        {
            mCloud.Dispose();
        }
    }
}
