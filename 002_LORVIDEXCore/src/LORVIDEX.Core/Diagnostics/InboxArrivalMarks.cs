using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>
    /// Remembers which working file names have been seen in the save folder. A mark follows its file when the file is
    /// renamed, and is forgotten when the file is gone. Marks are keyed by name and capped in number.
    /// </summary>
    public sealed class InboxArrivalMarks
    {
        /// <summary>
        /// The cap on marks. When a new mark would go past it, every mark is cleared.
        /// </summary>
        public const int MaxMarks = 50000;

        private readonly object            mLock  = new object();
        private readonly HashSet<string>   mKeys  = new HashSet<string>(StringComparer.Ordinal);

        public int Count
        {
            get { lock (mLock) { return mKeys.Count; } }
        }

        /// <summary>
        /// Records that <paramref name="workingName"/> has been seen. Names that do not look like saves are ignored.
        /// </summary>
        public void Mark(string workingName)
        {
            string Key = SaveOrigin.WorkingKey(workingName);
            if (Key == null) return;

            lock (mLock)
            {
                if (mKeys.Count >= MaxMarks && !mKeys.Contains(Key)) mKeys.Clear();

                mKeys.Add(Key);
            }
        }

        /// <summary>
        /// True if <paramref name="workingName"/> has been marked. False only means that there is no mark. It does not
        /// mean that the file is old.
        /// </summary>
        public bool Has(string workingName)
        {
            string Key = SaveOrigin.WorkingKey(workingName);
            if (Key == null) return false;

            lock (mLock) return mKeys.Contains(Key);
        }

        /// <summary>Moves a mark from the previous working name to the new one when the file is renamed.</summary>
        public void Carry(string previousName, string newName)
        {
            string OldKey = SaveOrigin.WorkingKey(previousName);
            string NewKey = SaveOrigin.WorkingKey(newName);
            if (OldKey == null || NewKey == null) return;

            lock (mLock)
            {
                if (mKeys.Remove(OldKey)) mKeys.Add(NewKey);
            }
        }

        /// <summary>Forgets a mark when its file is renamed away or deleted.</summary>
        public void Forget(string workingName)
        {
            string Key = SaveOrigin.WorkingKey(workingName);
            if (Key == null) return;

            lock (mLock) mKeys.Remove(Key);
        }
    }
}
