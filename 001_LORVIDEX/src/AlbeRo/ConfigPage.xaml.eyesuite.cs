/*
 * Keeps the page's EyeSuite patient list in step with each browse page read. Patients are merged
 * into the shown list in page order, and their exam lines and photos are refilled from the page. A
 * per-patient cache of cloud answers decides which patients still need a live check: live results
 * enter the cache through RememberEyeSuiteCloud, and ApplyKnownEyeSuiteCloud reads them on the
 * next merge. A save that makes something sent starts a recheck schedule, held as look counts and
 * due times keyed by patient. EyeSuite refusals are shown until their expiry time, and manual send
 * states are copied from the connector service only when its version number moves.
 */
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;
using AlbeRo.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Text;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;

namespace AlbeRo
{
    public sealed partial class ConfigPage
    {
        #region State

        /// <summary>
        /// Brings the shown patients in line with a page: patients no longer on it go, new ones are inserted at their place, and patients already shown are moved to their place and refreshed. Patients whose cloud answer is missing or too old are added to <paramref name="toCheck"/>.
        /// </summary>
        private void MergeEyeSuitePage(EyeSuiteBrowsePage page, EyeSuiteBrowseResult result, IReadOnlyDictionary<string, EyeSuiteManualSend>? manual, string deviceName, long nowUtcTicks, List<EyeSuiteBrowsePatient> toCheck)
        {
            // Keys are compared ordinally here and in the search below, so two keys that differ
            // only in case count as two different patients.
            HashSet<string> present = new HashSet<string>(
                page.Patients.Select(patient => patient.Key),
                StringComparer.Ordinal);
            // Walking backwards lets RemoveAt run without shifting entries the loop has not yet
            // visited. After this loop, every shown patient is also on the page.
            for (int i = mEyeSuitePatients.Count - 1; i >= 0; i--)
            {
                if (!present.Contains(mEyeSuitePatients[i].Key))
                    mEyeSuitePatients.RemoveAt(i);
            }

            // At the start of each step, positions 0 to pageIndex-1 already hold the page's first
            // patients in page order, so the search starts at pageIndex. Example: shown [B, A] and
            // page [A, B]. At step 0, A is found at 1 and moved to 0, giving [A, B]. At step 1, B
            // is already at 1.
            for (int pageIndex = 0; pageIndex < page.Patients.Count; pageIndex++)
            {
                EyeSuiteBrowsePatient patient = page.Patients[pageIndex];
                // Runs before the search so that cached cloud facts are already on the patient
                // object for both the insert path and the update path.
                bool cloudKnown = ApplyKnownEyeSuiteCloud(patient, deviceName, nowUtcTicks);
                int existing = -1;
                for (int i = pageIndex; i < mEyeSuitePatients.Count; i++)
                {
                    if (string.Equals(mEyeSuitePatients[i].Key, patient.Key, StringComparison.Ordinal))
                    {
                        existing = i;
                        break;
                    }
                }
                if (existing < 0)
                {
                    // A new patient with no usable answer is given Unknown cloud facts before its
                    // card is built. It is then queued for a live check.
                    if (!cloudKnown && patient.HasUsableIdentity && patient.Cloud == OptosAdvanceCloudPresence.Unknown)
                        EyeSuiteBrowse.ApplyCloud(patient,
                            new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Unknown, null, null),
                            deviceName,
                            EyeSuitePhotoDeviceOf);
                    // Inserting at pageIndex keeps the ordered prefix described above.
                    mEyeSuitePatients.Insert(pageIndex, BuildEyeSuitePatient(patient, result, manual));
                    if (!cloudKnown)
                        toCheck.Add(patient);
                    continue;
                }
                // The list is only moved when the patient is out of place, so a page whose order
                // is unchanged causes no moves.
                if (existing != pageIndex)
                    mEyeSuitePatients.Move(existing, pageIndex);
                EyeSuitePatientVm changedVm = mEyeSuitePatients[pageIndex];
                bool changed = UpdateEyeSuitePatient(changedVm, patient, result, manual);
                // A patient still waiting for a live check is queued. Only a patient whose answer
                // is already known gets a recheck scheduled after a save here.
                if (!cloudKnown)
                    toCheck.Add(patient);
                else if (changed)
                    ScheduleEyeSuiteLookAfterSave(changedVm, nowUtcTicks);
            }
        }

        /// <summary>
        /// Refreshes a patient already on screen. The lines are refilled in place when the patient still has the same units, and rebuilt otherwise. Returns whether any exam or photo became sent since the last refresh.
        /// </summary>
        private bool UpdateEyeSuitePatient(EyeSuitePatientVm vm, EyeSuiteBrowsePatient patient, EyeSuiteBrowseResult result, IReadOnlyDictionary<string, EyeSuiteManualSend>? manual)
        {
            // Statuses from the last refresh, keyed case-insensitively by line key, are kept for
            // comparison with the new units.
            Dictionary<string, EyeSuiteUnitStatus> previous = new Dictionary<string, EyeSuiteUnitStatus>(StringComparer.OrdinalIgnoreCase);
            foreach (EyeSuiteLineVm line in vm.Lines)
                previous[line.Key] = line.Unit.Status;

            bool sent = false;
            foreach (EyeSuiteBrowseUnit unit in patient.Units)
            {
                // A unit with no earlier line has no old status, so it never counts as newly sent.
                // Only a status change that BecameSent accepts sets the flag.
                if (previous.TryGetValue(unit.Key, out EyeSuiteUnitStatus oldStatus) && EyeSuiteCardText.BecameSent(oldStatus, unit.Status))
                    sent = true;
            }

            vm.Patient = patient;
            // The lines are reused only when the count and every key match in the same order. A
            // mere reordering of units forces a rebuild.
            bool sameUnits = vm.Lines.Count == patient.Units.Count;
            for (int i = 0; sameUnits && i < patient.Units.Count; i++)
                sameUnits = string.Equals(vm.Lines[i].Key, patient.Units[i].Key, System.StringComparison.OrdinalIgnoreCase);
            if (sameUnits)
            {
                for (int i = 0; i < patient.Units.Count; i++)
                    FillEyeSuiteLine(vm.Lines[i], vm, patient.Units[i], result, manual);
                // Refilled lines keep their existing objects and get Refresh. The rebuild path
                // below creates new lines and calls RefreshCard instead.
                vm.Refresh();
            }
            else
            {
                vm.Lines.Clear();
                foreach (EyeSuiteBrowseUnit unit in patient.Units)
                {
                    var line = new EyeSuiteLineVm();
                    FillEyeSuiteLine(line, vm, unit, result, manual);
                    vm.Lines.Add(line);
                }
                vm.RefreshCard();
            }

            // Photos are checked after the lines. Either one becoming sent makes the method return
            // true.
            if (FillEyeSuitePhotos(vm, patient, manual))
                sent = true;
            return sent;
        }

        /// <summary>A patient not yet on screen.</summary>
        private EyeSuitePatientVm BuildEyeSuitePatient(EyeSuiteBrowsePatient patient, EyeSuiteBrowseResult result, IReadOnlyDictionary<string, EyeSuiteManualSend>? manual)
        {
            // The lines' visibility follows the show-printouts setting in force when the patient
            // is built.
            var vm = new EyeSuitePatientVm
            {
                Patient = patient,
                LinesVisibility = mEyeSuiteShowPrintouts ? Visibility.Visible : Visibility.Collapsed
            };
            foreach (EyeSuiteBrowseUnit unit in patient.Units)
            {
                var line = new EyeSuiteLineVm();
                FillEyeSuiteLine(line, vm, unit, result, manual);
                vm.Lines.Add(line);
            }
            // The "became sent" result is not used here, because a patient new to the screen has
            // no earlier state to compare with.
            FillEyeSuitePhotos(vm, patient, manual);
            return vm;
        }

        /// <summary>Fills a line from the patient read and the situation built for the page read.</summary>
        private void FillEyeSuiteLine(EyeSuiteLineVm line, EyeSuitePatientVm owner, EyeSuiteBrowseUnit unit, EyeSuiteBrowseResult result, IReadOnlyDictionary<string, EyeSuiteManualSend>? manual)
        {
            // The manual send state is stored on the unit itself, so later comparisons see it.
            // When the map has no entry, the unit's current value is left as it is.
            if (manual != null && manual.TryGetValue(unit.Key, out EyeSuiteManualSend send))
                unit.ManualSend = send;

            string report;
            // A missing report map or a missing key both give an empty report.
            if (result.ReportByKey == null || !result.ReportByKey.TryGetValue(unit.Key, out report))
                report = String.Empty;

            // A refusal that is still in the map is shown again on a refilled or rebuilt line
            // until it expires.
            line.Refusal = mEyeSuiteRefusals.TryGetValue(unit.Key, out EyeSuiteRefusal refusal) ? refusal.Text : null;
            line.Owner = owner;
            line.Unit = unit;
            // "g" gives the short date and time and "F" the full form, both in the current
            // culture. A unit without CapturedAt gets fixed text instead.
            line.ExamTime = unit.CapturedAt.HasValue ? unit.CapturedAt.Value.ToString("g", CultureInfo.CurrentCulture) : "no time in EyeSuite";
            line.ExamTimeTooltip = unit.CapturedAt.HasValue
                ? unit.CapturedAt.Value.ToString("F", CultureInfo.CurrentCulture) + " (EyeSuite PC's clock)"
                : "EyeSuite stored no time for this exam.";
            line.ExamNumbers = String.Join(" · ", unit.Exams.Select(exam => exam.ExamKey.ToString(CultureInfo.InvariantCulture) + (exam.Deleted ? " (deleted)" : String.Empty)));
            line.Eye = unit.Kind == EyeSuitePrintoutKind.BothEyes
                ? "Both eyes"
                : unit.Eye ?? "eye unknown";
            // Trend lines replace the eye and exam number texts. They read the last exam in list
            // order as the newest, so the unit needs at least one exam. Example: keys 11, 12 and
            // 15 give "3 exams, newest 15".
            if (unit.Kind == EyeSuitePrintoutKind.Trend)
            {
                line.Eye = EyeSuiteBrowse.KindText(unit);
                line.ExamNumbers =
                    unit.Exams.Count.ToString(CultureInfo.InvariantCulture) + " exams, newest "
                    + unit.Exams[unit.Exams.Count - 1].ExamKey.ToString(CultureInfo.InvariantCulture);
            }
            line.ExamsTooltip = "EyeSuite's exam numbers, eye and test program, in page order: "
                + String.Join(" · ", unit.Exams.Select(ExamWords));
            line.Report = report;
            // True only when the result carries a set of unsupported keys and that set contains
            // this unit.
            line.NotSupported = result.NotSupportedKeys != null && result.NotSupportedKeys.Contains(unit.Key);
        }

        /// <summary>
        /// Reads the delegate from the connector service instance each time the property is used.
        /// </summary>
        private static Func<EyeSuiteImageRecord, string> EyeSuitePhotoDeviceOf => EyeSuiteConnectorService.Instance.TablePhotoDeviceOf;

        /// <summary>
        /// Example: key 42, no eye, program "24-2", deleted gives "#42 ? 24-2 (deleted)".
        /// </summary>
        private static string ExamWords(EyeSuiteBrowseExam exam) =>
            "#" + exam.ExamKey.ToString(CultureInfo.InvariantCulture) + " " + (exam.Eye ?? "?")
            + (exam.Program == null ? String.Empty : " " + exam.Program)
            + (exam.Deleted ? " (deleted)" : String.Empty);

        /// <summary>
        /// Writes the list status: the last scope, this page's counts by state (and whether DradeZa is still being checked), then the stale sentence if there is one.
        /// </summary>
        private void UpdateEyeSuiteListStatus(bool checking)
        {
            // Counts cover every unit of every shown patient. A status that is not named in any of
            // the four groups is not counted.
            List<EyeSuiteBrowseUnit> units = mEyeSuitePatients.SelectMany(vm => vm.Patient.Units).ToList();
            int sent = units.Count(u => u.Status == EyeSuiteUnitStatus.Sent || u.Status == EyeSuiteUnitStatus.Saving || u.Status == EyeSuiteUnitStatus.InCloud);
            int pending = units.Count(u => u.Status == EyeSuiteUnitStatus.Waiting || u.Status == EyeSuiteUnitStatus.WaitingForFellowEye);
            int needsIt = units.Count(u => u.Status == EyeSuiteUnitStatus.HeldBack || u.Status == EyeSuiteUnitStatus.ChartHeld || u.Status == EyeSuiteUnitStatus.Paused);
            int beenRefused = units.Count(u => u.Status == EyeSuiteUnitStatus.Failed);
            string line = mEyeSuiteLastScope;
            // The counts are added only when there are units. Example: 3 sent, 1 waiting, none
            // held, 2 failed, not checking gives " This page: 3 sent, 1 waiting, 2 with a
            // problem."
            if (units.Count > 0)
                line += " This page: " + sent.ToString(CultureInfo.CurrentCulture) + " sent, " + pending.ToString(CultureInfo.CurrentCulture) + " waiting"
                    + (needsIt > 0 ? ", " + needsIt.ToString(CultureInfo.CurrentCulture) + " held" : String.Empty)
                    + (beenRefused > 0 ? ", " + beenRefused.ToString(CultureInfo.CurrentCulture) + " with a problem" : String.Empty)
                    + (checking ? " (checking DradeZa…)." : ".");
            if (!string.IsNullOrEmpty(mEyeSuiteStaleSentence))
                line += " " + mEyeSuiteStaleSentence;
            txtEyeSuiteBrowseStatus.Text = line;
        }

        /// <summary>
        /// Applies the last cloud answer known for a patient. Returns true when no new check is needed: the patient has no usable identity, a check is already running, or the answer is still young enough.
        /// </summary>
        private bool ApplyKnownEyeSuiteCloud(EyeSuiteBrowsePatient patient, string? deviceName, long nowUtcTicks)
        {
            // Returning true means this patient is never queued for a cloud check.
            if (!patient.HasUsableIdentity)
                return true;
            bool checkingKnown = mEyeSuiteCheckingPatients.Contains(patient.Key);
            // With no cached answer, a check that is already running gets Unknown facts applied
            // and returns true, so the patient is not queued twice. Otherwise it returns false and
            // the caller queues the patient.
            if (!mEyeSuiteCloudByPatient.TryGetValue(patient.Key, out EyeSuiteKnownCloud? known))
            {
                if (checkingKnown)
                    EyeSuiteBrowse.ApplyCloud(patient,
                        new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Unknown, null, null),
                        deviceName,
                        EyeSuitePhotoDeviceOf);
                return checkingKnown;
            }
            EyeSuiteBrowse.ApplyCloud(patient, known.Facts, deviceName, EyeSuitePhotoDeviceOf);
            // A failed answer and a good answer each have their own maximum age.
            TimeSpan maximumAge = known.Facts.Status == OptosAdvanceCloudPresence.Failed
                ? EyeSuiteFailedAnswerAge
                : EyeSuiteCloudAnswerAge;
            // Ticks are subtracted directly. Example: with an answer age of 5 minutes, an answer
            // fetched 3 minutes ago is still used, while one fetched 6 minutes ago asks for a new
            // check unless a check is already running.
            return checkingKnown || nowUtcTicks - known.FetchedUtcTicks < maximumAge.Ticks;
        }

        /// <summary>
        /// Records a live result and returns the decision basis actually used. A failed check keeps a good answer already known for that person, which from then on lives only as long as a failed answer would.
        /// </summary>
        private EyeSuitePersonCloudFacts RememberEyeSuiteCloud(string key, EyeSuitePersonCloudFacts? facts)
        {
            long nowUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A null result is treated as a failed check.
            if ((facts == null || facts.Status == OptosAdvanceCloudPresence.Failed)
                && mEyeSuiteCloudByPatient.TryGetValue(key, out EyeSuiteKnownCloud? known)
                && known.Facts.Status != OptosAdvanceCloudPresence.Failed)
            {
                // The fetch time is backdated so that the kept answer, which is still judged by
                // EyeSuiteCloudAnswerAge, lives only EyeSuiteFailedAnswerAge longer. Example: with
                // ages of 30 and 2 minutes, the fetch time becomes now minus 28 minutes, leaving 2
                // minutes.
                known.FetchedUtcTicks = nowUtcTicks - EyeSuiteCloudAnswerAge.Ticks + EyeSuiteFailedAnswerAge.Ticks;
                return known.Facts;
            }
            // A null result is stored as a Failed answer with no further facts, so that its
            // shorter age applies.
            EyeSuitePersonCloudFacts basis = facts ?? new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null);
            mEyeSuiteCloudByPatient[key] = new EyeSuiteKnownCloud
            {
                Facts = basis,
                FetchedUtcTicks = nowUtcTicks
            };
            return basis;
        }

        /// <summary>The screen's own copy of a patient, or null for one not on it.</summary>
        private EyeSuitePatientVm? FindEyeSuitePatient(string key)
        {
            // Linear search with ordinal key comparison, the same comparison the merge uses.
            foreach (EyeSuitePatientVm vm in mEyeSuitePatients)
            {
                if (string.Equals(vm.Key, key, StringComparison.Ordinal))
                    return vm;
            }
            return null;
        }

        /// <summary>Starts a patient's recheck clock after a save, unless it is already waiting.</summary>
        private void ScheduleEyeSuiteLookAfterSave(EyeSuitePatientVm vm, long nowUtcTicks)
        {
            // A patient already in the schedule keeps its current look count and due time.
            if (mEyeSuiteRecheckLooks.ContainsKey(vm.Key))
                return;
            // The first look uses count 0. A patient without a usable identity gets no schedule.
            TimeSpan? next = vm.Patient.HasUsableIdentity
                ? EyeSuiteTableRecheck.NextLook(vm.Patient.Cloud, 0, EyeSuitePhotoSentNotShowing(vm))
                : null;
            // NextLook returning null means no recheck, so nothing is scheduled.
            if (!next.HasValue)
            {
                mEyeSuiteRecheckLooks.Remove(vm.Key);
                return;
            }
            // Both dictionaries are written together: the look count starts at 0 and the due time
            // is set from the caller's clock.
            mEyeSuiteRecheckLooks[vm.Key] = 0;
            mEyeSuiteRecheckDue[vm.Key] = nowUtcTicks + next.Value.Ticks;
        }

        private static bool EyeSuitePhotoSentNotShowing(EyeSuitePatientVm vm) =>
            vm != null && vm.Patient != null && EyeSuiteImageBrowse.SentNotShowing(vm.Patient.Photos);

        /// <summary>Sets the next recheck for a waiting patient that has none due yet.</summary>
        private void ScheduleEyeSuiteRecheckIfNotShown(EyeSuitePatientVm vm)
        {
            // Acts only on a patient that has a look count but no due entry.
            if (!mEyeSuiteRecheckLooks.TryGetValue(vm.Key, out int looks) || mEyeSuiteRecheckDue.ContainsKey(vm.Key))
                return;
            // The current look count goes to NextLook. A null result ends the schedule by removing
            // the look count.
            TimeSpan? next = EyeSuiteTableRecheck.NextLook(vm.Patient.Cloud, looks, EyeSuitePhotoSentNotShowing(vm));
            if (!next.HasValue)
            {
                mEyeSuiteRecheckLooks.Remove(vm.Key);
                return;
            }
            // The due time is measured from the present UTC time, not from a caller's clock.
            mEyeSuiteRecheckDue[vm.Key] = DateTimeOffset.UtcNow.UtcDateTime.Ticks + next.Value.Ticks;
        }

        /// <summary>Shows the reason EyeSuite gave for refusing a send on its line and in the send status, for a limited time.</summary>
        private void RefuseEyeSuiteSend(EyeSuiteLineVm line, string text)
        {
            // Keyed by the line key, so a new refusal replaces an earlier one for the same line.
            mEyeSuiteRefusals[line.Key] = new EyeSuiteRefusal
            {
                Text = text,
                UntilUtcTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks + EyeSuiteRefusalShownFor.Ticks
            };
            line.Refusal = text;
            line.Refresh();
            // The send status shows the refusal text followed by the line's log text in brackets.
            txtEyeSuiteSendStatus.Text = text + " (" + line.LogText + ")";
        }

        private void ClearEyeSuiteRefusal(EyeSuiteLineVm line)
        {
            // The line is refreshed only when there was something to clear, either in the map or
            // on the line itself.
            if (mEyeSuiteRefusals.Remove(line.Key) || line.Refusal != null)
            {
                line.Refusal = null;
                line.Refresh();
            }
        }

        /// <summary>Drops refusals whose display time has passed and clears them from the lines and photos showing them.</summary>
        private void ExpireEyeSuiteRefusals()
        {
            // Avoids the scan when no refusals are held.
            if (mEyeSuiteRefusals.Count == 0)
                return;
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // A refusal expires once its UntilUtcTicks is at or before now. Expired keys are
            // collected first and removed afterwards.
            List<string> expired = mEyeSuiteRefusals
                .Where(pair => pair.Value.UntilUtcTicks <= now)
                .Select(pair => pair.Key)
                .ToList();
            if (expired.Count == 0)
                return;
            // Matching is case-insensitive, for both line keys and photo keys.
            HashSet<string> expiredKeys = new HashSet<string>(expired, StringComparer.OrdinalIgnoreCase);
            foreach (string key in expired)
                mEyeSuiteRefusals.Remove(key);
            foreach (EyeSuitePatientVm vm in mEyeSuitePatients)
            {
                foreach (EyeSuiteLineVm line in vm.Lines)
                {
                    if (line.Refusal != null && expiredKeys.Contains(line.Key))
                    {
                        line.Refusal = null;
                        line.Refresh();
                    }
                }
                // Refusals also cover photo keys, so the photos of every visit are checked as
                // well.
                foreach (EyeSuitePhotoLineVm photo in vm.PhotoVisits.SelectMany(visit => visit.Photos))
                {
                    if (photo.Refusal != null && expiredKeys.Contains(photo.Key))
                    {
                        photo.Refusal = null;
                        photo.Refresh();
                    }
                }
            }
        }

        /// <summary>Copies the service's manual send states onto the shown patients, only when they changed since the last time.</summary>
        private void ApplyEyeSuiteManualStates(EyeSuiteConnectorService service)
        {
            // The version is only recorded when patients are shown. With an empty list, the next
            // call that has patients still applies the states.
            int version = service.ManualSendVersion;
            if (version == mEyeSuiteManualVersionSeen || mEyeSuitePatients.Count == 0)
                return;
            mEyeSuiteManualVersionSeen = version;
            IReadOnlyDictionary<string, EyeSuiteManualSend> states = service.GetManualSendStates();
            using (App.EnterUiSection("ConfigPage.EyeSuite.SendStates"))
            {
                foreach (EyeSuitePatientVm vm in mEyeSuitePatients)
                {
                    bool changed = false;
                    foreach (EyeSuiteLineVm line in vm.Lines)
                    {
                        // A key the service no longer has yields null, which clears that line's
                        // manual send if it had one.
                        states.TryGetValue(line.Key, out EyeSuiteManualSend state);
                        if (!SameEyeSuiteManualSend(line.Unit.ManualSend, state))
                        {
                            line.Unit.ManualSend = state;
                            changed = true;
                        }
                    }
                    // Photos are compared as well. The saved flag starts a recheck through
                    // ScheduleEyeSuiteLookAfterSave, which ignores a patient that is already
                    // waiting.
                    if (ApplyEyeSuitePhotoManualStates(vm, states, out bool saved))
                        changed = true;
                    if (saved)
                        ScheduleEyeSuiteLookAfterSave(vm, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    // A patient is refreshed only when a line or photo actually changed.
                    if (changed)
                        vm.Refresh();
                }
            }
        }

        /// <summary>
        /// Two states are equal when both are null, or when State matches and Text is equal
        /// ordinally.
        /// </summary>
        private static bool SameEyeSuiteManualSend(EyeSuiteManualSend? a, EyeSuiteManualSend? b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            return a.State == b.State && string.Equals(a.Text, b.Text, StringComparison.Ordinal);
        }
        #endregion
    }
}
