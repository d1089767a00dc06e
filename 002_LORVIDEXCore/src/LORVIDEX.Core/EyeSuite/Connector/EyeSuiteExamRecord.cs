using System;
using LORVIDEX.Core.EyeSuite;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// One library-list line: an exam and the patient EyeSuite joins it to, with the reading recorded
    /// for it and the stored file's sha256. New lines start NotRead.
    /// </summary>
    public sealed class EyeSuiteExamRecord
    {
        public EyeSuiteExamRecord(EyeSuiteStaticExamRow exam, EyeSuitePatientRow patient)
            : this(exam, patient, EyeSuiteRecordState.NotRead, null)
        {
        }

        /// <param name="patient">The joined patient, or null when the exam's patient key matches no
        /// patient record.</param>
        public EyeSuiteExamRecord(EyeSuiteStaticExamRow exam, EyeSuitePatientRow patient,
            EyeSuiteRecordState recordState, string recordSha256)
        {
            Exam = exam ?? throw new ArgumentNullException(nameof(exam));
            if (patient != null && patient.PatientKey != exam.PatientKey)
            {
                throw new ArgumentException("The patient row is not the exam's patient (fk_patid).", nameof(patient));
            }
            if (recordSha256 != null && !EyeSuiteLedger.IsSha256Hex(recordSha256))
            {
                throw new ArgumentException("A record hash is 64 hexadecimal characters (SHA-256).",
                    nameof(recordSha256));
            }
            Patient = patient;
            RecordState = recordState;
            RecordSha256 = recordSha256 == null ? null : recordSha256.ToLowerInvariant();
        }

        public EyeSuiteStaticExamRow Exam { get; }

        /// <summary>Null when the link picked up no patient row.</summary>
        public EyeSuitePatientRow Patient { get; }

        /// <summary>The reading recorded for this exam.</summary>
        public EyeSuiteRecordState RecordState { get; }

        /// <summary>The sha256 recorded for this exam's stored file - lowercase hex, null when none was
        /// recorded.</summary>
        public string RecordSha256 { get; }

        /// <summary>The exam's examination key.</summary>
        public uint ExamKey => Exam.ExaminationKey;

        public uint PatientKey => Exam.PatientKey;

        /// <summary>When the exam was recorded; absent on rows without a timestamp.</summary>
        public DateTime? Timestamp => Exam.Timestamp;

        /// <summary>OD / OS / null for a code that is neither.</summary>
        public string Eye => EyeOf(Exam.EyeCode);

        /// <summary>True for EyeSuite's static-perimetry exam category (1000).</summary>
        public bool IsStaticPerimetry => Exam.Category == 1000;

        /// <summary>Whether there is a perimetry row with a stored body.</summary>
        public bool HasRecord => Exam.PeriKey != 0 && Exam.ExamBinaryLength > 0;

        /// <summary>The line's own cheap test, from the row already in hand: a static-perimetry exam,
        /// not deleted, with a stored body that is not known to be undecodable, for a known eye.</summary>
        public bool IsPrintable => IsStaticPerimetry && !Exam.Deleted && HasRecord
            && RecordState != EyeSuiteRecordState.Undecodable && Eye != null;

        /// <summary>The same line with the reading and file hash replaced; nothing else changes.</summary>
        public EyeSuiteExamRecord WithRecord(EyeSuiteRecordState recordState, string recordSha256)
        {
            return new EyeSuiteExamRecord(Exam, Patient, recordState, recordSha256);
        }

        /// <summary>0 is the right eye (OD), 1 the left (OS).</summary>
        public static string EyeOf(int eyeCode)
        {
            return eyeCode == 0 ? "OD" : eyeCode == 1 ? "OS" : null;
        }
    }
}
