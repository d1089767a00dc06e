using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// One exam series in the index, as one folder of the device's storage.
    /// </summary>
    public sealed partial class HeyexSeriesIndexEntry
    {
        public string FolderName { get; set; }

        public int Pid { get; set; }
        public int Eid { get; set; }
        public int Sid { get; set; }

        public string Eye { get; set; }

        public long ExamUtcTicks { get; set; }   // 0 = unknown
        public HeyexExamTimeSource ExamTimeSource { get; set; }

        public int BscanCount { get; set; }

        /// <summary>
        /// Whether this folder holds an OCT acquisition.
        /// </summary>
        public bool IsOct { get; set; }

        /// <summary>
        /// Whether the acquisition carries segmentation layers.
        /// </summary>
        public bool HasLayers { get; set; }

        /// <summary>
        /// Whether the folder holds an .sdb file.
        /// </summary>
        public bool HasSdb { get; set; }

        /// <summary>
        /// The .sdb file's name. Null when HasSdb is false.
        /// </summary>
        public string SdbFileName { get; set; }

        /// <summary>
        /// The size and last-write time of the file <see cref="SdbFileName"/> names, captured
        /// when this entry was built. Both 0 when nothing was recorded.
        /// </summary>
        public long SdbSizeBytes { get; set; }
        public long SdbLastWriteUtcTicks { get; set; }

        /// <summary>
        /// The acquisition's device name.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// The exam's patient identity.
        /// </summary>
        public string PatientId { get; set; }
        public string Surname { get; set; }
        public string GivenName { get; set; }
        public string BirthDate { get; set; }

        /// <summary>
        /// The exam type: <see cref="TypeId"/> its id, <see cref="TypeName"/> its name.
        /// </summary>
        public int TypeId { get; set; }
        public string TypeName { get; set; }

        /// <summary>
        /// Which on-device shape this acquisition is written in (<see cref="HeyexIndexKind"/>).
        /// </summary>
        public HeyexIndexKind Kind { get; set; }

        /// <summary>
        /// True for every kind but Heyex1.
        /// </summary>
        public bool IsImagePool { get { return Kind != HeyexIndexKind.Heyex1; } }

        public string PoolName { get; set; }   // Pool folder; only meaningful when IsImagePool

        /// <summary>
        /// The study's DICOM Study Instance UID.
        /// </summary>
        public string StudyInstanceUid { get; set; }

        /// <summary>
        /// The acquisition's frame of reference UID.
        /// </summary>
        public string FrameOfReferenceUid { get; set; }

        /// <summary>
        /// The DICOM SOP Instance UID of the scan file.
        /// </summary>
        public string SopInstanceUid { get; set; }

        /// <summary>
        /// The SID of the paired acquisition; 0 where there is none.
        /// </summary>
        public int PairedSid { get; set; }

        /// <summary>
        /// ExamUtcTicks as a UTC DateTime; null when unknown.
        /// </summary>
        public DateTime? ExamUtc
        {
            get { return ExamUtcTicks > 0 ? new DateTime(ExamUtcTicks, DateTimeKind.Utc) : null; }
        }

        /// <summary>
        /// Whether Convert may be pressed for this exam: Heyex1 needs an OCT with an .sdb and
        /// B-scans; the ImagePool kinds need an .sdb, and ImagePoolOp also no pairing.
        /// </summary>
        public bool IsConvertible
        {
            get
            {
                switch (Kind)
                {
                    case HeyexIndexKind.Heyex1:      return IsOct && HasSdb && BscanCount > 0;
                    case HeyexIndexKind.ImagePoolOpt: return HasSdb;
                    case HeyexIndexKind.ImagePoolPdf: return HasSdb;
                    // A paired acquisition stays unconvertible.
                    case HeyexIndexKind.ImagePoolOp:  return HasSdb && PairedSid == 0;
                    default: return false;
                }
            }
        }

        /// <summary>True when a size or time of the .sdb was recorded.
        /// See <see cref="SdbSizeBytes"/>.</summary>
        public bool HasSdbStamp { get { return SdbSizeBytes != 0 || SdbLastWriteUtcTicks != 0; } }

        /// <summary>
        /// Whether <paramref name="now"/> differs from the stamp this entry was built
        /// against. Never true where nothing was recorded - there is no baseline to
        /// disagree with.
        /// </summary>
        public bool SdbChanged(HeyexFileStamp now)
        {
            if (!HasSdbStamp) { return false; }
            return now.SizeBytes != SdbSizeBytes || now.LastWriteUtcTicks != SdbLastWriteUtcTicks;
        }
    }
}
