using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The "Uploaded today (Unified)" counter: counts verified unified-CDN uploads for the
    /// current local day and tenant.
    /// </summary>
    public sealed class UnifiedTodayTally
    {
        private const string DayFormat = "yyyy-MM-dd";
        private readonly object mLock = new object();
        private readonly HashSet<Guid> mCounted = new HashSet<Guid>();
        private DateTime mDay;
        private int mTenantId;
        private long mCount;

        /// <summary>Restores a persisted value ("yyyy-MM-dd|tenant|count"); malformed input yields a zero tally.</summary>
        public static UnifiedTodayTally Parse(string saved)
        {
            UnifiedTodayTally tally = new UnifiedTodayTally();
            string[] parts = string.IsNullOrEmpty(saved) ? new string[0] : saved.Split('|');
            DateTime day;
            int tenantId;
            long count;
            if (parts.Length == 3
                && DateTime.TryParseExact(parts[0], DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tenantId)
                && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                && count > 0)
            {
                tally.mDay = day;
                tally.mTenantId = tenantId;
                tally.mCount = count;
            }
            return tally;
        }

        /// <summary>Current value in the persisted format.</summary>
        public string Saved
        {
            get
            {
                lock (mLock)
                {
                    return mDay.ToString(DayFormat, CultureInfo.InvariantCulture)
                        + "|" + mTenantId.ToString(CultureInfo.InvariantCulture)
                        + "|" + mCount.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Records one verified unified-CDN upload: resets on crossing the local midnight or a tenant
        /// switch, then counts each image at most once per day (retried sends and double-notes
        /// must not inflate the number). Returns false when not counted.
        /// </summary>
        public bool Note(Guid imageId, int tenantId, DateTime localNow)
        {
            lock (mLock)
            {
                if (mDay != localNow.Date || mTenantId != tenantId)
                {
                    mDay = localNow.Date;
                    mTenantId = tenantId;
                    mCount = 0;
                    mCounted.Clear();
                }
                if (!mCounted.Add(imageId))
                {
                    return false;
                }
                mCount++;
                return true;
            }
        }

        /// <summary>Value to display, zero unless today's bookkeeping is for the session's tenant.</summary>
        public long Count(int? tenantId, DateTime localNow)
        {
            lock (mLock)
            {
                return tenantId == mTenantId && mDay == localNow.Date ? mCount : 0;
            }
        }
    }
}
