using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>One failed Inbox file in the retry memory — for the diagnostics dump.</summary>
    public sealed class InboxRetryEntry {
        public string Path{ get; internal set; }
        public string Kind{ get; internal set; }
        public int Failures{ get; internal set; }
        public DateTimeOffset FirstFailureUtc{ get; internal set; }
        public DateTimeOffset NextRetryUtc{ get; internal set; }
        public bool HadSettleTimeout{ get; internal set; }
    }

    /// <summary>The retry memory for failed Inbox files. Successive failures of one path wait
    /// one, two, five, ten and then fifteen minutes before the next attempt.</summary>
    public sealed class InboxRetryBook {
        public const int MaxEntries=5000;

        public static readonly TimeSpan[] Schedule={
            TimeSpan.FromMinutes(1),TimeSpan.FromMinutes(2),TimeSpan.FromMinutes(5),TimeSpan.FromMinutes(10),TimeSpan.FromMinutes(15) };

        /// <summary>How long a change seen during a copy is remembered.</summary>
        public static readonly TimeSpan ChangedAgainWindow=TimeSpan.FromMinutes(10);

        /// <summary>Records that a source changed during a copy. Returns true when no earlier
        /// change of that path was recorded within <see cref="ChangedAgainWindow"/>.</summary>
        public bool NoteSourceChanged(string path,DateTimeOffset utcNow){
            if(string.IsNullOrWhiteSpace(path))return false;
            lock(mLock){
                DateTimeOffset windowStart;
                bool counts=mChangedUnderCopy.TryGetValue(path,out windowStart)
                    &&(utcNow-windowStart)<ChangedAgainWindow;
                if(!counts && mChangedUnderCopy.Count>=1000) mChangedUnderCopy.Clear();
                mChangedUnderCopy[path]=utcNow;
                return !counts;
            }
        }

        /// <summary>The wait after the Nth straight failure: 1 min, 2 min, 5 min, 10 min, then
        /// 15 min.</summary>
        public static TimeSpan DelayAfter(int failures){
            int i=Math.Max(1,failures)-1;
            return Schedule[Math.Min(i,Schedule.Length-1)];
        }

        /// <summary>Records a failure and its next due time.</summary>
        public InboxRetryEntry NoteFailure(string path,InboxFileOutcome outcome,DateTimeOffset utcNow){
            if(string.IsNullOrWhiteSpace(path))return null;
            lock(mLock){
                InboxRetryEntry entry;
                if(!mEntries.TryGetValue(path,out entry)){
                    if(mEntries.Count>=MaxEntries)DropFurthestLocked();
                    entry=new InboxRetryEntry{ Path=path, FirstFailureUtc=utcNow };
                    mEntries[path]=entry;
                }
                entry.Failures++;
                entry.Kind=outcome.ToString();
                entry.NextRetryUtc=utcNow+DelayAfter(entry.Failures);
                if(outcome==InboxFileOutcome.SettleTimeout)entry.HadSettleTimeout=true;
                return Copy(entry);
            }
        }

        /// <summary>True while a path's next attempt is still in the future.</summary>
        public bool IsWaiting(string path,DateTimeOffset utcNow){
            if(string.IsNullOrWhiteSpace(path))return false;
            lock(mLock){
                InboxRetryEntry entry;
                return mEntries.TryGetValue(path,out entry)&&entry.NextRetryUtc>utcNow;
            }
        }

        /// <summary>How long one copy waits for a quiet source: the short retry wait once the
        /// path has already timed out unsettled, the first wait otherwise.</summary>
        public int SettleSecondsFor(string path){
            if(string.IsNullOrWhiteSpace(path))return InboxBatchRules.FirstSettleSeconds;
            lock(mLock){
                InboxRetryEntry entry;
                return mEntries.TryGetValue(path,out entry)&&entry.HadSettleTimeout ? InboxBatchRules.RetrySettleSeconds : InboxBatchRules.FirstSettleSeconds;
            }
        }

        /// <summary>How many straight failures are remembered for a path (0 for none).</summary>
        public int FailuresFor(string path){
            if(string.IsNullOrWhiteSpace(path))return 0;
            lock(mLock){ InboxRetryEntry entry; return mEntries.TryGetValue(path,out entry)?entry.Failures:0; }
        }

        /// <summary>The outcome kind remembered for a path (null when nothing is remembered).</summary>
        public string KindFor(string path){
            if(string.IsNullOrWhiteSpace(path))return null;
            lock(mLock){ InboxRetryEntry entry; return mEntries.TryGetValue(path,out entry)?entry.Kind:null; }
        }

        /// <summary>Forgets one path — its copy succeeded.</summary>
        public void NoteDone(string path){
            if(string.IsNullOrWhiteSpace(path))return;
            lock(mLock)mEntries.Remove(path);
        }

        /// <summary>The earliest next-attempt time across the memory, for scheduling the next
        /// listing. Null when nothing is waiting.</summary>
        public DateTimeOffset? EarliestRetryUtc{
            get{
                lock(mLock){
                    DateTimeOffset? earliest=null;
                    foreach(InboxRetryEntry entry in mEntries.Values)
                        if(earliest==null||entry.NextRetryUtc<earliest.Value)earliest=entry.NextRetryUtc;
                    return earliest;
                }
            }
        }

        /// <summary>True when at least one remembered file is due for another attempt.</summary>
        public bool HasRetryDue(DateTimeOffset utcNow){
            DateTimeOffset? earliest=EarliestRetryUtc;
            return earliest!=null&&earliest.Value<=utcNow;
        }

        /// <summary>Drops every path whose backoff has elapsed, returning how many were
        /// forgotten.</summary>
        public int ForgetDue(DateTimeOffset utcNow){
            lock(mLock){
                var due=new List<string>();
                foreach(KeyValuePair<string,InboxRetryEntry> pair in mEntries)
                    if(pair.Value.NextRetryUtc<=utcNow)due.Add(pair.Key);
                foreach(string path in due)mEntries.Remove(path);
                return due.Count;
            }
        }

        public int FailureCount{
            get{
                lock(mLock){
                    int count=0;
                    foreach(InboxRetryEntry entry in mEntries.Values)
                        if(!string.Equals(entry.Kind,InboxFileOutcome.Gone.ToString(),StringComparison.Ordinal))count++;
                    return count;
                }
            }
        }

        public int Count{ get{ lock(mLock)return mEntries.Count; } }

        public void Clear(){ lock(mLock){ mEntries.Clear(); mChangedUnderCopy.Clear(); } }

        /// <summary>Drops the entry with the latest next-try time to respect the bound. O(n),
        /// called only at the bound.</summary>
        void DropFurthestLocked(){
            string key=null;
            DateTimeOffset latest=DateTimeOffset.MinValue;
            foreach(KeyValuePair<string,InboxRetryEntry> pair in mEntries)
                if(pair.Value.NextRetryUtc>latest){ latest=pair.Value.NextRetryUtc; key=pair.Key; }
            if(key!=null)mEntries.Remove(key);
        }

        static InboxRetryEntry Copy(InboxRetryEntry entry){
            return new InboxRetryEntry{
                Path=entry.Path, Kind=entry.Kind, Failures=entry.Failures,
                FirstFailureUtc=entry.FirstFailureUtc, NextRetryUtc=entry.NextRetryUtc,
                HadSettleTimeout=entry.HadSettleTimeout };
        }

        private readonly Dictionary<string,InboxRetryEntry> mEntries=new Dictionary<string,InboxRetryEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string,DateTimeOffset> mChangedUnderCopy=new Dictionary<string,DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        private readonly object mLock=new object();
    }
}
