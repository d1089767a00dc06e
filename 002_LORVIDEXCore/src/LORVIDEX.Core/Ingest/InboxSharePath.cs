using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>Builds the UNC path of the Inbox share from a host name and a folder name.
    /// Pure string work: no OS call, no path probe.</summary>
    public static class InboxSharePath {

        static readonly char[] ShareNameInvalid={ '"', '\\', '/', ':', '|', '<', '>', '*', '?', '[', ']', '+', '=', ';', ',' };

        /// <summary>The first candidate that holds any text, trimmed, skipping the unset
        /// placeholder. Null when no candidate has a name in it.</summary>
        public static string ChooseHost(params string[] candidates){
            if(candidates==null)return null;
            foreach(string candidate in candidates){
                var c=(candidate??string.Empty).Trim();
                if(c.Length==0||c=="???")continue;
                return c;
            }
            return null;
        }

        /// <summary>A folder name as a share name: control characters and those that cannot be
        /// shared stripped, surrounding spaces and trailing dots removed. Null when nothing
        /// survives.</summary>
        public static string ShareName(string folderName){
            if(folderName==null)return null;
            // Capacity is the input's own length — the builder only ever drops characters.
            var b=new System.Text.StringBuilder(folderName.Length);
            foreach(char c in folderName){
                if(char.IsControl(c))continue;
                if(Array.IndexOf(ShareNameInvalid,c)>=0)continue;
                b.Append(c);
            }
            string name=b.ToString().Trim().TrimEnd('.',' ');
            return name.Length>0?name:null;
        }

        /// <summary>"\\host\shareName", or null when either part is unusable.</summary>
        public static string Build(string host,string folderName){
            string h=ChooseHost(host);
            string s=ShareName(folderName);
            return h==null||s==null?null:@"\\"+h+@"\"+s;
        }
    }
}
