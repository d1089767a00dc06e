namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// The small in-app explanation kind for one Keratograph visit.
    /// </summary>
    public enum KeratographExamNoteKind
    {
        None,
        /// <summary>Named on the device's screen but no folder of that name came.</summary>
        Missing,
        /// <summary>The capture files are there but the NJK is too fresh to trust — the settle window has not closed.</summary>
        StillWriting,
        /// <summary>Files were still arriving when the grace ran out and no verdict had come: a device that still thinks it is writing.</summary>
        NeverSettled,
        /// <summary>The forced measurement never completed. Permanent — the exam has to be done again.</summary>
        Damaged,
        /// <summary>The file's layout is not the one expected.</summary>
        NotRecognized,
        TooLarge,
        ReadFailed,
        CopyFailed,
        FolderSlow,
        /// <summary>The seen ledger could not be written after the exam was handled.</summary>
        LedgerWriteFailed
    }
}
