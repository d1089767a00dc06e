/*
 * Sorts each listed EyeSuite photo into one decision (already sent, held, settling, pending today,
 * pending history, paused, waiting for printout history or outside the window) and turns the
 * pending ones into an ordered send plan. Plan calls Evaluate, which gathers the ledger, reserved
 * keys and remembered save failures and groups sent keys by image number, then runs Classify once
 * per distinct image number. In Classify the first check that matches decides and returns, so
 * their order matters. Plan then orders the two streams, moves photos with file problems to the
 * end of each, and counts. UpdateFirstSeen and UpdateHeldInScope keep caller-owned books keyed the
 * same way as the input's FirstSeenUtcTicks and HeldInScope.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    // Turns a table of EyeSuite images into one sendable plan.
    //
    // A photo the planner cannot place would reach the practice with no
    // patient file, so every unresolved photo is held.
    public static class EyeSuiteImagePlanner
    {
        // The planner is a pure function of its inputs: it reads no clock,
        // no settings and no file.
        public static readonly TimeSpan SettleTime = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Ten minutes either side of now; MaySettle uses it so a photo stamped by its own clock
        /// this recently may still wait out the settle time.
        /// </summary>
        public static readonly TimeSpan FreshCaptureWindow = TimeSpan.FromMinutes(10);

        // How far apart two captures under one reused image number may lie
        // and still count as the same photo, when the capture time is not
        // the photo's own clock.
        public static readonly TimeSpan ReusedNumberGap = TimeSpan.FromDays(1);

        // True only for a stamp that lies within FreshCaptureWindow of
        // nowLocal, in either direction.
        public static bool IsFreshCapture(DateTime? ownImageStamp, DateTime nowLocal)
        {
            // Duration makes the test symmetric: now 10:00 with a stamp of 10:05 gives 5 minutes
            // and is fresh, a stamp of 09:49 gives 11 minutes and is not. A null stamp is never
            // fresh.
            return ownImageStamp != null &&
                   (nowLocal - ownImageStamp.Value).Duration() <= FreshCaptureWindow;
        }

        // The photo's own clock when the capture time comes from the image
        // itself, and nothing otherwise.
        public static DateTime? OwnImageStamp(EyeSuiteImageRecord image)
        {
            // Any other time source gives null even when ImageTimestamp is filled in, and so does
            // a null image.
            return image != null && image.CaptureTimeSource == EyeSuiteImageTimeSource.Image
                ? image.ImageTimestamp
                : null;
        }

        // May a photo's wait count down from where it is now? A photo that
        // was already listed at the first read, is not fresh and has not
        // changed while watched only settles when it has no own clock and
        // was captured today.
        public static bool MaySettle(EyeSuiteImageRecord image, DateTime nowLocal,
                                     IReadOnlyCollection<uint> presentAtFirstRead,
                                     IReadOnlyCollection<string> changedWhileWatched)
        {
            // A null image is let through to settle.
            if (image == null)
                return true;
            // Every condition must hold to refuse settling. Example: a photo listed at the first
            // read, stamped by its own clock an hour ago and unchanged, returns false and goes
            // straight to its stream. A null presentAtFirstRead always lets the photo settle.
            if (!IsFreshCapture(OwnImageStamp(image), nowLocal) &&
                presentAtFirstRead != null &&
                presentAtFirstRead.Contains(image.ImageKey) &&
                (changedWhileWatched == null || !changedWhileWatched.Contains(FirstSeenKey(image))) &&
                !(OwnImageStamp(image) == null && image.CaptureTime != null &&
                  image.CaptureTime.Value.Date == nowLocal.Date))
                return false;
            return true;
        }

        // Would a send carry this photo?
        public static bool WouldSend(EyeSuiteImageDecision decision)
        {
            // Settling, Paused and WaitingForPrintoutHistory count here along with the two pending
            // streams; any other decision, such as Held, AlreadySent or OutsideWindow, gives
            // false.
            return decision == EyeSuiteImageDecision.Settling ||
                   decision == EyeSuiteImageDecision.PendingToday ||
                   decision == EyeSuiteImageDecision.PendingHistory ||
                   decision == EyeSuiteImageDecision.Paused ||
                   decision == EyeSuiteImageDecision.WaitingForPrintoutHistory;
        }

        /// <summary>
        /// A null list gives an empty set; null entries and entries without an image are skipped,
        /// and repeated image numbers collapse to one.
        /// </summary>
        public static HashSet<uint> WouldSendKeys(IEnumerable<EyeSuiteImageEvaluation> evaluated)
        {
            return new HashSet<uint>(from photo in evaluated ?? Enumerable.Empty<EyeSuiteImageEvaluation>()
                                     where photo != null && photo.Image != null && WouldSend(photo.Decision)
                                     select photo.Image.ImageKey);
        }

        // The key the first sighting of a photo is kept under: its image
        // number plus the fingerprint of its row.
        public static string FirstSeenKey(EyeSuiteImageRecord image)
        {
            // Example: image number 42 with fingerprint F gives "42|F". When the fingerprint
            // changes, the row gets a new key, so UpdateFirstSeen starts a new first-sighting
            // clock for it and drops the old one.
            if (image == null) throw new ArgumentNullException("image");
            return image.ImageKey.ToString(CultureInfo.InvariantCulture) + '|' +
                   EyeSuiteImageKeys.RowFingerprint(image).ToString(CultureInfo.InvariantCulture);
        }

        // Keeps the settling clock's books to the rows still on the list:
        // every listed photo under its first-sighting moment, and a key that
        // left the list dropped.
        public static bool UpdateFirstSeen(IDictionary<string, long> firstSeen,
                                           IEnumerable<EyeSuiteImageRecord> rows, long nowUtcTicks)
        {
            // The dictionary is owned by the caller and changed in place.
            if (firstSeen == null) throw new ArgumentNullException("firstSeen");
            bool changed = false;
            // Ordinal, because the keys are built from numbers and a separator only.
            var listed = new HashSet<string>(StringComparer.Ordinal);
            // A null row list leaves nothing listed, so the cleanup below removes every key.
            foreach (EyeSuiteImageRecord image in rows ?? Enumerable.Empty<EyeSuiteImageRecord>())
            {
                if (image == null) continue;
                string key = FirstSeenKey(image);
                listed.Add(key);
                long existing;
                // A first sighting later than now, as after the clock is set back, is reset to
                // now. Otherwise the elapsed time would be negative and IsSettlingSince would keep
                // the photo settling until the clock caught up.
                if (!firstSeen.TryGetValue(key, out existing) || existing > nowUtcTicks)
                {
                    firstSeen[key] = nowUtcTicks;
                    changed = true;
                }
            }
            // The keys are copied with ToList first because removing entries from a Dictionary
            // while enumerating its keys throws.
            foreach (string key in firstSeen.Keys.Where(key => !listed.Contains(key)).ToList())
            {
                firstSeen.Remove(key);
                changed = true;
            }
            // True if any key was added, reset or removed.
            return changed;
        }

        /// <summary>
        /// The same bookkeeping without reporting which image numbers were added or removed.
        /// </summary>
        public static bool UpdateHeldInScope(ISet<uint> held, IEnumerable<EyeSuiteImageEvaluation> evaluated)
        {
            return UpdateHeldInScope(held, evaluated, null, null);
        }

        // Keeps the remembered in-scope holds to the rows still on the list:
        // a photo that asks to be remembered is added, one that has since
        // been sent is dropped, and so is every photo that left the list.
        public static bool UpdateHeldInScope(ISet<uint> held, IEnumerable<EyeSuiteImageEvaluation> evaluated,
                                             ICollection<uint> added, ICollection<uint> removed)
        {
            // The set is changed in place; added and removed may each be null, and are only
            // appended to.
            if (held == null) throw new ArgumentNullException("held");
            bool changed = false;
            var listed = new HashSet<uint>();
            // A null list leaves nothing listed, so every remembered hold is dropped below.
            foreach (EyeSuiteImageEvaluation photo in evaluated ?? Enumerable.Empty<EyeSuiteImageEvaluation>())
            {
                if (photo == null || photo.Image == null) continue;
                uint imageKey = photo.Image.ImageKey;
                listed.Add(imageKey);
                // RememberInScope is set by Classify only for held photos in scope. A listed photo
                // with any other decision than AlreadySent keeps whatever entry it already had.
                if (photo.RememberInScope)
                {
                    // Add returns false for a number already held, so a repeat neither marks a
                    // change nor lands in added.
                    if (held.Add(imageKey))
                    {
                        changed = true;
                        if (added != null) added.Add(imageKey);
                    }
                }
                else if (photo.Decision == EyeSuiteImageDecision.AlreadySent && held.Remove(imageKey))
                {
                    changed = true;
                    if (removed != null) removed.Add(imageKey);
                }
            }
            // The snapshot with ToList lets the loop remove from the set it reads.
            foreach (uint imageKey in held.Where(key => !listed.Contains(key)).ToList())
            {
                held.Remove(imageKey);
                if (removed != null) removed.Add(imageKey);
                changed = true;
            }
            return changed;
        }

        // Holds that keep a photo in scope after it has aged past the window.
        public static bool IsRememberedHold(EyeSuiteImageHold hold)
        {
            // Classify uses this for identity holds and for the TooLarge and CrcMismatch file
            // holds, so a FileAltered photo is remembered and a FileTooLarge one is not. Any hold
            // not named here, such as MovedToAnotherPatient, gives false.
            switch (hold)
            {
                case EyeSuiteImageHold.PatientRecordMissing:
                case EyeSuiteImageHold.UndefinedPatient:
                case EyeSuiteImageHold.MissingLastName:
                case EyeSuiteImageHold.MissingFirstName:
                case EyeSuiteImageHold.MissingOrInvalidBirthDate:
                case EyeSuiteImageHold.FileAltered:
                case EyeSuiteImageHold.FileUnavailable:
                case EyeSuiteImageHold.NoChecksumOnDrivePath:
                case EyeSuiteImageHold.SaveRetryingFromUnsaved:
                case EyeSuiteImageHold.SaveFailedNeedsPerson:
                    return true;
                default:
                    return false;
            }
        }

        // May the catch-up count as complete on this evaluation? Always with
        // photos off; never on a stale list; always when the image table is
        // known to be absent; otherwise only on a caught-up plan.
        public static bool AllowsCatchUp(bool photosOn, bool? tablePresent, bool listFresh,
                                         EyeSuiteImagePlan plan)
        {
            // With photos off nothing else is looked at, not even list freshness.
            if (!photosOn)
                return true;
            if (!listFresh)
                return false;
            // Only a definite false ends it here; an unknown table (null) falls through to the
            // plan.
            if (tablePresent == false)
                return true;
            // Example: photos on, a fresh list, table presence unknown and no plan gives false.
            return plan != null && plan.IsCaughtUp;
        }

        // Would the photo still go out exactly as it was planned?
        public static bool SameForSend(EyeSuiteImageRecord planned, EyeSuiteImageRecord current)
        {
            // Null on either side or a different image number is never the same send.
            if (planned == null || current == null || planned.ImageKey != current.ImageKey)
                return false;
            // Names and patient ids compare ordinal, so a change in case alone counts as a change;
            // the fingerprint comparison adds whatever the row fingerprint covers.
            return planned.EyeCode == current.EyeCode &&
                   planned.ExamKey == current.ExamKey &&
                   planned.PatientKey == current.PatientKey &&
                   planned.Crc32 == current.Crc32 &&
                   planned.ImageDeleted == current.ImageDeleted &&
                   planned.ImageTimestamp == current.ImageTimestamp &&
                   planned.ExamTimestamp == current.ExamTimestamp &&
                   planned.ExamFound == current.ExamFound &&
                   planned.ExamDeleted == current.ExamDeleted &&
                   planned.PatientFound == current.PatientFound &&
                   planned.PatientDeleted == current.PatientDeleted &&
                   string.Equals(planned.PatientId, current.PatientId, StringComparison.Ordinal) &&
                   string.Equals(planned.LastName, current.LastName, StringComparison.Ordinal) &&
                   string.Equals(planned.FirstName, current.FirstName, StringComparison.Ordinal) &&
                   planned.BirthDate == current.BirthDate &&
                   EyeSuiteImageKeys.RowFingerprint(planned) == EyeSuiteImageKeys.RowFingerprint(current);
        }

        public static EyeSuiteImagePlan Plan(EyeSuiteImagePlanInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Missing options fall back to the defaults, as Evaluate does.
            EyeSuiteImagePlanOptions options = input.Options ?? new EyeSuiteImagePlanOptions();
            bool ledgerMissing;
            EyeSuitePauseReason pause;
            // Evaluate also reports whether the ledger counts as missing and the pause that
            // actually applies, and both are carried into the plan.
            List<EyeSuiteImageEvaluation> evaluated = Evaluate(input, out ledgerMissing, out pause);

            var today = new List<EyeSuiteImageItem>();
            var history = new List<EyeSuiteImageItem>();
            foreach (EyeSuiteImageEvaluation photo in evaluated)
            {
                // Only the two pending streams become items. Settling, paused and printout-waiting
                // photos are not in the item list, though WouldSend counts them.
                if (photo.Decision == EyeSuiteImageDecision.PendingToday)
                    today.Add(new EyeSuiteImageItem(photo.Key, photo.Identity, true));
                else if (photo.Decision == EyeSuiteImageDecision.PendingHistory)
                    history.Add(new EyeSuiteImageItem(photo.Key, photo.Identity, false));
            }

            // The patient order is built from every evaluated photo with a capture time, whatever
            // its decision, not only from the pending history. Today's stream below sorts on
            // CaptureTime.Value without a null check: PendingToday needs IsToday, which needs a
            // capture time, and ties break on the higher image number.
            var patientOrder = HistoryOrder.LatestByPatient(evaluated
                                                              .Where(photo => photo.Image.CaptureTime != null)
                                                              .Select(photo => photo.Image),
                                                            image => image.OrderKey,
                                                            image => image.CaptureTime.Value.Ticks);

            // Today's photos go out newest first.
            List<EyeSuiteImageItem> todayOrdered = today
                .OrderByDescending(item => item.Image.CaptureTime.Value)
                .ThenByDescending(item => item.Image.ImageKey)
                .ToList();

            // PendingHistory needs InScope, which Classify only sets when a capture time exists,
            // so CaptureTime.Value is filled for every history item.
            IOrderedEnumerable<EyeSuiteImageItem> historyOrder =
                HistoryOrder.ByPatient(history, item => item.Image.OrderKey,
                                       item => item.Image.CaptureTime.Value.Ticks,
                                       patientOrder,
                                       options.NewestFirst);
            // The image-number tie-break runs in the same direction as NewestFirst.
            historyOrder = options.NewestFirst
                ? historyOrder.ThenByDescending(item => item.Image.ImageKey)
                : historyOrder.ThenBy(item => item.Image.ImageKey);
            List<EyeSuiteImageItem> historyOrdered = historyOrder.ToList();

            // A photo whose file has a known problem keeps its place in its
            // own stream but goes out after the rest of that stream.
            HashSet<string> problems = new HashSet<string>(evaluated
                                                           .Where(photo => photo.FileProblem != EyeSuiteImageFileProblem.None)
                                                           .Select(photo => photo.Key),
                                                           StringComparer.OrdinalIgnoreCase);

            // The whole today stream comes before the history stream; within each, file-problem
            // photos move to that stream's end. The problem set compares keys ignoring case, as
            // the ledger does.
            return new EyeSuiteImagePlan(
                FileProblemsLast(todayOrdered, problems).Concat(FileProblemsLast(historyOrdered, problems)).ToList(),
                CountsOf(evaluated),
                evaluated,
                ledgerMissing,
                pause);
        }

        // A stable split over an already ordered list: items with a file
        // problem keep their order and go out last.
        static IEnumerable<EyeSuiteImageItem> FileProblemsLast(List<EyeSuiteImageItem> items,
                                                               HashSet<string> problems)
        {
            // Example: [A, B, C] with a problem on B gives [A, C, B]. The order inside each part
            // is the order it came in with.
            return items.Where(item => !problems.Contains(item.Key))
                        .Concat(items.Where(item => problems.Contains(item.Key)));
        }

        // The evaluation on its own, for callers (and tests) that want the
        // whole picture.
        public static List<EyeSuiteImageEvaluation> Evaluate(EyeSuiteImagePlanInput input)
        {
            // The missing-ledger flag and effective pause are dropped here.
            bool ledgerMissing;
            EyeSuitePauseReason pause;
            return Evaluate(input, out ledgerMissing, out pause);
        }

        internal static List<EyeSuiteImageEvaluation> Evaluate(EyeSuiteImagePlanInput input,
                                                               out bool ledgerMissing,
                                                               out EyeSuitePauseReason pause)
        {
            // These defaults stand when the method returns early: no images, or a database id that
            // fails IsDatabaseId, gives an empty list, ledgerMissing false and the input's pause
            // unchanged.
            ledgerMissing = false;
            pause = input.Pause;
            var evaluated = new List<EyeSuiteImageEvaluation>();
            if (input.Images == null || input.Images.Count == 0 || !EyeSuiteLedger.IsDatabaseId(input.DatabaseId))
                return evaluated;

            EyeSuiteImagePlanOptions options = input.Options ?? new EyeSuiteImagePlanOptions();

            // The ledger, plus every key an in-flight record has reserved.
            Dictionary<string, EyeSuiteLedgerFact> ledger
                = new Dictionary<string, EyeSuiteLedgerFact>(StringComparer.OrdinalIgnoreCase);
            // Null keys and null facts are dropped. The dictionary ignores case, so two keys
            // differing only in case end as one entry, the later one winning.
            foreach (KeyValuePair<string, EyeSuiteLedgerFact> pair in input.Ledger ?? new Dictionary<string, EyeSuiteLedgerFact>())
                if (pair.Key != null && pair.Value != null)
                    ledger[pair.Key] = pair.Value;
            HashSet<string> reserved = new HashSet<string>(
                (input.ReservedKeys ?? Enumerable.Empty<string>()).Where(key => key != null),
                StringComparer.OrdinalIgnoreCase);

            // A remembered save failure is treated as a held row, and its
            // ledger key does not count as a sent copy.
            Dictionary<string, EyeSuiteImageSaveFailure> saveFailures = EyeSuiteImageSaveFailures.Read(ledger);
            // A missing ledger can itself turn into a pause through EffectivePause, and pauseToday
            // then decides whether today's stream pauses as well.
            ledgerMissing = EyeSuiteLedger.IsLedgerMissing(ledger.Keys, input.DatabaseId, input.HasSentBefore);
            pause = EyeSuiteTransferPlanner.EffectivePause(input.Pause, ledgerMissing);
            bool pauseToday = EyeSuiteSendLock.PausesToday(pause);

            // Image number to every sent or reserved key carrying it, for the sibling check in
            // Classify.
            Dictionary<uint, List<KeyValuePair<string, EyeSuiteImageKeyParts>>> sentByImage
                = new Dictionary<uint, List<KeyValuePair<string, EyeSuiteImageKeyParts>>>();
            // Keys with a remembered save failure are left out, reserved keys are added, and keys
            // that do not parse or belong to another database are skipped. The database id
            // compares ordinal here, while the ledger itself ignores case.
            foreach (string key in ledger.Keys.Where(key => !saveFailures.ContainsKey(key))
                                             .Concat(reserved))
            {
                EyeSuiteImageKeyParts parts;
                if (!EyeSuiteImageKeys.TryParse(key, out parts)) continue;
                if (!string.Equals(parts.DatabaseId, input.DatabaseId, StringComparison.Ordinal)) continue;
                List<KeyValuePair<string, EyeSuiteImageKeyParts>> bucket;
                if (!sentByImage.TryGetValue(parts.ImageKey, out bucket))
                {
                    bucket = new List<KeyValuePair<string, EyeSuiteImageKeyParts>>();
                    sentByImage.Add(parts.ImageKey, bucket);
                }
                bucket.Add(new KeyValuePair<string, EyeSuiteImageKeyParts>(key, parts));
            }

            var seenImages = new HashSet<uint>();
            foreach (EyeSuiteImageRecord image in input.Images)
            {
                // Rows repeating an image number are skipped, so the first row with a number is
                // the one classified.
                if (image == null || !seenImages.Add(image.ImageKey)) continue;
                evaluated.Add(Classify(image, input, options, ledger, reserved, sentByImage, pause, pauseToday,
                                       saveFailures));
            }
            return evaluated;
        }

        static EyeSuiteImageEvaluation Classify(EyeSuiteImageRecord image, EyeSuiteImagePlanInput input,
                                                EyeSuiteImagePlanOptions options,
                                                Dictionary<string, EyeSuiteLedgerFact> ledger,
                                                HashSet<string> reserved,
                                                Dictionary<uint, List<KeyValuePair<string, EyeSuiteImageKeyParts>>> sentByImage,
                                                EyeSuitePauseReason pause, bool pauseToday,
                                                Dictionary<string, EyeSuiteImageSaveFailure> saveFailures)
        {
            // Checks run in this order: reserved key, save failure, exact ledger key, sibling key
            // under the same image number, identity, file size or checksum, unknown checksum on a
            // drive path, given-up file check, settling, and finally stream and pause.
            DateTime now = input.NowLocal;
            string key = EyeSuiteImageKeys.Key(input.DatabaseId, image);
            // A photo without a capture time is never in scope, not even through memory.
            bool inScope = image.CaptureTime != null
                         && EyeSuiteTransferPlanner.IsInScope(image.CaptureTime.Value, now,
                                                              options.HistoryWindow, options.CatchUpSinceLocal);
            // A photo remembered as held in scope stays in scope after it
            // has aged past the window.
            bool inScopeByMemory = !inScope && image.CaptureTime != null
                                 && input.HeldInScope != null && input.HeldInScope.Contains(image.ImageKey);
            // InScopeByMemory stays true only for photos brought in by memory, so callers can tell
            // the two apart.
            inScope = inScope || inScopeByMemory;
            // IsToday compares local calendar dates and does not depend on scope, so a photo
            // captured today is today even when out of scope.
            var evaluation = new EyeSuiteImageEvaluation
            {
                Image = image,
                Key = key,
                InScope = inScope,
                InScopeByMemory = inScopeByMemory,
                IsToday = image.CaptureTime != null && image.CaptureTime.Value.Date == now.Date
            };

            bool bytesNeedChecking = false;
            EyeSuiteImageFileHold recordedHold;
            // A recorded file hold only counts while the row fingerprint still matches; once the
            // row changes, the old problem and give-up no longer apply.
            if (input.FileHolds != null && input.FileHolds.TryGetValue(key, out recordedHold)
                && recordedHold != null
                && recordedHold.RowFingerprint == EyeSuiteImageKeys.RowFingerprint(image))
            {
                evaluation.FileProblem = recordedHold.Problem;
                // A give-up does not hold the photo here; it turns into FileUnavailable only after
                // the identity and file-size checks.
                bytesNeedChecking = recordedHold.GaveUp;
            }

            // A reserved key wins before identity is resolved, so Identity stays unset on these
            // evaluations. Its file problem is cleared so it neither sorts last nor counts as a
            // file problem.
            if (reserved.Contains(key))
            {
                evaluation.HandedOver = true;
                evaluation.SentKey = key;
                evaluation.Decision = EyeSuiteImageDecision.AlreadySent;
                evaluation.FileProblem = EyeSuiteImageFileProblem.None;
                return evaluation;
            }

            int? patientGender = null;
            int gender;
            // A gender is only looked up when the patient row was found.
            if (input.PatientGenders != null && image.PatientFound &&
                input.PatientGenders.TryGetValue(image.PatientKey, out gender))
                patientGender = gender;
            evaluation.Identity = EyeSuiteImageIdentity.Resolve(image, patientGender, now, options.Gate);

            EyeSuiteImageSaveFailure saveFailure;
            // A save failure is checked before the exact ledger lookup; Evaluate kept its key out
            // of sentByImage, so it is not taken for a sibling either. Both save holds are
            // remembered holds, so RememberInScope just follows InScope.
            if (saveFailures != null && saveFailures.TryGetValue(key, out saveFailure))
            {
                evaluation.SaveFailure = saveFailure;
                evaluation.Hold = saveFailure.NeedsPerson
                    ? EyeSuiteImageHold.SaveFailedNeedsPerson
                    : EyeSuiteImageHold.SaveRetryingFromUnsaved;
                evaluation.Decision = EyeSuiteImageDecision.Held;
                evaluation.FileProblem = EyeSuiteImageFileProblem.None;
                evaluation.RememberInScope = evaluation.InScope;
                return evaluation;
            }

            EyeSuiteLedgerFact sent;
            // An exact key match is already sent, whatever the identity or file checks would say.
            // ChangedSinceSent only compares fingerprints when the fact has a non-zero one and was
            // a real send.
            if (ledger.TryGetValue(key, out sent))
            {
                evaluation.Ledger = sent;
                evaluation.SentKey = key;
                // A row recorded without a fingerprint, or handled without a
                // send, never counts as changed.
                evaluation.ChangedSinceSent = !sent.HandledWithoutSend &&
                                              sent.RowFingerprint != 0 &&
                                              sent.RowFingerprint != EyeSuiteImageKeys.RowFingerprint(image);
                evaluation.Decision = EyeSuiteImageDecision.AlreadySent;
                evaluation.FileProblem = EyeSuiteImageFileProblem.None;
                return evaluation;
            }

            // The same photo may already be in the ledger under another key
            // that carries the same image number.
            List<KeyValuePair<string, EyeSuiteImageKeyParts>> sentSiblings;
            // Siblings are other ledger or reserved keys for the same image number; those
            // IsAnotherPhoto rejects are ignored.
            if (sentByImage.TryGetValue(image.ImageKey, out sentSiblings) && sentSiblings.Count > 0)
            {
                List<KeyValuePair<string, EyeSuiteImageKeyParts>> candidates = sentSiblings.Where(
                    pair => !IsAnotherPhoto(pair.Value, image)).ToList();
                if (candidates.Count > 0)
                {
                    // Keys found only among the reserved ones rank as long.MaxValue, so they come
                    // first; otherwise the latest ingest wins and ties fall to the ordinal key.
                    // Example: ledger keys ingested at 100 and 200 plus a reserved key pick the
                    // reserved one; without it, the one at 200.
                    KeyValuePair<string, EyeSuiteImageKeyParts> sibling = candidates.OrderByDescending(
                        pair => ledger.ContainsKey(pair.Key) ? ledger[pair.Key].IngestedUtcTicks : long.MaxValue)
                        .ThenBy(pair => pair.Key, StringComparer.Ordinal).First();
                    EyeSuiteLedgerFact siblingFact;
                    ledger.TryGetValue(sibling.Key, out siblingFact);
                    evaluation.Ledger = siblingFact;
                    evaluation.SentKey = sibling.Key;
                    // No ledger fact means the chosen sibling came from the reserved keys only.
                    evaluation.HandedOver = siblingFact == null;

                    // The patient key from the sibling's parsed key is compared with the current
                    // row. This hold is not marked RememberInScope and does not clear FileProblem.
                    if (sibling.Value.PatientKey != image.PatientKey)
                    {
                        // Sent to one patient, now the same photo belongs to
                        // another: held.
                        evaluation.Hold = EyeSuiteImageHold.MovedToAnotherPatient;
                        evaluation.Decision = EyeSuiteImageDecision.Held;
                        evaluation.ChangedSinceSent = true;
                        return evaluation;
                    }

                    // Same patient under a different key counts as sent, with ChangedSinceSent set
                    // so the count shows it.
                    evaluation.ChangedSinceSent = true;
                    evaluation.Decision = EyeSuiteImageDecision.AlreadySent;
                    evaluation.FileProblem = EyeSuiteImageFileProblem.None;
                    return evaluation;
                }
            }

            // Identity decides before file checks, so a photo with no patient file is held for
            // that reason even if its file also has a problem.
            if (!evaluation.Identity.IsResolved)
            {
                evaluation.Hold = evaluation.Identity.HoldReason;
                evaluation.Decision = EyeSuiteImageDecision.Held;
                // It is remembered only in scope and only for a hold IsRememberedHold names.
                evaluation.RememberInScope = evaluation.InScope && IsRememberedHold(evaluation.Hold);
                return evaluation;
            }
            // Only these two problems hold the photo. Any other file problem lets it go on, and a
            // pending photo with one sorts last in its stream and counts as FileWaiting.
            if (evaluation.FileProblem == EyeSuiteImageFileProblem.TooLarge ||
                evaluation.FileProblem == EyeSuiteImageFileProblem.CrcMismatch)
            {
                evaluation.Hold = evaluation.FileProblem == EyeSuiteImageFileProblem.TooLarge
                    ? EyeSuiteImageHold.FileTooLarge
                    : EyeSuiteImageHold.FileAltered;
                evaluation.Decision = EyeSuiteImageDecision.Held;
                evaluation.RememberInScope = evaluation.InScope && IsRememberedHold(evaluation.Hold);
                return evaluation;
            }
            // An unknown checksum on a drive path holds the photo unless this PC does the saving;
            // the hold is remembered whenever the photo is in scope.
            if (image.CrcUnknown && EyeSuiteImagePath.IsDrivePath(image.MainPath) && !options.SavesOnThisPc)
            {
                evaluation.Hold = EyeSuiteImageHold.NoChecksumOnDrivePath;
                evaluation.Decision = EyeSuiteImageDecision.Held;
                evaluation.RememberInScope = evaluation.InScope;
                return evaluation;
            }
            if (bytesNeedChecking)
            {
                evaluation.Hold = EyeSuiteImageHold.FileUnavailable;
                evaluation.Decision = EyeSuiteImageDecision.Held;
                evaluation.RememberInScope = evaluation.InScope;
                return evaluation;
            }

            // A zero or negative NowUtcTicks is derived from the local now.
            long nowUtc = input.NowUtcTicks > 0 ? input.NowUtcTicks : ToUtcTicks(now);
            long firstSeenUtc;
            // A photo never recorded as seen counts as first seen now, so with a positive settle
            // time it starts settling at once.
            if (input.FirstSeenUtcTicks == null
                || !input.FirstSeenUtcTicks.TryGetValue(FirstSeenKey(image), out firstSeenUtc))
                firstSeenUtc = nowUtc;
            // Example with a two-minute settle time: first seen at 10:00 UTC and now 10:01 gives
            // one minute, so Settling; from 10:02 on it moves to its stream.
            if (MaySettle(image, now, input.PresentAtFirstRead, input.ChangedWhileWatched)
                && IsSettlingSince(firstSeenUtc, nowUtc, options.SettleTime))
            {
                evaluation.Decision = EyeSuiteImageDecision.Settling;
                return evaluation;
            }

            // Today wins over history; a photo neither today nor in scope is OutsideWindow, which
            // no pause or printout wait touches.
            EyeSuiteImageDecision stream
                = evaluation.IsToday ? EyeSuiteImageDecision.PendingToday
                : evaluation.InScope ? EyeSuiteImageDecision.PendingHistory
                : EyeSuiteImageDecision.OutsideWindow;
            // A pause always holds history, and holds today's photos only
            // when the pause reason says so.
            if (pause != EyeSuitePauseReason.None &&
                (stream == EyeSuiteImageDecision.PendingHistory
                 || (pauseToday && stream == EyeSuiteImageDecision.PendingToday)))
            {
                // Example: a pause whose reason does not pause today leaves today's photos pending
                // and marks history Paused. The printout wait only applies when the photo was not
                // paused.
                evaluation.PauseReason = pause;
                stream = EyeSuiteImageDecision.Paused;
            }
            else if (options.PrintoutHistoryPending && stream == EyeSuiteImageDecision.PendingHistory)
                stream = EyeSuiteImageDecision.WaitingForPrintoutHistory;
            evaluation.Decision = stream;
            return evaluation;
        }

        // Holds the photo until the settle time has elapsed since it was
        // first seen.
        public static bool IsSettlingSince(long firstSeenUtcTicks, long nowUtcTicks, TimeSpan settle)
        {
            // A zero or negative settle time turns settling off. A first sighting later than now
            // gives negative elapsed time and so still counts as settling.
            return settle > TimeSpan.Zero && nowUtcTicks - firstSeenUtcTicks < settle.Ticks;
        }

        public static bool IsAnotherPhoto(EyeSuiteImageKeyParts sent, EyeSuiteImageRecord now)
        {
            // Null on either side counts as another photo, so it is never taken as a sibling.
            if (sent == null || now == null) return true;
            uint nowCrc = EyeSuiteImageKeys.CrcOf(now);
            // When both checksums are known, they alone decide, whatever the capture times.
            if (sent.Crc32 != 0 && nowCrc != 0) return sent.Crc32 != nowCrc;
            // Both times missing counts as the same photo; only one missing counts as another.
            if (sent.CaptureTime == null || now.CaptureTime == null) return sent.CaptureTime != now.CaptureTime;
            // Captures are compared to the whole second. When the capture
            // time is not the photo's own clock, captures up to
            // ReusedNumberGap apart are the same photo; on the photo's own
            // clock anything past the second is another photo.
            DateTime sentSeconds = WholeSeconds(sent.CaptureTime.Value);
            DateTime nowSeconds = WholeSeconds(now.CaptureTime.Value);
            // Example: captures 20 hours apart are the same photo when the time is not the image's
            // own clock, and another photo when it is. Two captures 0.3 s apart inside the same
            // second give a gap of zero either way.
            TimeSpan gap = (sentSeconds - nowSeconds).Duration();
            return now.CaptureTimeSource != EyeSuiteImageTimeSource.Image
                ? gap > ReusedNumberGap
                : gap > TimeSpan.Zero;
        }

        static DateTime WholeSeconds(DateTime value)
        {
            // Drops the ticks below one second, so 10:00:00.7 becomes 10:00:00.
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
        }

        static long ToUtcTicks(DateTime nowLocal)
        {
            try
            {
                // The local time is marked Local and converted; if that throws ArgumentException,
                // the local ticks are used unconverted.
                return DateTime.SpecifyKind(nowLocal, DateTimeKind.Local).ToUniversalTime().Ticks;
            }
            catch (ArgumentException)
            {
                return nowLocal.Ticks;
            }
        }

        // The item for a single photo, or none when the database id is not
        // valid or the photo's identity cannot be resolved.
        public static EyeSuiteImageItem ItemFor(EyeSuiteImageRecord image, string databaseId, int? patientGender,
                                                DateTime nowLocal, EyeSuiteImageGateOptions gate)
        {
            // This checks only the photo and database id, not the ledger, settling or pause state
            // that Plan weighs.
            if (image == null || !EyeSuiteLedger.IsDatabaseId(databaseId)) return null;
            EyeSuiteImageIdentity identity = EyeSuiteImageIdentity.Resolve(image, patientGender, nowLocal, gate);
            if (!identity.IsResolved) return null;
            // The item's today flag compares local calendar dates as Classify's IsToday does.
            return new EyeSuiteImageItem(EyeSuiteImageKeys.Key(databaseId, image), identity,
                                         image.CaptureTime.Value.Date == nowLocal.Date);
        }

        // Working name:
        // eyesuite_<db8>_<captureyyyyMMddHHmmss>_img<imagekey>_<eye>[_edited][-r<sha8>]<marker>.<ext>
        // A second copy of a photo carries the first eight hex characters of
        // its SHA-256, lower-cased.
        public static string WorkingNameOf(string databaseId, EyeSuiteImageRecord image, string marker,
                                           string revisionSha256 = null)
        {
            if (image == null) throw new ArgumentNullException("image");
            // The database id is checked before any part of the name is built.
            EyeSuiteLedger.RequireDatabaseId(databaseId);
            // A missing capture time gives fourteen zeros in its place.
            string captured = image.CaptureTime.HasValue
                ? image.CaptureTime.Value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                : "00000000000000";
            // Up to the first eight characters of the database id, fewer if it is shorter.
            string prefix = "eyesuite_" + databaseId.Substring(0, Math.Min(8, databaseId.Length))
                + "_" + captured + "_img" + image.ImageKey.ToString(CultureInfo.InvariantCulture)
                + '_' + EyeSuiteImageRecord.FiledEyeOf(image.Eye);
            if (image.IsEdited) prefix += "_edited";
            if (revisionSha256 != null)
            {
                // Only the first eight characters must be hex; the rest are not checked. Example:
                // a hash starting "AB12CD34" gives "-rab12cd34".
                if (revisionSha256.Length < 8
                    || !revisionSha256.Substring(0, 8).All(Uri.IsHexDigit))
                    throw new ArgumentException("A second copy needs the photo's SHA-256 (hex).", "revisionSha256");
                prefix += "-r" + revisionSha256.Substring(0, 8)
                    .ToLowerInvariant();
            }
            // A null marker adds nothing; the extension comes from ExtensionOf.
            return prefix + (marker ?? string.Empty) + '.' + ExtensionOf(image);
        }

        public static string ExtensionOf(EyeSuiteImageRecord image)
        {
            // jpeg and tiff are shortened; any other normalized value passes only if it is
            // non-empty and made of a to z and 0 to 9. Example: "png" stays, "jp-g" becomes "bin".
            string extension = EyeSuiteImageGate.Normalized(image == null ? null : image.Extension);
            if (extension == "jpeg") return "jpg";
            if (extension == "tiff") return "tif";
            return extension.Length > 0 && extension.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                ? extension
                : "bin";
        }

        public static EyeSuiteImagePlanCounts CountsOf(IEnumerable<EyeSuiteImageEvaluation> evaluated)
        {
            // A null list gives all-zero counts with empty hold and problem tables.
            var counts = new EyeSuiteImagePlanCounts();
            var heldCounts = new Dictionary<EyeSuiteImageHold, int>();
            var problemCounts = new Dictionary<EyeSuiteImageFileProblem, int>();
            foreach (EyeSuiteImageEvaluation photo in evaluated ?? Enumerable.Empty<EyeSuiteImageEvaluation>())
            {
                // Every evaluation counts, whatever its decision; one whose kind is neither video
                // nor still adds to no kind count.
                counts.Images++;
                if (EyeSuiteImageGate.KindOf(photo.Image) == EyeSuiteImageFileKind.Video) counts.Videos++;
                else if (EyeSuiteImageGate.KindOf(photo.Image) == EyeSuiteImageFileKind.Still) counts.Stills++;
                if (photo.Image.IsEdited) counts.Edited++;
                if (photo.ChangedSinceSent) counts.ChangedSinceSent++;
                // File problems count across every decision, including held ones.
                if (photo.FileProblem != EyeSuiteImageFileProblem.None)
                {
                    int n;
                    problemCounts.TryGetValue(photo.FileProblem, out n);
                    problemCounts[photo.FileProblem] = n + 1;
                }

                switch (photo.Decision)
                {
                    case EyeSuiteImageDecision.AlreadySent:
                        counts.AlreadySent++;
                        // A sent copy counts as from this PC when it was handed over through a
                        // reserved key, or its ledger fact records a real send rather than one
                        // handled without sending.
                        if (photo.HandedOver || (photo.Ledger != null && !photo.Ledger.HandledWithoutSend)) counts.SentFromThisPc++;
                        break;
                    case EyeSuiteImageDecision.Held:
                        int held;
                        heldCounts.TryGetValue(photo.Hold, out held);
                        heldCounts[photo.Hold] = held + 1;
                        // A file-unavailable hold on a row without a known checksum is counted on
                        // its own as well.
                        if (photo.Hold == EyeSuiteImageHold.FileUnavailable && photo.Image.CrcUnknown) counts.FileUnavailableNoChecksum++;
                        break;
                    case EyeSuiteImageDecision.Settling:
                        counts.Settling++;
                        break;
                    case EyeSuiteImageDecision.OutsideWindow:
                        counts.OutsideWindow++;
                        break;
                    case EyeSuiteImageDecision.PendingToday:
                        counts.TodayPending++;
                        // FileWaiting covers only pending photos whose file has a problem, the
                        // ones Plan sorts to the end of their stream.
                        counts.FileWaiting += photo.FileProblem != EyeSuiteImageFileProblem.None ? 1 : 0;
                        break;
                    case EyeSuiteImageDecision.PendingHistory:
                        counts.HistoryPending++;
                        counts.FileWaiting += photo.FileProblem != EyeSuiteImageFileProblem.None ? 1 : 0;
                        break;
                    case EyeSuiteImageDecision.Paused:
                        counts.Paused++;
                        break;
                    case EyeSuiteImageDecision.WaitingForPrintoutHistory:
                        counts.WaitingForPrintoutHistory++;
                        break;
                }
            }
            counts.Held = new ReadOnlyDictionary<EyeSuiteImageHold, int>(heldCounts);
            // The two save-failure holds summed; they are also still counted under Held.
            counts.SaveFailed = counts.HeldFor(EyeSuiteImageHold.SaveRetryingFromUnsaved)
                              + counts.HeldFor(EyeSuiteImageHold.SaveFailedNeedsPerson);
            counts.FileProblems = new ReadOnlyDictionary<EyeSuiteImageFileProblem, int>(problemCounts);
            return counts;
        }

        // The ledger row carries the photo's row fingerprint along with the
        // file's size and hash.
        public static void RecordSend(OptosLocalSeenLedger ledger, string key, EyeSuiteImageRecord image,
                                      long fileBytes, string sha256, long nowUtcTicks)
        {
            if (image == null) throw new ArgumentNullException("image");
            // The key must be a photo key, and the row fingerprint is taken from the image as it
            // is now, for ChangedSinceSent to compare against later.
            if (!EyeSuiteImageKeys.IsImageKey(key))
                throw new ArgumentException("A photo's ledger row is keyed by its photo key.", "key");
            EyeSuiteLedger.RecordSend(ledger, key, fileBytes, EyeSuiteImageKeys.RowFingerprint(image), sha256,
                                      nowUtcTicks);
        }
    }
}
