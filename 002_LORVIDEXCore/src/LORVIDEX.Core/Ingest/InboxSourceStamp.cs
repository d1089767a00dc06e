using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>What was known about an Inbox source file before it was copied. Two stamps
    /// compare equal on both the size and the last-write time; the ticks are kept explicitly so
    /// a stamp survives being written down and read back.</summary>
    public struct InboxSourceStamp : IEquatable<InboxSourceStamp> {
        public InboxSourceStamp(ulong size,long lastWriteUtcTicks){Size=size;LastWriteUtcTicks=lastWriteUtcTicks;}
        public ulong Size{get;}
        public long LastWriteUtcTicks{get;}
        public bool Equals(InboxSourceStamp other){return Size==other.Size&&LastWriteUtcTicks==other.LastWriteUtcTicks;}
        public override bool Equals(object obj){return obj is InboxSourceStamp&&Equals((InboxSourceStamp)obj);}
        public override int GetHashCode(){return Size.GetHashCode()^LastWriteUtcTicks.GetHashCode();}
        public override string ToString(){return string.Format(CultureInfo.InvariantCulture,"size={0} lastWriteUtcTicks={1}",Size,LastWriteUtcTicks);}
    }
}
