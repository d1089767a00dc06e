using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Storage;
using Windows.Storage.Search;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The one owner of everything the Keratograph produces. There is exactly one
    /// instance for the whole app, shared by every desk. The device, its database, and the
    /// machine copy are all singletons, so owning it per desk was never honest - two desks
    /// watching at once would race on the working folder and the ledger files. Pictures come
    /// in through the same staging folder the other imaging connectors use; the bytes behind
    /// them are the PNG the device wrote, carried unchanged.
    /// </summary>
    public sealed partial class KeratographConnectorService
    {
        /// <summary>One definition of the exchange folder, shared with <see cref="KeratographRemoteService"/>.</summary>
        internal static readonly ConnectorStagingNames sStaging = new ConnectorStagingNames(
            "keratograph-stage",
            Array.Empty<string>());

        /// <summary>How often the folder is looked at.</summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long the locally copied database is trusted before the original is looked at
        /// again. The device is only rebooted at night, so a few minutes is safe and much
        /// cheaper than copying the file every pass.
        /// </summary>
        private static readonly TimeSpan DatabaseMaxAge = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Pause after a database that could not be copied or could not be read. Every
        /// attempt walks the whole exam folder and opens a file, so retrying every poll
        /// would keep the device's storage busy against the scan running in the same folder.
        /// </summary>
        private static readonly TimeSpan DatabaseRetryAfterFailure = TimeSpan.FromSeconds(30);

        /// <summary>How often the marker file is refreshed even when nothing changed.</summary>
        private static readonly TimeSpan StageThrottle = TimeSpan.FromMinutes(5);

        /// <summary>How often the count of missing exams is worked out.</summary>
        private static readonly TimeSpan MissingExamRecheck = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long a second check of a database picture that named an exam not seen yet
        /// waits, on the first and after that. The exam stores one picture and then its
        /// report, so a short wait usually turns this into an ordinary completed pair.
        /// </summary>
        private static readonly TimeSpan NewExamMissingRecheck = TimeSpan.FromSeconds(30);

        /// <summary>How old an exam may be and still count as new.</summary>
        private static readonly TimeSpan NewExamAge = TimeSpan.FromMinutes(30);

        /// <summary>How long a new exam's file is given to appear.</summary>
        private static readonly TimeSpan NewExamFileGrace = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Long enough that today still holds the picture after the remote asked for it twice
        /// (verification sends the request again, twelve seconds later).
        /// </summary>
        private static readonly TimeSpan FolderAdoptRetry = TimeSpan.FromMinutes(1);

        /// <summary>The same, for a failure that names the database rather than the folder.</summary>
        private static readonly TimeSpan FailedExamRetry = TimeSpan.FromMinutes(1);

        /// <summary>The wait instead of <see cref="FailedExamRetry"/> when the same exam keeps failing.</summary>
        private static readonly TimeSpan RepeatedFailureRetry = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long a database's records must have stopped changing, measured from the device's
        /// own clock, before they are believed.
        /// </summary>
        private static readonly TimeSpan UnsettledExamAge = TimeSpan.FromMinutes(5);

        /// <summary>How soon a database is looked at again after its records changed. More than one check is needed: the settle can outlast the last records the device writes.</summary>
        private static readonly TimeSpan UnsettledExamRetry = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Today waits this long for the catch-up box, while that box is still being filled, instead of taking the older exam in at once.
        /// </summary>
        private static readonly TimeSpan TodayWaitBlocksHistoryFor = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long looking for the folder may take before the office is told.
        /// </summary>
        private static readonly TimeSpan FolderLookupTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// How long reading the device's database may take before the office is told. The
        /// front end is built around friction being silent, so anything that may stall has
        /// to say so rather than sit holding a machine number on the printout.
        /// </summary>
        private static readonly TimeSpan DatabaseReadTimeout = TimeSpan.FromSeconds(120);

        /// <summary>How long turning the database into exams is held for before that is said.</summary>
        private static readonly TimeSpan DatabaseParseTimeout = TimeSpan.FromSeconds(120d);

        /// <summary>How long one .fda file is given to answer.</summary>
        private static readonly TimeSpan ExamFileReadTimeout = TimeSpan.FromSeconds(60d);

        /// <summary>How long turning one .fda file into its images is held for before the office is told.</summary>
        private static readonly TimeSpan ExamFileParseTimeout = TimeSpan.FromSeconds(30d);

        /// <summary>
        /// How long an obstacle is shown before the website is asked again, when the last
        /// reported state was already that very obstacle - so it was not new and nothing was
        /// pushed.
        /// </summary>
        private static readonly TimeSpan FailureHold = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The single instance. Everything the device produces is one device's, and every
        /// place at every desk looks at the same folder and keeps the same ledgers.
        /// </summary>
        private static readonly Lazy<KeratographConnectorService> sInstance =
            new Lazy<KeratographConnectorService>(() => new KeratographConnectorService());

        /// <summary>
        /// How often "the whole catalogue has been handed over" is recorded on its own, so a
        /// pass that handed over the last exam and changed nothing does not lose the record.
        /// </summary>
        private static readonly TimeSpan KnownPersistEvery = TimeSpan.FromMinutes(5);

        /// <summary>What the last change in the catalogue was, so the note above is not written again on a pass that changed nothing.</summary>
        private static int sLastWanted = -1;

        /// <summary>
        /// How far back the days missed while the app was closed are carried.
        /// </summary>
        private static readonly TimeSpan CatchUpLimit = TimeSpan.FromDays(30);

        /// <summary>How soon after finding a catch-up exam the file is rewritten with that day's handed-over subset, even while another exam is still in hand.</summary>
        private static readonly TimeSpan CatchUpPersistEvery = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The small margin when deciding whether a catch-up subset is one day behind the previous. The device's clock
        /// and the machine's do not agree exactly; a whole day apart is always two clear days.
        /// </summary>
        private static readonly TimeSpan CatchUpMargin = TimeSpan.FromHours(2);

        /// <summary>
        /// How often the listing is re-read to notice a new printout.
        /// </summary>
        private static readonly TimeSpan PrintoutListEvery = TimeSpan.FromSeconds(15);

        /// <summary>How long the printout folder is left alone after the first failed try.</summary>
        private static readonly TimeSpan PrintoutFolderBackoffFirst = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Most the folder is left alone between tries.
        /// </summary>
        private static readonly TimeSpan PrintoutFolderBackoffMost = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long reading the folder may take before the time itself is taken as the finding
        /// that the folder is held.
        /// </summary>
        private static readonly TimeSpan SlowPrintoutFolderFailure = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How soon the device's own write time of a printout is read again.
        /// </summary>
        private static readonly TimeSpan PrintoutWriteTimeRecheck = TimeSpan.FromMinutes(10);

        /// <summary>How soon a printout is asked about again.</summary>
        private static readonly TimeSpan PrintoutRecheck = TimeSpan.FromMinutes(1);

        /// <summary>How soon a printout that was given up on is looked at again.</summary>
        private static readonly TimeSpan PrintoutGaveUpRecheck = TimeSpan.FromMinutes(30);

        /// <summary>Most time one pass spends on statistics of the printouts in scope.</summary>
        private static readonly TimeSpan MaxPrintoutScopeStatTimePerPass =
            TimeSpan.FromSeconds(2);

        private static readonly TimeSpan PrintedAgainTimeoutPair =
            TimeSpan.FromMinutes(10);

        /// <summary>How long a short file statistic is given.</summary>
        private static readonly TimeSpan ShortStatTimeout =
            TimeSpan.FromSeconds(10);

        /// <summary>
        /// State labels held weaker than the picture states: any of them yields to the state
        /// of any printout that is actually handed over.
        /// </summary>
        private static readonly string[] FailureStates =
        {
            "not a keratograph folder",
            "pdms on sql server",
            "keratograph not turned on",
            "access denied",
            "folder missing",
            "database unreadable",
            "database not recognized",
            "copy failed",
            "folder not answering"
        };

        /// <summary>How often the folder is read for topography exports.</summary>
        private static readonly TimeSpan ExportListEvery = TimeSpan.FromSeconds(10);

        /// <summary>How long the listing is left alone the first time it cannot be read.</summary>
        private static readonly TimeSpan ExportFolderBackoffFirst = TimeSpan.FromMinutes(2);

        /// <summary>Most the listing is left alone between tries.</summary>
        private static readonly TimeSpan ExportFolderBackoffMost = TimeSpan.FromMinutes(10);

        /// <summary>How soon an export is looked at again.</summary>
        private static readonly TimeSpan ExportRecheck = TimeSpan.FromMinutes(1);

        /// <summary>How long a held map is left alone before it is looked at again.</summary>
        private static readonly TimeSpan ExportHeldRecheck = TimeSpan.FromMinutes(30);

        /// <summary>How soon a flat export is tried again.</summary>
        private static readonly TimeSpan FlatExportRetry = TimeSpan.FromSeconds(5);

        /// <summary>How long a flat export is given to settle before it is offered.</summary>
        private static readonly TimeSpan FlatExportSettle = TimeSpan.FromMinutes(2);

        /// <summary>How long a map that has been stored stays in the progress list, so the office can see it was done without the list growing for ever.</summary>
        private static readonly TimeSpan StoredMapKeep = TimeSpan.FromDays(30);

        /// <summary>
        /// What the database is telling us about why an exam was not handed over.
        /// </summary>
        private sealed class ExamNote
        {
            internal ExamNote(KeratographExamNoteKind kind, long retryAtUtcTicks)
            {
                Kind = kind;
                RetryAtUtcTicks = retryAtUtcTicks;
            }

            internal KeratographExamNoteKind Kind { get; }

            internal long RetryAtUtcTicks { get; }
        }

        /// <summary>
        /// Where the device keeps its copy of the exam database, the .fda files and the pictures.
        /// </summary>
        private sealed class KeratographLayout
        {
            internal KeratographInstall Install;
            internal StorageFile Database;
            internal StorageFolder ExamFolder;
            internal string Failure;
            internal string Detail;
        }

        /// <summary>What reading the exam database gave. SkippedRows is what exam rows were stepped over for being incomplete.</summary>
        private sealed class DatabaseRead
        {
            internal IReadOnlyList<KeratographExam> Exams;
            internal int SkippedRows;
        }

        /// <summary>The values one pass needs, kept together.</summary>
        private sealed class KeratographPassContext
        {
            internal KeratographPassContext(StorageFolder examFolder, string deviceName, int generation
                , CancellationToken ct)
            {
                ExamFolder = examFolder;
                DeviceName = deviceName;
                Generation = generation;
                Ct = ct;
            }

            internal StorageFolder ExamFolder { get; }
            internal string DeviceName { get; }
            internal int Generation { get; }
            internal CancellationToken Ct { get; }
        }

        /// <summary>Thrown when a read of the device did not answer within its limit.</summary>
        private sealed class KeratographFolderTimeoutException : TimeoutException
        {
            public KeratographFolderTimeoutException(string what, TimeSpan timeout)
                : base(what + " did not answer within "
                    + timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture) + " s")
            {
                What = what;
            }

            /// <summary>The read that was timed out, for the message the office sees.</summary>
            public string What { get; }
        }

        /// <summary>
        /// One verified picture handed to the staging folder, carried to its durable receipt.
        /// </summary>
        private sealed class HandOver
        {
            internal string Key;
            internal string LogText;
            internal string WorkingName;
            internal byte[] Bytes;
            internal string Sha;
            internal Dictionary<string, string> ExtractedData;
            internal string OriginFolderPath;
            internal string OriginFileName;
            internal DateTime ExamDate;
            /// <summary>The device's own file suffix - kept (case and all) so the stage file is named with the same one.</summary>
            internal string StageSuffix = ".png";
            internal Action RecordLedger;
        }

        /// <summary>What one printout's file is doing in the printout's folder.</summary>
        private sealed partial class PrintoutLook
        {
            internal StorageFile File;
            internal KeratographPrintoutState State = KeratographPrintoutState.Waiting;
            internal bool InScope = true;
            /// <summary>When this printout first appeared while looking at the folder.</summary>
            internal long FirstSeenUtcTicks;
            /// <summary>The printout's size and date. Minus one while not known.</summary>
            internal long Size = -1;
            internal long LastWriteUtcTicks = -1;
            /// <summary>Whether this printout was already in the folder when the first listing covering it was read.</summary>
            internal bool InBaseline;
            /// <summary>The device's own clock date of the printout. Null while not known.</summary>
            internal DateTime? WrittenLocal;
            /// <summary>When it was last asked, UTC ticks.</summary>
            internal long WrittenCheckedUtcTicks;
            /// <summary>When the next attempt may begin, UTC ticks.</summary>
            internal long NextTryUtcTicks;
            internal bool HeldTold;
            /// <summary>Why the last look could not say, so the reason the office is offered is not thrown away.</summary>
            internal string HeldReason;
            /// <summary>When the held reason was checked, so it is not asked again too soon.</summary>
            internal long HeldCheckedUtcTicks;
            /// <summary>How many looks in a row have failed.</summary>
            internal int FailuresInARow;
            /// <summary>Whether the last of those ran out of time.</summary>
            internal bool LastFailureTimedOut;
            internal bool NoExamYet;
            internal bool KeptInScope;
            /// <summary>A screenshot rather than an instrument print.</summary>
            internal bool IsScreen;
            internal bool IsImageNet;
            internal string ScreenHeldReason;
            internal long EmrSize = -1;
            internal long EmrLastWriteUtcTicks = -1;
            internal long NameTimeTicks;
            internal long WatchSize = -1;
            internal long WatchLastWriteUtcTicks = -1;
            internal long EmrSeenUtcTicks;
            internal bool Parked;

            /// <summary>What the last verdict was, so a repeat of the same held verdict is not told twice.</summary>
            internal string Verdict;

            /// <summary>When the folder was first read while this printout was in scope.</summary>
            internal DateTime? BaselineSinceLocal;
            internal bool Looked;
            internal int WatchTimeouts;

            /// <summary>When the folder last counted this printout as watched, UTC ticks.</summary>
            internal long WatchedUtcTicks;
            internal long UploadedBytes = -1;
            internal long HeldSize = -1;
            internal long HeldLastWriteUtcTicks = -1;
            internal long NotWholeSize = -1;
            internal long NotWholeLastWriteUtcTicks = -1;
        }

        /// <summary>
        /// What the listings of one folder reported about themselves, kept between looks.
        /// </summary>
        private sealed class FolderListing
        {
            /// <summary>Whether a listing's own reporting has been tested at all.</summary>
            internal bool Checked;

            /// <summary>How many times a sorted listing of this folder has come back without the files that were there.</summary>
            internal int SortedFailures;

            /// <summary>Whether the sorted listing answered this pass.</summary>
            internal bool LastSorted;

            internal bool TryPlainNext;

            /// <summary>How records are fetched from this folder's listing: null while not yet decided, <c>"sorted"</c>, or <c>"plain"</c>.</summary>
            internal volatile string Mode;

            internal bool NewestFirst = true;

            /// <summary>
            /// How many listings by name of this folder have been made.
            /// </summary>
            internal int ByNameListings;

            /// <summary>
            /// Whether listing by name has been told.
            /// </summary>
            internal bool ByNameTold;

            internal void Reset()
            {
                NewestFirst = true;
                Checked = false;
                SortedFailures = 0;
                TryPlainNext = false;
                ByNameListings = 0;
                ByNameTold = false;
            }
        }

        /// <summary>
        /// What one pass over the device's database reported about itself, so a page that feels
        /// slow can be seen instead of guessed at.
        /// </summary>
        private sealed class PollTelemetrySample
        {
            internal long DbReadMs = -1;
            internal long DbParseMs = -1;
            internal long Exams = -1;

            internal long Pending = -1;
        }

        /// <summary>The reservation record plus the matching verified handoff detail fields.</summary>
        private sealed class DurableHandoffReservation
        {
            internal DurableHandoffReservation(string workingDisplayName, string itemKey, string originalFileName
                , int tenantId, Guid locationId, string databaseFingerprintSha256
                , IDictionary<string, string> extractedData)
            {
                WorkingDisplayName = workingDisplayName;
                ItemKey = itemKey;
                OriginalFileName = originalFileName;
                TenantId = tenantId;
                LocationId = locationId;
                DatabaseFingerprintSha256 = databaseFingerprintSha256;
                ExtractedData =
                    new Dictionary<string, string>(extractedData, StringComparer.Ordinal);
            }

            internal string WorkingDisplayName { get; private set; }
            internal string ItemKey { get; private set; }
            internal string OriginalFileName { get; private set; }
            internal int TenantId { get; private set; }
            internal Guid LocationId { get; private set; }
            internal string DatabaseFingerprintSha256 { get; private set; }
            internal Dictionary<string, string> ExtractedData { get; private set; }
        }

        /// <summary>What was seen about one topography export.</summary>
        private sealed class ExportLook
        {
            internal StorageFile File;
            internal bool Flat;
            internal long Size = -1;
            internal long LastWriteUtcTicks = -1;
            internal ExportFileState State;
            internal string Reason;
            internal long NextTryUtcTicks;
            internal bool HeldTold;
            internal long FirstSeenUtcTicks;
            internal bool InBaseline;
            internal bool Looked;
            internal DateTime? BaselineSinceLocal;
        }

        /// <summary>What was read from one map, and how far it has got. Kept while the package is pending, so it can be retried without the file being read again.</summary>
        private sealed class PendingMap
        {
            internal string Key;
            internal KeratographExportPackage Package;
            internal byte[] Xml;
            /// <summary>How many examinations the map was collected with; -1 while not known.</summary>
            internal int ExamsVersion = -1;
            internal string MapSha;
            internal string SourceFile;
            internal bool Flat;
            internal long FirstSeenUtcTicks;
            internal bool InBaseline;
            internal DateTime? WrittenLocal;
            internal MapState State;
            internal string Reason;
            internal long NextTryUtcTicks;
            internal bool HeldTold;
            internal bool Stored;
        }

        [Serializable]
        private sealed class Lambdas
        {
            public static readonly Lambdas Instance = new Lambdas();
            public static Func<AlbeRo.Entities.Device, bool> IsDevicePresentFunc;
            public static 
                 Func<AlbeRo.Entities.Device, string> DeviceNameFunc;
            public static Func<string, bool> StringFilterFunc;
            public static Func<StorageFile, string> WorkingKeyFunc;
            public static Func<DurableHandoffReservation, string> ReservationKeyFunc;
            public static Func<KeyValuePair<string, string>, string> PairKeyFunc;
            public static 
                 Func<KeyValuePair<string, string>, string> PairValueFunc;
            public static Func<KeratographExam, bool> IsKeratographExamFunc;
            public static Func<PrintoutLook, bool> PrintoutFilterFunc;
            public static Func
                 <
                    StorageFile, bool> AcceptAnyFileFunc;
            public static Func<StorageFile, string> ListedFileNameFunc;
            public static Func
                 <StorageFile, string> SortedFileNameFunc;
            public static Func<StorageFile, bool> IsPdfFileFunc;
            public static Func
                   <PrintoutLook, long> WatchedTicksFunc;
            public static Func<PrintoutLook, long> HeldCheckedTicksFunc;
            public static Func
                 <KeratographExam, bool> ExamFilterFunc;
            public static Func<KeratographExam, DateTime> ExamDateFunc;
            public static Func
                   <KeyValuePair<string, PrintoutLook>, int> HasFailuresRankFunc;
            public static Func
                   <KeyValuePair<string, PrintoutLook>, long> FirstSeenTicksFunc;
            public static 
                 Func<KeyValuePair<string, PrintoutLook>, long> NameTimeTicksFunc;
            public static Func
                 <
                    PrintoutLook, bool> PrintoutSecondFilterFunc;
            public static Func
                 <PrintoutLook, string> PrintoutReasonFunc;
            public static Func<string, string> StringMapFunc;
            public static Func
                 <
                    IGrouping<string, string>, string> PrintoutGroupKeyFunc;
            public static Func
                 <
                    IGrouping<string, string>, string> PrintoutGroupSummaryFunc;
            public static Func<StorageFile, bool> IsListedPdfFileFunc;
            public static Func<StorageFile, string> PdfFileNameFunc;
            public static Func<StorageFile, long> PdfCreatedTicksFunc;
            public static Func<KeyValuePair<long, StorageFile>, string> CreatedPairNameFunc;
            public static 
                 Func<KeyValuePair<long, StorageFile>, long> CreatedPairTicksFunc;
            public static Func<KeyValuePair<long, StorageFile>, string> CreatedPairSortNameFunc;
            public static Func<PrintoutLook, bool> PrintoutHeldFunc;
            public static Func<PrintoutLook, bool> PrintoutShownFunc;
            public static Func<PrintoutLook, KeratographPrintoutLook> PrintoutSnapshotFunc;
            public static Func<KeratographPrintoutLook, bool> SnapshotFilterFunc;
            public static Func<StorageFile, bool> IsExportFileFunc;
            public static Func<StorageFile, string> ExportFileNameFunc;
            public static Func
                 <StorageFile, long> ExportCreatedTicksFunc;
            public static Func<StorageFile, string> ExportSortNameFunc;
            public static Func<StorageFile, string> ExportKeyNameFunc;
            public static Func<KeyValuePair<string, ExportLook>, long> ExportFirstSeenTicksFunc;
            public static Func<PendingMap, long> MapFirstSeenTicksFunc;
            public static Func
                 <StorageFile, string> BaseNameFunc;
            public static Func
                 <StorageFile, bool> IsMetaFileFunc;
            public static Func
                 <StorageFile, bool> IsPictureStageFileFunc;
            public static Func
                 <StorageFile, bool> IsXmlFileFunc;
            public static Func<PendingMap, bool> IsMapNotHeldFunc;
            public static Func<PendingMap, bool> IsMapHeldFunc;
            public static Func<PendingMap, bool> IsMapStoredFunc;
            public static Func<ExportLook, bool> IsExportHeldFunc;
            public static Func<ExportLook, bool> IsExportNotTopographyFunc;
            public static Func<PendingMap, bool> IsHeldMapFunc;
            public static Func<PendingMap, string> MapReasonFunc;

            public static Func<ExportLook, bool> IsHeldExportFunc;

            public static Func<ExportLook, string> ExportReasonFunc;

            public static Func<string, string> ReasonOrUnknownFunc;

            public static Func
                 <
                    IGrouping<string, string>, string> GroupKeyFunc;
            public static Func
                 <
                    IGrouping<string, string>, string> GroupSummaryFunc;

            internal bool IsDevicePresent(AlbeRo.Entities.Device device)
            {
                return device != null;
            }

            internal string DeviceName(AlbeRo.Entities.Device device)
            {
                return device.Name;
            }

            internal string WorkingKeyOf(StorageFile file)
            {
                return LORVIDEX.Core.Ingest.WorkingFileKey.Of(file.Name);
            }

            internal bool IsKeratographExam(KeratographExam exam)
            {
                return exam.IsKeratograph;
            }

            internal bool AcceptAnyFile(StorageFile file)
            {
                return true;
            }

            internal string ListedFileName(StorageFile file)
            {
                return file.Name;
            }

            internal string SortedFileName(StorageFile file)
            {
                return file.Name;
            }

            internal bool IsPdfFile(StorageFile file)
            {
                return KeratographConnectorService.IsPdfName(file.Name);
            }

            internal long WatchedTicksOf(PrintoutLook look)
            {
                return look.WatchedUtcTicks;
            }

            internal long HeldCheckedTicksOf(PrintoutLook look)
            {
                return look.HeldCheckedUtcTicks;
            }

            internal int HasFailuresRank(KeyValuePair<string, PrintoutLook> pair)
            {
                return pair.Value.FailuresInARow > 0 ? 1 : 0;
            }

            internal long FirstSeenTicksOf(KeyValuePair<string, PrintoutLook> pair)
            {
                return pair.Value.FirstSeenUtcTicks;
            }

            internal long NameTimeTicksOf(KeyValuePair<string, PrintoutLook> pair)
            {
                return pair.Value.NameTimeTicks;
            }

            internal bool IsListedPdfFile(StorageFile file)
            {
                return KeratographConnectorService.IsPdfName(file.Name);
            }

            internal string PdfFileName(StorageFile file)
            {
                return file.Name;
            }

            internal long PdfCreatedTicksOf(StorageFile file)
            {
                return file.DateCreated.UtcTicks;
            }

            internal string CreatedPairName(KeyValuePair<long, StorageFile> pair)
            {
                return pair.Value.Name;
            }

            internal long CreatedPairTicks(KeyValuePair<long, StorageFile> pair)
            {
                return pair.Key;
            }

            internal string CreatedPairSortName(KeyValuePair<long, StorageFile> pair)
            {
                return pair.Value.Name;
            }

            internal bool IsExportFile(StorageFile file)
            {
                return KeratographExports.IsExportZipName(file.Name)
                    || string.Equals(file.Name, "PatientExport.xml", StringComparison.OrdinalIgnoreCase);
            }

            internal string ExportFileName(StorageFile file)
            {
                return file.Name;
            }

            internal long ExportCreatedTicksOf(StorageFile file)
            {
                return file.DateCreated.UtcTicks;
            }

            internal string ExportSortName(StorageFile file)
            {
                return file.Name;
            }

            internal string ExportKeyName(StorageFile file)
            {
                return file.Name;
            }

            internal long ExportFirstSeenTicksOf(KeyValuePair<string, ExportLook> pair)
            {
                return pair.Value.FirstSeenUtcTicks;
            }

            internal long MapFirstSeenTicksOf(PendingMap map)
            {
                return map.FirstSeenUtcTicks;
            }

            internal string BaseNameOf(StorageFile file)
            {
                return Path.GetFileNameWithoutExtension(file.Name);
            }

            internal bool IsMetaFile(StorageFile file)
            {
                return string.Equals(file.FileType, ".meta", StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsPictureStageFile(StorageFile file)
            {
                return string.Equals(file.FileType, PictureStageSuffix, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsXmlFile(StorageFile file)
            {
                return string.Equals(file.FileType, ".xml", StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsMapNotHeld(PendingMap map)
            {
                return map.State != MapState.Held;
            }

            internal bool IsMapHeld(PendingMap map)
            {
                return map.State == MapState.Held;
            }

            internal bool IsMapStored(PendingMap map)
            {
                return map.Stored;
            }

            internal bool IsExportHeld(ExportLook look)
            {
                return look.State == ExportFileState.Held;
            }

            internal bool IsExportNotTopography(ExportLook look)
            {
                return look.State == ExportFileState.NotTopography;
            }

            internal bool IsHeldMap(PendingMap map)
            {
                return map.State == MapState.Held;
            }

            internal string MapReasonOf(PendingMap map)
            {
                return map.Reason;
            }

            internal bool IsHeldExport(ExportLook look)
            {
                return look.State == ExportFileState.Held;
            }

            internal string ExportReasonOf(ExportLook look)
            {
                return look.Reason;
            }

            internal string ReasonOrUnknown(string reason)
            {
                return reason ?? "unknown";
            }

            internal string GroupKeyOf(IGrouping<string, string> group)
            {
                return group.Key;
            }

            internal string GroupSummaryOf(IGrouping<string, string> group)
            {
                return group.Key + "=" + group.Count().ToString(CultureInfo.InvariantCulture);
            }
        }

        private sealed class TransferScope
        {
            public KeratographConnectorService Owner;
            public long nowUtcTicks;
            public Func<KeratographTransferItem, bool> DueTodayFunc;

            public TransferScope()
            {
            }

            internal bool IsLedgered(string key)
            {
                return Owner.IsLedgered(key);
            }

            internal bool IsNoPicture(string key)
            {
                return KeratographLedger.IsNoPicture(Owner.mLedger, key);
            }

            internal bool IsDueToday(KeratographTransferItem item)
            {
                return item.IsToday && !Owner.IsBackingOff(item.Key, nowUtcTicks);
            }

            internal bool IsDueHistory(KeratographTransferItem candidate)
            {
                return !candidate.IsToday && !Owner.IsBackingOff(candidate.Key, nowUtcTicks);
            }
        }

        /// <summary>What is known so far about one exam's data file.</summary>
        private sealed class ExamFileScope
        {
            public byte[] bytes;
            public KeratographConnectorService Owner;
            public string key;
            public long lastWriteUtcTicks;
            public long handedBytes;
            public string fileSha;

            public ExamFileScope()
            {
            }

            internal KeratographExamFileResult ReadFile()
            {
                return KeratographExamFile.Read(bytes);
            }

            internal void RememberNoPicture()
            {
                KeratographLedger.RememberNoPicture(Owner.mLedger, key, bytes.Length, lastWriteUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }

            internal void RecordExamDone()
            {
                KeratographLedger.RecordExamDone(Owner.mLedger, key, handedBytes, lastWriteUtcTicks, fileSha, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }
        }

        private sealed class DatabaseParse
        {
            public byte[] bytes;

            internal DatabaseParse()
            {

            }

            internal KeratographConnectorService.DatabaseRead ReadExams()
            {
                int skippedRows;
                IReadOnlyList<KeratographExam> exams = KeratographDatabase.ReadExams(JetMdbReader.Read(bytes, KeratographDatabase.RequiredTables), out skippedRows);
                return new KeratographConnectorService.DatabaseRead(){Exams = exams, SkippedRows = skippedRows};
            }
        }

        /// <summary>One picture, decoded from the exam's file and ready to go.</summary>
        private sealed class PictureScope
        {
            public string pictureKey;

            public KeratographConnectorService.ExamFileScope Exam;
            public string sentKey;
            public KeratographPicture picture;

            public PictureScope()
            {
            }

            internal void RememberAlreadySent()
            {
                KeratographLedger.RememberPictureAlreadySent(Exam.Owner.mLedger, pictureKey, Exam.lastWriteUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
            }

            internal void RecordSend()
            {
                KeratographLedger.RecordPictureSend(Exam.Owner.mLedger, pictureKey, picture.Bytes.Length, Exam.lastWriteUtcTicks, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                Exam.Owner.mSentPictureShas.Add(sentKey);
            }
        }

        private sealed class WorkingNameFilter
        {
            public HashSet<string> workingNames;
            public Func<string, bool> IsNotWorkingFunc;

            public WorkingNameFilter()
            {
            }

            internal bool IsNotWorking(string name)
            {
                return !workingNames.Contains(name);
            }
        }

        private sealed class PrintoutDueFilter
        {
            public long now;

            public PrintoutDueFilter()
            {
            }

            internal bool IsDue(PrintoutLook look)
            {
                return KeratographConnectorService.IsPrintoutDue(look, now);
            }
        }

        private sealed class PrintoutWaitingFilter
        {
            public long now;

            public PrintoutWaitingFilter()
            {
            }

            internal bool IsDueWaiting(PrintoutLook look)
            {
                if (look.InScope)
                    if (look.State == KeratographPrintoutState.Waiting ||
                        look.State == KeratographPrintoutState.NoExam)
                        if (!look.NoExamYet ||
                            now - look.FirstSeenUtcTicks <
                            KeratographPrintouts.GiveUpAfter.Ticks)
                            return KeratographConnectorService.IsPrintoutDue(look, now);

                return false;
            }
        }

        private sealed class PresentFilter
        {
            public HashSet<string> present;
            public Func<string, bool> IsMissingFunc;

            public PresentFilter()
            {
            }

            internal bool IsMissing(string name)
            {
                return !present.Contains(name);
            }
        }

        private sealed class ListingFilter
        {
            public StorageFolder folder;
            public Func<StorageFile, bool> wanted;

            public ListingFilter()
            {
            }

            internal bool IsWanted(StorageFile file)
            {
                return file != null && wanted(file);
            }

            internal bool IsWantedFile(StorageFile file)
            {
                return file != null && wanted(file);
            }
        }

        private sealed class QueryOptionsCheck
        {
            public QueryOptions options;

            public KeratographConnectorService.ListingFilter Listing;

            public QueryOptionsCheck()
            {
            }

            internal bool IsSupported()
            {
                return Listing.folder.AreQueryOptionsSupported(options);
            }
        }

        private sealed class HeldRecheckFilter
        {
            public long now;

            public HeldRecheckFilter()
            {
            }

            internal bool IsHeldDue(PrintoutLook look)
            {
                return look.State == KeratographPrintoutState.ExamHeld
                       && look.HeldSize >= 0
                       && look.File != null
                       && look.HeldCheckedUtcTicks <= now;
            }
        }

        private sealed class TimedOutSiblingFilter
        {
            public PrintoutLook failing;

            public TimedOutSiblingFilter()
            {
            }

            internal bool IsOtherTimedOut(PrintoutLook other)
            {
                return other != failing && other.FailuresInARow > 0 && other.LastFailureTimedOut;
            }
        }

        private sealed class PrintoutSendRecord
        {
            public KeratographConnectorService Owner;
            public string key;
            public byte[] bytes;
            public long lastWrite;

            public string sentKey;

            public bool isScreen;

            public string sha;

            public PrintoutSendRecord()
            {
            }

            internal void Record()
            {
                KeratographLedger.RecordPictureSend(Owner.mLedger, key, bytes.Length, lastWrite, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                if (isScreen)
                    KeratographLedger.RecordPictureSend(Owner.mLedger, KeratographScreens.BytesKeyOf(sha), bytes.Length, lastWrite, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);

                Owner.mSentPictureShas.Add(sentKey);
            }
        }

        private sealed class PrintoutListingScope
        {
            public KeratographConnectorService Owner;
            public HashSet<string> previousNames;

            public List<StorageFile> allPdfs;
            public HashSet<string> present;
            public Func<string, bool> IsOnItsWayFunc;

            public Func<string, bool> IsMissingFunc;

            public PrintoutListingScope()
            {
            }

            internal bool IsOnItsWayOrNew(string name)
            {
                PrintoutLook look;
                    
                if (Owner.mPrintouts.TryGetValue(name, out look))
                    return KeratographConnectorService.IsOnItsWay(look);
                
                return previousNames != null && !previousNames.Contains(name)
                                             && !Owner.mPrintoutFirstNames.Contains(name);
            }

            internal StorageFile PdfAt(int index)
            {
                return allPdfs[index];
            }

            internal bool IsMissing(string name)
            {
                return !present.Contains(name);
            }

            internal bool IsGone(string name)
            {
                return !present.Contains(name);
            }
        }

        private sealed partial class PrintoutListedScope
        {
            public KeratographConnectorService Owner;
            public HashSet<string> previousNames;
            public List<StorageFile> listed;
            public HashSet<string> present;
            public Func<string, bool> IsNewFunc;

            public PrintoutListedScope()
            {
            }
        }
    }
}
