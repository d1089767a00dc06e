/*
 * Rebuilds the in-memory series index from the database file, but only when the file's size or
 * last-write time has changed, or when forced or no index exists yet. One async gate serializes
 * refreshes, and a state lock guards the shared index and the cached file metadata. Each call runs
 * in order: stat, compare, size cap, read, re-stat, copy, parse, build, publish, persist to
 * settings, then telemetry. The returned outcome tells the caller whether the file was checked,
 * changed or failed, along with timings and a sentence for the user.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.OptosLocal;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        /// <summary>
        /// Expected failures return an outcome instead of throwing: unreadable format, oversize
        /// file, concurrent write and store timeout. Other exceptions propagate once the gate is
        /// released.
        /// </summary>
        private async Task<DbRefreshOutcome> RefreshDatabaseIndexAsync(HeyexRootLayout layout, bool force, int generation, CancellationToken ct)
        {
            DbRefreshOutcome outcome = new DbRefreshOutcome();
            // If cancellation fires while waiting here, the exception is thrown before the try
            // block, so the finally never releases a gate that was not acquired.
            await mDbGate.WaitAsync(ct);
            try
            {
                DbReadContext context = new DbReadContext();
                App.WorkSection = "heyex:db-stat";
                BasicProperties properties = await GuardAsync<BasicProperties>(layout.Database.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "hr.mdb stat");
                long sizeBytes = CheckedSize(properties.Size);
                long lastWriteTicks = properties.DateModified.UtcDateTime.Ticks;
                lock (mStateLock)
                {
                    // Missing cached metadata counts as no index. At startup both cached values
                    // are 0, so the first check always rebuilds, even when the stat happens to
                    // match.
                    bool noIndex = mIndex == null || mIndex.Count == 0 || (mDbSizeBytes == 0L && mDbLastWriteUtcTicks == 0L);
                    outcome.Checked = true;
                    // This early return leaves Checked true with Changed and Failed false, meaning
                    // the file is unchanged. The finally still releases the gate.
                    if (!force && !noIndex && sizeBytes == mDbSizeBytes && lastWriteTicks == mDbLastWriteUtcTicks)
                    {
                        return outcome;
                    }
                }
                // Files above 268435456 bytes (256 MB) are refused before any read, so an
                // oversized file is never loaded into memory.
                if (sizeBytes > 268435456L)
                {
                    outcome.Failed = true;
                    outcome.HealthState = "database unreadable";
                    outcome.Stage = "heyex-database-unreadable";
                    outcome.Detail = "reason=too-large bytes=" + sizeBytes.ToString(CultureInfo.InvariantCulture);
                    // Integer division rounds the size down to whole mebibytes. For example,
                    // 300,000,000 bytes is shown as 286 MB.
                    outcome.FailureSentence = "HEYEX's database is larger than DradeZa can read (" + (sizeBytes / 1048576L).ToString(CultureInfo.CurrentCulture) + " MB). Send support log.";
                    return outcome;
                }

                Stopwatch stopwatch = Stopwatch.StartNew();
                App.WorkSection = "heyex:db-read";
                // The whole file is read into one buffer. The second stat afterwards detects
                // writes that happened during the read.
                IBuffer buffer = await GuardAsync<IBuffer>(FileIO.ReadBufferAsync(layout.Database), HeyexSettlePolicy.StoreReadTimeout, ct, "hr.mdb read");
                BasicProperties after = await GuardAsync<BasicProperties>(layout.Database.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "hr.mdb re-stat");
                outcome.ReadMs = stopwatch.ElapsedMilliseconds;
                outcome.ReadMeasured = true;
                outcome.Bytes = buffer.Length;
                // Any mismatch in size, write time or buffer length means the copy may be torn.
                // Failed stays false, so this is treated as transient and the next tick retries.
                // For example, a stat of 5,000,000 bytes with a buffer of 5,004,096 bytes lands
                // here.
                if (CheckedSize(after.Size) != sizeBytes || after.DateModified.UtcDateTime.Ticks != lastWriteTicks || buffer.Length != after.Size)
                {
                    await RecordThrottledStageAsync("heyex-database-busy", "HEYEX wrote its database while it was being copied; retrying next tick. bytes=" + outcome.Bytes.ToString(CultureInfo.InvariantCulture));
                    outcome.FailureSentence = "HEYEX was saving to its database just now; the list will refresh on the next check.";
                    return outcome;
                }

                // The buffer is copied into a byte array on the context, so parsing can run off
                // the calling thread.
                CryptographicBuffer.CopyToByteArray(buffer, out context.bytes);
                lock (mStateLock)
                {
                    // The current index is captured under the lock. Its Generation is carried over
                    // onto the rebuilt index below.
                    context.previous = mIndex;
                }
                stopwatch.Restart();

                HeyexIndex index;
                try
                {
                    // Parsing and index building run on the thread pool. The parse result is
                    // stored on the context before BuildIndex starts.
                    context.db = await Task.Run(new Func<HeyexDatabase>(context.ParseDatabase));
                    outcome.SeriesRows = context.db.Series.Count;
                    index = await Task.Run(new Func<HeyexIndex>(context.BuildIndex));
                    // A rebuild keeps the previous generation string. A new 32-hex-digit GUID is
                    // minted only when there was no previous index or its generation was empty.
                    index.Generation = (context.previous == null || string.IsNullOrEmpty(context.previous.Generation))
                        ? Guid.NewGuid().ToString("N")
                        : context.previous.Generation;
                }
                catch (Exception ex) when (ex is JetFormatException || ex is HeyexFormatException)
                {
                    // Only the two format exceptions become an unreadable outcome. The message is
                    // trimmed to 200 characters for the detail and 140 for the user sentence.
                    outcome.Failed = true;
                    outcome.HealthState = "database unreadable";
                    outcome.Stage = "heyex-database-unreadable";
                    string[] array = new string[6];
                    array[0] = "exceptionType=";
                    array[1] = ex.GetType().Name;
                    array[2] = " detail=";
                    array[3] = SafeDiagnosticText(ex.Message, 200);
                    array[4] = " bytes=";
                    array[5] = context.bytes.Length.ToString(CultureInfo.InvariantCulture);
                    outcome.Detail = string.Concat(array);
                    outcome.FailureSentence = "HEYEX's database (data\\hr.mdb) could not be read: " + SafeDiagnosticText(ex.Message, 140) + ". Send support log if it repeats.";
                    return outcome;
                }

                // ParseMs covers both parsing and index building, because the stopwatch was
                // restarted just before the parse.
                outcome.ParseMs = stopwatch.ElapsedMilliseconds;
                outcome.Changed = true;
                int patientCount = context.db.Patients.Count;
                int seriesCount = index.Count;
                int octSeriesCount = context.db.OctSeriesCount;
                long ticks = DateTimeOffset.UtcNow.UtcDateTime.Ticks;
                // The index and its file metadata are swapped together under the lock, so readers
                // never see a new index paired with old size or ticks. mIndexDirty marks the new
                // index as unpersisted.
                lock (mStateLock)
                {
                    mIndex = index;
                    mIndexDirty = true;
                    mDbSizeBytes = sizeBytes;
                    mDbLastWriteUtcTicks = lastWriteTicks;
                    mDbPatients = patientCount;
                    mDbOctSeries = octSeriesCount;
                }
                // Timing values are published outside the lock with volatile and interlocked
                // writes. mLastIndexMs is read plus parse time; for example, 120 + 340 gives 460.
                Volatile.Write(ref mDbReadUtcTicks, ticks);
                Interlocked.Exchange(ref mLastDbReadMs, outcome.ReadMs);
                Interlocked.Exchange(ref mLastDbParseMs, outcome.ParseMs);
                Interlocked.Exchange(ref mLastIndexMs, outcome.ReadMs + outcome.ParseMs);
                // Values are stored as invariant-culture strings, so they parse identically under
                // any user locale.
                App.mAppSettings.Values[DbSizeSetting] = sizeBytes.ToString(CultureInfo.InvariantCulture);
                App.mAppSettings.Values[DbWriteSetting] = lastWriteTicks.ToString(CultureInfo.InvariantCulture);
                App.mAppSettings.Values[DbPatientsSetting] = patientCount.ToString(CultureInfo.InvariantCulture);
                App.mAppSettings.Values[DbReadUtcSetting] = ticks.ToString(CultureInfo.InvariantCulture);
                App.LogTelemetry("HeyexIndexRebuilt", null, new Dictionary<string, string>
                {
                    {
                        "source",
                        "hr.mdb"
                    },
                    {
                        "jet",
                        context.db.JetVersionLabel
                    },
                    {
                        "patients",
                        patientCount.ToString(CultureInfo.InvariantCulture)
                    },
                    {
                        "series",
                        seriesCount.ToString(CultureInfo.InvariantCulture)
                    },
                    {
                        "oct",
                        octSeriesCount.ToString(CultureInfo.InvariantCulture)
                    },
                    {
                        "bytes",
                        outcome.Bytes.ToString(CultureInfo.InvariantCulture)
                    },
                    {
                        "readMs",
                        outcome.ReadMs.ToString(CultureInfo.InvariantCulture)
                    },
                    {
                        "parseMs",
                        outcome.ParseMs.ToString(CultureInfo.InvariantCulture)
                    },
                    {
                        "forced",
                        force.ToString()
                    },
                    {
                        "manual",
                        (generation == ManualGeneration).ToString()
                    }
                }, new Dictionary<string, double>
                {
                    {
                        "patients",
                        patientCount
                    },
                    {
                        "series",
                        seriesCount
                    },
                    {
                        "readMs",
                        outcome.ReadMs
                    },
                    {
                        "parseMs",
                        outcome.ParseMs
                    }
                });
                // The stage record is awaited after the state is already published. A failure here
                // therefore cannot undo the new index.
                await RecordThrottledStageAsync("heyex-index-rebuilt", string.Concat(new string[]
                {
                    "source=hr.mdb patients=",
                    patientCount.ToString(CultureInfo.InvariantCulture),
                    " series=",
                    seriesCount.ToString(CultureInfo.InvariantCulture),
                    " oct=",
                    octSeriesCount.ToString(CultureInfo.InvariantCulture),
                    " bytes=",
                    outcome.Bytes.ToString(CultureInfo.InvariantCulture),
                    " readMs=",
                    outcome.ReadMs.ToString(CultureInfo.InvariantCulture),
                    " parseMs=",
                    outcome.ParseMs.ToString(CultureInfo.InvariantCulture)
                }));
                return outcome;
            }
            catch (HeyexStoreTimeoutException ex2)
            {
                // Timeouts raised by any guarded store call (stat, read or re-stat) end up here
                // and are reported as a share that is not answering, not as a corrupt database.
                outcome.Failed = true;
                outcome.HealthState = ShareNotAnsweringState;
                outcome.Stage = "heyex-store-timeout";
                outcome.Detail = string.Concat(new string[]
                {
                    "what=",
                    ex2.What,
                    " timeoutSeconds=",
                    ex2.Timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture)
                });
                outcome.FailureSentence = ShareNotAnsweringSentence;
                LogStoreTimeout(ex2, 0, 0);
                return outcome;
            }
            finally
            {
                // The gate is released on every path that passed WaitAsync, including the early
                // returns inside the lock and any exception that propagates.
                mDbGate.Release();
            }
        }
    }
}
