using System;

namespace AlbeRo.Classes
{
    public static partial class ConfigService
    {
        private static async System.Threading.Tasks.Task<Windows.Storage.StorageFolder> ResolveLocalDataFolderCoreAsync(int generation)
        {
            await System.Threading.Tasks.Task.Yield();
            Windows.Storage.StorageFolder saved = null;
            var dataDrive = new LORVIDEX.Core.Ingest.LocalDataDriveSizes();
            var hasGrant = HasLocalDataFolderGrant();
            var funcSw = System.Diagnostics.Stopwatch.StartNew();
            if (hasGrant)
            {
                try
                {
                    var accessList = Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList;
                    saved = await WithLocalDataTimeoutAsync(accessList.GetFolderAsync("LocalDataRoot").AsTask(), funcSw);
                    if (saved is not null && string.IsNullOrWhiteSpace(saved.Path))
                    {
                        saved = null;
                    }

                    if (saved is not null)
                    {
                        dataDrive = await GetLocalDataDriveSizesAsync(saved, funcSw);
                    }
                }
                catch
                {
                    // fall through to the default
                    saved = null;
                }
            }

            var treatAsLocalDataFolder = saved is not null
                && LORVIDEX.Core.Ingest.LocalDataFolder.IsDataDriveLow(dataDrive.FreeBytes, dataDrive.CapacityBytes);
            var result = treatAsLocalDataFolder ? null : saved;

            var recovered = false;
            var choiceMissed = false;
            lock (sLocalDataLock)
            {
                if (generation != sLocalDataGeneration)
                {
                    // The user switched the backup drive while this resolution was
                    // running; the result belongs to the discarded choice and
                    // caching it would undo the switch for the rest of this run.
                    return result;
                }

                sLocalDataLookup = null;
                var previousState = sLocalDataState;
                sLocalDataRoot = result;
                sLocalDataCheckedMs = sLocalDataClock.ElapsedMilliseconds;
                sLocalDataFreeBytes = dataDrive.FreeBytes;
                sLocalDataCapacityBytes = dataDrive.CapacityBytes;
                sLocalDataState = LORVIDEX.Core.Ingest.LocalDataFolder.PresenceState(hasGrant, saved is not null, treatAsLocalDataFolder);
                recovered = (previousState == "fallback" || previousState == "full")
                    && sLocalDataState == "set";
                if (recovered)
                {
                    // The next outage is its own event - if the drive dies again
                    // later, the user should be told again, not stay silent because
                    // an old record says they were already warned.
                    sLocalDataFallbackLoggedMs = -1;
                }
                if (sLocalDataState == "set" && !sLocalDataFirstSetSeen)
                {
                    // The first resolution with the backup drive reachable, this
                    // run: after an outage the layer files of two homes live in
                    // different folders, so the operator should learn there is
                    // something to consolidate. Consumed here, not on the caller
                    // path, so every surface that shows a backup location shows
                    // the hint.
                    sLocalDataFirstSetSeen = true;
                    choiceMissed = true;
                }
            }

            if (recovered)
            {
                // Nothing else is watching for the machine coming back: without a
                // first move here the files written to the system drive during
                // the outage would sit there until the next launch or a manual
                // save. Dashboard assessments get the same move on their next
                // realize.
                try
                {
                    App.LogTelemetry("LocalDataFolderRecovered", null, new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "localDataDrive", LORVIDEX.Core.Ingest.LocalDataFolder.DriveLabel(result.Path) },
                        { "localDataFolder", result.Path }
                    }, null);
                    await App.AppendSupportDiagnosticAsync(
                        "LocalDataFolder",
                        "The local data folder is back (" + result.Path + "); OCT layer data written to the system drive meanwhile moves over now.");
                }
                catch
                {
                    // telemetry and diagnostics are best-effort
                }
            }

            if (recovered || choiceMissed)
            {
                // Outside the lock: these two pair old-home and new-home layer
                // files, and new saves now land in the recovered folder - only
                // existing pairs are ever moved.
                MoveLeftoverSidecarsAsync();
            }

            if (treatAsLocalDataFolder)
            {
                // The operator's choice is out on the drive; capture runs to
                // the machine-local folder until the drive returns. "full" names
                // the out-of-space case apart from an unreachable drive, which
                // keeps the "unreachable" wording the clinics already know.
                await LogLocalDataFallbackAsync(null, saved.Path, "full");
            }
            else if (hasGrant && saved is null)
            {
                // A genuinely stale grant (or an unreadable one) still means
                // machine-local data; the choice is gone, so say so. Unset means
                // a fresh install that has not chosen a drive, which is not an
                // unreachability event at all.
                await LogLocalDataFallbackAsync(null, App.aLocalDataFolder, "unreachable");
            }

            return result;
        }

        public static async System.Threading.Tasks.Task<LORVIDEX.Core.Ingest.LocalDataMeasure> ReadLocalDataMeasureAsync(Windows.Storage.StorageFolder parent = null, bool sizes = false)
        {
            var result = new LORVIDEX.Core.Ingest.LocalDataMeasure();
            var root = parent ?? Windows.Storage.ApplicationData.Current.LocalFolder;
            foreach (var name in LORVIDEX.Core.Ingest.LocalDataFolder.LaneFolderNames)
            {
                try
                {
                    var laneFolder = await root.TryGetItemAsync(name).AsTask().ConfigureAwait(false) as Windows.Storage.StorageFolder;
                    if (laneFolder is null)
                    {
                        continue;
                    }

                    var options = new Windows.Storage.Search.QueryOptions(
                        Windows.Storage.Search.CommonFileQuery.DefaultQuery,
                        new[] { ".json", ".bin" })
                    {
                        FolderDepth = Windows.Storage.Search.FolderDepth.Shallow,
                        IndexerOption = Windows.Storage.Search.IndexerOption.DoNotUseIndexer
                    };
                    if (sizes)
                    {
                        options.SetPropertyPrefetch(Windows.Storage.FileProperties.PropertyPrefetchOptions.BasicProperties, new string[0]);
                    }

                    var query = laneFolder.CreateFileQueryWithOptions(options);
                    var files = await query.GetFilesAsync().AsTask().ConfigureAwait(false);
                    foreach (var file in files)
                    {
                        if (!LORVIDEX.Core.Ingest.LocalDataFolder.IsSidecarFile(file.Name))
                        {
                            continue;
                        }
                        result.Files++;
                        if (sizes)
                        {
                            try
                            {
                                var properties = await file.GetBasicPropertiesAsync().AsTask().ConfigureAwait(false);
                                result.Bytes += (long)properties.Size;
                            }
                            catch
                            {
                                // a sibling that vanished mid-listing carries no size
                            }
                        }
                    }
                }
                catch
                {
                    // one unreadable lane folder must not sink the rest of the measure
                }
            }

            return result;
        }

        // An ingest that grabbed a file between its last move and this pass is
        // waited out, not stomped mid-write: an aborted CopyAsync strands a
        // partial target that the next reconciliation would then keep.
        // One sweep at a time: the launch move and a dashboard realize's
        // background move both call this, and the write gate serialises at
        // whole-file granularity, so overlapping sweeps hand each other's paired
        // files out as self-inflicted partials (spurious integrity mismatches).
        // A sweep that finds another one running waits for it, giving up after
        // about ten minutes.
        public static async System.Threading.Tasks.Task<LORVIDEX.Core.Ingest.LocalDataMoveResult> MoveExistingSidecarsToLocalDataFolderAsync(Windows.Storage.StorageFolder root, System.Action<LORVIDEX.Core.Ingest.LocalDataMoveResult> progress = null)
        {
            var waits = 0;
            while (System.Threading.Interlocked.CompareExchange(ref sLocalDataLeftoverMoveRunning, 1, 0) != 0)
            {
                if (waits >= 1200)
                {
                    return new LORVIDEX.Core.Ingest.LocalDataMoveResult { Failed = -1 };
                }

                await System.Threading.Tasks.Task.Delay(500).ConfigureAwait(false);
                waits++;
            }

            try
            {
                await sSidecarFilesGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    return await MoveExistingSidecarsAsync(root, progress).ConfigureAwait(false);
                }
                finally
                {
                    sSidecarFilesGate.Release();
                }
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref sLocalDataLeftoverMoveRunning, 0);
            }
        }
    }
}
