/*
 * Source of an image's time: none, the image itself, or the exam.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging
{
    public enum EyeSuiteImageTimeSource
    {
        None,

        Image,


        Exam
    }
}
