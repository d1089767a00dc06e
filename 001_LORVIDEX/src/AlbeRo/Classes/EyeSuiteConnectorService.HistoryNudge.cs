using System;
using System.Threading;
using Windows.System.Threading;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    /// <summary>
    /// After a history pass that got nothing done the poll is woken again a few times (NoteImageHistoryPassAsync):
    /// how often, how long it waits, and the wake itself.
    /// </summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private const int ImageHistoryRestartCap = 3;
        private static readonly TimeSpan ImageHistoryRestartDelay = TimeSpan.FromSeconds(2);

        private int mImageHistoryRestarts;
        /// <summary>The root guard of the image pass that is probing roots right now; null between passes.</summary>
        private EyeSuiteRootGuardProbe mImageRootGuard;
        private PollNudge mNudge => new PollNudge(this);

        /// <summary>True while the run the last pass belonged to is still the connector's run (not stopped or restarted since).</summary>
        private bool EnsureExpectedVersion()
        {
            lock (mTimerLock)
            {
                return mTimer != null && Volatile.Read(ref mActivePollGeneration) == mRunGeneration;
            }
        }

        /// <summary>Runs the poll now instead of at the next timer tick.</summary>
        private sealed class PollNudge
        {
            private readonly EyeSuiteConnectorService mOwner;

            internal PollNudge(EyeSuiteConnectorService owner)
            {
                mOwner = owner;
            }

            internal void Set()
            {
                ThreadPoolTimer timer;
                lock (mOwner.mTimerLock)
                    timer = mOwner.mTimer;
                if (timer != null)
                    mOwner.OnPollTimerTick(timer);
            }
        }
    }

    /// <summary>How long the browser's sweep lets one root probe run before the pass counts the root as slow.</summary>
    internal static class EyeSuiteBrowserSweepGuard
    {
        internal static readonly TimeSpan RootProbeTimeout = TimeSpan.FromSeconds(10);
    }
}
