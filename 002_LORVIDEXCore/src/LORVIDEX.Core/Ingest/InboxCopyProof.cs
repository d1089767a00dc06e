using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>Why a copy could not be proven complete, kept as a stable code the record can
    /// show. Null from <see cref="InboxCopyProof.WhyNotProven"/> means the proof holds.</summary>
    public static class InboxCopyProof {
        public const string WorkingCopyMissing="working-copy-missing";
        public const string WorkingSizeMismatch="working-size-mismatch";
        public const string SourceUnreadable="source-unreadable";
        public const string SourceChangedDuringCopy="source-changed-during-copy";

        /// <summary>What to do after a copy: a proven copy removes the source; any other answer
        /// keeps the source, and says what becomes of the copy.</summary>
        public static InboxCopyAction Decide(InboxSourceStamp before,InboxSourceStamp? after,ulong? workingCopySize){
            if(WhyNotProven(before,after,workingCopySize)==null)return InboxCopyAction.DeleteSource;
            // Without a working copy nothing of the source was taken, so the source is what stays.
            if(!workingCopySize.HasValue)return InboxCopyAction.KeepSource;
            // The source can no longer be read: a copy of the expected size is remembered, any
            // other copy is kept beside the source.
            if(!after.HasValue){
                if(workingCopySize.Value!=before.Size)return InboxCopyAction.KeepBoth;
                return InboxCopyAction.KeepBothRememberCopy;
            }
            // A full-size copy of a source that changed meanwhile is kept along with the source.
            if(workingCopySize.Value==before.Size)return InboxCopyAction.KeepBoth;
            // A copy of the wrong size is dropped and the source stays.
            return InboxCopyAction.DiscardCopyKeepSource;
        }

        public static string WhyNotProven(InboxSourceStamp before,InboxSourceStamp? after,ulong? workingCopySize){
            if(!workingCopySize.HasValue)return WorkingCopyMissing;
            if(workingCopySize.Value!=before.Size)return WorkingSizeMismatch;
            if(!after.HasValue)return SourceUnreadable;
            if(!after.Value.Equals(before))return SourceChangedDuringCopy;
            return null;
        }
    }
}
