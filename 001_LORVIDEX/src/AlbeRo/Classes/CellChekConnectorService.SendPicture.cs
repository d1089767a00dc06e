/*
 * Decides, for one picture named by a CellChek exam, whether to send it, skip it, retry it later
 * or record it as already present, and returns a SendOutcome saying which. It checks back-off and
 * earlier handling first, then the file name, then the file's presence, size, settle time and
 * stability while reading, then whether it is a whole JPEG. Outside Again mode it then looks for
 * an identical picture from another exam and asks the cloud whether the picture is already there.
 * Only then does it build a CellChekHandOver for CopyToWorkingFolderAsync. Refused pictures are
 * usually held with a note kind and a recheck time in UTC ticks, and the picture file itself is
 * only read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Garvilia;
using LORVIDEX.Core.Garvilia.Report;
using LORVIDEX.Core.OptosAdvance;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class CellChekConnectorService
    {
        private sealed partial class PictureSend
        {
            /// <summary>
            /// Per-call state built by SendPictureAsync. Its WriteCopyLedger, WriteCloudLedger and
            /// WriteSentLedger methods are passed on as callbacks, so bytes, sha, lastWriteUtcTicks
            /// and identical must be set before any of them runs.
            /// </summary>
            public CellChekConnectorService owner;
            public string key;
            public byte[] bytes;
            public string sha;
            /// <summary>
            /// Ticks of the UTC modified time from the first stat. The reread check proves this
            /// time did not change while the file was read.
            /// </summary>
            public long lastWriteUtcTicks;
            public CellChekIdenticalVerdict identical;
        }

        /// <summary>
        /// Одна картинка CellChek: проверка имени и файла, совпадения, облако, затем передача в очередь.
        /// Файлы CellChek только читаются.
        /// </summary>
        private async Task<SendOutcome> SendPictureAsync(CellChekPassContext pass, CellChekTransferItem item, CellChekSendMode mode)
        {
            PictureSend state = new PictureSend { owner = this, key = item.Key };
            CancellationToken ct = pass.Ct;
            // UTC ticks used as the base for every hold deadline below, for example nowTicks +
            // MissingPictureRecheck.Ticks.
            long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            if (IsBackingOff(state.key, nowTicks))
            {
                return SendOutcome.Skipped;
            }
            if (IsAlreadyHandled(state.key, mode))
            {
                return SendOutcome.Skipped;
            }

            var folder = pass.ImageFolder;
            string fileName = item.EyeResult.CellImageFile;
            // A name that does not belong to this exam and eye is held with the long recheck
            // rather than sent, so a picture is never filed under the wrong exam.
            if (!CellChekReportFiles.IsExamFileName(fileName, item.Exam, item.EyeResult.Eye))
            {
                Hold(state.key, CellChekPictureNoteKind.ForeignFileName, nowTicks + MissingPictureRecheck.Ticks);
                await RecordStageThrottledAsync("cellchek-picture-foreign-name", "CellChek names a picture file that does not belong to this exam; it is not sent. " + LogTextOf(item)).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }

            StorageFile file;
            BasicProperties props;
            long size;
            try
            {
                // TryGetItemAsync yields null for an absent name, and the cast also gives null for
                // a non-file item, so both cases take the missing branch.
                IStorageItem found = await GuardAsync<IStorageItem>(folder.TryGetItemAsync(fileName), PictureReadTimeout, ct, "picture lookup").ConfigureAwait(false);
                file = found as StorageFile;
                if (file == null)
                {
                    // Age uses local DateTime.Now against ExamDate. For an exam 90 seconds old
                    // this returns NotYet with no hold. At 5 minutes the key is held for
                    // NewExamMissingRecheck if the exam is younger than NewExamAge, otherwise for
                    // MissingPictureRecheck.
                    TimeSpan age = DateTime.Now - item.Exam.ExamDate;
                    if (age < TimeSpan.FromMinutes(2))
                    {
                        return SendOutcome.NotYet;
                    }
                    Hold(state.key, CellChekPictureNoteKind.Missing, nowTicks + (age < NewExamAge ? NewExamMissingRecheck : MissingPictureRecheck).Ticks);
                    // Only a newly added key refreshes the count and mLastNewMissingUtcTicks, so
                    // repeated passes over the same missing picture leave the last-new time alone.
                    if (mMissingKeys.Add(state.key))
                    {
                        Interlocked.Exchange(ref mMissingPictureCount, mMissingKeys.Count);
                        mLastNewMissingUtcTicks = nowTicks;
                    }
                    await RecordStageThrottledAsync("cellchek-picture-missing", "A picture CellChek's database names is not in the Image folder; it is looked for again later. missingNow=" + MissingPictureCount.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }
                // The picture exists now, so a key counted as missing earlier is dropped and the
                // stored count is refreshed.
                if (mMissingKeys.Remove(state.key))
                {
                    Interlocked.Exchange(ref mMissingPictureCount, mMissingKeys.Count);
                }

                props = await GuardAsync<BasicProperties>(file.GetBasicPropertiesAsync(), PictureReadTimeout, ct, "picture stat").ConfigureAwait(false);
                size = CheckedSize(props.Size);
                // A zero-byte file older than EmptyPictureAge is held. A younger zero-byte file
                // falls through to the next test and returns NotYet, because it may still be being
                // written.
                if (size == 0 && DateTimeOffset.UtcNow - props.DateModified > EmptyPictureAge)
                {
                    Hold(state.key, CellChekPictureNoteKind.EmptyFile, nowTicks + MissingPictureRecheck.Ticks);
                    await RecordStageThrottledAsync("cellchek-picture-empty", "A CellChek picture file is empty (0 bytes); it is looked at again in 10 minutes. " + LogTextOf(item)).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }
                // A file modified within PictureSettle is not read yet, so a half-written picture
                // is not picked up.
                if (DateTimeOffset.UtcNow - props.DateModified < PictureSettle || size == 0)
                {
                    BackOffIfOld(state.key, props.DateModified, nowTicks);
                    return SendOutcome.NotYet;
                }
                if (size > MaxPictureBytes)
                {
                    Hold(state.key, CellChekPictureNoteKind.TooLarge, nowTicks + MissingPictureRecheck.Ticks);
                    await RecordStageThrottledAsync("cellchek-picture-too-large", "bytes=" + size.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.Skipped;
                }

                // The read is followed by a second stat. If the byte count differs from the first
                // size, or the size or modified time changed, the file was written during the
                // read. For example, a stat of 120000 bytes with 118000 bytes read gives NotYet.
                IBuffer buffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(file), PictureReadTimeout, ct, "picture read").ConfigureAwait(false);
                CryptographicBuffer.CopyToByteArray(buffer, out state.bytes);
                BasicProperties after = await GuardAsync<BasicProperties>(file.GetBasicPropertiesAsync(), PictureReadTimeout, ct, "picture stat").ConfigureAwait(false);
                if (state.bytes == null || state.bytes.Length != size || CheckedSize(after.Size) != size || after.DateModified != props.DateModified)
                {
                    BackOffIfOld(state.key, props.DateModified, nowTicks);
                    return SendOutcome.NotYet;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (CellChekFolderTimeoutException e)
            {
                HoldAfterFailure(state.key, CellChekPictureNoteKind.FolderSlow);
                await SetFailureAsync("folder not answering", "cellchek-folder-not-answering", "what=" + e.What).ConfigureAwait(false);
                return SendOutcome.Failed;
            }
            catch (Exception e)
            {
                HoldAfterFailure(state.key, CellChekPictureNoteKind.ReadFailed);
                await RecordStageThrottledAsync("cellchek-picture-read-failed", "A CellChek picture could not be read; it is skipped for now. " + LogTextOf(item) + " exceptionType=" + e.GetType().Name + " hresult=0x" + e.HResult.ToString("X8", CultureInfo.InvariantCulture)).ConfigureAwait(false);
                return SendOutcome.Skipped;
            }

            // The length test comes first so the three start bytes can be indexed safely. The file
            // must also end as a JPEG, so a truncated file is held instead of being sent.
            if (!(state.bytes.Length >= 4 && state.bytes[0] == 0xFF && state.bytes[1] == 0xD8 && state.bytes[2] == 0xFF && HasJpegEnd(state.bytes)))
            {
                Hold(state.key, CellChekPictureNoteKind.NotWholeJpeg, nowTicks + MissingPictureRecheck.Ticks);
                await RecordStageThrottledAsync("cellchek-picture-not-jpeg", "A CellChek cell picture is not a whole JPEG; it is looked at again in 10 minutes.").ConfigureAwait(false);
                return SendOutcome.Skipped;
            }

            state.sha = Sha256Hex(state.bytes);
            state.lastWriteUtcTicks = props.DateModified.UtcDateTime.Ticks;
            ct.ThrowIfCancellationRequested();
            CellChekExam exam = item.Exam;
            state.identical = CellChekIdenticalVerdict.None;
            // Again mode skips both the identical-picture check and the cloud check, and sends the
            // picture even if a copy already exists.
            if (mode != CellChekSendMode.Again)
            {
                PrimePictureSha(fileName, props.Size, props.DateModified, state.sha);
                try
                {
                    state.identical = await IdenticalPictureVerdictAsync(exam, item.EyeResult.Eye, state.sha, pass).ConfigureAwait(false);
                }
                catch (CellChekFolderTimeoutException e)
                {
                    HoldAfterFailure(state.key, CellChekPictureNoteKind.FolderSlow);
                    await SetFailureAsync("folder not answering", "cellchek-folder-not-answering", "what=" + e.What).ConfigureAwait(false);
                    return SendOutcome.Failed;
                }

                //-- копия уже передаваемой картинки: записать исход без отправки, когда хранитель уже передан или передаётся.
                if (state.identical.IsCopy)
                {
                    CellChekExam keeper = KeeperExamOf(pass, exam, state.identical.KeeperNumber);
                    CellChekEyeResult keeperEye = CellChekIdenticalPictures.EyeOf(keeper, item.EyeResult.Eye);
                    if (keeperEye == null || !IsInOrSaving(CellChekTransferItem.KeyOf(keeper, keeperEye)))
                    {
                        WaitForKeeper(state.key, state.identical.KeeperNumber);
                        return SendOutcome.Skipped;
                    }
                    ClearCopyWait(state.key);
                    if (!await WriteLedgerAsync(state.key, LogTextOf(item), false, state.WriteCopyLedger).ConfigureAwait(false))
                    {
                        return SendOutcome.Skipped;
                    }
                    ClearNote(state.key);
                    await RecordIdenticalSkippedAsync("picture", exam, item.EyeResult.Eye, state.identical.KeeperNumber).ConfigureAwait(false);
                    return SendOutcome.AlreadyInCloud;
                }

                //-- облако: уже загруженную картинку не заливать второй раз.
                CellChekPersonCloudFacts facts;
                try
                {
                    facts = await GuardAsync<CellChekPersonCloudFacts>(OptosAdvanceConnectorService.Instance.GetPersonCloudFactsAsync(exam.LastName, exam.FirstName, exam.DateOfBirth), CloudCheckTimeout, ct, "cloud check").ConfigureAwait(false);
                }
                catch (CellChekFolderTimeoutException)
                {
                    return await HoldForSlowCloudAsync(state.key, "cellchek-cloud-check-slow", "DradeZa's already-there check did not answer in time; nothing was sent.").ConfigureAwait(false);
                }
                // A null answer and a Failed status are both handled like a slow cloud check, so
                // nothing is sent without a cloud answer.
                if (facts == null || facts.Status == OptosAdvanceCloudPresence.Failed)
                {
                    return await HoldForSlowCloudAsync(state.key, "cellchek-cloud-check-failed", "DradeZa's already-there check could not look the patient up; nothing was sent.").ConfigureAwait(false);
                }
                int nearby = CellChekCloudMatch.PicturesOfThisEyeNearby(pass.Exams, exam, item.EyeResult.Eye);
                int needed = CellChekIdenticalPictures.PicturesNeeded(pass.Exams, exam, item.EyeResult.Eye, state.identical.CopyNumbers, IsCopyKey);
                bool inCloud = CellChekCloudMatch.IsAlreadyInCloud(facts, pass.DeviceName, item.EyeResult.Eye, exam.ExamDate, needed);
                // A cloud match is set aside when fewer pictures are needed than lie nearby and
                // the cloud holds too few at this exam's second. With nearby 3, needed 2, one
                // cloud picture at the second and two needed there, inCloud becomes false and the
                // picture is sent.
                if (inCloud && needed < nearby && CellChekIdenticalPictures.CountPicturesAtSecond(facts.Facts, pass.DeviceName, item.EyeResult.Eye, exam.ExamDate) < CellChekIdenticalPictures.PicturesAtSecondNeeded(pass.Exams, exam, item.EyeResult.Eye, state.identical.CopyNumbers, IsCopyKey))
                {
                    inCloud = false;
                }
                if (inCloud)
                {
                    // As with copies, a failed ledger write returns Skipped and keeps the note, so
                    // the next pass decides again.
                    if (!await WriteLedgerAsync(state.key, LogTextOf(item), false, state.WriteCloudLedger).ConfigureAwait(false))
                    {
                        return SendOutcome.Skipped;
                    }
                    ClearNote(state.key);
                    long skipped = Interlocked.Increment(ref mCloudSkippedCount);
                    await RecordStageThrottledAsync("cellchek-cloud-skip", "Pictures the cloud already held were not copied again. skippedSoFar=" + skipped.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    return SendOutcome.AlreadyInCloud;
                }
            }

            // Run generation, auto-save and authentication are checked right before handing over,
            // because the awaits above may have let them change. Any of these failing returns
            // NotYet.
            if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
            {
                return SendOutcome.NotYet;
            }
            Dictionary<string, string> extracted = item.Identity.ToExtractedData(pass.DeviceName);
            // Without extracted identity data there is nothing to file the picture under, so it is
            // skipped without a hold.
            if (extracted == null)
            {
                return SendOutcome.Skipped;
            }
            CellChekHandOver handOver = new CellChekHandOver
            {
                Key = state.key,
                LogText = LogTextOf(item),
                WorkingName = CellChekTransferItem.WorkingNameOf(item.Exam, item.EyeResult, WorkingNameMarker, mode == CellChekSendMode.Again ? state.sha : null),
                StageSuffix = PictureStageSuffix,
                Bytes = state.bytes,
                Sha = state.sha,
                ExtractedData = extracted,
                OriginFolderPath = folder.Path,
                OriginFileName = fileName,
                ExamDate = item.Exam.ExamDate,
                RecordLedger = state.WriteSentLedger
            };
            SendOutcome outcome = await CopyToWorkingFolderAsync(handOver, pass.Generation).ConfigureAwait(false);
            // Only a Failed copy adds a hold. NotYet and the other outcomes are returned
            // unchanged, so they are retried on the next pass.
            if (outcome == SendOutcome.Failed)
            {
                HoldAfterFailure(state.key, CellChekPictureNoteKind.CopyFailed);
            }
            return outcome;
        }
    }
}
