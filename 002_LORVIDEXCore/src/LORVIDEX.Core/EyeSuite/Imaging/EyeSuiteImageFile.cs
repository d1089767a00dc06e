using System;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// What to do when a photo will not read, or reads wrong: when to look at it again, and
    /// whether the bytes read are the photo. No file access lives here, so the whole plan can
    /// be tested with invented photos.
    /// </summary>
    public static class EyeSuiteImageFile
    {
        /// <summary>A file must stop changing this long before it is read whole.</summary>
        public static readonly TimeSpan WriteSettle = TimeSpan.FromSeconds(10);

        /// <summary>A photo taken less than this long ago counts as just taken.</summary>
        public static readonly TimeSpan NewPhotoAge = TimeSpan.FromMinutes(10);

        public static readonly TimeSpan NewPhotoRecheck = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan OldPhotoRecheck = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan LastingRecheck = TimeSpan.FromHours(6);

        /// <summary>The backoff for a file problem, which must not be tried every round.</summary>
        public static readonly TimeSpan[] FileBackoffSteps =
        {
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(60),
            TimeSpan.FromHours(2), TimeSpan.FromHours(4), TimeSpan.FromHours(6),
        };

        public static TimeSpan FileBackoff(int missesInARow)
        {
            int step = Math.Min(FileBackoffSteps.Length, Math.Max(1, missesInARow)) - 1;
            return FileBackoffSteps[step];
        }

        public static bool BackoffAtCap(int missesInARow)
            => missesInARow >= FileBackoffSteps.Length;

        public static bool IsFresh(DateTime? capturedLocal, DateTime nowLocal)
            => capturedLocal.HasValue && (nowLocal - capturedLocal.Value).Duration() < NewPhotoAge;

        public static bool CountsAsMiss(EyeSuiteImageFileProblem problem, DateTime? capturedLocal, DateTime nowLocal)
            => IsRetryableFileProblem(problem) && !IsFresh(capturedLocal, nowLocal);

        /// <summary>
        /// A problem that may clear up once the file is there and written out; each one
        /// counts as a miss unless the photo was just taken.
        /// </summary>
        public static bool IsRetryableFileProblem(EyeSuiteImageFileProblem problem) => problem
            is EyeSuiteImageFileProblem.FileMissing
            or EyeSuiteImageFileProblem.FolderUnreachable
            or EyeSuiteImageFileProblem.TimedOut
            or EyeSuiteImageFileProblem.ReadFailed
            or EyeSuiteImageFileProblem.Empty
            or EyeSuiteImageFileProblem.NotWhole;

        /// <summary>
        /// Whether the file is empty, too large to read, or still changing, and must not be
        /// read yet. <paramref name="size"/> is the file's length as seen before the read.
        /// </summary>
        public static EyeSuiteImageFileProblem BeforeRead(
            EyeSuiteImageRecord image, long size, DateTimeOffset lastWriteUtc,
            DateTimeOffset nowUtc, EyeSuiteImageGateOptions gate)
        {
            if (size <= 0)
                return EyeSuiteImageFileProblem.Empty;

            if (EyeSuiteImageGate.Check(image, size, gate) == EyeSuiteImageGateVerdict.TooLarge)
                return EyeSuiteImageFileProblem.TooLarge;

            return nowUtc - lastWriteUtc < WriteSettle
                ? EyeSuiteImageFileProblem.StillBeingWritten
                : EyeSuiteImageFileProblem.None;
        }

        /// <summary>
        /// Whether the read is the file that was settled on. <paramref name="sizeBefore"/>
        /// and <paramref name="writeBefore"/> are the length and write time seen <i>before</i>
        /// the read; a change of either ends the attempt. The CRC is taken and compared here,
        /// so the caller can free the bytes when this returns.
        /// </summary>
        public static EyeSuiteImageFileProblem AfterRead(
            EyeSuiteImageRecord image, byte[] bytes, long sizeBefore, long sizeAfter,
            DateTimeOffset writeBefore, DateTimeOffset writeAfter, out EyeSuiteCrcCheck crc)
        {
            crc = new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unreadable, image?.Crc32 ?? 0, null, null);
            if (image is null) throw new ArgumentNullException(nameof(image));

            if (bytes is null || bytes.Length != sizeBefore || sizeAfter != sizeBefore || writeAfter != writeBefore)
                return EyeSuiteImageFileProblem.ReadFailed;
            if (bytes.Length == 0)
                return EyeSuiteImageFileProblem.Empty;

            if (!IsWholeImage(bytes, image.Extension))
                return EyeSuiteImageFileProblem.NotWhole;

            crc = EyeSuiteImageCrc.Check(image.Crc32, bytes);
            return crc.Verdict == EyeSuiteCrcVerdict.Mismatch
                ? EyeSuiteImageFileProblem.CrcMismatch
                : EyeSuiteImageFileProblem.None;
        }

        /// <summary>
        /// Whether the bytes look like the image, from the end as well as where they began.
        /// A TIFF names the offset of its first directory in its first eight bytes; a file too
        /// short to hold that directory is not the TIFF. A finished JPEG ends on its
        /// end-of-image marker, a finished PNG on its IEND chunk, and a finished BMP is at
        /// least as long as its own header says.
        /// </summary>
        public static bool IsWholeImage(byte[] bytes, string? extension)
        {
            if (bytes is null || bytes.Length < 8) return false;

            switch (EyeSuiteImageGate.Normalized(extension))
            {
                case "jpg":
                case "jpeg":
                    return bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
                        && HasMarkerNearEnd(bytes, 0xFF, 0xD9);

                case "png":
                    return bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                        && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A
                        && HasPngEnd(bytes);

                case "bmp":
                {
                    if (bytes.Length < 14 || bytes[0] != (byte)'B' || bytes[1] != (byte)'M') return false;
                    long declared = bytes[2] | (bytes[3] << 8) | (bytes[4] << 16) | (bytes[5] << 24);
                    return declared == 0 || (declared >= 14 && declared <= bytes.Length);
                }

                case "tif":
                case "tiff":
                {
                    bool littleEndian = bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x00;
                    bool bigEndian = bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x00 && bytes[3] == 0x2A;
                    if (!littleEndian && !bigEndian) return false;

                    long offset = littleEndian
                        ? bytes[4] | ((uint)bytes[5] << 8) | ((uint)bytes[6] << 16) | ((uint)bytes[7] << 24)
                        : ((uint)bytes[4] << 24) | ((uint)bytes[5] << 16) | ((uint)bytes[6] << 8) | bytes[7];
                    return offset >= 8 && offset + 2 <= bytes.Length;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// A JPEG ends with FF D9, which a finished file has within its last bytes. The search
        /// is bounded so a write that left FF D9 somewhere far from the end is not mistaken for
        /// a finished photo.
        /// </summary>
        private static bool HasMarkerNearEnd(byte[] bytes, byte first, byte second)
        {
            int floor = Math.Max(1, bytes.Length - 64);
            for (int i = bytes.Length - 1; i >= floor; i--)
                if (bytes[i] == second && bytes[i - 1] == first) return true;
            return false;
        }

        private static bool HasPngEnd(byte[] bytes)
        {
            int floor = Math.Max(8, bytes.Length - 64);
            for (int i = bytes.Length - 8; i >= floor; i--)
                if (bytes[i] == (byte)'I' && bytes[i + 1] == (byte)'E' && bytes[i + 2] == (byte)'N' && bytes[i + 3] == (byte)'D')
                    return true;
            return false;
        }

        /// <summary>
        /// The UTC ticks at which a file problem must be looked at again, as after a single
        /// miss; <see cref="RetryAtUtcTicks(EyeSuiteImageFileProblem, DateTime?, DateTime, long, int)"/>
        /// takes the number of misses in a row.
        /// </summary>
        public static long RetryAtUtcTicks(
            EyeSuiteImageFileProblem problem, DateTime? capturedLocal, DateTime nowLocal, long nowUtcTicks)
            => RetryAtUtcTicks(problem, capturedLocal, nowLocal, nowUtcTicks, 1);

        /// <summary>
        /// <paramref name="missesInARow"/> stretches only the file backoff: a file still being
        /// written waits for it to settle, and a photo too large or differing from its record
        /// is examined again at the <i>same</i> long interval.
        /// </summary>
        public static long RetryAtUtcTicks(
            EyeSuiteImageFileProblem problem, DateTime? capturedLocal, DateTime nowLocal, long nowUtcTicks, int missesInARow)
        {
            var wait = problem switch
            {
                EyeSuiteImageFileProblem.StillBeingWritten => WriteSettle,
                EyeSuiteImageFileProblem.TooLarge or EyeSuiteImageFileProblem.CrcMismatch => LastingRecheck,
                _ => IsFresh(capturedLocal, nowLocal) ? NewPhotoRecheck : FileBackoff(missesInARow),
            };

            return nowUtcTicks + wait.Ticks;
        }

        /// <summary>A find that did not verify does not end the search unless it was the main one.</summary>
        public static bool TriesNextAfterMismatch(EyeSuiteImageCandidate? found)
            => found is not null && found.Kind != EyeSuiteImageCandidateKind.MainFromRecordedRoot;

        /// <summary>The one sentence the skip label is built from.</summary>
        public static string? ProblemWords(EyeSuiteImageFileProblem problem) => problem switch
        {
            EyeSuiteImageFileProblem.FileMissing => "the file is not in EyeSuite's photos folder yet",
            EyeSuiteImageFileProblem.FolderUnreachable => "EyeSuite's photos folder can't be reached from this PC",
            EyeSuiteImageFileProblem.TimedOut => "EyeSuite's photos folder did not answer in time",
            EyeSuiteImageFileProblem.ReadFailed => "the file could not be read",
            EyeSuiteImageFileProblem.StillBeingWritten => "the file is still being written",
            EyeSuiteImageFileProblem.Empty => "the file is empty",
            EyeSuiteImageFileProblem.NotWhole => "the file is not a whole picture",
            EyeSuiteImageFileProblem.TooLarge => "the file is larger than 40 MB",
            EyeSuiteImageFileProblem.CrcMismatch => "the file differs from EyeSuite's record",
            _ => null,
        };
    }
}
