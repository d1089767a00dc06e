/*
 * Connects a DevicePatientIssuerStore to configuration-file delegates, thread-pool scheduling and
 * support diagnostics, and exposes it through static calls. Received datasets and typed edits both
 * feed the store with the current UTC time. Any change the store hands back goes through Report
 * into the diagnostics log and telemetry.
 */
using System;
using LORVIDEX.Core.Dicom;
using LORVIDEX.Core.Identity;
using LORVIDEX.Dicom.Worklist;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The Windows composition of the device patient-issuer store. The store owns registry I/O and
    /// transition logic; this class wires it to the app's settings and diagnostics.
    /// </summary>
    internal static class DevicePatientIssuers
    {
        /// <summary>
        /// Built once for the type, so every static member shares this single store and its state;
        /// work the store schedules runs through Task.Run.
        /// </summary>
        private static readonly DevicePatientIssuerStore Store = new DevicePatientIssuerStore(
            ConfigService.LoadDevicePatientIssuersJson,
            ConfigService.DevicePatientIssuersFileExists,
            ConfigService.SaveDevicePatientIssuersJson,
            work => System.Threading.Tasks.Task.Run(work),
            (message, ex) => App.AppendSupportDiagnosticAsync("DicomIssuer", message, ex));

        public static void ObserveReceived(string callingAe, string remoteHost, FellowOakDicom.DicomDataset dataset)
        {
            // A dataset without a readable issuer is ignored and the store is never consulted.
            if (!DevicePatientIssuerReader.TryRead(dataset, out string issuer, out string operatorId))
                return;
            // Report ignores a null change, so a null from Observe produces no log or telemetry.
            Report(Store.Observe(callingAe, remoteHost, issuer, operatorId, DateTimeOffset.UtcNow));
        }

        public static string IssuerFor(string callingAe, string remoteHost)
            => Store.IssuerFor(callingAe, remoteHost);

        /// <summary>The stored registry JSON could not be read; an empty registry here is wrong, not empty data.</summary>
        public static bool StoreUnreadable => Store.LoadFailed;

        public static DevicePatientIssuer FindForRow(string aeTitle, string host)
            => Store.FindForRow(aeTitle, host);

        public static bool SetTyped(string aeTitle, string host, string issuer)
        {
            try
            {
                // An ArgumentException from the store becomes a false return here; any other
                // exception still reaches the caller.
                Report(Store.SetTyped(aeTitle, host, issuer, DateTimeOffset.UtcNow));
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static void Report(DevicePatientIssuerChange change)
        {
            // Null fields are written as "(none)" or "(cleared)" so each log line keeps the same
            // key layout.
            if (change == null) return;
            // Logging or telemetry failures are swallowed so that reporting a change can never
            // fail the caller.
            try
            {
                App.AppendSupportDiagnosticAsync("DicomIssuer",
                    $"stage={change.Stage} ae={change.AeTitle ?? "(none)"} host={change.Host ?? "(none)"} issuer={change.Issuer ?? "(cleared)"} previous={change.Previous ?? "(none)"}", null);
                App.LogTelemetry("DicomDeviceIssuerChanged", null, new System.Collections.Generic.Dictionary<string, string>
                {
                    ["stage"] = change.Stage,
                    ["requestorAe"] = change.AeTitle ?? "(none)",
                    ["remoteHost"] = change.Host ?? "(none)",
                    ["issuerOfPatientId"] = change.Issuer ?? "(cleared)",
                    ["previousIssuer"] = change.Previous ?? "(none)"
                }, null);
            }
            catch (Exception) { }
        }
    }
}
