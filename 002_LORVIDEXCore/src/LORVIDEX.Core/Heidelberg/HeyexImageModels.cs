/*
 * Plain enums for Heyex data: the exam-time source, image kind, image-pool object kind and index
 * kind.
 */
namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>Where an exam's time was read from.</summary>
    public enum HeyexExamTimeSource
    {
        /// <summary>
        /// None is member 0, the default value, so an unset source reads as None.
        /// </summary>
        None,
        ExamTimeChunk,
        BscanAcquisition,
        FileTime,
        Database,
        DicomHeader,
    }

    public enum HeyexImageKind
    {
        Unknown,
        Gray8,
        UFloat16,
        Jpeg,
    }

    public enum HeyexImagePoolObjectKind
    {
        Unknown,
        Opt,
        Op,
        Pdf,
    }

    public enum HeyexIndexKind
    {
        Heyex1,
        ImagePoolOpt,
        ImagePoolOp,
        ImagePoolPdf,
        ImagePoolOther,
    }
}
