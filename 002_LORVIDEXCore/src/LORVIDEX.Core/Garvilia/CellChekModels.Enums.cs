/*
 * Plain enums naming CellChek states: browse filters, file and manual-send progress, park reasons,
 * picture notes and statuses, plan decisions and send modes. None sets explicit numbers, so each
 * member's value is its position from zero, and inserting one shifts every member after it.
 */
namespace LORVIDEX.Core.Garvilia
{
    public enum CellChekBrowseFilter
    {
        Everything,
        NotSentYet,
        WaitingToSend,
        HeldBack,
        AlreadySent
    }

    public enum CellChekFileState
    {
        /// <summary>
        /// NotChecked is zero, so a default value says the file was never looked at.
        /// </summary>
        NotChecked,
        Present,
        Missing
    }

    public enum CellChekManualSendState
    {
        None,
        Queued,
        Working,
        Done,
        Failed
    }

    public enum CellChekParkReason
    {
        None,
        MissingName,
        MissingOrInvalidBirthDate,
        DeletedInCellChek,
        NoPicture
    }

    public enum CellChekPictureNoteKind
    {
        Missing,
        StillWriting,
        TooLarge,
        NotWholeJpeg,
        FolderSlow,
        ReadFailed,
        CloudSlow,
        CopyFailed,
        EmptyFile,
        ForeignFileName,
        // A report DradeZa could not make from CellChek's files.
        Rejected
    }

    public enum CellChekPictureStatus
    {
        Waiting,
        Saving,
        Sent,
        InCloud,
        OlderThanChoice,
        HeldBack,
        FileMissing,
        FileProblem,
        NoCellPicture
    }

    public enum CellChekPlanDecision
    {
        AlreadySent,
        Held,
        OutsideWindow,
        PendingToday,
        PendingHistory
    }

    public enum CellChekSendMode
    {
        /// <summary>
        /// None is zero, the value of a send mode nothing has set.
        /// </summary>
        None,
        Auto,
        Now,
        Again
    }
}
