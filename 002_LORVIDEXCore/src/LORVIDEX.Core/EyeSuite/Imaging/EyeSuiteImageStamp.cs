/*
 * Takes a snapshot of the size of EyeSuite's image examination table in one query: the total rows,
 * the rows whose deleteflag is '1', the highest pk_imaging and the latest timestamp. Read builds a
 * stamp from the database. Equality compares all four fields, so a caller can compare stamps from
 * two reads, and any difference means rows were added, flagged or restamped in between. A stamp
 * cannot change once it is built.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging {
    using System;
    using System.Globalization;

    /// <summary>
    /// How much of EyeSuite's image catalogue there is - the rows, the deleted rows, the highest key and the newest
    /// timestamp - so that two reads of it can be compared to tell whether anything changed in between.
    /// </summary>
    public sealed class EyeSuiteImageStamp : IEquatable<EyeSuiteImageStamp> {
        /// <summary>
        /// Counts over the whole image table, deleted rows included.
        /// </summary>
        public static readonly string Sql = "SELECT (SELECT COUNT(*) FROM tbl_img_examination), (SELECT COUNT(*) FROM tbl_img_examination WHERE deleteflag = '1'), (SELECT MAX(pk_imaging) FROM tbl_img_examination), (SELECT MAX(timestamp) FROM tbl_img_examination)";

        public EyeSuiteImageStamp(long rows, long deletedRows, long maxImageKey, DateTime? newest) {
            Rows = rows;
            DeletedRows = deletedRows;
            MaxImageKey = maxImageKey;
            Newest = newest;
        }

        public long Rows { get; }

        public long DeletedRows { get; }

        public long MaxImageKey { get; }

        public DateTime? Newest { get; }

        /// <summary>
        /// Runs Sql and reads the single result row by column position, so the order of the four
        /// subqueries must match indexes 0 to 3. On an empty table MAX yields NULL, so the key
        /// falls back to 0 next to two zero counts.
        /// </summary>
        public static EyeSuiteImageStamp Read(IMySqlQueryExecutor executor, System.Threading.CancellationToken cancellationToken) {
            if (executor == null)
                throw new ArgumentNullException(nameof(executor));
            MySqlResultSet result = executor.Query(Sql, cancellationToken);
            // A result with no rows is raised as a database error instead of becoming an all-zero
            // stamp.
            if (result.Rows.Count == 0)
                throw new MySqlException("EyeSuite's database returned no image counts.");
            MySqlRow row = result.Rows[0];
            return new EyeSuiteImageStamp(
                row.GetInt64(0) ?? 0L,
                row.GetInt64(1) ?? 0L,
                row.GetInt64(2) ?? 0L,
                EyeSuiteImageList.WallTime(row.GetDateTime(3)));
        }

        /// <summary>
        /// Newest uses lifted nullable equality: two null timestamps count as equal, but a null and
        /// a value do not.
        /// </summary>
        public bool Equals(EyeSuiteImageStamp other) {
            return other != null
                && Rows == other.Rows
                && DeletedRows == other.DeletedRows
                && MaxImageKey == other.MaxImageKey
                && Newest == other.Newest;
        }

        public override bool Equals(object obj) {
            return Equals(obj as EyeSuiteImageStamp);
        }

        public override int GetHashCode() {
            // Unchecked lets the multiplications wrap on overflow. The hash uses the same four
            // fields as Equals, so equal stamps get equal hashes.
            unchecked {
                int hash = Rows.GetHashCode();
                hash = hash * 397 ^ DeletedRows.GetHashCode();
                hash = hash * 397 ^ MaxImageKey.GetHashCode();
                hash = hash * 397 ^ Newest.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// The invariant culture keeps the numbers the same whatever the machine's locale. Newest
        /// is left out of the text.
        /// </summary>
        public override string ToString() {
            return "images=" + Rows.ToString(CultureInfo.InvariantCulture)
                + " deleted=" + DeletedRows.ToString(CultureInfo.InvariantCulture)
                + " maxKey=" + MaxImageKey.ToString(CultureInfo.InvariantCulture);
        }
    }
}
