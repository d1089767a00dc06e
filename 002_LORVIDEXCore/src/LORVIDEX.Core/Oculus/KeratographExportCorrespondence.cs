namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// How a survey-export name, carrying one person and one instant, lines up with the
    /// Keratograph sessions the device already holds. The same shape as
    /// <see cref="KeratographPrintoutMatchKind"/>.
    /// </summary>
    public enum KeratographExportMatchKind
    {
        /// <summary>Exactly one session shares the export's instant, down to the second.</summary>
        Matched,
        /// <summary>Nothing shares that instant: a clock that moved, or an export left over from another day.</summary>
        NoExam,
        /// <summary>Two or more. Not matched: there is no way to say which session the person meant.</summary>
        Ambiguous
    }
}
