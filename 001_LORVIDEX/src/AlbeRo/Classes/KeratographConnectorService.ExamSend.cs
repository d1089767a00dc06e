/*
 * Takes one exam entry from a Keratograph pass and decides its fate: the exam file is found in the
 * exam folder, read only when its size and modified time match before and after the read, parsed
 * off-thread, and then either recorded in the ledger as holding no picture, held with a note for a
 * later recheck, or split into pictures that are handed to the working folder one by one. The
 * ledger, the settle tracker and the in-memory sets of missing keys and sent picture hashes are
 * shared with the rest of the partial class. The exam is recorded as done only after every picture
 * key is sent or reserved, so an interrupted pass resumes with the pictures still outstanding.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using CSJ2K;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using LORVIDEX.Core.Oculus;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// The returned SendOutcome tells the caller what happened: NotYet means look again on a
        /// later pass, Skipped means held, ledgered or deliberately passed over, Failed means a
        /// folder or copy failure, and Handled or HandedOver mean the exam is finished.
        /// </summary>
        private async Task<SendOutcome> SendExamAsync(KeratographTransferItem item, KeratographPassContext pass)
        {
            StorageFile exam_file = null;
            BasicProperties exam_stat = null;
            KeratographExamFileResult parsed = null;
            byte[] bytes = null;
            var file_key = item.Key;
            var ct = pass.Ct;
            // One UTC tick value is taken up front and used for every hold and back-off deadline
            // set during this call.
            var now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            // Entries under back-off or already in the ledger return before any file access.
            if (IsBackingOff(file_key, now) || IsLedgered(file_key)) return SendOutcome.Skipped;
            // The database name is trimmed so that surrounding spaces do not make the lookup miss
            // the file.
            var bitmap_file_name = item.Exam.BitmapFile.Trim();
            try
            {
                // TryGetItemAsync yields null when nothing has that name; a folder with that name
                // also fails the StorageFile pattern below and is treated as missing.
                var found_item = await GuardAsync(
                    pass.ExamFolder.TryGetItemAsync(bitmap_file_name),
                    ExamFileReadTimeout, ct, "exam file lookup").ConfigureAwait(false);
                if (found_item is not StorageFile found_file)
                {
                    // Within NewExamFileGrace of the exam date the file may simply not be written
                    // yet, so it returns NotYet with no note.
                    var missing_age = DateTime.Now - item.Exam.ExamDate;
                    if (missing_age < NewExamFileGrace) return SendOutcome.NotYet;
                    // Younger exams (under NewExamAge) are rechecked on the shorter
                    // NewExamMissingRecheck interval, older ones on MissingExamRecheck.
                    Hold(file_key, KeratographExamNoteKind.Missing,
                        now + (missing_age < NewExamAge ? NewExamMissingRecheck : MissingExamRecheck).Ticks);
                    // HashSet.Add is true only the first time, so the missing count and the
                    // last-new-missing time change once per key, not on every pass.
                    if (mMissingKeys.Add(file_key))
                    {
                        Interlocked.Exchange(ref mMissingExamCount, mMissingKeys.Count);
                        mLastNewMissingUtcTicks = now;
                    }
                    await RecordThrottledStageAsync("keratograph-exam-file-missing",
                        "An exam file the Keratograph's database names is not in the exam folder; it is looked for again later. missingNow=" +
                        MissingExamCount.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }
                exam_file = found_file;
                // A file that reappears leaves the missing set and the published count is
                // refreshed.
                if (mMissingKeys.Remove(file_key)) Interlocked.Exchange(ref mMissingExamCount, mMissingKeys.Count);
                var stat = await GuardAsync(
                    found_file.GetBasicPropertiesAsync(),
                    ExamFileReadTimeout, ct, "exam file stat").ConfigureAwait(false);
                exam_stat = stat;
                var first_size = CheckedSize(stat.Size);
                // Oversized files are held before any read, so their bytes are never loaded.
                if (first_size > MaxExamFileBytes)
                {
                    Hold(file_key, KeratographExamNoteKind.TooLarge, now + MissingExamRecheck.Ticks);
                    await RecordThrottledStageAsync("keratograph-exam-file-too-large",
                        $"{LogTextOf(item)} bytes={first_size.ToString(CultureInfo.InvariantCulture)}").ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }
                var first_modified = stat.DateModified.UtcDateTime.Ticks;
                // The settle tracker compares this size and modified time with earlier
                // observations of the same key; Wait means not yet stable and GaveUp means it
                // never became stable.
                var settle_verdict = mSettle.Observe(file_key, first_size, first_modified, now);
                if (settle_verdict == KeratographSettleVerdict.GaveUp)
                {
                    Hold(file_key, KeratographExamNoteKind.NeverSettled, now + MissingExamRecheck.Ticks);
                    await RecordThrottledStageAsync("keratograph-exam-file-never-settled",
                        "An exam file kept changing or never read whole for 30 minutes; it is held and looked at again in 10 minutes. " +
                        LogTextOf(item)).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }
                if (settle_verdict == KeratographSettleVerdict.Wait)
                {
                    BackOffIfOld(file_key, stat.DateModified, now);
                    return SendOutcome.NotYet;
                }
                var buffer = await GuardAsync(
                    FileIO.ReadBufferAsync(found_file),
                    ExamFileReadTimeout, ct, "exam file read").ConfigureAwait(false);
                // The WinRT buffer is copied into a byte array for hashing and parsing.
                CryptographicBuffer.CopyToByteArray(buffer, out bytes);
                var final_stat = await GuardAsync(
                    found_file.GetBasicPropertiesAsync(),
                    ExamFileReadTimeout, ct, "exam file stat").ConfigureAwait(false);
                // A second stat after the read catches a file still being written: for example, a
                // first stat of 1,000,000 bytes followed by a read of 900,000 bytes, or a changed
                // modified time, discards the bytes as NotYet.
                if (bytes == null
                    || bytes.Length != first_size
                    || CheckedSize(final_stat.Size) != first_size
                    || final_stat.DateModified != stat.DateModified)
                {
                    BackOffIfOld(file_key, stat.DateModified, now);
                    return SendOutcome.NotYet;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (KeratographFolderTimeoutException timeOut)
            {
                // A folder timeout holds the exam, sets the connector failure state and returns
                // Failed rather than Skipped.
                HoldAfterFailure(file_key, KeratographExamNoteKind.FolderSlow);
                await SetFailureAsync("folder not answering", "keratograph-folder-not-answering", "what=" + timeOut.What).ConfigureAwait(false);
                return SendOutcome.Failed;
            }
            catch (Exception ex)
            {
                // Any other read error holds the exam and logs the exception type and HRESULT.
                HoldAfterFailure(file_key, KeratographExamNoteKind.ReadFailed);
                await RecordThrottledStageAsync("keratograph-exam-file-read-failed",
                    "A Keratograph exam file could not be read; it is skipped for now. " + LogTextOf(item) + " exceptionType=" + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }
            // Parsing runs on the thread pool under its own timeout; cancellation is rethrown,
            // while every other parse error holds the exam.
            try { parsed = await GuardAsync(
                Task.Run(() => KeratographExamFile.Read(bytes), ct),
                ExamFileParseTimeout, ct, "exam file parse").ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                HoldAfterFailure(file_key, KeratographExamNoteKind.ReadFailed);
                await RecordThrottledStageAsync("keratograph-exam-file-read-failed",
                    "A Keratograph exam file could not be looked through; it is skipped for now. " + LogTextOf(item) + " exceptionType=" + ex.GetType().Name).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }
            // The file counts as whole once it has been quiet for at least QuietAge since its last
            // modification; NoPicture and unreadable verdicts are trusted only then, and otherwise
            // NotWhole keeps the settle tracker waiting.
            var whole = DateTimeOffset.UtcNow - exam_stat.DateModified >= KeratographExamFileSettle.QuietAge;
            var modified = exam_stat.DateModified.UtcDateTime.Ticks;
            switch (parsed.Kind)
            {
                case KeratographExamFileKind.NoPicture:
                    if (!whole)
                    {
                        mSettle.NotWhole(file_key);
                        return SendOutcome.NotYet;
                    }
                    // If the ledger write fails the exam is skipped and nothing is counted, so a
                    // later pass tries again.
                    if (!await TryWriteLedgerAsync(file_key, () => KeratographLedger.RememberNoPicture(mLedger, file_key, bytes.Length, modified, DateTimeOffset.UtcNow.UtcDateTime.Ticks), false, LogTextOf(item)).ConfigureAwait(false)) return SendOutcome.Skipped;
                    ClearNote(file_key);
                    var no_picture_count = Interlocked.Increment(ref mNoPictureCount);
                    await RecordThrottledStageAsync("keratograph-exam-no-picture",
                        "An exam file holds no picture this connector can read (an old Keratograph exam); it is counted, not sent. " + LogTextOf(item) + " detail=" + parsed.Detail + " soFar=" + no_picture_count.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.Handled;
                // Incomplete is always NotYet, even for a quiet file.
                case KeratographExamFileKind.Incomplete:
                    mSettle.NotWhole(file_key);
                    BackOffIfOld(file_key, exam_stat.DateModified, now);
                    return SendOutcome.NotYet;
                default:
                    if (!whole)
                    {
                        mSettle.NotWhole(file_key);
                        return SendOutcome.NotYet;
                    }
                    // Damaged keeps its own note kind; every other unmatched kind is noted as
                    // NotRecognized.
                    var note_kind = parsed.Kind == KeratographExamFileKind.Damaged ? KeratographExamNoteKind.Damaged : KeratographExamNoteKind.NotRecognized;
                    Hold(file_key, note_kind, now + MissingExamRecheck.Ticks);
                    // Settle state is dropped so that observation starts fresh after the hold
                    // ends.
                    mSettle.Forget(file_key);
                    await RecordThrottledStageAsync("keratograph-exam-file-unreadable",
                        "A Keratograph exam file does not read whole; it is held and looked at again in 10 minutes. " + LogTextOf(item) + " kind=" + parsed.Kind + " detail=" + parsed.Detail).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                case KeratographExamFileKind.PicturesPresent:
                    break;
            }
            // A stale pass generation, disabled auto-save or a missing sign-in stop the send
            // before any picture is copied, leaving the whole exam for a later pass.
            if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated()) return SendOutcome.NotYet;
            var extracted_data = item.Identity.ToExtractedData(pass.DeviceName);
            if (extracted_data == null) return SendOutcome.Skipped;
            long handed_total = 0;
            var stored = 0;
            // Picture ids are 1-based (p + 1), and each picture key combines the file key with
            // that id.
            for (var p = 0; p < parsed.ToSend.Count; p++)
            {
                ct.ThrowIfCancellationRequested();
                var id = p + 1;
                var picture_key = KeratographLedger.PictureKeyOf(file_key, id);
                // Pictures already in the ledger or reserved in the current scope are skipped, so
                // a rerun after a partial send copies only what remains.
                if (KeratographLedger.IsPictureSent(mLedger, picture_key) || IsReservedInCurrentScope(picture_key)) continue;
                var picture = parsed.ToSend[p];
                var sha = Sha256Hex(picture.Bytes);
                // The sent key pairs the picture hash with the patient data, so identical bytes
                // already sent for the same patient are ledgered as already sent instead of copied
                // again.
                var sent_key = KeratographLedger.SentKeyOf(sha, extracted_data);
                if (mSentPictureShas.Contains(sent_key))
                {
                    if (!await TryWriteLedgerAsync(picture_key, () => KeratographLedger.RememberPictureAlreadySent(mLedger, picture_key, modified, DateTimeOffset.UtcNow.UtcDateTime.Ticks), false, LogTextOf(item)).ConfigureAwait(false)) return SendOutcome.Skipped;
                    Interlocked.Increment(ref mSamePictureCount);
                    continue;
                }
                // RecordLedger is passed to the hand-over; it writes the picture send to the
                // ledger and adds the sent key to the in-memory set.
                var hand = new HandOver
                {
                    Key = picture_key,
                    LogText = LogTextOf(item) + " picture " + id.ToString(CultureInfo.InvariantCulture),
                    WorkingName = KeratographTransferItem.WorkingNameOf(item.Exam, id, WorkingNameMarker),
                    Bytes = picture.Bytes,
                    Sha = sha,
                    ExtractedData = extracted_data,
                    OriginFolderPath = pass.ExamFolder.Path,
                    OriginFileName = bitmap_file_name,
                    ExamDate = item.Exam.ExamDate,
                    RecordLedger = () => { KeratographLedger.RecordPictureSend(mLedger, picture_key, picture.Bytes.Length, modified, sent_key, DateTimeOffset.UtcNow.UtcDateTime.Ticks); mSentPictureShas.Add(sent_key); }
                };
                var hand_over_outcome = await HandOverToWorkingFolderAsync(hand, pass.Generation).ConfigureAwait(false);
                if (hand_over_outcome == SendOutcome.Failed)
                {
                    // A failed copy holds the whole exam, not just the one picture.
                    HoldAfterFailure(item.Key, KeratographExamNoteKind.CopyFailed);
                    return hand_over_outcome;
                }
                // Any outcome other than HandedOver or Handled is returned unchanged and ends the
                // loop.
                if (hand_over_outcome != SendOutcome.HandedOver && hand_over_outcome != SendOutcome.Handled) return hand_over_outcome;
                // Only HandedOver pictures count: two pictures of 40,000 and 60,000 bytes give
                // stored 2 and handed_total 100,000.
                if (hand_over_outcome == SendOutcome.HandedOver)
                {
                    stored++;
                    handed_total = handed_total + picture.Bytes.Length;
                }
            }
            // Every picture id is checked again; one that is neither sent nor reserved keeps the
            // exam from being recorded as done.
            for (var p = 1; p <= parsed.ToSend.Count; p++)
            {
                var picture_key = KeratographLedger.PictureKeyOf(file_key, p);
                if (!KeratographLedger.IsPictureSent(mLedger, picture_key) && !IsReservedInCurrentScope(picture_key))
                    return SendOutcome.NotYet;
            }
            var file_sha = Sha256Hex(bytes);
            // Exam sizes are optional; when present, the size is recorded and the collection is
            // marked changed.
            if (mExamSizes != null)
            {
                mExamSizes.Record(file_key, bytes.Length);
                mExamSizesDirty = true;
            }
            if (!await TryWriteLedgerAsync(file_key, () => KeratographLedger.RecordExamDone(mLedger, file_key, handed_total, modified, file_sha, DateTimeOffset.UtcNow.UtcDateTime.Ticks), true, LogTextOf(item)).ConfigureAwait(false)) return SendOutcome.Skipped;
            ClearNote(file_key);
            // A stored value of zero means no picture was newly copied; the exam is finished but
            // not counted as sent.
            if (stored == 0) return SendOutcome.Handled;
            // The eye-not-set count covers only exams that actually stored pictures.
            if (item.Exam.EyeNotSet)
            {
                Interlocked.Increment(ref mEyeNotSetCount);
                await RecordThrottledStageAsync("keratograph-eye-not-set",
                    "An exam went with its eye filed as OU: eye not set in the Keratograph, filed as OU. " + LogTextOf(item)).ConfigureAwait(false);
            }
            var sent = Interlocked.Increment(ref mSentExamCount);
            await RecordThrottledStageAsync("keratograph-ingested",
                "Keratograph pictures copied into the Working pipeline with their patient. exams=" + sent.ToString(CultureInfo.InvariantCulture) + " pictures=" + SentPictureCount.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return SendOutcome.HandedOver;
        }

    }
}
