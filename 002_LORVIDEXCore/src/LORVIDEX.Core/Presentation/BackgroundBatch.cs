using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Presentation
{
    /// <summary>
    /// Bounded concurrency for independent off-thread work whose original order must be
    /// preserved: the results are returned in input order.
    /// </summary>
    public static class BackgroundBatch
    {
        /// <param name="maxConcurrency">
        /// The most items prepared at one time. Item work completes in an unspecified order;
        /// the returned array is in input order for every call.
        /// </param>
        public static Task<TResult[]> PrepareAsync<T, TResult>(
            IReadOnlyList<T> items,
            Func<T, Task<TResult>> prepare,
            int maxConcurrency = 8)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            if (prepare == null)
                throw new ArgumentNullException(nameof(prepare));
            if (maxConcurrency <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxConcurrency));

            return PrepareCoreAsync(items, prepare, maxConcurrency);
        }

        private static async Task<TResult[]> PrepareCoreAsync<T, TResult>(
            IReadOnlyList<T> items,
            Func<T, Task<TResult>> prepare,
            int maxConcurrency)
        {
            TResult[] results = new TResult[items.Count];
            Task[] workers = new Task[Math.Min(items.Count, maxConcurrency)];
            int nextIndex = -1;

            for (int completed = 0; completed < workers.Length; completed++)
            {
                workers[completed] = Task.Run(async () =>
                {
                    int index;
                    while ((index = Interlocked.Increment(ref nextIndex)) < results.Length)
                        results[index] = await prepare(items[index]).ConfigureAwait(false);
                });
            }

            await Task.WhenAll(workers).ConfigureAwait(false);
            return results;
        }
    }
}
