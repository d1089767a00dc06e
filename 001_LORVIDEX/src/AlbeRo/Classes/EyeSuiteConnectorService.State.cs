/*
 * Holds the constants, shared state and settings accessors of the EyeSuite connector service,
 * which is reached as one instance through sInstance and created on first use. Boolean options
 * live in the app's local settings as the strings "true" or "false", and every reader also accepts
 * a stored bool. Static setters call TouchSnapshot only when the instance already exists, so
 * changing an option never creates the service. State is split across locks: mTimerLock guards the
 * timer, mStateLock the displayed health, plan and counts, and mRetryLock the connect-retry state.
 * That retry state is loaded from settings on first use and written back after each change, so
 * failure counts survive a restart.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Windows.Foundation.Collections;
using Newtonsoft.Json;
using Windows.Storage;
using Windows.System.Threading;
using LORVIDEX.Core;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosLocal;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes
{
	public sealed partial class EyeSuiteConnectorService
	{
		internal const string ConnectorName = "eyesuite";

		/// <summary>
		/// Prefixes for the names of the per-scope files for the ledger, handoffs, sources and size
		/// notes; the part after the dot is supplied elsewhere.
		/// </summary>
		private const string LedgerFilePrefix = "eyesuite-ledger.";
		private const string HandoffFilePrefix = "eyesuite-handoffs.";
		private const string SourcesFilePrefix = "eyesuite-sources.";
		private const string SizesFilePrefix = "eyesuite-sizes.";

		private const string PdfStageSuffix = ".pdf";

		private const string WorkingNameMarker = "_-eyesuite-native-_";

		private const string OwnPrintoutNameTag = "-own";

		/// <summary>
		/// Static int rather than bool, so a sweep flag can be changed with Interlocked calls;
		/// being static, it is shared by the whole process and not tied to one instance.
		/// </summary>
		private static int sStagingSwept;

		/// <summary>
		/// Limits on the work done in one tick or pass, and the number of failures in a row before
		/// the longer retry wait applies.
		/// </summary>
		private const int MaxTodayPerTick = 6;
		private const int MaxAttemptsPerPass = 12;
		private const int FailuresBeforeLongRetry = 3;
		/// <summary>
		/// Largest replica size accepted, 8 MiB (8 × 1024 × 1024 bytes).
		/// </summary>
		private const long MaxReplicaBytes = 8388608L;

		private Windows.System.Threading.ThreadPoolTimer mTimer;
		private readonly object mTimerLock = new object();

		/// <summary>
		/// The run's cancellation source and generation counters let work tied to an older run or
		/// poll be told apart from the current one.
		/// </summary>
		private CancellationTokenSource mRunCts;
		private int mPollInFlight;
		private int mPollOwnerGeneration;
		private readonly object mStateLock = new object();
		private int mPassFailed;
		/// <summary>
		/// Times are kept as UTC tick counts in longs so they can be read and written as single
		/// values.
		/// </summary>
		private long mFailureHoldUntilUtcTicks;
		private int mActivePollGeneration;
		private int mRunGeneration;
		private long mWatchdogStartedUtcTicks;
		private long mLastPollTelemetryUtcTicks;
		private long mLastPollUtcTicks;
		private long mLastLiveHandoffUtcTicks;
		private System.TimeSpan mLastDripPassSlowestSend;
		private string mStateScope;
		private OptosLocalSeenLedger mLedger;
		private bool mLedgerDirty;
		private bool mSizeNotesDirty;
		private MySqlWireClient mClient;
		private int mClientGeneration;
		private int mSettingsVersion;
		/// <summary>
		/// Starts at -1 so it differs from mSettingsVersion's starting value of 0.
		/// </summary>
		private int mClientSettingsVersion = -1;
		private MySqlConnectRetryState mRetry;
		private readonly object mRetryLock = new object();
		private string mListSettingsKey;
		private EyeSuiteDatabaseStamp mStamp;
		private IReadOnlyList<EyeSuiteStaticExamRow> mExamRows;
		private IReadOnlyList<EyeSuitePatientRow> mPatientRows;
		private string mDatabaseId;
		private bool mDatabaseIdFromServer;
		private long mDbReadUtcTicks;
		private long mNextDatabaseAttemptUtcTicks;
		/// <summary>
		/// Starts as an empty array, not null, so readers can enumerate it before the first
		/// database read.
		/// </summary>
		private IReadOnlyList<EyeSuiteExamRecord> mRecords = new EyeSuiteExamRecord[0];
		private readonly EyeSuiteRecordCache mRecordCache = new EyeSuiteRecordCache();
		private bool mRecordsDirty;
		/// <summary>
		/// Most keyed maps in this class ignore case, so keys that differ only in case share one
		/// entry; mLastStageUtcTicks and mPeopleAwaitingSave compare ordinally and keep such keys
		/// apart.
		/// </summary>
		private readonly Dictionary<string, EyeSuiteUnitNote> mNotes =
			new Dictionary<string, EyeSuiteUnitNote>(System.StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, int> mFailuresInARow =
			new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> mUnsupportedKeys =
			new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, long> mLastStageUtcTicks =
			new Dictionary<string, long>(System.StringComparer.Ordinal);
		private string mOwnFolderPath;
		private StorageFolder mOwnFolder;
		private HashSet<string> mOwnFolderNames;
		private IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow> mOwnManifest;
		private EyeSuiteOwnFolderState mOwnFolderState;
		private long mOwnFolderNextIndexUtcTicks;
		private EyeSuiteOwnHoldReason mOwnFolderProblem;
		private readonly Dictionary<string, EyeSuiteOwnHoldReason> mRecreatedBecause =
			new Dictionary<string, EyeSuiteOwnHoldReason>(System.StringComparer.OrdinalIgnoreCase);
		private readonly object mRecreatedCountsLock = new object();
		private readonly Dictionary<EyeSuiteOwnHoldReason, long> mRecreatedCounts =
			new Dictionary<EyeSuiteOwnHoldReason, long>();
		private readonly Dictionary<string, EyeSuitePrintoutSource> mSources =
			new Dictionary<string, EyeSuitePrintoutSource>(System.StringComparer.OrdinalIgnoreCase);
		private EyeSuiteSizeNotes mSizeNotes = new EyeSuiteSizeNotes();
		private EyeSuiteSendBinding mSendBinding;
		private readonly Dictionary<string, EyeSuiteHandoffReservation> mHandoffReservations =
			new Dictionary<string, EyeSuiteHandoffReservation>(System.StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> mCopiedHandoffs =
			new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		private string mLedgerMissingLatch;
		private readonly object mConfirmLock = new object();
		/// <summary>
		/// Keyed by uint ids and guarded by mConfirmLock, together with mConfirmVersion.
		/// </summary>
		private readonly Dictionary<uint, string> mOwedSentVia = new Dictionary<uint, string>();
		private int mConfirmVersion;
		private bool mHasSentBefore;
		private EyeSuitePauseReason mHostPause;
		private EyeSuitePauseInfo mPauseInfo;
		private Dictionary<uint, EyeSuiteHeldInScopeRow> mPrintoutsHeldInScope;
		private string mPrintoutsHeldInScopeDatabase;
		private OptosLocalSeenLedger mPrintoutsHeldInScopeLedger;
		/// <summary>
		/// Health text shown to the user; it starts as "stopped" and is read under mStateLock.
		/// </summary>
		private string mCurrentHealthState = "stopped";
		private long mSentCount;
		private long mSentOwnCount;
		private long mSentRecreatedCount;
		private long mOwnUnreadableCount;
		private long mOwnMismatchCount;
		/// <summary>
		/// Starts as EyeSuitePlanCounts.Empty so LastPlan never returns null before the first pass.
		/// </summary>
		private EyeSuitePlanCounts mLastPlan = EyeSuitePlanCounts.Empty;
		private readonly HashSet<string> mRevisionKeysThisPass =
			new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
		private long mCloudSkippedCount;
		private long mCloudSlowCount;
		private long mChartHeldCount;
		private long mOwnHeldCount;
		private long mErrorCount;
		private string mServerVersion;
		private string mLastFailureStage;
		private string mLastDeviceName;

		internal const string RecreateWhenOwnUnavailableSetting =
			"eyesuiterecreatewhenownunavailable";
		internal const string AlsoSendEyePagesSetting = "eyesuitealsosendeyepages";
		internal const string AlsoSendTrendsSetting = "eyesuitealsosendtrends";
		internal const string AlsoSendClusterTrendsSetting = "eyesuitealsosendclustertrends";
		internal const string AlsoSendSeriesSetting = "eyesuitealsosendseries";
		internal const string SeriesLayoutConfirmedSetting = "eyesuiteserieslayoutconfirmed";
		private readonly object mManualLock = new object();
		private readonly Dictionary<string, ManualRequest> mManualRequests =
			new Dictionary<string, ManualRequest>(System.StringComparer.OrdinalIgnoreCase);
		private int mUnsupportedCountShown;
		private int mChartHeldShown;
		private int mNotConnected;
		private const string RetrySettingPrefix = "eyesuiteconnectretry.";

		private const string OwedConnector = "eyesuite";
		private const string OwedLane = "printout";
		private const string CaughtUpAtSetting = "eyesuitecaughtupat";
		private const string CaughtUpDatabaseSetting = "eyesuitecaughtupdb";
		/// <summary>
		/// Caught-up timestamp format: local time to the second, with no zone or offset, so it is
		/// read back as local time.
		/// </summary>
		private const string CaughtUpFormat = "yyyy-MM-ddTHH:mm:ss";
		private string mCatchUpScope;
		private System.DateTime? mCaughtUpAtLocal;
		private string mCaughtUpDatabaseId;
		/// <summary>
		/// DateTime.MinValue marks that no catch-up time has been persisted yet.
		/// </summary>
		private System.DateTime mCatchUpPersistedLocal = System.DateTime.MinValue;

		internal const string ConnectionStoppedState = "connection stopped";
		internal const string OfficeMismatchState = "office mismatch";
		internal const string PrintoutsFolderState = "printouts folder not usable";

		internal const string AutosaveOffSentence =
			"Autosave is off, so nothing is sent. Turn it on in Options > Auto-Save patients and images.";
		private const int MaxManualPerPass = 3;
		private const int MaxManualOutstanding = 20;
		private const int MaxManualStates = 200;
		internal const string NotSupportedSentence =
			"This EyeSuite printout type isn't supported yet. It goes " +
			"once EyeSuite's own PDF of it is in the printouts folder.";
		private EyeSuiteBrowseSnapshot mSnapshot;
		private string mSnapshotDropSentence;
		private int mStateVersion;
		/// <summary>
		/// Starts at -1 so it differs from mStateVersion's starting value of 0.
		/// </summary>
		private int mPublishedVersion = -1;
		private long mTableCatchUpTicks;
		private int mManualVersion;
		private const string StoppedFirstSentence =
			"Not sent: EyeSuite watching stopped first. Press the button again once watching is on.";
		private readonly object mPeopleLock = new object();
		private readonly EyeSuiteCloudRefreshTracker mCloudRefresh = new EyeSuiteCloudRefreshTracker();
		private readonly Dictionary<string, PersonName> mPeopleAwaitingSave =
			new Dictionary<string, PersonName>(System.StringComparer.Ordinal);
		private IReadOnlyDictionary<uint, int> mPatientGenders = new Dictionary<uint, int>();
		private object mCloudRefreshPass;
		private int mCloudRefreshPassId;

		private LORVIDEX.Core.EyeSuite.Connector.EyeSuiteTransferPlan mTransferExamPlan;
		private LORVIDEX.Core.EyeSuite.Imaging.EyeSuiteImagePlan mTransferPhotoPlan;
		private IReadOnlyDictionary<string, EyeSuiteLedgerFact> mTransferLedgerFacts;
		private readonly HistoryTransferTracker mExamTransfer = HistoryTransferHost.NewTracker("eyesuite-transfer-exam");
		private readonly HistoryTransferTracker mPhotoTransfer = HistoryTransferHost.NewTracker("eyesuite-transfer-photo");

		internal const string AlsoSendImagesSetting = "eyesuitealsosendimages";
		internal const string ImageDeviceSetting = "eyesuiteimagedevice";
		internal const string ImagesStartedSettingPrefix = "eyesuiteimagesstarted.";
		internal const string ImagesSavedOnThisPcSetting = "eyesuiteimagessavedonthispc";
		internal const string ImagesFirstSentSettingPrefix = "eyesuiteimagesfirstsent.";
		internal const string ImagesFirstSentSeenSettingPrefix = "eyesuiteimagesfirstsentseen.";
		private const int MaxTodayImagesPerTick = 6;
		private IReadOnlyList<EyeSuiteImageRecord> mImageRows;
		private EyeSuiteImageStamp mImageStamp;
		private bool? mImageTablePresent;
		private long mImageReadUtcTicks;
		private long mNextImageAttemptUtcTicks;
		private IReadOnlyList<EyeSuitePatientRow> mGendersFrom;
		private bool mImageListFresh;
		private HashSet<uint> mImagesHeldInScope;
		private string mImagesHeldInScopeDatabase;
		private OptosLocalSeenLedger mImagesHeldInScopeLedger;
		private int mLastChangedSinceSent;
		private bool mImagePrintoutHistoryPending;
		private StorageFolder mImagesFolder;
		private string mImagesFolderPath;
		private long mImagesFolderNextLookUtcTicks;
		private string mImagesThisPcRoot;
		private long mImagesThisPcRootNextLookUtcTicks;
		private HashSet<uint> mLastImageWouldSend;
		private string mLastImageWouldSendDatabase;
		private EyeSuiteImageFolderState mImageFolderState;
		private string mImageFolderRoot;
		private EyeSuiteImageFolderCheck mImageFolderCheck;
		private long mImagesSent;
		private long mImagesCloudSkipped;
		private long mImagesChartHeld;
		private long mImagesUnreadable;
		private long mImagesTooLarge;
		private long mImagesCrcMismatch;
		private int mImageRootsChanged;
		private IReadOnlyList<EyeSuiteImageRecord> mSizeCountRows;
		private IReadOnlyList<string> mSizeCountMainPaths;
		private readonly Dictionary<string, EyeSuiteImageNote> mImageNotes =
			new Dictionary<string, EyeSuiteImageNote>(System.StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, EyeSuiteImageFileHold> mImageFileHolds =
			new Dictionary<string, EyeSuiteImageFileHold>(System.StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, int> mImageFailuresInARow =
			new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
		private readonly EyeSuiteImageRootBackoff mImageRootBackoff = new EyeSuiteImageRootBackoff();
		private readonly Dictionary<string, int> mImageFileMisses =
			new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
		private readonly EyeSuiteImageTurns mImageTurns = new EyeSuiteImageTurns();
		private readonly EyeSuiteImageWatch mImageWatch = new EyeSuiteImageWatch();
		private EyeSuiteImagePlanCounts mLastImagePlan = EyeSuiteImagePlanCounts.Empty;
		private bool mImageTableShown = true;
		/// <summary>
		/// Concurrent collections, unlike the plain Dictionary fields, can be written from several
		/// threads without an outside lock.
		/// </summary>
		private readonly ConcurrentDictionary<string, PhotoHandoff> mPhotoHandoffs =
			new ConcurrentDictionary<string, PhotoHandoff>(System.StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentQueue<PhotoSaveOutcome> mPhotoSaveOutcomes =
			new ConcurrentQueue<PhotoSaveOutcome>();
		private readonly Dictionary<string, int> mImageSaveFailuresInARow =
			new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<System.Guid, string> mFailedImageIds =
			new ConcurrentDictionary<System.Guid, string>();
		private readonly ConcurrentQueue<UnsavedRetryReport> mUnsavedRetryReports =
			new ConcurrentQueue<UnsavedRetryReport>();
		private const int MaxSaveFailureCloudChecksPerPass = 3;
		private readonly Dictionary<System.Guid, long> mSaveFailureNextCheck =
			new Dictionary<System.Guid, long>();
		private const string PreviewFolderName = "eyesuite-preview";
		private int mPreviewFolderRunning;

		private readonly EyeSuiteThroughputLaps mLaps = new EyeSuiteThroughputLaps();
		private readonly EyeSuiteProgressionTurns mProgressionTurns = new EyeSuiteProgressionTurns();
		private readonly Dictionary<string, long> mIncompleteSinceUtcTicks =
			new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// TimeSpan.Zero means drip sending has no pause in force.
		/// </summary>
		private System.TimeSpan mDripOffUntil = System.TimeSpan.Zero;

		/// <summary>
		/// Records the failure of a test connection in the shared retry state and persists it under
		/// the same lock, so the count and the next attempt time stay in step with the poller's own
		/// failures.
		/// </summary>
		internal void NoteTestConnectionFailed(System.Exception ex)
		{
			lock (mRetryLock)
			{
				// Uses the current UTC time as the failure time, from which the retry state works
				// out its next allowed attempt.
				Retry.RecordFailure(ex, System.DateTime.UtcNow);
				PersistRetryStateLocked();
			}
		}

		/// <summary>
		/// Private, so the only instance is the one sInstance creates.
		/// </summary>
		private EyeSuiteConnectorService()
		{
		}

		public static EyeSuiteConnectorService Instance
		{
			get { return sInstance.Value; }
		}
		/// <summary>
		/// Checks IsValueCreated first, so asking whether the service is running never creates it.
		/// </summary>
		public static bool IsRunningIfCreated
		{
			get { return sInstance.IsValueCreated && sInstance.Value.IsRunning; }
		}
		public static bool IsCreated
		{
			get { return sInstance.IsValueCreated; }
		}
		/// <summary>
		/// The connector is wanted only when it is switched on and the host is non-blank; a host
		/// made only of spaces counts as no host.
		/// </summary>
		public static bool IsWanted
		{
			get { return App.aEyeSuiteConnectorEnabled && !string.IsNullOrWhiteSpace(App.aEyeSuiteHost); }
		}

		/// <summary>
		/// True unless the saved value is "false" (ignoring case and surrounding spaces).
		/// Global, not per database id.
		/// </summary>
		public static bool RecreateWhenOwnUnavailable
		{
			// Unlike the other options, this one defaults to true: a missing value, an unreadable
			// store, or any string other than "false" reads as true, e.g. " False " gives false
			// while "no" gives true.
			get
			{
				try
				{
					object value;
					if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(
						RecreateWhenOwnUnavailableSetting, out value))
					{
						// A bool stored directly is used as it is; only string values go through
						// the text check.
						if (value is bool) return (bool)value;
						var text = value as string;
						if (text != null)
							return !string.Equals(text.Trim(), "false",
								System.StringComparison.OrdinalIgnoreCase);
					}
				}
				catch { }
				// Also reached when the stored value is neither bool nor string, e.g. an int.
				return true;
			}
			// Writes the value as the string "true" or "false", not as a bool; a failed write is
			// ignored, yet the snapshot is still touched.
			set
			{
				try
				{
					Windows.Storage.ApplicationData.Current.LocalSettings.Values[RecreateWhenOwnUnavailableSetting] =
						value ? "true" : "false";
				}
				catch { }
				// Refreshes the displayed state only when the service exists, so toggling an
				// option at startup does not construct it.
				if (sInstance.IsValueCreated) sInstance.Value.TouchSnapshot();
			}
		}

		/// <summary>
		/// Defaults to false: only a stored true bool or the text "true" in any case, with spaces
		/// trimmed, turns it on, so "yes" reads as false.
		/// </summary>
		public static bool AlsoSendEyePages
		{
			get
			{
				try
				{
					object value;
					if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(
						AlsoSendEyePagesSetting, out value))
					{
						if (value is bool) return (bool)value;
						var text = value as string;
						if (text != null)
							return string.Equals(text.Trim(), "true",
								System.StringComparison.OrdinalIgnoreCase);
					}
				}
				catch { }
				return false;
			}
			set
			{
				try
				{
					Windows.Storage.ApplicationData.Current.LocalSettings.Values[AlsoSendEyePagesSetting] =
						value ? "true" : "false";
				}
				catch { }
				if (sInstance.IsValueCreated) sInstance.Value.TouchSnapshot();
			}
		}

		/// <summary>
		/// Reads and writes the same way as AlsoSendEyePages, written out inline instead of through
		/// ReadBoolSetting.
		/// </summary>
		public static bool AlsoSendTrends
		{
			get
			{
				try
				{
					object value;
					if (Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(
						AlsoSendTrendsSetting, out value))
					{
						if (value is bool) return (bool)value;
						var text = value as string;
						if (text != null)
							return string.Equals(text.Trim(), "true",
								System.StringComparison.OrdinalIgnoreCase);
					}
				}
				catch { }
				return false;
			}
			set
			{
				try
				{
					Windows.Storage.ApplicationData.Current.LocalSettings.Values[AlsoSendTrendsSetting] =
						value ? "true" : "false";
				}
				catch { }
				if (sInstance.IsValueCreated) sInstance.Value.TouchSnapshot();
			}
		}

		/// <summary>
		/// These three options use the shared helpers and then touch the snapshot when the instance
		/// exists, like the inline accessors above.
		/// </summary>
		public static bool AlsoSendClusterTrends
		{
			get { return ReadBoolSetting(AlsoSendClusterTrendsSetting); }
			set { WriteBoolSetting(AlsoSendClusterTrendsSetting, value); if (sInstance.IsValueCreated) sInstance.Value.TouchSnapshot(); }
		}

		public static bool AlsoSendSeries
		{
			get { return ReadBoolSetting(AlsoSendSeriesSetting); }
			set { WriteBoolSetting(AlsoSendSeriesSetting, value); if (sInstance.IsValueCreated) sInstance.Value.TouchSnapshot(); }
		}

		public static bool SeriesLayoutConfirmed
		{
			get { return ReadBoolSetting(SeriesLayoutConfirmedSetting); }
			set { WriteBoolSetting(SeriesLayoutConfirmedSetting, value); if (sInstance.IsValueCreated) sInstance.Value.TouchSnapshot(); }
		}

		/// <summary>True when any of the three progression toggles is on.</summary>
		public static bool AlsoSendAnyProgression
		{
			// Each term reads the settings store again, so the result follows the stored values at
			// the moment of the call.
			get { return AlsoSendTrends || AlsoSendClusterTrends || AlsoSendSeries; }
		}

		// True only for a saved "true" (ignoring case and surrounding spaces); anything
		// else keeps the default false.
		private static bool ReadBoolSetting(string key)
		{
			// Any exception from the settings store is swallowed and the default false is
			// returned.
			try
			{
				object value;
				if (ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out value))
				{
					if (value is bool) return (bool)value;
					var text = value as string;
					if (text != null)
						return string.Equals(text.Trim(), "true", System.StringComparison.OrdinalIgnoreCase);
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Stores the text form to match what the readers above accept; a failed write is silently
		/// dropped.
		/// </summary>
		private static void WriteBoolSetting(string key, bool value)
		{
			try { ApplicationData.Current.LocalSettings.Values[key] = value ? "true" : "false"; } catch { }
		}

		/// <summary>
		/// Built anew from the App fields on each call, so it reflects the current values rather
		/// than those from when the service started.
		/// </summary>
		public static EyeSuiteConnectionSettings CurrentSettings()
		{
			return new EyeSuiteConnectionSettings(App.aEyeSuiteHost, App.aEyeSuitePort,
				App.aEyeSuiteDatabase, App.aEyeSuiteUser);
		}

		// ------------------------------------------------------------------ lifecycle

		public bool IsRunning
		{
			// The timer reference under mTimerLock is the running flag: a timer set means running,
			// null means stopped.
			get { lock (mTimerLock) { return mTimer != null; } }
		}

		// ------------------------------------------------------------------ state

		public string HealthState
		{
			// Read under mStateLock, which also guards the fields that the pass writes alongside
			// it.
			get { lock (mStateLock) { return mCurrentHealthState; } }
		}

		public LORVIDEX.Core.EyeSuite.Connector.EyeSuitePlanCounts LastPlan
		{
			get { lock (mStateLock) { return mLastPlan; } }
		}

		public string ServerVersion
		{
			get { lock (mStateLock) { return mServerVersion; } }
		}

		public long SentCount
		{
			// Interlocked.Read gives an untorn read of the 64-bit counter even on 32-bit
			// processes; the counters below are read the same way.
			get { return Interlocked.Read(ref mSentCount); }
		}

		public long SentOwnCount
		{
			get { return Interlocked.Read(ref mSentOwnCount); }
		}

		public long SentRecreatedCount
		{
			get { return Interlocked.Read(ref mSentRecreatedCount); }
		}

		public long OwnUnreadableCount
		{
			get { return Interlocked.Read(ref mOwnUnreadableCount); }
		}

		public long OwnMismatchCount
		{
			get { return Interlocked.Read(ref mOwnMismatchCount); }
		}

		public long ChartHeldCount
		{
			get { return Interlocked.Read(ref mChartHeldCount); }
		}

		public long OwnHeldCount
		{
			get { return Interlocked.Read(ref mOwnHeldCount); }
		}

		public long CloudSkippedCount
		{
			get { return Interlocked.Read(ref mCloudSkippedCount); }
		}

		public long CloudSlowCount
		{
			get { return Interlocked.Read(ref mCloudSlowCount); }
		}

		public long ErrorCount
		{
			get { return Interlocked.Read(ref mErrorCount); }
		}

		/// <summary>
		/// These two show the counts held in fields under mStateLock, not the running totals kept
		/// with Interlocked.
		/// </summary>
		public int NotSupportedCount
		{
			get { lock (mStateLock) { return mUnsupportedCountShown; } }
		}

		public int ChartHeldNow
		{
			get { lock (mStateLock) { return mChartHeldShown; } }
		}

		public bool NotConnected
		{
			// An int used as a flag: any non-zero value means not connected; Volatile.Read returns
			// the latest written value without taking a lock.
			get { return Volatile.Read(ref mNotConnected) != 0; }
		}

		/// <summary>
		/// Reading through Retry under mRetryLock may load the retry state from settings on first
		/// use.
		/// </summary>
		public int ConnectFailures
		{
			get { lock (mRetryLock) { return Retry.ConsecutiveFailures; } }
		}

		public System.DateTime? NextConnectAttemptUtc
		{
			get { lock (mRetryLock) { return Retry.NextAttempt; } }
		}

		public bool ConnectionNeedsAttention
		{
			get { lock (mRetryLock) { return Retry.RequiresAttention; } }
		}

		public string ConnectionAttentionReason
		{
			get { lock (mRetryLock) { return Retry.AttentionReason; } }
		}

		/// <summary>
		/// Loaded lazily on first access; every use of it in this class is made inside mRetryLock.
		/// </summary>
		private MySqlConnectRetryState Retry
		{
			get { if (mRetry == null) mRetry = LoadRetryState(); return mRetry; }
		}

		/// <summary>
		/// Rebuilds the retry state from settings; a value that is missing or has the wrong type
		/// falls back to 0, null or false, and any exception gives a fresh state.
		/// </summary>
		private static MySqlConnectRetryState LoadRetryState()
		{
			try
			{
				var values = ApplicationData.Current.LocalSettings.Values;
				object t, s, at, attention, reason, lastError;
				values.TryGetValue(RetrySettingPrefix + "failures", out t);
				values.TryGetValue(RetrySettingPrefix + "serverfailures", out s);
				values.TryGetValue(RetrySettingPrefix + "lastfailureutc", out at);
				values.TryGetValue(RetrySettingPrefix + "attention", out attention);
				values.TryGetValue(RetrySettingPrefix + "reason", out reason);
				values.TryGetValue(RetrySettingPrefix + "lasterror", out lastError);
				// A tick count of 0 or less means no failure time was stored, so the last failure
				// is restored as null.
				long ticks = at is long ? (long)at : 0L;
				int transportFailures = t is int ? (int)t : 0;
				int serverFailures = s is int ? (int)s : 0;
				// An empty stored reason is turned back into null, since PersistRetryStateLocked
				// writes null as the empty string.
				return MySqlConnectRetryState.Restore(
					transportFailures,
					serverFailures,
					ticks > 0 ? new System.DateTime(ticks, System.DateTimeKind.Utc)
					          : null,
					lastError as string,
					attention is bool && (bool)attention,
					string.IsNullOrEmpty(reason as string) ? null : (string)reason);
			}
			catch { return new MySqlConnectRetryState(); }
		}
		// Caller holds mRetryLock.
		private void PersistRetryStateLocked()
		{
			// Errors from the settings store are swallowed, so a failed write leaves the state in
			// memory unchanged and saves nothing.
			try
			{
				var retry = Retry;
				var values = ApplicationData.Current.LocalSettings.Values;
				values[RetrySettingPrefix + "failures"] = retry.ConsecutiveFailures;
				values[RetrySettingPrefix + "serverfailures"] = retry.ConsecutiveServerFailures;
				// A missing last failure time is saved as 0, which LoadRetryState reads back as
				// null.
				values[RetrySettingPrefix + "lastfailureutc"] = retry.LastFailure.HasValue
					? retry.LastFailure.Value.Ticks : 0L;
				values[RetrySettingPrefix + "attention"] = retry.RequiresAttention;
				values[RetrySettingPrefix + "reason"] = retry.AttentionReason ?? string.Empty;
				// The last error is passed through SafeText with 400 before storing.
				values[RetrySettingPrefix + "lasterror"] = SafeText(retry.LastError, 400);
			}
			catch { }
		}

		/// <summary>
		/// Clears the retry state and persists the cleared values at once, so a restart does not
		/// bring old failures back.
		/// </summary>
		private void ResetConnectRetry()
		{
			lock (mRetryLock)
			{
				Retry.Reset();
				PersistRetryStateLocked();
			}
		}

		public bool IsArmed
		{
			// Reads the timer field with Volatile.Read instead of taking mTimerLock as IsRunning
			// does; both report a non-null timer.
			get { return Volatile.Read(ref mTimer) != null; }
		}
	}
}
