/*
 * Resolves the configured store root into a layout or a categorised failure, and walks relative
 * pool folders below that root. ResolveRootAsync first accepts a full store, meaning data\hr.mdb
 * plus a patients folder. Otherwise it lets TryImagePoolLayoutAsync fill the same RootResolution,
 * and failing that it records a wrong-folder failure. Every store lookup goes through GuardAsync
 * with the store lookup timeout and the caller's token. The sweep wrapper records any sweep fault
 * other than cancellation as a throttled stage and returns a placeholder outcome, so the refresh
 * carries on.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage; 
using Windows.Storage.Pickers;
using Windows.Storage.AccessCache;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using CSJ2K;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Walks a backslash-separated relative path below the granted root, one
        /// guarded lookup per segment. Empty segments are skipped; a segment that
        /// is missing or is not a folder yields null.
        /// </summary>
        private static async Task<StorageFolder> ResolvePoolFolderAsync(HeyexRootLayout layout, string relativeFolder, CancellationToken ct)
        {
            var current = layout.Granted;
            // Splitting with None keeps the empty pieces from leading, trailing or doubled
            // backslashes; for example "\a\\b" gives "", "a", "", "b", so only "a" and then "b"
            // are looked up. An empty path returns the granted root itself.
            foreach (var segment in relativeFolder.Split('\\', StringSplitOptions.None))
            {
                if (segment.Length == 0) continue;
                // The "as StorageFolder" cast turns a file of the same name into null, so it is
                // treated like a missing segment.
                current = await GuardAsync(current.TryGetItemAsync(segment), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool folder " + segment) as StorageFolder;
                if (current == null) return null;
            }
            return current;
        }

        /// <summary>
        /// Resolves the configured store root into a layout, or into a failure
        /// with its health state, stage, user sentence and diagnostic detail.
        /// </summary>
        private static async Task<RootResolution> ResolveRootAsync(CancellationToken ct)
        {
            // The failure branches each set HealthState, Stage, FailureSentence and Detail, and
            // the exception branches also set Error; on success only Layout is set.
            var resolution = new RootResolution();
            StorageFolder granted;
            try
            {
                // Failures in obtaining the grant are reported without the "phase=layout" prefix,
                // which sets them apart from failures in the later lookups.
                granted = await ConfigService.GetHeyexRootFolder();
            }
            catch (Exception ex)
            {
                resolution.Error = ex;
                var denied = IsAccessDenied(ex);
                resolution.HealthState = denied ? "access denied" : "store root missing";
                resolution.Stage = denied ? "heyex-access-denied" : "heyex-store-root-missing";
                resolution.FailureSentence = denied ? AccessDeniedSentence : RootMissingSentence;
                // The HResult is written as eight uppercase hex digits using invariant culture;
                // for example -1 becomes "0xFFFFFFFF".
                resolution.Detail = "exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
                return resolution;
            }
            // A grant whose path is blank counts as not configured, the same as having no grant at
            // all.
            if (granted == null || string.IsNullOrWhiteSpace(granted.Path))
            {
                resolution.HealthState = "not configured";
                resolution.Stage = "heyex-not-configured";
                resolution.FailureSentence = NotConfiguredSentence;
                resolution.Detail = "reason=no-root-grant";
                return resolution;
            }
            try
            {
                var data = await GuardAsync(granted.TryGetItemAsync("data"), HeyexSettlePolicy.StoreLookupTimeout, ct, "root: data folder") as StorageFolder;
                StorageFile database = null;
                if (data != null)
                    database = await GuardAsync(data.TryGetItemAsync("hr.mdb"), HeyexSettlePolicy.StoreLookupTimeout, ct, "root: hr.mdb") as StorageFile;
                // The patients folder is looked up whether or not the database was found, so the
                // wrong-folder detail can report both flags.
                var patients = await GuardAsync(granted.TryGetItemAsync("patients"), HeyexSettlePolicy.StoreLookupTimeout, ct, "root: patients folder") as StorageFolder;
                if (database != null && patients != null)
                {
                    resolution.Layout = new HeyexRootLayout { Granted = granted, Patients = patients, Database = database, Kind = HeyexStoreKind.Heyex };
                    return resolution;
                }
                // A grant of the patients folder itself is never treated as an image pool.
                var grantedIsPatients = string.Equals(granted.Name, "patients", StringComparison.OrdinalIgnoreCase);
                // On success TryImagePoolLayoutAsync has already filled the resolution. On false,
                // control falls through to the wrong-folder failure.
                if (!grantedIsPatients && await TryImagePoolLayoutAsync(granted, ct, resolution))
                    return resolution;
                resolution.HealthState = "wrong folder";
                resolution.Stage = "heyex-wrong-folder";
                resolution.FailureSentence = grantedIsPatients ? PatientsFolderSentence : WrongFolderSentence;
                resolution.Detail = "hasDatabase=" + (database != null) + " hasPatients=" + (patients != null) + " grantedName=" + SafeDiagnosticText(granted.Name, 80);
                return resolution;
            }
            catch (OperationCanceledException) { throw; }
            catch (HeyexStoreTimeoutException ex)
            {
                resolution.Error = ex;
                resolution.HealthState = ShareNotAnsweringState;
                resolution.Stage = "heyex-store-timeout";
                resolution.FailureSentence = ShareNotAnsweringSentence;
                // Timeout seconds use invariant culture, for example "7.5", so the detail text
                // does not depend on the machine's locale.
                resolution.Detail = "what=" + ex.What + " timeoutSeconds=" + ex.Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                return resolution;
            }
            catch (Exception ex)
            {
                // The earlier clauses already rethrow cancellation and handle store timeouts, so
                // only other lookup failures land here.
                resolution.Error = ex;
                var denied = IsAccessDenied(ex);
                resolution.HealthState = denied ? "access denied" : "store root missing";
                resolution.Stage = denied ? "heyex-access-denied" : "heyex-store-root-missing";
                resolution.FailureSentence = denied ? AccessDeniedSentence : RootMissingSentence;
                resolution.Detail = "phase=layout exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
                return resolution;
            }
        }

        private async Task<PoolDirectSweepOutcome> RunPoolDirectSweepAsync(HeyexRootLayout layout, string activeName, long nowUtcTicks, CancellationToken ct)
        {
            try
            {
                // The argument order selects the other overload, which takes the ticks first;
                // passing the layout first would call this wrapper again.
                return await RunPoolDirectSweepAsync(nowUtcTicks, layout, activeName, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                await RecordThrottledStageAsync("heyex-pool-direct-stat-faulted",
                    "The direct folder date sweep faulted; this refresh goes on without it. exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) + " detail=" + SafeDiagnosticText(ex.Message, 160));
                // Ms of -1 together with Source "faulted" signals that the sweep produced no
                // timing for this refresh.
                return new PoolDirectSweepOutcome { Source = "faulted", Ms = -1 };
            }
        }
    }
}
