/*
 * Declares the fixed limits, shared empty collections and small nested types that the rest of
 * CellChekConnectorService works with. Most fields are readonly TimeSpan durations and step
 * tables. Beside them sit a staging-name object, a lazily created single instance, a list of
 * failure state strings and one mutable static int. The nested types are mostly plain carriers: a
 * poll's folder layout, a database read result, a unit of work that is either a picture or a
 * report, and a per-pass context. A few reach back into the owning service: DatabaseParse turns
 * database bytes into exams and row facts, LedgerRecord writes ledger entries, TransferPassScope
 * answers per-key questions for one pass, and BrowseScope.Build turns a saved snapshot into a page
 * with results text, report lines and a footer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using Windows.Storage;
using Windows.System;
using Windows.Storage.Search;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.ImageNet5;
using AlbeRo.Entities;
using AlbeRo.Services;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        /// <summary>
        /// Built from the "cellchek-stage" text and an empty string array; being internal and
        /// static, this one object is shared by every user in the assembly.
        /// </summary>
        internal static readonly ConnectorStagingNames sStaging = new ConnectorStagingNames("cellchek-stage", new string[0]);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The retry after a failed read (30 seconds) is one tenth of the five-minute maximum age.
        /// </summary>
        private static readonly TimeSpan DatabaseMaxAge = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DatabaseRetryAfterFailure = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StageThrottle = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan PictureSettle = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan EmptyPictureAge = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan MissingPictureRecheck = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Sixty rechecks of 30 seconds fit within the 30-minute NewExamAge.
        /// </summary>
        private static readonly TimeSpan NewExamMissingRecheck = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan NewExamAge = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan FailedPictureRetry = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan RepeatedFailureRetry = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan TodayWaitBlocksHistoryFor = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Of the four timeouts that follow, the database read gets 120 seconds, four times the 30
        /// seconds allowed to folder lookup, picture read and cloud check.
        /// </summary>
        private static readonly TimeSpan FolderLookupTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DatabaseReadTimeout = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan PictureReadTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CloudCheckTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Lazy with its default mode runs the factory at most once, even when several threads ask
        /// first at the same time, so every caller of sInstance.Value gets the same service object,
        /// created only on first use.
        /// </summary>
        private static readonly Lazy<CellChekConnectorService> sInstance = new Lazy<CellChekConnectorService>(() => new CellChekConnectorService());
        private static readonly TimeSpan FailureHold = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan UnsettledPictureAge = TimeSpan.FromMinutes(5);

        private static readonly TimeSpan UnsettledPictureRetry = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Exposed only through the read-only interface, so the same empty object can be passed
        /// wherever an empty row-fact map is needed.
        /// </summary>
        private static readonly IReadOnlyDictionary<int, CellChekReportRowFacts> EmptyRowFacts =
            new Dictionary<int, CellChekReportRowFacts>();

        /// <summary>
        /// Its ordinal comparer matches the ordinal dictionaries BrowseScope.Build creates, so keys
        /// compare character by character with no culture or case folding.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, CellChekExam> EmptyReportIndex =
            new Dictionary<string, CellChekExam>(StringComparer.Ordinal);

        /// <summary>
        /// Unlike the other static fields declared on this class here, it is not readonly, so its
        /// value can change at run time; it starts at -1.
        /// </summary>
        private static int sLastWanted = -1;
        private static readonly TimeSpan CatchUpLimit = TimeSpan.FromDays(30);
        private static readonly TimeSpan CatchUpPersistEvery = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan CatchUpMargin = TimeSpan.FromHours(2);
        //The states that mean the connector itself cannot cope.
        private static readonly string[] FailureStates = new string[]
        {
            "not a cellchek folder", "access denied", "folder missing",
            "database unreadable", "database not recognized", "copy failed",
            "folder not answering"
        };

        private static readonly TimeSpan FileLookBudget = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan FileLookLifetime = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan TableCloudTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan LiveBusyAfterHandOver = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Twelve CloudDeferStep intervals of five seconds add up to the sixty-second
        /// CloudDeferLimit.
        /// </summary>
        private static readonly TimeSpan CloudDeferStep = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan CloudDeferLimit = TimeSpan.FromSeconds(60);

        //A saved table older than this is shown with its time.
        private static readonly TimeSpan SnapshotStaleAfter = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan ManualRequestLifetime = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan ManualDoneShownFor = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan MeasurementsPassBudget = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan MeasurementsServerNotReadyWait = TimeSpan.FromHours(1);
        private static readonly TimeSpan MeasurementsFailureWait = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Seven steps in rising order: three of 10 minutes, three of one hour, then six hours.
        /// Their running total is 30 minutes after the third step, 3 h 30 min after the sixth and 9
        /// h 30 min after the seventh. The last step equals MeasurementsUnclearRetry.
        /// </summary>
        private static readonly TimeSpan[] MeasurementsNotYetSteps = new TimeSpan[]
        {
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10),
            TimeSpan.FromHours(1), TimeSpan.FromHours(1), TimeSpan.FromHours(1), TimeSpan.FromHours(6)
        };
        private static readonly TimeSpan MeasurementsUnclearRetry = TimeSpan.FromHours(6);
        private static readonly TimeSpan MeasurementsPictureMatch = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MeasurementsSettle = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Declared without an access modifier, which makes it private like its neighbours; seven
        /// days is 168 times the one-hour MeasurementsHistogramRecheck.
        /// </summary>
        static readonly TimeSpan MeasurementsHistogramLateFor = TimeSpan.FromDays(7);

        static readonly TimeSpan MeasurementsHistogramRecheck = TimeSpan.FromHours(1);

        /// <summary>
        /// Four rising steps of 1, 2, 5 and 10 minutes, adding up to 18 minutes in total.
        /// </summary>
        private static readonly TimeSpan[] CopyWaitSteps = new TimeSpan[]
        {
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10)
        };

        private static readonly TimeSpan ReportResultsSettle = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Files and analysis get one hour each, while ReportPictureWaitFor is 24 hours,
        /// twenty-four times as long.
        /// </summary>
        private static readonly TimeSpan ReportFilesWaitFor = TimeSpan.FromHours(1);
        private static readonly TimeSpan ReportAnalysisWaitFor = TimeSpan.FromHours(1);
        private static readonly TimeSpan ReportPictureWaitFor = TimeSpan.FromHours(24);
        private static readonly TimeSpan ReportMissingRecheck = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan ReportFutureSlack = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Takes its value from CellChekCloudMatch.PhotoTolerance during static initialization
        /// rather than being set separately here.
        /// </summary>
        static readonly TimeSpan ReportCloudTolerance = CellChekCloudMatch.PhotoTolerance;

        //One poll's view of CellChek's folder and database.
        private sealed class CellChekLayout
        {
            /// <summary>
            /// All fields are mutable and unset until filled, so a reader must not assume that any
            /// of them is non-null.
            /// </summary>
            internal StorageFile Database;
            internal StorageFolder DataFolder;
            internal StorageFolder ImageFolder;
            internal CellChekInstall Install;
            internal string Failure;
            internal string Detail;
        }

        //The exams read from CellChek's database, and the report facts of its rows.
        private sealed class CellChekDatabaseRead
        {
            /// <summary>
            /// DatabaseParse.Parse fills both from one snapshot, so the exams and the row facts
            /// describe the same read.
            /// </summary>
            internal IReadOnlyList<CellChekExam> Exams;
            internal IReadOnlyDictionary<int, CellChekReportRowFacts> RowFacts;
        }

        //One piece of work - a picture, or a report when there is no picture.
        private sealed class CellChekWork
        {
            /// <summary>
            /// At least one of Picture and Report must be set. Each derived property reads Picture
            /// when it is non-null and otherwise reads Report, so with both null they throw
            /// NullReferenceException, and with both set Picture wins.
            /// </summary>
            internal CellChekTransferItem Picture;
            internal CellChekReportWork Report;
            internal CellChekExam Exam => Picture == null ? Report.Exam : Picture.Exam;
            internal string Key => Picture == null ? Report.Key : Picture.Key;
            internal bool IsToday => Picture == null ? Report.IsToday : Picture.IsToday;
        }

        private sealed class CellChekPassContext
        {
            /// <summary>
            /// Captures one pass's inputs once. Every property is get-only and set only here, so
            /// exams, row facts, folders, device name, generation and token stay fixed for the life
            /// of the context.
            /// </summary>
            internal CellChekPassContext(IReadOnlyList<CellChekExam> exams, IReadOnlyDictionary<int, CellChekReportRowFacts> rowFacts,
                StorageFolder imageFolder, CellChekReportFolders reportFolders, string deviceName, int generation, CancellationToken ct)
            { Exams = exams; RowFacts = rowFacts; ImageFolder = imageFolder; ReportFolders = reportFolders; DeviceName = deviceName; Generation = generation; Ct = ct; }
            internal IReadOnlyList<CellChekExam> Exams { get; }
            internal IReadOnlyDictionary<int, CellChekReportRowFacts> RowFacts { get; }
            internal StorageFolder ImageFolder { get; }
            internal CellChekReportFolders ReportFolders { get; }
            internal string DeviceName { get; }
            internal int Generation { get; }
            internal CancellationToken Ct { get; }
        }

        /// <summary>
        /// Derives from TimeoutException, so handlers that catch TimeoutException also catch it,
        /// while What keeps the name of the thing that did not answer.
        /// </summary>
        private sealed class CellChekFolderTimeoutException : TimeoutException
        {
            /// <summary>
            /// Seconds are written with the invariant culture, so a 30-second timeout for
            /// "Database" reads "Database did not answer within 30 s" whatever the user's locale;
            /// fractional values keep their decimals, as in 2.5 s.
            /// </summary>
            public CellChekFolderTimeoutException(string what, TimeSpan timeout) : base($"{what} did not answer within {timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture)} s") { What = what; }
            public string What { get; private set; }
        }

        /// <summary>
        /// Mutable carrier of one handed-over item: the bytes travel with their Sha string, origin
        /// names, exam date and extracted data, and RecordLedger holds an Action delegate kept with
        /// the item.
        /// </summary>
        private sealed class CellChekHandOver
        {
            internal string Key;
            internal string LogText;
            internal string WorkingName;
            internal string StageSuffix;
            internal byte[] Bytes;
            internal string Sha;
            internal Dictionary<string, string> ExtractedData;
            internal string OriginFolderPath;
            internal string OriginFileName;
            internal DateTime ExamDate;
            internal Action RecordLedger;
        }

        private sealed class PollTelemetrySample
        {
            /// <summary>
            /// All four counters start at -1, so a counter that was never filled can be told apart
            /// from a measured zero.
            /// </summary>
            internal long DbReadMs = -1, DbParseMs = -1, Exams = -1, Pending = -1;
        }

        private sealed class DurableHandoffReservation
        {
            internal DurableHandoffReservation(string workingDisplayName, string itemKey, string originalFileName,
                int tenantId, Guid locationId, string databaseFingerprintSha256,
                IDictionary<string, string> extractedData)
            {
                // Properties have private setters and are assigned only in this constructor.
                WorkingDisplayName = workingDisplayName;
                ItemKey = itemKey;
                OriginalFileName = originalFileName;
                TenantId = tenantId;
                LocationId = locationId;
                DatabaseFingerprintSha256 = databaseFingerprintSha256;
                // The extracted data is copied into a new ordinal dictionary, so later changes to
                // the caller's dictionary do not show here and keys that differ only in case stay
                // separate. A null dictionary makes the Dictionary constructor throw
                // ArgumentNullException.
                ExtractedData = new Dictionary<string, string>(extractedData, StringComparer.Ordinal);
            }
            internal string WorkingDisplayName { get; private set; }
            internal string ItemKey { get; private set; }
            internal string OriginalFileName { get; private set; }
            internal int TenantId { get; private set; }
            internal Guid LocationId { get; private set; }
            internal string DatabaseFingerprintSha256 { get; private set; }
            internal Dictionary<string, string> ExtractedData { get; private set; }
        }

        /// <summary>
        /// Mutable record of one manual send. IsProcessing compares State with
        /// CellChekManualSendState.Working, and QueuedTicksOf reads QueuedUtcTicks; times are kept
        /// as raw UTC tick counts rather than DateTime values.
        /// </summary>
        private sealed class ManualRequest
        {
            internal string Key;
            internal string LogText;
            internal CellChekSendMode Mode;
            internal CellChekManualSendState State;
            internal string Text;
            internal long QueuedUtcTicks;
            internal long UpdatedUtcTicks;
            internal bool DoneHidden;
        }

        private sealed class MeasurementsCandidate
        {
            /// <summary>
            /// Exam and Eye must be set before the CachedLambdas candidate helpers run, since those
            /// helpers dereference both without null checks.
            /// </summary>
            internal CellChekExam Exam;
            internal CellChekEyeResult Eye;
            internal string Key;
            internal Guid? AnnotationId;
            internal bool HistogramsOnly;
        }

        [Serializable]
        private sealed class CachedLambdas
        {
            public static Func<CellChekReportWork, bool> ReportNotRecheckSelector;
            public static Func<Device, bool> DeviceSetSelector;
            public static Func<Device, string> DeviceNameSelector;
            public static Func<CellChekTransferItem, CellChekWork> PictureWorkSelector;
            public static Func<string, bool> NameSelector;
            public static Func<StorageFile, string> FileKeySelector;
            public static Func<CellChekConnectorService.DurableHandoffReservation, string> ReservationNameSelector;
            public static Func<CellChekConnectorService.DurableHandoffReservation, string> ReservationKeySelector;
            public static Func<KeyValuePair<string, string>, string> PairKeySelector;
            public static Func<KeyValuePair<string, string>, string> PairValueSelector;
            public static Func<Device, bool> KnownDeviceSelector;
            public static Func<Device, string> KnownDeviceNameSelector;
            public static Func<CellChekExam, int> ExtraLinesSelector;
            public static Func<CellChekBrowsePatient, IEnumerable<CellChekBrowsePicture>> PicturesSelector;
            public static Func<CellChekEyeResult, bool> EyeSelector;
            public static Func<KeyValuePair<string, CellChekConnectorService.FileLook>, string> LookKeySelector;
            public static Func<KeyValuePair<string, CellChekConnectorService.FileLook>, CellChekFileState> LookStateSelector;
            public static Func<string, bool> NamedSelector;
            public static Func<CellChekBrowsePatient, bool> IdentitySelector;
            public static Func<CellChekConnectorService.ManualRequest, bool> RequestSelector;
            public static Func<CellChekConnectorService.ManualRequest, long> RequestOrderSelector;
            public static Func<CellChekConnectorService.ManualRequest, string> RequestKeySelector;
            public static Func<CellChekConnectorService.ManualRequest, CellChekManualSend> RequestSendSelector;
            public static Func<CellChekConnectorService.ManualRequest, bool> RequestSecondSelector;
            public static Func<CellChekConnectorService.ManualRequest, bool> RequestThirdSelector;
            public static Func<CellChekConnectorService.ManualRequest, bool> ProcessingSelector;
            public static Func<CellChekConnectorService.ManualRequest, long> QueuedTicksSelector;
            public static Func<OptosLocalSeenLedgerRow, bool> LedgerRowSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, DateTime> CandidateDateSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, int> CandidateNumberSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, string> CandidateEyeSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, string> CandidatePatientSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, long> CandidateTicksSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, int> CandidateOrderNumberSelector;
            public static Func<CellChekConnectorService.MeasurementsCandidate, string> CandidateOrderEyeSelector;
            public static Func<CellChekPachyReading, bool> PachySelector;
            public static Func<CloudImageFact, Guid> FactIdSelector;
            public static Func<IGrouping<Guid, CloudImageFact>, CloudImageFact> FactGroupSelector;
            public static Func<CellChekEyeResult, bool> EyeSecondSelector;
            public static Func<CellChekEyeResult, bool> EyeThirdSelector;
            public static Func<CellChekEyeResult, bool> EyeFourthSelector;
            public static Func<CellChekTransferItem, bool> TodayPictureSelector;
            public static Func<CellChekTransferItem, CellChekConnectorService.CellChekWork> TodayPictureWorkSelector;
            public static Func<CellChekReportWork, bool> TodayReportSelector;
            public static Func<CellChekReportWork, CellChekConnectorService.CellChekWork> TodayReportWorkSelector;
            public static Func<CellChekConnectorService.CellChekWork, DateTime> TodayDateSelector;
            public static Func<CellChekConnectorService.CellChekWork, int> TodayFirstOrderSelector;
            public static Func<CellChekConnectorService.CellChekWork, int> TodaySecondOrderSelector;
            public static Func<CellChekConnectorService.CellChekWork, string> TodayKeySelector;
            public static Func<CellChekTransferItem, bool> HistoryPictureSelector;
            public static Func<CellChekTransferItem, CellChekConnectorService.CellChekWork> HistoryPictureWorkSelector;
            public static Func<CellChekReportWork, bool> HistoryReportSelector;
            public static Func<CellChekReportWork, CellChekConnectorService.CellChekWork> HistoryReportWorkSelector;
            public static Func<CellChekConnectorService.CellChekWork, string> HistoryGroupSelector;
            public static Func<CellChekConnectorService.CellChekWork, long> HistoryTicksSelector;
            public static Func<CellChekConnectorService.CellChekWork, int> HistoryFirstOrderSelector;
            public static Func<CellChekConnectorService.CellChekWork, int> HistorySecondOrderSelector;
            public static Func<CellChekConnectorService.CellChekWork, string> HistoryKeySelector;
            public static Func<CellChekEyeResult, bool> EyeFifthSelector;
            public static Func<CellChekExam, bool> ExamSelector;
            public static Func<CellChekExam, long> ExamTicksSelector;
            public static readonly CachedLambdas Instance = new CachedLambdas();

            internal bool IsNotFilesRecheck(CellChekReportWork report)
            {
                return !report.IsFilesRecheck;
            }

            /// <summary>
            /// IsDevice and IsKnownDevice make the same null test. NameOfDevice and
            /// NameOfKnownDevice read Name without one, so they expect a non-null device, such as
            /// one that passed the matching test.
            /// </summary>
            internal bool IsDevice(Device device)
            {
                return device != null;
            }

            internal string NameOfDevice(Device device)
            {
                return device.Name;
            }

            /// <summary>
            /// Keys a file by its Name alone through WorkingFileKey.Of, so two files with the same
            /// name in different folders get the same key.
            /// </summary>
            internal string WorkingKeyOf(StorageFile file)
            {
                return WorkingFileKey.Of(file.Name);
            }

            internal bool IsKnownDevice(Device device)
            {
                return device != null;
            }

            internal string NameOfKnownDevice(Device device)
            {
                return device.Name;
            }

            /// <summary>
            /// Returns 1 when CellChekReport.HasResults holds for the exam and 0 otherwise, the
            /// same rule BrowseScope.Build passes as ExtraLinesPerExam.
            /// </summary>
            internal int ExtraLinesFor(CellChekExam exam)
            {
                return CellChekReport.HasResults(exam) ? 1 : 0;
            }

            internal IEnumerable<CellChekBrowsePicture> PicturesOfPatient(CellChekBrowsePatient patient)
            {
                return patient.Pictures;
            }

            /// <summary>
            /// Null, empty and whitespace-only names all count as unnamed.
            /// </summary>
            internal bool IsNamed(string name)
            {
                return !string.IsNullOrWhiteSpace(name);
            }

            /// <summary>
            /// Null-safe: a null candidate gives false instead of throwing.
            /// </summary>
            internal bool HasUsableIdentity(CellChekBrowsePatient candidate)
            {
                return candidate != null && candidate.HasUsableIdentity;
            }

            internal bool IsProcessing(ManualRequest request)
            {
                return request.State == CellChekManualSendState.Working;
            }

            internal long QueuedTicksOf(ManualRequest request)
            {
                return request.QueuedUtcTicks;
            }

            /// <summary>
            /// CandidateNumber and CandidateOrderNumber return the same value, as do CandidateEye
            /// and CandidateOrderEye.
            /// </summary>
            internal DateTime CandidateDate(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return candidate.Exam.ExamDate;
            }

            internal int CandidateNumber(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return candidate.Exam.Number;
            }

            internal string CandidateEye(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return candidate.Eye.Eye;
            }

            internal string CandidatePatientKey(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return CellChekTransferPlanner.PatientKey(candidate.Exam);
            }

            /// <summary>
            /// Uses the raw Ticks of ExamDate, which ignore its DateTimeKind, so ordering by this
            /// value compares the clock readings as stored.
            /// </summary>
            internal long CandidateTicks(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return candidate.Exam.ExamDate.Ticks;
            }

            internal int CandidateOrderNumber(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return candidate.Exam.Number;
            }

            internal string CandidateOrderEye(CellChekConnectorService.MeasurementsCandidate candidate)
            {
                return candidate.Eye.Eye;
            }
        }

        /// <summary>
        /// nowUtcTicks is fixed when the scope is filled, so every back-off test made through it
        /// during one pass uses the same instant.
        /// </summary>
        private sealed class TransferPassScope
        {
            public CellChekConnectorService service;
            public HashSet<string> reservedKeys;
            public CellChekTransferPlan plan;
            public List<CellChekReportWork> reports;
            public long nowUtcTicks;
            public IReadOnlyList<CellChekExam> exams;
            /// <summary>
            /// The three delegate fields are carried alongside the data. TodayItems and
            /// HistoryItems build fresh sequences from plan and reports on each call.
            /// </summary>
            public Func<IEnumerable<CellChekConnectorService.CellChekWork>> todaySource;
            public Func<CellChekConnectorService.CellChekWork, bool> readyFilter;
            public Func<CellChekReportWork, bool> recheckFilter;

            /// <summary>
            /// A key counts as taken when the service's ledger already holds it or when it is in
            /// this pass's reservedKeys, so a key reserved during the pass is treated like a
            /// ledgered one.
            /// </summary>
            internal bool IsTaken(string key)
            {
                return service.IsLedgered(key) || reservedKeys.Contains(key);
            }

            internal IEnumerable<CellChekConnectorService.CellChekWork> TodayItems()
            {
                return TodayWork(plan, reports);
            }

            /// <summary>
            /// IsReadyToday and IsReadyHistory make the identical test: the key must not be backing
            /// off at nowUtcTicks.
            /// </summary>
            internal bool IsReadyToday(CellChekConnectorService.CellChekWork work)
            {
                return !service.IsBackingOff(work.Key, nowUtcTicks);
            }

            internal IEnumerable<CellChekConnectorService.CellChekWork> HistoryItems()
            {
                // App.aProcessNewestFirst is read at each call, so a change to it affects the next
                // enumeration.
                return HistoryWork(plan, reports, exams, App.aProcessNewestFirst);
            }

            internal bool IsReadyHistory(CellChekConnectorService.CellChekWork candidate)
            {
                return !service.IsBackingOff(candidate.Key, nowUtcTicks);
            }

            /// <summary>
            /// A report qualifies only when it is a files recheck and its key is not backing off;
            /// the first half is the opposite of CachedLambdas.IsNotFilesRecheck.
            /// </summary>
            internal bool IsDueFilesRecheck(CellChekReportWork report)
            {
                return report.IsFilesRecheck && !service.IsBackingOff(report.Key, nowUtcTicks);
            }
        }

        private sealed class DatabaseParse
        {
            public byte[] bytes;

            /// <summary>
            /// Reads only CellChekDatabase.RequiredTables from the byte image, then builds the
            /// exams and the row facts from that one snapshot. Nothing is caught, so a read or
            /// parse failure reaches the caller and no partial result is returned.
            /// </summary>
            internal CellChekConnectorService.CellChekDatabaseRead Parse()
            {
                JetMdbSnapshot snapshot = JetMdbReader.Read(bytes, CellChekDatabase.RequiredTables);
                return new CellChekConnectorService.CellChekDatabaseRead
                {
                    Exams = CellChekDatabase.ReadExams(snapshot),
                    RowFacts = CellChekReportRowFacts.ReadAll(snapshot)
                };
            }
        }

        private sealed class LedgerRecord
        {
            public CellChekConnectorService service;
            public string key;
            public CellChekIdenticalVerdict identical;
            public byte[] bytes;
            public long lastWriteUtcTicks;
            public string sha;

            internal void RememberIdentical()
            {
                // Stores the keeper number with the current UTC tick count. The found size is
                // noted only when the ledger call returns true, and bytes must be non-null because
                // its Length is read.
                if (CellChekLedger.RememberIdenticalCopy(service.mLedger, key, identical.KeeperNumber, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                {
                    service.NoteFoundSize(key, bytes.Length);
                }
            }

            internal void RememberHandled()
            {
                // Same pattern for an item handled without sending: the size is noted only when
                // the ledger call returns true.
                if (CellChekLedger.RememberHandledWithoutSend(service.mLedger, key, DateTimeOffset.UtcNow.UtcDateTime.Ticks))
                {
                    service.NoteFoundSize(key, bytes.Length);
                }
            }

            internal void RecordSent()
            {
                // Unlike the two methods above, this always passes the entry to the service, with
                // the byte count, last write ticks and sha.
                service.AddToLedger(key, bytes.Length, lastWriteUtcTicks, sha);
            }
        }

        private sealed class WorkingNameFilter
        {
            public HashSet<string> workingNames;
            public Func<string, bool> filter;

            internal bool IsNotWorkingName(string name)
            {
                // Whether the test ignores case depends on the comparer that workingNames was
                // built with.
                return !workingNames.Contains(name);
            }
        }

        private sealed class BrowseScope
        {
            public CellChekBrowseSnapshot snapshot;
            public bool enabled;
            public CellChekConnectorService service;
            public IReadOnlyDictionary<string, CellChekManualSend> manual;
            public string window;
            public long catchUpTicks;
            public CellChekBrowseQuery query;
            public bool running;
            public string state;

            /// <summary>
            /// File states are taken once, up front, so the whole page is judged against one
            /// consistent set.
            /// </summary>
            internal CellChekBrowseResult Build()
            {
                // With no snapshot there is nothing to page, so a message-only result is returned;
                // its wording depends on whether watching is enabled.
                if (snapshot == null)
                {
                    return new CellChekBrowseResult(enabled
                        ? "The table fills once DradeZa has read CellChek's database (a few seconds after watching starts). If it stays empty, see the line above."
                        : "The table fills once DradeZa has read CellChek's database. Turn on 'Watch CellChek on this PC'.");
                }
                IReadOnlyDictionary<string, CellChekFileState> looks = service.FileLooksNow();
                // FileState maps a null or unseen name to NotChecked. A catchUpTicks of zero or
                // less leaves CatchUpSinceLocal null. NowLocal is read once here and reused below,
                // so every report line is judged against the same moment.
                CellChekBrowseInput input = new CellChekBrowseInput
                {
                    Exams = snapshot.Exams, Ledger = snapshot.Ledger, ReservedKeys = snapshot.ReservedKeys,
                    Notes = snapshot.Notes,
                    FileState = name => name != null && looks.TryGetValue(name, out CellChekFileState s) ? s : CellChekFileState.NotChecked,
                    ManualSends = manual, HistoryWindow = ParseBackfillWindow(window),
                    CatchUpSinceLocal = catchUpTicks > 0 ? new DateTime(catchUpTicks, DateTimeKind.Local) : null,
                    HeldInScope = snapshot.HeldInScope, NowLocal = DateTime.Now,
                    ExtraLinesPerExam = exam => CellChekReport.HasResults(exam) ? 1 : 0
                };
                CellChekBrowsePage page = CellChekBrowse.Page(input, query);
                // All three maps are ordinal: resultsText and reportLines are keyed by picture
                // key, reportLineByExam by exam key.
                Dictionary<string, string> resultsText = new Dictionary<string, string>(StringComparer.Ordinal);
                Dictionary<string, CellChekReportLine> reportLines = new Dictionary<string, CellChekReportLine>(StringComparer.Ordinal);
                Dictionary<string, CellChekReportLine> reportLineByExam = new Dictionary<string, CellChekReportLine>(StringComparer.Ordinal);
                foreach (CellChekBrowsePicture picture in page.Patients.SelectMany(patient => patient.Pictures))
                {
                    // Skips a picture key that is already filled or unknown to the snapshot's
                    // ExamIndex, so the first occurrence wins and unknown pictures get neither
                    // results text nor a report line.
                    if (resultsText.ContainsKey(picture.Key) || !snapshot.ExamIndex.TryGetValue(picture.Key, out CellChekExamEye owner))
                    {
                        continue;
                    }
                    resultsText.Add(picture.Key, ResultsTextOf(owner.Eye) + NumbersChangedText(snapshot, owner.Exam, owner.Eye));
                    string examKey = CellChekReport.KeyOf(owner.Exam);
                    // Report lines are cached by exam key, so pictures of the same exam share one
                    // line object, built once. A null line is cached too and is not rebuilt for
                    // the next picture of that exam.
                    if (!reportLineByExam.TryGetValue(examKey, out CellChekReportLine line))
                    {
                        line = ReportLineFor(snapshot, owner.Exam, examKey, input.NowLocal, input.HistoryWindow, input.CatchUpSinceLocal);
                        reportLineByExam[examKey] = line;
                        // The manual send is attached only when the line is built, so it is
                        // applied once per exam and is skipped when there is no line or no manual
                        // map.
                        if (line != null && manual != null && manual.TryGetValue(examKey, out CellChekManualSend send))
                        {
                            line.ManualSend = send;
                        }
                    }
                    if (line != null)
                    {
                        reportLines[picture.Key] = line;
                    }
                }
                // The footer is chosen in priority order: not running, then a state found in
                // FailureStates by exact, case-sensitive match, then a stale snapshot. Otherwise
                // it stays null.
                string footer = null;
                // The UTC snapshot time is converted to local time and shown in the current
                // culture's short time format.
                string asOf = snapshot.SnapshotUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
                if (!running)
                {
                    footer = "As of " + asOf + " (CellChek watching is not running).";
                }
                else if (Array.IndexOf(FailureStates, state) >= 0)
                {
                    footer = "As of " + asOf + " (see the line above for why it is not up to date).";
                }
                else if (DateTimeOffset.UtcNow - snapshot.SnapshotUtc > SnapshotStaleAfter)
                {
                    footer = "As of " + asOf + ".";
                }
                return new CellChekBrowseResult(page, snapshot.Version, snapshot.SnapshotUtc, footer,
                    resultsText, reportLines);
            }
        }

        private sealed class FileStateLookup
        {
            public IReadOnlyDictionary<string, CellChekFileState> looks;

            internal CellChekFileState StateOf(string name)
            {
                // Same rule as the FileState lambda in BrowseScope.Build: a null or unknown name
                // reads as NotChecked.
                return name != null && looks.TryGetValue(name, out CellChekFileState seen) ? seen : CellChekFileState.NotChecked;
            }
        }

        private sealed partial class PaintScope
        {
            /// <summary>
            /// Carries the snapshot, file names, owning service and cancellation token for its
            /// members to share.
            /// </summary>
            public CellChekBrowseSnapshot snapshot;
            public IReadOnlyList<string> fileNames;
            public CellChekConnectorService service;
            public CancellationToken ct;
        }
    }
}
