namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// What a finished printout — the same examination already shipped as a photograph —
    /// has done about becoming interpretation information.
    /// </summary>
    public enum KeratographPrintoutState
    {
        /// <summary>The PDF is at the device's report location and was marked Sent.</summary>
        Sent,
        /// <summary>The software recorded that the printout document was produced, but its file is not at the device's report location.</summary>
        Pending,
        Waiting,
        /// <summary>The PDF is at the report location, but under no name this exam's name resolves to.</summary>
        NameNotRead,
        /// <summary>Two PDFs claim this name. Shown beside it, not claimed.</summary>
        Ambiguous,
        /// <summary>A matching name resolved but no examination can be found for it.</summary>
        NoExam,
        ExamHeld,
        /// <summary>Not a PDF this tool can feed.</summary>
        NotAPdf,
        /// <summary>Read whole from the folder; it waits for the save lane to take it.</summary>
        Downloaded
    }
}
