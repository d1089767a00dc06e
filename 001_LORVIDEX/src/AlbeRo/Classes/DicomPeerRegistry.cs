using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LORVIDEX.Core.Identity;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Read model over the peer registry - the Settings "Remote AEs" rows routed through
    /// <see cref="QueryRetrievePeerGate"/>, <see cref="QueryRetrievePeerRegistryJson"/> and
    /// <see cref="QueryRetrievePeerGateModes"/>.
    ///
    /// Reads the <c>DicomRemoteAeRegistry.json</c> file directly when it exists, re-parsing it only
    /// when its last-write time changes; otherwise falls back to the persisted setting value.
    /// The gate mode is read from the persisted settings and cached briefly.
    /// </summary>
    internal static class DicomPeerRegistry
    {
        /// <summary>
        /// Persisted key the Remote AE map is stored under.
        /// </summary>
        private const string RemoteAeRegistryToken = "DicomRemoteAeRegistry";

        /// <summary>
        /// Local folder that holds the registry file.
        /// </summary>
        private const string DicomSettingsFolderName = "dicom-settings";

        /// <summary>
        /// Cache window, in seconds of <see cref="Stopwatch"/> time, for both the parsed registry
        /// and the gate mode.
        /// </summary>
        private const int CacheSeconds = 5;

        private static readonly object sLock = new object();
        private static List<QueryRetrievePeer> sCachedPeers;
        private static bool sCachedFromFile;
        private static DateTime sCachedLastWriteUtc;
        private static long sCachedPeersAt;
        private static string sCachedMode;
        private static long sCachedModeAt;
        private static string sLastLoggedMode;

        /// <summary>
        /// Evaluates one Query-Retrieve request from <paramref name="remoteHost"/> against the
        /// persisted registry. An unreadable registry is passed on as null, and a mode that cannot
        /// be read counts as open.
        /// </summary>
        public static QueryRetrievePeerDecision EvaluateQueryRetrievePeer(
            string callingAe, string remoteHost, out bool gateModeChanged)
        {
            string mode = GetGateMode(out gateModeChanged);
            return QueryRetrievePeerGate.Evaluate(
                callingAe, TryReadRegisteredPeers(), mode, remoteHost);
        }

        /// <summary>The persisted gate mode, cached for <see cref="CacheSeconds"/>.</summary>
        public static string GetGateMode(out bool gateModeChanged)
        {
            gateModeChanged = false;
            long now = Stopwatch.GetTimestamp();
            lock (sLock)
            {
                if (sCachedMode != null && unchecked(now - sCachedModeAt) < Stopwatch.Frequency * CacheSeconds)
                    return sCachedMode;
            }
            string mode;
            try
            {
                mode = QueryRetrievePeerGateModes.Parse(
                    ConfigService.GetPersistedDicomSettingValue("dicomQueryRetrievePeerGate", true));
            }
            catch
            {
                mode = "open";
            }
            lock (sLock)
            {
                sCachedMode = mode;
                sCachedModeAt = now;
                if (!string.Equals(sLastLoggedMode, mode, StringComparison.Ordinal))
                {
                    sLastLoggedMode = mode;
                    gateModeChanged = true;
                }
            }
            return mode;
        }

        private static List<QueryRetrievePeer> TryReadRegisteredPeers()
        {
            try
            {
                string path = Path.Combine(
                    ApplicationData.Current.LocalFolder.Path,
                    DicomSettingsFolderName,
                    "DicomRemoteAeRegistry.json");
                bool fileExists = File.Exists(path);
                DateTime lastWriteUtc = fileExists ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                long now = Stopwatch.GetTimestamp();
                lock (sLock)
                {
                    if (sCachedPeers != null
                        && sCachedFromFile == fileExists
                        && sCachedLastWriteUtc == lastWriteUtc
                        && unchecked(now - sCachedPeersAt) < Stopwatch.Frequency * CacheSeconds)
                    {
                        return sCachedPeers;
                    }
                }
                var parsed = fileExists
                    ? QueryRetrievePeerRegistryJson.ParseFileText(File.ReadAllText(path))
                    : QueryRetrievePeerRegistryJson.Parse(
                        ConfigService.GetPersistedDicomSettingValue(RemoteAeRegistryToken, true));
                if (parsed != null)
                {
                    lock (sLock)
                    {
                        sCachedPeers = parsed;
                        sCachedFromFile = fileExists;
                        sCachedLastWriteUtc = lastWriteUtc;
                        sCachedPeersAt = now;
                    }
                }
                return parsed;
            }
            catch
            {
                return null;
            }
        }
    }
}
