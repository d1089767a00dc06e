/*
 * Keeps the photo side of the EyeSuite connector's state: cached held-in-scope sets, per-photo
 * notes with retry times, failure counts, folder state, and photos handed over for saving.
 * ImageHold, ImageHoldAfterFailure and ClearImageNote write mImageNotes; IsImageBackingOff,
 * ImageHistoryPending and ImageNoteSentence read it. Changes that users can see call
 * TouchSnapshot. The two public static hooks are reached from outside the connector: they look up
 * the created singleton, queue an outcome for a photo that was handed over or that failed earlier,
 * and swallow every exception. Folder access runs from ThisPcImagesRootAsync through
 * ImagesFolderAsync, and store-size counting runs from WantPhotoSizeCount through
 * OpenPhotoCountRootsAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>The held-because-it-could-not-be-placed set for this EyeSuite
        /// database, read from the (shared) ledger only when the ledger itself
        /// or the database has changed since the last read — the local store's
        /// writes are what keep it current in between.</summary>
        private HashSet<uint> HeldInScopeFor(string databaseId)
        {
            // A cache hit needs all three to hold: a cached set, the same database id compared
            // ordinally, and the very same ledger object by reference. A new ledger instance
            // forces a reread even when its contents are equal.
            if (mImagesHeldInScope != null
                && string.Equals(mImagesHeldInScopeDatabase, databaseId, StringComparison.Ordinal)
                && ReferenceEquals(mImagesHeldInScopeLedger, mLedger))
            {
                return mImagesHeldInScope;
            }
            // On a miss the set is rebuilt and the database and ledger it came from are recorded,
            // so the next call with the same pair gets it back without reading.
            mImagesHeldInScope = EyeSuiteImageHeldInScope.Read(mLedger, databaseId);
            mImagesHeldInScopeDatabase = databaseId;
            mImagesHeldInScopeLedger = mLedger;
            return mImagesHeldInScope;
        }

        /// <summary>Whether the image half may add its own polls. Without the
        /// table or a fresh list there are no images of its own to send, and a
        /// catch-up check by themselves would only look busier; images whose
        /// rows already came across are still sent on a chart pass.</summary>
        private bool ImagesAllowCatchUp(EyeSuiteImagePlan imagePlan)
        {
            // The decision rests entirely on the planner, fed the setting, whether the image table
            // was found, whether the image list is fresh, and the plan.
            return EyeSuiteImagePlanner.AllowsCatchUp(
                AlsoSendImages,
                mImageTablePresent,
                mImageListFresh,
                imagePlan);
        }

        /// <summary>Asks the store-size service to count the photo folders the
        /// image rows live in, or forgets that count when there is nothing to
        /// count.</summary>
        private void WantPhotoSizeCount(
            EyeSuiteImageRoots roots,
            StorageFolder chosen)
        {
            // The field is read once, so the identity check and the path extraction below both
            // work on one list.
            IReadOnlyList<EyeSuiteImageRecord>? rows = mImageRows;
            if (rows == null)
            {
                return;
            }
            // Main paths are worked out again only when the row list is a different instance or
            // none were kept. Passing the same list again reuses the cached paths.
            if (!ReferenceEquals(rows, mSizeCountRows) || mSizeCountMainPaths == null)
            {
                mSizeCountMainPaths = EyeSuiteImageCountRoots.MainPathsOf(rows);
                mSizeCountRows = rows;
            }
            IReadOnlyList<IReadOnlyList<string>> plan = EyeSuiteImageCountRoots.Plan(mSizeCountMainPaths, roots);
            // With nothing to count, the earlier photo count is dropped rather than left showing a
            // stale figure.
            if (plan == null || plan.Count == 0)
            {
                StoreSizeService.Forget("EyeSuite", "photo");
                return;
            }
            // The lambda captures plan and chosen, so the folders are opened only when the
            // store-size service invokes it, not here.
            StoreSizeService.Want(
                "EyeSuite",
                "photo",
                EyeSuiteImageCountRoots.PathsOf(plan),
                EyeSuiteImageCountRoots.Pattern,
                true,
                () => OpenPhotoCountRootsAsync(plan, chosen),
                false);
        }

        /// <summary>The count follows the same access as the copy: with no
        /// save path chosen it counts the capture folder the network sharing
        /// actually reads (the per-group folders under Pictures\WIDC); with
        /// one chosen it counts under the folder that was chosen — which is
        /// what the badge names.</summary>
        private static async Task<IReadOnlyList<StorageFolder>> OpenPhotoCountRootsAsync(
            IReadOnlyList<IReadOnlyList<string>> plan,
            StorageFolder chosen)
        {
            // With no chosen folder, the first path of each plan entry is opened directly. Entries
            // with no paths are skipped.
            if (chosen == null)
            {
                List<StorageFolder> opened = new List<StorageFolder>();
                foreach (IReadOnlyList<string> root in plan)
                {
                    if (root.Count == 0)
                    {
                        continue;
                    }
                    try
                    {
                        // Only root[0] is opened here. A failure drops that entry, and the other
                        // entries still count.
                        opened.Add(await OpenFolderForCountAsync(root[0]));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception)
                    {
                        // The top of a group's capture folder is gone or is
                        // not readable. Nothing reads it: the checks already
                        // fall back to the group folders beneath it.
                    }
                }
                return opened;
            }
            // With a chosen folder, the plan is resolved beneath it instead, so the count goes
            // through the same access as the chosen folder.
            return await ResolveUncrossedPlanAsync(chosen, plan);
        }

        /// <summary>This PC's Pictures\WIDC root, or null when it cannot be
        /// read.</summary>
        private async Task<string> ThisPcImagesRootAsync(CancellationToken ct)
        {
            try
            {
                // The search runs on the thread pool, and the token is checked before it starts.
                // Cancellation passes straight through the catch, while any other failure is
                // logged and turned into null.
                return await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    return GetImageBoxBySearchAsync(ct);
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The log call is not awaited, and only the exception type name is recorded.
                _ = RecordThrottledStageAsync("eyesuite-image-this-pc-root-failed", "Could not read this PC's Pictures folder: exceptionType=" + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>EyeSuite's images folder on this PC, or null when it cannot
        /// be opened.</summary>
        private async Task<StorageFolder> ImagesFolderAsync(CancellationToken ct)
        {
            try
            {
                // Any failure to open the path, including one caused by the root lookup above,
                // lands in the catch below, which returns null.
                return await StorageFolder.GetFolderFromPathAsync(await ThisPcImagesRootAsync(ct));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _ = RecordThrottledStageAsync("eyesuite-image-folder-unreachable", "Could not open the EyeSuite images folder: exceptionType=" + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>Whether the pass still has history photos that are not
        /// backing off.</summary>
        private bool ImageHistoryPending(EyeSuitePassContext pass)
        {
            ImagePassState images = pass.Images;
            // Without image state, or once the image part of the pass has ended, nothing counts as
            // pending.
            if (images == null || images.Ended)
            {
                return false;
            }
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // An item is pending when its key has no note, or when its note's retry time has
            // already come. One such item is enough.
            return images.Plan.History.Any(item => !IsImageBackingOff(item.Key, nowUtcTicks));
        }

        /// <summary>After a history pass that got nothing done, waits a moment
        /// and wakes the poll loop again, up to a limited number of restarts.</summary>
        private async Task NoteImageHistoryPassAsync(bool tried, bool pending, Stopwatch passClock)
        {
            // The cap is checked first, and nothing here resets the counter, so once it is reached
            // no further restarts happen through this method.
            if (mImageHistoryRestarts >= ImageHistoryRestartCap)
            {
                return;
            }
            // The guard asks for a nudge when a root guard exists and the pass ended before the
            // probe timeout ran out.
            bool guardWantsTheNudge = mImageRootGuard != null && passClock.Elapsed < EyeSuiteBrowserSweepGuard.RootProbeTimeout;
            // Example: tried=false and pending=false gives a restart; tried=true with no guard
            // returns; tried=true with a guard and a short pass still restarts.
            if ((tried || pending) && !guardWantsTheNudge)
            {
                return;
            }
            // The count goes up before the delay, so a cancelled wait still uses up one restart.
            mImageHistoryRestarts++;
            try
            {
                await Task.Delay(ImageHistoryRestartDelay);
            }
            catch (OperationCanceledException) { return; }
            // If the expected version no longer holds after the wait, the loop is not woken.
            if (!EnsureExpectedVersion())
            {
                return;
            }
            mNudge.Set();
        }

        /// <summary>The photo's keys as they are written to the log.</summary>
        private static string ImageLogText(string key, EyeSuiteImageRecord image)
        {
            // Invariant culture keeps the numeric keys free of local digit grouping, so log lines
            // read the same on every PC.
            return "photo pk=" + image.ImageKey.ToString(CultureInfo.InvariantCulture)
                + " exam=" + image.ExamKey.ToString(CultureInfo.InvariantCulture)
                + " eye=" + EyeSuiteImageKeys.EyeToken(image.Eye)
                + " ext=" + EyeSuiteImagePlanner.ExtensionOf(image)
                + " key=" + key;
        }

        /// <summary>The patient keys of every EyeSuite patient row that names the
        /// same person as the photo's chart.</summary>
        private IReadOnlyCollection<uint> PersonPatientKeys(EyeSuiteImageRecord image)
        {
            // A set, so two patient rows with the same key yield it once. A null image gives an
            // empty set.
            HashSet<uint> keys = new HashSet<uint>();
            if (image == null)
            {
                return keys;
            }
            string personKey = image.OrderKey;
            // Missing patient rows are treated as an empty list, so the result is empty rather
            // than an error.
            IReadOnlyList<EyeSuitePatientRow> rows = mPatientRows ?? Array.Empty<EyeSuitePatientRow>();
            foreach (EyeSuitePatientRow row in rows)
            {
                // A row matches when the person key built from its last name, first name and birth
                // date equals the photo's OrderKey exactly, by ordinal comparison.
                if (row != null
                    && string.Equals(
                        EyeSuiteImageCloudMatch.PersonKeyOf(row.LastName, row.FirstName, row.BirthDate),
                        personKey,
                        StringComparison.Ordinal))
                {
                    keys.Add(row.PatientKey);
                }
            }
            return keys;
        }

        /// <summary>Starts backing off from every root the guard found timed out
        /// that is not backing off already.</summary>
        private void NoteTimedOutRoots(EyeSuiteRootGuardProbe guard)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            foreach (string root in guard.TimedOutRoots)
            {
                // NoteTimedOut is called only for roots not currently backing off, so a root
                // already waiting is not noted again.
                if (!mImageRootBackoff.IsBackingOff(root, nowUtcTicks))
                {
                    mImageRootBackoff.NoteTimedOut(root, nowUtcTicks);
                }
            }
        }

        /// <summary>
        /// Sets the folder state, the root taken from the image's MainPath (or null), and the check
        /// lane, all under the state lock. The snapshot is touched only when the state value itself
        /// changed; a new root alone does not touch it.
        /// </summary>
        private void SetImageFolderState(EyeSuiteImageFolderState state, EyeSuiteImageRecord image)
        {
            bool changed;
            lock (mStateLock)
            {
                changed = mImageFolderState != state;
                mImageFolderState = state;
                mImageFolderRoot = image == null ? null : image.MainPath;
                mImageFolderCheck = EyeSuiteImageFolderCheck.ByLane(state, DateTime.Now);
            }
            if (changed)
            {
                TouchSnapshot();
            }
        }

        /// <summary>Remembers a photo handed over for saving under its display
        /// name, and forgets hand-overs that are older than the watch period.</summary>
        private void WatchPhotoHandoff(string displayName, string key, string databaseId)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Entries older than the watch period are collected with ToList before removal, so the
            // dictionary is not changed while it is being enumerated.
            foreach (KeyValuePair<string, PhotoHandoff> stale in mPhotoHandoffs
                .Where(pair => nowUtcTicks - pair.Value.AtUtcTicks > PhotoHandoffWatchFor.Ticks)
                .ToList())
            {
                mPhotoHandoffs.TryRemove(stale.Key, out _);
            }
            // Blank names are not recorded. A later hand-over with the same name replaces the
            // earlier one.
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                mPhotoHandoffs[displayName] = new PhotoHandoff
                {
                    DisplayName = displayName,
                    Key = key,
                    DatabaseId = databaseId,
                    AtUtcTicks = nowUtcTicks,
                };
            }
        }

        /// <summary>The display name without a trailing " (n)" that was added to
        /// keep two names apart.</summary>
        private static string WithoutCollisionSuffix(string displayName)
        {
            // Example: "Smith (2)" gives open=5 and a substring from index 7 of length 9-5-3=1,
            // which is "2"; that parses, so "Smith" is returned. "Smith (x)" and "Smith ()" fail
            // to parse and are kept as they are.
            string name = (displayName ?? string.Empty).Trim();
            if (name.EndsWith(")", StringComparison.Ordinal))
            {
                int open = name.LastIndexOf(" (", StringComparison.Ordinal);
                // The check open > 0 requires text before the suffix. NumberStyles.None refuses
                // signs and spaces inside the parentheses.
                if (open > 0
                    && int.TryParse(
                        name.Substring(open + 2, name.Length - open - 3),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out _))
                {
                    return name.Substring(0, open);
                }
            }
            return name;
        }

        /// <summary>
        /// Does nothing if the singleton was never created or the name is blank. The stored
        /// hand-over is looked up by the name with its " (n)" suffix removed, and removing it means
        /// each hand-over yields at most one outcome. Every exception is swallowed, so a failure
        /// here never reaches the caller.
        /// </summary>
        public static void NoteHandoffSaveResult(
            string workingDisplayName,
            Guid imageId,
            bool saved,
            string statusMessage,
            string detail,
            bool eyeMissing,
            bool savedToUnassigned)
        {
            try
            {
                if (!sInstance.IsValueCreated || string.IsNullOrWhiteSpace(workingDisplayName))
                {
                    return;
                }
                EyeSuiteConnectorService service = sInstance.Value;
                if (!service.mPhotoHandoffs.TryRemove(WithoutCollisionSuffix(workingDisplayName), out PhotoHandoff handoff))
                {
                    return;
                }
                service.mPhotoSaveOutcomes.Enqueue(new PhotoSaveOutcome
                {
                    Handoff = handoff,
                    ImageId = imageId,
                    Saved = saved,
                    SavedToUnassigned = savedToUnassigned,
                    EyeMissing = eyeMissing,
                    StatusMessage = statusMessage,
                    Detail = detail,
                });
                service.TouchSnapshot();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reports only for non-empty image ids that the connector already lists as failed. Others
        /// are ignored, and every exception is swallowed.
        /// </summary>
        public static void NoteUnsavedRetryResult(Guid imageId, bool saved, bool refusedForGood, int httpStatus)
        {
            try
            {
                if (imageId == Guid.Empty || !sInstance.IsValueCreated)
                {
                    return;
                }
                EyeSuiteConnectorService service = sInstance.Value;
                if (!service.mFailedImageIds.ContainsKey(imageId))
                {
                    return;
                }
                service.mUnsavedRetryReports.Enqueue(new UnsavedRetryReport
                {
                    ImageId = imageId,
                    Saved = saved,
                    RefusedForGood = refusedForGood,
                    HttpStatus = httpStatus,
                });
                service.TouchSnapshot();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// With no note, the photo is not backing off. At exactly the retry time, it counts as
        /// ready again.
        /// </summary>
        private bool IsImageBackingOff(string key, long nowUtcTicks)
        {
            if (mImageNotes.TryGetValue(key, out EyeSuiteImageNote note))
            {
                return nowUtcTicks < note.RetryAtUtc.Ticks;
            }
            return false;
        }

        private bool IsImageSaveFailed(string key)
        {
            // True only when a ledger exists, the key is a well-formed image key, and the ledger
            // holds a save failure for it.
            return mLedger != null
                && EyeSuiteImageKeys.IsImageKey(key)
                && EyeSuiteImageSaveFailures.Get(mLedger, key) != null;
        }

        private void ImageHold(
            string key,
            EyeSuiteImageNoteKind kind,
            long untilUtcTicks,
            EyeSuiteImageFileProblem problem,
            EyeSuiteChartHold chartHold)
        {
            // The change test runs before the overwrite and ignores the retry time, so moving only
            // the time replaces the note without touching the snapshot. Chart holds are compared
            // by null-ness first and then by SameAs.
            bool changed = !mImageNotes.TryGetValue(key, out EyeSuiteImageNote previous)
                || previous.Kind != kind
                || previous.FileProblem != problem
                || (previous.ChartHold == null) != (chartHold == null)
                || (chartHold != null && !chartHold.SameAs(previous.ChartHold));
            mImageNotes[key] = new EyeSuiteImageNote(kind, untilUtcTicks, problem, chartHold);
            if (changed)
            {
                TouchSnapshot();
            }
        }

        private void ImageHoldAfterFailure(string key, EyeSuiteImageNoteKind kind, EyeSuiteImageFileProblem problem)
        {
            // A key with no count starts at 0. Example: the first and second failures wait
            // FailedUnitRetry, and the third and later wait RepeatedFailureRetry.
            mImageFailuresInARow.TryGetValue(key, out int failures);
            failures++;
            mImageFailuresInARow[key] = failures;
            TimeSpan wait = failures >= 3 ? RepeatedFailureRetry : FailedUnitRetry;
            ImageHold(key, kind, DateTimeOffset.UtcNow.UtcDateTime.Ticks + wait.Ticks, problem, null);
        }

        /// <summary>
        /// Failure counts and file holds and misses are cleared in every case. The snapshot is
        /// touched only if a note was actually removed.
        /// </summary>
        private void ClearImageNote(string key)
        {
            mImageFailuresInARow.Remove(key);
            mImageFileHolds.Remove(key);
            mImageFileMisses.Remove(key);
            if (mImageNotes.Remove(key))
            {
                TouchSnapshot();
            }
        }

        private static EyeSuiteImageRecord ImageOf(
            IReadOnlyList<EyeSuiteImageRecord> rows,
            string databaseId,
            string key)
        {
            // Null rows, a null database id, or a key that does not parse give null.
            if (rows == null || databaseId == null || !EyeSuiteImageKeys.TryParse(key, out EyeSuiteImageKeyParts parts))
            {
                return null;
            }
            foreach (EyeSuiteImageRecord image in rows)
            {
                // The cheap ImageKey comparison filters rows before the full key is rebuilt and
                // compared case-insensitively. The first match wins.
                if (image != null
                    && image.ImageKey == parts.ImageKey
                    && string.Equals(EyeSuiteImageKeys.Key(databaseId, image), key, StringComparison.OrdinalIgnoreCase))
                {
                    return image;
                }
            }
            return null;
        }

        /// <summary>Why a photo the person asked to send may not be sent, or null
        /// when it may.</summary>
        private string RequestImageSendRefusal(
            string key,
            EyeSuiteSendMode mode,
            EyeSuiteBrowseSnapshot snapshot,
            out string logText)
        {
            // logText stays null for the first two refusals and is filled once the photo is found,
            // so later refusals can be logged with its keys.
            logText = null;
            if (!AlsoSendImages || snapshot == null || !snapshot.ImagesOn)
            {
                return "Not sent: 'Also send slit-lamp photos' is off.";
            }
            EyeSuiteImageRecord image = ImageOf(snapshot.ImageRows, snapshot.DatabaseId, key);
            if (image == null)
            {
                return "This photo is no longer in EyeSuite's list. Press Refresh list.";
            }
            logText = ImageLogText(key, image);
            // Gender is optional: it is null when the snapshot has no gender map or no entry for
            // the patient.
            int? gender = snapshot.ImageGenders != null && snapshot.ImageGenders.TryGetValue(image.PatientKey, out int known)
                ? known
                : null;
            EyeSuiteImageIdentity identity = EyeSuiteImageIdentity.Resolve(image, gender, DateTime.Now, null);
            if (!identity.IsResolved)
            {
                return "Not sent: " + EyeSuiteImageIdentity.HoldWords(identity.HoldReason) + ".";
            }
            if (snapshot.ReservedKeys.Contains(key))
            {
                return "An earlier copy is still waiting to be saved. Press the button again once the line says Sent.";
            }
            // A photo counts as sent when the ledger holds its key and that key is not listed
            // among the save failures.
            bool alreadySent = snapshot.Ledger.ContainsKey(key)
                && !EyeSuiteImageSaveFailures.Read(snapshot.Ledger).ContainsKey(key);
            // Only Now mode refuses a photo that was already sent; other modes let it through.
            if (mode == EyeSuiteSendMode.Now && alreadySent)
            {
                return "This was already sent. Press Refresh list.";
            }
            return null;
        }

        /// <summary>The sentence shown for a photo's current note, or null when
        /// it has none.</summary>
        private string ImageNoteSentence(string key)
        {
            // No note means no sentence. The default branch covers every kind not named below.
            if (!mImageNotes.TryGetValue(key, out EyeSuiteImageNote note))
            {
                return null;
            }
            switch (note.Kind)
            {
                case EyeSuiteImageNoteKind.ChartUncertain:
                    return "Not sent: held back, "
                        + (note.ChartHold == null ? "the chart in DradeZa is not certain" : note.ChartHold.Words)
                        + ". Merge or correct the charts in Unified, or press Send again to send it anyway (you are asked to confirm).";
                case EyeSuiteImageNoteKind.File:
                    // FolderUnreachable and TimedOut share the folder sentence. Other file
                    // problems use their own words, with a fallback when there are none.
                    if (note.FileProblem != EyeSuiteImageFileProblem.FolderUnreachable
                        && note.FileProblem != EyeSuiteImageFileProblem.TimedOut)
                    {
                        return "Not sent: " + (EyeSuiteImageFile.ProblemWords(note.FileProblem) ?? "the file could not be used") + ".";
                    }
                    return "Not sent: EyeSuite's photos folder can't be reached from this PC. Choose it on the EyeSuite card (Photos folder).";
                case EyeSuiteImageNoteKind.CloudSlow:
                    return "Not sent: DradeZa could not check whether it already has this photo. Press the button again in a minute.";
                case EyeSuiteImageNoteKind.RowCheckFailed:
                    return "Not sent: EyeSuite's database did not answer when the photo was checked a last time. Press the button again in a minute.";
                default:
                    return "Not sent: the hand-over failed (DradeZa's save area, sign-in or disk not ready). Press the button again in a minute.";
            }
        }
    }
}
