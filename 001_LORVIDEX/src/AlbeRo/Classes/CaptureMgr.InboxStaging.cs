using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Dicom;
using FellowOakDicom;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The single owner of the capture inbox watch, the working/ library hold, and the inbox-to-library promote.
    /// </summary>
    public static partial class CaptureMgr
    {
        /// <summary>
        /// One read of the inbox file's size and modified time. It tells apart a readable answer, a file that is confirmed
        /// gone, and a read that failed but might still succeed.
        /// </summary>
        private struct InboxStampRead
        {
            public InboxSourceStamp? Stamp;
            public bool Gone;
        }

        private static async Task AwaitInboxScanReadyAsync()
        {
            while (!_inboxScanReady)
            {
                await StampNewInboxAppearancesAsync().ConfigureAwait(false);
                await Task.Delay(INBOX_SCAN_READY_POLL_MS).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gives the staged copy its working name. If that fails, it tries the inbox fallback name, and then a copy under
        /// that name. A copy that gets no name stays in staging, and the staging recovery takes it.
        /// </summary>
        private static async Task<StorageFile> PromoteStagedCopyAsync(StorageFile stagedCopy, string newFileName, string fileType)
        {
            Exception nameFailure = null;
            for (int nameAttempt = 0; nameAttempt < 3; nameAttempt++)
            {
                try
                {
                    await stagedCopy.RenameAsync(newFileName, NameCollisionOption.GenerateUniqueName);
                    return stagedCopy;
                }
                catch (Exception ex)
                {
                    nameFailure = ex;
                    await Task.Delay(250).ConfigureAwait(false);
                }
            }

            string inboxFallbackName = InboxFallbackWorkingName(newFileName, fileType);
            try
            {
                await stagedCopy.RenameAsync(inboxFallbackName, NameCollisionOption.GenerateUniqueName);
                await AppendCapturePipelineDiagnosticAsync("watch-copy-promote-fallback",
                    $"The working copy could not take the name {newFileName} " +
                    $"({(nameFailure == null ? "" : nameFailure.Message)}); it is " +
                    $"{stagedCopy.Name} instead.");
                return stagedCopy;
            }
            catch (Exception ex)
            {
                nameFailure = ex;
            }

            try
            {
                StorageFile stampedCopy = await stagedCopy.CopyAsync(aWorkingFolder, inboxFallbackName,
                    NameCollisionOption.GenerateUniqueName);
                await WithdrawUnsentToFolderLegacyAsync(stagedCopy).ConfigureAwait(false);
                await AppendCapturePipelineDiagnosticAsync("watch-copy-promote-copied",
                    $"The working copy could not be renamed ({nameFailure.Message}); it was copied to " +
                    $"{stampedCopy.Name} instead.");
                return stampedCopy;
            }
            catch (Exception copyFailure)
            {
                await AppendCapturePipelineDiagnosticAsync("watch-copy-promote-failed",
                    $"The working copy {stagedCopy.Name} could not be given a working name " +
                    $"({(nameFailure == null ? "" : nameFailure.Message)}; {copyFailure.Message}); the staging recovery takes it.");
                App.LogTelemetry("InboxCopyNotPromoted", null, new Dictionary<string, string>
                {
                    ["stagedName"] = stagedCopy.Name ?? string.Empty,
                    ["workingName"] = newFileName ?? string.Empty,
                });
                BringStagingRecoveryForward();
                return null;
            }
        }

        /// <summary>
        /// Reads the inbox file's size and modified time.
        /// </summary>
        private static async Task<InboxStampRead> ReadInboxStampAsync(StorageFile file)
        {
            try
            {
                BasicProperties properties = await file.GetBasicPropertiesAsync();
                return new InboxStampRead { Stamp = new InboxSourceStamp(properties.Size, properties.DateModified.UtcTicks) };
            }
            catch (Exception ex)
            {
                bool gone = ex is FileNotFoundException || ex.HResult == unchecked((int)0x80070002) ||
                    ex.HResult == unchecked((int)0x80070003);
                return new InboxStampRead { Gone = gone };
            }
        }

        /// <summary>
        /// Completes at once without doing anything.
        /// </summary>
        private static async Task CompleteAtOnceAsync()
        {
        }

        /// <summary>
        /// The thumbnail width stretch, read from a DICOM file's header. It is 1 for any other file and when the read fails.
        /// </summary>
        private static async Task<double> ThumbnailWidthOfDicomFileAsync(StorageFile originalFile)
        {
            if (originalFile == null || !string.Equals(originalFile.FileType, ".DCM", StringComparison.OrdinalIgnoreCase))
                return 1d;
            try
            {
                using (Stream stream = await originalFile.OpenStreamForReadAsync())
                {
                    var dicomFile = DicomFile.Open(stream, FileReadOption.SkipLargeTags);
                    var tags = dicomFile.Dataset;
                    return DicomDisplayShape.ThumbnailWidthStretch(tags);
                }
            }
            catch (Exception)
            {
                return 1d;
            }
        }

        /// <summary>
        /// Reads any usable acquisition moment the file still holds.
        /// </summary>
        private static async Task<ExamDayRead> ReadExamDayAsync(StorageFile file)
        {
            try
            {
                if (string.Equals(file.FileType, ".dcm", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = await file.OpenStreamForReadAsync().ConfigureAwait(false))
                    {
                        FellowOakDicom.DicomFile dicomFile = FellowOakDicom.DicomFile.Open(stream);
                        DateTime? dicomDay = DicomExamMoment.Day(DicomReader.ExamDatesOf(dicomFile.Dataset));
                        if (dicomDay.HasValue)
                            return new ExamDayRead { Day = dicomDay, Cacheable = true };
                    }
                }
                else if (ConnectorHandoffRegistry.IsConnectorHandoffDisplayName(WorkingFileKey.Of(file.Name)))
                {
                    if (ConnectorHandoffRegistry.TryPeekCaptureDay(WorkingFileKey.Of(file.Name), out DateTime peekedDay))
                        return new ExamDayRead { Day = peekedDay, Cacheable = true };

                    BasicProperties peekProperties = await file.GetBasicPropertiesAsync();
                    return new ExamDayRead { Day = peekProperties.DateModified.LocalDateTime.Date, Cacheable = false };
                }

                if (PhoenixExportName.TryReadExamTime(WorkingFileKey.Of(file.Name), out DateTime phoenixDay))
                    return new ExamDayRead { Day = phoenixDay.Date, Cacheable = true };

                BasicProperties properties = await file.GetBasicPropertiesAsync();
                return new ExamDayRead { Day = properties.DateModified.LocalDateTime.Date, Cacheable = true };
            }
            catch
            {
                return new ExamDayRead { Day = null, Cacheable = true };
            }
        }

        /// <summary>
        /// Runs the staging recovery while holding the inbox move turn, so that it never overlaps an inbox move. If the
        /// turn cannot be taken, nothing is done.
        /// </summary>
        private static async Task RecoverInboxStagingOrphansAsync()
        {
            if (!TryEnterInboxMove(out long turn, out bool waited))
                return;
            try
            {
                await StagedCopyRecoveryAsync().ConfigureAwait(false);
            }
            finally
            {
                ExitInboxMove(turn);
            }
        }
    }
}
