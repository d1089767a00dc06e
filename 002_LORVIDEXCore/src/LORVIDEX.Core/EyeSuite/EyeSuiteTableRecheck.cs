using System;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// The timing of further looks for a table row whose personCloud reply is not final yet:
    /// one early look, then one later, at most <see cref="MaxLooks"/>.
    /// </summary>
    public static class EyeSuiteTableRecheck
    {
        public static readonly TimeSpan First = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan Again = TimeSpan.FromMinutes(1);
        public const int MaxLooks = 2;

        /// <summary>
        /// True while the reply is PatientNotFound.
        /// </summary>
        public static bool AsksAgain(OptosAdvanceCloudPresence personCloud)
        {
            return personCloud == OptosAdvanceCloudPresence.PatientNotFound;
        }

        /// <summary>
        /// The pause before look number looksDone + 1 (look 0 is the extraction already in
        /// hand); null when that look won't be taken.
        /// </summary>
        public static TimeSpan? NextLook(OptosAdvanceCloudPresence personCloud, int looksDone)
        {
            return NextLook(personCloud, looksDone, false);
        }

        /// <summary>
        /// Also asks again when a photo was sent by another route and doesn't show yet, unless
        /// the device is still checking.
        /// </summary>
        public static bool AsksAgain(OptosAdvanceCloudPresence personCloud, bool photoSentNotShowing)
        {
            return AsksAgain(personCloud)
                || (photoSentNotShowing && personCloud != OptosAdvanceCloudPresence.Checking);
        }

        /// <summary>
        /// As above; looksDone counts timed looks. The first look follows after
        /// <see cref="First"/>, later ones after <see cref="Again"/>.
        /// </summary>
        public static TimeSpan? NextLook(OptosAdvanceCloudPresence personCloud, int looksDone, bool photoSentNotShowing)
        {
            if (!AsksAgain(personCloud, photoSentNotShowing) || looksDone >= MaxLooks || looksDone < 0) return null;
            return looksDone == 0 ? First : Again;
        }
    }
}
