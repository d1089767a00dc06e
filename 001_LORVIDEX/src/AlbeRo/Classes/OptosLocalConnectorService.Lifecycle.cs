using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;
using Windows.Storage;

namespace AlbeRo.Classes
{
    // The run state, health, failure, retry-clock, setting and transfer members of the Optos local connector
    // the other pieces share (the older LORVIDEX.WindowsApp piece that held them is left out of the build).
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>Files waiting on a retry clock (a read or copy that failed and is tried again).</summary>
        public int RetryWaitingCount
        {
            get
            {
                lock (mFileRetryClocks)
                    return mFileRetryClocks.Keys.Count(key => !key.StartsWith("|", StringComparison.Ordinal));
            }
        }

        public int OwedCount => RetryWaitingCount;

        public int MissingOnDiskCount => Volatile.Read(ref mMissingRowCount);

        private bool IsWaitingForRetry(string fileName, long sizeBytes, long lastWriteUtcTicks, long nowUtcTicks)
        {
            lock (mFileRetryClocks)
            {
                FileRetryClock clock;
                if (!mFileRetryClocks.TryGetValue(fileName, out clock))
                    return false;
                if (clock.SizeBytes != sizeBytes || clock.LastWriteUtcTicks != lastWriteUtcTicks)
                {
                    mFileRetryClocks.Remove(fileName);
                    return false;
                }
                return nowUtcTicks < clock.NextAttemptUtcTicks;
            }
        }

        private void ClearRetryClock(string fileName)
        {
            lock (mFileRetryClocks)
                mFileRetryClocks.Remove(fileName);
            NoteOwedSaved(fileName);
        }

        private void NoteOwed(string fileName, string reason)
        {
            if (string.IsNullOrEmpty(fileName))
                return;
            lock (mOwedTrack)
            {
                if (mOwedTrack.ContainsKey(fileName))
                    return;
                mOwedTrack[fileName] = new OwedItem
                {
                    Key = fileName,
                    Reason = reason,
                    Attempts = 1,
                    OwedSinceUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                };
            }
            if (mOwedEventLimiter.TryTake(DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                ConnectorOwedTelemetry.Owed("optos-local", "live", fileName, reason, null, OwedCount);
        }

        private void NoteOwedSaved(string fileName)
        {
            OwedItem owed;
            lock (mOwedTrack)
            {
                if (fileName == null || !mOwedTrack.TryGetValue(fileName, out owed))
                    return;
                mOwedTrack.Remove(fileName);
            }
            if (mOwedEventLimiter.TryTake(DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                ConnectorOwedTelemetry.Saved("optos-local", "live", fileName, owed.Reason, owed.OwedSinceUtcTicks, owed.Attempts, "retry", OwedCount);
        }

        /// <summary>The store folder could not be listed or opened: the connector's last failure, then the health.</summary>
        private async Task SetPathFailureAsync(int generation, Exception ex)
        {
            if (!IsRunActive(generation))
                return;
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            lock (mFileRetryClocks)
                mFileRetryClocks[OptosLocalFileRetryPolicy.LastFailureKey] = new FileRetryClock
                {
                    Reason = "path|" + ex.GetType().Name,
                    AtUtcTicks = now,
                    NextAttemptUtcTicks = now,
                };
            await SetUnreadableAsync(generation, mCurrentStorePath, ex).ConfigureAwait(false);
        }

        private void ClearPathFailure()
        {
            lock (mFileRetryClocks)
                mFileRetryClocks.Remove(OptosLocalFileRetryPolicy.LastFailureKey);
        }

        private async Task SetFileFailureAsync(int generation, string phase, Exception ex)
        {
            ClearPathFailure();
            await SetFailureAsync(generation, OptosLocalHealthStates.Erroring, phase, phase + "|" + ex.GetType().Name).ConfigureAwait(false);
        }

        private async Task SetFileFailureAsync(int generation, string phase, string fileName, Exception ex)
        {
            ClearPathFailure();
            await SetFailureAsync(generation, OptosLocalHealthStates.Erroring, phase + ":" + fileName, phase + "|" + ex.GetType().Name).ConfigureAwait(false);
        }

        /// <summary>The database could not be read (<paramref name="markUnavailable"/>) or named no usable store.</summary>
        private async Task SetDatabaseFailureAsync(int generation, bool markUnavailable, string reason, string exceptionType = null, int hResult = 0)
        {
            ClearPathFailure();
            if (markUnavailable)
            {
                lock (mStateLock)
                    mNextDatabaseRefreshAttemptUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + TimeSpan.FromMinutes(1).Ticks;
            }
            await SetFailureAsync(
                generation,
                markUnavailable ? OptosLocalHealthStates.Unreadable : OptosLocalHealthStates.WatchingFileMissing,
                reason,
                reason + "|" + (exceptionType ?? "none") + "|0x" + hResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
        }

        private static async Task RecordStageAsync(string stage, string detail)
        {
            await CaptureMgr.AppendCapturePipelineDiagnosticAsync(stage, detail);
        }

        private void StopCore(string state)
        {
            lock (mTimerLock)
            {
                mRunGeneration++;
                if (mTimer != null)
                {
                    mTimer.Cancel();
                    mTimer = null;
                }
            }
            SetHealthState(state);
        }

        private bool IsRunActive(int generation)
        {
            lock (mTimerLock)
                return mTimer != null && generation == mRunGeneration;
        }

        /// <summary>Whether the pass may go on; a long pass reports that it is alive meanwhile.</summary>
        private bool StillRunning(int generation)
        {
            if (!IsRunActive(generation))
                return false;
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            Volatile.Write(ref mLastProgressUtcTicks, now);
            long pollTicks = LastPollUtc.UtcDateTime.Ticks;
            if (now - pollTicks >= App.aOptosLocalMidPassHeartbeatInterval.Ticks
                && now - Volatile.Read(ref mLastMidPassHeartbeatUtcTicks) >= App.aOptosLocalMidPassHeartbeatInterval.Ticks)
            {
                Volatile.Write(ref mLastMidPassHeartbeatUtcTicks, now);
                PollTelemetryWindow window;
                lock (mTimerLock)
                    window = mPollTelemetryWindow;
                ReportPollTelemetry((now - pollTicks) / TimeSpan.TicksPerMillisecond, false, generation, window, true);
            }
            return true;
        }

        private void ResetDatabaseState()
        {
            mDatabaseAdapter = null;
            mDatabaseDiagnostics = null;
            mDatabaseCandidateDiagnostics = new List<OptosLocalDatabaseCandidateDiagnostic>().AsReadOnly();
            mDatabaseSelectionDetail = null;
            mDatabaseCandidateFingerprint = null;
            mDatabaseCandidateStamps = null;
            mDatabasePickProvisional = false;
            mCurrentDatabaseAttemptFingerprintSha256 = null;
            mSelectedDatabaseFileName = null;
            mSelectedDatabaseSizeBytes = 0;
            mSelectedDatabaseLastWriteUtcTicks = 0;
            mLastDatabaseRefreshUtcTicks = 0;
            mNextDatabaseRefreshAttemptUtcTicks = 0;
            mDbRefreshPolicy = new OptosLocalDbRefreshPolicy();
        }

        private static bool IsFailureHealthState(string state)
        {
            return OptosLocalHealthStates.IsFailure(state);
        }

        private void SetHealthState(string state)
        {
            string previous;
            string stage;
            lock (mStateLock)
            {
                previous = mCurrentHealthState;
                stage = mLastFailureStage;
                mCurrentHealthState = state;
                if (!IsFailureHealthState(state))
                    mLastFailureStage = null;
            }
            if (string.Equals(state, OptosLocalHealthStates.Watching, StringComparison.Ordinal) && IsFailureHealthState(previous))
            {
                string detail = "recoveredFrom=" + previous + " stage=" + (stage ?? "(none)");
                ConnectorHealthTelemetry.Report("optos-local", state, "optos-local-recovered", detail);
                _ = RecordStageAsync("optos-local-recovered", detail);
            }
        }

        private void SetLastPollUtc(DateTimeOffset value)
        {
            lock (mStateLock)
                mLastPollUtc = value;
        }

        private void SetDatabaseSnapshot(VantageDatabaseDiagnostics diagnostics, string detail, IEnumerable<VantageStoreCandidateEvaluation> evaluations)
        {
            ReadOnlyCollection<OptosLocalDatabaseCandidateDiagnostic> candidates = (evaluations ?? Enumerable.Empty<VantageStoreCandidateEvaluation>())
                .Select((evaluation, index) => new OptosLocalDatabaseCandidateDiagnostic(index + 1, evaluation.Qualifies, SafeDiagnosticText(evaluation.Reason, 300), evaluation.Diagnostics))
                .ToList().AsReadOnly();
            lock (mStateLock)
            {
                mDatabaseDiagnostics = diagnostics;
                mDatabaseCandidateDiagnostics = candidates;
                mDatabaseSelectionDetail = detail;
            }
        }

        private async Task RecordDatabaseSnapshotAsync(VantageDatabaseDiagnostics diagnostics)
        {
            await RecordStageAsync("optos-local-database-snapshot", BuildDatabaseDiagnosticSummary(diagnostics)).ConfigureAwait(false);
        }

        private static string BuildDatabaseDiagnosticSummary(VantageDatabaseDiagnostics diagnostics)
        {
            if (diagnostics == null)
                return "(no diagnostics)";
            string productVersions = diagnostics.ProductVersions.Count == 0 ? "unavailable" : SafeDiagnosticText(string.Join(",", diagnostics.ProductVersions), 300);
            return "jet=" + SafeDiagnosticText(diagnostics.JetVersionLabel, 80)
                + " databaseVersion=" + SafeDiagnosticText(diagnostics.DatabaseVersion, 128)
                + " productVersions=" + productVersions
                + " schemaFingerprint=" + SafeDiagnosticText(diagnostics.SchemaFingerprint, 128)
                + " capabilities=" + SafeDiagnosticText(diagnostics.CapabilitySummary, 400)
                + " rows=" + diagnostics.PatientRowCount.ToString(CultureInfo.InvariantCulture) + "/" + diagnostics.SessionRowCount.ToString(CultureInfo.InvariantCulture) + "/" + diagnostics.ImageRowCount.ToString(CultureInfo.InvariantCulture)
                + " coherent=" + diagnostics.CoherentImageChainCount.ToString(CultureInfo.InvariantCulture)
                + " errors=" + diagnostics.Errors.Count.ToString(CultureInfo.InvariantCulture)
                + " warnings=" + diagnostics.Warnings.Count.ToString(CultureInfo.InvariantCulture)
                + " headerRowCountDrift=" + SafeDiagnosticText(diagnostics.HeaderRowCountDrift, 300)
                + " clinicTimeZone=" + SafeDiagnosticText(TimeZoneInfo.Local.Id, 128)
                + " utcOffset=" + DateTimeOffset.Now.Offset;
        }

        private static long CheckedSize(ulong size)
        {
            if (size > long.MaxValue)
                throw new IOException("File size exceeds the supported range.");
            return (long)size;
        }

        private static string BuildCandidateFingerprint(IEnumerable<DatabaseFileStamp> files)
        {
            return string.Join("|", files.Select(file => file.File.Name + ":" + file.SizeBytes.ToString(CultureInfo.InvariantCulture) + ":" + file.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)));
        }

        private static string SafeDiagnosticText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(none)";
            string summary = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return summary.Length > maximumLength ? summary.Substring(0, maximumLength) + "..." : summary;
        }

        private static string ReadSetting(string key)
        {
            object value;
            return ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out value) ? value as string : null;
        }

        private static long ReadWatchBeganFor(string storePath)
        {
            if (string.IsNullOrWhiteSpace(storePath) || !string.Equals(ReadSetting(WatchBeganStoreSetting), storePath, StringComparison.OrdinalIgnoreCase))
                return 0;
            return ReadSettingTicks(WatchBeganSetting);
        }

        private static void WriteWatchBegan(string storePath, long utcTicks)
        {
            if (string.IsNullOrWhiteSpace(storePath) || utcTicks <= 0)
                return;
            WriteSetting(WatchBeganStoreSetting, storePath);
            WriteSetting(WatchBeganSetting, utcTicks.ToString(CultureInfo.InvariantCulture));
        }

        private static long ReadSettingTicks(string key)
        {
            long value;
            return long.TryParse(ReadSetting(key) ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0 ? value : 0;
        }

        private static void WriteSetting(string key, string value)
        {
            if (value == null)
            {
                ApplicationData.Current.LocalSettings.Values.Remove(key);
                return;
            }
            ApplicationData.Current.LocalSettings.Values[key] = value;
        }

        private static string WindowWord()
        {
            string raw = (App.aOptosLocalBackfillWindow ?? string.Empty).Trim().ToLowerInvariant();
            return raw == "off" || raw == "7d" || raw == "30d" || raw == "all" ? raw : "today";
        }

        private string TransferScope()
        {
            return WindowWord() + "|" + StorePathHash() + "|" + (mSelectedDatabaseFileName ?? string.Empty);
        }

        private bool TransferScopeWindowUnchanged()
        {
            string planned;
            lock (mBackfillStatusLock)
                planned = mBackfillPlanWindow;
            return planned == null || string.Equals(planned, WindowWord(), StringComparison.Ordinal);
        }

        private bool AnyMissingMarkNotYetReprobed(long nowUtcTicks)
        {
            foreach (KeyValuePair<string, MissingRowMark> mark in mMissingRows)
                if (nowUtcTicks - mark.Value.FirstMissingUtcTicks < OptosLocalMissingRowPolicy.RecheckInterval.Ticks)
                    return true;
            return false;
        }

        /// <summary>Starts the history transfer's epoch for a new scope, and completes it once the backfill settled.</summary>
        private void TrackTransfer(OptosLocalReconcileStatus status)
        {
            try
            {
                if (string.Equals(WindowWord(), "off", StringComparison.Ordinal))
                    return;
                string scope = TransferScope();
                long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                long started = ReadSettingTicks(TransferStartedSetting);
                long completed = ReadSettingTicks(TransferCompletedSetting);
                if (!string.Equals(ReadSetting(TransferScopeSetting), scope, StringComparison.Ordinal) || started == 0)
                {
                    long firstLedgerIngest = EarliestLedgerIngestUtcTicks();
                    bool adopted = started == 0 && firstLedgerIngest > 0;
                    started = adopted ? firstLedgerIngest : now;
                    int cameBeforeStart = adopted || status == null ? 0 : status.Came;
                    WriteSetting(TransferScopeSetting, scope);
                    WriteSetting(TransferStartedSetting, started.ToString(CultureInfo.InvariantCulture));
                    WriteSetting(TransferCompletedSetting, null);
                    WriteSetting(TransferCameAtStartSetting, cameBeforeStart.ToString(CultureInfo.InvariantCulture));
                    WriteSetting(TransferAdoptedSetting, adopted ? "midway" : null);
                    EmitTransfer("started", status, started, 0, now);
                    return;
                }
                if (completed != 0 && status != null && HistoryTransferHost.ShelfRefreshDue("OptosLocal", now))
                    HistoryTransferHost.Shelve(BuildTransferRecord("complete", status, started, completed, now));
                if (completed == 0 && status != null && status.InWindowTotal > 0 && status.PendingCount <= 0 && RetryWaitingCount == 0 && !AnyMissingMarkNotYetReprobed(now))
                {
                    WriteSetting(TransferCompletedSetting, now.ToString(CultureInfo.InvariantCulture));
                    EmitTransfer("complete", status, started, now, now);
                }
            }
            catch (Exception error)
            {
                _ = RecordStageAsync("optos-local-transfer-record-failed", error.GetType().Name);
            }
        }

        private long EarliestLedgerIngestUtcTicks()
        {
            lock (mLedgerLock)
            {
                if (mLedger == null || mLedger.Count == 0)
                    return 0;
                long earliest = long.MaxValue;
                foreach (OptosLocalSeenLedgerRow row in mLedger.Rows)
                    if (row.IngestedUtcTicks > 0 && row.IngestedUtcTicks < earliest)
                        earliest = row.IngestedUtcTicks;
                return earliest == long.MaxValue ? 0 : earliest;
            }
        }

        private void EmitTransferSnapshotIfRunning()
        {
            try
            {
                long started = ReadSettingTicks(TransferStartedSetting);
                if (started == 0 || ReadSettingTicks(TransferCompletedSetting) != 0)
                    return;
                OptosLocalReconcileStatus status;
                lock (mBackfillStatusLock)
                    status = mBackfillStatus;
                if (status != null)
                    EmitTransfer("snapshot", status, started, 0, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
            catch (Exception error)
            {
                _ = RecordStageAsync("optos-local-transfer-record-failed", error.GetType().Name);
            }
        }

        private void EmitTransfer(string state, OptosLocalReconcileStatus status, long startedUtcTicks, long endedUtcTicks, long nowUtcTicks)
        {
            HistoryTransferRecord record = BuildTransferRecord(state, status, startedUtcTicks, endedUtcTicks, nowUtcTicks);
            HistoryTransferHost.Shelve(record);
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            if (record.IsSentOnce)
                App.SendTelemetrySoon();
            _ = RecordStageAsync("optos-local-transfer", record.ToStageDetail());
        }

        private HistoryTransferRecord BuildTransferRecord(string state, OptosLocalReconcileStatus status, long startedUtcTicks, long endedUtcTicks, long nowUtcTicks)
        {
            int sourceRows;
            int notListable;
            OptosLocalTransferSizes sizes;
            lock (mBackfillStatusLock)
            {
                sourceRows = mBackfillSourceRows;
                notListable = mBackfillNotListable;
                sizes = ReferenceEquals(status, mBackfillStatus) ? mBackfillSizes : null;
            }
            var record = new HistoryTransferRecord("OptosLocal", TransferLane)
            {
                State = state,
                Window = WindowWord(),
                Order = App.aProcessNewestFirst ? "patient-newest" : "patient-oldest",
                Source = mSelectedDatabaseFileName ?? string.Empty,
                Adopted = ReadSetting(TransferAdoptedSetting) ?? string.Empty,
                StartedUtcTicks = startedUtcTicks,
                EndedUtcTicks = endedUtcTicks,
                NowUtcTicks = nowUtcTicks,
                SourceRows = sourceRows,
                NotListable = notListable,
                CameAtStart = (int)Math.Min(int.MaxValue, ReadSettingTicks(TransferCameAtStartSetting)),
                Errors = RetryWaitingCount,
            };
            if (status != null)
            {
                record.Listed = status.InWindowTotal;
                record.Came = status.Came;
                record.AlreadyThere = status.AlreadyThere;
                record.Pending = status.PendingCount;
                record.MissingFiles = status.NotOnDisk;
                record.SetSkipped("noPatientIdentity", status.SkippedUnresolvable);
                (sizes ?? OptosLocalTransferSizes.NotCounted).ApplyTo(record);
            }
            StoreSizeService.FillHere(record);
            return record;
        }

        /// <summary>The transfer as the card states it: what of the window is in DradeZa, and when that was counted.</summary>
        public string BuildAccountedForStatement()
        {
            if (!IsRunning || !HasDatabase || string.Equals(WindowWord(), "off", StringComparison.Ordinal))
                return null;
            OptosLocalReconcileStatus status;
            long plannedUtcTicks;
            lock (mBackfillStatusLock)
            {
                status = mBackfillStatus;
                plannedUtcTicks = mBackfillPlanUtcTicks;
            }
            if (status == null || plannedUtcTicks == 0)
                return null;
            long started = ReadSettingTicks(TransferStartedSetting);
            long completed = ReadSettingTicks(TransferCompletedSetting);
            HistoryTransferRecord record = BuildTransferRecord(completed != 0 ? "complete" : "snapshot", status, started, completed, plannedUtcTicks);
            string scope;
            switch (record.Window)
            {
                case "all": scope = "from the clinic's whole history"; break;
                case "30d": scope = "from the last 30 days"; break;
                case "7d": scope = "from the last 7 days"; break;
                default: scope = "taken today"; break;
            }
            return "Of " + record.Listed.ToString("N0", CultureInfo.CurrentCulture) + " Optos photos " + scope + " in the Optos database"
                + (string.IsNullOrEmpty(record.Source) ? string.Empty : " " + record.Source) + ": "
                + (record.Came + record.AlreadyThere).ToString("N0", CultureInfo.CurrentCulture) + " are in DradeZa, "
                + record.Pending.ToString("N0", CultureInfo.CurrentCulture) + " still to come"
                + (record.MissingFiles > 0 ? ", " + record.MissingFiles.ToString("N0", CultureInfo.CurrentCulture) + " not on disk" : string.Empty)
                + " (counted " + new DateTime(record.NowUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + ").";
        }

        /// <summary>A lowercase hex SHA-256 of the text, for logs that must not carry the text itself.</summary>
        private static string HashDiagnosticText(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var hex = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                    hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
