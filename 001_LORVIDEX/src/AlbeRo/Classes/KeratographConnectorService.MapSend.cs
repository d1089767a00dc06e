/*
 * Decides what happens to one pending Keratograph map in a pass. It finds the map's exam, resolves
 * that exam's identity, checks the caller's date scope and the ledger of earlier sends, and only
 * then hands the PNG to the working folder. Each exit either sets the map's State and
 * NextTryUtcTicks for a later pass, finishes it through DoneWithMapAsync, or parks it through
 * HoldMapAsync. Sends are recorded in the shared ledger and in mSentPictureShas, and mLedgerDirty
 * marks the ledger as changed. Counters are updated with Interlocked calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Matches a waiting map to its exam and hands it over, or holds it back for a later pass.
        /// </summary>
        private async Task<SendOutcome> SendMapAsync(
            PendingMap map,
            IReadOnlyList<KeratographExam> exams,
            KeratographPassContext pass,
            DateTime nowLocal,
            OptosLocalBackfillWindow window,
            DateTime? catchUpSinceLocal)
        {
            // One UTC instant is captured so that every retry time and ledger stamp in this call
            // uses the same value.
            Int64 now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            KeratographExportPackage package = map.Package;
            KeratographExportMatch match = KeratographExports.Find(package, exams);
            // Records which version of the exam list this map was matched against.
            map.ExamsVersion = mExamsVersion;

            // An ambiguous match is never resolved by picking one exam; the message carries the
            // candidate count.
            if (match.Kind == KeratographExportMatchKind.Ambiguous)
            {
                return await HoldMapAsync(map, "ambiguous",
                    match.Candidates.ToString(CultureInfo.InvariantCulture)
                    + " exams fit its patient, time and eye; it is never guessed").ConfigureAwait(false);
            }

            if (match.Kind == KeratographExportMatchKind.NoExam)
            {
                // A map first seen at ticks T keeps waiting, retried after ExportRecheck, while
                // now minus T is below GiveUpAfter. Once its age reaches GiveUpAfter, it is held
                // as "no-exam".
                if (now - map.FirstSeenUtcTicks < KeratographExports.GiveUpAfter.Ticks)
                {
                    map.State = MapState.Waiting;
                    map.NextTryUtcTicks = now + ExportRecheck.Ticks;
                    return SendOutcome.NotYet;
                }

                return await HoldMapAsync(map, "no-exam",
                    "no exam of that patient, eye and time after "
                    + KeratographExports.GiveUpAfter.TotalHours.ToString(CultureInfo.InvariantCulture)
                    + " hours").ConfigureAwait(false);
            }

            KeratographExam exam = match.Exam;
            KeratographIdentity identity = KeratographIdentity.Resolve(exam);
            // An unresolved identity gives null and an empty dictionary is treated the same way,
            // so both hold the map as "exam-held".
            Dictionary<String, String> extracted = identity.IsResolved ? identity.ToExtractedData(pass.DeviceName) : null;
            if (extracted == null || extracted.Count == 0)
            {
                return await HoldMapAsync(map, "exam-held",
                    "its exam is held in the Keratograph's database (" + identity.ParkReason.ToString() + ")").ConfigureAwait(false);
            }

            String examKey = KeratographTransferItem.KeyOf(exam);
            // Maps outside the baseline always pass. A baseline map passes if its exam key is
            // among mArrivals, its exam date falls in the planner's window, or it was written at
            // or after the catch-up start.
            Boolean inScope = !map.InBaseline
                || mArrivals.Contains(examKey)
                || KeratographTransferPlanner.IsInScope(exam.ExamDate, nowLocal, window, catchUpSinceLocal)
                || (catchUpSinceLocal.HasValue && map.WrittenLocal.HasValue && map.WrittenLocal.Value >= catchUpSinceLocal.Value);
            if (!inScope)
            {
                // Outside the caller's range: the map waits where it is until the range opens over it.
                map.State = MapState.Waiting;
                // A map skipped for scope is rechecked after ExportHeldRecheck instead of the
                // ExportRecheck delay used by the other waiting paths.
                map.NextTryUtcTicks = now + ExportHeldRecheck.Ticks;
                await ForgetStoredMapCoreAsync(map).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }

            String sha = map.MapSha;
            String key = KeratographExports.KeyOf(exam);
            // The sent key is derived from both the map's SHA and the extracted identity data.
            String sentKey = KeratographLedger.SentKeyOf(sha, extracted);
            Boolean alreadySent = KeratographPrintouts.IsSent(mLedger, key, sentKey);
            // A picture counts as the same picture only when the ledger shows no send for this key
            // but sentKey is already in mSentPictureShas. The ledger is marked dirty and the
            // counter bumped only when RememberPictureAlreadySent returns true.
            Boolean samePicture = !alreadySent && mSentPictureShas.Contains(sentKey);
            if (samePicture && KeratographLedger.RememberPictureAlreadySent(mLedger, key, now, now))
            {
                mLedgerDirty = true;
                Interlocked.Increment(ref mSamePictureCount);
            }

            // When the key is reserved in the current scope, a reservation under this exam's own
            // working-file stem means the send already exists, so it is recorded as sent. Any
            // other reservation leaves the map Pending for a retry.
            if (!samePicture && !alreadySent && IsReservedInCurrentScope(key))
            {
                String workingStem = Path.GetFileNameWithoutExtension(KeratographExports.WorkingNameOf(exam, sha, WorkingNameMarker));
                if (IsReservedInCurrentScope(key, workingStem))
                {
                    KeratographLedger.RecordPictureSend(mLedger, key, package.MapPng.Length, now, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    mSentPictureShas.Add(sentKey);
                    mLedgerDirty = true;
                    alreadySent = true;
                }
                else
                {
                    map.State = MapState.Pending;
                    map.NextTryUtcTicks = now + ExportRecheck.Ticks;
                    return SendOutcome.NotYet;
                }
            }

            // Both duplicate paths finish the map without a new hand-over.
            if (samePicture || alreadySent)
            {
                await DoneWithMapAsync(map).ConfigureAwait(false);
                return SendOutcome.Handled;
            }

            // The run generation must still be active, auto-save must be on and storage must be
            // authenticated. If any check fails, the map is only retried later.
            if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
            {
                map.State = MapState.Pending;
                map.NextTryUtcTicks = now + ExportRecheck.Ticks;
                return SendOutcome.NotYet;
            }

            Byte[] png = package.MapPng;
            HandOver handOver = new HandOver
            {
                Key = key,
                LogText = "exam " + exam.ExamId.ToString(CultureInfo.InvariantCulture) + " " + EyeWordsOf(exam) + " map",
                WorkingName = KeratographExports.WorkingNameOf(exam, sha, WorkingNameMarker),
                StageSuffix = PictureStageSuffix,
                Bytes = png,
                Sha = sha,
                ExtractedData = extracted,
                OriginFolderPath = mExportFolder?.Path,
                OriginFileName = map.SourceFile,
                ExamDate = exam.ExamDate,
                RecordLedger = () =>
                {
                    // The ledger update is handed over as a callback rather than run here. It
                    // reuses the captured now and sentKey.
                    KeratographLedger.RecordPictureSend(mLedger, key, png.Length, now, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                    mSentPictureShas.Add(sentKey);
                    mLedgerDirty = true;
                }
            };

            SendOutcome outcome = await HandOverToWorkingFolderAsync(handOver, pass.Generation).ConfigureAwait(false);
            // HandedOver and Handled both count as a send. Any other outcome puts the map back to
            // Pending after ExportRecheck, and the outcome is returned to the caller either way.
            if (outcome == SendOutcome.HandedOver || outcome == SendOutcome.Handled)
            {
                Int64 total = Interlocked.Increment(ref mExportsSentCount);
                Interlocked.Exchange(ref mLastExportSentUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks);

                var properties = new Dictionary<String, String>
                {
                    { OwedLane, KeratographLedger.TailOf(examKey) },
                    { "file", map.SourceFile ?? String.Empty },
                    { "form", map.Flat ? "flat" : "zip" },
                    { "examType", package.ExamType ?? String.Empty }
                };
                var metrics = new Dictionary<String, Double>
                {
                    { "bytes", png.Length },
                    { "examAgeMinutes", Math.Floor((DateTime.Now - exam.ExamDate).TotalMinutes) },
                    { "seenToSentSeconds", Math.Round(TimeSpan.FromTicks(DateTimeOffset.UtcNow.UtcDateTime.Ticks - map.FirstSeenUtcTicks).TotalSeconds, 1) },
                    { "total", total }
                };
                App.LogTelemetry("KeratographExportMap", null, properties, metrics);

                await DoneWithMapAsync(map).ConfigureAwait(false);
            }
            else
            {
                map.State = MapState.Pending;
                map.NextTryUtcTicks = now + ExportRecheck.Ticks;
            }

            return outcome;
        }
    }
}
