using System;
using LORVIDEX.Core.Ingest;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// One row the store describes: the exact UID its file is named by, its patient and
    /// (for oct) when it was taken.
    /// </summary>
    public sealed class ImageNet5WalkRow
    {
        public ImageNet5WalkRow(ImageNet5Cursor cursor, Guid uid, Guid? patientUid, DateTime? capturedLocal)
        {
            Cursor = cursor ?? throw new ArgumentNullException("cursor");
            Uid = uid;
            PatientUid = patientUid;
            CapturedLocal = capturedLocal;
        }

        public ImageNet5Cursor Cursor { get; }
        public Guid Uid { get; }
        public Guid? PatientUid { get; }
        public DateTime? CapturedLocal { get; }

        /// <summary>The cursor's bit pattern as a long, for the ledgers that are keyed
        /// by one. This is an id, not a count.</summary>
        public static long IdOf(ImageNet5Cursor cursor)
        {
            if (cursor == null) throw new ArgumentNullException("cursor");
            return (long)cursor.ToUInt64();
        }

        public HistoryWalkEntry ToEntry()
        {
            return new HistoryWalkEntry(IdOf(Cursor),
                PatientUid.HasValue ? PatientUid.Value.ToString("N") : string.Empty,
                CapturedLocal.GetValueOrDefault());
        }
    }
}
