/*
 * Holds a snapshot of an archive watcher's progress counts and turns it into two kinds of text: a
 * key=value log line through Describe, and sentences for the operator through the static helpers.
 * SentenceFor picks a message from State through StateSentence, then adds a note about unreadable
 * folders while work is still going on. The reading-archive case builds its sentence through
 * ReadingArchiveSentence, which uses OlderScansWait and AboutLeft to phrase the history window and
 * the time left. Setters are internal, so only code in the same assembly fills the snapshot, and
 * ForNewRoot gives the starting values for a fresh folder. Counts that use -1 for unknown are left
 * out of the sentences rather than printed.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The CIRRUS watcher's progress, with the readable sentence shown to the
    /// operator.
    /// </summary>
    public sealed class CirrusProgress
    {
        /// <summary>
        /// ForNewRoot puts this into Sentence, so a newly chosen folder shows a message before any
        /// state-based sentence is built.
        /// </summary>
        public const string CheckingNewFolderSentence = "Checking the new folder...";

        public CirrusHealthState State { get; internal set; }
        public string Sentence { get; internal set; }
        public string Reason { get; internal set; }
        public int Buckets { get; internal set; }
        public int BucketsListedThisRun { get; internal set; }

        /// <summary>
        /// OlderScansWait reads this after trimming and lower-casing it. "off", "all", "today" and
        /// "&lt;N&gt;d", with N a plain positive integer, each get their own wording; null or
        /// anything else gets a generic phrase.
        /// </summary>
        public string HistoryWindowKey { get; internal set; }

        // Minutes left for the listing and header phases; -1 when unknown.
        public int ListingMinutesLeft { get; internal set; } = -1;

        public int HeadersMinutesLeft { get; internal set; } = -1;

        // -1 while unknown.
        public long FilesKnownBytes { get; internal set; } = -1;

        // -1 while unknown.
        public long TransferInUnifiedBytes { get; internal set; } = -1;
        public long TransferUploadedBytes { get; internal set; } = -1;
        public string BucketProblem { get; internal set; } = string.Empty;

        /// <summary>
        /// This starts non-null, but Describe still checks it for null because the internal setter
        /// can replace it.
        /// </summary>
        public CirrusCounters Counters { get; internal set; } = new CirrusCounters();

        public string CurrentPatientId { get; internal set; }
        public DateTime? LastCaptureSeenLocal { get; internal set; }
        public DateTime? LastNewFileUtc { get; internal set; }
        public DateTime? LastLiveHandedUtc { get; internal set; }

        public int FilesKnown { get; internal set; }
        public int HeadersPending { get; internal set; }
        public int HeadersRetrying { get; internal set; }
        public int FilesParked { get; internal set; }

        // Whether the archive walk completed.
        public bool CatalogComplete { get; internal set; }
        public int UnlinkedAnalyses { get; internal set; }

        // Recorded separately from UnlinkedAnalyses.
        public int UnlinkedAnalysesRecorded { get; internal set; }
        public int PatientsTotal { get; internal set; }
        public int PatientsDone { get; internal set; }
        public int AcquisitionsTotal { get; internal set; }

        public int LiveWaiting { get; internal set; }
        public int HistoryWaiting { get; internal set; }
        public int OutsideWindow { get; internal set; }
        public int Handed { get; internal set; }
        public int HandedLive { get; internal set; }
        public int HandedHistory { get; internal set; }
        public int AlreadyInCloud { get; internal set; }
        public int SkippedNothingToUpload { get; internal set; }
        public int Parked { get; internal set; }
        public int RetryWaiting { get; internal set; }
        public int Held { get; internal set; }
        public int Gone { get; internal set; }
        public int InFlight { get; internal set; }
        public int Recovering { get; internal set; }
        public int FollowUpsWaiting { get; internal set; }
        public bool HistoryEnabled { get; internal set; }
        public bool NewestFirst { get; internal set; }
        /// <summary>
        /// This is derived from NewestFirst, so the two can never disagree; Describe logs it as
        /// order=.
        /// </summary>
        public string BackfillOrder => NewestFirst ? "patient-newest" : "patient-oldest";
        public int WalkPosition { get; internal set; }
        public int WalkCount { get; internal set; }
        public int WalkRound { get; internal set; }
        public int TransferListed { get; internal set; }
        public string TransferWindow { get; internal set; }
        public int TransferCame { get; internal set; }
        public int TransferUploadedRows { get; internal set; }
        public int TransferInCloud { get; internal set; }
        public int TransferNothingToUpload { get; internal set; }
        public int TransferNoIdentity { get; internal set; }
        public int TransferUnreadable { get; internal set; }
        public int TransferFailedEveryRung { get; internal set; }
        public int TransferGone { get; internal set; }
        public int TransferPending { get; internal set; }
        public long TransferEarliestHandedUtcTicks { get; internal set; }

        public int ParkedTotal { get; internal set; }
        public DateTime? LastParkedRetryUtc { get; internal set; }
        public int OlderAppearances { get; internal set; }
        public int ClockSuspectAppearances { get; internal set; }

        public DateTime? NewestFileWriteUtc { get; internal set; }
        public DateTime? NewestFileCaptureLocal { get; internal set; }

        // Archive folders that could not be read.
        public int BucketsFailing { get; internal set; }

        public DateTime? LaneLastRanUtc { get; internal set; }

        /// <summary>
        /// The single local-time floor for live priority.
        /// </summary>
        public DateTime LiveFloorLocal { get; internal set; }

        public long Ticks { get; internal set; }
        public long LastTickMs { get; internal set; }
        public long MaxTickMs { get; internal set; }
        public double AverageTickMs { get; internal set; }
        public long BytesReadTotal { get; internal set; }
        public long BytesReadLastTick { get; internal set; }
        public long HeaderReadsTotal { get; internal set; }

        /// <summary>
        /// One readable line suitable for a log.
        /// </summary>
        public string Describe()
        {
            // The line is built from three string.Format pieces joined together; the first takes
            // 34 arguments, {0} to {33}, ending with Counters.Describe(). patients= prints done
            // before total (e.g. 12/40), and F1 prints an AverageTickMs of 3.456 as 3.5. The
            // invariant culture keeps number formatting the same on every PC.
            return string.Format(CultureInfo.InvariantCulture,
                "state={0} buckets={1} files={2} headersPending={3} retrying={4} fileParked={5} catalogComplete={6} patients={7}/{8} acq={9} liveWaiting={10} historyWaiting={11} handed={12} (live {13}, history {14}) inCloud={15} nothingToUpload={16} parked={17} retry={18} held={19} inFlight={20} walk={21}/{22} order={23} lastTickMs={24} maxTickMs={25} avgTickMs={26:F1} bytes={27} unlinkedAnalyses={28} unlinkedRecorded={29} gone={30} recovering={31} followUps={32} {33}",
                State, Buckets, FilesKnown, HeadersPending, HeadersRetrying,
                FilesParked, CatalogComplete, PatientsDone, PatientsTotal,
                AcquisitionsTotal, LiveWaiting, HistoryWaiting,
                Handed, HandedLive, HandedHistory,
                AlreadyInCloud, SkippedNothingToUpload, Parked,
                RetryWaiting, Held, InFlight, WalkPosition, WalkCount, BackfillOrder,
                LastTickMs, MaxTickMs, AverageTickMs, BytesReadTotal,
                UnlinkedAnalyses, UnlinkedAnalysesRecorded,
                Gone, Recovering, FollowUpsWaiting, Counters == null ? string.Empty : Counters.Describe())
                + string.Format(CultureInfo.InvariantCulture,
                    " parkedTotal={0} bucketsFailing={1} olderAppearances={2} clockSuspect={3} outsideWindow={4}",
                    ParkedTotal, BucketsFailing, OlderAppearances, ClockSuspectAppearances, OutsideWindow)
                + string.Format(CultureInfo.InvariantCulture,
                    " bucketsListed={0} listingMinLeft={1} headersMinLeft={2} window={3}",
                    BucketsListedThisRun, ListingMinutesLeft, HeadersMinutesLeft,
                    HistoryWindowKey ?? string.Empty);
        }

        public static CirrusProgress ForNewRoot()
        {
            // Reason and CurrentPatientId start empty rather than null. HistoryWindowKey is left
            // null, which Describe and ReadingArchiveSentence both treat as empty.
            return new CirrusProgress
            {
                State = CirrusHealthState.Starting,
                Sentence = CheckingNewFolderSentence,
                Reason = string.Empty,
                CurrentPatientId = string.Empty
            };
        }

        internal static string ReadingArchiveSentence(int filesRead, int filesKnown,
            int bucketsListed, int buckets)
        {
            // This short form passes no window and unknown (-1) minutes, so no time-left note
            // appears and the older-scans phrase is the generic fallback.
            return ReadingArchiveSentence(filesRead, filesKnown, bucketsListed, buckets,
                string.Empty, -1, -1);
        }

        internal static string ReadingArchiveSentence(int filesRead, int filesKnown,
            int bucketsListed, int buckets, string window,
            int listingMinutesLeft, int headersMinutesLeft)
        {
            // While folders are still being listed the sentence counts folders
            // and files read so far; afterwards it counts files read of files known.
            bool listing = buckets <= 0 || bucketsListed < buckets;
            // listing is also true when buckets is 0 or below; the folder part is then empty,
            // leaving only the file count. The listing flag also changes how the older-scans
            // phrase ends.
            string olderWait = OlderScansWait((window ?? string.Empty).Trim().ToLowerInvariant(), listing);
            if (listing)
            {
                // Example: bucketsListed=12, buckets=40, listingMinutesLeft=30 and filesRead=1234
                // give "folder 12 of 40 (about 30 min left), 1,234 scan files read." A negative
                // bucketsListed or filesRead prints as 0.
                var bucketPart = buckets > 0
                    ? string.Format(CultureInfo.InvariantCulture,
                        "folder {0:N0} of {1:N0}{2}, ",
                        Math.Max(0, bucketsListed), buckets, AboutLeft(listingMinutesLeft))
                    : string.Empty;
                return string.Format(CultureInfo.InvariantCulture,
                    "Reading the CIRRUS archive: {0}{1:N0} scan files read. New scans go now; {2}.",
                    bucketPart, Math.Max(0, filesRead), olderWait);
            }
            // filesRead is clamped to 0..filesKnown, so 900 read of 850 known prints "850 of 850".
            return string.Format(CultureInfo.InvariantCulture,
                "Reading the CIRRUS archive: {0:N0} of {1:N0} scan files read{2}. New scans go now; {3}.",
                Math.Max(0, Math.Min(filesRead, filesKnown)), Math.Max(0, filesKnown),
                AboutLeft(headersMinutesLeft), olderWait);
        }

        private static string OlderScansWait(string window, bool listing)
        {
            // The "off" and "all" answers are the same whether or not folders are still being
            // listed.
            if (window == "off") return "older scans are not brought in";
            if (window == "all") return "the clinic's whole history starts when every scan file is read";

            string about;
            if (window == "today") about = "today";
            else
            {
                int days;
                // NumberStyles.None accepts digits only. So "7d" gives "the last 7 days" and "1d"
                // gives "the last 1 day", while "0d", "d", "+7d" and "7 d" all leave about null.
                about = window.Length > 1 && window.EndsWith("d", StringComparison.Ordinal)
                    && int.TryParse(window.Substring(0, window.Length - 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out days) && days > 0
                        ? string.Format(CultureInfo.InvariantCulture, "the last {0:N0} day{1}",
                            days, days == 1 ? string.Empty : "s")
                        : null;
            }
            if (about == null) return "older scans start when this is done";
            // Example: "today" while listing gives "older scans from today start when every folder
            // is read"; once listing is done, it ends with "start in a moment" instead.
            return "older scans from " + about + (listing ? " start when every folder is read" : " start in a moment");
        }

        private static string AboutLeft(int minutes)
        {
            // Unknown (-1) and zero minutes both print nothing.
            if (minutes <= 0) return string.Empty;
            if (minutes < 90)
                return string.Format(CultureInfo.InvariantCulture, " (about {0:N0} min left)", minutes);
            // Hours round up: 90 minutes is 1.5 hours, so it prints "about 2 h", and 125 minutes
            // prints "about 3 h".
            return string.Format(CultureInfo.InvariantCulture, " (about {0:N0} h left)",
                (int)Math.Ceiling(minutes / 60.0));
        }

        // A patient's name is never part of the sentence.
        internal static string SentenceFor(CirrusProgress p, ICirrusClock clock)
        {
            string sentence = StateSentence(p, clock);
            // Only states where scanning carries on get the failing-folder note; other states,
            // such as FolderUnreachable, keep their own message unchanged. Example:
            // BucketsFailing=1 appends "1 archive folder could not be read; ..." in the singular.
            if (p.BucketsFailing > 0)
            {
                var busy = p.State == CirrusHealthState.Watching
                    || p.State == CirrusHealthState.ReadingArchive
                    || p.State == CirrusHealthState.BringingHistory
                    || p.State == CirrusHealthState.HistoryPaused;
                if (busy) sentence += string.Format(CultureInfo.InvariantCulture,
                    " {0} archive folder{1} could not be read; trying again (scans in the other folders still go).",
                    p.BucketsFailing, p.BucketsFailing == 1 ? string.Empty : "s");
            }
            return sentence;
        }

        private static string StateSentence(CirrusProgress p, ICirrusClock clock)
        {
            switch (p.State)
            {
                case CirrusHealthState.FolderUnreachable:
                    return "The CIRRUS archive folder cannot be reached. Check that the CIRRUS PC is on and the folder on the CIRRUS tab (Connection) still opens.";
                case CirrusHealthState.NotAllowed:
                    return "DradeZa is not allowed to read the CIRRUS archive folder. Pick the folder again on the CIRRUS tab (Connection).";
                case CirrusHealthState.ShareNotAnswering:
                    return "The CIRRUS archive share is not answering; trying again in a moment.";
                case CirrusHealthState.CannotSave:
                    return "DradeZa could not save its CIRRUS progress on this PC; new scans still go, older scans wait until saving works again (it tries every few seconds).";
                case CirrusHealthState.ReadingArchive:
                {
                    // A file counts as read when its header is neither pending nor retrying. For
                    // example, 1,000 known, 150 pending and 20 retrying give 830; the result is
                    // clamped at 0 if pending plus retrying ever exceeds known.
                    var finishing = Math.Max(0, p.FilesKnown - p.HeadersPending - p.HeadersRetrying);
                    return ReadingArchiveSentence(finishing, p.FilesKnown, p.BucketsListedThisRun,
                        p.Buckets, p.HistoryWindowKey, p.ListingMinutesLeft, p.HeadersMinutesLeft);
                }
                case CirrusHealthState.BringingHistory:
                case CirrusHealthState.HistoryPaused:
                    // One format serves both history states, and only HistoryPaused adds the
                    // paused suffix. NewestFirst chooses the order phrase.
                    return string.Format(CultureInfo.InvariantCulture,
                        "Bringing in history patient by patient, {0} first (Options > Process newest first): {1:N0} of {2:N0} scans checked, {3:N0} copied, {4:N0} already in DradeZa, {5:N0} parked{6}.",
                        p.NewestFirst ? "most recently seen" : "least recently seen",
                        p.WalkPosition, p.WalkCount, p.Handed, p.AlreadyInCloud, p.Parked,
                        p.State == CirrusHealthState.HistoryPaused ? " (paused while new scans are saved)" : string.Empty);
                // Every state without its own case lands here, including Starting and Watching.
                default:
                {
                    // The last-scan time needs both a last-new-file time and a clock to convert it
                    // from UTC to local; without either, the sentence says nothing new yet. The
                    // invariant culture prints an English month abbreviation and AM/PM.
                    var age = p.LastNewFileUtc.HasValue && clock != null
                        ? "; last new scan " + clock.ToLocal(p.LastNewFileUtc.Value).ToString("MMM d h:mm tt", CultureInfo.InvariantCulture)
                        : "; nothing new yet";
                    // The two parked counts are added together: Parked=2 and FilesParked=3 give "5
                    // could not be read".
                    var kept = (p.Parked > 0 || p.FilesParked > 0)
                        ? string.Format(CultureInfo.InvariantCulture, " {0:N0} could not be read (see the list).", p.Parked + p.FilesParked)
                        : string.Empty;
                    return string.Format(CultureInfo.InvariantCulture,
                        "Watching {0} CIRRUS archive folders{1}.", p.Buckets, age) + kept;
                }
            }
        }
    }
}
