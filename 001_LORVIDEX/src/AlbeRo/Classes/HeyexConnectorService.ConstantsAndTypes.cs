/*
 * Holds the shared configuration and private data holders for the connector service: staging file
 * names, a lazily created single instance, fixed timing intervals, the health-state phrases and a
 * process-wide stopwatch. The nested types are mostly plain field bags for layouts, refresh
 * results, pending series, loaded folders and pool listings. Their only logic is a derived `Ok`
 * flag, a timeout message builder and a stamp lookup.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data.SqlClient;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Newtonsoft.Json;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Dicom.Heidelberg;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// One staging folder name and two DICOM file names. The field is static readonly, so every
        /// instance uses the same names.
        /// </summary>
        private static readonly ConnectorStagingNames sStaging = new ConnectorStagingNames(
            "heyex-stage",
            new[] { "heyex-stage-opt.dcm", "heyex-stage-ir.dcm" });

        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses ExecutionAndPublication thread safety. The
        /// private constructor therefore runs at most once, even when the first accesses race.
        /// </summary>
        private static readonly Lazy<HeyexConnectorService> sInstance =
            new Lazy<HeyexConnectorService>(() => new HeyexConnectorService());

        /// <summary>
        /// All of these intervals are fixed when the type initialises. Mixing units is deliberate:
        /// PollInterval is 5 s, while OwedSchedulePersistInterval is 10 minutes, which is 120
        /// polls.
        /// </summary>
        private static readonly TimeSpan PersistThrottle = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan OwedSchedulePersistInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan WalkSweepPersistInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RootRetryInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan StageThrottle = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan InUseRetryInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan BusyAfter = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan HistoryBacklogCapOverrideMaxAge = TimeSpan.FromHours(24);
        private static readonly TimeSpan CardCountsWantedFor = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan CardCountsEvery = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan StatusCountsEvery = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan ManualWaitBudget = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan CloudCacheTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Eight fixed lowercase phrases. The array reference is readonly, but its elements could
        /// still be reassigned, so the text must not be modified in place.
        /// </summary>
        private static readonly string[] FailureStates = new[]
        {
            "not configured",
            "wrong folder",
            "store root missing",
            "access denied",
            "database unreadable",
            "copy failed",
            "decode failed",
            "share not answering"
        };

        private static readonly TimeSpan PoolRefreshInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan PoolRecentStudyWindow = TimeSpan.FromHours(2);
        private static readonly TimeSpan PoolLiveWindow = TimeSpan.FromDays(7);
        private static readonly TimeSpan PoolRefreshWallClock = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan PoolForcedRefreshWallClock = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Started during static initialisation, so it measures monotonic time since the type first
        /// loaded. Changes to the system clock do not affect it.
        /// </summary>
        private static readonly Stopwatch sPoolServiceClock = Stopwatch.StartNew();
        private static readonly TimeSpan PoolRestatReportInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan PoolRestatProbeTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A value of -1 means the value was not measured. Without it, a skipped read could not be
        /// told apart from one that took 0 ms or returned 0 rows.
        /// </summary>
        private sealed class PollTelemetrySample
        {
            internal long DbReadMs = -1;
            internal long Rows = -1;
        }

        private sealed partial class HeyexRootLayout
        {
            internal StorageFolder Granted;
            internal StorageFolder Patients;
            internal StorageFile Database;
            internal HeyexStoreKind Kind;
            internal IReadOnlyList<StorageFolder> Pools;
            internal StorageFolder ActivePool;
        }

        private sealed class RootResolution
        {
            /// <summary>
            /// Success depends only on Layout being non-null. A resolution can carry HealthState,
            /// Detail or Error and still be Ok if Layout was set.
            /// </summary>
            internal bool Ok { get { return Layout != null; } }
            internal HeyexRootLayout Layout;
            internal string HealthState;
            internal string Stage;
            internal string FailureSentence;
            internal string Detail;
            internal Exception Error;
        }

        private sealed class DbRefreshOutcome
        {
            internal bool Changed;
            internal bool Failed;
            internal bool Checked;
            internal string HealthState;
            internal string Stage;
            internal string Detail;
            internal string FailureSentence;
            internal long ReadMs;
            internal bool ReadMeasured;
            internal long ParseMs;
            internal long Bytes;
            /// <summary>
            /// SeriesRows starts at -1 so that a count which was never read differs from a real
            /// count of zero.
            /// </summary>
            internal long SeriesRows = -1;
        }

        private sealed class HeyexStoreTimeoutException : TimeoutException
        {
            /// <summary>
            /// The seconds are formatted with InvariantCulture. A 2.5 s timeout for "database"
            /// gives "database did not answer within 2.5 s" rather than "2,5 s" under a
            /// comma-decimal culture.
            /// </summary>
            public HeyexStoreTimeoutException(string what, TimeSpan timeout)
                : base(what + " did not answer within " + timeout.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " s")
            {
                What = what;
                Timeout = timeout;
            }

            public string What { get; private set; }
            public TimeSpan Timeout { get; private set; }
        }

        private sealed class CloudPatientFacts
        {
            /// <summary>
            /// Facts is initialised to an empty list, so a new instance never has a null list.
            /// PatientId stays null until a patient is known.
            /// </summary>
            internal DateTimeOffset FetchedUtc;
            internal List<CloudImageFact> Facts = new List<CloudImageFact>();
            internal HeyexCloudPresence Status;
            internal Guid? PatientId;
        }

        private sealed class PendingSeries
        {
            internal DateTime FirstSeenUtc;
            /// <summary>
            /// PreviousSize is null until a size has been recorded. StoreTimeouts counts timeouts
            /// for this series alone.
            /// </summary>
            internal long? PreviousSize;
            internal long LastHeldTelemetryUtcTicks;
            internal DateTime NextReadAttemptUtc;
            internal int StoreTimeouts;
        }

        private sealed class LoadedFolder
        {
            internal HeyexPatientFolder Folder;
            internal string FolderPath;
            internal string SdbName;
            internal string SdbSha256;
            internal HeyexFileStamp SdbStamp;
            internal bool SdbChangedWhileReading;

            /// <summary>
            /// The name is checked for null first, because Dictionary.TryGetValue throws
            /// ArgumentNullException on a null key. Both a null name and an unknown name return
            /// null instead of a stamp.
            /// </summary>
            internal HeyexFileStamp? Stamp(string name)
            {
                HeyexFileStamp stamp;
                if (name == null || !Stamps.TryGetValue(name, out stamp))
                {
                    return null;
                }
                return stamp;
            }

            /// <summary>
            /// Bytes and Stamps share the OrdinalIgnoreCase comparer, so "X.SDB" and "x.sdb" map to
            /// the same entry in both.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Bytes =
                new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, HeyexFileStamp> Stamps =
                new Dictionary<string, HeyexFileStamp>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class PoolImageRef
        {
            internal string Pool;
            internal int Patient;
            internal int Study;
            internal int Image;
            internal bool Live;
        }

        private sealed class PoolStatProgress
        {
            /// <summary>
            /// The counter lives in a class so one object can be shared by reference, letting
            /// several callers add to the same count.
            /// </summary>
            internal int Completed;
        }

        private sealed partial class PoolDirectSweep
        {
            internal string Root;
            internal string Pool;
            internal HeyexDirectStamp[] Pools;
            internal HeyexDirectStamp[] Folders;
            internal long ElapsedMs;
            internal long StartedUtcTicks;
            internal int Progress;
            internal int Aborted;
            internal int AbortError;
        }

        private sealed class PoolListTiming
        {
            /// <summary>
            /// As in the other timing types, -1 marks a phase that never ran. StatSource defaults
            /// to "listing" until another source is recorded.
            /// </summary>
            internal int Children = -1;
            internal long ListMs = -1;
            internal long StatMs = -1;
            internal long SlowestStatMs = -1;
            internal long TotalMs = -1;
            internal string StatSource = "listing";
            // The direct (native) listing route: whether it was eligible, why it stopped, its time,
            // Win32 error and child count, and when (ms into the pass) the attempt ended.
            internal string DirectListEligible;
            internal string DirectListStopped;
            internal long DirectListMs = -1;
            internal int DirectListWin32;
            internal int DirectListCount = -1;
            internal long StopMs = -1;
            /// <summary>
            /// ConfirmedRestingCount has no sentinel and starts at zero.
            /// </summary>
            internal int ConfirmedRestingCount;
        }

        private sealed class PoolChild
        {
            internal string Name;
            internal long Stamp;
        }

        /// <summary>
        /// Pairs an object's bytes with its stamp, its SHA-256 text and a changed-while-reading
        /// flag. This mirrors the Sdb fields on LoadedFolder.
        /// </summary>
        private sealed class PoolObject
        {
            internal string Name;
            internal byte[] Bytes;
            internal HeyexFileStamp Stamp;
            internal string Sha256;
            internal bool ChangedWhileReading;
        }
    }
}
