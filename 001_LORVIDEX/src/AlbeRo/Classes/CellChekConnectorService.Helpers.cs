// The helpers of the CellChek connector that this version's pieces call, as they stand in
// LORVIDEX.UWP/Classes/CellChekConnectorService.cs (that file is another version of the send path
// and stays out of the build; see the exclude note).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        private bool IsReservedInCurrentScope(string key)
        {
            string scope = mStateScope;
            if (scope == null)
            {
                return false;
            }
            foreach (DurableHandoffReservation reservation in mHandoffReservations.Values)
            {
                if (string.Equals(reservation.ItemKey, key, StringComparison.Ordinal)
                    && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scope, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private void BackOffIfOld(string key, DateTimeOffset lastWrite, long nowUtcTicks)
        {
            if (DateTimeOffset.UtcNow - lastWrite > UnsettledPictureAge)
            {
                // A file that stays unsettled: stop re-reading it on every pass, but keep the
                // retry (CellChek may still finish it).
                Hold(key, CellChekPictureNoteKind.StillWriting, nowUtcTicks + UnsettledPictureRetry.Ticks);
            }
        }

        private static string LogTextOf(CellChekTransferItem item)
        {
            return "exam " + item.Exam.Number.ToString(CultureInfo.InvariantCulture) + " " + item.EyeResult.Eye;
        }

        private static bool HasJpegEnd(byte[] bytes)
        {
            int stop = Math.Max(1, bytes.Length - 64);
            for (int index = bytes.Length - 1; index >= stop; index--)
            {
                if (bytes[index] == 0xD9 && bytes[index - 1] == 0xFF)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool OwnershipMatchesCurrentScope(LocalQueueOwnershipStamp expected)
        {
            return expected != null
                && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out LocalQueueOwnershipStamp current)
                && current.TenantId == expected.TenantId
                && current.LocationId == expected.LocationId;
        }

        private static string ScopeKeyOf(LocalQueueOwnershipStamp scope)
        {
            return ScopeKeyOf(scope.TenantId, scope.LocationId);
        }

        private static string ScopeKeyOf(int tenantId, Guid locationId)
        {
            return tenantId.ToString(CultureInfo.InvariantCulture) + "." + locationId.ToString("N");
        }

        private HashSet<string> CurrentScopeReservedKeys(LocalQueueOwnershipStamp scope)
        {
            return ReservedKeysOfScope(scope == null ? null : ScopeKeyOf(scope));
        }

        private HashSet<string> ReservedKeysOfScope(string scopeKey)
        {
            return new HashSet<string>(mHandoffReservations.Values
                .Where(reservation => scopeKey != null && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scopeKey, StringComparison.Ordinal))
                .Select(reservation => reservation.ItemKey), StringComparer.Ordinal);
        }

        private bool IsLedgered(string key)
        {
            return mLedger != null && mLedger.TryGet(key, out _);
        }

        private Dictionary<string, CellChekHeldInScopeRow> HeldInScopeFor()
        {
            if (mHeldInScope != null && ReferenceEquals(mHeldInScopeLedger, mLedger))
            {
                return mHeldInScope;
            }
            if (!ReferenceEquals(mHeldInScopeLedger, mLedger))
            {
                mOwedSentVia.Clear();
            }
            mHeldInScope = CellChekHeldInScope.Read(mLedger);
            mHeldInScopeLedger = mLedger;
            return mHeldInScope;
        }

        private void AddToLedger(string key, long size, long lastWriteUtcTicks, string sha)
        {
            CellChekLedger.RecordSend(mLedger, key, size, lastWriteUtcTicks, sha, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
        }

        private void NoteFoundSize(string key, long bytes)
        {
            mSizeNotes.RecordFound(key, bytes);
            mSizeNotesDirty = true;
        }

        private static string SerializeHandoffReservations(IDictionary<string, DurableHandoffReservation> reservations)
        {
            var builder = new StringBuilder("# cellchek-handoffs v1\n");
            foreach (DurableHandoffReservation reservation in reservations.Values.OrderBy(item => item.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(B64(reservation.WorkingDisplayName)).Append('\t')
                    .Append(B64(reservation.ItemKey)).Append('\t')
                    .Append(B64(reservation.OriginalFileName)).Append('\t')
                    .Append(reservation.TenantId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(reservation.LocationId.ToString("D")).Append('\t')
                    .Append(reservation.DatabaseFingerprintSha256).Append('\t')
                    .Append(string.Join(",", reservation.ExtractedData.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => B64(pair.Key) + ":" + B64(pair.Value ?? string.Empty)))).Append('\n');
            }
            return builder.ToString();
        }

        private static bool TryDeserializeHandoffReservations(string serialized, out Dictionary<string, DurableHandoffReservation> reservations)
        {
            reservations = null;
            if (serialized == null)
            {
                return false;
            }
            string[] lines = serialized.Split('\n');
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), HandoffJournalHeader, StringComparison.Ordinal))
            {
                return false;
            }
            var result = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                string line = lines[index].TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                if (fields.Length != 7)
                {
                    return false;
                }
                try
                {
                    string workingName = FromB64(fields[0]);
                    string itemKey = FromB64(fields[1]);
                    string fileName = FromB64(fields[2]);
                    int tenantId;
                    Guid locationId;
                    if (string.IsNullOrWhiteSpace(workingName) || string.IsNullOrWhiteSpace(itemKey)
                        || !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out tenantId) || tenantId <= 0
                        || !Guid.TryParse(fields[4], out locationId) || locationId == Guid.Empty
                        || fields[5].Length != 64
                        || result.ContainsKey(workingName))
                    {
                        return false;
                    }
                    var data = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (string encoded in fields[6].Split(','))
                    {
                        string[] pair = encoded.Split(':');
                        if (pair.Length != 2)
                        {
                            return false;
                        }
                        string name = FromB64(pair[0]);
                        if (string.IsNullOrWhiteSpace(name) || data.ContainsKey(name))
                        {
                            return false;
                        }
                        data.Add(name, FromB64(pair[1]));
                    }
                    if (data.Count == 0)
                    {
                        return false;
                    }
                    result.Add(workingName, new DurableHandoffReservation(
                        workingName, itemKey, fileName, tenantId, locationId, fields[5], data));
                }
                catch
                {
                    return false;
                }
            }
            reservations = result;
            return true;
        }

        private static string B64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string FromB64(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        public static string SentenceFor(string state)
        {
            switch (state)
            {
                case "disabled": return "Off.";
                case "starting": return "Starting.";
                case "watching": return "Watching CellChek.";
                case "stalled":
                    return "CellChek watching got stuck and is starting again by itself. Nothing is lost.";
                case "folder not chosen": return "Choose the CellChek folder (usually C:\\CELLCHEK on the CellChek PC).";
                case "not a cellchek folder":
                    return "That folder does not hold CellChek's database (db1.mdb) and its CCData_db1\\Image folder. Choose the CellChek folder, usually C:\\CELLCHEK.";
                case "access denied":
                    return "DradeZa has no permission to read the CellChek folder. Choose CellChek folder again.";
                case "folder missing": return "The CellChek folder could not be opened. Choose CellChek folder again if it moved.";
                case "database unreadable":
                    return "CellChek's database could not be read just now (CellChek may be busy). Trying again.";
                case "database not recognized":
                    return "The database in that folder is not a CellChek database. Choose the CellChek folder.";
                case "autosave disabled":
                    return AutosaveOffSentence;
                case "copy failed":
                    return "A picture could not be handed over (DradeZa's save area, sign-in or disk was not ready); it tries again in a minute. If this stays, sign out and in again, or restart DradeZa.";
                case "folder not answering":
                    return "CellChek's folder is not answering. Check the CellChek PC is on and its folder is reachable. DradeZa keeps trying; nothing is lost.";
                default:
                    return "Stopped. It starts again when you are signed in and the CellChek folder is linked.";
            }
        }

        private void PublishPlan(CellChekTransferPlan plan, int exams)
        {
            CellChekPlanCounts counts = CellChekPlanCounts.FromPlan(plan, exams);
            lock (mStateLock)
            {
                mLastPlan = counts;
            }
        }

        private void SetHealthState(string state)
        {
            string recoveredFrom;
            string recoveredStage;
            lock (mStateLock)
            {
                recoveredFrom = mCurrentHealthState;
                recoveredStage = mLastFailureStage;
                mCurrentHealthState = state;
                // A named failure keeps its stage so the panel can say what broke; any
                // clean state clears it so a healthy "watching" never reads as failing.
                if (Array.IndexOf(FailureStates, state) < 0)
                {
                    mLastFailureStage = null;
                }
            }
            if (Array.IndexOf(FailureStates, recoveredFrom) >= 0 && Array.IndexOf(FailureStates, state) < 0)
            {
                // Only achieved recoveries are reported: "watching" and
                // "autosave disabled" are the source's own answer.
                if (state == "watching" || state == "autosave disabled")
                {
                    ConnectorHealthTelemetry.Report("cellchek", state, "cellchek-recovered", "from=" + recoveredFrom + " stage=" + recoveredStage);
                }
            }
        }

        /// <summary>
        /// One anonymous polling sample, recorded via App.LogTelemetry; rate-limited by
        /// the heartbeat, and carries only the connector's state and counts, never a
        /// path, file name, ids or clinic words. A report that cannot be built or
        /// recorded never affects the watch.
        /// </summary>
        private void ReportPollTelemetry(int generation, long passMs, bool failed, PollTelemetrySample sample)
        {
            try
            {
                lock (mTimerLock)
                {
                    if (mTimer == null
                        || generation != mRunGeneration
                        || !IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks,
                            DateTimeOffset.UtcNow.UtcDateTime.Ticks, false))
                    {
                        return;
                    }
                    string health = HealthState;
                    LORVIDEX.Core.Garvilia.CellChekPlanCounts lastPlan = LastPlan;
                    var props = IntakeHeartbeat.CreateProperties("cellchek",
                        health, "database-index", failed || Array.IndexOf(FailureStates, health) >= 0);
                    props["backfill"] = App.aCellChekBackfillWindow ?? string.Empty;
                    Dictionary<string, double> metrics = IntakeHeartbeat.CreateMetrics(passMs,
                        lastPlan.TodayPending + lastPlan.HistoryPending,
                        SentCount, lastPlan.HeldBack, lastPlan.Pictures);
                    metrics["exams"] = lastPlan.Exams;
                    metrics["alreadySent"] = lastPlan.AlreadySent;
                    metrics["todayPending"] = lastPlan.TodayPending;
                    metrics["historyPending"] = lastPlan.HistoryPending;
                    metrics["outsideWindow"] = lastPlan.OutsideHistoryWindow;
                    metrics["heldDeleted"] = lastPlan.HeldDeleted;
                    metrics["heldOwed"] = lastPlan.HeldOwed;
                    Dictionary<string, CellChekHeldInScopeRow> held = mHeldInScope;
                    metrics["picturesHeldInScope"] = held == null ? 0 : held.Count;
                    metrics["cloudSkipped"] = CloudSkippedCount;
                    metrics["identicalSkipped"] = IdenticalSkippedCount;
                    metrics["cloudSlow"] = CloudSlowCount;
                    metrics["missingPictures"] = MissingPictureCount;
                    metrics["errors"] = ErrorCount;
                    metrics["dbReadMs"] = sample.DbReadMs;
                    metrics["dbParseMs"] = sample.DbParseMs;
                    foreach (KeyValuePair<string, double> pair in App.ReadMemoryMetrics(null))
                    {
                        metrics[pair.Key] = pair.Value;
                    }
                    App.LogTelemetry("CellChekPoll", null, props, metrics);
                    EmitTransferSnapshotIfRunning();
                }
            }
            catch
            {
                // Operational telemetry must never affect the source watch.
            }
        }

        // The window's wire word, trimmed and lower-cased.
        private static string TransferWindowWord()
        {
            return (App.aCellChekBackfillWindow ?? "today").Trim().ToLowerInvariant();
        }

        /// <summary>Whether a listed transfer picture hasn't been sent yet, and if not, why:
        /// <c>fileMissing</c> when the file is gone; otherwise the held note's
        /// <see cref="CellChekTransferRecord"/> reason word.</summary>
        private string TransferHeldReason(string key)
        {
            if (mMissingKeys.Contains(key))
            {
                return "fileMissing";
            }
            return mNotes.TryGetValue(key, out CellChekPictureNote note)
                ? CellChekTransferRecord.ReasonFor(note.Kind) : null;
        }

        /// <summary>Track the history transfer for the current backfill window and
        /// report its start and completion; with backfill off, note that once.</summary>
        private void TrackTransfer(CellChekTransferPlan plan)
        {
            try
            {
                mTransferPlan = plan;
                string window = TransferWindowWord();
                long clockTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                if (string.Equals(window, "off", StringComparison.Ordinal))
                {
                    mTransfer.NoteOff(clockTicks);
                    return;
                }
                if (mLedger == null)
                {
                    return;
                }
                string scope = HistoryTransferTracker.ScopeOf(window, new[] { mExamsDatabasePath, mStateScope });
                bool wouldStart = mTransfer.WouldStart(scope);
                if (!wouldStart && !mTransfer.IsRunning)
                {
                    // Shelf refresh only.
                    if (mTransfer.CompletedUtcTicks > 0 && HistoryTransferHost.ShelfRefreshDue("CellChek", clockTicks))
                    {
                        EmitTransfer("complete", plan, mTransfer.CompletedUtcTicks, clockTicks, shelfOnly: true);
                    }
                    return;
                }
                // Catch-up at most once per missing-picture recheck plus a minute.
                bool catchUpActive = !wouldStart
                    && clockTicks - mLastNewMissingUtcTicks >= MissingPictureRecheck.Ticks + TimeSpan.TicksPerMinute
                    && CellChekTransferRecord.IsSettled(plan, TransferHeldReason);
                int came = wouldStart ? CellChekTransferRecord.Build(plan, mLedger, TransferHeldReason).Came : 0;
                long earliestCameUtcTicks = wouldStart ? CellChekTransferRecord.EarliestLedgerUtcTicks(plan, mLedger) : 0;
                HistoryTransferTracker.Step step = mTransfer.Observe(scope, came, earliestCameUtcTicks, catchUpActive, clockTicks);
                if (step == HistoryTransferTracker.Step.Started)
                {
                    EmitTransfer("started", plan, 0, clockTicks);
                }
                else if (step == HistoryTransferTracker.Step.Completed)
                {
                    EmitTransfer("complete", plan, clockTicks, clockTicks);
                }
            }
            catch (Exception ex)
            {
                // never throws into the backstop; the breadcrumb is the diagnosis
                RecordStageAsync("cellchek-transfer-record-failed", ex.GetType().Name);
            }
        }

        /// <summary>Re-emit the running batch's current facts if its plan is still here.</summary>
        private void EmitTransferSnapshotIfRunning()
        {
            try
            {
                CellChekTransferPlan lastPlan = mTransferPlan;
                if (lastPlan != null && mTransfer.IsRunning
                    && !string.Equals(TransferWindowWord(), "off", StringComparison.Ordinal))
                {
                    EmitTransfer("snapshot", lastPlan, 0, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                }
            }
            catch (Exception ex)
            {
                RecordStageAsync("cellchek-transfer-record-failed", ex.GetType().Name);
            }
        }

        /// <summary>One batch event: build the tally, fill in store sizes, shelve it,
        /// log it, send it soon once it is sent-once, and leave its stage breadcrumb.</summary>
        private void EmitTransfer(string state, CellChekTransferPlan plan, long endedUtcTicks, long nowUtcTicks, bool shelfOnly = false)
        {
            HistoryTransferRecord record = CellChekTransferRecord.Build(plan, mLedger, TransferHeldReason, mSizeNotes);
            if (record.Listed == 0 && string.Equals(state, "snapshot", StringComparison.Ordinal))
            {
                return;
            }
            record.State = state;
            record.Window = TransferWindowWord();
            record.Order = HistoryTransferHost.OrderWord;
            record.Source = Path.GetFileName(mExamsDatabasePath ?? string.Empty);
            record.Adopted = mTransfer.Adopted;
            record.StartedUtcTicks = mTransfer.StartedUtcTicks;
            record.EndedUtcTicks = endedUtcTicks;
            record.NowUtcTicks = nowUtcTicks;
            record.CameAtStart = mTransfer.CameAtStart;
            record.Errors = mFailuresInARow.Count;
            StoreSizeService.FillHere(record);
            HistoryTransferHost.Shelve(record);
            if (shelfOnly)
            {
                return;
            }
            App.LogTelemetry(record.EventName, null, record.ToProperties(), record.ToMetrics());
            if (record.IsSentOnce)
            {
                App.SendTelemetrySoon();
            }
            RecordStageAsync("cellchek-transfer", record.ToStageDetail());
        }
    }
}
