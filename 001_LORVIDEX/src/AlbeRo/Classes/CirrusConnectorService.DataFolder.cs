/*
 * Resolves the CIRRUS data folder and caches it, guarded by mStateLock. A cached folder younger
 * than RootRefreshInterval is returned directly, and a failed attempt blocks new lookups until a
 * backoff deadline passes. Otherwise the granted archive folder is fetched through CirrusGuard,
 * its layout is resolved, and the result is published into shared state. Each failure path first
 * checks IsRunActive(generation), so a run that is no longer active returns null without touching
 * failure state.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class CirrusConnectorService
    {
        /// <summary>
        /// Returns the resolved CIRRUS data folder. A recently resolved folder is
        /// reused; otherwise the granted archive folder is looked up and its layout
        /// resolved. Returns null when no folder is available yet.
        /// </summary>
        private async Task<StorageFolder> ResolveDataFilesAsync(CancellationToken ct, int generation)
        {
            // One timestamp is used for the cache-age check, the backoff deadline and the stored
            // resolve time, so all three agree.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

            lock (mStateLock)
            {
                StorageFolder cached = mDataFiles;
                // A zero resolve time means nothing has been stored yet. If the folder was
                // resolved 2 minutes ago and the interval is 5 minutes, the cached folder is
                // returned.
                if (cached != null && mRootResolvedUtcTicks != 0L
                    && nowTicks - mRootResolvedUtcTicks < RootRefreshInterval.Ticks)
                {
                    return cached;
                }

                // BackOffRoot set this deadline after an earlier failure. Until it passes, callers
                // get null and no grant lookup is made.
                if (nowTicks < mNextRootAttemptUtcTicks)
                {
                    return null;
                }
            }

            App.WorkSection = "cirrus:root";

            StorageFolder granted;
            try
            {
                granted = await CirrusGuard.RunAsync<StorageFolder>(
                    t => ConfigService.GetCirrusArchiveFolder(),
                    LookupTimeout,
                    "folder grant",
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (!IsRunActive(generation))
                {
                    return null;
                }

                BackOffRoot(nowTicks);
                CirrusIoFailureKind kind = CirrusIoFailure.Classify(ex);
                LogUnreachable("grant", kind, ex, null);
                SetFailure(StateFor(kind), StageFor(kind), "phase=grant " + CirrusIoFailure.Describe(ex), CirrusArchiveLayout.SentenceFor(kind));
                return null;
            }

            // A missing grant is not backed off. It stops the core in the not-configured state,
            // because retrying cannot help until the user picks a folder.
            if (granted == null)
            {
                if (!IsRunActive(generation))
                {
                    return null;
                }

                SetFailure(StateNotConfigured, "cirrus-not-configured", "reason=no-grant", "Choose the CIRRUS archive folder first: press 'Choose CIRRUS folder' on the CIRRUS tab.");
                StopCore(StateNotConfigured);
                return null;
            }

            CirrusArchiveLayout.Resolution layout = await CirrusArchiveLayout.ResolveAsync(granted, ct).ConfigureAwait(false);
            if (!layout.Ok)
            {
                if (!IsRunActive(generation))
                {
                    return null;
                }

                BackOffRoot(nowTicks);
                // A failure kind of None means the folder was reachable but its layout was not
                // recognised. That case is reported as the wrong folder and is not logged as
                // unreachable.
                bool wrongFolder = layout.Failure == CirrusIoFailureKind.None;
                string state = wrongFolder ? StateWrongFolder : StateFor(layout.Failure);
                if (!wrongFolder)
                {
                    LogUnreachable("layout", layout.Failure, null, layout.Detail);
                }

                SetFailure(
                    state,
                    wrongFolder ? "cirrus-wrong-folder" : StageFor(layout.Failure),
                    "phase=layout " + layout.Detail + " grantedPath=" + SafeText(granted.Path, 300),
                    layout.ProblemSentence);
                return null;
            }

            // The file layer is pointed at the new root before the folder is published under the
            // lock.
            mFs.SetRoot(layout.DataFiles);
            string rootPath = layout.DataFiles.Path ?? string.Empty;
            bool rootChanged;
            lock (mStateLock)
            {
                mDataFiles = layout.DataFiles;
                mArchiveShape = layout.Shape ?? string.Empty;
                mRootResolvedUtcTicks = nowTicks;
                mNextRootAttemptUtcTicks = 0L;
                // Paths are compared case-insensitively, so a root that differs only in letter
                // case does not count as a change.
                rootChanged = !string.Equals(mLastAppliedRootPath, rootPath, StringComparison.OrdinalIgnoreCase);
                mLastAppliedRootPath = rootPath;
            }

            if (rootChanged)
            {
                // A changed root clears mCloud. If an engine already exists, mRootSwitchPending is
                // flagged.
                mCloud.Clear();
                if (Volatile.Read(ref mEngine) != null)
                {
                    mRootSwitchPending = true;
                }

                await RecordStageAsync(
                    "cirrus-root-applied",
                    "shape=" + layout.Shape
                    + " buckets=" + layout.Buckets.ToString(CultureInfo.InvariantCulture)
                    + " resolveMs=" + layout.ElapsedMs.ToString(CultureInfo.InvariantCulture)
                    + " path=" + SafeText(rootPath, 300)).ConfigureAwait(false);
            }

            return layout.DataFiles;
        }

        /// <summary>After a failed resolve the root is not asked again before the next refresh is due.</summary>
        private void BackOffRoot(long nowTicks)
        {
            lock (mStateLock)
            {
                // The deadline counts from when the attempt started, not when it failed, so time
                // spent in the lookup counts toward the interval.
                mNextRootAttemptUtcTicks = nowTicks + RootRefreshInterval.Ticks;
            }
        }
    }
}
