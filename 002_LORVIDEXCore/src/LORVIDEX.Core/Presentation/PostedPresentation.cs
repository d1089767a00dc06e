using System;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Presentation
{
    /// <summary>
    /// Owns presentation work queued from a caller that does not want to wait for it, while
    /// still observing a faulted operation. The failure callback, when supplied, is a
    /// best-effort diagnostic sink, not a substitute for normal exception handling in
    /// presentation code.
    /// </summary>
    public static class PostedPresentation
    {
        public static void Post(
            Func<Task> enqueue,
            Action<Exception> reportFailure)
        {
            ObserveAsync(enqueue, reportFailure);
        }

        private static async Task ObserveAsync(
            Func<Task> enqueue,
            Action<Exception> reportFailure)
        {
            try
            {
                await enqueue().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                try
                {
                    reportFailure?.Invoke(ex);
                }
                catch
                {
                    // A diagnostic sink must never turn a faulted presentation into an unobserved fault.
                }
            }
        }
    }
}
