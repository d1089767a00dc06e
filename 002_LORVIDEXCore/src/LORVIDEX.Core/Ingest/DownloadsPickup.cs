using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>What kind of Downloads file is this?</summary>
    public enum DownloadsPickupKind
    {
        None,
        Dicom,
        Zip,
    }

    /// <summary>What may the Downloads pickup do with a finished Downloads file?</summary>
    public enum DownloadsPickupVerdict
    {
        // Not an Olleyes DICOM: leave it alone.
        NotOurs,

        // Copy it into the local inbox; the normal watcher path takes it from there.
        Take,

        // Already taken once for this machine: a reboot or a Downloads rescan must not copy it again.
        AlreadyTaken,

        // A DICOM whose SOP class is not Encapsulated PDF Storage.
        NotAReport,

        // Saved before the pickup's first run: left alone.
        SavedBeforePickup,
    }

    /// <summary>The Downloads pickup rules. Pure so the decisions are
    /// testable without a filesystem.</summary>
    public static class DownloadsPickupRules
    {
        // Encapsulated PDF Storage, the SOP class of the Olleyes report.
        public const string EncapsulatedPdfSopClass = "1.2.840.10008.5.1.4.1.1.104.1";

        // The acceptance keys on this DICOM attribute.
        public const string OlleyesManufacturer = "Olleyes";

        // Bounded reads.
        public const long MaxDicomBytes = 104857600;

        public const long MaxZipBytes = 104857600;
        public const int MaxZipEntries = 32;
        public const long MaxZipEntryBytes = 104857600;

        public const string WritingSuffix = ".iataking";

        // How many taken keys the ledger keeps.
        public const int LedgerCap = 5000;

        // A recognized file kind by extension. Anything else is never a pickup candidate: bytes are
        // never probed.
        public static DownloadsPickupKind KindOf(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return DownloadsPickupKind.None;
            string name = fileName.Trim();
            // Office and editor lock companions ("~$Report.dcm", ".#Report.dcm") are not pickups.
            if (name.StartsWith("~$", StringComparison.Ordinal)
                || name.StartsWith(".", StringComparison.Ordinal)) return DownloadsPickupKind.None;
            if (EndsWith(name, ".dcm") || EndsWith(name, ".dicom")) return DownloadsPickupKind.Dicom;
            if (EndsWith(name, ".zip")) return DownloadsPickupKind.Zip;
            return DownloadsPickupKind.None;
        }

        // Size gate: empty files and files over the kind's cap are not read.
        public static bool IsReadableSize(DownloadsPickupKind kind, long bytes)
        {
            if (bytes <= 0) return false;
            if (kind == DownloadsPickupKind.Dicom) return bytes <= MaxDicomBytes;
            if (kind == DownloadsPickupKind.Zip) return bytes <= MaxZipBytes;
            return false;
        }

        // Inside a ZIP: only small file entries whose own leaf name is a DICOM, cumulative caps held
        // by the caller. The entry's declared size is checked, not its content.
        public static bool IsZipEntryCandidate(string entryFullName, long length)
        {
            if (string.IsNullOrEmpty(entryFullName)) return false;
            // Directory entries end with "/". Backslash-only directory entries are legal ZIP data too.
            if (length <= 0 || length > MaxZipEntryBytes
                || entryFullName.EndsWith("/", StringComparison.Ordinal)
                || entryFullName.EndsWith("\\", StringComparison.Ordinal)) return false;
            return KindOf(LeafName(entryFullName)) == DownloadsPickupKind.Dicom;
        }

        // The final path component, "/" or "\" separated, regardless of the running platform.
        public static string LeafName(string entryFullName)
        {
            if (string.IsNullOrEmpty(entryFullName)) return entryFullName;
            int slash = Math.Max(entryFullName.LastIndexOf('/'), entryFullName.LastIndexOf('\\'));
            return slash < 0 ? entryFullName : entryFullName.Substring(slash + 1);
        }

        // The acceptance: the manufacturer attribute is Olleyes.
        public static bool IsOlleyes(string manufacturer)
        {
            return manufacturer != null && string.Equals(
                manufacturer.Trim(), OlleyesManufacturer, StringComparison.OrdinalIgnoreCase);
        }

        // The per-test memory: the study id when the DICOM carries one; the SOP instance
        // otherwise. Null when neither is present, and the caller takes without remembering.
        public static string TestKey(string manufacturer, string studyId, string sopInstanceUid)
        {
            string device = (manufacturer ?? "").Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(studyId)) return device + "|study|" + studyId.Trim();
            if (!string.IsNullOrWhiteSpace(sopInstanceUid)) return device + "|sop|" + sopInstanceUid.Trim();
            return null;
        }

        // A file saved more than BeforeFirstRunGrace before the first run counts as saved before
        // the pickup. An unknown save time or first run never does.
        public static bool IsSavedBeforePickup(long savedUtcTicks, DateTime firstRunUtc)
        {
            return savedUtcTicks > 0
                && firstRunUtc != default(DateTime)
                && savedUtcTicks < firstRunUtc.Ticks - BeforeFirstRunGrace.Ticks;
        }

        // The pickup decision for a finished, readable candidate file. Memory (AlreadyTaken) outranks
        // the clock: a file this machine already took is finished work either way.
        public static DownloadsPickupVerdict Decide(string manufacturer, string sopClassUid,
            string testKey, Func<string, bool> alreadyTaken,
            bool savedBeforePickup = false)
        {
            if (!IsOlleyes(manufacturer)) return DownloadsPickupVerdict.NotOurs;
            if (!string.Equals((sopClassUid ?? "").Trim(), EncapsulatedPdfSopClass,
                StringComparison.Ordinal)) return DownloadsPickupVerdict.NotAReport;
            if (testKey != null && alreadyTaken != null && alreadyTaken(testKey))
                return DownloadsPickupVerdict.AlreadyTaken;
            if (savedBeforePickup) return DownloadsPickupVerdict.SavedBeforePickup;
            return DownloadsPickupVerdict.Take;
        }

        // The leaf name for the copy in the local inbox. A ZIP child carries its parent's name plus
        // ".dcm".
        public static string InboxName(string downloadName, bool fromZip)
        {
            string name = string.IsNullOrWhiteSpace(downloadName) ? "olleyes-report.dcm" : downloadName.Trim();
            if (!fromZip) return name;
            if (EndsWith(name, ".zip")) name = name.Substring(0, name.Length - 4);
            return name + ".dcm";
        }

        static bool EndsWith(string name, string extension)
        {
            return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }

        // A candidate waits this long past its last observed change before the pickup takes it.
        public static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(2);

        // The Downloads pass interval.
        public static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(3);

        // Grace before the first run for filesystem timestamp granularity.
        public static readonly TimeSpan BeforeFirstRunGrace = TimeSpan.FromDays(1);
    }

    /// <summary>The decision one candidate's settle bookkeeping yields on a pass.</summary>
    public enum DownloadsPickupFileState
    {
        // New, still growing, or unobservable: look again next pass.
        Settling,

        // Size and timestamp unchanged past the settle window: safe to read and decide.
        Ready,

        // Already handled at this size and stamp: nothing more to do on later passes.
        Done,
    }

    /// <summary>
    /// Per-pass settle tracking keyed by candidate path. A file seen for the first time
    /// is never ready, so a restarted tray that already sees a fully written file still waits one
    /// full window. Entries are dropped when they vanish from Downloads.
    /// </summary>
    public sealed class DownloadsPickupSettle
    {
        sealed class Seen
        {
            public long Bytes;
            public long StampUtcTicks;
            public DateTime FirstSeenUtc;
            public bool Done;
        }

        readonly TimeSpan mSettleTime;
        readonly Dictionary<string, Seen> mSeen =
            new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);

        public DownloadsPickupSettle() : this(DownloadsPickupRules.SettleTime) { }

        public DownloadsPickupSettle(TimeSpan settleTime)
        {
            mSettleTime = settleTime;
        }

        public int Count { get { return mSeen.Count; } }

        public DownloadsPickupFileState Observe(string path, long bytes,
            long stampUtcTicks, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(path)) return DownloadsPickupFileState.Settling;
            Seen seen;
            if (!mSeen.TryGetValue(path, out seen)
                || seen.Bytes != bytes || seen.StampUtcTicks != stampUtcTicks)
            {
                mSeen[path] = new Seen { Bytes = bytes, StampUtcTicks = stampUtcTicks, FirstSeenUtc = nowUtc };
                return DownloadsPickupFileState.Settling;
            }
            if (seen.Done) return DownloadsPickupFileState.Done;
            return nowUtc - seen.FirstSeenUtc >= mSettleTime
                ? DownloadsPickupFileState.Ready
                : DownloadsPickupFileState.Settling;
        }

        // Decided (taken or defensively skipped): later passes report it done.
        public void MarkDone(string path)
        {
            Seen seen;
            if (!string.IsNullOrEmpty(path) && mSeen.TryGetValue(path, out seen)) seen.Done = true;
        }

        // A ready candidate the decision could not finish (a transient read fault): wait another
        // full window, or the longer wait when given, before the next attempt.
        public void Retry(string path, DateTime nowUtc, TimeSpan wait = default(TimeSpan))
        {
            Seen seen;
            if (!string.IsNullOrEmpty(path) && mSeen.TryGetValue(path, out seen))
            {
                seen.Done = false;
                seen.FirstSeenUtc = wait > mSettleTime ? nowUtc + (wait - mSettleTime) : nowUtc;
            }
        }

        // Drop every tracked path not in the present set.
        public void KeepOnly(ICollection<string> present)
        {
            if (present == null) return;
            var gone = new List<string>();
            foreach (string path in mSeen.Keys)
                if (!present.Contains(path)) gone.Add(path);
            foreach (string path in gone) mSeen.Remove(path);
        }
    }

    /// <summary>
    /// The persistent taken-set: test keys the Downloads pickup already copied into the
    /// local inbox, persisted as data so a tray restart after a reboot cannot copy old files again.
    /// Pure over injected lines; the tray adapter owns the file and the file lock.
    /// Line format: "<utc epoch ticks>\t<key>"; lines that do not parse are skipped on Load; bounded
    /// by oldest-first trimming.
    /// </summary>
    public sealed class DownloadsPickupLedger
    {
        readonly Dictionary<string, long> mTaken = new Dictionary<string, long>(StringComparer.Ordinal);

        public int Count { get { return mTaken.Count; } }

        // Parse persisted lines into the set. Later duplicates keep the newest timestamp.
        public static DownloadsPickupLedger Load(IEnumerable<string> lines)
        {
            var ledger = new DownloadsPickupLedger();
            if (lines == null) return ledger;
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                int tab = raw.IndexOf('\t');
                long ticks;
                if (tab > 0 && tab != raw.Length - 1
                    && long.TryParse(raw.Substring(0, tab), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out ticks))
                    ledger.Add(raw.Substring(tab + 1), ticks);
            }
            return ledger;
        }

        public bool Contains(string key)
        {
            return key != null && mTaken.ContainsKey(key);
        }

        public void Add(string key, long utcTicks)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            key = key.Trim();
            long existing;
            if (!mTaken.TryGetValue(key, out existing) || utcTicks > existing) mTaken[key] = utcTicks;
        }

        // Persisted lines, newest first, capped. Oldest are dropped first.
        public List<string> ToLines(int cap = DownloadsPickupRules.LedgerCap)
        {
            var pairs = new List<KeyValuePair<string, long>>(mTaken);
            pairs.Sort((a, b) =>
            {
                int by = b.Value.CompareTo(a.Value);
                return by != 0 ? by : string.CompareOrdinal(a.Key, b.Key);
            });
            var lines = new List<string>();
            for (int i = 0; i < pairs.Count && i < Math.Max(0, cap); i++)
                lines.Add(pairs[i].Value.ToString(CultureInfo.InvariantCulture) + "\t" + pairs[i].Key);
            return lines;
        }
    }
}
