/*
 * Reports whether listings are cheap and returns read-only bucket folder stamps.
 */
using System.Collections.Generic;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusCheapListing
    {
        bool ListingsAreCheap { get; }
        IReadOnlyList<CirrusFolderStamp> CheapBucketStamps();
    }
}
