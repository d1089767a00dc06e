using System;
using System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>One token for work run off the UI thread that either of two tokens cancels; disposed with the work.</summary>
    internal sealed class MtaCancellationScope : IDisposable
    {
        private readonly CancellationTokenSource mLinked;

        private MtaCancellationScope(CancellationTokenSource linked)
        {
            mLinked = linked;
        }

        public CancellationToken Token
        {
            get { return mLinked.Token; }
        }

        public static MtaCancellationScope CreateLinked(CancellationToken first, CancellationToken second)
        {
            return new MtaCancellationScope(CancellationTokenSource.CreateLinkedTokenSource(first, second));
        }

        public void Dispose()
        {
            mLinked.Dispose();
        }
    }
}
