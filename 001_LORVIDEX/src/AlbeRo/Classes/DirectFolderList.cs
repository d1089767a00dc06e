using System.Collections.Generic;
using System.Threading;
using LORVIDEX.Core.Heidelberg;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The child folders of one folder, each with its last-write stamp, read straight from the file system through
    /// <see cref="DirectFolderStamp"/> (no StorageFolder broker). Returns 0, or the Win32 error, or -5 when the caller
    /// abandoned the listing before it finished.
    /// </summary>
    internal static class DirectFolderList
    {
        /// <summary>True once the native functions turned out not to exist on this Windows.</summary>
        public static bool RouteMissing
        {
            get { return DirectFolderStamp.RouteMissing; }
        }

        public static int List(string folderPath, List<HeyexDirectListEntry> entries, CancellationTokenSource abandon)
        {
            DirectFolderStamp.StampResult result = DirectFolderStamp.ListLive(folderPath, null, HeyexPoolDirectListPolicy.Wait);
            if (abandon != null && abandon.IsCancellationRequested)
            {
                return HeyexPoolDirectListPolicy.ErrorAbandoned;
            }
            if (result.Stamps == null)
            {
                return result.Error;
            }
            foreach (DirectFolderStamp.Stamp stamp in result.Stamps)
            {
                entries.Add(new HeyexDirectListEntry(stamp.Name, stamp.StampUtcTicks));
            }
            return 0;
        }
    }
}
