/*
 * Counts each failure of a file on a retry clock shared by file name, picks a backoff delay from
 * that count, and reports the retry as a stage and as telemetry. The file's owed record is created
 * on the first failure and only has its attempt count updated after that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>
        /// Schedules a retry for <paramref name="fileName"/>: counts the attempt, sets the next attempt
        /// time from the retry delay table, records the retry as a stage and as telemetry, and notes the
        /// file as owed. Returns true on the first failure of the file only.
        /// </summary>
        private async Task<bool> ScheduleFileRetryAsync(string phase, string fileName, long sizeBytes,
            long lastWriteUtcTicks, Exception ex)
        {
            long now = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
            long delayTicks;
            int attempt;
            // The whole read-modify-write happens under the lock, so concurrent failures of one
            // file each get their own attempt number. The attempt number and delay are copied to
            // locals so later steps never read the shared clock outside the lock.
            lock (mFileRetryClocks)
            {
                if (!mFileRetryClocks.TryGetValue(fileName, out FileRetryClock clock))
                {
                    clock = new FileRetryClock();
                    mFileRetryClocks[fileName] = clock;
                }
                clock.Attempts++;
                clock.SizeBytes = sizeBytes;
                clock.LastWriteUtcTicks = lastWriteUtcTicks;
                attempt = clock.Attempts;
                // Attempt 1 uses index 0, and attempts past the end of the table keep using its
                // last entry. With a four-entry table, attempt 6 gives Math.Min(6, 4) - 1 = 3.
                delayTicks = FileRetryDelaysTicks[Math.Min(attempt, FileRetryDelaysTicks.Length) - 1];
                clock.NextAttemptUtcTicks = now + delayTicks;
            }
            // Integer division drops any fraction of a second.
            long delaySeconds = delayTicks / TimeSpan.TicksPerSecond;
            // Negative HResults print in two's complement, so -1 becomes 0xFFFFFFFF.
            string hresult = "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
            await RecordStageAsync("optos-local-file-retry", "file=" + fileName + " phase=" + phase
                + " exceptionType=" + ex.GetType().Name + " hresult=" + hresult
                + " attempt=" + attempt.ToString(CultureInfo.InvariantCulture)
                + " nextInSeconds=" + delaySeconds.ToString(CultureInfo.InvariantCulture));
            App.LogTelemetry("OptosLocalFileRetry", null,
                new Dictionary<string, string>
                {
                    { "file", fileName },
                    { "phase", phase },
                    { "exceptionType", ex.GetType().Name },
                    { "hresult", hresult },
                },
                new Dictionary<string, double>
                {
                    { "attempt", attempt },
                    { "delaySeconds", delaySeconds },
                });
            if (attempt == 1)
            {
                NoteOwed(fileName, "copy:" + phase + ":" + ex.GetType().Name + ":" + hresult);
            }
            else
            {
                // Later failures only refresh the count on an owed entry that still exists. If the
                // entry has been removed, nothing is re-added.
                lock (mOwedTrack)
                {
                    if (mOwedTrack.TryGetValue(fileName, out OwedItem item))
                    {
                        item.Attempts = attempt;
                    }
                }
            }
            return attempt == 1;
        }
    }
}
