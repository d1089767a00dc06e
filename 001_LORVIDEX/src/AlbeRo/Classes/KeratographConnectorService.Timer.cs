using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Oculus;
using Windows.System.Threading;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>The poll timer's callback: one tick runs the connector's poll.</summary>
        private void OnTimerElapsed(ThreadPoolTimer timer)
        {
            TimerTriggerAsync(timer);
        }

        /// <summary>The settings page's and the coordinator's stop: stops the one connector, if it was ever
        /// created, and waits for a pass in flight.</summary>
        public static Task StopAsync(string source)
        {
            if (!sInstance.IsValueCreated)
                return Task.CompletedTask;
            _ = RecordStageAsync("keratograph-watch-stop", "source=" + (source ?? "(none)"));
            return sInstance.Value.StopAsync();
        }

        /// <summary>The connector is off: its exam-store tally is no longer current.</summary>
        private void ForgetExamStoreSize()
        {
            StoreSizeService.Forget("Keratograph", OwedLane);
        }

        /// <summary>Writes the exam sizes of the current scope when a pass changed them: a candidate
        /// file, read back and validated, then renamed over the committed one.</summary>
        private async Task FlushExamSizesIfDirtyAsync()
        {
            var scope = mStateScope;
            var sizes = mExamSizes;
            if (!mExamSizesDirty || sizes == null || scope == null)
                return;
            mExamSizesDirty = false;
            try
            {
                var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(
                    ExamSizesFilePrefix + scope + ".tmp", CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteTextAsync(file, sizes.Serialize());
                var written = await FileIO.ReadTextAsync(file);
                KeratographExamSizes ignored;
                if (!KeratographExamSizes.TryDeserialize(written, out ignored))
                {
                    mExamSizesDirty = true;
                    return;
                }
                await file.RenameAsync(ExamSizesFilePrefix + scope + ".tsv", NameCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                mExamSizesDirty = true;
                _ = RecordThrottledStageAsync("keratograph-exam-sizes-write-failed", "exceptionType=" + ex.GetType().Name);
            }
        }

        /// <summary>The periodic heartbeat row of one pass, at most once per heartbeat interval, for the
        /// run that owns the timer.</summary>
        private void ReportPollTelemetry(int generation, long passMs, bool failed, PollTelemetrySample sample)
        {
            try
            {
                lock (mTimerLock)
                {
                    if (mTimer == null || generation != mRunGeneration
                        || !IntakeHeartbeat.TryBegin(ref mLastPollTelemetryUtcTicks, DateTimeOffset.UtcNow.UtcDateTime.Ticks, false))
                        return;
                }
                var state = HealthState;
                var properties = IntakeHeartbeat.CreateProperties(ConnectorName, state, "database-index",
                    failed || Array.IndexOf(FailureStates, state) >= 0);
                properties["backfill"] = App.aKeratographBackfillWindow ?? string.Empty;
                var metrics = IntakeHeartbeat.CreateMetrics(passMs, sample.Pending, SentExamCount, MissingExamCount, -1);
                metrics["dbReadMs"] = sample.DbReadMs;
                metrics["dbParseMs"] = sample.DbParseMs;
                metrics["exams"] = sample.Exams;
                metrics["pictures"] = SentPictureCount;
                metrics["printouts"] = PrintoutsSentCount;
                metrics["errors"] = ErrorCount;
                App.LogTelemetry("KeratographPoll", null, properties, metrics);
            }
            catch
            {
            }
        }

        /// <summary>A file size as a long, capped at long.MaxValue.</summary>
        private static long CheckedSize(ulong size)
        {
            return size <= long.MaxValue ? (long)size : long.MaxValue;
        }

        /// <summary>The lower-case hex SHA-256 of the bytes (no bytes hash as empty).</summary>
        private static string Sha256Hex(byte[] bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes ?? new byte[0]);
                var text = new System.Text.StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    text.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }

        /// <summary>Drops a finished or abandoned handoff from the journal and saves the journal.</summary>
        private async Task RemoveHandoffReservationAsync(string workingDisplayName)
        {
            if (workingDisplayName != null && mHandoffReservations.Remove(workingDisplayName))
                await PersistHandoffReservationsAsync();
        }
    }
}
