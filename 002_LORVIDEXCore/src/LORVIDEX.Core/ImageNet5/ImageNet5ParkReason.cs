namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Why an exam stopped waiting and parked where a person can see it, rather than
    /// waiting where no one is looking. These are the facts only the source tables can prove.
    /// </summary>
    public enum ImageNet5ParkReason
    {
        /// <summary>No oph_PatientInformation row under its patient_id.</summary>
        NoPatientRow,
        /// <summary>The patient row names a person the person table no longer has.</summary>
        NoPersonRow,
        /// <summary>An MRN consisting of nothing but whitespace.</summary>
        BlankMrn,
        /// <summary>Every name part IMAGEnet stores is empty, so there is nothing to match or display by.</summary>
        NoName,
        /// <summary>An id the device's software made up: 999999 and its neighbours.</summary>
        DeviceMintedId
    }
}
