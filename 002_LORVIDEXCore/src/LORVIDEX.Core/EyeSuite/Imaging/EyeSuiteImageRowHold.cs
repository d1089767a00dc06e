/*
 * Row-level holds for an image; None is zero, and values 1 to 7 match the same numbers in
 * EyeSuiteImageHold.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageRowHold
    {
        None,

        ImageDeleted,

        ExamMissing,

        ExamDeleted,

        ExamNotImaging,

        PatientMissing,

        UndefinedPatient,

        PatientDeleted
    }
}
