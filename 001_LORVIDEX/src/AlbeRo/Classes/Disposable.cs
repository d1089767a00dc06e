using System;
using System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>An IDisposable that runs an action once, on the first Dispose (a lease released by using).</summary>
    internal sealed class Disposable : IDisposable
    {
        private Action release;

        private Disposable(Action release)
        {
            this.release = release;
        }

        public static IDisposable Create(Action release)
        {
            return new Disposable(release);
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref release, null)?.Invoke();
        }
    }
}
