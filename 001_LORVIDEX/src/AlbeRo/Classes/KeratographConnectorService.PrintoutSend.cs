/*
 * Decides what to do with one Keratograph printout PDF or screen picture found in the printout
 * folder: send it, wait, skip it or hold it. The decision is recorded in the file's PrintoutLook.
 * The file's name is parsed and matched to an exam, then the exam's identity and the file's scope
 * are checked. After that the file is stat'ed, let settle, read and verified, and for JPG screens
 * its .EMR sidecar is cross-checked. Finally it is deduplicated against the ledger and handed to
 * the working folder. The method shares mLedger, mSentPictureShas, mSettle, mLedgerDirty and
 * several counters with the rest of the service, and every exit sets the look's state or next try
 * time.
 */
using LORVIDEX.Core.Oculus;
using LORVIDEX.Core.OptosLocal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
	public sealed partial class KeratographConnectorService
	{
		/// <summary>
		/// Returns Skipped for looks already Sent or out of scope, NotYet when it should be retried
		/// later, and Handled or the hand-over's outcome when the file is sent. Otherwise it
		/// returns whatever the park and hold helpers return.
		/// </summary>
		private async Task<SendOutcome> SendPrintoutAsync(PrintoutLook look, string fileName, List<KeratographExam> exams, KeratographPassContext pass, DateTime nowLocal, OptosLocalBackfillWindow window, DateTime? catchUpSinceLocal)
		{
			CancellationToken ct = pass.Ct;
			// One UTC instant is taken for the whole call, so every give-up, recheck and next-try
			// time below is measured from the same now.
			long nowTicks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
			if (look.State == KeratographPrintoutState.Sent)
			{
				return SendOutcome.Skipped;
			}
			// These flags are set before any exit, so every return path below leaves the look
			// marked as examined and not parked by an earlier pass.
			look.Parked = false;
			look.Looked = true;
			string verdict = PrintoutVerdictOf(fileName, exams, null, nowLocal, window, catchUpSinceLocal);
			KeratographPrintoutName pdfName = null;
			KeratographScreenName screen = null;
			// Only an extension equal to PrintoutStageSuffix, ignoring case, makes a printout.
			// Every other extension goes through the screen-name parser.
			bool isScreen = !string.Equals(Path.GetExtension(fileName), PrintoutStageSuffix, StringComparison.OrdinalIgnoreCase);
			if (isScreen ? !KeratographScreenName.TryParse(fileName, out screen) : !KeratographPrintoutName.TryParse(fileName, out pdfName))
			{
				return await ParkHeldPrintoutAsync(look, fileName, KeratographPrintoutState.NameNotRead, verdict, isScreen ? "its name is not one the Keratograph gives a screen picture (Last_First_Right|Left_date-time_screen.jpg, or ID_date_time_KERATOGRAPH_R|L_nn.png)" : "its name is not the Keratograph's printout name (Last_First_Right|Left_date-time_screen.pdf)").ConfigureAwait(false);
			}
			// Screens and printouts use different matchers, but both yield one exam, none, or an
			// ambiguous candidate count.
			KeratographPrintoutMatch match = isScreen ? KeratographScreens.Find(screen, exams) : KeratographPrintoutMatch.Find(pdfName, exams);
			if (match.Kind == KeratographPrintoutMatchKind.Ambiguous)
			{
				// An ambiguous match is parked with the candidate count in its reason, and no exam
				// is picked.
				return await ParkHeldPrintoutAsync(look, fileName, KeratographPrintoutState.Ambiguous, verdict, string.Concat(match.Candidates.ToString(CultureInfo.InvariantCulture), " exams fit its name, time and eye; it is never guessed")).ConfigureAwait(false);
			}
			look.NoExamYet = (match.Kind == KeratographPrintoutMatchKind.NoExam);
			if (match.Kind == KeratographPrintoutMatchKind.NoExam)
			{
				// A missing exam is waited for until GiveUpAfter has passed since the file was
				// first seen. For example, first seen at T, it is retried until T plus GiveUpAfter
				// and then parked as NoExam.
				bool givenUp = nowTicks - look.FirstSeenUtcTicks >= KeratographPrintouts.GiveUpAfter.Ticks;
				look.InScope = true;
				if (!givenUp)
				{
					look.State = KeratographPrintoutState.Waiting;
					ParkPrintout(look, verdict, look.FirstSeenUtcTicks + KeratographPrintouts.GiveUpAfter.Ticks);
					await TellHeldOnceAsync(look, fileName, "no exam of that patient, eye and time in the Keratograph's database yet; tried again whenever it changes").ConfigureAwait(false);
					return SendOutcome.NotYet;
				}
				return await ParkHeldPrintoutAsync(look, fileName, KeratographPrintoutState.NoExam, verdict, "no exam of that patient, eye and time after " + KeratographPrintouts.GiveUpAfter.TotalHours.ToString(CultureInfo.InvariantCulture) + " hours").ConfigureAwait(false);
			}
			KeratographExam exam = match.Exam;
			var identity = KeratographIdentity.Resolve(exam);
			// An unresolved identity whose reason is NoEyeOrDate is let through here. If it yields
			// no patient data, the empty ExtractedData check before hand-over parks it instead.
			if (!identity.IsResolved && identity.ParkReason != KeratographParkReason.NoEyeOrDate)
			{
				return await ParkHeldPrintoutAsync(look, fileName, KeratographPrintoutState.ExamHeld, verdict, "its exam is held in the Keratograph's database (" + identity.ParkReason.ToString() + ")").ConfigureAwait(false);
			}
			string screenKey = isScreen ? KeratographScreens.KeyOf(exam, screen) : null;
			string idVerdict = null;
			string owedKey = KeratographTransferItem.KeyOf(exam);
			// The scope start is the earlier of the catch-up start and the look's baseline start.
			// For example, catch-up 08:00 and baseline 06:00 give 06:00, and a null catch-up
			// leaves the baseline alone.
			DateTime? since = catchUpSinceLocal;
			if (look.BaselineSinceLocal.HasValue && (!since.HasValue || look.BaselineSinceLocal.Value < since.Value))
			{
				since = look.BaselineSinceLocal;
			}
			bool inScope;
			// A look counts as in scope if it was kept in scope last time, is not from the
			// baseline, has its exam in mArrivals, or has an exam date the planner accepts. Only
			// the rest fall back to comparing the file's creation time with the scope start.
			if (!look.KeptInScope && look.InBaseline && !mArrivals.Contains(owedKey) && !KeratographTransferPlanner.IsInScope(exam.ExamDate, nowLocal, window, catchUpSinceLocal))
			{
				if (since.HasValue && look.File != null)
				{
					inScope = look.File.DateCreated.LocalDateTime >= since.Value;
				}
				else
				{
					inScope = false;
				}
			}
			else
			{
				inScope = true;
			}
			// As a second chance, the file's last-modified time is compared with the scope start.
			// The stat is cached and only repeated once PrintoutWriteTimeRecheck has passed, and
			// the same stat refreshes the watch fields.
			if (!inScope && since.HasValue && look.File != null)
			{
				if (!look.WrittenLocal.HasValue || nowTicks - look.WrittenCheckedUtcTicks >= PrintoutWriteTimeRecheck.Ticks)
				{
					mPrintoutScopeStats++;
					BasicProperties written = await GuardAsync<BasicProperties>(look.File.GetBasicPropertiesAsync(), ShortStatTimeout, ct, "printout stat").ConfigureAwait(false);
					look.WrittenLocal = written.DateModified.LocalDateTime;
					look.WrittenCheckedUtcTicks = nowTicks;
					look.WatchSize = CheckedSize(written.Size);
					look.WatchLastWriteUtcTicks = written.DateModified.UtcDateTime.Ticks;
					look.WatchedUtcTicks = nowTicks;
				}
				inScope = look.WrittenLocal.Value >= since.Value;
			}
			look.InScope = inScope;
			// The result is latched, so a look found in scope skips the scope tests on later
			// passes.
			look.KeptInScope = inScope;
			if (!look.InScope)
			{
				look.State = KeratographPrintoutState.Waiting;
				// Out-of-scope looks are parked with no deadline (long.MaxValue) and reported as
				// Skipped.
				ParkPrintout(look, verdict, long.MaxValue);
				return SendOutcome.Skipped;
			}
			// A screen already held because its name's patient ID differs is re-held before any
			// file read, while the ID check still says the same.
			if (isScreen && look.State == KeratographPrintoutState.Ambiguous && look.ScreenHeldReason == "id-differs" && KeratographScreens.IdCheck(screen, exam, exams) == "differs")
			{
				return await HoldScreenAsync(look, fileName, screen, "id-differs", "the patient ID in its name is not this exam's patient's; it is never guessed", verdict).ConfigureAwait(false);
			}
			StorageFile file = look.File;
			mPrintoutFileCalls++;
			BasicProperties props = await GuardAsync<BasicProperties>(file.GetBasicPropertiesAsync(), ExamFileReadTimeout, ct, "printout stat").ConfigureAwait(false);
			long size = CheckedSize(props.Size);
			long lastWrite = props.DateModified.UtcDateTime.Ticks;
			// The prefix keeps printout and screen entries with the same file name apart in
			// mSettle.
			string fileKey = (isScreen ? "scr|" : "pdf|") + fileName;
			// Screens are capped at 32 MB (33554432 bytes), and printouts at MaxPrintoutBytes.
			if (size > (isScreen ? 33554432L : MaxPrintoutBytes))
			{
				return await HoldPrintoutContentAsync(look, fileName, fileKey, size, lastWrite, "too-big", isScreen ? "larger than 32 MB" : "larger than 64 MB").ConfigureAwait(false);
			}
			if (isScreen)
			{
				OptosLocalSeenLedgerRow screenRow;
				// A screen whose ledger row under its exam key has the same last write time is
				// taken as sent without reading it. UploadedBytes comes from that row.
				if (mLedger != null && mLedger.TryGet(screenKey, out screenRow) && screenRow.LastWriteUtcTicks == lastWrite)
				{
					look.State = KeratographPrintoutState.Sent;
					look.Size = size;
					look.LastWriteUtcTicks = lastWrite;
					look.UploadedBytes = screenRow.SizeBytes;
					ParkSentPrintout(look, verdict, size, lastWrite, nowTicks);
					RememberSentScreen(fileName, look, file);
					return SendOutcome.Handled;
				}
				// The ID verdict is kept for the telemetry sent after a successful hand-over.
				idVerdict = KeratographScreens.IdCheck(screen, exam, exams);
				if (idVerdict == "differs")
				{
					return await HoldScreenAsync(look, fileName, screen, "id-differs", "the patient ID in its name is not this exam's patient's; it is never guessed", verdict).ConfigureAwait(false);
				}
			}
			// mSettle watches size and last write across passes. When the file is not yet ready,
			// WhenNotReady turns that into a hold or a wait, using the not-whole size and time
			// remembered below.
			KeratographSettleVerdict settle = mSettle.Observe(fileKey, size, lastWrite, nowTicks);
			if (settle != KeratographSettleVerdict.Ready)
			{
				switch (KeratographPrintouts.WhenNotReady(settle, size, lastWrite, nowTicks, look.NotWholeSize, look.NotWholeLastWriteUtcTicks))
				{
				case KeratographPrintoutNotReady.HoldEmpty:
					return await HoldPrintoutContentAsync(look, fileName, fileKey, size, lastWrite, "empty", "it is empty (0 bytes) and has not changed for 2 minutes").ConfigureAwait(false);
				case KeratographPrintoutNotReady.HoldNotWhole:
					return await HoldPrintoutContentAsync(look, fileName, fileKey, size, lastWrite, "not-whole", isScreen ? "not a whole picture" : "not a whole PDF").ConfigureAwait(false);
				case KeratographPrintoutNotReady.HoldNeverSettled:
					// A file that never settled is held with -1 for size and last write, since no
					// stable values exist.
					return await HoldPrintoutContentAsync(look, fileName, fileKey, -1L, -1L, "never-settled", "it kept changing for " + KeratographExamFileSettle.GiveUpAfter.TotalMinutes.ToString(CultureInfo.InvariantCulture) + " minutes").ConfigureAwait(false);
				default:
					if (look.State == KeratographPrintoutState.Sent && look.HeldSize >= 0L && (size != look.HeldSize || lastWrite != look.HeldLastWriteUtcTicks))
					{
						ReleasePrintedAgain(look, nowTicks);
					}
					if (look.State != KeratographPrintoutState.Sent)
					{
						look.State = KeratographPrintoutState.Waiting;
					}
					look.NextTryUtcTicks = nowTicks + ((look.State == KeratographPrintoutState.Sent) ? PrintoutGaveUpRecheck : KeratographExamFileSettle.MinPollGap).Ticks;
					return SendOutcome.NotYet;
				}
			}
			// The whole file is read, then stat'ed again. A length mismatch, or a size or modified
			// time that changed during the read, means it is still being written, so it is retried
			// after MinPollGap.
			IBuffer buffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(file), ExamFileReadTimeout, ct, "printout read").ConfigureAwait(false);
			byte[] bytes;
			CryptographicBuffer.CopyToByteArray(buffer, out bytes);
			BasicProperties propsAfterRead = await GuardAsync<BasicProperties>(file.GetBasicPropertiesAsync(), ExamFileReadTimeout, ct, "printout stat").ConfigureAwait(false);
			if (bytes == null || bytes.Length != size || CheckedSize(propsAfterRead.Size) != size || propsAfterRead.DateModified != props.DateModified)
			{
				look.State = KeratographPrintoutState.Waiting;
				look.NextTryUtcTicks = nowTicks + KeratographExamFileSettle.MinPollGap.Ticks;
				return SendOutcome.NotYet;
			}
			// A file that fails the content check is first reported to mSettle as not whole. It
			// keeps waiting while it was modified less than QuietAge ago, and is held as not-whole
			// once it has gone quiet.
			if (isScreen ? !KeratographScreens.IsWholePicture(bytes, screen.Extension) : !KeratographPrintouts.IsWholePdf(bytes))
			{
				mSettle.NotWhole(fileKey);
				if (DateTimeOffset.UtcNow - props.DateModified < KeratographExamFileSettle.QuietAge)
				{
					look.State = KeratographPrintoutState.Waiting;
					// The incomplete size and write time are remembered so WhenNotReady can
					// recognise the same unfinished content on a later pass.
					look.NotWholeSize = size;
					look.NotWholeLastWriteUtcTicks = lastWrite;
					look.NextTryUtcTicks = nowTicks + KeratographExamFileSettle.MinPollGap.Ticks;
					return SendOutcome.NotYet;
				}
				return await HoldPrintoutContentAsync(look, fileName, fileKey, size, lastWrite, "not-whole", isScreen ? "not a whole picture" : "not a whole PDF").ConfigureAwait(false);
			}
			mSettle.Forget(fileKey);
			string emrVerdict = "none";
			// Only screens from the JPG source look for a sidecar with the same base name and an
			// .EMR extension in the printout folder.
			if (isScreen && screen.Source == KeratographScreenSource.Jpg && mPrintoutFolder != null)
			{
				IStorageItem emrItem = await GuardAsync<IStorageItem>(mPrintoutFolder.TryGetItemAsync(Path.GetFileNameWithoutExtension(fileName) + ".EMR"), FolderLookupTimeout, ct, "screen EMR lookup").ConfigureAwait(false);
				StorageFile emrFile = emrItem as StorageFile;
				if (emrFile != null)
				{
					KeratographEmr emr = null;
					bool emrFresh = false;
					try
					{
						BasicProperties emrProps = await GuardAsync<BasicProperties>(emrFile.GetBasicPropertiesAsync(), ExamFileReadTimeout, ct, "screen EMR stat").ConfigureAwait(false);
						long emrSize = CheckedSize(emrProps.Size);
						long emrLastWrite = emrProps.DateModified.UtcDateTime.Ticks;
						// EmrSeenUtcTicks only moves when the EMR's size or write time changes, so
						// it records when this version of the sidecar was first seen.
						if (emrSize != look.EmrSize || emrLastWrite != look.EmrLastWriteUtcTicks)
						{
							look.EmrSize = emrSize;
							look.EmrLastWriteUtcTicks = emrLastWrite;
							look.EmrSeenUtcTicks = nowTicks;
						}
						// A modified time in the future gives a negative age. Freshness is then
						// measured from when this version was first seen, instead of from the
						// file's own timestamp.
						TimeSpan emrAge = DateTimeOffset.UtcNow - emrProps.DateModified;
						if (emrAge >= TimeSpan.Zero)
						{
							emrFresh = emrAge < KeratographExamFileSettle.QuietAge;
						}
						else
						{
							emrFresh = nowTicks - look.EmrSeenUtcTicks < KeratographExamFileSettle.QuietAge.Ticks;
						}
						// Only EMRs of 1 to 65536 bytes are read. Anything else leaves emr null
						// and is treated as unreadable.
						if (emrSize > 0L && emrSize <= 65536L)
						{
							IBuffer emrBuffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(emrFile), ExamFileReadTimeout, ct, "screen EMR read").ConfigureAwait(false);
							byte[] emrBytes;
							CryptographicBuffer.CopyToByteArray(emrBuffer, out emrBytes);
							KeratographEmr.TryParse(emrBytes, out emr);
						}
					}
					catch (OperationCanceledException)
					{
						throw;
					}
					catch (KeratographFolderTimeoutException)
					{
						throw;
					}
					catch (Exception)
					{
						emr = null;
					}
					string disagreement = (emr == null) ? null : emr.DisagreesWith(exam);
					// While the EMR is fresh, a missing or disagreeing one is waited for. Once it
					// is quiet, a disagreement holds the screen, and an unreadable EMR lets it go
					// with the verdict "unreadable".
					if ((emr == null || disagreement != null) && emrFresh)
					{
						look.State = KeratographPrintoutState.Waiting;
						look.NextTryUtcTicks = nowTicks + KeratographExamFileSettle.MinPollGap.Ticks;
						return SendOutcome.NotYet;
					}
					if (disagreement != null)
					{
						look.Size = size;
						look.LastWriteUtcTicks = lastWrite;
						return await HoldScreenAsync(look, fileName, screen, disagreement, "its EMR file does not agree with the exam its name matched (" + disagreement + "); it is never guessed", null).ConfigureAwait(false);
					}
					emrVerdict = (emr != null) ? "agrees" : "unreadable";
				}
			}
			string sha = Sha256Hex(bytes);
			string key = isScreen ? screenKey : KeratographPrintouts.KeyOf(exam, pdfName.ScreenName);
			Dictionary<string, string> extractedData = identity.ToExtractedData(pass.DeviceName) ?? new Dictionary<string, string>();
			// The sent key joins the content hash with the patient details, so the same bytes sent
			// with different details give a different sent key.
			string sentKey = KeratographLedger.SentKeyOf(sha, extractedData);
			look.Size = size;
			look.LastWriteUtcTicks = lastWrite;
			// The ledger does not show this exam key as sent, but this exact content with these
			// details was already sent under another file name.
			bool bySha = !KeratographPrintouts.IsSent(mLedger, key, sentKey) && mSentPictureShas.Contains(sentKey);
			if (bySha && KeratographLedger.RememberPictureAlreadySent(mLedger, key, lastWrite, nowTicks))
			{
				mLedgerDirty = true;
				Interlocked.Increment(ref mSamePictureCount);
			}
			else if (bySha && isScreen)
			{
				// For screens whose ledger update above did not succeed, a send with 0 bytes is
				// recorded under the exam key.
				KeratographLedger.RecordPictureSend(mLedger, key, 0L, lastWrite, sentKey, nowTicks);
				mLedgerDirty = true;
			}
			// If the key is reserved in the current scope and its working name is too, the send is
			// recorded here without a new hand-over. Otherwise the look waits for PrintoutRecheck.
			if (!bySha && !KeratographPrintouts.IsSent(mLedger, key, sentKey) && IsReservedInCurrentScope(key))
			{
				string workingName = Path.GetFileNameWithoutExtension(isScreen ? KeratographScreens.WorkingNameOf(exam, sha, WorkingNameMarker, screen.Extension) : KeratographPrintouts.WorkingNameOf(exam, sha, WorkingNameMarker));
				if (IsReservedInCurrentScope(key, workingName))
				{
					KeratographLedger.RecordPictureSend(mLedger, key, bytes.Length, lastWrite, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
					if (isScreen)
					{
						KeratographLedger.RecordPictureSend(mLedger, KeratographScreens.BytesKeyOf(sha), bytes.Length, lastWrite, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
					}
					mSentPictureShas.Add(sentKey);
					mLedgerDirty = true;
				}
				else
				{
					look.State = KeratographPrintoutState.Downloaded;
					look.NextTryUtcTicks = nowTicks + PrintoutRecheck.Ticks;
					return SendOutcome.NotYet;
				}
			}
			OptosLocalSeenLedgerRow sentRow;
			// A screen already sent but rewritten with a new write time gets its ledger row
			// refreshed with the original size. This lets the quick ledger check near the top
			// match on the next pass.
			if (isScreen && !bySha && KeratographPrintouts.IsSent(mLedger, key, sentKey) && mLedger.TryGet(key, out sentRow) && sentRow.LastWriteUtcTicks != lastWrite)
			{
				KeratographLedger.RecordPictureSend(mLedger, key, sentRow.SizeBytes, lastWrite, sentKey, nowTicks);
				mLedgerDirty = true;
			}
			if (bySha || KeratographPrintouts.IsSent(mLedger, key, sentKey))
			{
				look.State = KeratographPrintoutState.Sent;
				// A screen matched only by content uploaded nothing itself, so it reports 0
				// uploaded bytes.
				look.UploadedBytes = bySha ? 0L : PrintoutUploadedBytes(key, sentKey);
				ParkSentPrintout(look, verdict, size, lastWrite, nowTicks);
				RememberSentScreen(fileName, look, file);
				mSettle.Forget(fileKey);
				return SendOutcome.Handled;
			}
			OptosLocalSeenLedgerRow bytesRow;
			// The bytes key records the sent key these exact bytes went with. If that differs, the
			// same picture already went with other patient details and is held.
			if (isScreen && mLedger != null && mLedger.TryGet(KeratographScreens.BytesKeyOf(sha), out bytesRow) && !string.Equals(bytesRow.ContentSha256, sentKey, StringComparison.Ordinal))
			{
				return await HoldScreenAsync(look, fileName, screen, "sent-to-another-patient", "this very picture went before with other patient details (another patient, or the same one renamed in PDMS); it is not sent again", null).ConfigureAwait(false);
			}
			// Sending needs this run's generation to be current, autosave to be on and storage to
			// be authenticated. Otherwise the look is retried after PrintoutRecheck.
			if (!IsRunActive(pass.Generation) || !App.aAutoSave || !StorageMgr.CheckIfAuthenticated())
			{
				look.State = KeratographPrintoutState.Downloaded;
				look.NextTryUtcTicks = nowTicks + PrintoutRecheck.Ticks;
				return SendOutcome.NotYet;
			}
			HandOver handOver = new HandOver();
			handOver.Key = key;
			handOver.LogText = "exam " + exam.ExamId.ToString(CultureInfo.InvariantCulture) + " " + EyeWordsOf(exam) + (isScreen ? " screen" : " printout");
			handOver.WorkingName = isScreen ? KeratographScreens.WorkingNameOf(exam, sha, WorkingNameMarker, screen.Extension) : KeratographPrintouts.WorkingNameOf(exam, sha, WorkingNameMarker);
			// Screens keep a PictureStageSuffix or .bmp extension, any other screen is staged as
			// .jpg, and printouts use PrintoutStageSuffix.
			handOver.StageSuffix = isScreen ? ((screen.Extension == PictureStageSuffix || screen.Extension == ".bmp") ? screen.Extension : ".jpg") : PrintoutStageSuffix;
			handOver.Bytes = bytes;
			handOver.Sha = sha;
			handOver.ExtractedData = extractedData;
			handOver.OriginFolderPath = (mPrintoutFolder == null) ? null : mPrintoutFolder.Path;
			handOver.OriginFileName = fileName;
			handOver.ExamDate = exam.ExamDate;
			// The ledger write is captured as a delegate for the hand-over to invoke. For screens
			// it also records the bytes key used by the other-patient check above.
			handOver.RecordLedger = delegate()
			{
				KeratographLedger.RecordPictureSend(mLedger, key, bytes.Length, lastWrite, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
				if (isScreen)
				{
					KeratographLedger.RecordPictureSend(mLedger, KeratographScreens.BytesKeyOf(sha), bytes.Length, lastWrite, sentKey, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
				}
				mSentPictureShas.Add(sentKey);
				mLedgerDirty = true;
			};
			// ExtractedData is never null here, since a null from ToExtractedData was replaced by
			// an empty dictionary, so an exam with no patient data is parked.
			if (handOver.ExtractedData.Count == 0)
			{
				return await ParkHeldPrintoutAsync(look, fileName, KeratographPrintoutState.ExamHeld, verdict, "its exam has no patient to send with").ConfigureAwait(false);
			}
			SendOutcome outcome = await HandOverToWorkingFolderAsync(handOver, pass.Generation).ConfigureAwait(false);
			// Both HandedOver and Handled count as sent. Any other outcome leaves the look
			// Downloaded, retried after PrintoutRecheck, and the outcome is returned unchanged.
			if (outcome == SendOutcome.HandedOver || outcome == SendOutcome.Handled)
			{
				look.State = KeratographPrintoutState.Sent;
				look.UploadedBytes = PrintoutUploadedBytes(key, sentKey);
				ParkSentPrintout(look, verdict, size, lastWrite, nowTicks);
				RememberSentScreen(fileName, look, file);
				mSettle.Forget(fileKey);
				long total = Interlocked.Increment(ref mPrintoutsSentCount);
				await RecordThrottledStageAsync("keratograph-printout-sent", "Keratograph printouts copied into the Working pipeline with their exam's patient. total=" + total.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
				if (isScreen)
				{
					Dictionary<string, string> properties = new Dictionary<string, string>();
					properties.Add(OwedLane, KeratographLedger.TailOf(owedKey));
					properties.Add("file", fileName);
					properties.Add("source", (screen.Source == KeratographScreenSource.ImageNet) ? "imagenet" : "jpg");
					properties.Add("screen", screen.ScreenName ?? string.Empty);
					properties.Add("emr", emrVerdict);
					properties.Add("id", idVerdict ?? string.Empty);
					Dictionary<string, double> metrics = new Dictionary<string, double>();
					metrics.Add("bytes", bytes.Length);
					// The exam's age is floored to whole minutes, and seen-to-sent time is rounded
					// to 0.1 s, so 95.26 s is logged as 95.3.
					metrics.Add("examAgeMinutes", Math.Floor((DateTime.Now - exam.ExamDate).TotalMinutes));
					metrics.Add("seenToSentSeconds", Math.Round(TimeSpan.FromTicks(DateTimeOffset.UtcNow.UtcDateTime.Ticks - look.FirstSeenUtcTicks).TotalSeconds, 1));
					App.LogTelemetry("KeratographScreen", null, properties, metrics);
				}
			}
			else
			{
				look.State = KeratographPrintoutState.Downloaded;
				look.NextTryUtcTicks = nowTicks + PrintoutRecheck.Ticks;
			}
			return outcome;
		}
	}
}
