/*
 * Turns data-reader rows into immutable rows for the thumbnail list, a patient's photos and server
 * counts, and builds the text of the catch-up indicator. Each From method reads named columns
 * through ImageNet5RecordReader and passes them to a constructor. That constructor runs strings
 * through MediaRow.Clean and derives flags such as IsOct and IsArchived. ImageNet5CatchUpText
 * merges the photo walk and the OCT walk into one sentence and a done flag. The sentence and the
 * flag share one finished test, so the text reads done exactly when IsDone is true.
 */
using System;
using System.Data;
using System.Globalization;

#pragma warning disable CA1305

namespace LORVIDEX.Core.ImageNet5
{
    /* One thumbnail-list entry: photo or OCT. */
    public sealed class ImageListRow
    {
        public const string KindPhoto = "photo";
        public const string KindOct = "oct";

        public ImageListRow(
            string kind,
            Guid uid,
            Guid patientUid,
            string? mrn,
            string? lastName,
            string? firstName,
            DateTime? captured,
            int? eyeType,
            string? eyeText,
            string? description,
            string? location,
            string? fileName,
            string? fileExt,
            int? datasetIdent,
            int? archive = null,
            int? diskNumber = null)
        {
            // IsOct is set first because the Eye line below picks its decoder from it. The kind is
            // compared without regard to case after cleaning, so "OCT" and "oct" both make an OCT
            // row, and any other cleaned value makes a photo row.
            IsOct = string.Equals(MediaRow.Clean(kind), KindOct, StringComparison.OrdinalIgnoreCase);
            Archive = archive;
            DiskNumber = diskNumber;
            Uid = uid;
            PatientUid = patientUid;
            Mrn = MediaRow.Clean(mrn);
            LastName = MediaRow.Clean(lastName);
            FirstName = MediaRow.Clean(firstName);
            Captured = captured;
            /* Photograph rows use the stored code, but OCT rows must keep the OU
             * no-data category separate from unreadable legacy eye strings. */
            Eye = IsOct ? ImageNet5Codes.OctEye(eyeText) : ImageNet5Codes.EyeType(eyeType);
            Description = MediaRow.Clean(description);
            Location = MediaRow.Clean(location);
            FileName = MediaRow.Clean(fileName);
            FileExt = MediaRow.Clean(fileExt);
            DatasetIdent = datasetIdent;
        }

        public bool IsOct { get; }
        public Guid Uid { get; }
        public Guid PatientUid { get; }
        public string? Mrn { get; }
        public string? LastName { get; }
        public string? FirstName { get; }
        public DateTime? Captured { get; }
        /* Neutral eye category shared by photos and OCT. */
        public string? Eye { get; }
        public string? Description { get; }
        public string? Location { get; }
        public string? FileName { get; }
        public string? FileExt { get; }
        public int? DatasetIdent { get; }
        public int? Archive { get; }
        public int? DiskNumber { get; }
        /// <summary>
        /// Only OCT rows with an archive flag of exactly 1 and a disk number of 1 or more count as
        /// archived. For example, Archive = 1 with DiskNumber = 0 gives false. When a query has no
        /// archive or disk column, both stay null and the row is not archived.
        /// </summary>
        public bool IsArchived =>
            IsOct && Archive == 1 && DiskNumber.HasValue && DiskNumber.Value >= 1;
        /* Photo rows stored under the OCT session procedure are the session
         * thumbnail of an OCT acquisition. */
        public bool IsOctSessionPhoto => !IsOct && ImageNet5Codes.IsOctSessionPhoto(Description);

        /// <summary>
        /// Both parts give "Last, First", one part alone is returned as it is, and neither gives
        /// the fixed "(no name)" text.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (LastName != null && FirstName != null) return LastName + ", " + FirstName;
                return LastName ?? FirstName ?? "(no name)";
            }
        }

        /// <summary>
        /// Both kinds need a location, but the second key differs by kind: OCT rows are located by
        /// dataset ident and photo rows by file name.
        /// </summary>
        public bool HasLocation => Location != null && (IsOct ? DatasetIdent != null : FileName != null);

        /// <summary>
        /// The column names must match the aliases in the SQL that feeds this reader. archive and
        /// diskNumber are read only when the column exists, so list queries without them still map,
        /// with both values null.
        /// </summary>
        public static ImageListRow From(IDataRecord record)
        {
            return new ImageListRow(
                ImageNet5RecordReader.GetString(record, "kind")!,
                ImageNet5RecordReader.GetRequiredGuid(record, "uid"),
                ImageNet5RecordReader.GetRequiredGuid(record, "patientUid"),
                ImageNet5RecordReader.GetString(record, "mrn"),
                ImageNet5RecordReader.GetString(record, "lastname"),
                ImageNet5RecordReader.GetString(record, "firstname"),
                ImageNet5RecordReader.GetDateTime(record, "captured"),
                ImageNet5RecordReader.GetInt32(record, "eyeType"),
                ImageNet5RecordReader.GetString(record, "eyeText"),
                ImageNet5RecordReader.GetString(record, "descr"),
                ImageNet5RecordReader.GetString(record, "location"),
                ImageNet5RecordReader.GetString(record, "fileName"),
                ImageNet5RecordReader.GetString(record, "fileExt"),
                ImageNet5RecordReader.GetInt32(record, "datasetIdent"),
                ImageNet5RecordReader.HasColumn(record, "archive")
                    ? ImageNet5RecordReader.GetInt32(record, "archive")
                    : null,
                ImageNet5RecordReader.HasColumn(record, "diskNumber")
                    ? ImageNet5RecordReader.GetInt32(record, "diskNumber")
                    : null);
        }
    }

    /* One patient's photo without pixel payload. */
    public sealed class PatientPhotoRow
    {
        public PatientPhotoRow(MediaRow media, string? location)
        {
            // A photo row without its media part is rejected with ArgumentNullException, because
            // HasLocation reads Media.FileName.
            Media = media ?? throw new ArgumentNullException(nameof(media));
            Location = MediaRow.Clean(location);
        }

        public MediaRow Media { get; }
        public string? Location { get; }

        /// <summary>
        /// A photo can be located only when it has both a cleaned location and the media's file
        /// name.
        /// </summary>
        public bool HasLocation => Location != null && Media.FileName != null;

        public static PatientPhotoRow From(IDataRecord record)
        {
            return new PatientPhotoRow(
                MediaRow.From(record),
                ImageNet5RecordReader.GetString(record, "location"));
        }
    }

    /* Server-side total of one media collection's matching rows. */
    public sealed class CountRow
    {
        public CountRow(long total)
        {
            // A negative total is stored as 0, so -3 becomes 0 and paging never sees a negative
            // count.
            Total = total < 0 ? 0 : total;
        }

        public long Total { get; }

        public static CountRow From(IDataRecord record)
        {
            // A null total column is read as 0, which gives an empty list.
            return new CountRow(ImageNet5RecordReader.GetInt64(record, "total") ?? 0L);
        }
    }

    /// <summary>
    /// Builds the catch-up sentence. Photo and scan progress are described separately, and archived
    /// OCT scans that still wait for the archive folder keep the walk from reading as done.
    /// </summary>
    public static class ImageNet5CatchUpText
    {
        private const string PhotoUnit = "photos";
        private const string OctUnit = "OCT scans";

        /* The indicator's one wording: photographs and scans are counted
         * separately, and archived scans wait for the archive folder. */
        public static string Line(
            string window,
            string order,
            bool photosOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace photos,
            bool octOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace scans,
            long photosCopied,
            long scansConverted)
        {
            // When only one source is on, the sentences below contain just that source's words.
            var places = JoinPlaces(photosOn, photos, octOn, scans);
            // Counts use singular wording only at exactly 1, and N adds group separators, so 1234
            // reads "1,234 photos copied".
            var session = " Since the app started: " + N(photosCopied)
                + (photosCopied == 1 ? " photo" : " photos")
                + " copied, " + N(scansConverted)
                + (scansConverted == 1 ? " OCT scan" : " OCT scans")
                + " converted.";
            /* Only the archive shortfall earns a sentence. */
            var waitingArchived = octOn ? scans.NeedsArchiveFolder : 0;
            var archiveSentence = N(waitingArchived) + (waitingArchived == 1
                ? " archived OCT scan needs" : " archived OCT scans need")
                + " the OCT archive folder (IMAGEnet folders above).";
            // Worked case: both walks are finished and 3 scans need the archive folder. The text
            // is then "Catch-up: not finished · 3 archived OCT scans need ...", followed by where
            // the walks ended.
            if (WalksFinished(photosOn, photos, octOn, scans))
            {
                return (waitingArchived > 0
                    ? "Catch-up: not finished · " + archiveSentence
                      + " The walk reached the end of its list: " + places + " · range: " + window + "."
                    : "Catch-up: done · " + places + " · range: " + window + ".")
                    + " New photos and scans keep coming in by themselves." + session;
            }
            // This branch covers a walk still in progress, and also the case where both sources
            // are off, because WalksFinished is false then.
            return "Catch-up, " + order + ", from " + window + ": " + places
                + ". This count carries over when the app restarts."
                + (waitingArchived > 0 ? " So far " + archiveSentence : string.Empty)
                + session + " Older items always wait for new ones first.";
        }

        /// <summary>
        /// This is true only in the case where Line writes "Catch-up: done": every enabled walk has
        /// finished and no archived scan is waiting.
        /// </summary>
        public static bool IsDone(
            bool photosOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace photos,
            bool octOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace scans)
        {
            return WalksFinished(photosOn, photos, octOn, scans)
                && (!octOn || scans.NeedsArchiveFolder <= 0);
        }

        private static bool WalksFinished(
            bool photosOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace photos,
            bool octOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace scans)
        {
            // At least one source must be on, so with both off the catch-up never counts as
            // finished.
            return (photosOn || octOn)
                && (!photosOn || photos.Finished)
                && (!octOn || scans.Finished);
        }

        private static string JoinPlaces(
            bool photosOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace photos,
            bool octOn,
            LORVIDEX.Core.Ingest.HistoryWalkPlace scans)
        {
            var photoWords = photosOn ? photos.Words(PhotoUnit) : string.Empty;
            var scanWords = octOn ? scans.Words(OctUnit) : string.Empty;
            // The separator is added only when both sources produced words. This avoids a leading
            // or trailing " · ".
            return photoWords.Length == 0 || scanWords.Length == 0
                ? photoWords + scanWords
                : photoWords + " · " + scanWords;
        }

        private static string N(long value)
        {
            // Uses invariant culture with thousands separators and no decimals, for example
            // 1234567 becomes "1,234,567".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
