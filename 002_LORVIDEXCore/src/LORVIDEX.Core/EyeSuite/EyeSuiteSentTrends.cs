using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>The trend printouts of one database already sent or being sent, read from their ledger keys.</summary>
    public sealed class EyeSuiteSentTrends
    {
        private readonly List<KeyValuePair<uint, DateTime>> mTrends = new List<KeyValuePair<uint, DateTime>>();

        public EyeSuiteSentTrends(string databaseId, IEnumerable<string> keys)
        {
            foreach (string key in (keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string database;
                uint patientKey, newestExamKey;
                int program;
                DateTime? newest;
                if (EyeSuiteLedger.TryParseTrendKey(key, out database, out patientKey, out program, out newestExamKey, out newest)
                    && string.Equals(database, databaseId, StringComparison.Ordinal) && newest.HasValue)
                    mTrends.Add(new KeyValuePair<uint, DateTime>(patientKey, newest.Value));
            }
        }

        public int Count => mTrends.Count;

        /// <summary>When each sent trend of these units' patients was made (its newest exam), oldest first.</summary>
        public IReadOnlyList<DateTime> TimesFor(IEnumerable<EyeSuitePrintoutUnit> personUnits)
        {
            var patients = new HashSet<uint>((personUnits ?? Enumerable.Empty<EyeSuitePrintoutUnit>())
                .Where(unit => unit != null).Select(unit => unit.PatientKey));
            return mTrends.Where(trend => patients.Contains(trend.Key)).Select(trend => trend.Value).OrderBy(time => time).ToList();
        }
    }
}
