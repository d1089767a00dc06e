namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What the cloud holds for one Spectralis exam, exam by exam.
    ///
    /// The point of the enum is the Absent/Failed split: "fetched the patient and the
    /// exam is not there" and "the cloud could not be asked" must never meet in one state,
    /// because one of them is a fact to act on and the other is not.
    /// </summary>
    public enum HeyexCloudPresence
    {
        /// <summary>Not asked yet this run.</summary>
        Unknown,

        /// <summary>A check is on the wire now.</summary>
        Checking,

        /// <summary>The cloud holds this exam.</summary>
        Present,

        /// <summary>The cloud answered and it does not hold this exam: patient found, their exam list has no row for it.</summary>
        Absent,

        /// <summary>The visit has no usable reference but came with an exported report, so the cloud check has nothing to key a read-back on.</summary>
        ExportOnly,

        /// <summary>There is no usable MRN for the row, such as a whitespace-only MRN string.</summary>
        NoMrn,

        /// <summary>The cloud's patient search answered with no patient this site can reach for the visit's MRN.</summary>
        PatientNotFound,

        /// <summary>Several patients answered this visit's MRN. Not a miss, and not an in-flight status either.</summary>
        PatientAmbiguous,

        /// <summary>The cloud could not be asked. Neither an absent exam nor a settled patient miss.</summary>
        Failed,
    }
}
