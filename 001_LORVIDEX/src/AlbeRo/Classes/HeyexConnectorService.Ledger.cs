using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using FellowOakDicom;
using Windows.ApplicationModel;
using Windows.Storage;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    // The members of the other-version piece Classes/Heyex/HeyexConnectorService.cs (left out of the build)
    // that this version's pieces call, carried over unchanged.
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// The cap for the history hold: the diagnostics override file's value
        /// while that file is fresh, re-read at most every ten minutes; the
        /// default cap when the file is absent or stale, and the last cached
        /// value when it cannot be read or parsed.
        /// </summary>
        private int RefreshHistoryBacklogCap() {
            const int FallbackCap = 200;
            long utcNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (utcNow - Interlocked.Read(ref mHistoryBacklogCapReadUtcTicks) < TimeSpan.FromMinutes(10).Ticks) {
                return Volatile.Read(ref mHistoryBacklogCapCache);
            }
            Interlocked.Exchange(ref mHistoryBacklogCapReadUtcTicks, utcNow);
            int cap = FallbackCap;
            try {
                string f = Path.Combine(ApplicationData.Current.LocalFolder.Path, App.aAppDataRootPath, "diagnostics", HistoryBacklogCapOverrideFileName);
                if (File.Exists(f) && DateTime.UtcNow - File.GetLastWriteTimeUtc(f) <= HistoryBacklogCapOverrideMaxAge) {
                    int? overridden = HistoryBacklogGate.ParseCapOverride(File.ReadAllText(f));
                    cap = overridden.HasValue ? overridden.Value : Volatile.Read(ref mHistoryBacklogCapCache);
                }
            } catch {
                cap = Volatile.Read(ref mHistoryBacklogCapCache);
            }
            Volatile.Write(ref mHistoryBacklogCapCache, cap);
            return cap;
        }

        private void RecordLedgerDecision(int sid, long size, long lastWrite, string sha256, HeyexLedgerOutcome outcome, string reason, long nowTicks) {
            HeyexLedgerRow previous;
            bool scheduleOnly = mLedger.TryGet(sid, out previous)
                && HeyexOwedPolicy.IsOwed(previous)
                && previous.Outcome == outcome
                && string.Equals(previous.Reason, reason ?? string.Empty, StringComparison.Ordinal);
            mLedger.Record(sid, size, lastWrite, sha256, outcome, reason, nowTicks);
            if (scheduleOnly) {
                mLedgerScheduleDirty = true;
                return;
            }
            mLedgerDirty = true;
        }

        private static string AppBuild {
            get {
                string build = sAppBuild;
                if (build != null) {
                    return build;
                }
                try {
                    PackageVersion version = Package.Current.Id.Version;
                    build = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
                } catch (Exception) {
                    build = string.Empty;
                }
                sAppBuild = build;
                return build;
            }
        }

        public int OwedCount {
            get {
                return Volatile.Read(ref mOwedCount);
            }
        }

        private void RecordSkip(HeyexSeriesIndexEntry entry, string reason, long nowTicks) {
            RecordSkip(entry, reason, nowTicks, new HeyexFileStamp(entry.SdbSizeBytes, entry.SdbLastWriteUtcTicks), null);
        }

        private void RecordSkip(HeyexSeriesIndexEntry entry, string reason, long nowTicks, HeyexFileStamp stamp) {
            RecordSkip(entry, reason, nowTicks, stamp, null);
        }

        private void RecordSkip(HeyexSeriesIndexEntry entry, string reason, long nowTicks, HeyexFileStamp stamp, string sha256) {
            lock (mStateLock) {
                RecordLedgerDecision(entry.Sid, stamp.SizeBytes, stamp.LastWriteUtcTicks, sha256, HeyexLedgerOutcome.Skipped, reason, nowTicks);
            }
            Interlocked.Increment(ref mSkippedCount);
            LogSkipped(entry.Sid, reason);
        }

        private void RecordTwinSkip(HeyexSeriesIndexEntry entry, int twinOfSid, LoadedFolder loaded, bool isBackfill, long nowTicks) {
            lock (mStateLock) {
                mLedger.Record(entry.Sid, loaded.SdbStamp.SizeBytes, loaded.SdbStamp.LastWriteUtcTicks, loaded.SdbSha256, HeyexLedgerOutcome.Skipped, HeyexTwinSeriesPolicy.TwinReason(twinOfSid), nowTicks);
                mLedgerDirty = true;
            }
            Interlocked.Increment(ref mSkippedCount);
            Interlocked.Increment(ref mTwinSkippedCount);
            Interlocked.Increment(ref mTwinSkippedSincePoll);
            Interlocked.Increment(ref mTwinSkippedSinceLine);
            string sid = entry.Sid.ToString(CultureInfo.InvariantCulture);
            string twinOf = twinOfSid.ToString(CultureInfo.InvariantCulture);
            Volatile.Write(ref mLastTwinPair, sid + "->" + twinOf);
            App.LogTelemetry("HeyexSeriesSkipped", null, new Dictionary<string, string> {
                { "sid", sid },
                { "reason", "twin" },
                { "twinOf", twinOf },
                { "pid", entry.Pid.ToString(CultureInfo.InvariantCulture) },
                { "eid", entry.Eid.ToString(CultureInfo.InvariantCulture) },
                { "isBackfill", isBackfill.ToString() }
            }, null);
        }

        private static void LogSkipped(int sid, string reason) {
            App.LogTelemetry("HeyexSeriesSkipped", null, new Dictionary<string, string> {
                { "sid", sid.ToString(CultureInfo.InvariantCulture) },
                { "reason", reason ?? "(none)" }
            }, null);
        }

        private static void LogRootUnavailable(Exception ex) {
            App.LogTelemetry("HeyexRootUnavailable", null, new Dictionary<string, string> {
                { "exceptionType", ex.GetType().Name },
                { "hresult", "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture) }
            }, null);
        }

        private void LogStoreTimeout(HeyexStoreTimeoutException ex, int sid, int attempt) {
            Interlocked.Increment(ref mErrorCount);
            string timeoutSeconds = ex.Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            string sidText = sid.ToString(CultureInfo.InvariantCulture);
            string attemptText = attempt.ToString(CultureInfo.InvariantCulture);
            App.LogTelemetry("HeyexStoreTimeout", null, new Dictionary<string, string> {
                { "what", ex.What },
                { "timeoutSeconds", timeoutSeconds },
                { "sid", sidText },
                { "attempt", attemptText }
            }, null);
            RecordThrottledStageAsync("heyex-store-timeout", "A HEYEX store operation did not answer and was abandoned. what=" + ex.What + " timeoutSeconds=" + timeoutSeconds + " sid=" + sidText + " attempt=" + attemptText);
        }

        private static byte[] SaveDicomToBytes(DicomFile file) {
            using (MemoryStream stream = new MemoryStream()) {
                file.Save(stream);
                return stream.ToArray();
            }
        }

        public static string BuildProbeSentence(HeyexProbeResult probe) {
            if (probe == null) {
                throw new ArgumentNullException(nameof(probe));
            }
            string newest = probe.NewestExamUtc.HasValue
                ? "newest scan " + probe.NewestExamUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "no scans yet";
            double seconds = (probe.ReadMilliseconds + probe.ParseMilliseconds) / 1000d;
            return "Found " + probe.Patients.ToString("N0", CultureInfo.CurrentCulture)
                + " patients and " + probe.Series.ToString("N0", CultureInfo.CurrentCulture)
                + " scans (" + probe.OctSeries.ToString("N0", CultureInfo.CurrentCulture)
                + " OCT) in HEYEX's database; " + newest
                + "; read in " + seconds.ToString("0.0", CultureInfo.CurrentCulture) + " s.";
        }
    }
}
