/*
 * Keeps the image and hand-over bookkeeping of the EyeSuite connector. It settles manual send
 * requests under mManualLock, turns a unit's stored note into the sentence shown for it, and
 * builds and checks the confirmation asked while sending is paused. People named on handed-over
 * exams are tracked under mPeopleLock, so the OptosAdvance cloud answer for a person can be
 * invalidated at hand-over or when the save lands. Image settings (also-send, chosen device,
 * saved-on-this-PC, first photo sent and its acknowledgement) live in this PC's local settings,
 * and the static setters reach the service only if its lazy instance already exists. PlanImages
 * feeds the in-memory image list, holds and watch data to EyeSuiteImagePlanner and records the
 * counts and would-send keys under mStateLock, while ResetImageList clears all of it so the next
 * pass starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Windows.Storage;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Sets a manual request's outcome under mManualLock and bumps mManualVersion once, so
        /// readers that compare versions see one change per call; DoneHidden is cleared on every
        /// outcome, failed or not.
        /// </summary>
        private void FinishManual(
            ManualRequest request, EyeSuiteManualSendState state, string text)
        {
            lock (mManualLock)
            {
                request.State = state;
                request.Text = text;
                // UtcNow.UtcDateTime has Kind Utc, so these ticks compare directly with the other
                // UTC tick fields kept on requests.
                request.UpdatedUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                request.DoneHidden = false;
                mManualVersion++;
            }
        }

        /// <summary>
        /// Only requests still Queued are failed; requests already finished keep their outcome and
        /// text. One timestamp taken inside the lock is shared by all of them, and the version
        /// rises once per request changed, so with nothing queued it stays the same.
        /// </summary>
        private void FailQueuedManualRequests(string text)
        {
            lock (mManualLock)
            {
                var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                foreach (var request in mManualRequests.Values
                    .Where(request => request.State == EyeSuiteManualSendState.Queued))
                {
                    request.State = EyeSuiteManualSendState.Failed;
                    request.Text = text;
                    request.UpdatedUtcTicks = now;
                    mManualVersion++;
                }
            }
        }

        // The manual requests not yet reached must be told why, or they sit on "On the way" with no sign
        // anyone looked at them.
        private void FailManualRest(List<ManualRequest> due, int from, string text)
        {
            // With from at or past the end of due, nothing happens; for example, five due and from
            // 2 fails items 2, 3 and 4. Each request takes the manual lock on its own through
            // FinishManual.
            foreach (var request in due.Skip(from))
            {
                FinishManual(request, EyeSuiteManualSendState.Failed, text);
            }
        }

        /// <summary>
        /// An unsupported key wins over any stored note. A key with neither gives null, meaning no
        /// sentence to show, and any note kind not listed below falls to the default hand-over
        /// wording.
        /// </summary>
        private string NoteSentence(string key)
        {
            if (mUnsupportedKeys.Contains(key))
            {
                return "Not sent: This EyeSuite printout type isn't supported yet. It goes once EyeSuite's own PDF of it is in the printouts folder.";
            }

            if (!mNotes.TryGetValue(key, out var note))
            {
                return null;
            }

            switch (note.Kind)
            {
                case EyeSuiteUnitNoteKind.ChartUncertain:
                    // Uses the hold's own Words when a ChartHold is present, otherwise a general
                    // phrase about the chart being uncertain.
                    return "Not sent: held back, " + (note.ChartHold == null ? "the chart in DradeZa is not certain" : note.ChartHold.Words)
                        + ". Merge or correct the charts in Unified, or press Send again to send it anyway (you are asked to confirm).";
                case EyeSuiteUnitNoteKind.OwnPrintoutHeld:
                    return "Not sent: " + EyeSuiteOwnPrintouts.HoldSentence(note.OwnHold) + ".";
                case EyeSuiteUnitNoteKind.DatabaseSlow:
                    return "Not sent: EyeSuite's database did not answer in time. Check the EyeSuite PC is on; press the button again in a minute.";
                case EyeSuiteUnitNoteKind.ReadFailed:
                    return "Not sent: the exam could not be read from EyeSuite's database as listed. Press Refresh list and try again.";
                case EyeSuiteUnitNoteKind.PrintFailed:
                    return "Not sent: the printout could not be made. Press the button again in a minute; if it stays, send support log.";
                case EyeSuiteUnitNoteKind.CloudSlow:
                    return "Not sent: DradeZa could not check whether it already has this printout. Press the button again in a minute.";
                default:
                    return "Not sent: the hand-over failed (DradeZa's save area, sign-in or disk not ready). If this stays, sign out and in again, or restart DradeZa.";
            }
        }

        // The question asked before sending while paused: the pause's own prompt, bound to the
        // database and scope it was asked for, so it cannot be confirmed for anywhere else.
        public EyeSuiteConfirmPrompt ConfirmPrompt
        {
            get
            {
                // PauseInfo is read once into a local, so the reason, both scopes and the database
                // all come from the same pause object.
                var pause = PauseInfo;
                if (pause == null)
                {
                    return null;
                }

                // The bound scope and the current scope are each turned into an office name
                // through the location in their scope key.
                var prompt = EyeSuiteCardText.ConfirmPrompt(pause.Reason,
                    OfficeNameOf(EyeSuiteSendLock.LocationOfScopeKey(pause.BoundScope)),
                    OfficeNameOf(EyeSuiteSendLock.LocationOfScopeKey(pause.CurrentScope)),
                    pause.Facts, CultureInfo.CurrentCulture, AlsoSendAnyProgression);
                // A null prompt passes through as null; otherwise it is bound to the pause's
                // database and current scope, the same values ConfirmSendFromThisOffice checks it
                // against.
                return prompt?.BoundTo(pause.DatabaseId, pause.CurrentScope);
            }
        }

        // Goes on only while the prompt that was shown still matches the current pause; otherwise
        // nothing is bound and the reason is returned.
        public string ConfirmSendFromThisOffice(EyeSuiteConfirmPrompt shown)
        {
            // With no pause, the shown prompt is checked against reason None and a null database
            // and scope.
            var pause = PauseInfo;
            var failure = EyeSuiteCardText.ConfirmStillMatches(shown,
                pause == null ? EyeSuitePauseReason.None : pause.Reason,
                pause == null ? null : pause.DatabaseId,
                pause == null ? null : pause.CurrentScope);
            if (failure != null)
            {
                // A stale confirmation is logged with both the shown and the current reason, and
                // its failure text goes back to the caller with nothing bound.
                RecordStageAsync("eyesuite-send-from-this-office-stale", "The confirmation no longer matched the pause; nothing was bound. shownReason=" + (shown == null ? "none" : shown.Reason.ToString()) + " nowReason=" + (pause == null ? "None" : pause.Reason.ToString()));
                return failure;
            }

            // Passes the pause already read and matched, so the binding cannot use a pause that
            // appeared after the check.
            return ConfirmSendFromThisOfficeFor(pause);
        }

        public string PauseLine
        {
            get
            {
                var pause = PauseInfo;
                // Null when not paused; otherwise the line is built from the reason and the office
                // names of the bound and current scopes.
                return pause == null ? null : EyeSuiteCardText.PauseLine(pause.Reason,
                    OfficeNameOf(EyeSuiteSendLock.LocationOfScopeKey(pause.BoundScope)),
                    OfficeNameOf(EyeSuiteSendLock.LocationOfScopeKey(pause.CurrentScope)));
            }
        }

        // The off switch, kept in this PC's local settings.
        internal static bool DripSwitchedOff
        {
            get
            {
                try
                {
                    // True only when the setting exists and EyeSuiteHistoryDrip judges its stored
                    // value as off; a missing setting, or any exception while reading settings,
                    // counts as switched on.
                    return ApplicationData.Current.LocalSettings.Values.TryGetValue(
                        "eyesuitedripoff", out var value)
                        && EyeSuiteHistoryDrip.IsSwitchedOff(value);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A null identity or an empty key records nothing; otherwise the identity's names and date
        /// of birth go to the overload below.
        /// </summary>
        private void NotePersonHandedOver(string key, EyeSuiteIdentity identity, OptosAdvanceCloudPresence? gateAnswer, object pass)
        {
            if (identity == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            NotePersonHandedOver(key, identity.LastName, identity.FirstName, identity.DateOfBirth, gateAnswer, pass);
        }

        // The person named on a handed-over exam is remembered until its save lands, so the stored
        // cloud answer for that person can be dropped then.
        private void NotePersonHandedOver(string key, string lastName, string firstName, DateTime? dateOfBirth, OptosAdvanceCloudPresence? gateAnswer, object pass)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // The person key is computed before taking the lock, so only the tracker and map
            // updates run under mPeopleLock.
            var personKey = EyeSuiteCloudRefreshTracker.PersonKeyOf(lastName, firstName, dateOfBirth);
            bool invalidate;
            lock (mPeopleLock)
            {
                // The pass object is compared by reference: calls with the same object share one
                // pass id, and each new object raises the id by one.
                if (!ReferenceEquals(pass, mCloudRefreshPass))
                {
                    mCloudRefreshPass = pass;
                    mCloudRefreshPassId++;
                }

                // The tracker decides whether this person's cloud answer must be dropped now; the
                // drop itself waits until the lock is released.
                invalidate = mCloudRefresh.OnHandedOver(key, personKey, gateAnswer, mCloudRefreshPassId);
                // Only people whose gate answer counts as looked up, and who have a person key,
                // are kept for NotePrintoutSaved to invalidate later.
                if (EyeSuiteCloudRefreshTracker.LookedUp(gateAnswer) && personKey != null)
                {
                    // At 5000 entries the whole map is cleared rather than trimmed, bounding its
                    // size; people cleared this way are not invalidated when their save lands.
                    if (mPeopleAwaitingSave.Count >= 5000)
                    {
                        mPeopleAwaitingSave.Clear();
                    }

                    // A later hand-over for the same person key replaces the stored name and birth
                    // date.
                    mPeopleAwaitingSave[personKey] = new PersonName
                    {
                        LastName = lastName,
                        FirstName = firstName,
                        DateOfBirth = dateOfBirth
                    };
                }
            }

            // Runs outside mPeopleLock, so the connector call is never made while the lock is
            // held.
            if (invalidate)
            {
                InvalidatePersonCloudSafely(lastName, firstName, dateOfBirth);
            }
        }

        private void NotePrintoutSaved(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            PersonName person = null;
            lock (mPeopleLock)
            {
                // The tracker maps the saved key back to the person it was handed over for;
                // removing the stored entry means each entry leads to at most one invalidation.
                var personKey = mCloudRefresh.OnSaveLanded(key);
                if (personKey != null && mPeopleAwaitingSave.TryGetValue(personKey, out person))
                {
                    mPeopleAwaitingSave.Remove(personKey);
                }
            }

            if (person != null)
            {
                InvalidatePersonCloudSafely(person.LastName, person.FirstName, person.DateOfBirth);
            }
        }

        /// <summary>
        /// Any exception from the connector is swallowed, so a failed invalidation cannot break the
        /// hand-over or save path that called it.
        /// </summary>
        private static void InvalidatePersonCloudSafely(string lastName, string firstName, DateTime? dateOfBirth)
        {
            try
            {
                OptosAdvanceConnectorService.Instance.InvalidatePersonCloud(lastName, firstName, dateOfBirth);
            }
            catch
            {
            }
        }

        public static bool AlsoSendImages
        {
            get
            {
                return ReadBoolSetting(AlsoSendImagesSetting);
            }
            set
            {
                WriteBoolSetting(AlsoSendImagesSetting, value);
                // sInstance is lazy; checking IsValueCreated keeps a setting change from creating
                // the service just to touch its snapshot.
                if (sInstance.IsValueCreated)
                {
                    sInstance.Value.TouchSnapshot();
                }
            }
        }

        // The image device this PC answers for. Empty until chosen.
        public static string ImageDeviceChoice
        {
            get
            {
                try
                {
                    // Only a string value counts, and it is trimmed; any other value, a missing
                    // setting or a settings exception gives the empty string.
                    return ApplicationData.Current.LocalSettings.Values.TryGetValue(
                        ImageDeviceSetting, out var value) && value is string text
                        ? text.Trim() : string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }

            set
            {
                try
                {
                    // Null is stored as the empty string. A failed write is ignored, but the
                    // snapshot is still touched below.
                    ApplicationData.Current.LocalSettings.Values[ImageDeviceSetting] = value?.Trim() ?? string.Empty;
                }
                catch
                {
                }

                if (sInstance.IsValueCreated)
                {
                    sInstance.Value.TouchSnapshot();
                }
            }
        }

        private static bool ImagesStartedFor(string databaseId)
        {
            // An empty database id is always false; the flag is stored per database under the
            // prefix followed by the id.
            return !string.IsNullOrEmpty(databaseId) && ReadBoolSetting(ImagesStartedSettingPrefix + databaseId);
        }

        /// <summary>
        /// Reads the first-sent key and its seen flag for one database; a non-string value or a
        /// read failure gives a null key, and an empty id gives a null key with seen false.
        /// </summary>
        private static EyeSuiteImageFirstSent FirstSentFor(string databaseId)
        {
            if (string.IsNullOrEmpty(databaseId))
            {
                return new EyeSuiteImageFirstSent(null, false);
            }

            string key = null;
            try
            {
                if (ApplicationData.Current.LocalSettings.Values.TryGetValue(ImagesFirstSentSettingPrefix + databaseId, out var value))
                {
                    key = value as string;
                }
            }
            catch
            {
                key = null;
            }

            return new EyeSuiteImageFirstSent(key, ReadBoolSetting(ImagesFirstSentSeenSettingPrefix + databaseId));
        }

        // Remembers the first photo of a database handed over from this PC, so the card can show it
        // until a person acknowledges it.
        private void NoteFirstPhotoSent(string databaseId, string key)
        {
            if (string.IsNullOrEmpty(databaseId) || string.IsNullOrEmpty(key))
            {
                return;
            }

            // AfterHandOver decides from the stored state, the new key and whether images were
            // already started for this database; getting back the same object, or null, means
            // there is nothing to store.
            var current = FirstSentFor(databaseId);
            var next = EyeSuiteImageFirstSent.AfterHandOver(current, key, ImagesStartedFor(databaseId));
            if (ReferenceEquals(next, current) || ReferenceEquals(next, null))
            {
                return;
            }

            try
            {
                // If the key cannot be written, the seen flag, snapshot and log are all skipped.
                ApplicationData.Current.LocalSettings.Values[ImagesFirstSentSettingPrefix + databaseId] = next.Key;
            }
            catch
            {
                return;
            }

            // The seen flag is only ever set to true here, never cleared.
            if (next.Seen)
            {
                WriteBoolSetting(ImagesFirstSentSeenSettingPrefix + databaseId, true);
            }

            TouchSnapshot();
            // Only the first eight characters of the database id are logged; an id shorter than
            // eight is logged whole.
            RecordStageAsync("eyesuite-images-first-sent", "The first photo of this EyeSuite database was handed over from this PC; the card shows it until Got it. databaseId="
                + databaseId.Substring(0, Math.Min(8, databaseId.Length)) + " key=" + key + " alreadyChecked=" + next.Seen);
        }

        public EyeSuiteFirstPhotoNote FirstPhotoNote
        {
            get
            {
                // The database id and image rows are read without a lock, through Volatile.Read,
                // so each is read once and used consistently below.
                var databaseId = Volatile.Read(ref mDatabaseId);
                var firstSent = FirstSentFor(databaseId);
                if (!firstSent.Shows)
                {
                    return null;
                }

                var rows = Volatile.Read(ref mImageRows);
                // The first-sent key must parse into parts, because its image key part is used
                // when no row matches the full key.
                if (rows == null || !EyeSuiteImageKeys.TryParse(firstSent.Key, out var parts))
                {
                    return null;
                }

                // Tries the exact lookup for the full key first, then falls back to the first
                // non-null row sharing the parsed image key.
                var image = ImageOf(rows, databaseId, firstSent.Key)
                    ?? rows.FirstOrDefault(row => row != null && row.ImageKey == parts.ImageKey);
                return image == null ? null : new EyeSuiteFirstPhotoNote(databaseId, firstSent.Key, image);
            }
        }

        public void AcknowledgeFirstPhoto()
        {
            // Does nothing without a current database; otherwise the seen flag is written for that
            // database only.
            var databaseId = Volatile.Read(ref mDatabaseId);
            if (string.IsNullOrEmpty(databaseId))
            {
                return;
            }

            WriteBoolSetting(ImagesFirstSentSeenSettingPrefix + databaseId, true);
            TouchSnapshot();
            RecordStageAsync("eyesuite-images-first-sent-seen", "A person pressed Got it on the first photo sent. databaseId="
                + databaseId.Substring(0, Math.Min(8, databaseId.Length)));
        }

        public static bool ImagesSavedOnThisPc
        {
            get
            {
                return ReadBoolSetting(ImagesSavedOnThisPcSetting);
            }
            set
            {
                // After writing the setting, NoteImagesFolderChanged is called on an existing
                // instance, not TouchSnapshot alone, so the folder look times are reset too.
                WriteBoolSetting(ImagesSavedOnThisPcSetting, value);
                if (sInstance.IsValueCreated)
                {
                    sInstance.Value.NoteImagesFolderChanged();
                }
            }
        }

        public EyeSuiteImagePlanCounts LastImagePlan
        {
            get
            {
                lock (mStateLock)
                {
                    return mLastImagePlan;
                }
            }
        }

        /// <summary>
        /// Returns a copy, so callers can change it without touching the stored set. Null when no
        /// set is recorded, or when it was recorded for a database other than the current one
        /// (ordinal comparison).
        /// </summary>
        private HashSet<uint> LastImageWouldSend()
        {
            var databaseId = Volatile.Read(ref mDatabaseId);
            lock (mStateLock)
            {
                return mLastImageWouldSend == null || !string.Equals(mLastImageWouldSendDatabase, databaseId, StringComparison.Ordinal)
                    ? null : new HashSet<uint>(mLastImageWouldSend);
            }
        }

        public bool ImageTablePresent
        {
            get
            {
                lock (mStateLock)
                {
                    return mImageTableShown;
                }
            }
        }

        public string ImagesFolderPath
        {
            get
            {
                return Volatile.Read(ref mImagesFolderPath);
            }
        }

        public string ImagesFolderRoot
        {
            get
            {
                lock (mStateLock)
                {
                    return mImageFolderRoot;
                }
            }
        }

        public EyeSuiteImageFolderCheck ImagesFolderCheck
        {
            get
            {
                lock (mStateLock)
                {
                    return mImageFolderCheck;
                }
            }
        }

        public EyeSuiteImageFolderState ImagesFolderState
        {
            get
            {
                lock (mStateLock)
                {
                    return mImageFolderState;
                }
            }
        }

        public void NoteImagesFolderTested(EyeSuiteImageFolderCheck check, string recordedRoot)
        {
            // A null check or one with state Unknown is ignored, so it never overwrites a known
            // folder state.
            if (check == null || check.State == EyeSuiteImageFolderState.Unknown)
            {
                return;
            }

            lock (mStateLock)
            {
                // Newer picks between the kept and the new check, while the state always comes
                // from the new check; a NotReachable state drops the recorded root.
                mImageFolderCheck = EyeSuiteImageFolderCheck.Newer(mImageFolderCheck, check);
                mImageFolderState = check.State;
                mImageFolderRoot = check.State == EyeSuiteImageFolderState.NotReachable ? null : recordedRoot;
            }

            TouchSnapshot();
        }

        public long ImagesSentCount
        {
            get
            {
                return Interlocked.Read(ref mImagesSent);
            }
        }

        public void NoteImagesFolderChanged()
        {
            // Both next-look times go back to tick zero, earlier than any real time, and the
            // roots-changed flag is set for the next pass to see.
            Interlocked.Exchange(ref mImagesFolderNextLookUtcTicks, 0L);
            Interlocked.Exchange(ref mImagesThisPcRootNextLookUtcTicks, 0L);
            Volatile.Write(ref mImageRootsChanged, 1);
            TouchSnapshot();
        }

        // Forgets the image list and everything judged from it, so the next pass reads it afresh.
        private void ResetImageList()
        {
            StoreSizeService.Forget("EyeSuite", "photo");
            mSizeCountRows = null;
            mSizeCountMainPaths = null;
            // Measured before anything is cleared, so TouchSnapshot runs only when there was a
            // list, table answer, note or file hold to forget.
            var changed = mImageRows != null || mImageTablePresent.HasValue || mImageNotes.Count > 0 || mImageFileHolds.Count > 0;
            mImageRows = null;
            mImageStamp = null;
            mImageTablePresent = null;
            mImageReadUtcTicks = 0;
            mNextImageAttemptUtcTicks = 0;
            mImageNotes.Clear();
            mImageFileHolds.Clear();
            mImageFailuresInARow.Clear();
            mImageFileMisses.Clear();
            mImageRootBackoff.Clear();
            mImageTurns.Reset();
            mImageListFresh = false;
            mImageWatch.Clear();
            mSaveFailureNextCheck.Clear();
            mImagesHeldInScope = null;
            mImagesHeldInScopeDatabase = null;
            mImagesHeldInScopeLedger = null;
            mLastChangedSinceSent = 0;
            lock (mStateLock)
            {
                mLastImagePlan = EyeSuiteImagePlanCounts.Empty;
                mLastImageWouldSend = null;
                mLastImageWouldSendDatabase = null;
                mImageFolderState = EyeSuiteImageFolderState.Unknown;
                mImageFolderRoot = null;
                mImageFolderCheck = null;
                // Set back to true, so ImageTablePresent reports the table present after a reset.
                mImageTableShown = true;
            }

            if (changed)
            {
                TouchSnapshot();
            }
        }

        // The genders the image list is filtered by, loaded for exactly the patient rows in hand.
        private IReadOnlyDictionary<uint, int> PatientGenders()
        {
            // mPatientRows is read once. The dictionary is rebuilt only when that rows object
            // differs by reference from the one last used, so the same list reuses the cached
            // dictionary. For duplicate patient keys the first row's gender is kept, and null rows
            // are skipped.
            var source = mPatientRows;
            if (!ReferenceEquals(source, mGendersFrom))
            {
                var genders = new Dictionary<uint, int>();
                foreach (var row in source ?? Array.Empty<EyeSuitePatientRow>())
                {
                    if (row != null && !genders.ContainsKey(row.PatientKey))
                    {
                        genders.Add(row.PatientKey, row.GenderCode);
                    }
                }

                mPatientGenders = genders;
                mGendersFrom = source;
            }

            return mPatientGenders;
        }

        // One home for the planner's input.
        private static EyeSuiteImagePlanInput ImagePlanInputOf(
            IReadOnlyList<EyeSuiteImageRecord> rows,
            IReadOnlyDictionary<uint, int> genders,
            string databaseId,
            IReadOnlyDictionary<string, EyeSuiteLedgerFact> ledger,
            IEnumerable<string> reserved,
            DateTime nowLocal,
            DateTime? catchUpSinceLocal,
            bool hasSentBefore,
            EyeSuitePauseReason pause,
            IReadOnlyDictionary<string, EyeSuiteImageFileHold> fileHolds,
            bool printoutHistoryPending,
            IReadOnlyDictionary<string, long> firstSeen,
            IReadOnlyCollection<uint> presentAtFirstRead,
            IReadOnlyCollection<string> changedWhileWatched,
            IReadOnlyCollection<uint> heldInScope)
        {
            // NowUtcTicks is taken when the input is built, not passed in, and the options read
            // the current settings and App values on each call.
            return new EyeSuiteImagePlanInput
            {
                Images = rows,
                PatientGenders = genders,
                DatabaseId = databaseId,
                Ledger = ledger,
                ReservedKeys = reserved,
                NowLocal = nowLocal,
                NowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks,
                HasSentBefore = hasSentBefore,
                Pause = pause,
                FileHolds = fileHolds,
                FirstSeenUtcTicks = firstSeen,
                PresentAtFirstRead = presentAtFirstRead,
                ChangedWhileWatched = changedWhileWatched,
                HeldInScope = heldInScope,
                Options = new EyeSuiteImagePlanOptions
                {
                    SavesOnThisPc = ImagesSavedOnThisPc,
                    HistoryWindow = OptosLocalConnectorService.ParseBackfillWindow(App.aEyeSuiteBackfillWindow),
                    NewestFirst = App.aProcessNewestFirst,
                    CatchUpSinceLocal = catchUpSinceLocal,
                    PrintoutHistoryPending = printoutHistoryPending,
                }
            };
        }

        private EyeSuiteImagePlan PlanImages(
            EyeSuiteTransferPlan printouts, Dictionary<string, EyeSuiteLedgerFact> ledgerFacts,
            HashSet<string> reservedKeys, DateTime nowLocal, DateTime? catchUpSinceLocal, long nowUtcTicks)
        {
            // Gives null, no plan, unless images are switched on, a list has been read, the table
            // is known present and a database is known.
            if (!AlsoSendImages || mImageRows == null || mImageTablePresent != true || mDatabaseId == null)
            {
                return null;
            }

            // Lasting holds whose retry time has passed come off (or lose their gave-up mark).
            foreach (var pair in mImageFileHolds
                .Where(pair => pair.Value.IsLasting && !IsImageBackingOff(pair.Key, nowUtcTicks))
                .ToList())
            {
                // A gave-up hold is rebuilt with the same problem and fingerprint but GaveUp
                // false. The ToList above copies the matches first, so the dictionary can be
                // changed inside this loop.
                if (pair.Value.GaveUp)
                {
                    mImageFileHolds[pair.Key] = new EyeSuiteImageFileHold(pair.Value.Problem, pair.Value.RowFingerprint, false);
                }
                else
                {
                    mImageFileHolds.Remove(pair.Key);
                }
            }

            // True when any pending printout is not from today and is not backing off.
            mImagePrintoutHistoryPending = printouts.Pending.Any(item => !item.IsToday && !IsBackingOff(item.Unit.Key, nowUtcTicks));

            var held = HeldInScopeFor(mDatabaseId);
            // The file holds are copied into a new case-insensitive dictionary, so the planner
            // gets a copy that later changes to mImageFileHolds do not touch.
            var plan = EyeSuiteImagePlanner.Plan(ImagePlanInputOf(
                mImageRows, PatientGenders(), mDatabaseId, ledgerFacts, reservedKeys, nowLocal,
                catchUpSinceLocal, mHasSentBefore, mHostPause, new Dictionary<string, EyeSuiteImageFileHold>(mImageFileHolds, StringComparer.OrdinalIgnoreCase),
                mImagePrintoutHistoryPending, mImageWatch.FirstSeenUtcTicks, mImageWatch.PresentAtFirstRead, mImageWatch.ChangedWhileWatched, held));
            var wouldSend = EyeSuiteImagePlanner.WouldSendKeys(plan.Evaluated);
            // The plan and its would-send keys are recorded together, for the same database.
            lock (mStateLock)
            {
                mLastImagePlan = plan.Counts;
                mLastImageWouldSend = wouldSend;
                mLastImageWouldSendDatabase = mDatabaseId;
            }

            // The held-in-scope memory follows each plan: new entries are stamped with the current UTC
            // tick and written to the ledger, entries no longer held are forgotten.
            var heldRemember = new List<uint>();
            var heldForget = new List<uint>();
            // The ledger is written only when UpdateHeldInScope reports a change and a ledger
            // exists; all new entries share one timestamp, and mLedgerDirty is then set.
            if (EyeSuiteImagePlanner.UpdateHeldInScope(held, plan.Evaluated, heldRemember, heldForget)
                && mLedger != null)
            {
                var nearNow = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                foreach (var word in heldRemember)
                {
                    EyeSuiteImageHeldInScope.Remember(mLedger, mDatabaseId, word, nearNow);
                }

                foreach (var word in heldForget)
                {
                    EyeSuiteImageHeldInScope.Forget(mLedger, mDatabaseId, word);
                }

                mLedgerDirty = true;
                TouchSnapshot();
            }

            // A rise in the count of photos changed after they were sent is recorded once, on the pass
            // that notices it.
            var changed = plan.Counts.ChangedSinceSent;
            // Compared with the last pass's count: 2 then 3 logs once, 3 again logs nothing, and a
            // drop to 1 logs nothing but lowers the mark, so a later rise to 2 logs again. The
            // detail names at most MaxManualOutstanding photos and passes through SafeText with a
            // limit of 1500.
            if (changed > mLastChangedSinceSent)
            {
                var detail = string.Join(" | ", plan.Evaluated
                    .Where(photo => photo.ChangedSinceSent)
                    .Take(MaxManualOutstanding)
                    .Select(photo => photo.Key
                        + (photo.Hold == EyeSuiteImageHold.MovedToAnotherPatient ? " moved" : " changed")
                        + " sentAs=" + photo.SentKey));
                RecordThrottledStageAsync("eyesuite-image-changed-since-sent", "Photos EyeSuite changed after they were sent (not sent again by themselves). changed="
                    + changed.ToString(CultureInfo.InvariantCulture) + " moved=" + plan.Counts.HeldFor(EyeSuiteImageHold.MovedToAnotherPatient).ToString(CultureInfo.InvariantCulture) + " keys=" + SafeText(detail, 1500));
            }

            // Stored on every pass, whether the count rose or fell, so the next comparison is
            // always against the latest plan.
            mLastChangedSinceSent = changed;
            return plan;
        }
    }
}
