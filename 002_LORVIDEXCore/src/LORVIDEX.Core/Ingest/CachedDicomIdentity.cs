using System;

namespace LORVIDEX.Core.Ingest
{
    // DICOM identity an importer already decoded once, handed to receive/save so the
    // service does not decode the same file a second time. Every property is optional on
    // its own; an empty value is kept as null.
    public sealed class CachedDicomIdentity
    {
        public CachedDicomIdentity(string studyInstanceUid, string seriesInstanceUid, string sopInstanceUid, string sopClassUid, int? rows, int? columns, bool isFullAnswer = false)
        {
            StudyInstanceUid = Clean(studyInstanceUid);
            SeriesInstanceUid = Clean(seriesInstanceUid);
            SopInstanceUid = Clean(sopInstanceUid);
            SopClassUid = Clean(sopClassUid);
            Rows = rows;
            Columns = columns;
            IsFullAnswer = isFullAnswer;
        }

        // Whether the hint is a full answer rather than a partial one: in a full answer
        // an absent value is a known absence rather than an unknown.
        public bool IsFullAnswer { get; }

        public string StudyInstanceUid { get; }

        public string SeriesInstanceUid { get; }

        public string SopInstanceUid { get; }

        public string SopClassUid { get; }

        public int? Rows { get; }

        public int? Columns { get; }

        public bool HasStudyAndSop
        {
            get { return StudyInstanceUid != null && SopInstanceUid != null; }
        }

        // Values of this hint win; missing ones are taken from the earlier hint, except
        // the SOP Instance UID, which is only ever this hint's own.
        internal CachedDicomIdentity MergeOver(CachedDicomIdentity earlier)
        {
            if (earlier == null)
            {
                return this;
            }
            return new CachedDicomIdentity(
                studyInstanceUid: StudyInstanceUid ?? earlier.StudyInstanceUid,
                seriesInstanceUid: SeriesInstanceUid ?? earlier.SeriesInstanceUid,
                sopInstanceUid: SopInstanceUid,
                sopClassUid: SopClassUid ?? earlier.SopClassUid,
                rows: Rows ?? earlier.Rows,
                columns: Columns ?? earlier.Columns,
                isFullAnswer: IsFullAnswer || earlier.IsFullAnswer);
        }

        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
