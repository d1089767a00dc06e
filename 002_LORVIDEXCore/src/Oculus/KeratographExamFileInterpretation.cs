namespace LORVIDEX.Core.Oculus
{
    /// <summary>What the files found for one Keratograph exam amount to.</summary>
    public enum KeratographExamFileKind
    {
        Pictures,
        /// <summary>There is no picture for the exam.</summary>
        NoPicture,
        /// <summary>The measurement was written but its composited picture was never finished. Never shipped as the picture.</summary>
        Incomplete,
        /// <summary>Pictures are there and a .njk of the matching name is there too, but the file cannot be read.</summary>
        Damaged,
        NotRecognized
    }
}
