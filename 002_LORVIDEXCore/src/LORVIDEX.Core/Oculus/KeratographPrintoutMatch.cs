namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// How a finished printout's name lines up with what the software has on disk: one
    /// named claim is enough, and two claiming one name match neither.
    /// </summary>
    public enum KeratographPrintoutMatchKind
    {
        /// <summary>One PDF has settled under one exam's own name.</summary>
        Matched,
        /// <summary>The PDF names no exam the software has on record.</summary>
        NoExam,
        /// <summary>Two or more exams match the name. Shown beside it, not claimed.</summary>
        Ambiguous
    }

    /// <summary>Why a printout is not ready to be taken yet.</summary>
    public enum KeratographPrintoutNotReady
    {
        Wait,
        HoldEmpty,
        HoldNotWhole,
        HoldNeverSettled
    }
}
