/*
 * Reads EyeSuite photo files from disk, finds the imaging viewer's save path from its ini file,
 * and checks a photo's database row once more before hand-over. ReadImageFileAsync loops over
 * candidate paths. Each pass resolves a path under a guard and a timeout, takes the file's size
 * and date, reads the bytes, takes them again, and checks them through EyeSuiteImageFile. A
 * timeout feeds the per-root backoff in mImageRootBackoff. SendImageAsync turns a failed or
 * changed row into Failed or NotYet, and revives a broken client. The three methods with a catch
 * rethrow cancellation only when it comes from their own token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Security.Cryptography;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    public sealed partial class EyeSuiteConnectorService
    {
        /// <summary>
        /// Looks a photo up under its folders and reads it. A same-named file whose checksum
        /// differs is skipped and the next folder is looked at.
        /// </summary>
        private async Task<ImageFileRead> ReadImageFileAsync(EyeSuiteImageRecord image, ImagePassState images,
            EyeSuiteSendMode mode, CancellationToken ct)
        {
            // Stays default unless AfterRead is reached and sets it as an out argument.
            EyeSuiteCrcCheck crc = default;
            bool onlyBackingOff = false;
            // With mode None the pass's shared guard is reused; any other mode gets a fresh guard
            // over the same probe.
            var guard = mode == EyeSuiteSendMode.None
                ? images.Guard
                : new EyeSuiteRootGuardProbe(images.Probe, null);
            string step = "photo lookup";
            string path = null;
            // Paths whose checksum differed, handed to ResolveImageFile so later passes skip them.
            // The match ignores case, so one path in two letter cases counts once.
            var notThisPhoto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps the last rejected candidate, so that running out of candidates reports the
            // checksum mismatch instead of a bare not-found.
            ImageFileRead lastMismatch = null;
            try
            {
                // Leaves only by return or exception; continue happens only after a new path has
                // been added to notThisPhoto, which bounds the retries.
                while (true)
                {
                    step = "photo lookup";
                    EyeSuiteImageResolution resolution;
                    try
                    {
                        // Resolution runs on the thread pool and is capped by FolderLookupTimeout.
                        resolution = await GuardAsync(Task.Run(() => ResolveImageFile(image, images, guard, notThisPhoto)),
                            FolderLookupTimeout, ct, step).ConfigureAwait(false);
                    }
                    finally
                    {
                        // In finally, so roots that timed out are noted even when GuardAsync
                        // throws.
                        NoteTimedOutRoots(guard);
                    }

                    if (!resolution.IsFound)
                    {
                        // ProblemOf also sets onlyBackingOff from the misses.
                        var problem = EyeSuiteRootGuardProbe.ProblemOf(resolution.Misses, out onlyBackingOff);
                        // A timeout is reported as such even after an earlier mismatch; otherwise
                        // the stored mismatch is returned, carrying this pass's misses.
                        if (lastMismatch != null && problem != EyeSuiteImageFileProblem.TimedOut)
                        {
                            lastMismatch.Misses = resolution.Misses;
                            return lastMismatch;
                        }
                        return new ImageFileRead
                        {
                            Problem = problem,
                            Misses = resolution.Misses,
                            OnlyBackingOff = onlyBackingOff,
                            Detail = problem == EyeSuiteImageFileProblem.TimedOut ? step : null
                        };
                    }

                    path = resolution.Path;
                    var file = images.Probe.FileFor(resolution.Path);
                    if (file == null)
                    {
                        return new ImageFileRead
                        {
                            Problem = EyeSuiteImageFileProblem.ReadFailed,
                            Path = resolution.Path,
                            Detail = "no file handle"
                        };
                    }

                    step = "photo stat";
                    // Size and modified date are taken before the read so that AfterRead can
                    // compare them with the values taken afterwards.
                    var before = await GuardAsync(file.GetBasicPropertiesAsync(), FolderLookupTimeout, ct, step).ConfigureAwait(false);
                    var size = CheckedSize(before.Size);
                    // May reject the file from its size and dates before any byte is read; the
                    // size is still returned.
                    var gate = EyeSuiteImageFile.BeforeRead(image, size, before.DateModified, DateTimeOffset.UtcNow, null);
                    if (gate != EyeSuiteImageFileProblem.None)
                        return new ImageFileRead { Problem = gate, Path = resolution.Path, Size = size };

                    step = "photo read";
                    // The read has its own, separate limit, ImageReadTimeout.
                    var buffer = await GuardAsync(FileIO.ReadBufferAsync(file), ImageReadTimeout, ct, step).ConfigureAwait(false);
                    CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);

                    step = "photo stat";
                    // A second stat lets AfterRead catch a file that changed during the read; it
                    // also checks the bytes against the record and fills crc.
                    var after = await GuardAsync(file.GetBasicPropertiesAsync(), FolderLookupTimeout, ct, step).ConfigureAwait(false);
                    var readProblem = EyeSuiteImageFile.AfterRead(image, bytes, size, CheckedSize(after.Size),
                        before.DateModified, after.DateModified, out crc);

                    // Retries only when all three hold: the checksum differs, the rule that found
                    // the file allows trying the next folder, and the path is new. If the resolver
                    // hands back an excluded path, Add fails and the mismatch is returned with its
                    // bytes below.
                    if (readProblem == EyeSuiteImageFileProblem.CrcMismatch
                        && EyeSuiteImageFile.TriesNextAfterMismatch(resolution.Found)
                        && notThisPhoto.Add(resolution.Path))
                    {
                        lastMismatch = new ImageFileRead
                        {
                            Problem = readProblem,
                            Path = resolution.Path,
                            Size = size,
                            Crc = crc,
                            Detail = "every candidate left differs"
                        };
                        await RecordThrottledStageAsync("eyesuite-image-fallback-crc-differs",
                            "A same-named file under a fallback folder is not this photo (checksum differs); the next folder is looked at. photo pk="
                            + image.ImageKey.ToString(CultureInfo.InvariantCulture)
                            + " rule=" + resolution.Found.Kind
                            + " path=" + resolution.Path
                            + " expected=" + crc.Expected.ToString(CultureInfo.InvariantCulture)
                            + " actual=" + (crc.Actual.HasValue ? crc.Actual.Value.ToString(CultureInfo.InvariantCulture) : "?"))
                            .ConfigureAwait(false);
                        continue;
                    }

                    // Returns success (problem None) and every other AfterRead outcome alike, with
                    // the bytes attached.
                    return new ImageFileRead
                    {
                        Problem = readProblem,
                        Bytes = bytes,
                        Path = resolution.Path,
                        Size = size,
                        Crc = crc
                    };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (EyeSuiteFolderTimeoutException)
            {
                // Notes roots again, because the timeout may come from the stat or read steps,
                // which run outside the lookup's finally.
                NoteTimedOutRoots(guard);
                // path holds the last resolved candidate and is still null if the first lookup
                // timed out; a null root records no backoff.
                var root = EyeSuiteImagePath.RootOf(path);
                if (root != null)
                    mImageRootBackoff.NoteTimedOut(root, DateTimeOffset.UtcNow.UtcDateTime.Ticks);
                // Detail names the step that timed out.
                return new ImageFileRead { Problem = EyeSuiteImageFileProblem.TimedOut, Detail = step };
            }
            catch (Exception ex)
            {
                // Any other failure becomes ReadFailed; Detail gives the step, the exception type
                // and the HRESULT as eight uppercase hex digits.
                return new ImageFileRead
                {
                    Problem = EyeSuiteImageFileProblem.ReadFailed,
                    Detail = step + " exceptionType=" + ex.GetType().Name
                        + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)
                };
            }
        }

        private static async Task<string> GetImageBoxBySearchAsync(CancellationToken ct)
        {
            try
            {
                // Falls back to a fixed ProgramData folder when the variable is unset or blank.
                var programData = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
                if (string.IsNullOrWhiteSpace(programData)) programData = @"C:\ProgramData";
                // TrimEnd keeps a trailing backslash in the variable from doubling in the joined
                // path.
                var drive = await GuardAsync(Windows.Storage.StorageFile.GetFileFromPathAsync(
                    programData.TrimEnd('\\')
                    + @"\Haag-Streit\EyeSuite\HSEyeSuiteImagingViewer\HSEyeSuiteImagingViewer.ini"),
                    ImageStepTimeout, ct, "imaging ini lookup").ConfigureAwait(false);
                var bytes = await GuardAsync(Windows.Storage.FileIO.ReadBufferAsync(drive),
                    ImageStepTimeout, ct, "imaging ini read").ConfigureAwait(false);
                Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(bytes, out var raw);
                // Each byte becomes one char, so the text is decoded one byte per character.
                // Content past 262144 bytes is dropped, and a null buffer yields an empty string.
                var chars = new char[raw == null ? 0 : Math.Min(raw.Length, 262144)];
                for (int k = 0; k < chars.Length; k++) chars[k] = (char)raw[k];
                return EyeSuiteImagingIni.PathImageToSave(new string(chars));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// Reads the photo's row once more right before the hand-over and compares it with
        /// what was planned.
        /// </summary>
        private async Task<SendOutcome> SendImageAsync(
            string key, EyeSuiteImageRecord planned, EyeSuitePassContext pass, string logText)
        {
            var ct = pass.Ct;
            MySqlWireClient client;
            EyeSuiteImageRecord current;
            try
            {
                client = pass.Client;
                // The row is read again on the thread pool, using the pass's client and token.
                current = await Task.Run(() => EyeSuiteImageList.ReadOne(client, planned.ImageKey, ct), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Nothing sent: the image is planned again.
                ImageHoldAfterFailure(key, EyeSuiteImageNoteKind.RowCheckFailed, EyeSuiteImageFileProblem.None);
                // Only a client marked broken is replaced. If EnsureClientAsync returns null, the
                // old client stays, and Failed is returned either way.
                bool tornDown = pass.Client != null && pass.Client.IsBroken;
                await RecordThrottledStageAsync("eyesuite-image-row-check-failed",
                    "A photo's row could not be read again right before the hand-over; nothing was sent. " + logText
                    + " broken=" + tornDown
                    + " exceptionType=" + ex.GetType().Name + " message=" + SafeText(ex.Message, 300)).ConfigureAwait(false);
                if (tornDown)
                {
                    var revived = await EnsureClientAsync(pass.Generation, pass.Settings, ct).ConfigureAwait(false);
                    if (revived != null) pass.Client = revived;
                }
                return SendOutcome.Failed;
            }
            // current is null when the row is gone; that case lands in NotYet and is logged as
            // "gone".
            if (EyeSuiteImagePlanner.SameForSend(planned, current))
                return SendOutcome.HandedOver;

            mImageReadUtcTicks = 0;
            await RecordThrottledStageAsync("eyesuite-image-changed-before-send",
                "EyeSuite changed a photo right before its hand-over (eye, visit, patient, file or delete flag); nothing was sent, it is planned again. "
                + logText + " now=" + (current == null
                    ? "gone"
                    : EyeSuiteImageKeys.Key(mDatabaseId, current))).ConfigureAwait(false);
            return SendOutcome.NotYet;
        }

        /// <summary>
        /// Forwards to CaptureMgr and awaits it without resuming on the caller's context.
        /// </summary>
        private static async Task AppendCaptureAsync(string stage, string detail)
        {
            await CaptureMgr.AppendCapturePipelineDiagnosticAsync(stage, detail).ConfigureAwait(false);
        }
    }
}
