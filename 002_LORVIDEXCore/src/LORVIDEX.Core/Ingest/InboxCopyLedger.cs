using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>A bounded, in-memory record of Inbox files whose copies were already proven,
    /// and whose source file was left behind because removing it then failed. The next sweep
    /// can retry the removal alone instead of copying the source again.
    ///
    /// <para>Keyed on the exact source path and the stamp captured at that copy. A source file
    /// whose size or last-write time has since changed is a different file and is treated as
    /// unknown, so nothing relies on a remembered answer once the file has been put back.</para></summary>
    public sealed class InboxCopyLedger {

        public const int MaxEntries=2000; // bound memory

        private sealed class Entry { public InboxSourceStamp Stamp; public string WorkingName; public DateTimeOffset CopiedUtc; /* sweeps a failed removal has been retried across */ public int DeleteRetries; }

        public void RecordCopiedNotDeleted(string sourcePath,InboxSourceStamp stampAtCopy,string workingName,DateTimeOffset utcNow){
            if(string.IsNullOrWhiteSpace(sourcePath))return;
            lock(mLock){
                Entry existing;
                if(mEntries.TryGetValue(sourcePath,out existing)&&existing.Stamp.Equals(stampAtCopy)){ existing.DeleteRetries++; return; }
                if(mEntries.Count>=MaxEntries)DropOldestLocked();
                mEntries[sourcePath]=new Entry{ Stamp=stampAtCopy, WorkingName=workingName, CopiedUtc=utcNow };
            }
        }

        /// <summary>True only when the proof already held for this exact source version. A source
        /// whose stamp no longer matches is forgotten on the spot, so a put-back or replaced
        /// file always starts from its own copy.</summary>
        public bool IsAlreadyCopied(string sourcePath,InboxSourceStamp current){
            if(string.IsNullOrWhiteSpace(sourcePath))return false;
            lock(mLock){
                Entry entry;
                if(!mEntries.TryGetValue(sourcePath,out entry))return false;
                if(entry.Stamp.Equals(current))return true;
                mEntries.Remove(sourcePath);
                return false;
            }
        }

        public bool Contains(string sourcePath){
            if(string.IsNullOrWhiteSpace(sourcePath))return false;
            lock(mLock)return mEntries.ContainsKey(sourcePath);
        }

        /// <summary>The working-folder file holding the staged copy for a source, when the ledger
        /// knows which file that is.</summary>
        public string WorkingNameFor(string sourcePath){
            if(string.IsNullOrWhiteSpace(sourcePath))return null;
            lock(mLock){ Entry entry; return mEntries.TryGetValue(sourcePath,out entry)?entry.WorkingName:null; }
        }

        /// <summary>How many sweeps have retried this source's removal since its copy was proven
        /// (0 when unknown).</summary>
        public int DeleteRetriesFor(string sourcePath){
            if(string.IsNullOrWhiteSpace(sourcePath))return 0;
            lock(mLock){ Entry entry; return mEntries.TryGetValue(sourcePath,out entry)?entry.DeleteRetries:0; }
        }

        /// <summary>Forgets one source.</summary>
        public void Forget(string sourcePath){
            if(string.IsNullOrWhiteSpace(sourcePath))return;
            lock(mLock)mEntries.Remove(sourcePath);
        }

        /// <summary>Forgets every source whose working copy is this file.</summary>
        public void ForgetWorkingName(string workingName){
            if(string.IsNullOrWhiteSpace(workingName))return;
            lock(mLock){
                var keys=new List<string>();
                foreach(KeyValuePair<string,Entry> pair in mEntries)
                    if(string.Equals(pair.Value.WorkingName,workingName,StringComparison.OrdinalIgnoreCase))keys.Add(pair.Key);
                foreach(string key in keys)mEntries.Remove(key);
            }
        }

        public void Clear(){ lock(mLock)mEntries.Clear(); }

        public int Count{ get{ lock(mLock)return mEntries.Count; } }

        /// <summary>Drops the oldest entry to respect the bound. O(n), called only at the bound.</summary>
        private void DropOldestLocked(){
            string oldestKey=null;
            DateTimeOffset oldest=DateTimeOffset.MaxValue;
            foreach(KeyValuePair<string,Entry> pair in mEntries)
                if(pair.Value.CopiedUtc<oldest){ oldest=pair.Value.CopiedUtc; oldestKey=pair.Key; }
            if(oldestKey!=null)mEntries.Remove(oldestKey);
        }

        private readonly Dictionary<string,Entry> mEntries=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object mLock=new object();
    }
}
