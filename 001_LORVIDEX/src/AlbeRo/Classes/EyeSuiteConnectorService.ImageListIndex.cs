/*
 * Keeps two cached views for the connector service: EyeSuite's photo list, read over the MySQL
 * wire client, and an index of the own-printouts folder with its optional manifest. Both readers
 * skip work until a next-attempt tick has passed, reuse the cache while it is young, and on
 * failure log a throttled stage and push the next attempt out. A successful photo-list read calls
 * TouchSnapshot and writes the table-shown flag under mStateLock. Releasing a handoff reservation
 * touches the snapshot and rewrites the journal only when the name was actually reserved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes;

public sealed partial class EyeSuiteConnectorService
{
    #region Patient Handoff

    async Task ReleaseHandoffReservationAsync(string displayName)
    {
        // Remove returns false for an unknown name, so a second release neither touches the
        // snapshot nor rewrites the journal.
        if (mHandoffReservations.Remove(displayName))
        {
            TouchSnapshot();

            await PersistHandoffJournalAsync().ConfigureAwait(false);
        }
    }

    #endregion

    #region Memory

    // ----- the image database -----

    async Task<bool> FetchEyeSuiteImageListAsync(MySqlWireClient client, EyeSuiteConnectionSettings settings, CancellationToken ct)
    {
        // With image sending off, the cached list is dropped and the method reports false.
        if (!AlsoSendImages)
        {
            ResetImageList();
            return false;
        }

        var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

        // During a retry back-off no query is made; the result only says whether the table's
        // presence is known at all.
        if (now < mNextImageAttemptUtcTicks)
            return mImageTablePresent.HasValue;

        // The cache counts as stale once DatabaseMaxAge has passed since the last full read, and a
        // stale cache always falls through to a full read.
        var stale = now - mImageReadUtcTicks >= DatabaseMaxAge.Ticks;
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // With a known table, cached rows and a young cache, a cheap stamp read decides: an
            // equal stamp confirms the rows without rereading them.
            if (mImageTablePresent == true && mImageRows != null && !stale)
            {
                var currentStamp = await Task.Run(() => EyeSuiteImageStamp.Read(client, ct), ct).ConfigureAwait(false);

                if (currentStamp.Equals(mImageStamp))
                {
                    mImageListFresh = true;
                    return true;
                }
            }
            else if (mImageTablePresent == false && !stale)
            {
                // A table already known to be absent is trusted until the cache goes stale.
                mImageListFresh = true;
                return true;
            }

            // The last argument is a callback that stores the current time in mLastPollUtcTicks
            // with Interlocked.Exchange; newest-first ordering comes from the app setting.
            var read = await Task.Run(() => EyeSuiteImageList.FromDatabase(client, new EyeSuiteImageListOptions { NewestFirst = App.aProcessNewestFirst }, ct, () => Interlocked.Exchange(ref mLastPollUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks)), ct).ConfigureAwait(false);

            // No stamp is read when the table is missing, so mImageStamp becomes null.
            var stamp = read.TablePresent
                ? await Task.Run(() => EyeSuiteImageStamp.Read(client, ct), ct).ConfigureAwait(false)
                : null;

            // changed only decides whether the read is logged; the cache is replaced either way.
            // For example, the same row count with a different stamp still counts as changed.
            var changed = mImageRows == null
                || mImageTablePresent != read.TablePresent
                || read.Images.Count != mImageRows.Count
                || (stamp != null && !stamp.Equals(mImageStamp));

            mImageRows = read.Images;
            mImageTablePresent = read.TablePresent;
            mImageStamp = stamp;
            // The tick taken before the read is stored, so the max age runs from the start of the
            // read.
            mImageReadUtcTicks = now;
            mImageListFresh = true;
            mImageWatch.Observe(read.Images, DateTimeOffset.UtcNow.UtcDateTime.Ticks);

            lock (mStateLock)
                mImageTableShown = read.TablePresent;

            TouchSnapshot();

            if (changed)
                await RecordThrottledStageAsync("eyesuite-images-read", $"EyeSuite's photo list was read (metadata only). tablePresent={read.TablePresent} {(stamp == null ? "images=0" : stamp.ToString())} ms={stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)}").ConfigureAwait(false);

            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // On failure the list is marked not fresh, and new reads wait
            // DatabaseRetryAfterFailure from the start of this attempt.
            mImageListFresh = false;
            mNextImageAttemptUtcTicks = now + DatabaseRetryAfterFailure.Ticks;

            await RecordThrottledStageAsync("eyesuite-images-read-failed", $"EyeSuite's photo list could not be read; photos wait (visual fields go on). server={settings.Describe()} exceptionType={e.GetType().Name} message={SafeText(e.Message, 300)}").ConfigureAwait(false);

            // Old rows, or a table known to be absent, still count as usable data after a failed
            // refresh.
            return mImageRows != null || mImageTablePresent == false;
        }
    }

    #endregion

    #region Own printouts folder index

    const string ManifestFilename = "manifest.csv";

    /// <summary>
    /// Refreshes the cached own-printouts folder index. Unless the index is still unknown,
    /// a refresh is skipped until the next-attempt timestamp has passed.
    /// </summary>
    public async Task RefreshOwnFolderIndexAsync(CancellationToken ct)
    {
        // The grant can change while the service is resident, and a revoked
        // user's folder copy must stop attaching photos.
        if (!ConfigService.HasEyeSuitePrintoutsGrant())
        {
            // The index is cleared only when something is set, so repeated calls without the grant
            // don't call SetOwnFolderIndex again.
            if (mOwnFolderState != EyeSuiteOwnFolderState.NotSet || mOwnFolderNames != null)
                SetOwnFolderIndex(EyeSuiteOwnFolderState.NotSet, null, null, null, null);
            return;
        }

        var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;

        // A NotSet index is always refreshed; otherwise the next-index time gates the refresh.
        if (mOwnFolderState != EyeSuiteOwnFolderState.NotSet
            && now < Interlocked.Read(ref mOwnFolderNextIndexUtcTicks))
            return;

        // The next-attempt time moves forward before the listing, so a missing or unlistable
        // folder is also retried only after FolderIndexMaxAge.
        Interlocked.Exchange(ref mOwnFolderNextIndexUtcTicks, now + FolderIndexMaxAge.Ticks);

        var folder = await ResolvePrintoutsStateFolderAsync(ct).ConfigureAwait(false);

        if (folder == null)
        {
            SetOwnFolderIndex(EyeSuiteOwnFolderState.Unavailable, null, null, null, null);
            return;
        }

        IReadOnlyList<StorageFile> files;

        try
        {
            files = await GuardAsync(folder.GetFilesAsync(), FolderLookupTimeout, ct, "printouts folder listing").ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            await RecordThrottledStageAsync("eyesuite-printouts-folder-unavailable", $"EyeSuite's printouts folder could not be listed; printouts wait (looked at again in 10 minutes). exceptionType={e.GetType().Name} hresult=0x{e.HResult.ToString("X8", CultureInfo.InvariantCulture)}").ConfigureAwait(false);
            SetOwnFolderIndex(EyeSuiteOwnFolderState.Unavailable, null, null, null, null);
            return;
        }

        // Names are compared case-insensitively, as is the manifest lookup.
        var names = new HashSet<string>(files.Select(file => file.Name), StringComparer.OrdinalIgnoreCase);

        // The manifest is optional: its absence is normal, and an unreadable one is
        // logged and the folder is indexed without it.
        var manifestFile = files.FirstOrDefault(file => string.Equals(file.Name, ManifestFilename, StringComparison.OrdinalIgnoreCase));
        IReadOnlyDictionary<string, EyeSuiteOwnPrintoutManifestRow>? manifest = null;
        var manifestText = false;

        if (manifestFile != null)
        {
            try
            {
                var buffer = await GuardAsync(FileIO.ReadBufferAsync(manifestFile), FolderLookupTimeout, ct, "printouts manifest read").ConfigureAwait(false);
                // The empty-array fallback keeps a null byte result decodable as an empty string.
                CryptographicBuffer.CopyToByteArray(buffer, out var bytes);
                manifest = EyeSuiteOwnPrintouts.ParseManifest(Encoding.UTF8.GetString(bytes ?? Array.Empty<byte>()));
                manifestText = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                await RecordThrottledStageAsync("eyesuite-printouts-manifest-unreadable", $"EyeSuite's printouts folder's manifest.csv could not be read; printouts wait. exceptionType={e.GetType().Name} hresult=0x{e.HResult.ToString("X8", CultureInfo.InvariantCulture)}").ConfigureAwait(false);
            }
        }

        // An unreadable manifest leaves manifestText false and manifest null, while manifestFile
        // != null still records that the file exists.
        var state = EyeSuiteOwnPrintouts.FolderStateOf(true, manifestFile != null, manifestText, manifest);
        // The bool from SetOwnFolderIndex decides whether this indexing is logged.
        if (SetOwnFolderIndex(state, folder, names, manifest, folder.Path))
            await RecordThrottledStageAsync("eyesuite-printouts-folder-indexed", $"EyeSuite's printouts folder was listed. state={state} files={names.Count.ToString(CultureInfo.InvariantCulture)} manifestRows={manifest?.Count.ToString(CultureInfo.InvariantCulture) ?? "none"}").ConfigureAwait(false);
    }

    #endregion
}
