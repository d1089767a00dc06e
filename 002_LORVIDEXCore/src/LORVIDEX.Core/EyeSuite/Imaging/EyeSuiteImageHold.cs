/*
 * Lists why an image is held back; None, the zero default, means no hold. The reasons run from
 * record and patient gaps to capture time, file type, reuse, file integrity and save failures.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageHold
    {
        None,

        ImageDeleted,

        ExamMissing,

        ExamDeleted,

        ExamNotImaging,

        /// <summary>
        /// Values 0 to 7 line up with EyeSuiteImageRowHold by number, so an int cast maps them
        /// member for member; reordering either enum breaks that.
        /// </summary>
        PatientRecordMissing,

        UndefinedPatient,

        PatientDeleted,

        MissingLastName,

        MissingFirstName,

        MissingOrInvalidBirthDate,

        MissingCaptureTime,

        ImplausibleCaptureTime,


        Video,

        TypeNotSupported,

        FileNameMissing,


        MovedToAnotherPatient,

        ImageNumberReused,


        FileTooLarge,

        FileAltered,

        FileUnavailable,

        NoChecksumOnDrivePath,


        /// <summary>
        /// These are values 22 and 23 here. EyeSuiteImageSaveState numbers them 0 and 1, so map
        /// between the two by name, not by cast.
        /// </summary>
        SaveRetryingFromUnsaved,

        SaveFailedNeedsPerson
    }
}
