/*
 * Builds MySQL SELECT text for image rows joined to their examination and patient, reads them
 * forward in key order page by page, and can fetch and decode each image's setting blob in
 * batches. FromDatabase drives the loop: PageSql asks for rows after the last key seen, Parse maps
 * each row to a record by column position, WithSettings enriches each page, and Order sorts
 * everything once at the end. Parse's column indexes follow the order of Columns, so the two must
 * change together. Keys and limits enter the SQL only as invariant-culture integers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.EyeSuite.Imaging {
    /// <summary>Forward metadata-only keyset page for EyeSuite image rows.</summary>
    public static class EyeSuiteImageList {
        public const string ImagingTable = "tbl_img_examination";
        public const int ImagingCategory = 1020;
        public const int ImagingMethod = 6;
        public const int DefaultPageSize = 5000;
        /// <summary>
        /// Caps how many image keys one settings query spans. For example, 1200 images with
        /// settings on a page take three queries of 500, 500 and 200 keys.
        /// </summary>
        public const int SettingsBatchSize = 500;

        /// <summary>
        /// The four large columns are read only as LENGTH values, so a page carries sizes without
        /// blobs. The LEFT JOINs keep images whose examination or patient row is absent, with those
        /// columns NULL. Indexes 0-16 are image fields, 17-22 examination and 23-29 patient.
        /// </summary>
        internal const string Columns =
            "SELECT i.pk_imaging, i.fk_examid, i.eye, i.device, i.program, i.timestamp, i.medium, " +
            "i.image_main_path, i.image_sub_path, i.imagename, i.extension, i.crc32, i.deleteflag, " +
            "LENGTH(i.note), LENGTH(i.thumbnail), LENGTH(i.setting), LENGTH(i.manipulation), " +
            "e.pk_examination, e.fk_patid, e.category, e.method, e.deleteflag, e.timestamp, " +
            "p.pk_patient, p.patientid, p.name, p.firstname, p.birthdate, p.deleteflag, p.uuid " +
            "FROM tbl_img_examination i " +
            "LEFT JOIN tbl_basic_examination e ON e.pk_examination = i.fk_examid " +
            "LEFT JOIN tbl_basic_patient p ON p.pk_patient = e.fk_patid";

        /// <summary>
        /// Keyset paging returns rows strictly after afterImageKey, in key order. If a page of 5000
        /// ends at key 7342, the next call uses WHERE i.pk_imaging &gt; 7342. Unless deleted rows
        /// are wanted, only rows whose deleteflag is the string '0' are kept.
        /// </summary>
        public static string PageSql(uint afterImageKey, int limit, bool includeDeleted) {
            // Throws before any SQL is built when the limit is outside 1-10000.
            RequireLimit(limit);
            return Columns + " WHERE i.pk_imaging > " + Number(afterImageKey)
                + (includeDeleted ? string.Empty : " AND i.deleteflag = '0'")
                + " ORDER BY i.pk_imaging LIMIT " + Number(limit);
        }

        /// <summary>Exact one-row query by image key.</summary>
        public static string OneSql(uint imageKey) =>
            Columns + " WHERE i.pk_imaging = " + Number(imageKey);

        /// <summary>Reads one image and its patient without source writes.</summary>
        public static EyeSuiteImageRecord ReadOne(
                IMySqlQueryExecutor executor, uint imageKey, CancellationToken cancellationToken) {
            if (executor == null) throw new ArgumentNullException("executor");
            // OneSql does not filter on deleteflag. The first row whose parsed key equals the
            // requested key is returned, and null comes back when no row matches or no row is
            // returned.
            foreach (MySqlRow row in executor.Query(OneSql(imageKey), cancellationToken).Rows) {
                EyeSuiteImageRecord record = Parse(row);
                if (record.ImageKey == imageKey) return record;
            }
            return null;
        }

        /// <summary>
        /// Covers an inclusive key range, so it can also return keys between the bounds that were
        /// not requested. Those rows land in the dictionary but are never looked up.
        /// </summary>
        public static string SettingsSql(uint fromKey, uint toKey) =>
            "SELECT pk_imaging, setting FROM tbl_img_examination WHERE pk_imaging >= "
                + Number(fromKey) + " AND pk_imaging <= " + Number(toKey)
                + " AND setting IS NOT NULL ORDER BY pk_imaging";

        /// <summary>Reads every selection page and optionally decodes settings per read batch.</summary>
        public static EyeSuiteImageListRead FromDatabase(
                IMySqlQueryExecutor executor, EyeSuiteImageListOptions options,
                CancellationToken cancellationToken, Action progress = null) {
            if (executor == null) throw new ArgumentNullException("executor");
            // A null options argument falls back to a default options object.
            options = options ?? new EyeSuiteImageListOptions();
            RequireLimit(options.PageSize);
            // When the imaging table is absent, the result is flagged false with an empty list and
            // no page query runs.
            if (!new EyeSuiteDatabase(executor).TableExists(ImagingTable, cancellationToken))
                return new EyeSuiteImageListRead(false,
                    new ReadOnlyCollection<EyeSuiteImageRecord>(new EyeSuiteImageRecord[0]));

            List<EyeSuiteImageRecord> all = new List<EyeSuiteImageRecord>();
            // Keeps only the first record for a key, whether the repeat comes within one page or
            // across pages.
            HashSet<uint> seen = new HashSet<uint>();
            uint after = 0;
            for (; ; ) {
                cancellationToken.ThrowIfCancellationRequested();
                MySqlResultSet result = executor.Query(
                    PageSql(after, options.PageSize, options.IncludeDeletedImages),
                    cancellationToken);
                List<EyeSuiteImageRecord> batch = new List<EyeSuiteImageRecord>(result.Rows.Count);
                foreach (MySqlRow row in result.Rows) {
                    EyeSuiteImageRecord record = Parse(row);
                    if (seen.Add(record.ImageKey)) batch.Add(record);
                }
                // Settings are decoded one page at a time, before that page joins the result, so
                // settings queries are interleaved with page queries.
                if (options.ReadSettings) batch = WithSettings(executor, batch, cancellationToken);
                all.AddRange(batch);
                // Called once per page, after the page has been added.
                if (progress != null) progress();
                // The next cursor comes from the last raw row, not from the deduplicated batch. An
                // empty result leaves the cursor where it was.
                uint lastKey = result.Rows.Count == 0
                    ? after
                    : result.Rows[result.Rows.Count - 1].GetUInt32(0).GetValueOrDefault();
                // Stops on a short page, for example 3 rows when the page size is 5000. It also
                // stops when the last key fails to move forward, so the same page is never
                // requested twice.
                if (result.Rows.Count < options.PageSize || lastKey <= after) break;
                after = lastKey;
            }
            // Sorting happens only after every page has been read.
            return new EyeSuiteImageListRead(true, Order(all, options.NewestFirst));
        }

        /// <summary>Orders by latest history within patient, then image key.</summary>
        public static IReadOnlyList<EyeSuiteImageRecord> Order(
                IEnumerable<EyeSuiteImageRecord> images, bool newestFirst) {
            // Null input counts as empty, and null entries are dropped.
            List<EyeSuiteImageRecord> rows = (images ?? Enumerable.Empty<EyeSuiteImageRecord>())
                .Where(image => image != null).ToList();
            // An image without a capture time gets 0 ticks, the smallest value.
            Func<EyeSuiteImageRecord, long> activity = image =>
                image.CaptureTime.HasValue ? image.CaptureTime.Value.Ticks : 0L;
            // The latest activity per OrderKey is computed first and handed to ByPatient with the
            // same key and activity functions.
            var latest = HistoryOrder.LatestByPatient(
                rows, image => image.OrderKey, activity);
            var ordered = HistoryOrder.ByPatient(
                rows, image => image.OrderKey, activity, latest, newestFirst);
            // The image key is the final tie-breaker and follows the same direction as
            // newestFirst.
            ordered = newestFirst
                ? ordered.ThenByDescending(image => image.ImageKey)
                : ordered.ThenBy(image => image.ImageKey);
            return new ReadOnlyCollection<EyeSuiteImageRecord>(ordered.ToList());
        }

        internal static EyeSuiteImageRecord Parse(MySqlRow row) {
            // A LEFT JOIN miss leaves pk_examination (17) or pk_patient (23) NULL, which marks
            // that side as not found. The patient join goes through the examination, so no
            // examination also means no patient.
            bool examFound = !row.IsNull(17);
            bool patientFound = !row.IsNull(23);
            // A NULL eye becomes -1 and other NULL numbers become 0. Delete flags are true only
            // for the exact string "1".
            EyeSuiteImageRecord image = new EyeSuiteImageRecord {
                ImageKey = row.GetUInt32(0).GetValueOrDefault(),
                ExamKey = row.GetUInt32(1).GetValueOrDefault(),
                EyeCode = row.GetInt32(2).GetValueOrDefault(-1),
                Device = row.GetString(3), Program = row.GetString(4),
                ImageTimestamp = WallTime(row.GetDateTime(5)), MediumCode = row.GetInt32(6).GetValueOrDefault(),
                MainPath = row.GetString(7), SubPath = row.GetString(8), ImageName = row.GetString(9),
                Extension = row.GetString(10), Crc32 = row.GetInt32(11).GetValueOrDefault(),
                ImageDeleted = row.GetString(12) == "1", NoteLength = row.GetInt64(13).GetValueOrDefault(),
                ThumbnailLength = row.GetInt64(14).GetValueOrDefault(),
                SettingLength = row.GetInt64(15).GetValueOrDefault(),
                ManipulationLength = row.GetInt64(16).GetValueOrDefault(),
                ExamFound = examFound,
                PatientKey = examFound ? row.GetUInt32(18).GetValueOrDefault() : 0,
                ExamCategory = examFound ? row.GetInt32(19).GetValueOrDefault() : 0,
                ExamMethod = examFound ? row.GetInt32(20).GetValueOrDefault() : 0,
                ExamDeleted = examFound && row.GetString(21) == "1",
                ExamTimestamp = examFound ? WallTime(row.GetDateTime(22)) : null,
                PatientFound = patientFound,
                PatientId = patientFound ? row.GetString(24) : null,
                LastName = patientFound ? row.GetString(25) : null,
                FirstName = patientFound ? row.GetString(26) : null,
                BirthDate = patientFound ? row.GetDateTime(27) : null,
                PatientDeleted = patientFound && row.GetString(28) == "1",
                PatientUuid = patientFound ? row.GetString(29) : null
            };
            return image;
        }

        /// <summary>
        /// Keeps the clock value and marks its kind as Unspecified, so it is treated as neither UTC
        /// nor local.
        /// </summary>
        public static DateTime? WallTime(DateTime? value) =>
            value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified)
                : null;

        private static List<EyeSuiteImageRecord> WithSettings(
                IMySqlQueryExecutor executor, List<EyeSuiteImageRecord> page,
                CancellationToken cancellationToken) {
            // Sorting by key lets each slice of targets be fetched as one contiguous range, from
            // its first key to its last.
            List<EyeSuiteImageRecord> targets = page.Where(image => image.HasSetting)
                .OrderBy(image => image.ImageKey).ToList();
            Dictionary<uint, byte[]> settings = new Dictionary<uint, byte[]>();
            for (int offset = 0; offset < targets.Count; offset += SettingsBatchSize) {
                cancellationToken.ThrowIfCancellationRequested();
                List<EyeSuiteImageRecord> batch = targets.Skip(offset).Take(SettingsBatchSize).ToList();
                MySqlResultSet result = executor.Query(
                    SettingsSql(batch[0].ImageKey, batch[batch.Count - 1].ImageKey), cancellationToken);
                foreach (MySqlRow row in result.Rows) {
                    uint key = row.GetUInt32(0).GetValueOrDefault();
                    // If a key comes back more than once, the first row wins.
                    if (!settings.ContainsKey(key)) settings.Add(key, row.GetBytes(1));
                }
            }
            // The output keeps the page's order and count, and images without settings pass
            // through unchanged.
            List<EyeSuiteImageRecord> enriched = new List<EyeSuiteImageRecord>(page.Count);
            foreach (EyeSuiteImageRecord image in page) {
                if (!image.HasSetting) {
                    enriched.Add(image);
                    continue;
                }
                byte[] bytes;
                // An image flagged with a setting that gets no row back, because the row now lacks
                // a setting or is gone, keeps null settings plus the message.
                if (!settings.TryGetValue(image.ImageKey, out bytes)) {
                    enriched.Add(image.WithSettings(null, "The capture settings changed or vanished while they were read."));
                    continue;
                }
                IReadOnlyList<string> decoded; string failure;
                // Both the decoded values and the failure text are passed on, whatever TryDecode
                // returns.
                EyeSuiteImageSettings.TryDecode(bytes, out decoded, out failure);
                enriched.Add(image.WithSettings(decoded, failure));
            }
            return enriched;
        }

        private static void RequireLimit(int limit) {
            if (limit < 1 || limit > 10000) {
                throw new ArgumentOutOfRangeException(
                    "limit", "Page size must be 1-" + 10000 + ".");
            }
        }

        /// <summary>
        /// Produces culture-independent digits. Both int and uint widen to long here.
        /// </summary>
        private static string Number(long value) =>
            value.ToString(CultureInfo.InvariantCulture);
    }
}
