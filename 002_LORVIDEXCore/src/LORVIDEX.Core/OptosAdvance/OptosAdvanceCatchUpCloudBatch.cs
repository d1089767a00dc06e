using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Reconciliation;
using LORVIDEX.Core.Transfers;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>The keys one catch-up pass groups its cloud answers by: a person and one of their visits.</summary>
    public static class OptosAdvanceCatchUpCloudBatch
    {
        /// <summary>The person: the cloud key with the name and birth date the index gives, upper-cased.</summary>
        public static string PersonKeyOf(string cloudKey, string familyName, string givenName, DateTime? dateOfBirth)
        {
            if (string.IsNullOrWhiteSpace(cloudKey))
                return null;
            return cloudKey.Trim() + "|" + IdentityKeyOf(familyName, givenName, dateOfBirth);
        }

        /// <summary>The visit: its study UID, or its capture day when the index has none.</summary>
        public static string VisitKeyOf(string studyInstanceUid, DateTime? capturedAt)
        {
            if (!string.IsNullOrWhiteSpace(studyInstanceUid))
                return "study:" + studyInstanceUid.Trim();
            return capturedAt.HasValue ? "day:" + capturedAt.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "day:unknown";
        }

        /// <summary>Name and birth date as one key, to tell whether a cached cloud answer was read for the same person.</summary>
        public static string IdentityKeyOf(string familyName, string givenName, DateTime? dateOfBirth)
        {
            return (familyName ?? string.Empty).Trim().ToUpperInvariant() + "|" + (givenName ?? string.Empty).Trim().ToUpperInvariant() + "|"
                + (dateOfBirth.HasValue ? dateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty);
        }
    }

    /// <summary>
    /// The cloud answers one catch-up pass already has, per person and visit, so visits of the same person are not asked
    /// again while the answer is fresh; also the ledger keys the pass has settled or asked about.
    /// </summary>
    public sealed class OptosAdvanceCatchUpCloudBatch<T> where T : class
    {
        /// <summary>How long an answer is reused within the pass.</summary>
        public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(5);

        private readonly object mLock = new object();
        private readonly Dictionary<string, KeyValuePair<long, T>> mAnswers = new Dictionary<string, KeyValuePair<long, T>>(StringComparer.Ordinal);
        private readonly HashSet<string> mHandled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> mAsked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Hold(string personKey, string visitKey, T answer, long readUtcTicks)
        {
            if (personKey == null || answer == null)
                return;
            lock (mLock)
                mAnswers[personKey] = new KeyValuePair<long, T>(readUtcTicks, answer);
        }

        /// <summary>The answer held for the person, while fresh; null otherwise.</summary>
        public T TryGet(string personKey, string visitKey, long nowUtcTicks)
        {
            if (personKey == null)
                return null;
            lock (mLock)
            {
                KeyValuePair<long, T> held;
                if (mAnswers.TryGetValue(personKey, out held) && nowUtcTicks - held.Key < Fresh.Ticks)
                    return held.Value;
                return null;
            }
        }

        /// <summary>The pass settled this ledger key (copied, or found in the cloud).</summary>
        public void NoteHandled(string ledgerKey)
        {
            if (string.IsNullOrEmpty(ledgerKey))
                return;
            lock (mLock)
            {
                mHandled.Add(ledgerKey);
                mAsked.Remove(ledgerKey);
            }
        }

        public bool WasHandled(string ledgerKey)
        {
            if (string.IsNullOrEmpty(ledgerKey))
                return false;
            lock (mLock)
                return mHandled.Contains(ledgerKey);
        }

        /// <summary>Notes that the pass asked about the key; true when it had asked before without settling it.</summary>
        public bool NoteAsked(string ledgerKey)
        {
            if (string.IsNullOrEmpty(ledgerKey))
                return false;
            lock (mLock)
                return !mHandled.Contains(ledgerKey) && !mAsked.Add(ledgerKey);
        }

        public void Clear()
        {
            lock (mLock)
            {
                mAnswers.Clear();
                mHandled.Clear();
                mAsked.Clear();
            }
        }
    }

    /// <summary>What the catch-up concluded about one visit before asking the cloud.</summary>
    public enum OptosAdvanceCatchUpOutcome
    {
        /// <summary>Nothing known yet: go on and ask.</summary>
        Miss,

        /// <summary>Already held: nothing to copy.</summary>
        Hit,

        /// <summary>Asked before and still open (owed or not yet settled): count it as pending, do not copy now.</summary>
        PendingMiss
    }

    /// <summary>What the owed list says about a visit key.</summary>
    public enum OptosAdvanceOwedGate
    {
        /// <summary>The key is not a visit key the gate can judge.</summary>
        Closed,

        /// <summary>The visit is not owed.</summary>
        Open,

        /// <summary>The visit is owed and waits for its retry.</summary>
        Owed
    }

    public static class OptosAdvanceCatchUpOutcomeRules
    {
        extension(OptosAdvanceCatchUpOutcome)
        {
            /// <summary>The outcome an owed-list answer stands for: an owed visit is pending, anything else is asked about.</summary>
            public static OptosAdvanceCatchUpOutcome FromGate(OptosAdvanceOwedGate gate)
            {
                return gate == OptosAdvanceOwedGate.Owed ? OptosAdvanceCatchUpOutcome.PendingMiss : OptosAdvanceCatchUpOutcome.Miss;
            }
        }
    }

    /// <summary>The owed list of the index lane, with the keys its rows are owed under.</summary>
    public sealed class OptosAdvanceOwedGuard
    {
        /// <summary>Index rows captured before the live lane's floor are left to the history walk, not owed.</summary>
        public const bool OweRowsBeforeFloor = false;

        public OptosAdvanceOwedGuard(OwedItemList owed)
        {
            Owed = owed ?? new OwedItemList();
        }

        public OwedItemList Owed { get; }

        /// <summary>The owed key of an index row: its id.</summary>
        public static string KeyFor(long id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }

        public bool IsOwed(string key)
        {
            return !string.IsNullOrEmpty(key) && Owed.Contains(key);
        }
    }

    /// <summary>The owed-list question of the catch-up: is this visit key owed.</summary>
    public static class OptosAdvanceOwedRequest
    {
        /// <summary>
        /// Asks the owed list about <paramref name="visitKey"/>: Closed unless the key and every key of
        /// <paramref name="keys"/> is well formed, Owed when the visit or any of the keys is owed, Open otherwise.
        /// </summary>
        public static System.Threading.Tasks.Task<OptosAdvanceOwedGate> HandleKeyGateAsync(OptosAdvanceOwedGuard guard, string visitKey,
            string reason, IReadOnlyList<string> keys, bool includeHistory, Func<string, bool> isVisitKey, Func<string, bool> isOwedKey,
            Func<string, bool> isCountKey)
        {
            if (guard == null || visitKey == null || !isVisitKey(visitKey) || (keys ?? new string[0]).Any(k => k == null || !isOwedKey(k) || !isCountKey(k)))
                return System.Threading.Tasks.Task.FromResult(OptosAdvanceOwedGate.Closed);
            bool owed;
            lock (guard.Owed)
                owed = guard.IsOwed(visitKey) || (keys ?? new string[0]).Any(guard.IsOwed);
            return System.Threading.Tasks.Task.FromResult(owed ? OptosAdvanceOwedGate.Owed : OptosAdvanceOwedGate.Open);
        }
    }

    /// <summary>The visit a catch-up hit stands for, to be remembered as handled.</summary>
    public sealed class OwnVisitCopyCell
    {
        public OwnVisitCopyCell(OptosAdvanceIndexRow row)
        {
            Row = row;
        }

        public OptosAdvanceIndexRow Row { get; }

        /// <summary>Remembers a hit: the ledger key is settled in the batch and in the ledger, and the visit is noted as this PC's.</summary>
        public static bool RememberAfterHit<T>(OptosAdvanceCatchUpCloudBatch<T> batch, string ledgerKey, string filePath, OwnVisitCopyCell cell,
            Action<OptosAdvanceIndexRow> noteCopy, Action<string> rememberWithoutCopy) where T : class
        {
            if (batch != null)
                batch.NoteHandled(ledgerKey);
            if (rememberWithoutCopy != null)
                rememberWithoutCopy(ledgerKey ?? filePath);
            if (noteCopy != null && cell != null && cell.Row != null)
                noteCopy(cell.Row);
            return true;
        }
    }

    public sealed partial class OptosAdvanceOwnCopies
    {
        private const string VisitKeyPrefix = "optosCount:studyInstance:";

        /// <summary>Hit when the pass already settled this ledger key, Miss otherwise.</summary>
        public OptosAdvanceCatchUpOutcome Decide<T>(OptosAdvanceCatchUpCloudBatch<T> batch, string ledgerKey, string filePath) where T : class
        {
            if (batch != null && (batch.WasHandled(ledgerKey) || batch.WasHandled(filePath)))
                return OptosAdvanceCatchUpOutcome.Hit;
            return OptosAdvanceCatchUpOutcome.Miss;
        }

        /// <summary>The owed-list key of the row's visit: the prefix and the SHA-1 of its study UID; null without one.</summary>
        public string VisitKeyFor<T>(OptosAdvanceIndexRow row, OptosAdvanceCatchUpCloudBatch<T> batch) where T : class
        {
            if (row == null || string.IsNullOrWhiteSpace(row.StudyInstanceUid))
                return null;
            using (SHA1 sha = SHA1.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(row.StudyInstanceUid.Trim()));
                var hex = new StringBuilder(VisitKeyPrefix, VisitKeyPrefix.Length + 40);
                foreach (byte b in digest)
                    hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        public OwnVisitCopyCell VisitCopyCell(OptosAdvanceIndexRow row)
        {
            return new OwnVisitCopyCell(row);
        }
    }

    /// <summary>Evidence the catch-up holds about a row before it asks the cloud.</summary>
    public static class OptosAdvanceCloudCatchUp
    {
        /// <summary>The row settles itself: nothing of it is to be copied.</summary>
        public sealed class LodgedEvidence
        {
            public LodgedEvidence(string reason, string ledgerKey)
            {
                Reason = reason;
                LedgerKey = ledgerKey;
            }

            public string Reason { get; }

            public string LedgerKey { get; }
        }

        /// <summary>
        /// A companion file is never a photo; a photo Optos Advance rejected counts as settled when
        /// <paramref name="countRejectedAsSettled"/> is on. Null when the row carries no such evidence.
        /// </summary>
        public static object EvidenceFor(OptosAdvanceIndexRow row, bool countRejectedAsSettled)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.FilePath))
                return null;
            string key = OptosAdvanceIndexPlanner.StoreRelativePath(row.FilePath, null, null) ?? row.FilePath;
            if (row.IsCompanion)
                return new LodgedEvidence("companion", key);
            if (row.IsRejected && countRejectedAsSettled)
                return new LodgedEvidence("rejected", key);
            return null;
        }

        /// <summary>A miss the pass asked about before without settling it becomes a pending miss.</summary>
        public static OptosAdvanceCatchUpOutcome DecorateWithMemoryIn<T>(OptosAdvanceCatchUpOutcome outcome, OptosAdvanceCatchUpCloudBatch<T> batch, string ledgerKey) where T : class
        {
            if (outcome != OptosAdvanceCatchUpOutcome.Miss || batch == null)
                return outcome;
            return batch.NoteAsked(ledgerKey) ? OptosAdvanceCatchUpOutcome.PendingMiss : OptosAdvanceCatchUpOutcome.Miss;
        }
    }

    /// <summary>How one catch-up item was looked up, for its log line.</summary>
    public sealed class OptosAdvanceCatchUpItemPath
    {
        public static readonly OptosAdvanceCatchUpItemPath NoStudy = new OptosAdvanceCatchUpItemPath("study:none", "study:no-study");
        public static readonly OptosAdvanceCatchUpItemPath StudyQuery = new OptosAdvanceCatchUpItemPath("study:query", "study:zero-count");
        public static readonly OptosAdvanceCatchUpItemPath LocalCount = new OptosAdvanceCatchUpItemPath("study:local-count", "study:counted");

        private OptosAdvanceCatchUpItemPath(string path, string stage)
        {
            Path = path;
            Stage = stage;
        }

        public string Path { get; }

        public string Stage { get; }
    }

    /// <summary>What the cloud said when a catch-up item was checked by its study.</summary>
    public enum OptosAdvanceCatchUpItemAnswer
    {
        NoAnswer,
        Confirmed
    }

    /// <summary>The store sizes of photos the cloud already held (skip rows carry no size of their own).</summary>
    public static class OptosAdvanceFoundSizes
    {
        public enum Lookup
        {
            /// <summary>Not a skip row: its size is its own.</summary>
            NotNeeded,

            /// <summary>Already known, or found in the store count now.</summary>
            Found,

            /// <summary>The store count does not hold it (or has not been made).</summary>
            Missing
        }

        /// <summary>Looks up the store size of a cloud-skip row in the store count and keeps it in <paramref name="found"/>.</summary>
        public static Lookup Note(OptosLocalSeenLedgerRow ledgered, IReadOnlyDictionary<string, long> fileSizes, OptosUploadSizes found,
            string countedFolder, string rootPath, string filePath, bool mapOntoGrant, string storeDatabasePath)
        {
            if (ledgered == null || !OptosAdvanceCloudSkips.IsCloudSkip(ledgered) || found == null)
                return Lookup.NotNeeded;
            long size;
            if (found.TryGet(ledgered.FileName, out size) && size > 0)
                return Lookup.Found;
            if (fileSizes == null)
                return Lookup.Missing;
            string relative = OptosAdvanceIndexPlanner.StoreRelativePath(filePath, countedFolder ?? storeDatabasePath, rootPath);
            if (relative != null && fileSizes.TryGetValue(relative.Replace('/', '\\').ToLowerInvariant(), out size) && size > 0)
            {
                found.Record(ledgered.FileName, size);
                return Lookup.Found;
            }
            return Lookup.Missing;
        }

        /// <summary>Whether a shelved record of the photo lane went out without the size of what was already there.</summary>
        public static bool LacksFoundSizes(HistoryTransferRecord shelved)
        {
            return shelved != null && shelved.AlreadyThere > 0 && shelved.InUnifiedBytes < 0;
        }
    }

    /// <summary>What the Optos Advance import counts a visit by.</summary>
    public static class OptosAdvanceImportModel
    {
        /// <summary>The entry every study folder of the store holds beside its series folders.</summary>
        public const string ComparisonImageFile = "Headers";
    }

    public sealed partial class OptosAdvanceTransferCount
    {
        /// <summary>A visit of the census: one the store did not accept is skipped, one it copied has come, the rest are not decided.</summary>
        public void Visit(DateTime capturedLocal, string ingestFolder, bool accepted, bool copied)
        {
            mListed++;
            if (!accepted)
                mRejected++;
            else if (copied)
                mCame++;
            else
                mNotDecided++;
        }

        /// <summary>
        /// Places a visit's ingest folder (a path on the Optos Advance PC) under the chosen folder by its leaf name:
        /// Ack when the store count holds files of it. Null when the count has not been made.
        /// </summary>
        public static (string IngestFolder, bool Ack)? TryMapToGrant(string ingestFolder, string comparisonFile, string rootPath,
            IReadOnlyDictionary<string, long> fileSizes)
        {
            if (string.IsNullOrWhiteSpace(ingestFolder) || fileSizes == null)
                return null;
            string leaf = ingestFolder.Replace('/', '\\').TrimEnd('\\');
            leaf = leaf.Substring(leaf.LastIndexOf('\\') + 1).ToLowerInvariant();
            if (leaf.Length == 0)
                return null;
            string prefix = leaf + "\\";
            bool held = fileSizes.Keys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal));
            string mapped = string.IsNullOrWhiteSpace(rootPath) ? leaf : OptosAdvanceIndexPlanner.JoinWindowsPath(rootPath, leaf);
            return (mapped, held);
        }
    }

    /// <summary>Whether a visit's procedure was signed off in the cloud.</summary>
    public static class OptosAdvanceProcedureApprovalRules
    {
        public const string Unsigned = "unsigned";
        public const string Signed = "signed";
    }

    /// <summary>Whether a visit's patient identity agrees with the cloud's.</summary>
    public enum OptosAdvanceProcedureIdentityStatus
    {
        Unknown,
        Consistent,
        Conflicting
    }

    /// <summary>When the browse rows write their folder-scan copy search into the day's cache.</summary>
    public enum OptosAdvanceFolderScanCopySearch
    {
        /// <summary>Each row as its answer comes.</summary>
        PerItemFreeze,

        /// <summary>From the index only, the copies this PC made.</summary>
        IndexOnly,

        /// <summary>All rows once the page is answered.</summary>
        BatchFreeze
    }

    public sealed partial class OptosAdvanceVisitBrowseRow
    {
        public string PatientId => Visit.PatientId;

        public string PatientFamilyName => Visit.FamilyName;

        public string PatientGivenName => Visit.GivenName;

        public DateTime? PatientDateOfBirth => Visit.DateOfBirth;

        /// <summary>The patient is known only from the visit's files (no clinic ID).</summary>
        public bool FileOnlyPatient => string.IsNullOrWhiteSpace(Visit.PatientId);

        /// <summary>The visit lacks the family name, given name or birth date a name match needs.</summary>
        public bool HasIncompleteIdentity => Visit.FamilyName.Length == 0 || Visit.GivenName.Length == 0 || !Visit.DateOfBirth.HasValue;

        public bool? IsCopiedToCloud { get; set; }

        public bool? IsLegacyCopiedToCloud { get; set; }

        public bool IsSkippedAsKnownCopy { get; set; }

        public string SkipReason { get; set; }

        public DateTime? PostFireGraceUntil { get; set; }

        public string ApprovalState { get; set; } = OptosAdvanceProcedureApprovalRules.Unsigned;

        public bool MentionsAnotherPatient { get; set; }

        public bool LegacyNoteMentionsAnotherPatient { get; set; }

        public bool IsSharedMrn { get; set; }

        public OptosAdvanceProcedureIdentityStatus IdentityStatus { get; set; }

        /// <summary>How an automatic match was decided, for the audit.</summary>
        public string AuditAutoMatch { get; set; }

        public bool CloudPresenceChecked { get; set; }

        public bool PatientHasCloudContactInfo { get; set; }

        /// <summary>The visit is held in DradeZa, by this PC's copies or as the cloud check found it.</summary>
        public bool InDradeZa { get; set; }

        /// <summary>Where DradeZa's copy of the visit came from, for the row's status.</summary>
        public string DradeZaSource { get; set; }

        /// <summary>A clinic ID the cloud can be asked with.</summary>
        public static bool HasValidCloudPatient(string patientId)
        {
            return PatientIdentityRules.NormalizeEmrId(patientId, false) != null;
        }

        /// <summary>A visit without a clinic ID that can still be matched by name and birth date.</summary>
        public static bool HasEyeLessonBackfillCandidate(OptosAdvanceVisitBrowseRow row)
        {
            return row != null && !HasValidCloudPatient(row.PatientId) && !row.HasIncompleteIdentity;
        }

        /// <summary>Sets the identity status from what the cloud answered about the patient.</summary>
        public void ApplyPatientStatus()
        {
            IdentityStatus = PatientIdentityConflict || MentionsAnotherPatient
                ? OptosAdvanceProcedureIdentityStatus.Conflicting
                : CloudPresenceChecked ? OptosAdvanceProcedureIdentityStatus.Consistent : OptosAdvanceProcedureIdentityStatus.Unknown;
        }
    }
}
