using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>The convention an Inbox file is staged under until it is proven complete. An
    /// archive-name file that already carries the convention was staged by the plugin and must
    /// never be treated as work to copy, however it was found.</summary>
    public static class InboxStagingName {
        public const string Prefix="~inbox-";
        public const string Suffix=".copying";
        public const string PartialSuffix=".partial";
        public static readonly TimeSpan PartialKeptFor=TimeSpan.FromDays(7);

        public static string Build(string id,ulong expectedSize,string fileType){
            return Prefix+(id??string.Empty)+"-"+expectedSize.ToString(CultureInfo.InvariantCulture)+(fileType??string.Empty)+Suffix;
        }

        /// <summary>Parses a staged name back into its parts. False for an ordinary archive name
        /// and for anything that only looks staged, so a real file whose name happens to contain
        /// the convention is still imaged rather than dropped.</summary>
        public static bool TryParse(string fileName,out string id,out long expectedSize,out string fileType){
            id=null;
            expectedSize=-1;
            fileType=null;
            if(string.IsNullOrEmpty(fileName))return false;
            if(!fileName.StartsWith(Prefix,StringComparison.OrdinalIgnoreCase))return false;
            if(!fileName.EndsWith(Suffix,StringComparison.OrdinalIgnoreCase))return false;
            if(fileName.Length<=Prefix.Length+Suffix.Length)return false;
            string middle=fileName.Substring(Prefix.Length,fileName.Length-Prefix.Length-Suffix.Length);
            int dash=middle.IndexOf('-');
            if(dash<=0)return false;
            string rest=middle.Substring(dash+1);
            int digits=0;
            while(digits<rest.Length&&rest[digits]>='0'&&rest[digits]<='9')digits++;
            long size;
            if(digits==0||!long.TryParse(rest.Substring(0,digits),NumberStyles.None,CultureInfo.InvariantCulture,out size))return false;
            id=middle.Substring(0,dash);
            expectedSize=size;
            fileType=rest.Substring(digits);
            return true;
        }

        /// <summary>True when a leftover staged file holds at least the recorded size and its
        /// extension is one the scan imports.</summary>
        public static bool IsRecoverable(long expectedSize,long actualSize,string fileType){
            return expectedSize>=0&&actualSize>=expectedSize&&IngestFileCatalog.IsSupportedExtension(fileType);
        }
    }
}
