/*
 * Holds the Optos Advance connector's timing constants, its single shared instance and its nested
 * data types, along with health-state tracking and a small persisted store of upload sizes.
 * SetHealthState and SetLastPollUtc change shared fields under mStateLock, and a move from a
 * failure state back to "watching" is reported as a recovery. SizesFile wraps an OptosUploadSizes
 * store: each TryPersistAsync loads the saved file once, then writes a fresh copy through a temp
 * file and a rename whenever the store's version has moved. The two preview methods build a
 * StorePreview, either from one folder or from the index database, and the latter only while no
 * index failure is flagged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;
using LORVIDEX.Core.OptosLocal;

namespace AlbeRo.Classes
{
    /// <summary>
    ///     Connector that watches the local Optos Advance store.
    /// </summary>
    public sealed partial class OptosAdvanceConnectorService
    {
        /// <summary>
        /// Being zero, this lets the next write follow a successful one at once, as soon as the
        /// version changes again; only a failed write waits, for the retry interval below.
        /// </summary>
        private static readonly TimeSpan UploadSizesPersistInterval = TimeSpan.Zero;
        private static readonly TimeSpan UploadSizesRetryInterval = TimeSpan.FromMinutes( 5 );
        private static readonly TimeSpan HistoryInWorkingMaxAge = TimeSpan.FromMinutes( 15 );
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds( 2 );

        private static readonly TimeSpan FolderPassInterval = TimeSpan.FromSeconds( 5 );

        private static readonly TimeSpan AgeStableThreshold = TimeSpan.FromMinutes( 2 );

        /// <summary>
        /// Lazy creates the service on first access, and with its default thread-safety mode only
        /// one instance is built even when threads race.
        /// </summary>
        private static readonly Lazy< OptosAdvanceConnectorService > sInstance
            = new Lazy< OptosAdvanceConnectorService >( () => new OptosAdvanceConnectorService() );

        private static readonly ConnectorStagingNames sStaging = new ConnectorStagingNames(
            "optos-advance-stage",
            new[] { "optos-advance-stage.dcm" } );

        private static readonly TimeSpan IndexSettle              = TimeSpan.FromSeconds( 2 );
        private static readonly TimeSpan IndexRetryAfterFailure   = TimeSpan.FromSeconds( 60 );
        private static readonly TimeSpan IndexMissingAfter        = TimeSpan.FromMinutes( 10 );
        private static readonly TimeSpan PollTelemetryInterval    = TimeSpan.FromMinutes( 10 );
        private static readonly TimeSpan SweepRestartCooldown     = TimeSpan.FromMinutes( 15 );
        private static readonly TimeSpan StoreRootReachableFor    = TimeSpan.FromSeconds( 30 );
        private static readonly TimeSpan CloudCacheTtl            = TimeSpan.FromMinutes( 5 );
        private static readonly TimeSpan CloudNotFoundTtl         = TimeSpan.FromHours( 6 );
        private static readonly TimeSpan StageThrottle            = TimeSpan.FromMinutes( 10 );
        private static readonly TimeSpan ImportGateWait = TimeSpan.FromSeconds( 45 );
        private static readonly TimeSpan OwedSchedulePersistInterval = TimeSpan.FromMinutes( 5 );

        /// <summary>
        /// Exactly three state strings count as failures, matched case-sensitively; any other
        /// state, "watching" included, is treated as healthy.
        /// </summary>
        private static bool IsFailureHealthState( string state )
        {
            return string.Equals( state, "path missing", StringComparison.Ordinal ) ||
                   string.Equals( state, "access denied", StringComparison.Ordinal ) ||
                   string.Equals( state, "copy failed", StringComparison.Ordinal );
        }

        private void SetHealthState( string state )
        {
            string previousState;
            string previousStage;

            // The old values are read and the new state stored in one locked step, so the recovery
            // check below compares against the state that was actually replaced.
            lock( mStateLock )
            {
                previousState       = mCurrentHealthState;
                previousStage       = mLastFailureStage;
                mCurrentHealthState = state;

                // The recorded failure stage lives only as long as a failure state does; moving to
                // any healthy state clears it.
                if( false == IsFailureHealthState( state ) ) { mLastFailureStage = null; }
            }

            // Recovery is reported only on a transition from one of the three failure states to
            // "watching"; a "watching" that follows "watching" or another healthy state reports
            // nothing. Reporting runs outside the lock.
            if( string.Equals( state, "watching", StringComparison.Ordinal ) && IsFailureHealthState( previousState ) )
            {
                var detail = "recoveredFrom=" + previousState + " stage=" + ( previousStage ?? "(none)" );
                ConnectorHealthTelemetry.Report( "optos-advance", state, "optos-advance-recovered", detail );
                // The returned task is discarded, so SetHealthState stays synchronous and does not
                // wait for the stage record.
                _ = RecordStageAsync( "optos-advance-recovered", detail );
            }
        }

        private void SetLastPollUtc( DateTimeOffset value )
        {
            lock( mStateLock )
            {
                mLastPollUtc = value;
            }
        }

        private sealed class ObservedFile
        {
            public MonacoFileObservation Observation;

            public string FilePath;
            public StorageFile File;
            public string FileName;
            public string SeriesFolderPath;
        }

        private sealed class ListedFile
        {
            public string RelativePath;
            public long SizeBytes;
            public long LastWriteUtcTicks;

            public string FilePath;
            public StorageFile File;
            public string FileName;
            public string SeriesFolderPath;
        }

        public sealed class IndexFailure
        {
            public string Cause;
            public OptosAdvanceIndexIssue Issue;
            public string Why;
        }

        public sealed class DatabaseLook
        {
            public bool Answered;
            public bool IsRemote;
            public OptosAdvanceIndexIssue Issue;
            public string Cause;
            public long Photos;
            public DateTime? NewestLocal;

            public string StoreFolder;

            public IReadOnlyList< string > NewestPaths;
        }

        private sealed partial class CloudPatientFacts
        {
            internal DateTimeOffset FetchedUtc;
            internal string IdentityKey;

            internal OptosAdvanceCloudPresence Status;
            internal Guid? PatientId;
            internal List< CloudImageFact > Facts = new List< CloudImageFact >();
            /// <summary>
            /// Both counts start at -1, a value no count of records can take, rather than at zero.
            /// </summary>
            internal int RecordCount = -1;
            internal int ExactBirthDateRecordCount = -1;
        }

        private sealed partial class CloudPatientSample
        {
            internal string FamilyName;
            internal string GivenName;
            internal string PatientId;
            internal DateTime? DateOfBirth;
        }

        private sealed class CloudPersonLookup
        {
            internal bool Failed;
        }

        /// <summary>
        /// Pairs an in-memory OptosUploadSizes with its file in the app's local folder.
        /// mSavedVersion holds the store version last written, and mNextPersistUtcTicks holds the
        /// earliest tick at which another write may run.
        /// </summary>
        private sealed class SizesFile
        {
            private readonly string mFileName;
            private readonly string mTempFileName;
            private readonly string mStage;
            private readonly string mWhat;
            private readonly string mResetWords;
            private bool mLoaded;
            private bool mReadFailureLogged;
            private long mSavedVersion;
            private long mNextPersistUtcTicks;

            internal SizesFile( OptosUploadSizes store,
                                string fileName,
                                string tempFileName,
                                string stage,
                                string what,
                                string resetWords )
            {
                Store = store;
                mFileName = fileName;
                mTempFileName = tempFileName;
                mStage = stage;
                mWhat = what;
                mResetWords = resetWords;
            }

            /// <summary>The in-memory store the connector uses.</summary>
            internal OptosUploadSizes Store { get; }

            /// <summary>
            ///     Load the store once, then write it if its version has moved and the throttle allows: a temp file and
            ///     a rename, so a reader sees the old store or the new one.
            ///     <para> Never leaks its own failures — a write that could not be made is tried again after the
            ///     retry interval, and an unreadable or incompatible file is reset and rebuilt on the next save.</para>
            /// </summary>
            internal async Task TryPersistAsync()
            {
                try
                {
                    await EnsureLoadedAsync();
                    // This returns without writing while the load has not succeeded, so an
                    // unreadable file is never overwritten before it has been read; it also
                    // returns when nothing has changed since the last save.
                    if( false == mLoaded || Store.Version == mSavedVersion ) { return; }

                    var tickNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

                    if( tickNow < mNextPersistUtcTicks ) { return; }

                    // The next allowed time is set before the write, and the catch block overrides
                    // it with the longer retry delay if the write fails.
                    mNextPersistUtcTicks = tickNow + UploadSizesPersistInterval.Ticks;

                    // The version comes out of the same call that serializes, so a change made
                    // after serialization leaves Store.Version ahead of mSavedVersion and brings
                    // about another write.
                    var line = Store.Serialize( out var version );

                    var parent    = ApplicationData.Current.LocalFolder;
                    // ReplaceExisting clears any temp file left over from an earlier failed
                    // attempt, and the rename replaces the real file in one step.
                    var tempFile  = await parent.CreateFileAsync( mTempFileName, CreationCollisionOption.ReplaceExisting );
                    await FileIO.WriteTextAsync( tempFile, line );
                    await tempFile.RenameAsync( mFileName, NameCollisionOption.ReplaceExisting );

                    mSavedVersion = version;
                }
                catch( Exception ex )
                {
                    // After a failure, writes are held off for five minutes from now, whatever the
                    // version does.
                    mNextPersistUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + UploadSizesRetryInterval.Ticks;
                    await RecordStageAsync(
                        mStage + "-write-failed",
                        "The " + mWhat +
                        " file could not be written; it is tried again at the next save. exceptionType=" +
                        ex.GetType().Name + " hresult=0x" + ex.HResult.ToString( "X8", CultureInfo.InvariantCulture ) );
                }
            }

            private async Task EnsureLoadedAsync()
            {
                // Once a load has succeeded, found no file, or reset an unreadable one, the file
                // is not read again.
                if( true == mLoaded ) { return; }

                string line;

                try
                {
                    // TryGetItemAsync gives null for a missing name, and the type test also fails
                    // if the name belongs to a folder; both cases count as an empty, loaded store.
                    if( false == ( await ApplicationData.Current.LocalFolder.TryGetItemAsync( mFileName )
                                   is StorageFile file ) )
                    {
                        mLoaded = true;
                        return;
                    }

                    line = await FileIO.ReadTextAsync( file );
                }
                catch( Exception ex )
                {
                    // A read exception leaves mLoaded false, so every later TryPersistAsync tries
                    // the read again, but the failure is recorded only the first time.
                    if( false == mReadFailureLogged )
                    {
                        mReadFailureLogged = true;
                        await RecordStageAsync( mStage + "-io-failed",
                                                "read " + ex.GetType().Name );
                    }

                    return;
                }

                // Only text that parses against the store's current header is handed to
                // AdoptOlder.
                if( OptosUploadSizes.TryDeserialize( line, Store.Header, out var loaded ) )
                {
                    Store.AdoptOlder( loaded );
                    mLoaded = true;
                    return;
                }

                // It was read, and it is not this layout's file — reset and rebuild on the next save.

                mLoaded      = true;
                // With -1 as the saved version, the next TryPersistAsync passes the version check
                // whenever Store.Version is not -1, so the empty store replaces the unreadable
                // file.
                mSavedVersion = -1;
                await RecordStageAsync( mStage + "-reset",
                                        "The " + mWhat + " file could not be read and starts empty; " +
                                        mResetWords );
            }
        }

        /// <summary>The preview of one store folder, built off the calling thread.</summary>
        private static Task< StorePreview > TryBuildIndexPreviewAsync( string folderPath )
        {
            // Task.Run starts the core build on a thread-pool thread, so its synchronous work does
            // not hold up the caller.
            return Task.Run( () => TryBuildIndexPreviewCoreAsync( folderPath ) );
        }

        /// <summary>
        ///     The account-wide study preview. Null while the index cannot be read, so the verbs keep their old paths.
        /// </summary>
        public static async Task< StorePreview > TryBuildStudyPreviewAsync()
        {
            // The pending stage name becomes the prefix of the blocked record written below.
            var stage = await ConnectorWorkStage.PendingAsync();

            // While an index failure is flagged, no read of the index database is attempted and
            // callers receive null.
            if( CreateService.HasIndexFailure )
            {
                await ConnectorWorkStage.RecordAsync( stage + "-index-blocked",
                                                      "The sweep is stopped because the state of the data could not be read: 'store' could not." );
                return null;
            }

            // Unlike the per-folder preview, this is awaited on the caller's context rather than
            // through Task.Run.
            return await TryBuildIndexPreviewCoreAsync( ConnectorWorkStage.IndexDatabasePath );
        }

        public sealed class StorePreview
        {
            public OptosLocalPreviewCounts Studies { get; set; }

            public string FolderPath { get; set; }

            public bool CountedInDatabase { get; set; }
        }
    }
}
