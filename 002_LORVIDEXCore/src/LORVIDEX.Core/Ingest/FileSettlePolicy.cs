using System;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>Pure policy for letting an image file finish landing before reading it: wait while the
    /// file is still open, up to a maximum number of probes with a fixed delay between them.</summary>
    public static class FileSettlePolicy
    {
        public const int DefaultMaxAttempts = 300;
        public const int DefaultDelayMilliseconds = 1000;

        /// <summary>Waits while <paramref name="isFileOpenAsync"/> reports the file is still open, for
        /// at most <paramref name="maxAttempts"/> waits, sleeping <paramref name="delayMilliseconds"/>
        /// each time. Returns the number of waits made; a non-positive attempt count probes nothing.</summary>
        public static async Task<int> WaitWhileFileOpenAsync(
            Func<Task<bool>> isFileOpenAsync,
            int maxAttempts,
            int delayMilliseconds,
            Func<int, Task> onWaitIterationAsync)
        {
            if (isFileOpenAsync == null) throw new ArgumentNullException(nameof(isFileOpenAsync));

            int attempts = 0;
            while (attempts < maxAttempts && await isFileOpenAsync().ConfigureAwait(false))
            {
                await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                if (onWaitIterationAsync != null)
                    await onWaitIterationAsync(attempts).ConfigureAwait(false);
                attempts++;
            }
            return attempts;
        }
    }
}
