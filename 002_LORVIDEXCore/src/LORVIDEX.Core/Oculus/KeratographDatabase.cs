using System;

namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// One exam read from the Keratograph's catalog: the exam, and whose it is.
    /// </summary>
    public sealed class KeratographExam
    {
        // --- exam's own facts ---
        public int ExamId { get; internal set; }
        public int PatientInternalId { get; internal set; }
        public bool PatientFound { get; internal set; }
        public string LastName { get; internal set; }
        public string FirstName { get; internal set; }
        public string ExternalId { get; internal set; }
        public bool ExternalIdShared { get; internal set; }
        public DateTime? DateOfBirth { get; internal set; }
        public int? Sex { get; internal set; }
        public DateTime ExamDate { get; internal set; }

        // --- Examination ---
        public int? EyeCode { get; internal set; }
        public string Eye => KeratographDatabase.EyeOf(EyeCode);
        /// <summary>the eye, or OU when none is set</summary>
        public string FiledEye => Eye ?? "OU";
        public bool EyeNotSet => Eye == null;
        public int? DeviceNumber { get; internal set; }
        public bool IsKeratograph => DeviceNumber == 30 || DeviceNumber == 10;
        public string ExamType { get; internal set; }
        public string BitmapFile { get; internal set; }
        public int? ExamIndex { get; internal set; }
    }
}
