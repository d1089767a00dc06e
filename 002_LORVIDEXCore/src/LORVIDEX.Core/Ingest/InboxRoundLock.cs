using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>The Inbox sweep single-flight lock, heartbeat-released.
    ///
    /// <para>Acquisition and release are an explicit atomic handoff, so the lock is owned by a
    /// round of work identified by a token. An owner that does not report in for
    /// <see cref="StuckAfter"/> loses the lock, a report-in refreshes it, and a superseded
    /// owner can neither release it nor report in.</para></summary>
    public sealed class InboxRoundLock {
        long mState; // 0 = free; otherwise the owner's last report-in, in UTC ticks

        /// <param name="stuckAfter">A held lock whose owner has not reported in for this long is
        /// taken over rather than contended.</param>
        public InboxRoundLock(TimeSpan stuckAfter){
            if(stuckAfter<=TimeSpan.Zero)throw new ArgumentOutOfRangeException("stuckAfter");
            StuckAfter=stuckAfter;
        }

        public TimeSpan StuckAfter{get;}

        /// <summary>Acquires the lock, or takes it over when its owner has stopped reporting in.
        /// On success <paramref name="token"/> is the owner's identity for this round, and
        /// <paramref name="tookOver"/> is true when the lock was a stuck owner's rather than a
        /// free one.</summary>
        public bool TryEnter(long nowUtcTicks,out long token,out bool tookOver){
            token=0L;
            tookOver=false;
            long stamp=Math.Max(1L,nowUtcTicks);
            long held=Interlocked.Read(ref mState);
            if(held==0L){
                if(Interlocked.CompareExchange(ref mState,stamp,0L)==0L){ token=stamp; return true; }
                return false; // another thread won the acquire race
            }
            if(stamp-held<StuckAfter.Ticks)return false; // a live owner keeps the lock
            if(Interlocked.CompareExchange(ref mState,stamp,held)!=held)return false; // released or reported in while observed stuck
            token=stamp;
            tookOver=true;
            return true;
        }

        /// <summary>The owner's report-in: refreshes the idle clock and the caller's token. False
        /// when the lock has moved on.</summary>
        public bool NoteProgress(ref long token,long nowUtcTicks){
            if(token==0L)return false;
            if(nowUtcTicks<=token)return IsOwner(token); // nothing new to report at this reading
            if(Interlocked.CompareExchange(ref mState,nowUtcTicks,token)!=token)return false; // the lock moved on
            token=nowUtcTicks;
            return true;
        }

        /// <summary>True while <paramref name="token"/> names the round that owns the lock.</summary>
        public bool IsOwner(long token){ return token!=0L&&Interlocked.Read(ref mState)==token; }

        /// <summary>Releases the lock, and only while <paramref name="token"/> still owns it —
        /// a caller whose round was taken over leaves the new owner's lock in place. False when
        /// the caller no longer owned it.</summary>
        public bool Exit(long token){ return token!=0L&&Interlocked.CompareExchange(ref mState,0L,token)==token; }

        /// <summary>True while a round is held and its owner has reported in within
        /// <see cref="StuckAfter"/>.</summary>
        public bool IsHeld(long nowUtcTicks){
            long held=Interlocked.Read(ref mState);
            return held!=0L&&nowUtcTicks-held<StuckAfter.Ticks;
        }

        /// <summary>Releases the lock from outside the round, only while at least
        /// <paramref name="idleFor"/> has passed since the owner's last report-in. False for a
        /// free lock or a live owner.</summary>
        public bool ReleaseIfIdleFor(TimeSpan idleFor,long nowUtcTicks){
            long held=Interlocked.Read(ref mState);
            if(held==0L||nowUtcTicks-held<idleFor.Ticks)return false;
            return Interlocked.CompareExchange(ref mState,0L,held)==held;
        }
    }
}
