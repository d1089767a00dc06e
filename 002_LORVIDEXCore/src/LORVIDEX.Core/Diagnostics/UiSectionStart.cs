using System;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Diagnostics
{
    // Runs the synchronous start of an asynchronous operation inside a UI section; the section
    // closes as soon as the start returns, not when the returned task completes.
    public static class UiSectionStart
    {
        public static Task Run(IDisposable scope, Func<Task> start)
        {
            using (scope)
            {
                return start();
            }
        }

        public static Task<T> Run<T>(IDisposable scope, Func<Task<T>> start)
        {
            using (scope)
            {
                return start();
            }
        }
    }
}
