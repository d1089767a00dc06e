using System.Globalization;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>
    /// Deterministic study, frame-of-reference and series UIDs for the
    /// Heidelberg conversion. Each derives from its position in the export
    /// (Pid/Eid/Sid plus a fixed kind), so the same export converts to the
    /// same UIDs on every run.
    /// </summary>
    public static class HeyexDicomUids
    {
        /// <summary>
        /// The seed family. Changing it re-keys every derived UID, so it must
        /// never change.
        /// </summary>
        public const string SeedPrefix = "LORVIDEX-HEYEX-CMDB";

        public const int KindStudy = 21;
        public const int KindFrameOfReference = 22;
        public const int KindOptSeries = 23;
        public const int KindOpSeries = 24;

        public static string ExamSeed(int pid, int eid)
        {
            return SeedPrefix + "|" + pid.ToString(CultureInfo.InvariantCulture)
                + "|" + eid.ToString(CultureInfo.InvariantCulture);
        }

        public static string SeriesSeed(int pid, int eid, int sid)
        {
            return ExamSeed(pid, eid) + "|" + sid.ToString(CultureInfo.InvariantCulture);
        }

        public static string StudyInstanceUid(int pid, int eid)
        {
            return TopconDicomUids.Derive(KindStudy, ExamSeed(pid, eid));
        }

        public static string FrameOfReferenceUid(int pid, int eid)
        {
            return TopconDicomUids.Derive(KindFrameOfReference, ExamSeed(pid, eid));
        }

        public static string OptSeriesInstanceUid(int pid, int eid, int sid)
        {
            return TopconDicomUids.Derive(KindOptSeries, SeriesSeed(pid, eid, sid));
        }

        public static string OpSeriesInstanceUid(int pid, int eid, int sid)
        {
            return TopconDicomUids.Derive(KindOpSeries, SeriesSeed(pid, eid, sid));
        }

        public static string NewSopInstanceUid()
        {
            return TopconDicomUids.NewSopInstanceUid();
        }
    }
}
