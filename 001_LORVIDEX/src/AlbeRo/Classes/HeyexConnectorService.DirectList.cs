using System;
using System.Collections.Generic;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    /// <summary>The direct (native) listing of the HEYEX ImagePool: what it is gated on, and what a listing becomes.</summary>
    public sealed partial class HeyexConnectorService
    {
        /// <summary>The pool folders whose direct listing was asked for (bounded; see <see cref="HeyexPoolConfirmedList"/>).</summary>
        private readonly HashSet<string> mPoolDirectListConfirmed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private sealed partial class HeyexRootLayout
        {
            /// <summary>The PC the granted root is on (\\pc\share…); null for a root on this PC.</summary>
            internal string RemoteMachine
            {
                get
                {
                    string host;
                    string share;
                    return Granted != null && DeviceShareCode.TryParseUnc(Granted.Path, out host, out share) ? host : null;
                }
            }
        }

        private sealed partial class PoolDirectSweep
        {
            private readonly HashSet<int> mPassed = new HashSet<int>();

            /// <summary>The ids of the pool folders the sweep has read so far (a copy).</summary>
            internal HashSet<int> PassedBuckets
            {
                get { lock (mPassed) { return new HashSet<int>(mPassed); } }
            }

            /// <summary>The sweep has read the folder with this id.</summary>
            internal void NotePassed(int id)
            {
                lock (mPassed) { mPassed.Add(id); }
            }
        }

        /// <summary>Whether the HEYEX connector is attached to its pool right now (running).</summary>
        private static class Currently
        {
            public const int Detached = 0;
            public const int Attached = 1;

            public static int State
            {
                get { return Instance.IsRunning ? Attached : Detached; }
            }
        }

        /// <summary>The settings the direct listing reads.</summary>
        private static class Settings
        {
            /// <summary>What the HEYEX root was found to be: <see cref="HeyexProductClaim.ImagePool"/> for HEYEX 2's ImagePool.</summary>
            public static string HeyexProductClaim
            {
                get
                {
                    HeyexRootLayout layout = Instance.mCurrentLayout;
                    return layout != null && layout.Kind == HeyexStoreKind.ImagePool ? LORVIDEX.Core.Heidelberg.HeyexProductClaim.ImagePool : string.Empty;
                }
            }

            /// <summary>How long one direct listing of a pool folder may take in all.</summary>
            public static readonly TimeSpan HeyexListTotalBudget = TimeSpan.FromSeconds(20);
        }

        /// <summary>A direct listing's child folders as the pool walk takes them: id folders in id order, each with its stamp.</summary>
        private static List<PoolChild> RankDirectChildren(List<DirectFolderStamp.Stamp> stamps)
        {
            var children = new List<PoolChild>(stamps.Count);
            foreach (DirectFolderStamp.Stamp stamp in stamps)
            {
                if (HeyexImagePoolLayout.IsIdName(stamp.Name))
                {
                    children.Add(new PoolChild { Name = stamp.Name, Stamp = stamp.StampUtcTicks });
                }
            }
            children.Sort((a, b) => HeyexPoolDirectListPolicy.CompareIdNames(a.Name, b.Name));
            return children;
        }
    }
}
