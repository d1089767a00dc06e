/*
 * Pages are fixed at 25 rows. Skip gives the rows before a page, PageCount rounds up and is never
 * below 1, and ClampPageIndex limits an index to the range from 0 to the last page.
 */
namespace LORVIDEX.Core.ImageNet5
{
    public static class ImageNet5Paging
    {
        public const int PageSize = 25;

        public static int Skip(int pageIndex)
        {
            return pageIndex > 0
                ? unchecked(pageIndex * PageSize)
                : 0;
        }

        public static int PageCount(long total)
        {
            if (total <= 0) return 1;
            // Ceiling division: a total of 51 gives (51 + 24) / 25 = 3 pages.
            var pages = (total + PageSize - 1) / PageSize;
            return pages > int.MaxValue ? int.MaxValue : (int)pages;
        }

        public static int ClampPageIndex(int pageIndex, long total)
        {
            var max = PageCount(total) - 1;
            if (pageIndex < 0) return 0;
            return pageIndex > max ? max : pageIndex;
        }
    }
}
