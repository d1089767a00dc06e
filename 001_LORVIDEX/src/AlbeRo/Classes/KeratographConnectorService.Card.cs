using System;
using System.Threading;

namespace AlbeRo.Classes
{
    /// <summary>What the Keratograph card shows of the export lane, and the card's "folder chosen" nudge.</summary>
    public sealed partial class KeratographConnectorService
    {
        /// <summary>Why the export folder can't be read (null when it can, or before the first pass).</summary>
        public string ExportRefusal { get { lock (mStateLock) return mExportRefusal ?? mExportReadProblem; } }

        /// <summary>When the last exported map was sent, local; null before one was.</summary>
        public DateTime? LastExportSentLocal
        {
            get
            {
                long ticks = Interlocked.Read(ref mLastExportSentUtcTicks);
                return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
            }
        }

        /// <summary>The export folder was just chosen: look now.</summary>
        public void ExportFolderChosen()
        {
            lock (mStateLock)
                mExportReadProblem = null;
            Interlocked.Exchange(ref mNextExportListUtcTicks, 0);
            Interlocked.Exchange(ref mExportFolderBackoffUntilUtcTicks, 0);
            Interlocked.Exchange(ref mExportFolderBackoffTicks, 0);
        }
    }
}
