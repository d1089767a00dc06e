namespace LORVIDEX.Core.Patients
{
    /// <summary>
    /// Why two rows are believed to be the same patient.
    /// </summary>
    public enum DuplicateMatchReason
    {
        EmrExact,
        NameAndDob
    }
}
