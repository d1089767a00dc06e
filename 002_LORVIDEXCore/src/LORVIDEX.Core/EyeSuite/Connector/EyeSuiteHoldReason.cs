/*
 * Lists the reasons an exam can be held back. None is the zero default and means no hold; the
 * remaining members cover exam, patient, date, reuse, page and layout problems.
 */
namespace LORVIDEX.Core.EyeSuite.Connector
{
    public enum EyeSuiteHoldReason
    {
        None,

        NotStaticPerimetry,

        ExamDeleted,

        PerimetryRecordMissing,

        ExamUndecodable,

        EyeUnknown,

        MissingExamDate,

        ImplausibleExamDate,

        ExamsOfTwoPatients,

        PatientRecordMissing,

        PatientDeleted,

        MissingLastName,

        MissingFirstName,

        MissingOrInvalidBirthDate,

        /// <summary>
        /// These two are values 14 and 15 here. The same names in EyeSuiteLedgerConflict are 1 and
        /// 2, so an int cast between the two enums yields the wrong member.
        /// </summary>
        ExamNumberReused,

        MovedToAnotherPatient,


        PageSpansTwoDays,

        UndefinedPatient,

        TrendNotReplicated,


        SeriesLayoutUnconfirmed
    }
}
