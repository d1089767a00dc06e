/*
 * Keeps the keratograph connector's handoff reservations, seen-ledger and printout bookkeeping
 * consistent with the current tenant and location scope. Ledger edits go through one write path
 * that persists and then bumps the shared barrier versions. Reservations round-trip through a
 * tab-separated journal whose text fields are Base64 so separators cannot collide. Printout looks
 * are classified by state, scope, baseline and parking, and folder listing is spaced out by a
 * doubling backoff. The printout logic shares state with the rest of the partial class:
 * mPrintouts, mArrivals, mExamsVersion and the Interlocked backoff tick fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// A reservation counts only if it sits under this working name, names the same item key,
        /// and was taken under the scope now in mStateScope. With no scope set, nothing is treated
        /// as reserved.
        /// </summary>
        private bool IsReservedInCurrentScope(string itemKey, string workingDisplayName)
        {
            var scope = mStateScope;
            if (scope == null || workingDisplayName == null) return false;
            DurableHandoffReservation reservation;
            return mHandoffReservations.TryGetValue(workingDisplayName, out reservation)
                && string.Equals(reservation.ItemKey, itemKey, StringComparison.Ordinal)
                && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scope, StringComparison.Ordinal);
        }

        /// <summary>
        /// Scans every reservation because the dictionary is keyed by working display name, not
        /// item key, so the cost grows with the reservation count.
        /// </summary>
        private bool IsReservedInCurrentScope(string itemKey)
        {
            var scope = mStateScope;
            if (scope == null) return false;
            foreach (var reservation in mHandoffReservations.Values)
            {
                if (string.Equals(reservation.ItemKey, itemKey, StringComparison.Ordinal)
                    && string.Equals(ScopeKeyOf(reservation.TenantId, reservation.LocationId), scope, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the caller's mutation first, then logs, persists and publishes. Any exception,
        /// including one from persistence, is swallowed and reported as false. The in-memory change
        /// made by write is not undone in that case.
        /// </summary>
        private async Task<bool> TryWriteLedgerAsync(string key, string logText, Action write)
        {
            if (write == null) return false;
            try
            {
                write();
                if (key != null && logText != null) AddRunLog(key, logText);
                // Versions are bumped only after persistence returns, so observers never see a
                // version for a ledger that failed to save.
                await PersistLedgerAsync();
                TransferBarrierCoordinator.BumpKeratographLedgerVersion();
                TransferBarrierCoordinator.BumpKeratographHeldInScopeRowsVersion();
                TransferBarrierCoordinator.NoteKeratographHeldInScopeRows(mLedger, mExamsVersion);
                return true;
            }
            catch (Exception writeEx)
            {
                Debug.WriteLine("[Keratograph] ledger write failed: " + writeEx.Message);
                return false;
            }
        }

        /// <summary>
        /// The dirty flag is cleared before the await, so anything that marks the ledger dirty
        /// while the write runs sets it again for the next flush.
        /// </summary>
        private async Task FlushLedgerIfDirtyAsync()
        {
            if (!mLedgerDirty || mLedger == null) return;
            mLedgerDirty = false;
            // The empty action means only persistence and the version bumps happen.
            await TryWriteLedgerAsync(null, null, () => { });
        }

        /// <summary>
        /// Races the WinRT operation against a delay sharing the same token. If the delay wins, a
        /// TimeoutException is raised with the seconds rounded half-to-even, so 2.5 s reads "2 s".
        /// A null operation yields default(T).
        /// </summary>
        private static async Task<T> GuardAsync<T>(IAsyncOperation<T> operation, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (operation == null) return default(T);
            var token = operation.AsTask(ct);
            var delay = Task.Delay(timeout, ct);
            var completed = await Task.WhenAny(token, delay).ConfigureAwait(false);
            if (completed == delay) throw new TimeoutException(what + " did not finish within " + Math.Round(timeout.TotalSeconds) + " s");
            return await token;
        }

        /// <summary>
        /// Unlike the overload above, a cancelled delay yields default(T) instead of throwing. A
        /// task that loses to the timeout is left running and is not observed further.
        /// </summary>
        private static async Task<T> GuardAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken ct, string what)
        {
            if (task == null) return default(T);
            var delay = Task.Delay(timeout, ct);
            var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (completed == task) return await task;
            if (delay.IsCanceled) return default(T);
            throw new TimeoutException(what + " did not finish within " + Math.Round(timeout.TotalSeconds) + " s");
        }

        /// <summary>
        /// False when no stamp is expected or no current ownership snapshot can be taken. Otherwise
        /// both tenant and location must match.
        /// </summary>
        private static bool OwnershipMatchesCurrentScope(LocalQueueOwnershipStamp expected)
        {
            LocalQueueOwnershipStamp current;
            return expected != null
                && StorageMgr.Instance.TrySnapshotCurrentLocalQueueOwnership(out current)
                && current.TenantId == expected.TenantId
                && current.LocationId == expected.LocationId;
        }

        private static string ScopeKeyOf(LocalQueueOwnershipStamp scope)
        {
            return ScopeKeyOf(scope.TenantId, scope.LocationId);
        }

        /// <summary>
        /// Uses the invariant culture and the "N" Guid format (32 hex digits, no hyphens), so
        /// tenant 42 gives "42." followed by the digits. This key is compared ordinally against
        /// mStateScope.
        /// </summary>
        private static string ScopeKeyOf(int tenantId, Guid locationId)
        {
            return tenantId.ToString(CultureInfo.InvariantCulture) + "." + locationId.ToString("N");
        }

        private bool IsLedgered(string key)
        {
            OptosLocalSeenLedgerRow ignored;
            return mLedger != null && mLedger.TryGet(key, out ignored);
        }

        /// <summary>
        /// Writes a header line and then one line per reservation, ordered case-insensitively by
        /// working name so identical sets serialize identically. Each line holds seven tab fields.
        /// The Base64 alphabet has no tab, comma, colon or newline, so names and values cannot
        /// break the layout. The location uses the "D" Guid format here, unlike the scope key.
        /// </summary>
        private static string SerializeHandoffReservations(IDictionary<string, DurableHandoffReservation> reservations)
        {
            var builder = new StringBuilder(HandoffJournalHeader + "\n");
            foreach (var reservation in reservations.Values.OrderBy(item => item.WorkingDisplayName, StringComparer.OrdinalIgnoreCase))
            {
                builder.Append(B64(reservation.WorkingDisplayName)).Append('\t')
                    .Append(B64(reservation.ItemKey)).Append('\t')
                    .Append(B64(reservation.OriginalFileName)).Append('\t')
                    .Append(reservation.TenantId.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(reservation.LocationId.ToString("D")).Append('\t')
                    .Append(reservation.DatabaseFingerprintSha256).Append('\t')
                    .Append(string.Join(",", reservation.ExtractedData
                        .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .Select(pair => B64(pair.Key) + ":" + B64(pair.Value ?? string.Empty))))
                    .Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// All-or-nothing: any malformed line rejects the whole journal and leaves reservations
        /// null. CRLF endings and blank lines are tolerated.
        /// </summary>
        private static bool TryDeserializeHandoffReservations(string serialized, out Dictionary<string, DurableHandoffReservation> reservations)
        {
            reservations = null;
            if (serialized == null) return false;
            string[] lines = serialized.Split('\n', StringSplitOptions.None);
            if (lines.Length == 0 || !string.Equals(lines[0].TrimEnd('\r'), HandoffJournalHeader, StringComparison.Ordinal))
                return false;
            var parsed = new Dictionary<string, DurableHandoffReservation>(StringComparer.OrdinalIgnoreCase);
            for (int index = 1; index < lines.Length; index++)
            {
                string line = lines[index].TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] fields = line.Split('\t', StringSplitOptions.None);
                // Must stay in step with the seven fields SerializeHandoffReservations writes.
                if (fields.Length != 7) return false;
                try
                {
                    string workingDisplayName = FromB64(fields[0]);
                    string itemKey = FromB64(fields[1]);
                    string originalFileName = FromB64(fields[2]);
                    int tenantId;
                    Guid locationId;
                    // NumberStyles.None accepts digits only, with no sign, whitespace or
                    // separators. The fingerprint is only checked to be 64 characters, the hex
                    // length of a SHA-256 digest. Duplicate working names are caught
                    // case-insensitively through the dictionary's comparer.
                    if (string.IsNullOrWhiteSpace(workingDisplayName)
                        || string.IsNullOrWhiteSpace(itemKey)
                        || !int.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out tenantId)
                        || tenantId <= 0
                        || !Guid.TryParse(fields[4], out locationId)
                        || locationId == Guid.Empty
                        || fields[5].Length != 64
                        || parsed.ContainsKey(workingDisplayName))
                        return false;
                    var extractedData = new Dictionary<string, string>(StringComparer.Ordinal);
                    // An empty field splits into one empty entry, which fails the pair check. As a
                    // result, every reservation read back needs at least one extracted pair.
                    foreach (string entry in fields[6].Split(',', StringSplitOptions.None))
                    {
                        string[] pair = entry.Split(':', StringSplitOptions.None);
                        if (pair.Length != 2) return false;
                        string name = FromB64(pair[0]);
                        if (string.IsNullOrWhiteSpace(name) || extractedData.ContainsKey(name)) return false;
                        extractedData.Add(name, FromB64(pair[1]));
                    }
                    if (extractedData.Count == 0) return false;
                    parsed.Add(workingDisplayName, new DurableHandoffReservation(
                        workingDisplayName, itemKey, originalFileName, tenantId, locationId, fields[5], extractedData));
                }
                catch
                {
                    // Bad Base64 or other parse exceptions reject the journal rather than
                    // propagating.
                    return false;
                }
            }
            reservations = parsed;
            return true;
        }

        private static string B64(string value)
        {
            // Null encodes exactly like an empty string, so a null original file name comes back
            // as empty.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string FromB64(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// The cache is keyed by ledger object identity, not content. Edits to the same ledger
        /// instance reuse the cached rows. Swapping in a new ledger also drops the owed-send notes
        /// that belonged to the old one.
        /// </summary>
        private Dictionary<string, KeratographHeldInScopeRow> HeldInScopeFor()
        {
            if (mHeldInScope != null && ReferenceEquals(mHeldInScopeLedger, mLedger)) return mHeldInScope;
            if (!ReferenceEquals(mHeldInScopeLedger, mLedger)) mOwedSentVia.Clear();
            mHeldInScope = KeratographHeldInScope.Read(mLedger);
            mHeldInScopeLedger = mLedger;
            return mHeldInScope;
        }

        private void NoteOwedSend(string key, SendOutcome outcome)
        {
            var heldInScope = mHeldInScope;
            // The && pair binds first, so the method returns unless the outcome is HandedOver or
            // Handled. Only keys already in the cached held set are recorded, and the cache is not
            // refreshed here.
            if (key == null || heldInScope == null || !heldInScope.ContainsKey(key)
                || outcome != SendOutcome.HandedOver && outcome != SendOutcome.Handled)
                return;
            mOwedSentVia[key] = "lane";
        }

        private void ForgetSettledArrivals(KeratographTransferPlan plan)
        {
            if (mArrivals.Count == 0 || mLedger == null) return;
            // Iterates a copy of mArrivals so removing entries inside the loop does not disturb
            // the enumeration. The ledger is only marked dirty, and a later flush persists it.
            foreach (string key in KeratographArrivals.Settled(mArrivals.ToList(), plan.Evaluated))
            {
                KeratographArrivals.Forget(mLedger, key);
                mArrivals.Remove(key);
                mLedgerDirty = true;
            }
        }

        private static bool IsOnItsWay(PrintoutLook look)
        {
            // A look not yet examined counts as on its way unless it was in the baseline.
            if (!look.Looked) return !look.InBaseline;
            switch (look.State)
            {
                case KeratographPrintoutState.Downloaded:
                    return look.InScope;
                case KeratographPrintoutState.Pending:
                    // && binds tighter than ||: a parked pending look still counts when it has no
                    // exam yet and is outside the baseline.
                    return look.InScope && (!look.Parked || look.NoExamYet && !look.InBaseline);
                case KeratographPrintoutState.Ambiguous:
                case KeratographPrintoutState.NoExam:
                case KeratographPrintoutState.ExamHeld:
                    return !look.InBaseline;
                default:
                    return false;
            }
        }

        private static bool IsWatchedForPrintAgain(PrintoutLook look)
        {
            // A look is watched for reprinting when it has a file and was either sent, or is
            // pending but parked out of scope.
            return look.File != null
                && (look.State == KeratographPrintoutState.Sent
                    || look.Parked && !look.InScope && look.State == KeratographPrintoutState.Pending);
        }

        private static bool PrintoutFolderConfigured()
        {
            return ConfigService.HasKeratographPrintoutsGrant() || !string.IsNullOrWhiteSpace(App.aKeratographPrintoutFolder);
        }

        private bool PrintoutListingDue(long now)
        {
            // Listing is due once the backoff has passed and either the list timer elapsed or the
            // exam set changed since the last listing, even if the timer has not.
            return PrintoutFolderConfigured()
                && now >= Interlocked.Read(ref mPrintoutFolderBackoffUntilUtcTicks)
                && (now >= Interlocked.Read(ref mNextPrintoutListUtcTicks) || mPrintoutListExamsVersion != mExamsVersion);
        }

        private bool PrintoutWorkDue(long now)
        {
            return now >= Interlocked.Read(ref mPrintoutFolderBackoffUntilUtcTicks)
                && mPrintouts.Values.Any(look => IsPrintoutDue(look, now));
        }

        private bool PrintoutsWaitedOut(long now)
        {
            // True while backed off and some in-scope pending or downloaded look would otherwise
            // be due. No-exam looks older than GiveUpAfter are excluded.
            return now < Interlocked.Read(ref mPrintoutFolderBackoffUntilUtcTicks)
                && mPrintouts.Values.Any(look =>
                    look.InScope
                    && (look.State == KeratographPrintoutState.Pending || look.State == KeratographPrintoutState.Downloaded)
                    && !(look.NoExamYet && now - look.FirstSeenUtcTicks >= KeratographPrintouts.GiveUpAfter.Ticks)
                    && IsPrintoutDue(look, now));
        }

        private void ResetPrintoutBackoffIfAnswering()
        {
            // Only the step size is reset, and only after a successful listing once the backoff
            // window has passed. The until-time is left as it is.
            if (mPrintoutFolderState == "listed"
                && DateTimeOffset.UtcNow.UtcDateTime.Ticks >= Interlocked.Read(ref mPrintoutFolderBackoffUntilUtcTicks))
                Interlocked.Exchange(ref mPrintoutFolderBackoffTicks, 0L);
        }

        private void PublishPrintoutsHeld()
        {
            // The volatile write publishes the count to readers on other threads.
            Volatile.Write(ref mPrintoutsHeldNow, mPrintouts.Values.Count(look => IsHeld(look.State)));
        }

        private static void ReleasePrintedAgain(PrintoutLook look, long now)
        {
            // Returns the look to a fresh pending state. A value of -1 marks a size or time as
            // unknown, and NextTryUtcTicks of 0 makes it due at once.
            look.State = KeratographPrintoutState.Pending;
            look.HeldReason = null;
            look.HeldSize = -1L;
            look.HeldLastWriteUtcTicks = -1L;
            look.HeldTold = false;
            look.NextTryUtcTicks = 0L;
            look.InBaseline = false;
            look.InScope = true;
            // The first-seen time restarts, so give-up timing counts from the reprint rather than
            // the first sighting.
            look.FirstSeenUtcTicks = now;
            look.UploadedBytes = -1L;
            look.Parked = false;
            look.Verdict = null;
            look.WatchSize = -1L;
            look.WatchLastWriteUtcTicks = -1L;
        }

        private void BackOffPrintoutFolder()
        {
            long step = Interlocked.Read(ref mPrintoutFolderBackoffTicks);
            // The first failure waits PrintoutFolderBackoffFirst. Each later failure doubles the
            // previous step up to PrintoutFolderBackoffMost, giving F, 2F, 4F and so on until
            // capped.
            step = step == 0L ? PrintoutFolderBackoffFirst.Ticks : Math.Min(step * 2L, PrintoutFolderBackoffMost.Ticks);
            Interlocked.Exchange(ref mPrintoutFolderBackoffTicks, step);
            Interlocked.Exchange(ref mPrintoutFolderBackoffUntilUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks + step);
        }

        private static bool IsPrintoutDue(PrintoutLook look, long now)
        {
            // Sent looks are never due, whatever their retry time.
            return look.State != KeratographPrintoutState.Sent && now >= look.NextTryUtcTicks;
        }

        private void RejudgeParkedPrintouts(IReadOnlyList<KeratographExam> exams, DateTime nowLocal, OptosLocalBackfillWindow window, DateTime? catchUpSinceLocal)
        {
            string windowWord = TransferWindowWord();
            // Skips rejudging when the exam version, transfer window word and arrival count all
            // match the last pass.
            if (mPrintoutJudgedExamsVersion == mExamsVersion
                && string.Equals(mPrintoutJudgedWindow, windowWord, StringComparison.Ordinal)
                && mPrintoutJudgedLateRows == mArrivals.Count)
                return;
            mPrintoutJudgedExamsVersion = mExamsVersion;
            mPrintoutJudgedWindow = windowWord;
            mPrintoutJudgedLateRows = mArrivals.Count;
            ILookup<DateTime, KeratographExam> examsByDate = null;
            foreach (var entry in mPrintouts)
            {
                var look = entry.Value;
                // Only parked looks that are unsent, not failing and waiting on a future retry
                // time are candidates.
                if (!look.Parked || look.State == KeratographPrintoutState.Sent || look.FailuresInARow > 0 || look.NextTryUtcTicks == 0L)
                    continue;
                // The date lookup is built lazily, only once a candidate is found.
                if (examsByDate == null)
                {
                    IReadOnlyList<KeratographExam> source = exams ?? new KeratographExam[0];
                    examsByDate = source.Where(exam => exam != null).ToLookup(exam => exam.ExamDate);
                }
                // A changed verdict makes the look due at once instead of waiting out its parked
                // retry time.
                if (!string.Equals(PrintoutVerdictOf(entry.Key, exams, examsByDate, nowLocal, window, catchUpSinceLocal), look.Verdict, StringComparison.Ordinal))
                    look.NextTryUtcTicks = 0L;
            }
        }

        private bool SecondFileTimedOut(string fileName, long now)
        {
            // Pairs with the previous timeout only when it was a different file, compared
            // case-insensitively, within PrintedAgainTimeoutPair. For example, A and then B inside
            // the window gives true, while A followed by A gives false. Every call replaces the
            // remembered timeout.
            bool paired = mLastStatTimeoutName != null
                && !string.Equals(mLastStatTimeoutName, fileName, StringComparison.OrdinalIgnoreCase)
                && now - mLastStatTimeoutUtcTicks <= PrintedAgainTimeoutPair.Ticks;
            mLastStatTimeoutName = fileName;
            mLastStatTimeoutUtcTicks = now;
            return paired;
        }

        private static void ParkPrintout(PrintoutLook look, string verdict, long nextTryUtcTicks)
        {
            look.Parked = true;
            look.Verdict = verdict;
            look.NextTryUtcTicks = nextTryUtcTicks;
        }

        private string PrintoutHeldReasons()
        {
            // Groups held looks by reason in ordinal order, for example "ambiguous=1,no-exam=2".
            // NotAPdf looks use their own held reason, falling back to "not-a-pdf".
            return string.Join(",", mPrintouts.Values
                .Where(look => IsHeld(look.State))
                .Select(look => look.State != KeratographPrintoutState.NotAPdf
                    ? HeldWordOf(look.State)
                    : look.HeldReason ?? "not-a-pdf")
                .GroupBy(reason => reason)
                .OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => group.Key + "=" + group.Count().ToString(CultureInfo.InvariantCulture)));
        }

        private static string HeldWordOf(KeratographPrintoutState state)
        {
            // Any state without its own word, including NotAPdf, reports "other".
            switch (state)
            {
                case KeratographPrintoutState.NameNotRead:
                    return "name-not-read";
                case KeratographPrintoutState.Ambiguous:
                    return "ambiguous";
                case KeratographPrintoutState.NoExam:
                    return "no-exam";
                case KeratographPrintoutState.ExamHeld:
                    return "exam-held";
                default:
                    return "other";
            }
        }
    }
}
