namespace LORVIDEX.Core.Oculus
{
    /// <summary>
    /// Why an exam stopped waiting and parked where a person can see it, rather than
    /// waiting where no one is looking: behavior is said, never left to discovery.
    ///
    /// <see cref="NoExamFile"/> is an honest wait rather than a final answer: the
    /// device may still finish this exam, but it has been checked often enough that
    /// waiting longer stops being this machine's work.
    /// </summary>
    public enum KeratographParkReason
    {
        None,
        MissingName,
        MissingOrInvalidBirthDate,
        NoExamFile,
        /// <summary>The exam row carries no eye or no exam date.</summary>
        NoEyeOrDate
    }
}
