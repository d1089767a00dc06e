using System;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>How the history cap holds back the older images, and when one more source's history
    /// may start.</summary>
    public sealed partial class HistoryBacklogGate
    {
        /// <summary>The number of images a source may still be bringing in before the next source's
        /// history has to wait its turn.</summary>
        public const int DefaultCapFiles = 200;

        /// <summary>The highest number an override may carry.</summary>
        public const int MaxCapFiles = 100_000;

        private readonly object mLock = new object();
        private bool mHeld;

        public bool IsHeld { get { lock (mLock) return mHeld; } }

        public static int ResumeAt(int capFiles) => capFiles > 0 ? capFiles / 2 : 0;

        public bool Update(int backlogFiles, int capFiles)
        {
            lock (mLock)
            {
                if (backlogFiles < 0 || capFiles <= 0)
                {
                    mHeld = false;
                    return false;
                }
                if (mHeld)
                {
                    if (backlogFiles <= ResumeAt(capFiles)) mHeld = false;
                }
                else if (backlogFiles >= capFiles)
                {
                    mHeld = true;
                }
                return mHeld;
            }
        }

        public static int? ParseCapOverride(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return null;
            if (value < 0 || value > MaxCapFiles) return null;
            return value;
        }
    }
}
