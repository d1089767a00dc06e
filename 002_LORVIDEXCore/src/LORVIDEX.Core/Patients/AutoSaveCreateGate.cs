using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Patients
{
    /// <summary>
    /// One patient creation at a time per patient identity (tenant, names, birth date, EMR id): while one auto-save looks the
    /// patient up or creates it, the others for the same identity wait, and then reuse its answer for a short while when it is
    /// still valid, so a burst of images of a new patient creates the patient once.
    /// </summary>
    public sealed class AutoSaveCreateGate<T> where T : class
    {
        private static readonly TimeSpan MemoLifetime = TimeSpan.FromMinutes(2);

        private sealed class Entry
        {
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
            public T Memo;
            public DateTimeOffset MemoUtc;
        }

        private readonly Func<DateTimeOffset> mClock;
        private readonly Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <param name="clock">The time source (null: the system clock).</param>
        public AutoSaveCreateGate(Func<DateTimeOffset> clock)
        {
            mClock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public static string BuildKey(int tenantId, string lastName, string firstName, long dobMillis, string emrId)
        {
            return string.Join("|",
                tenantId.ToString(CultureInfo.InvariantCulture),
                DuplicatePatientRules.NormalizeText(lastName) ?? string.Empty,
                DuplicatePatientRules.NormalizeText(firstName) ?? string.Empty,
                dobMillis.ToString(CultureInfo.InvariantCulture),
                DuplicatePatientRules.NormalizeText(emrId) ?? string.Empty);
        }

        /// <summary>
        /// Runs <paramref name="lookup"/>, then <paramref name="create"/> when the lookup found nothing, for this key alone;
        /// a caller that waited reuses the last answer for the key when <paramref name="isStillValid"/> says so.
        /// </summary>
        public async Task<T> RunAsync(string key, Func<Task<T>> lookup, Func<Task<T>> create, Func<T, Task<bool>> isStillValid, AutoSaveCreateGateMetrics metrics)
        {
            Entry entry;
            lock (mEntries)
            {
                if (!mEntries.TryGetValue(key, out entry))
                    mEntries[key] = entry = new Entry();
            }

            Stopwatch waited = Stopwatch.StartNew();
            await entry.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (metrics != null)
                    metrics.GateWaitMs = waited.ElapsedMilliseconds;

                if (entry.Memo != null && mClock() - entry.MemoUtc < MemoLifetime && await isStillValid(entry.Memo).ConfigureAwait(false))
                {
                    if (metrics != null)
                        metrics.GateHit = true;
                    return entry.Memo;
                }

                T found = await lookup().ConfigureAwait(false) ?? await create().ConfigureAwait(false);
                entry.Memo = found;
                entry.MemoUtc = mClock();
                return found;
            }
            finally
            {
                entry.Gate.Release();
            }
        }
    }
}
