/*
 * Holds the records a ledger keeps: CirrusLedgerAcquisition tracks state per acquisition key, and
 * CirrusLedgerFile tracks state per file, linking back to an acquisition through AcquisitionKey
 * and to another file record through Next. Their setters are internal, so code outside the
 * assembly can read these records but not change them. CirrusHandoffIntent groups immutable
 * CirrusIntentFile entries under an acquisition and lane, and StagedFiles picks the files by role.
 * CirrusUploadCounts and CirrusOwedChange are small immutable values filled only by their
 * constructors.
 */
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    public sealed class CirrusLedgerAcquisition
    {
        /// <summary>
        /// Key is stored exactly as given, even if null; the other strings start empty, so they are
        /// not null until the ledger assigns them.
        /// </summary>
        internal CirrusLedgerAcquisition(string key)
        {
            Key = key;
            Reason = string.Empty;
            PatientHash = string.Empty;
            Eye = string.Empty;
            Day = string.Empty;
            Signatures = string.Empty;
        }

        public string Key { get; }
        public string PatientHash { get; internal set; }
        public string Eye { get; internal set; }
        public string Day { get; internal set; }
        public CirrusLane Lane { get; internal set; }
        public CirrusOutcome Outcome { get; internal set; }
        public string Reason { get; internal set; }
        public int Failures { get; internal set; }
        public long RetryAtTicks { get; internal set; }
        public long HeldSinceTicks { get; internal set; }
        public long UpdatedTicks { get; internal set; }
        public int OctCount { get; internal set; }
        public int PhotoCount { get; internal set; }
        public string Signatures { get; internal set; }
        /// <summary>
        /// Computed from the current Outcome by CirrusLedger.IsDoneOutcome each time it is read, so
        /// it follows every change to Outcome.
        /// </summary>
        public bool IsDone { get { return CirrusLedger.IsDoneOutcome(Outcome); } }

        internal bool Claims
        {
            get
            {
                // True only for Handed, AlreadyInCloud and Emitted; any other outcome yields
                // false.
                return Outcome == CirrusOutcome.Handed
                    || Outcome == CirrusOutcome.AlreadyInCloud
                    || Outcome == CirrusOutcome.Emitted;
            }
        }
    }

    public sealed class CirrusLedgerFile
    {
        /// <summary>
        /// Key is held in the form returned by CirrusNames.Pack; the Key property unpacks it on
        /// every read, and KeyIs passes it to CirrusNames.Equal.
        /// </summary>
        private readonly object mKey;

        internal CirrusLedgerFile(string key)
        {
            // A null key is packed as an empty string.
            mKey = CirrusNames.Pack(key ?? string.Empty);
            Reason = string.Empty;
            AcquisitionKey = string.Empty;
        }

        public string Key { get { return CirrusNames.Unpack(mKey); } }
        public long Size { get; internal set; }
        public long WriteTicks { get; internal set; }
        public CirrusOutcome Outcome { get; internal set; }
        public string Reason { get; internal set; }
        public string AcquisitionKey { get; internal set; }
        public long UpdatedTicks { get; internal set; }
        public long SopHash { get; internal set; }
        /// <summary>
        /// Lets file records be chained one after another; only code within the assembly can set
        /// it.
        /// </summary>
        internal CirrusLedgerFile Next { get; set; }

        internal bool KeyIs(string key) { return CirrusNames.Equal(mKey, key); }
    }

    /// One file of a handoff intent.
    public sealed class CirrusIntentFile
    {
        public CirrusIntentFile(string key, long size, long writeTicks,
            CirrusIntentRole role, long sopHash = 0, string reason = null)
        {
            // A null key or reason becomes an empty string; sopHash is 0 when the caller omits it.
            Key = key ?? string.Empty;
            Size = size;
            WriteTicks = writeTicks;
            Role = role;
            SopHash = sopHash;
            Reason = reason ?? string.Empty;
        }

        public string Key { get; }
        public long Size { get; }
        public long WriteTicks { get; }
        public CirrusIntentRole Role { get; }
        public long SopHash { get; }
        public string Reason { get; }

        public bool IsStaged
        {
            // Only the Upload and Analysis roles count as staged; StagedFiles filters on this.
            get { return Role == CirrusIntentRole.Upload || Role == CirrusIntentRole.Analysis; }
        }
    }

    public sealed class CirrusHandoffIntent
    {
        public string Key { get; internal set; }
        public string AcquisitionKey { get; internal set; }
        public CirrusLane Lane { get; internal set; }
        public long EmittedTicks { get; internal set; }
        public IReadOnlyList<CirrusIntentFile> Files { get; internal set; }
        public IEnumerable<CirrusIntentFile> StagedFiles
        {
            // The filter runs again on each enumeration, and Files must be assigned first, since
            // Where throws ArgumentNullException when its source is null.
            get { return Files.Where(f => f.IsStaged); }
        }
    }

    public struct CirrusUploadCounts
    {
        public CirrusUploadCounts(int oct, int photo) { Oct = oct; Photo = photo; }
        public int Oct { get; }
        public int Photo { get; }
        /// <summary>
        /// Sums both counts, so Oct 3 and Photo 2 give Total 5.
        /// </summary>
        public int Total { get { return Oct + Photo; } }
    }

    public sealed class CirrusOwedChange
    {
        public CirrusOwedChange(string key, bool becameOwed,
            CirrusOutcome outcome, string reason, int failures,
            long owedSinceTicks, CirrusLane lane)
        {
            Key = key;
            BecameOwed = becameOwed;
            Outcome = outcome;
            // Only reason is turned from null into an empty string; key is kept as passed.
            Reason = reason ?? string.Empty;
            Failures = failures;
            OwedSinceTicks = owedSinceTicks;
            Lane = lane;
        }

        public string Key { get; }
        /// True when the key joined the owed set; false when its claim ended.
        public bool BecameOwed { get; }
        public CirrusOutcome Outcome { get; }
        public string Reason { get; }
        public int Failures { get; }
        public long OwedSinceTicks { get; }
        public CirrusLane Lane { get; }
    }
}
