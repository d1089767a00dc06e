using System; using System.Collections.Generic; using System.Collections.Concurrent; using System.IO; using System.Text; using System.Linq;
using System.Globalization; using System.Threading; using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest {

    /// <summary>The Inbox pass rules: which outcomes end a batch, which count as failures, and
    /// how one sweep's batch is chosen from the listing.
    ///
    /// <para>A listing ends at <see cref="MaxListed"/> files. A first settle wait gives an
    /// unsettled file <see cref="FirstSettleSeconds"/> seconds to finish, a retry gives
    /// <see cref="RetrySettleSeconds"/>.</para></summary>
    public static class InboxBatchRules {

        public const int BatchSize=20;
        public const int ListingPageSize=50;
        public const int MaxListed=2000;
        public const int FirstSettleSeconds=300;
        public const int RetrySettleSeconds=10;

        /// <summary>The copy ends the batch before another file becomes the front of the queue.</summary>
        public static bool EndsBatch(InboxFileOutcome outcome){
            return outcome==InboxFileOutcome.CopyFailedDiskFull;
        }

        /// <summary>An outcome that records a failure in the retry memory.</summary>
        public static bool IsFailure(InboxFileOutcome outcome){
            switch(outcome){
                case InboxFileOutcome.AccessDenied:
                case InboxFileOutcome.NoDevicePath:
                case InboxFileOutcome.CopyFailedDiskFull:
                case InboxFileOutcome.SettleTimeout:
                case InboxFileOutcome.PairNotConfirmed:
                case InboxFileOutcome.RetryLater:
                case InboxFileOutcome.CopyUnverified:
                case InboxFileOutcome.DeleteFailed:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Chooses one sweep's files in listing order, skipping every file still owed a
        /// retry and every path the caller asks to skip. A full batch stops the fetching.</summary>
        public static async Task<List<T>> SelectBatchAsync<T>(
                Func<uint,uint,Task<IReadOnlyList<T>>> fetchPage,
                Func<T,string> pathOf,
                InboxRetryBook book,
                DateTimeOffset utcNow,
                int batchSize,
                Func<string,bool> skip=null){
            if(fetchPage==null)throw new ArgumentNullException("fetchPage");
            if(pathOf==null)throw new ArgumentNullException("pathOf");
            var selected=new List<T>();
            if(batchSize<=0)return selected;
            // With nothing to skip, the first page already holds a full batch, so each page asks
            // for exactly one batch; otherwise pages are the listing page size.
            uint bound=(uint)((skip==null&&(book==null||book.Count==0))?batchSize:ListingPageSize);
            uint cursor=0;
            while(cursor<MaxListed){
                var page=await fetchPage(cursor,bound).ConfigureAwait(false);
                if(page==null||page.Count==0)break;
                foreach(T file in page){
                    string path=pathOf(file);
                    if(book!=null&&book.IsWaiting(path,utcNow))continue;
                    if(skip!=null&&skip(path))continue;
                    selected.Add(file);
                    if(selected.Count>=batchSize)return selected;
                }
                if(page.Count<bound)break; // a short page is the end of the queue
                cursor+=(uint)page.Count;
            }
            return selected;
        }
    }
}
